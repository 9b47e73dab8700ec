// Stand-in for RhinoCommon (Rhino.Runtime.CommonObject, Rhino.Geometry.GeometryBase and the curves:
// Curve, NurbsCurve, LineCurve, PolylineCurve, ArcCurve, Point; Rhino.Geometry.Intersect). No NURBS
// kernel: every curve keeps its points as a polyline (circles as a 64-sided polygon), which is what
// bounding boxes, closedness, joining, transforms and curve/curve intersection are computed from.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Runtime
{
    public abstract class CommonObject
    {
        private Dictionary<string, string> _userStrings = new Dictionary<string, string>();

        public virtual bool IsValid => true;

        // A copy made by MemberwiseClone gets its own user strings.
        protected void CopyUserStrings()
        {
            _userStrings = new Dictionary<string, string>(_userStrings);
        }

        public bool SetUserString(string key, string value)
        {
            if (key == null)
            {
                return false;
            }
            if (value == null)
            {
                _userStrings.Remove(key);
            }
            else
            {
                _userStrings[key] = value;
            }
            return true;
        }

        public string GetUserString(string key)
        {
            return key != null && _userStrings.TryGetValue(key, out var v) ? v : null;
        }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        // The points the geometry keeps (transforms and bounding boxes work on these).
        internal abstract IEnumerable<Point3d> KeptPoints { get; }

        internal abstract void ApplyTransform(Transform xform);

        // A deep copy of the kept data (user strings included).
        internal GeometryBase Copy()
        {
            var copy = (GeometryBase)MemberwiseClone();
            copy.CopyUserStrings();
            copy.CopyData();
            return copy;
        }

        internal virtual void CopyData()
        {
        }

        public override bool IsValid => KeptPoints.Any() && KeptPoints.All(p => p.IsValid);

        /// <summary>
        /// accurate is ignored in this stub, and the box always spans the kept points, whereas in
        /// Rhino false may give a looser box than true.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate)
        {
            return new BoundingBox(KeptPoints);
        }

        /// <summary>
        /// This stub always reports success, whereas Rhino returns false when the transformation
        /// cannot be applied.
        /// </summary>
        public bool Transform(Transform xform)
        {
            ApplyTransform(xform);
            return true;
        }

        public bool Translate(Vector3d translationVector)
        {
            ApplyTransform(Rhino.Geometry.Transform.Translation(translationVector));
            return true;
        }
    }

    public abstract class Curve : GeometryBase
    {
        internal List<Point3d> Points;

        internal Curve(IEnumerable<Point3d> points)
        {
            Points = points.ToList();
        }

        internal override IEnumerable<Point3d> KeptPoints => Points;

        internal override void ApplyTransform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++)
            {
                Points[i] = xform.Apply(Points[i]);
            }
        }

        internal override void CopyData()
        {
            Points = new List<Point3d>(Points);
        }

        public override bool IsValid => Points.Count >= 2 && base.IsValid;

        public bool IsClosed => Points.Count >= 4 && Points[0].DistanceTo(Points[Points.Count - 1]) <= 1e-9;

        public Curve DuplicateCurve()
        {
            return (Curve)Copy();
        }

        // Chains curves whose ends meet (within 1e-6) into polyline curves.
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            const double tol = 1e-6;
            var pending = inputCurves.Where(c => c != null && c.Points.Count >= 2).Select(c => new List<Point3d>(c.Points)).ToList();
            var result = new List<Curve>();
            while (pending.Count > 0)
            {
                var chain = pending[0];
                pending.RemoveAt(0);
                bool grew = true;
                while (grew && !(chain.Count >= 4 && chain[0].DistanceTo(chain[chain.Count - 1]) <= tol))
                {
                    grew = false;
                    for (int i = 0; i < pending.Count; i++)
                    {
                        var seg = pending[i];
                        Point3d end = chain[chain.Count - 1], start = chain[0];
                        if (end.DistanceTo(seg[0]) <= tol)
                        {
                            chain.AddRange(seg.Skip(1));
                        }
                        else if (end.DistanceTo(seg[seg.Count - 1]) <= tol)
                        {
                            chain.AddRange(Enumerable.Reverse(seg).Skip(1));
                        }
                        else if (start.DistanceTo(seg[seg.Count - 1]) <= tol)
                        {
                            chain.InsertRange(0, seg.Take(seg.Count - 1));
                        }
                        else if (start.DistanceTo(seg[0]) <= tol)
                        {
                            chain.InsertRange(0, Enumerable.Reverse(seg).Take(seg.Count - 1));
                        }
                        else
                        {
                            continue;
                        }
                        pending.RemoveAt(i);
                        grew = true;
                        break;
                    }
                }
                if (chain.Count >= 4 && chain[0].DistanceTo(chain[chain.Count - 1]) <= tol)
                {
                    chain[chain.Count - 1] = chain[0];
                }
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }

        // Newell normal of the kept polygon (zero for a straight curve).
        internal Vector3d PolygonNormal()
        {
            return Brep.Newell(Points);
        }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points)
        {
        }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points)
        {
        }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Line line) : base(new[] { line.From, line.To })
        {
        }

        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to })
        {
        }
    }

    public class ArcCurve : Curve
    {
        public ArcCurve(Circle circle) : base(circle.Points())
        {
        }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        internal Point3d Location { get; set; }

        internal override IEnumerable<Point3d> KeptPoints => new[] { Location };

        internal override void ApplyTransform(Transform xform)
        {
            Location = xform.Apply(Location);
        }
    }
}

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public Point3d PointA { get; internal set; }
        internal Point3d PointB { get; set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> _events;

        internal CurveIntersections(List<IntersectionEvent> events)
        {
            _events = events;
        }

        public int Count => _events.Count;

        internal IntersectionEvent this[int index] => _events[index];

        public IEnumerator<IntersectionEvent> GetEnumerator()
        {
            return _events.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class Intersection
    {
        // Segment-by-segment closest approach of the two kept polylines; a pair closer than
        // tolerance gives an event (repeated points at shared vertices are dropped).
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            var events = new List<IntersectionEvent>();
            if (curveA == null || curveB == null)
            {
                return new CurveIntersections(events);
            }
            var a = curveA.Points;
            var b = curveB.Points;
            for (int i = 0; i + 1 < a.Count; i++)
            {
                for (int j = 0; j + 1 < b.Count; j++)
                {
                    ClosestPoints(a[i], a[i + 1], b[j], b[j + 1], out Point3d pa, out Point3d pb);
                    if (pa.DistanceTo(pb) <= tolerance && !events.Any(e => e.PointA.DistanceTo(pa) <= tolerance))
                    {
                        events.Add(new IntersectionEvent { PointA = pa, PointB = pb });
                    }
                }
            }
            return new CurveIntersections(events);
        }

        private static void ClosestPoints(Point3d p0, Point3d p1, Point3d q0, Point3d q1, out Point3d pa, out Point3d pb)
        {
            Vector3d d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            double s, t;
            if (a <= 1e-18 && e <= 1e-18)
            {
                s = t = 0;
            }
            else if (a <= 1e-18)
            {
                s = 0;
                t = Clamp(f / e);
            }
            else
            {
                double c = d1 * r;
                if (e <= 1e-18)
                {
                    t = 0;
                    s = Clamp(-c / a);
                }
                else
                {
                    double b = d1 * d2, denom = a * e - b * b;
                    s = denom > 1e-18 ? Clamp((b * f - c * e) / denom) : 0;
                    t = (b * s + f) / e;
                    if (t < 0)
                    {
                        t = 0;
                        s = Clamp(-c / a);
                    }
                    else if (t > 1)
                    {
                        t = 1;
                        s = Clamp((b - c) / a);
                    }
                }
            }
            pa = p0 + d1 * s;
            pb = q0 + d2 * t;
        }

        private static double Clamp(double v)
        {
            return v < 0 ? 0 : v > 1 ? 1 : v;
        }
    }
}
