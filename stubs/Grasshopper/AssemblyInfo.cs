// Stand-in for Grasshopper (Grasshopper.Kernel.GH_AssemblyInfo, GH_AssemblyPriority, GH_Convert): what a plug-in
// assembly declares about itself, the load hook Grasshopper runs first, and the geometry-to-goo conversion.
using System;
using System.Drawing;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>The host creates one instance of each subclass found in a plug-in assembly.</summary>
    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }

    public enum GH_LoadingInstruction
    {
        Proceed,
        Abort
    }

    /// <summary>The host runs PriorityLoad of each subclass found in a plug-in assembly before using its components.</summary>
    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public static class GH_Convert
    {
        /// <summary>Wraps Rhino geometry (or a point or line) in its geometric goo; null for anything else.</summary>
        public static IGH_GeometricGoo ToGeometricGoo(object data)
        {
            switch (data)
            {
                case IGH_GeometricGoo goo: return goo;
                case Point3d p: return new GH_Point(p);
                case Line l: return new GH_Line(l);
                case Curve c: return new GH_Curve(c);
                case Brep b: return new GH_Brep(b);
                case Surface s: return new GH_Surface(s);
                case Mesh m: return new GH_Mesh(m);
                case GeometryBase g: return new GH_GeometryWrapper(g);
                default: return null;
            }
        }
    }
}
