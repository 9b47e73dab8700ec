// Stand-in for Grasshopper (Grasshopper.Kernel.Types): goo, the wrappers Grasshopper keeps every value in,
// and the casts between them and plain values (text, numbers, booleans, colours, geometry, objects).
using System;
using System.Drawing;
using System.Globalization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        bool IsValid { get; }
        string TypeName { get; }
        object ScriptVariable();
    }

    /// <summary>
    /// Empty here, while Grasshopper's IGH_GeometricGoo declares geometry members such as
    /// Boundingbox, Transform, Morph and DuplicateGeometry, so wrapped geometry cannot be measured
    /// or moved through this interface in the stub.
    /// </summary>
    public interface IGH_GeometricGoo : IGH_Goo
    {
    }

    /// <summary>
    /// Only IsValid, TypeName and ScriptVariable come from the interface here; Grasshopper's
    /// IGH_Goo also declares members such as TypeDescription, Duplicate, CastFrom and CastTo, so in
    /// this stub the goo types do no conversions themselves and GH_GooCast does them all.
    /// </summary>
    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo()
        {
        }

        protected GH_Goo(T internal_data)
        {
            Value = internal_data;
        }

        public T Value { get; set; }

        /// <summary>
        /// For value types such as double, Point3d or Line this is always true, and for geometry it
        /// checks only for null; Grasshopper makes IsValid abstract and its geometric goo also asks
        /// the geometry's own IsValid, so an unset point or an invalid curve still counts as valid
        /// in this stub.
        /// </summary>
        public virtual bool IsValid => Value != null;

        public virtual string TypeName => typeof(T).Name;

        public virtual object ScriptVariable() => Value;

        public override string ToString() => Value == null ? "<null>" : Value.ToString();
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { }
        public GH_String(string internal_data) : base(internal_data) { }
        public override string TypeName => "Text";
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double internal_data) : base(internal_data) { }
        public override string TypeName => "Number";
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int internal_data) : base(internal_data) { }
        public override string TypeName => "Integer";
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool internal_data) : base(internal_data) { }
        public override string TypeName => "Boolean";
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color internal_data) : base(internal_data) { }
        public override string TypeName => "Colour";
    }

    /// <summary>Holds any object that has no goo of its own (what generic parameters carry).</summary>
    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object internal_data) : base(internal_data) { }
        public override string TypeName => Value == null ? "Object" : Value.GetType().Name;
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T internal_data) : base(internal_data) { }
    }

    public class GH_Point : GH_GeometricGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d internal_data) : base(internal_data) { }
        public override string TypeName => "Point";
    }

    public class GH_Line : GH_GeometricGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line internal_data) : base(internal_data) { }
        public override string TypeName => "Line";
    }

    public class GH_Curve : GH_GeometricGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve internal_data) : base(internal_data) { }
        public override string TypeName => "Curve";
    }

    public class GH_Brep : GH_GeometricGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep internal_data) : base(internal_data) { }
        public override string TypeName => "Brep";
    }

    public class GH_Surface : GH_GeometricGoo<Surface>
    {
        public GH_Surface() { }
        public GH_Surface(Surface internal_data) : base(internal_data) { }
        public override string TypeName => "Surface";
    }

    public class GH_Mesh : GH_GeometricGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh internal_data) : base(internal_data) { }
        public override string TypeName => "Mesh";
    }

    /// <summary>Any other Rhino geometry (text entities, hatches, annotations ...).</summary>
    public class GH_GeometryWrapper : GH_GeometricGoo<GeometryBase>
    {
        public GH_GeometryWrapper() { }
        public GH_GeometryWrapper(GeometryBase internal_data) : base(internal_data) { }
        public override string TypeName => Value == null ? "Geometry" : Value.GetType().Name;
    }

    /// <summary>
    /// The casts Grasshopper applies when a parameter takes a value and when GetData hands one out.
    /// Each To* returns null when the value does not convert.
    /// </summary>
    internal static class GH_GooCast
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static object Unwrap(object value) => value is IGH_Goo goo ? goo.ScriptVariable() : value;

        /// <summary>Wraps a value in the goo matching its own type (generic parameters, untyped outputs).</summary>
        internal static IGH_Goo ToGoo(object value)
        {
            switch (value)
            {
                case null: return null;
                case IGH_Goo goo: return goo;
                case string s: return new GH_String(s);
                case bool b: return new GH_Boolean(b);
                case int i: return new GH_Integer(i);
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case Color c: return new GH_Colour(c);
                default:
                    return (IGH_Goo)Kernel.GH_Convert.ToGeometricGoo(value) ?? new GH_ObjectWrapper(value);
            }
        }

        internal static IGH_Goo ToText(object value)
        {
            value = Unwrap(value);
            switch (value)
            {
                case null: return null;
                case string s: return new GH_String(s);
                case IFormattable f: return new GH_String(f.ToString(null, Inv));
                default: return new GH_String(value.ToString());
            }
        }

        internal static IGH_Goo ToNumber(object value)
        {
            value = Unwrap(value);
            switch (value)
            {
                case double d: return new GH_Number(d);
                case int i: return new GH_Number(i);
                case float f: return new GH_Number(f);
                case long l: return new GH_Number(l);
                case decimal m: return new GH_Number((double)m);
                case bool b: return new GH_Number(b ? 1.0 : 0.0);
                case string s:
                    return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var parsed) ? new GH_Number(parsed) : null;
                default: return null;
            }
        }

        internal static IGH_Goo ToInteger(object value)
        {
            value = Unwrap(value);
            if (value is int i) return new GH_Integer(i);
            if (value is string s && int.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var parsed)) return new GH_Integer(parsed);
            if (ToNumber(value) is GH_Number n && Math.Abs(n.Value) <= int.MaxValue)
            {
                return new GH_Integer((int)Math.Round(n.Value, MidpointRounding.AwayFromZero));
            }
            return null;
        }

        internal static IGH_Goo ToBoolean(object value)
        {
            value = Unwrap(value);
            switch (value)
            {
                case bool b: return new GH_Boolean(b);
                case string s:
                    var t = s.Trim();
                    if (string.Equals(t, "true", StringComparison.OrdinalIgnoreCase)) return new GH_Boolean(true);
                    if (string.Equals(t, "false", StringComparison.OrdinalIgnoreCase)) return new GH_Boolean(false);
                    return ToNumber(t) is GH_Number n ? new GH_Boolean(n.Value != 0.0) : null;
                default:
                    return ToNumber(value) is GH_Number num ? new GH_Boolean(num.Value != 0.0) : null;
            }
        }

        internal static IGH_Goo ToColour(object value) => Unwrap(value) is Color c ? new GH_Colour(c) : null;

        internal static IGH_Goo ToGeneric(object value) => value == null ? null : ToGoo(value);

        internal static IGH_Goo ToPoint(object value) => Unwrap(value) is Point3d p ? new GH_Point(p) : null;

        internal static IGH_Goo ToLine(object value) => Unwrap(value) is Line l ? new GH_Line(l) : null;

        internal static IGH_Goo ToCurve(object value) => Unwrap(value) is Curve c ? new GH_Curve(c) : null;

        internal static IGH_Goo ToBrep(object value) => Unwrap(value) is Brep b ? new GH_Brep(b) : null;

        internal static IGH_Goo ToSurface(object value) => Unwrap(value) is Surface s ? new GH_Surface(s) : null;

        internal static IGH_Goo ToMesh(object value) => Unwrap(value) is Mesh m ? new GH_Mesh(m) : null;

        internal static IGH_Goo ToGeometry(object value) => value is IGH_GeometricGoo g ? g : Kernel.GH_Convert.ToGeometricGoo(Unwrap(value));

        /// <summary>The cast that produces a T (a plain type or a goo type), or null when Grasshopper has none.</summary>
        private static Func<object, IGH_Goo> CastFor(Type t)
        {
            if (t == typeof(string) || t == typeof(GH_String)) return ToText;
            if (t == typeof(double) || t == typeof(GH_Number)) return ToNumber;
            if (t == typeof(int) || t == typeof(GH_Integer)) return ToInteger;
            if (t == typeof(bool) || t == typeof(GH_Boolean)) return ToBoolean;
            if (t == typeof(Color) || t == typeof(GH_Colour)) return ToColour;
            if (t == typeof(Point3d) || t == typeof(GH_Point)) return ToPoint;
            if (t == typeof(Line) || t == typeof(GH_Line)) return ToLine;
            if (t == typeof(Curve) || t == typeof(GH_Curve)) return ToCurve;
            if (t == typeof(Brep) || t == typeof(GH_Brep)) return ToBrep;
            if (t == typeof(Surface) || t == typeof(GH_Surface)) return ToSurface;
            if (t == typeof(Mesh) || t == typeof(GH_Mesh)) return ToMesh;
            if (t == typeof(IGH_GeometricGoo)) return ToGeometry;
            if (t == typeof(GH_ObjectWrapper)) return v => new GH_ObjectWrapper(Unwrap(v));
            return null;
        }

        /// <summary>GetData's cast: the goo itself, its inner value, or a conversion into T.</summary>
        internal static bool TryCast<T>(IGH_Goo goo, out T target)
        {
            target = default;
            if (goo == null) return false;
            if (goo is T same)
            {
                target = same;
                return true;
            }
            var inner = goo.ScriptVariable();
            if (inner is T direct)
            {
                target = direct;
                return true;
            }
            var cast = CastFor(typeof(T));
            var converted = cast?.Invoke(goo);
            if (converted is T asGoo)
            {
                target = asGoo;
                return true;
            }
            if (converted != null && converted.ScriptVariable() is T value)
            {
                target = value;
                return true;
            }
            return false;
        }
    }
}
