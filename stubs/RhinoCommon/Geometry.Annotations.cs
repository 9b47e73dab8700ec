// Stand-in for RhinoCommon (Rhino.Geometry.Hatch and the annotations AnnotationBase, TextEntity,
// LinearDimension, TextJustification). A hatch keeps its boundary polygon and pattern index; an
// annotation keeps its plane, text and points. Nothing is rendered.
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Hatch : GeometryBase
    {
        internal List<Point3d> Boundary;
        internal int PatternIndex;

        private Hatch(List<Point3d> boundary, int patternIndex)
        {
            Boundary = boundary;
            PatternIndex = patternIndex;
        }

        internal override IEnumerable<Point3d> KeptPoints => Boundary;

        internal override void ApplyTransform(Transform xform)
        {
            Boundary = Boundary.Select(xform.Apply).ToList();
        }

        internal override void CopyData()
        {
            Boundary = new List<Point3d>(Boundary);
        }

        // One hatch per closed boundary curve; open curves give none.
        public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            return Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, tolerance);
        }

        /// <summary>
        /// rotationRadians, scale and tolerance are ignored in this stub, whereas Rhino uses the
        /// rotation and scale to orient and size the pattern.
        /// </summary>
        public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance)
        {
            return curves.Where(c => c != null && c.IsClosed)
                .Select(c => new Hatch(new List<Point3d>(c.Points), hatchPatternIndex))
                .ToArray();
        }
    }

    public enum TextJustification
    {
        None,
        MiddleCenter
    }

    public abstract class AnnotationBase : GeometryBase
    {
        public string PlainText { get; set; } = "";
        public Plane Plane { get; set; } = Plane.WorldXY;
        public double TextHeight { get; set; } = 1.0;

        internal override IEnumerable<Point3d> KeptPoints => new[] { Plane.Origin };

        internal override void ApplyTransform(Transform xform)
        {
            Plane = Plane.Transformed(xform);
        }
    }

    public class TextEntity : AnnotationBase
    {
        public TextJustification Justification { get; set; }
    }

    public class LinearDimension : AnnotationBase
    {
        private readonly Point2d[] _points;

        public LinearDimension(Plane dimensionPlane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
        {
            Plane = dimensionPlane;
            _points = new[] { extensionLine1End, extensionLine2End, pointOnDimensionLine };
        }

        internal override IEnumerable<Point3d> KeptPoints => _points.Select(p => Plane.PointAt(p.X, p.Y));
    }
}
