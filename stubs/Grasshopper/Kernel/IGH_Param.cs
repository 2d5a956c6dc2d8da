// Stand-in for Grasshopper's parameters: a generic data param holding its tree.
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public interface IGH_Param
    {
        bool Optional { get; set; }
        IGH_Attributes Attributes { get; set; }
        /// <summary>The data the param holds; null when nothing is connected.</summary>
        GH_Structure<IGH_Goo> VolatileData { get; set; }
    }

    internal sealed class GH_Param : IGH_Param
    {
        public bool Optional { get; set; }
        public IGH_Attributes Attributes { get; set; }
        public GH_Structure<IGH_Goo> VolatileData { get; set; }
    }
}
