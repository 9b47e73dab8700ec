// Stand-in for Grasshopper (Grasshopper.Kernel.IGH_Param, Grasshopper.Kernel.Parameters): component inputs and
// outputs. An input collects its data from its wires (Sources) or, with none, from its persistent values; every value
// goes through the parameter's cast into its goo type. Outputs keep what SolveInstance set, as goo, in VolatileData.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess
    {
        item,
        list,
        tree
    }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string TypeName { get; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        /// <summary>The output parameters wired into this input.</summary>
        IList<IGH_Param> Sources { get; }
        void AddSource(IGH_Param source);
        void RemoveAllSources();
        /// <summary>Values used when the input has no wire (what a user types into the parameter).</summary>
        void SetPersistentData(params object[] values);
        /// <summary>The data of the last solution (inputs: as collected; outputs: as set by SolveInstance).</summary>
        IGH_Structure VolatileData { get; }
    }

    public abstract class GH_Param : IGH_Param
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>();
        private readonly List<object> _persistent = new List<object>();

        protected GH_Param(string name, string nickname, string description, GH_ParamAccess access)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Access = access;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public abstract string TypeName { get; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public IList<IGH_Param> Sources => _sources.AsReadOnly();
        public IGH_Structure VolatileData => Data;

        internal GH_Structure<IGH_Goo> Data { get; set; } = new GH_Structure<IGH_Goo>();

        /// <summary>The component this parameter belongs to.</summary>
        internal GH_Component Owner { get; set; }

        /// <summary>Converts a value into this parameter's goo, or returns null when it does not convert.</summary>
        protected abstract IGH_Goo Cast(object value);

        public void AddSource(IGH_Param source)
        {
            if (!_sources.Contains(source))
            {
                _sources.Add(source);
            }
            Owner?.ExpireSolution(false);
        }

        public void RemoveAllSources()
        {
            _sources.Clear();
            Owner?.ExpireSolution(false);
        }

        public void SetPersistentData(params object[] values)
        {
            _persistent.Clear();
            _persistent.AddRange(values ?? new object[] { null });
            Owner?.ExpireSolution(false);
        }

        /// <summary>Fills Data from the wires, or from the persistent values when there are none.</summary>
        internal void CollectData()
        {
            // Wire data is copied path for path with no flatten, graft, simplify or reverse step,
            // although Grasshopper inputs can apply any of these.
            var data = new GH_Structure<IGH_Goo>();
            if (_sources.Count > 0)
            {
                foreach (var source in _sources)
                {
                    foreach (var path in source.VolatileData.Paths)
                    {
                        var branch = data.EnsurePath(path);
                        foreach (IGH_Goo item in source.VolatileData.get_Branch(path))
                        {
                            branch.Add(CastInput(item));
                        }
                    }
                }
            }
            else
            {
                var branch = data.EnsurePath(new GH_Path(0));
                foreach (var value in _persistent)
                {
                    branch.Add(CastInput(value));
                }
            }
            Data = data;
        }

        private IGH_Goo CastInput(object value)
        {
            if (value == null) return null;
            var goo = Cast(value);
            if (goo == null)
            {
                Owner?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {GH_GooCast.ToGoo(value).TypeName} to {TypeName}");
            }
            return goo;
        }

        /// <summary>Output side: the parameter's goo when the value converts, else the value's own goo.</summary>
        internal IGH_Goo CastOutput(object value) => value == null ? null : Cast(value) ?? GH_GooCast.ToGoo(value);

        public override string ToString() => $"{Name} ({TypeName}, {Access})";
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_String : GH_Param
    {
        public Param_String(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Text";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToText(value);
    }

    public class Param_Number : GH_Param
    {
        public Param_Number(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Number";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToNumber(value);
    }

    public class Param_Integer : GH_Param
    {
        public Param_Integer(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Integer";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToInteger(value);
    }

    public class Param_Boolean : GH_Param
    {
        public Param_Boolean(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Boolean";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToBoolean(value);
    }

    public class Param_Colour : GH_Param
    {
        public Param_Colour(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Colour";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToColour(value);
    }

    public class Param_GenericObject : GH_Param
    {
        public Param_GenericObject(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Generic Data";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToGeneric(value);
    }

    public class Param_Point : GH_Param
    {
        public Param_Point(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Point";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToPoint(value);
    }

    public class Param_Line : GH_Param
    {
        public Param_Line(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Line";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToLine(value);
    }

    public class Param_Curve : GH_Param
    {
        public Param_Curve(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Curve";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToCurve(value);
    }

    public class Param_Brep : GH_Param
    {
        public Param_Brep(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Brep";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToBrep(value);
    }

    public class Param_Surface : GH_Param
    {
        public Param_Surface(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Surface";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToSurface(value);
    }

    public class Param_Geometry : GH_Param
    {
        public Param_Geometry(string name, string nickname, string description, GH_ParamAccess access) : base(name, nickname, description, access) { }
        public override string TypeName => "Geometry";
        protected override IGH_Goo Cast(object value) => GH_GooCast.ToGeometry(value);
    }
}
