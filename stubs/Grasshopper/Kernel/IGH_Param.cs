// Stand-in for Grasshopper's parameters: a generic data param holding its tree.
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param
    {
        string Name { get; }
        bool Optional { get; set; }
        IGH_Attributes Attributes { get; set; }
        /// <summary>The data the param holds; null when nothing is connected.</summary>
        GH_Structure<IGH_Goo> VolatileData { get; set; }
    }

    internal sealed class GH_Param : IGH_Param
    {
        internal GH_Param(string name, string nickname, string description, GH_ParamAccess access)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Access = access;
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public GH_ParamAccess Access { get; }
        public bool Optional { get; set; }
        public IGH_Attributes Attributes { get; set; }
        public GH_Structure<IGH_Goo> VolatileData { get; set; }
    }
}
