// Stand-in for RhinoCommon (Rhino.Geometry value types): Point3d, Point2d, Vector3d, Interval, Line,
// Plane, BoundingBox, Box, Transform (4x4), Rectangle3d, Circle, Cylinder and Polyline, doing their
// real arithmetic; Polyline is a list of points (Rhino.Collections.Point3dList). Conversions to curves and
// breps hand over plain point data (see Geometry.Curves.cs).
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>
    /// Value types for points, vectors, intervals, lines, planes, boxes, rectangles, circles,
    /// cylinders and 4x4 transforms, computing everything with plain double arithmetic.
    /// Plane.PointAt is where Box corners, Rectangle3d corners and Circle points are placed, and
    /// Plane.ToLocal maps points back to plane coordinates. A Transform moves points through Apply,
    /// which adds the translation column and divides by w. It moves vectors through ApplyLinear,
    /// which uses only the 3x3 part, so translation never shifts a vector. Circle and Cylinder
    /// reduce their round shapes to Circle.Segments straight sides before handing point arrays to
    /// NurbsCurve or point faces to Brep.
    /// </summary>
    public struct Point3d
    {
        private const double UnsetValue = -1.23432101234321e+308;

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(UnsetValue, UnsetValue, UnsetValue);

        public bool IsValid => Valid(X) && Valid(Y) && Valid(Z);

        internal static bool Valid(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v) && v != UnsetValue;
        }

        public double DistanceTo(Point3d other)
        {
            return (this - other).Length;
        }

        public void Transform(Transform xform)
        {
            this = xform.Apply(this);
        }

        public bool Equals(Point3d point)
        {
            return X == point.X && Y == point.Y && Z == point.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is Point3d p && Equals(p);
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        }

        public override string ToString()
        {
            return $"{X},{Y},{Z}";
        }

        public static Point3d operator +(Point3d point, Point3d point2)
        {
            return new Point3d(point.X + point2.X, point.Y + point2.Y, point.Z + point2.Z);
        }

        public static Point3d operator +(Point3d point, Vector3d vector)
        {
            return new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
        }

        public static Point3d operator -(Point3d point, Vector3d vector)
        {
            return new Point3d(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
        }

        public static Vector3d operator -(Point3d point1, Point3d point2)
        {
            return new Vector3d(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);
        }

        public static Point3d operator *(Point3d point, double t)
        {
            return new Point3d(point.X * t, point.Y * t, point.Z * t);
        }

        public static Point3d operator /(Point3d point, double t)
        {
            return new Point3d(point.X / t, point.Y / t, point.Z / t);
        }

    }

    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Vector3d
    {
        private const double UnsetValue = -1.23432101234321e+308;

        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d Unset => new Vector3d(UnsetValue, UnsetValue, UnsetValue);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public bool Unitize()
        {
            double len = Length;
            if (!(len > 0) || !Point3d.Valid(X) || !Point3d.Valid(Y) || !Point3d.Valid(Z))
            {
                return false;
            }
            X /= len;
            Y /= len;
            Z /= len;
            return true;
        }

        public void Transform(Transform transformation)
        {
            this = transformation.ApplyLinear(this);
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static double Multiply(Vector3d a, Vector3d b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3d v && this == v;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        }

        public override string ToString()
        {
            return $"{X},{Y},{Z}";
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3d operator -(Vector3d v)
        {
            return new Vector3d(-v.X, -v.Y, -v.Z);
        }

        public static double operator *(Vector3d a, Vector3d b)
        {
            return Multiply(a, b);
        }

        public static Vector3d operator *(Vector3d v, double t)
        {
            return new Vector3d(v.X * t, v.Y * t, v.Z * t);
        }

        public static Vector3d operator /(Vector3d v, double t)
        {
            return new Vector3d(v.X / t, v.Y / t, v.Z / t);
        }

        public static bool operator ==(Vector3d a, Vector3d b)
        {
            return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        }

        public static bool operator !=(Vector3d a, Vector3d b)
        {
            return !(a == b);
        }
    }

    public struct Interval
    {
        public Interval(double t0, double t1)
        {
            T0 = t0;
            T1 = t1;
        }

        internal double T0 { get; set; }
        internal double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        internal double Mid => (T0 + T1) / 2.0;
        public double Length => T1 - T0;
        internal bool IsValid => Point3d.Valid(T0) && Point3d.Valid(T1);
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public Vector3d Direction => To - From;
        public double Length => From.DistanceTo(To);

        public Point3d PointAt(double t)
        {
            return From + (To - From) * t;
        }

        // Parameter of the closest point on the infinite line (0 at From, 1 at To).
        public double ClosestParameter(Point3d testPoint)
        {
            Vector3d d = Direction;
            double dd = d * d;
            return dd > 0 ? ((testPoint - From) * d) / dd : 0.0;
        }

        public NurbsCurve ToNurbsCurve()
        {
            return new NurbsCurve(new[] { From, To });
        }

        public override bool Equals(object obj)
        {
            return obj is Line l && this == l;
        }

        public override int GetHashCode()
        {
            return From.GetHashCode() ^ (To.GetHashCode() * 31);
        }

        public static bool operator ==(Line a, Line b)
        {
            return a.From.Equals(b.From) && a.To.Equals(b.To);
        }

        public static bool operator !=(Line a, Line b)
        {
            return !(a == b);
        }
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            Vector3d z = normal;
            z.Unitize();
            // X axis: horizontal (world Z x normal) unless the normal is vertical, then world X.
            Vector3d x = Vector3d.CrossProduct(Vector3d.ZAxis, z);
            if (!x.Unitize() || x.Length < 1e-12)
            {
                x = Vector3d.XAxis;
            }
            Origin = origin;
            ZAxis = z;
            XAxis = x;
            YAxis = Vector3d.CrossProduct(z, x);
        }

        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Vector3d x = xDirection;
            x.Unitize();
            Vector3d z = Vector3d.CrossProduct(xDirection, yDirection);
            z.Unitize();
            Origin = origin;
            XAxis = x;
            ZAxis = z;
            YAxis = Vector3d.CrossProduct(z, x);
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        internal Vector3d Normal => ZAxis;

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);

        internal bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-6 && Math.Abs(YAxis.Length - 1) < 1e-6
            && Math.Abs(ZAxis.Length - 1) < 1e-6;

        public Point3d PointAt(double u, double v)
        {
            return Origin + XAxis * u + YAxis * v;
        }

        public Point3d PointAt(double u, double v, double w)
        {
            return Origin + XAxis * u + YAxis * v + ZAxis * w;
        }

        public bool Rotate(double angle, Vector3d axis)
        {
            Transform r = Rhino.Geometry.Transform.Rotation(angle, axis, Origin);
            XAxis = r.ApplyLinear(XAxis);
            YAxis = r.ApplyLinear(YAxis);
            ZAxis = r.ApplyLinear(ZAxis);
            return true;
        }

        // Plane coordinates (u along XAxis, v along YAxis) of a point.
        internal void ToLocal(Point3d p, out double u, out double v)
        {
            Vector3d d = p - Origin;
            u = d * XAxis;
            v = d * YAxis;
        }

        internal Plane Transformed(Transform xform)
        {
            Plane p = this;
            p.Origin = xform.Apply(Origin);
            p.XAxis = Unit(xform.ApplyLinear(XAxis));
            p.YAxis = Unit(xform.ApplyLinear(YAxis));
            p.ZAxis = Unit(xform.ApplyLinear(ZAxis));
            return p;
        }

        private static Vector3d Unit(Vector3d v)
        {
            v.Unitize();
            return v;
        }
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        internal BoundingBox(IEnumerable<Point3d> points)
        {
            Min = new Point3d(1, 0, 0);
            Max = new Point3d(-1, 0, 0);
            bool first = true;
            foreach (var p in points)
            {
                if (first)
                {
                    Min = p;
                    Max = p;
                    first = false;
                }
                else
                {
                    Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
                    Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
                }
            }
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        internal Point3d Center => (Min + Max) / 2.0;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid)
            {
                return;
            }
            if (!IsValid)
            {
                this = other;
                return;
            }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        internal bool Contains(Point3d point)
        {
            return IsValid && point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y
                && point.Z >= Min.Z && point.Z <= Max.Z;
        }
    }

    public struct Box
    {
        public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
        {
            Plane = basePlane;
            X = xSize;
            Y = ySize;
            Z = zSize;
        }

        internal Plane Plane { get; set; }
        internal Interval X { get; set; }
        internal Interval Y { get; set; }
        internal Interval Z { get; set; }

        internal Point3d Corner(int i, int j, int k)
        {
            return Plane.PointAt(i == 0 ? X.Min : X.Max, j == 0 ? Y.Min : Y.Max, k == 0 ? Z.Min : Z.Max);
        }

        public Brep ToBrep()
        {
            Point3d[] b = { Corner(0, 0, 0), Corner(1, 0, 0), Corner(1, 1, 0), Corner(0, 1, 0) };
            Point3d[] t = { Corner(0, 0, 1), Corner(1, 0, 1), Corner(1, 1, 1), Corner(0, 1, 1) };
            var faces = new List<Point3d[]> { Enumerable.Reverse(b).ToArray(), t };
            for (int i = 0; i < 4; i++)
            {
                int n = (i + 1) % 4;
                faces.Add(new[] { b[i], b[n], t[n], t[i] });
            }
            return new Brep(faces);
        }
    }

    public enum PointContainment
    {
        Unset,
        Inside,
        Outside,
        Coincident
    }

    public struct Rectangle3d
    {
        public Rectangle3d(Plane plane, Interval width, Interval height)
        {
            Plane = plane;
            X = width;
            Y = height;
        }

        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            plane.ToLocal(cornerA, out double u0, out double v0);
            plane.ToLocal(cornerB, out double u1, out double v1);
            Plane = plane;
            X = new Interval(u0, u1);
            Y = new Interval(v0, v1);
        }

        public Plane Plane { get; set; }
        public Interval X { get; set; }
        public Interval Y { get; set; }
        public double Width => Math.Abs(X.Length);
        public double Height => Math.Abs(Y.Length);
        public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
        public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
        public BoundingBox BoundingBox => new BoundingBox(Enumerable.Range(0, 4).Select(Corner));

        // 0: (min x, min y), 1: (max x, min y), 2: (max x, max y), 3: (min x, max y).
        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return Plane.PointAt(X.Min, Y.Min);
                case 1: return Plane.PointAt(X.Max, Y.Min);
                case 2: return Plane.PointAt(X.Max, Y.Max);
                case 3: return Plane.PointAt(X.Min, Y.Max);
                default: return Point3d.Unset;
            }
        }

        public PointContainment Contains(Point3d pt)
        {
            if (!IsValid)
            {
                return PointContainment.Unset;
            }
            Plane.ToLocal(pt, out double u, out double v);
            const double tol = 1e-9;
            bool outside = u < X.Min - tol || u > X.Max + tol || v < Y.Min - tol || v > Y.Max + tol;
            if (outside)
            {
                return PointContainment.Outside;
            }
            bool onEdge = Math.Abs(u - X.Min) <= tol || Math.Abs(u - X.Max) <= tol || Math.Abs(v - Y.Min) <= tol
                || Math.Abs(v - Y.Max) <= tol;
            return onEdge ? PointContainment.Coincident : PointContainment.Inside;
        }

        public NurbsCurve ToNurbsCurve()
        {
            return new NurbsCurve(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
        }
    }

    public struct Circle
    {
        internal const int Segments = 64;

        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public Circle(Point3d center, double radius)
        {
            Plane p = Plane.WorldXY;
            p.Origin = center;
            Plane = p;
            Radius = radius;
        }

        internal Plane Plane { get; set; }
        internal double Radius { get; set; }
        internal Point3d Center => Plane.Origin;

        // The circle as a closed polygon of Segments sides (first point repeated at the end).
        internal Point3d[] Points()
        {
            var pts = new Point3d[Segments + 1];
            for (int i = 0; i < Segments; i++)
            {
                double a = 2 * Math.PI * i / Segments;
                pts[i] = Plane.PointAt(Radius * Math.Cos(a), Radius * Math.Sin(a));
            }
            pts[Segments] = pts[0];
            return pts;
        }

        /// <summary>
        /// In this stub, this gives a closed 64-sided polyline through Points(). RhinoCommon
        /// instead gives an exact rational degree-2 NURBS circle, so lengths and points along the
        /// curve differ slightly here.
        /// </summary>
        public NurbsCurve ToNurbsCurve()
        {
            return new NurbsCurve(Points());
        }
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height)
        {
            BaseCircle = baseCircle;
            Height = height;
        }

        internal Circle BaseCircle { get; set; }
        internal double Height { get; set; }

        /// <summary>
        /// In this stub, the side is 64 flat quads from the segmented circle, and each cap is one
        /// flat 64-sided face. RhinoCommon builds an exact cylindrical surface with circular caps.
        /// The bottom cap's points are reversed so that its face winds opposite to the top cap.
        /// </summary>
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            Point3d[] b = BaseCircle.Points();
            Vector3d up = BaseCircle.Plane.ZAxis * Height;
            int n = Circle.Segments;
            var faces = new List<Point3d[]>();
            for (int i = 0; i < n; i++)
            {
                faces.Add(new[] { b[i], b[i + 1], b[i + 1] + up, b[i] + up });
            }
            if (capBottom)
            {
                faces.Add(b.Take(n).Reverse().ToArray());
            }
            if (capTop)
            {
                faces.Add(b.Take(n).Select(p => p + up).ToArray());
            }
            return new Brep(faces);
        }
    }

    public struct Transform
    {
        // Row-major 4x4 matrix; default(Transform) is the zero matrix, as in Rhino.
        private double m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        internal static Transform Identity
        {
            get
            {
                var t = new Transform();
                t.m00 = t.m11 = t.m22 = t.m33 = 1;
                return t;
            }
        }

        public static Transform Translation(Vector3d motion)
        {
            Transform t = Identity;
            t.m03 = motion.X;
            t.m13 = motion.Y;
            t.m23 = motion.Z;
            return t;
        }

        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            Vector3d k = rotationAxis;
            if (!k.Unitize())
            {
                return Identity;
            }
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), v = 1 - c;
            Transform t = Identity;
            t.m00 = c + k.X * k.X * v;
            t.m01 = k.X * k.Y * v - k.Z * s;
            t.m02 = k.X * k.Z * v + k.Y * s;
            t.m10 = k.Y * k.X * v + k.Z * s;
            t.m11 = c + k.Y * k.Y * v;
            t.m12 = k.Y * k.Z * v - k.X * s;
            t.m20 = k.Z * k.X * v - k.Y * s;
            t.m21 = k.Z * k.Y * v + k.X * s;
            t.m22 = c + k.Z * k.Z * v;
            Vector3d moved = t.ApplyLinear(new Vector3d(rotationCenter.X, rotationCenter.Y, rotationCenter.Z));
            t.m03 = rotationCenter.X - moved.X;
            t.m13 = rotationCenter.Y - moved.Y;
            t.m23 = rotationCenter.Z - moved.Z;
            return t;
        }

        // Maps plane0's frame onto plane1's: Origin0 + aX0 + bY0 + cZ0 goes to Origin1 + aX1 + bY1 + cZ1.
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Vector3d x0 = plane0.XAxis, y0 = plane0.YAxis, z0 = plane0.ZAxis;
            Vector3d x1 = plane1.XAxis, y1 = plane1.YAxis, z1 = plane1.ZAxis;
            Transform t = Identity;
            t.m00 = x1.X * x0.X + y1.X * y0.X + z1.X * z0.X;
            t.m01 = x1.X * x0.Y + y1.X * y0.Y + z1.X * z0.Y;
            t.m02 = x1.X * x0.Z + y1.X * y0.Z + z1.X * z0.Z;
            t.m10 = x1.Y * x0.X + y1.Y * y0.X + z1.Y * z0.X;
            t.m11 = x1.Y * x0.Y + y1.Y * y0.Y + z1.Y * z0.Y;
            t.m12 = x1.Y * x0.Z + y1.Y * y0.Z + z1.Y * z0.Z;
            t.m20 = x1.Z * x0.X + y1.Z * y0.X + z1.Z * z0.X;
            t.m21 = x1.Z * x0.Y + y1.Z * y0.Y + z1.Z * z0.Y;
            t.m22 = x1.Z * x0.Z + y1.Z * y0.Z + z1.Z * z0.Z;
            Point3d o0 = plane0.Origin;
            Vector3d moved = t.ApplyLinear(new Vector3d(o0.X, o0.Y, o0.Z));
            t.m03 = plane1.Origin.X - moved.X;
            t.m13 = plane1.Origin.Y - moved.Y;
            t.m23 = plane1.Origin.Z - moved.Z;
            return t;
        }

        internal Point3d Apply(Point3d p)
        {
            double x = m00 * p.X + m01 * p.Y + m02 * p.Z + m03;
            double y = m10 * p.X + m11 * p.Y + m12 * p.Z + m13;
            double z = m20 * p.X + m21 * p.Y + m22 * p.Z + m23;
            double w = m30 * p.X + m31 * p.Y + m32 * p.Z + m33;
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }

        internal Vector3d ApplyLinear(Vector3d v)
        {
            return new Vector3d(m00 * v.X + m01 * v.Y + m02 * v.Z, m10 * v.X + m11 * v.Y + m12 * v.Z,
                m20 * v.X + m21 * v.Y + m22 * v.Z);
        }
    }

}

namespace Rhino.Collections
{
    // Base list of Polyline.
    public class Point3dList : List<Rhino.Geometry.Point3d>
    {
        public Point3dList()
        {
        }

        public Point3dList(IEnumerable<Rhino.Geometry.Point3d> collection) : base(collection)
        {
        }
    }
}

namespace Rhino.Geometry
{
    public class Polyline : Rhino.Collections.Point3dList
    {
        public Polyline(IEnumerable<Point3d> collection) : base(collection)
        {
        }

        public NurbsCurve ToNurbsCurve()
        {
            return new NurbsCurve(this);
        }
    }
}
