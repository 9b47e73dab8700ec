// Stand-in for RhinoCommon (Rhino.Geometry surfaces, breps and meshes: Surface, NurbsSurface, Extrusion,
// Brep, BrepFace, Rhino.Geometry.Collections face/vertex lists, AreaMassProperties, Mesh,
// MeshingParameters). No CAD kernel: a surface or brep keeps its faces as flat polygons (from the
// profiles, boxes and corners it was made of). Solidity, capping, joining, areas and bounding boxes are
// computed from those polygons; booleans return plausible results (difference keeps the first operand,
// union joins the inputs).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        internal List<Point3d[]> Polys;

        internal Surface(IEnumerable<Point3d[]> polys)
        {
            Polys = polys.ToList();
        }

        internal override IEnumerable<Point3d> KeptPoints => Polys.SelectMany(p => p);

        internal override void ApplyTransform(Transform xform)
        {
            Polys = Polys.Select(p => p.Select(xform.Apply).ToArray()).ToList();
        }

        internal override void CopyData()
        {
            Polys = Polys.Select(p => (Point3d[])p.Clone()).ToList();
        }

        // Sweeps each segment of the profile's polyline along direction.
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile == null || profile.Points.Count < 2 || direction.Length <= 0)
            {
                return null;
            }
            return new NurbsSurface(Brep.Strip(profile.Points, profile.Points.Select(p => p + direction).ToList()));
        }

        public Brep ToBrep()
        {
            return new Brep(Polys.Select(p => (Point3d[])p.Clone()));
        }
    }

    public class NurbsSurface : Surface
    {
        internal NurbsSurface(IEnumerable<Point3d[]> polys) : base(polys)
        {
        }

        public static NurbsSurface CreateFromCorners(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4)
        {
            if (!corner1.IsValid || !corner2.IsValid || !corner3.IsValid || !corner4.IsValid)
            {
                return null;
            }
            return new NurbsSurface(new[] { new[] { corner1, corner2, corner3, corner4 } });
        }
    }

    public class Extrusion : Surface
    {
        internal Extrusion(IEnumerable<Point3d[]> polys) : base(polys)
        {
        }

        // Extrudes a planar curve along its plane normal (upwards for a horizontal curve).
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || planarCurve.Points.Count < 2 || height == 0)
            {
                return null;
            }
            Vector3d n = planarCurve.PolygonNormal();
            if (!n.Unitize())
            {
                return null;
            }
            if (n.Z < 0)
            {
                n = -n;
            }
            var bottom = planarCurve.Points;
            var top = bottom.Select(p => p + n * height).ToList();
            var polys = Brep.Strip(bottom, top);
            if (cap && planarCurve.IsClosed)
            {
                polys.Add(bottom.Take(bottom.Count - 1).Reverse().ToArray());
                polys.Add(top.Take(top.Count - 1).ToArray());
            }
            return new Extrusion(polys);
        }
    }

    public class BrepFace : Surface
    {
        internal BrepFace(Point3d[] poly) : base(new[] { poly })
        {
        }

        public Surface DuplicateSurface()
        {
            return new NurbsSurface(Polys.Select(p => (Point3d[])p.Clone()));
        }
    }

    public enum LoftType
    {
        Normal,
        Straight
    }

    public class Brep : GeometryBase
    {
        internal List<Point3d[]> Polys;

        internal Brep(IEnumerable<Point3d[]> polys)
        {
            Polys = polys.Where(p => p.Length >= 3).ToList();
        }

        internal override IEnumerable<Point3d> KeptPoints => Polys.SelectMany(p => p);

        internal override void ApplyTransform(Transform xform)
        {
            Polys = Polys.Select(p => p.Select(xform.Apply).ToArray()).ToList();
        }

        internal override void CopyData()
        {
            Polys = Polys.Select(p => (Point3d[])p.Clone()).ToList();
        }

        public BrepFaceList Faces => new BrepFaceList(this);

        // Closed when every polygon edge is shared by exactly two faces.
        public bool IsSolid => Polys.Count > 0 && NakedEdges().Count == 0;

        public Brep CapPlanarHoles(double tolerance)
        {
            var naked = NakedEdges();
            var copy = (Brep)Copy();
            if (naked.Count == 0)
            {
                return copy;
            }
            var loops = Chain(naked);
            bool capped = false;
            foreach (var loop in loops)
            {
                if (loop.Count >= 3 && IsPlanar(loop, Math.Max(tolerance, 1e-6)))
                {
                    copy.Polys.Add(loop.ToArray());
                    capped = true;
                }
            }
            return capped ? copy : null;
        }

        /// <summary>
        /// secondBrep and tolerance are ignored in this stub, so nothing is cut away, unlike Rhino,
        /// which subtracts the second solid from the first.
        /// </summary>
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            return firstBrep == null ? new Brep[0] : new[] { (Brep)firstBrep.Copy() };
        }

        /// <summary>
        /// The second set and tolerance are ignored in this stub, and each non-null brep of the
        /// first set comes back whole, whereas Rhino subtracts the second set.
        /// </summary>
        public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance)
        {
            return firstSet.Where(b => b != null).Select(b => (Brep)b.Copy()).ToArray();
        }

        /// <summary>
        /// Overlapping solids are not merged in this stub: every face of every input is kept in one
        /// brep, whereas Rhino removes the parts that lie inside the other solids.
        /// </summary>
        public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance)
        {
            return JoinBreps(breps, tolerance);
        }

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            var pts = new List<Point3d> { corner1, corner2, corner3, corner4 };
            if (pts.Any(p => !p.IsValid))
            {
                return null;
            }
            // Coincident corners collapse the quad into a triangle.
            var poly = new List<Point3d>();
            foreach (var p in pts)
            {
                if (poly.Count == 0 || (poly[poly.Count - 1].DistanceTo(p) > tolerance && (poly.Count < 3 || poly[0].DistanceTo(p) > tolerance)))
                {
                    poly.Add(p);
                }
            }
            if (poly.Count < 3 || Newell(poly).Length <= tolerance * tolerance)
            {
                return null;
            }
            return new Brep(new[] { poly.ToArray() });
        }

        // Straight loft: ruled strips between consecutive curves, resampled to a common point count.
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var list = curves.Where(c => c != null && c.Points.Count >= 2).ToList();
            if (list.Count < 2)
            {
                return new Brep[0];
            }
            int n = list.Max(c => c.Points.Count);
            var sections = list.Select(c => c.Points.Count == n ? c.Points : Resample(c.Points, n)).ToList();
            var polys = new List<Point3d[]>();
            for (int i = 0; i + 1 < sections.Count; i++)
            {
                polys.AddRange(Strip(sections[i], sections[i + 1]));
            }
            if (closed)
            {
                polys.AddRange(Strip(sections[sections.Count - 1], sections[0]));
            }
            return new[] { new Brep(polys) };
        }

        public static Brep CreateFromSurface(Surface surface)
        {
            return surface == null ? null : surface.ToBrep();
        }

        // One planar face per closed planar curve.
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var c in inputLoops)
            {
                if (c != null && c.IsClosed && IsPlanar(c.Points, Math.Max(tolerance, 1e-6)))
                {
                    result.Add(new Brep(new[] { c.Points.Take(c.Points.Count - 1).ToArray() }));
                }
            }
            return result.Count > 0 ? result.ToArray() : null;
        }

        // Gathers the faces of all inputs into one brep.
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var list = brepsToJoin.Where(b => b != null).ToList();
            if (list.Count == 0)
            {
                return new Brep[0];
            }
            return new[] { new Brep(list.SelectMany(b => b.Polys.Select(p => (Point3d[])p.Clone()))) };
        }

        internal double Area()
        {
            return Polys.Sum(p => Newell(p).Length / 2.0);
        }

        // Quads between two point rows (segment i of a with segment i of b).
        internal static List<Point3d[]> Strip(IList<Point3d> a, IList<Point3d> b)
        {
            var polys = new List<Point3d[]>();
            for (int i = 0; i + 1 < Math.Min(a.Count, b.Count); i++)
            {
                polys.Add(new[] { a[i], a[i + 1], b[i + 1], b[i] });
            }
            return polys;
        }

        internal static Vector3d Newell(IList<Point3d> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                Point3d p = pts[i], q = pts[(i + 1) % pts.Count];
                x += (p.Y - q.Y) * (p.Z + q.Z);
                y += (p.Z - q.Z) * (p.X + q.X);
                z += (p.X - q.X) * (p.Y + q.Y);
            }
            return new Vector3d(x, y, z);
        }

        private static bool IsPlanar(IList<Point3d> pts, double tolerance)
        {
            Vector3d n = Newell(pts);
            if (!n.Unitize())
            {
                return false;
            }
            return pts.All(p => Math.Abs((p - pts[0]) * n) <= tolerance);
        }

        private static List<Point3d> Resample(List<Point3d> pts, int n)
        {
            var cum = new List<double> { 0 };
            for (int i = 1; i < pts.Count; i++)
            {
                cum.Add(cum[i - 1] + pts[i].DistanceTo(pts[i - 1]));
            }
            double total = cum[cum.Count - 1];
            var result = new List<Point3d>();
            int seg = 1;
            for (int k = 0; k < n; k++)
            {
                double d = total * k / (n - 1);
                while (seg < pts.Count - 1 && cum[seg] < d)
                {
                    seg++;
                }
                double len = cum[seg] - cum[seg - 1];
                double t = len > 0 ? (d - cum[seg - 1]) / len : 0;
                result.Add(pts[seg - 1] + (pts[seg] - pts[seg - 1]) * t);
            }
            return result;
        }

        private static string Key(Point3d p)
        {
            return $"{Math.Round(p.X, 4)}|{Math.Round(p.Y, 4)}|{Math.Round(p.Z, 4)}";
        }

        // Directed edges (as point pairs) that no other face edge covers.
        private List<(Point3d, Point3d)> NakedEdges()
        {
            var count = new Dictionary<string, int>();
            var edges = new List<(Point3d, Point3d, string)>();
            foreach (var poly in Polys)
            {
                for (int i = 0; i < poly.Length; i++)
                {
                    Point3d a = poly[i], b = poly[(i + 1) % poly.Length];
                    string ka = Key(a), kb = Key(b);
                    if (ka == kb)
                    {
                        continue;
                    }
                    string key = string.CompareOrdinal(ka, kb) < 0 ? ka + "/" + kb : kb + "/" + ka;
                    count[key] = count.TryGetValue(key, out int c) ? c + 1 : 1;
                    edges.Add((a, b, key));
                }
            }
            return edges.Where(e => count[e.Item3] == 1).Select(e => (e.Item1, e.Item2)).ToList();
        }

        // Naked edges linked head to tail into loops (each loop reversed so a cap faces outwards).
        private static List<List<Point3d>> Chain(List<(Point3d, Point3d)> edges)
        {
            var loops = new List<List<Point3d>>();
            var rest = new List<(Point3d, Point3d)>(edges);
            while (rest.Count > 0)
            {
                var loop = new List<Point3d> { rest[0].Item1 };
                Point3d head = rest[0].Item2;
                rest.RemoveAt(0);
                while (Key(head) != Key(loop[0]))
                {
                    int i = rest.FindIndex(e => Key(e.Item1) == Key(head));
                    if (i < 0)
                    {
                        break;
                    }
                    loop.Add(head);
                    head = rest[i].Item2;
                    rest.RemoveAt(i);
                }
                loop.Reverse();
                loops.Add(loop);
            }
            return loops;
        }
    }

    public class AreaMassProperties
    {
        private AreaMassProperties(double area)
        {
            Area = area;
        }

        public double Area { get; }

        // Total area of the brep's faces.
        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null || brep.Polys.Count == 0)
            {
                return null;
            }
            return new AreaMassProperties(brep.Area());
        }
    }

    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
            Normals = new MeshVertexNormalList(this);
        }

        public MeshVertexList Vertices { get; private set; }
        public MeshFaceList Faces { get; private set; }
        public MeshVertexNormalList Normals { get; private set; }

        internal override IEnumerable<Point3d> KeptPoints => Vertices.Points;

        internal override void ApplyTransform(Transform xform)
        {
            for (int i = 0; i < Vertices.Points.Count; i++)
            {
                Vertices.Points[i] = xform.Apply(Vertices.Points[i]);
            }
            Normals.ComputeNormals();
        }

        internal override void CopyData()
        {
            var v = new MeshVertexList();
            v.Points.AddRange(Vertices.Points);
            var f = new MeshFaceList();
            f.Faces.AddRange(Faces.Faces.Select(x => (int[])x.Clone()));
            Vertices = v;
            Faces = f;
            Normals = new MeshVertexNormalList(this);
            Normals.ComputeNormals();
        }

        /// <summary>
        /// This stub does nothing and reports success, whereas Rhino removes unused vertices and
        /// other unused data.
        /// </summary>
        public bool Compact()
        {
            return true;
        }

        // One mesh per brep face (the face polygon fanned into triangles, quads kept).
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null)
            {
                return null;
            }
            var meshes = new List<Mesh>();
            foreach (var poly in brep.Polys)
            {
                var m = new Mesh();
                foreach (var p in poly)
                {
                    m.Vertices.Add(p.X, p.Y, p.Z);
                }
                if (poly.Length == 4)
                {
                    m.Faces.AddFace(0, 1, 2, 3);
                }
                else
                {
                    for (int i = 1; i + 1 < poly.Length; i++)
                    {
                        m.Faces.AddFace(0, i, i + 1);
                    }
                }
                m.Normals.ComputeNormals();
                meshes.Add(m);
            }
            return meshes.ToArray();
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList
    {
        private readonly Brep _brep;

        internal BrepFaceList(Brep brep)
        {
            _brep = brep;
        }

        public int Count => _brep.Polys.Count;

        public BrepFace this[int index] => new BrepFace(_brep.Polys[index]);

        // Faces are already flat polygons: nothing to split or shrink.
        public bool SplitKinkyFaces(double kinkTolerance, bool compact)
        {
            return true;
        }

        public bool ShrinkFaces()
        {
            return true;
        }
    }

    public class MeshVertexList
    {
        internal readonly List<Point3d> Points = new List<Point3d>();

        internal int Count => Points.Count;

        public int Add(double x, double y, double z)
        {
            Points.Add(new Point3d(x, y, z));
            return Points.Count - 1;
        }
    }

    public class MeshFaceList
    {
        internal readonly List<int[]> Faces = new List<int[]>();

        internal int Count => Faces.Count;

        public int AddFace(int vertex1, int vertex2, int vertex3)
        {
            Faces.Add(new[] { vertex1, vertex2, vertex3 });
            return Faces.Count - 1;
        }

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            Faces.Add(new[] { vertex1, vertex2, vertex3, vertex4 });
            return Faces.Count - 1;
        }
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh _mesh;
        internal readonly List<Vector3d> Normals = new List<Vector3d>();

        internal MeshVertexNormalList(Mesh mesh)
        {
            _mesh = mesh;
        }

        internal int Count => Normals.Count;

        // Each vertex normal is the unit sum of the (area weighted) normals of the faces using it.
        public bool ComputeNormals()
        {
            var pts = _mesh.Vertices.Points;
            var sums = new Vector3d[pts.Count];
            foreach (var f in _mesh.Faces.Faces)
            {
                if (f.Any(i => i < 0 || i >= pts.Count))
                {
                    continue;
                }
                Vector3d n = Brep.Newell(f.Select(i => pts[i]).ToList());
                foreach (int i in f)
                {
                    sums[i] += n;
                }
            }
            Normals.Clear();
            foreach (var s in sums)
            {
                Vector3d n = s;
                n.Unitize();
                Normals.Add(n);
            }
            return pts.Count > 0;
        }
    }
}
