// Stand-in for Grasshopper (Grasshopper.Kernel.GH_Component): a component with its parameter managers, the
// solve step (collect inputs, iterate SolveInstance per item, keep outputs), preview overrides and menu hook.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public abstract class GH_Component : GH_ActiveObject
    {
        private GH_ComponentParamServer _params;

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>Input and output parameters, registered through RegisterInputParams/RegisterOutputParams on first use.</summary>
        public GH_ComponentParamServer Params
        {
            get
            {
                // Parameters are registered lazily on the first read of Params, whereas
                // Grasshopper registers them while the component is constructed.
                if (_params == null)
                {
                    _params = new GH_ComponentParamServer();
                    RegisterInputParams(new GH_InputParamManager(this, _params.Input));
                    RegisterOutputParams(new GH_OutputParamManager(this, _params.Output));
                }
                return _params;
            }
        }

        public bool Hidden { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        protected virtual void BeforeSolveInstance()
        {
        }

        protected virtual void AfterSolveInstance()
        {
        }

        /// <summary>
        /// The preview hooks are inert in this stub and draw nothing. Grasshopper's base component
        /// can preview the geometry held in its outputs.
        /// </summary>
        public virtual bool IsPreviewCapable => false;

        public virtual BoundingBox ClippingBox => BoundingBox.Empty;

        public virtual void DrawViewportWires(IGH_PreviewArgs args)
        {
        }

        public virtual void DrawViewportMeshes(IGH_PreviewArgs args)
        {
        }

        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
        }

        /// <summary>Fills the component's context menu (what a right-click on the canvas shows).</summary>
        public bool AppendMenuItems(ToolStripDropDown menu)
        {
            // Only the component's extra items are added here. Grasshopper's version also adds its
            // standard items, such as preview, enable and bake, ahead of them.
            AppendAdditionalComponentMenuItems(menu);
            return true;
        }

        internal override void ClearData()
        {
            base.ClearData();
            foreach (GH_Param p in Params.Output)
            {
                p.Data = new GH_Structure<IGH_Goo>();
            }
        }

        /// <summary>One solve of this component; the inputs' sources have been solved already.</summary>
        internal void Solve()
        {
            ClearData();
            if (Locked)
            {
                Phase = GH_SolutionPhase.Computed;
                return;
            }
            var inputs = Params.Input.Cast<GH_Param>().ToList();
            foreach (var p in inputs)
            {
                p.CollectData();
            }
            var missing = inputs.Where(p => !p.Optional && !p.Data.AllData(true).Any()).ToList();
            foreach (var p in missing)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
            }
            if (missing.Count > 0)
            {
                Phase = GH_SolutionPhase.Failed;
                return;
            }

            int iterations = inputs.Where(p => p.Access == GH_ParamAccess.item)
                .Select(p => p.Data.DataCount).DefaultIfEmpty(1).Max();
            var access = new GH_ComponentDataAccess(this, Math.Max(1, iterations));
            BeforeSolveInstance();
            for (int i = 0; i < access.IterationCount; i++)
            {
                access.Begin(i);
                try
                {
                    SolveInstance(access);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + ex.Message);
                }
                access.Commit();
            }
            AfterSolveInstance();
            Phase = GH_SolutionPhase.Computed;
        }

        public abstract class GH_ParamManager
        {
            private readonly GH_Component _owner;
            private readonly List<IGH_Param> _list;

            internal GH_ParamManager(GH_Component owner, List<IGH_Param> list)
            {
                _owner = owner;
                _list = list;
            }

            public IGH_Param this[int index] => _list[index];

            protected int Add(GH_Param param, params object[] defaults)
            {
                param.Owner = _owner;
                if (defaults.Length > 0)
                {
                    param.SetPersistentData(defaults);
                }
                _list.Add(param);
                return _list.Count - 1;
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Boolean(name, nickname, description, access));

            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_GenericObject(name, nickname, description, access));

            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Integer(name, nickname, description, access));

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Number(name, nickname, description, access));

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_String(name, nickname, description, access));
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner, List<IGH_Param> list) : base(owner, list)
            {
            }

            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default)
                => Add(new Param_Boolean(name, nickname, description, access), @default);

            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
                => Add(new Param_Integer(name, nickname, description, access), @default);

            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default)
                => Add(new Param_Number(name, nickname, description, access), @default);

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default)
                => Add(new Param_String(name, nickname, description, access), @default);
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner, List<IGH_Param> list) : base(owner, list)
            {
            }

            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Brep(name, nickname, description, access));

            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Colour(name, nickname, description, access));

            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Curve(name, nickname, description, access));

            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Geometry(name, nickname, description, access));

            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Line(name, nickname, description, access));

            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Point(name, nickname, description, access));

            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access)
                => Add(new Param_Surface(name, nickname, description, access));
        }
    }
}
