/*
 * Works out analytical supports and beam line loads from MB Pro building data, builds the line and
 * mesh geometry wrappers used in the Speckle/Rhino export, and converts project metadata, grids
 * and levels. Each geometry builder makes a Speckle object (Line or Mesh, in "mm") and a matching
 * Rhino object from the same coordinates, and puts both in one SpeckleGeometryWrapper with an
 * empty property group. The beam box builders compute a local frame and eight corners, then pass
 * six quads to the multi-polygon mesh builder. Support and line-load lookups use the shared _grid
 * resolver to turn grid labels and area codes into plan coordinates.
 */
using DalviZo.SpeckleIntegration.CustomTypes;
using DalviZo.Data;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Geometry;
using Speckle.Sdk.Models;

namespace DalviZo.SpeckleIntegration;

/// <summary>
/// Converts MB Pro BuildingData objects to Speckle/Rhino geometry exports
/// </summary>
public partial class MBPToSpeckleConverter
{
    /// <summary>
    /// Finds what a column rests on: a strip foundation first, then a mat foundation on the same
    /// floor (floor names compared case-insensitively). Returns a "Fixed" restraint record naming
    /// the support, or null when nothing matches.
    /// </summary>
    private Dictionary<string, object>? ResolveAnalyticalSupport(BuildingData data, LayoutColumn col)
    {
        // Cache key is floor and grid intersection joined by "|". A hit in _analyticalSupportIdx
        // returns at once, and this method never adds to that cache.
        var key = $"{col.Floor}|{col.Grid_Intersection}";
        if (_analyticalSupportIdx != null && _analyticalSupportIdx.TryGetValue(key, out var cached))
            return cached;

        // 檢查 Strip
        if (data.Layout_StripFoundation != null && !string.IsNullOrEmpty(col.Grid_Intersection))
        {
            // The first strip that passes the checks wins, so list order decides between
            // overlapping strips. Strips are only tried when the column has a grid intersection.
            foreach (var strip in data.Layout_StripFoundation)
            {
                // Void strips are skipped, as are null entries.
                if (strip == null || strip.Is_Void)
                    continue;
                if (!string.Equals(strip.Floor, col.Floor, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (IsColumnOnStripFoundation(col.Grid_Intersection, strip.Start_Grid, strip.End_Grid))
                    return new Dictionary<string, object>
                    {
                        ["restraint"] = "Fixed",
                        ["support_type"] = "StripFoundation",
                        ["support_instance_id"] = strip.Instance_ID ?? "",
                        ["support_type_id"] = strip.Type_ID ?? ""
                    };
            }
        }

        // 檢查 Mat
        if (data.Layout_MatFoundation != null)
        {
            // Mat checks need the column as plan coordinates; if the label does not resolve, no
            // mat can match and the method falls through to null.
            var coord = _grid.ResolveGridIntersection(col.Grid_Intersection);
            if (coord.HasValue)
            {
                foreach (var mat in data.Layout_MatFoundation)
                {
                    if (mat == null || mat.Is_Void)
                        continue;
                    if (!string.Equals(mat.Floor, col.Floor, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // The area code has to parse to a range even when a moved quad exists, because
                    // a mat with an unparsable code is skipped before the quad is looked at.
                    var range = _grid.ParseAreaCode(mat.Area_Code);
                    if (!range.HasValue)
                        continue;
                    // A moved area quad, when present, replaces the rectangle test, and
                    // containment allows a tolerance of 1.0.
                    if (_grid.TryGetMovedAreaQuad(mat.Area_Code, out var mq))
                    {
                        // Otherwise the range is read as (xMin, xMax, yMin, yMax), widened by 1 on
                        // every side; e.g. range (0, 6000, 0, 8000) still accepts a column at x =
                        // 6000.5.
                        if (!DalviZo.SpeckleIntegration.GridResolver.QuadContains(mq, coord.Value.Item1, coord.Value.Item2, 1.0))
                            continue;
                    }
                    else if (coord.Value.Item1 < range.Value.Item1 - 1 || coord.Value.Item1 > range.Value.Item2 + 1
                         || coord.Value.Item2 < range.Value.Item3 - 1 || coord.Value.Item2 > range.Value.Item4 + 1)
                        continue;

                    // Only the first mat that contains the column is returned; missing IDs become
                    // empty strings.
                    return new Dictionary<string, object>
                    {
                        ["restraint"] = "Fixed",
                        ["support_type"] = "MatFoundation",
                        ["support_instance_id"] = mat.Instance_ID ?? "",
                        ["support_type_id"] = mat.Type_ID ?? ""
                    };
                }
            }
        }

        // Null here means neither a strip nor a mat carries this column.
        return null;
    }

    /// <summary>
    /// Decides whether a column's grid intersection lies on the segment between a strip's start and
    /// end grids, in three stages: exact label match, distance from the line, and position along
    /// it. Both tolerances are 1 coordinate unit.
    /// </summary>
    private bool IsColumnOnStripFoundation(string? colGI, string? startGrid, string? endGrid)
    {
        // A strip without both end grids can never carry a column.
        if (string.IsNullOrEmpty(startGrid) || string.IsNullOrEmpty(endGrid))
            return false;

        // 第一層：精確匹配
        if (string.Equals(colGI, startGrid, StringComparison.OrdinalIgnoreCase))
            return true;
        // Labels are compared case-insensitively, so a column sitting exactly on either end
        // matches without resolving any coordinates.
        if (string.Equals(colGI, endGrid, StringComparison.OrdinalIgnoreCase))
            return true;

        // If any of the three labels fails to resolve, the geometric tests cannot run and the
        // answer is false.
        var colC = _grid.ResolveGridIntersection(colGI);
        var start = _grid.ResolveGridIntersection(startGrid);
        var end = _grid.ResolveGridIntersection(endGrid);
        if (!colC.HasValue || !start.HasValue || !end.HasValue)
            return false;

        double cx = colC.Value.Item1, cy = colC.Value.Item2;
        double ax = start.Value.Item1, ay = start.Value.Item2;
        double bx = end.Value.Item1, by = end.Value.Item2;
        double vx = bx - ax, vy = by - ay;
        // d2 is the squared strip length; strips shorter than 1 unit are rejected, which also
        // keeps the divisions below away from zero.
        double d2 = vx * vx + vy * vy;
        if (d2 < 1.0) return false;

        // 第二層：共線檢查
        double cross = Math.Abs((cx - ax) * vy - (cy - ay) * vx);
        // The cross product divided by the length gives the perpendicular distance. Example: strip
        // (0,0)→(6000,0), column (3000,0.5): cross = |3000·0 − 0.5·6000| = 3000, dist = 3000/6000
        // = 0.5, which passes.
        double dist = cross / Math.Sqrt(d2);
        if (dist > 1.0) return false;

        // 第三層：投影範圍檢查
        double t = ((cx - ax) * vx + (cy - ay) * vy) / d2;
        // t is the projection as a fraction of the length; 1/√d2 turns the 1-unit tolerance into
        // that fraction. In the example t = 3000·6000/36e6 = 0.5, and the allowed band is
        // [−1/6000, 1 + 1/6000].
        return t >= -1.0 / Math.Sqrt(d2) && t <= 1.0 + 1.0 / Math.Sqrt(d2);
    }

    /// <summary>
    /// Groups beam line loads by beam key, keeping only loads whose parent member type is MainBeam;
    /// a missing type counts as MainBeam. Keys are compared case-insensitively, and several loads
    /// on one beam are kept in input order.
    /// </summary>
    private Dictionary<string, List<Dictionary<string, object>>> BuildAnalyticalLineLoadIndex(BuildingData data)
    {
        var result = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
        if (data.Layout_BeamLineLoad == null)
            return result;

        foreach (var ll in data.Layout_BeamLineLoad)
        {
            if (ll == null) continue;
            var parentType = ll.Parent_Member_Type ?? "MainBeam";
            if (!string.Equals(parentType, "MainBeam", StringComparison.OrdinalIgnoreCase))
                continue;

            // Takes the first catalog entry whose Load_ID matches case-insensitively. With no
            // match, the dead load becomes 0.0, the live load stays null and the description is
            // empty.
            var load = data.Catalog_LineLoad?.FirstOrDefault(c => c != null && string.Equals(c.Load_ID, ll.Load_ID, StringComparison.OrdinalIgnoreCase));

            var dict = new Dictionary<string, object>
            {
                ["instance_id"] = ll.Instance_ID ?? "",
                ["load_id"] = ll.Load_ID ?? "",
                ["range_start"] = ll.Range_Start,
                ["range_end"] = ll.Range_End,
                ["w_dead"] = load?.W_Dead ?? 0.0,
                ["w_live"] = load?.W_Live,
                ["description"] = load?.Description ?? "",
                ["notes"] = ll.Notes ?? ""
            };

            // Each load gets a new record; loads on the same floor and grid pair share one list.
            var key = MakeBeamKey(ll.Floor, ll.Start_Grid, ll.End_Grid);
            if (!result.TryGetValue(key, out var list))
            {
                list = new List<Dictionary<string, object>>();
                result[key] = list;
            }
            list.Add(dict);
        }
        return result;
    }

    /// <summary>
    /// Builds a two-point line as both a Speckle Line and a Rhino LineCurve from the same
    /// millimetre coordinates.
    /// </summary>
    private static SpeckleGeometryWrapper CreateLineGeometryWrapper(
        double sx, double sy, double sz, double ex, double ey, double ez, List<string> path)
    {
        var startPt = new Point(sx, sy, sz, "mm");
        // When _pointValueProp is set, each point also receives its coordinates as a three-value
        // list.
        _pointValueProp?.SetValue(startPt, new List<double> { sx, sy, sz });
        var endPt = new Point(ex, ey, ez, "mm");
        _pointValueProp?.SetValue(endPt, new List<double> { ex, ey, ez });

        var line = new Line
        {
            units = "mm",
            start = startPt,
            end = endPt
        };
        var lineCurve = new Rhino.Geometry.LineCurve(
            new Rhino.Geometry.Line(
                new Rhino.Geometry.Point3d(sx, sy, sz),
                new Rhino.Geometry.Point3d(ex, ey, ez)));

        var wrapper = new SpeckleGeometryWrapper();
        wrapper.Base = line;
        wrapper.GeometryBase = lineCurve;
        // The path list is copied, so later changes to the caller's list do not reach the wrapper.
        wrapper.Path = new List<string>(path);
        wrapper.Properties = new SpecklePropertyGroupGoo(new Dictionary<string, object>());
        wrapper.Color = null;
        wrapper.Material = null;
        return wrapper;
    }

    /// <summary>
    /// Sweeps a width × depth rectangle along the start–end axis to make a closed box mesh. Returns
    /// null for non-positive sizes or an axis shorter than 0.001, so callers must handle null.
    /// </summary>
    private static SpeckleGeometryWrapper CreateBeamBoxMeshGeometryWrapper(
        double sx, double sy, double sz, double ex, double ey, double ez,
        double width, double depth, double rotationDeg, List<string> path)
    {
        if (width <= 0 || depth <= 0)
            return null!;

        double dx = ex - sx, dy = ey - sy, dz = ez - sz;
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len < 0.001)
            return null!;
        double dirX = dx / len, dirY = dy / len, dirZ = dz / len;

        // 橫向 = UP_REF × 縱向；垂直構件取 Y 軸
        double yx, yy, yz;
        // The lateral axis is world up crossed with the axis, i.e. (−dirY, dirX, 0), which is
        // horizontal. A vertical member makes this near zero, so world Y is used in its place.
        yx = -dirY; yy = dirX; yz = 0;
        double yl = Math.Sqrt(yx * yx + yy * yy + yz * yz);
        if (yl < 1e-6) { yx = 0; yy = 1; yz = 0; yl = 1; }
        yx /= yl; yy /= yl; yz /= yl;

        double zx, zy, zz;
        // The depth axis is the member axis crossed with the lateral axis. For a beam along +X
        // this gives lateral (0,1,0) and depth (0,0,1), so depth points up.
        zx = dirY * yz - dirZ * yy;
        zy = dirZ * yx - dirX * yz;
        zz = dirX * yy - dirY * yx;
        double zl = Math.Sqrt(zx * zx + zy * zy + zz * zz);
        if (zl < 1e-6) return null!;
        zx /= zl; zy /= zl; zz /= zl;

        // 若角度近乎 0，不做旋轉
        if (Math.Abs(rotationDeg) > 1e-6)
        {
            double theta = rotationDeg * Math.PI / 180.0;
            double c = Math.Cos(theta), s = Math.Sin(theta);
            // Rodrigues rotation of both section axes about the member axis by rotationDeg; this
            // keeps them perpendicular to the axis and to each other.
            double yxN = yx * c + (dirY * yz - dirZ * yy) * s + dirX * (dirX * yx + dirY * yy + dirZ * yz) * (1 - c);
            double yyN = yy * c + (dirZ * yx - dirX * yz) * s + dirY * (dirX * yx + dirY * yy + dirZ * yz) * (1 - c);
            double yzN = yz * c + (dirX * yy - dirY * yx) * s + dirZ * (dirX * yx + dirY * yy + dirZ * yz) * (1 - c);
            double zxN = zx * c + (dirY * zz - dirZ * zy) * s + dirX * (dirX * zx + dirY * zy + dirZ * zz) * (1 - c);
            double zyN = zy * c + (dirZ * zx - dirX * zz) * s + dirY * (dirX * zx + dirY * zy + dirZ * zz) * (1 - c);
            double zzN = zz * c + (dirX * zy - dirY * zx) * s + dirZ * (dirX * zx + dirY * zy + dirZ * zz) * (1 - c);
            yx = yxN; yy = yyN; yz = yzN;
            zx = zxN; zy = zyN; zz = zzN;
        }

        // corner() moves a point by a·half-width along the lateral axis and b·half-depth along the
        // depth axis, with a and b each ±1.
        double hw = width / 2, hd = depth / 2;
        (double X, double Y, double Z) corner(double px, double py, double pz, int a, int b) =>
            (px + a * hw * yx + b * hd * zx, py + a * hw * yy + b * hd * zy, pz + a * hw * yz + b * hd * zz);

        // p1–p4 form the start section and p5–p8 the end section, with the same (a, b) pattern, so
        // p1 and p5 correspond along the member.
        var p1 = corner(sx, sy, sz, -1, -1); var p2 = corner(sx, sy, sz, -1, 1);
        var p3 = corner(sx, sy, sz, 1, -1);  var p4 = corner(sx, sy, sz, 1, 1);
        var p5 = corner(ex, ey, ez, -1, -1); var p6 = corner(ex, ey, ez, -1, 1);
        var p7 = corner(ex, ey, ez, 1, -1);  var p8 = corner(ex, ey, ez, 1, 1);

        var polygons = new List<List<(double X, double Y, double Z)>>
        {
            // The faces are, in order: the −lateral side, the +lateral side, the +depth side, the
            // −depth side, the start cap and the end cap. Each face gets its own four vertices,
            // giving 24 vertices with none shared.
            new List<(double, double, double)> { p1, p2, p6, p5 },
            new List<(double, double, double)> { p4, p3, p7, p8 },
            new List<(double, double, double)> { p2, p4, p8, p6 },
            new List<(double, double, double)> { p3, p1, p5, p7 },
            new List<(double, double, double)> { p1, p3, p4, p2 },
            new List<(double, double, double)> { p6, p8, p7, p5 },
        };
        return CreateMultiPolygonMeshGeometryWrapper(polygons, path);
    }

    /// <summary>
    /// Same construction as the box, except that the start and end sections have their own sizes,
    /// which gives a tapered solid. All four sizes must be positive.
    /// </summary>
    private static SpeckleGeometryWrapper CreateTaperedBeamBoxMeshGeometryWrapper(
        double sx, double sy, double sz, double ex, double ey, double ez,
        double startWidth, double startDepth, double endWidth, double endDepth,
        double rotationDeg, List<string> path)
    {
        if (startWidth <= 0 || startDepth <= 0 || endWidth <= 0 || endDepth <= 0)
            return null!;

        double dx = ex - sx, dy = ey - sy, dz = ez - sz;
        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (len < 0.001)
            return null!;
        double dirX = dx / len, dirY = dy / len, dirZ = dz / len;

        // 橫向 = UP_REF × 縱向；垂直構件取 Y 軸
        double yx, yy, yz;
        yx = -dirY; yy = dirX; yz = 0;
        double yl = Math.Sqrt(yx * yx + yy * yy + yz * yz);
        if (yl < 1e-6) { yx = 0; yy = 1; yz = 0; yl = 1; }
        yx /= yl; yy /= yl; yz /= yl;

        double zx, zy, zz;
        zx = dirY * yz - dirZ * yy;
        zy = dirZ * yx - dirX * yz;
        zz = dirX * yy - dirY * yx;
        double zl = Math.Sqrt(zx * zx + zy * zy + zz * zz);
        if (zl < 1e-6) return null!;
        zx /= zl; zy /= zl; zz /= zl;

        // 若角度近乎 0，不做旋轉
        if (Math.Abs(rotationDeg) > 1e-6)
        {
            double theta = rotationDeg * Math.PI / 180.0;
            double c = Math.Cos(theta), s = Math.Sin(theta);
            double yxN = yx * c + (dirY * yz - dirZ * yy) * s + dirX * (dirX * yx + dirY * yy + dirZ * yz) * (1 - c);
            double yyN = yy * c + (dirZ * yx - dirX * yz) * s + dirY * (dirX * yx + dirY * yy + dirZ * yz) * (1 - c);
            double yzN = yz * c + (dirX * yy - dirY * yx) * s + dirZ * (dirX * yx + dirY * yy + dirZ * yz) * (1 - c);
            double zxN = zx * c + (dirY * zz - dirZ * zy) * s + dirX * (dirX * zx + dirY * zy + dirZ * zz) * (1 - c);
            double zyN = zy * c + (dirZ * zx - dirX * zz) * s + dirY * (dirX * zx + dirY * zy + dirZ * zz) * (1 - c);
            double zzN = zz * c + (dirX * zy - dirY * zx) * s + dirZ * (dirX * zx + dirY * zy + dirZ * zz) * (1 - c);
            yx = yxN; yy = yyN; yz = yzN;
            zx = zxN; zy = zyN; zz = zzN;
        }

        // Half-sizes are kept separately for each end; the section axes, and any rotation, are the
        // same at both ends.
        double hwS = startWidth / 2, hdS = startDepth / 2;
        double hwE = endWidth / 2, hdE = endDepth / 2;
        (double X, double Y, double Z) corner(double px, double py, double pz, double hw, double hd, int a, int b) =>
            (px + a * hw * yx + b * hd * zx, py + a * hw * yy + b * hd * zy, pz + a * hw * yz + b * hd * zz);

        var p1 = corner(sx, sy, sz, hwS, hdS, -1, -1);
        var p2 = corner(sx, sy, sz, hwS, hdS, -1, 1);
        var p3 = corner(sx, sy, sz, hwS, hdS, 1, -1);
        var p4 = corner(sx, sy, sz, hwS, hdS, 1, 1);
        var p5 = corner(ex, ey, ez, hwE, hdE, -1, -1);
        var p6 = corner(ex, ey, ez, hwE, hdE, -1, 1);
        var p7 = corner(ex, ey, ez, hwE, hdE, 1, -1);
        var p8 = corner(ex, ey, ez, hwE, hdE, 1, 1);

        var polygons = new List<List<(double X, double Y, double Z)>>
        {
            new List<(double, double, double)> { p1, p2, p6, p5 },
            new List<(double, double, double)> { p4, p3, p7, p8 },
            new List<(double, double, double)> { p2, p4, p8, p6 },
            new List<(double, double, double)> { p3, p1, p5, p7 },
            new List<(double, double, double)> { p1, p3, p4, p2 },
            new List<(double, double, double)> { p6, p8, p7, p5 },
        };
        return CreateMultiPolygonMeshGeometryWrapper(polygons, path);
    }

    /// <summary>
    /// Turns one planar polygon of at least three corners into a single-face mesh; fewer corners
    /// return null.
    /// </summary>
    private static SpeckleGeometryWrapper CreatePolygonMeshGeometryWrapper(
        List<(double X, double Y, double Z)> corners, List<string> path)
    {
        int n = corners.Count;
        if (n < 3) return null!;

        var flatVertices = new List<double>(n * 3);
        foreach (var (X, Y, Z) in corners)
        {
            flatVertices.Add(X);
            flatVertices.Add(Y);
            flatVertices.Add(Z);
        }

        // Speckle faces: [n, v0, v1, ...] for polygon (n>=3)
        var speckleFaces = new List<int>(n + 1) { n };
        for (int i = 0; i < n; i++)
            speckleFaces.Add(i);

        var mesh = new Mesh
        {
            vertices = flatVertices,
            faces = speckleFaces,
            colors = new List<int>(),
            textureCoordinates = new List<double>(),
            units = "mm"
        };

        var rhinoMesh = new Rhino.Geometry.Mesh();
        foreach (var (X, Y, Z) in corners)
            rhinoMesh.Vertices.Add(X, Y, Z);

        // Rhino faces hold only triangles or quads, so larger polygons are split into a fan around
        // vertex 0; a pentagon gives (0,1,2), (0,2,3) and (0,3,4).
        if (n == 3)
            rhinoMesh.Faces.AddFace(0, 1, 2);
        else if (n == 4)
            rhinoMesh.Faces.AddFace(0, 1, 2, 3);
        else
        {
            for (int i = 1; i < n - 1; i++)
                rhinoMesh.Faces.AddFace(0, i, i + 1);
        }

        // Normals are computed after all faces are added; Compact then tidies the mesh before it
        // is wrapped.
        rhinoMesh.Normals.ComputeNormals();
        rhinoMesh.Compact();

        var wrapper = new SpeckleGeometryWrapper();
        wrapper.Base = mesh;
        wrapper.GeometryBase = rhinoMesh;
        wrapper.Path = new List<string>(path);
        wrapper.Properties = new SpecklePropertyGroupGoo(new Dictionary<string, object>());
        wrapper.Color = null;
        wrapper.Material = null;
        return wrapper;
    }

    /// <summary>
    /// Combines several polygons into one mesh without sharing vertices between them. Returns null
    /// when the list is null or empty, or when no polygon has at least three corners.
    /// </summary>
    private static SpeckleGeometryWrapper CreateMultiPolygonMeshGeometryWrapper(
        List<List<(double X, double Y, double Z)>> polygons, List<string> path)
    {
        if (polygons == null || polygons.Count == 0)
            return null!;

        var flatVerts = new List<double>();
        var speckleFaces = new List<int>();
        int vertIdx = 0;

        foreach (var corners in polygons)
        {
            // Null polygons and polygons with fewer than three corners are skipped here and in the
            // Rhino pass below, so vertex indices stay the same in both meshes.
            if (corners == null || corners.Count < 3) continue;
            foreach (var (X, Y, Z) in corners)
            {
                flatVerts.Add(X);
                flatVerts.Add(Y);
                flatVerts.Add(Z);
            }
            speckleFaces.Add(corners.Count);
            for (int i = 0; i < corners.Count; i++)
                speckleFaces.Add(vertIdx + i);
            vertIdx += corners.Count;
        }

        if (speckleFaces.Count == 0) return null!;

        var mesh = new Mesh
        {
            vertices = flatVerts,
            faces = speckleFaces,
            colors = new List<int>(),
            textureCoordinates = new List<double>(),
            units = "mm"
        };

        var rhinoMesh = new Rhino.Geometry.Mesh();
        int baseIdx = 0;
        // Rhino faces follow the same order and offsets as the Speckle faces, with polygons above
        // four corners fanned from their first vertex.
        foreach (var corners in polygons)
        {
            if (corners == null || corners.Count < 3) continue;
            foreach (var (X, Y, Z) in corners)
                rhinoMesh.Vertices.Add(X, Y, Z);
            int n = corners.Count;
            if (n == 3)
                rhinoMesh.Faces.AddFace(baseIdx, baseIdx + 1, baseIdx + 2);
            else if (n == 4)
                rhinoMesh.Faces.AddFace(baseIdx, baseIdx + 1, baseIdx + 2, baseIdx + 3);
            else
            {
                for (int i = 1; i < n - 1; i++)
                    rhinoMesh.Faces.AddFace(baseIdx, baseIdx + i, baseIdx + i + 1);
            }
            baseIdx += n;
        }

        rhinoMesh.Normals.ComputeNormals();
        rhinoMesh.Compact();

        var wrapper = new SpeckleGeometryWrapper();
        wrapper.Base = mesh;
        wrapper.GeometryBase = rhinoMesh;
        wrapper.Path = new List<string>(path);
        wrapper.Properties = new SpecklePropertyGroupGoo(new Dictionary<string, object>());
        wrapper.Color = null;
        wrapper.Material = null;
        return wrapper;
    }

    /// <summary>
    /// 轉換單體本體和全域設定
    /// </summary>
    /// <param name="data">MB Pro building data</param>
    /// <returns>MBPMetadata</returns>
    private MBPMetadata ConvertMetadata(BuildingData data)
    {
        var metadata = new MBPMetadata();

        var source = data.Metadata;
        var globalSettings = data.Global;

        // Sanitize levels are cumulative: at 1 or above the notes are dropped, and at 2 or above
        // the project, building, code, client and architect names are blanked too. Dates and
        // design data are always copied.
        bool redact = (int)_sanitizeLevel >= 2;

        // With no source metadata, these fields keep whatever defaults MBPMetadata starts with.
        if (source != null)
        {
            metadata.projectName = redact ? "" : (source.Project_Name ?? "");
            metadata.buildingName = redact ? "" : (source.Building_Name ?? "");
            metadata.projectCode = redact ? "" : (source.Project_Code ?? "");
            metadata.clientName = redact ? "" : (source.Client_Name ?? "");
            metadata.architectName = redact ? "" : (source.Architect_Name ?? "");
            metadata.createdDate = source.Created_Date ?? "";
            metadata.modifiedDate = source.Modified_Date ?? "";
            metadata.structureType = source.Structure_Type ?? "";
            metadata.storiesAbove = source.Stories_Above;
            metadata.storiesBelow = source.Stories_Below;
            metadata.buildingUse = source.Building_Use ?? "";
            metadata.designStandard = source.Design_Standard ?? "";
            metadata.seismicZone = source.Seismic_Zone ?? "";
            metadata.siteClass = source.Site_Class ?? "";
            metadata.seismicSystemX = source.Seismic_System_X ?? "";
            metadata.seismicSystemY = source.Seismic_System_Y ?? "";
            metadata.basicWindSpeed = source.Basic_Wind_Speed;
            metadata.terrainCategory = source.Terrain_Category ?? "";
            metadata.notes = (int)_sanitizeLevel < 1 ? (source.Notes ?? "") : "";
        }

        if (globalSettings != null)
        {
            // Missing settings fall back to a "metric" unit system and north along "Y+"; origin
            // and true north angle are copied as given.
            metadata.unitSystem = globalSettings.UnitSystem ?? "metric";
            metadata.originX = globalSettings.Origin_X;
            metadata.originY = globalSettings.Origin_Y;
            metadata.originZ = globalSettings.Origin_Z;
            metadata.northDirection = globalSettings.North_Direction ?? "Y+";
            metadata.trueNorthAngle = globalSettings.True_North_Angle;
        }

        return metadata;
    }

    /// <summary>
    /// 轉換軸線
    /// </summary>
    /// <param name="data">MB Pro building data</param>
    /// <returns>List of MBPGrid objects</returns>
    private List<MBPGrid> ConvertGrids(BuildingData data)
    {
        var grids = new List<MBPGrid>();

        // With no grid list the result is empty and no success is recorded for "Grids".
        if (data.Grids == null) return grids;

        foreach (var grid in data.Grids)
        {
            // Grids are copied one to one in input order.
            grids.Add(new MBPGrid(grid.Axis, grid.Label, grid.Span, grid.Distance));
        }

        _reporter.RecordSuccess("Grids");
        return grids;
    }

    /// <summary>
    /// 轉換樓層
    /// </summary>
    /// <param name="data">MB Pro building data</param>
    /// <returns>List of MBPLevel objects</returns>
    private List<MBPLevel> ConvertLevels(BuildingData data)
    {
        var levels = new List<MBPLevel>();

        // As with grids, a missing level list returns empty without recording success.
        if (data.Levels == null) return levels;

        foreach (var level in data.Levels)
        {
            // Missing names and labels become empty strings and a missing level type becomes
            // "Standard"; numeric offsets and flags are copied unchanged.
            levels.Add(new MBPLevel
            {
                name = level.Name ?? "",
                label = level.Label ?? "",
                height = level.Height,
                distance = level.Distance,
                topOfBeamOffset = level.Top_of_Beam_Offset,
                slOffset = level.SL_Offset,
                levelType = level.Level_Type ?? "Standard",
                isGL = level.Is_GL,
                slabOnBeam = level.Slab_On_Beam
            });
        }

        _reporter.RecordSuccess("Levels");
        return levels;
    }
}
