// Stand-in for Grasshopper's component: registers its params and attributes when created, and
// solves by handing the input param's tree to SolveInstance.
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { tree }

    public interface IGH_DataAccess
    {
        bool GetDataTree(int index, out GH_Structure<IGH_Goo> tree);
        bool SetDataTree(int index, GH_Structure<IGH_Goo> tree);
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_ParamManager
    {
        private readonly List<IGH_Param> _params;

        internal GH_ParamManager(List<IGH_Param> parameters) { _params = parameters; }

        /// <summary>
        /// Name, nickname, description and access are ignored in this stub, which adds a bare
        /// param; Grasshopper's manager builds a generic param that carries them.
        /// </summary>
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
        {
            _params.Add(new GH_Param());
            return _params.Count - 1;
        }

        public IGH_Param Param(int index) => _params[index];
    }

    public sealed class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(List<IGH_Param> parameters) : base(parameters) { }
    }

    public sealed class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(List<IGH_Param> parameters) : base(parameters) { }
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
            CreateAttributes();
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

        public override void AppendMenuItems(ToolStripDropDown menu)
        {
            base.AppendMenuItems(menu);
            AppendAdditionalComponentMenuItems(menu);
        }

        /// <summary>
        /// This stub calls SolveInstance once, with only tree access to the params' VolatileData.
        /// Grasshopper's ComputeData collects input data and may call SolveInstance once per
        /// iteration.
        /// </summary>
        public void ComputeData() => SolveInstance(new DataAccess(this));

        private sealed class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component _owner;

            internal DataAccess(GH_Component owner) { _owner = owner; }

            /// <summary>False when the input is not connected.</summary>
            public bool GetDataTree(int index, out GH_Structure<IGH_Goo> tree)
            {
                tree = _owner.Params.Input[index].VolatileData;
                return tree != null;
            }

            public bool SetDataTree(int index, GH_Structure<IGH_Goo> tree)
            {
                _owner.Params.Output[index].VolatileData = tree;
                return true;
            }
        }
    }
}
