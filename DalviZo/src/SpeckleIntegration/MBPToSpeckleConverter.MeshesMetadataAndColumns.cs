/*
 * Converts building data into Speckle and Rhino objects. Metadata, grids and levels become plain
 * MBP records, and each column becomes a Speckle DataObject that carries display geometry and a
 * property dictionary. Geometry comes from static helpers that return a SpeckleGeometryWrapper
 * pairing a Speckle Base with a matching Rhino GeometryBase, both in millimetres. The box helpers
 * build a local frame along the member axis, derive eight corners and pass six quads to the
 * multi-polygon mesh builder. The instance fields _mode, _sanitizeLevel and _grid decide what is
 * emitted, and outcomes are recorded on _reporter.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Speckle.Objects.Geometry;
using Speckle.Sdk.Models;
using DalviZo.Data;
using DalviZo.Engine;
using DalviZo.Core;
using DalviZo.SpeckleIntegration.CustomTypes;
using System.Linq;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// Converts MBP building data to Speckle objects.
    ///
    /// LAYOUT COORDINATE MODEL (World Coordinates):
    ///   Layout elements are placed directly in world space; no PointTransform
    ///   is applied by the converter.
    /// </summary>
    public partial class MBPToSpeckleConverter
    {
        /// <summary>
        /// Groups main-beam line loads by the key MakeBeamKey builds from floor, start grid and end
        /// grid, so several loads on one beam share one list. Each entry is a flat dictionary that
        /// merges the layout record with its catalog record. A null Layout_BeamLineLoad gives an
        /// empty index rather than null.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, object>>> BuildAnalyticalLineLoadIndex(BuildingData data)
        {
            // Keys are matched case-insensitively, so keys that differ only in letter case land in
            // the same list.
            var index = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
            if (data.Layout_BeamLineLoad == null)
            {
                return index;
            }

            foreach (var ll in data.Layout_BeamLineLoad)
            {
                // Skips null records and any record whose parent type is not MainBeam; a missing
                // Parent_Member_Type counts as MainBeam.
                if (ll == null || !string.Equals(ll.Parent_Member_Type ?? "MainBeam", "MainBeam", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The first catalog entry whose Load_ID matches, ignoring case, supplies the load
                // values; a null catalog list or no match leaves catalog null.
                var catalog = data.Catalog_LineLoad?.FirstOrDefault(c =>
                    c != null && string.Equals(c.Load_ID, ll.Load_ID, StringComparison.OrdinalIgnoreCase));

                // Without a catalog match, w_dead falls back to 0 but w_live is stored as null, so
                // readers must handle both a number and null for w_live.
                var entry = new Dictionary<string, object>
                {
                    ["instance_id"] = ll.Instance_ID ?? "",
                    ["load_id"] = ll.Load_ID ?? "",
                    ["range_start"] = ll.Range_Start,
                    ["range_end"] = ll.Range_End,
                    ["w_dead"] = catalog?.W_Dead ?? 0,
                    ["w_live"] = catalog?.W_Live,
                    ["description"] = catalog?.Description ?? "",
                    ["notes"] = ll.Notes ?? ""
                };

                var key = MakeBeamKey(ll.Floor, ll.Start_Grid, ll.End_Grid);
                // Creates the list on the first load for a beam key and appends to it afterwards,
                // keeping the input order of loads within each beam.
                if (!index.TryGetValue(key, out var list))
                {
                    list = new List<Dictionary<string, object>>();
                    index[key] = list;
                }
                list.Add(entry);
            }

            return index;
        }

        /// <summary>
        /// Builds a straight member as a Speckle Line and an equal Rhino LineCurve from the same
        /// six coordinates. Nothing is validated, so a zero-length line is still returned.
        /// Properties start empty, and colour and material are left unset.
        /// </summary>
        private static SpeckleGeometryWrapper CreateLineGeometryWrapper(
            double sx, double sy, double sz,
            double ex, double ey, double ez,
            List<string> path)
        {
            var startPt = new Speckle.Objects.Geometry.Point(sx, sy, sz, "mm");
            // When the static _pointValueProp is non-null, each point is also given its
            // coordinates as a three-element list through it; when it is null, the point keeps
            // only its constructor values.
            _pointValueProp?.SetValue(startPt, new List<double> { sx, sy, sz });
            var endPt = new Speckle.Objects.Geometry.Point(ex, ey, ez, "mm");
            _pointValueProp?.SetValue(endPt, new List<double> { ex, ey, ez });
            var line = new Speckle.Objects.Geometry.Line
            {
                units = "mm",
                start = startPt,
                end = endPt
            };
            var lineCurve = new LineCurve(new Rhino.Geometry.Line(new Rhino.Geometry.Point3d(sx, sy, sz), new Rhino.Geometry.Point3d(ex, ey, ez)));
            return new SpeckleGeometryWrapper
            {
                Base = line,
                GeometryBase = lineCurve,
                Path = new List<string>(path),
                Properties = new SpecklePropertyGroupGoo(new Dictionary<string, object>()),
                Color = null,
                Material = null
            };
        }

        // ── Grasshopper wrapper helpers ─────────────────────────────

        private static SpeckleGeometryWrapper CreateBeamBoxMeshGeometryWrapper(
            double sx, double sy, double sz,
            double ex, double ey, double ez,
            double width, double depth,
            double rotationDeg,
            List<string> path)
        {
            if (width <= 0 || depth <= 0) return null;

            double dx = ex - sx, dy = ey - sy, dz = ez - sz;
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 0.001) return null;

            // f is the unit axis; for example, a start of (0,0,0) and an end of (5000,0,0) give f
            // = (1,0,0).
            double fx = dx / len, fy = dy / len, fz = dz / len;
            
            // Orthonormal coordinate frame
            double yx = -fy, yy = fx, yz = 0;
            double ylen = Math.Sqrt(yx*yx + yy*yy + yz*yz);
            // A vertical member has fx = fy = 0, so y would vanish. In that case world Y is used
            // instead, which is the path every column in BuildColumnWrappers takes.
            if (ylen < 0.000001)
            {
                yx = 0; yy = 1; yz = 0; ylen = 1;
            }
            yx /= ylen; yy /= ylen; yz /= ylen;
            
            // z = f × y completes a right-handed frame. A beam along X gets z = (0,0,1), so depth
            // is vertical, while a vertical column gets z = (-1,0,0), so depth runs along world X.
            double zx = fy * yz - fz * yy;
            double zy = fz * yx - fx * yz;
            double zz = fx * yy - fy * yx;
            double zlen = Math.Sqrt(zx*zx + zy*zy + zz*zz);
            if (zlen < 0.000001) return null;
            zx /= zlen; zy /= zlen; zz /= zlen;

            // Rotates both side axes about f by rotationDeg using Rodrigues' formula, v·cos +
            // (f×v)·sin + f(f·v)(1−cos). Angles below 1e-6 degrees leave the frame unchanged; for
            // example, 90° turns y into z.
            if (Math.Abs(rotationDeg) > 0.000001)
            {
                double angleRad = rotationDeg * Math.PI / 180.0;
                double cos_a = Math.Cos(angleRad);
                double sin_a = Math.Sin(angleRad);

                double new_yx = yx * cos_a + (fy * yz - fz * yy) * sin_a + fx * (fx * yx + fy * yy + fz * yz) * (1.0 - cos_a);
                double new_yy = yy * cos_a + (fz * yx - fx * yz) * sin_a + fy * (fx * yx + fy * yy + fz * yz) * (1.0 - cos_a);
                double new_yz = yz * cos_a + (fx * yy - fy * yx) * sin_a + fz * (fx * yx + fy * yy + fz * yz) * (1.0 - cos_a);

                double new_zx = zx * cos_a + (fy * zz - fz * zy) * sin_a + fx * (fx * zx + fy * zy + fz * zz) * (1.0 - cos_a);
                double new_zy = zy * cos_a + (fz * zx - fx * zz) * sin_a + fy * (fx * zx + fy * zy + fz * zz) * (1.0 - cos_a);
                double new_zz = zz * cos_a + (fx * zy - fy * zx) * sin_a + fz * (fx * zx + fy * zy + fz * zz) * (1.0 - cos_a);

                yx = new_yx; yy = new_yy; yz = new_yz;
                zx = new_zx; zy = new_zy; zz = new_zz;
            }

            // Half sizes keep the section centred on the axis; a width of 400 puts the side faces
            // 200 either side of it.
            double hw = width / 2.0, hd = depth / 2.0;

            // Corners p1–p4 lie at the start and p5–p8 at the end, with signs (−w,−d), (−w,+d),
            // (+w,−d), (+w,+d) in the same order. The face lists below depend on this numbering.
            var p1 = (x: sx + (-hw) * yx + (-hd) * zx, y: sy + (-hw) * yy + (-hd) * zy, z: sz + (-hw) * yz + (-hd) * zz);
            var p2 = (x: sx + (-hw) * yx + ( hd) * zx, y: sy + (-hw) * yy + ( hd) * zy, z: sz + (-hw) * yz + ( hd) * zz);
            var p3 = (x: sx + ( hw) * yx + (-hd) * zx, y: sy + ( hw) * yy + (-hd) * zy, z: sz + ( hw) * yz + (-hd) * zz);
            var p4 = (x: sx + ( hw) * yx + ( hd) * zx, y: sy + ( hw) * yy + ( hd) * zy, z: sz + ( hw) * yz + ( hd) * zz);

            var p5 = (x: ex + (-hw) * yx + (-hd) * zx, y: ey + (-hw) * yy + (-hd) * zy, z: ez + (-hw) * yz + (-hd) * zz);
            var p6 = (x: ex + (-hw) * yx + ( hd) * zx, y: ey + (-hw) * yy + ( hd) * zy, z: ez + (-hw) * yz + ( hd) * zz);
            var p7 = (x: ex + ( hw) * yx + (-hd) * zx, y: ey + ( hw) * yy + (-hd) * zy, z: ez + ( hw) * yz + (-hd) * zz);
            var p8 = (x: ex + ( hw) * yx + ( hd) * zx, y: ey + ( hw) * yy + ( hd) * zy, z: ez + ( hw) * yz + ( hd) * zz);

            // Six quads in order: the −width side, the +width side, the +depth side, the −depth
            // side, the start cap and the end cap. Each quad gets its own four vertices in the
            // mesh, so the box has 24 vertices and flat-shaded edges.
            var polygons = new List<List<(double x, double y, double z)>>
            {
                new List<(double x, double y, double z)> { p1, p2, p6, p5 },
                new List<(double x, double y, double z)> { p4, p3, p7, p8 },
                new List<(double x, double y, double z)> { p2, p4, p8, p6 },
                new List<(double x, double y, double z)> { p3, p1, p5, p7 },
                new List<(double x, double y, double z)> { p1, p3, p4, p2 },
                new List<(double x, double y, double z)> { p6, p8, p7, p5 }
            };

            return CreateMultiPolygonMeshGeometryWrapper(polygons, path);
        }

        /// <summary>
        /// Works like CreateBeamBoxMeshGeometryWrapper, but the start and end sections have
        /// separate width and depth. The straight edges between the two rectangles form a tapered
        /// box. All four dimensions must be positive and the axis at least 0.001 mm long, or the
        /// result is null.
        /// </summary>
        private static SpeckleGeometryWrapper CreateTaperedBeamBoxMeshGeometryWrapper(
            double sx, double sy, double sz,
            double ex, double ey, double ez,
            double startWidth, double startDepth,
            double endWidth, double endDepth,
            double rotationDeg,
            List<string> path)
        {
            if (startWidth <= 0 || startDepth <= 0 || endWidth <= 0 || endDepth <= 0) return null;

            double dx = ex - sx, dy = ey - sy, dz = ez - sz;
            double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (len < 0.001) return null;

            double fx = dx / len, fy = dy / len, fz = dz / len;
            
            // The frame and rotation steps repeat those of the constant box exactly, so a change
            // to one should be mirrored in the other to keep tapered and straight members aligned.
            double yx = -fy, yy = fx, yz = 0;
            double ylen = Math.Sqrt(yx*yx + yy*yy + yz*yz);
            if (ylen < 0.000001)
            {
                yx = 0; yy = 1; yz = 0; ylen = 1;
            }
            yx /= ylen; yy /= ylen; yz /= ylen;
            
            double zx = fy * yz - fz * yy;
            double zy = fz * yx - fx * yz;
            double zz = fx * yy - fy * yx;
            double zlen = Math.Sqrt(zx*zx + zy*zy + zz*zz);
            if (zlen < 0.000001) return null;
            zx /= zlen; zy /= zlen; zz /= zlen;

            if (Math.Abs(rotationDeg) > 0.000001)
            {
                double angleRad = rotationDeg * Math.PI / 180.0;
                double cos_a = Math.Cos(angleRad);
                double sin_a = Math.Sin(angleRad);

                double new_yx = yx * cos_a + (fy * yz - fz * yy) * sin_a + fx * (fx * yx + fy * yy + fz * yz) * (1.0 - cos_a);
                double new_yy = yy * cos_a + (fz * yx - fx * yz) * sin_a + fy * (fx * yx + fy * yy + fz * yz) * (1.0 - cos_a);
                double new_yz = yz * cos_a + (fx * yy - fy * yx) * sin_a + fz * (fx * yx + fy * yy + fz * yz) * (1.0 - cos_a);

                double new_zx = zx * cos_a + (fy * zz - fz * zy) * sin_a + fx * (fx * zx + fy * zy + fz * zz) * (1.0 - cos_a);
                double new_zy = zy * cos_a + (fz * zx - fx * zz) * sin_a + fy * (fx * zx + fy * zy + fz * zz) * (1.0 - cos_a);
                double new_zz = zz * cos_a + (fx * zy - fy * zx) * sin_a + fz * (fx * zx + fy * zy + fz * zz) * (1.0 - cos_a);

                yx = new_yx; yy = new_yy; yz = new_yz;
                zx = new_zx; zy = new_zy; zz = new_zz;
            }

            // Only the corner offsets differ from the constant box. Start corners use the start
            // half sizes and end corners the end half sizes; for example, a depth of 600 tapering
            // to 300 moves the ±depth faces from ±300 to ±150.
            double hw_start = startWidth / 2.0, hd_start = startDepth / 2.0;
            double hw_end = endWidth / 2.0, hd_end = endDepth / 2.0;

            var p1 = (x: sx + (-hw_start) * yx + (-hd_start) * zx, y: sy + (-hw_start) * yy + (-hd_start) * zy, z: sz + (-hw_start) * yz + (-hd_start) * zz);
            var p2 = (x: sx + (-hw_start) * yx + ( hd_start) * zx, y: sy + (-hw_start) * yy + ( hd_start) * zy, z: sz + (-hw_start) * yz + ( hd_start) * zz);
            var p3 = (x: sx + ( hw_start) * yx + (-hd_start) * zx, y: sy + ( hw_start) * yy + (-hd_start) * zy, z: sz + ( hw_start) * yz + (-hd_start) * zz);
            var p4 = (x: sx + ( hw_start) * yx + ( hd_start) * zx, y: sy + ( hw_start) * yy + ( hd_start) * zy, z: sz + ( hw_start) * yz + ( hd_start) * zz);

            var p5 = (x: ex + (-hw_end) * yx + (-hd_end) * zx, y: ey + (-hw_end) * yy + (-hd_end) * zy, z: ez + (-hw_end) * yz + (-hd_end) * zz);
            var p6 = (x: ex + (-hw_end) * yx + ( hd_end) * zx, y: ey + (-hw_end) * yy + ( hd_end) * zy, z: ez + (-hw_end) * yz + ( hd_end) * zz);
            var p7 = (x: ex + ( hw_end) * yx + (-hd_end) * zx, y: ey + ( hw_end) * yy + (-hd_end) * zy, z: ez + ( hw_end) * yz + (-hd_end) * zz);
            var p8 = (x: ex + ( hw_end) * yx + ( hd_end) * zx, y: ey + ( hw_end) * yy + ( hd_end) * zy, z: ez + ( hw_end) * yz + ( hd_end) * zz);

            var polygons = new List<List<(double x, double y, double z)>>
            {
                new List<(double x, double y, double z)> { p1, p2, p6, p5 },
                new List<(double x, double y, double z)> { p4, p3, p7, p8 },
                new List<(double x, double y, double z)> { p2, p4, p8, p6 },
                new List<(double x, double y, double z)> { p3, p1, p5, p7 },
                new List<(double x, double y, double z)> { p1, p3, p4, p2 },
                new List<(double x, double y, double z)> { p6, p8, p7, p5 }
            };

            return CreateMultiPolygonMeshGeometryWrapper(polygons, path);
        }

        /// <summary>
        /// Build a Speckle Mesh geometry wrapper from a list of 3D points (3 or more vertices).
        /// The wrapper's GeometryBase is also set to a Mesh for Grasshopper visualisation.
        /// </summary>
        private static SpeckleGeometryWrapper CreatePolygonMeshGeometryWrapper(
            List<(double x, double y, double z)> corners,
            List<string> path)
        {
            // Fewer than three corners cannot form a face, so null is returned.
            int n = corners.Count;
            if (n < 3) return null;

            // Build base Mesh vertices & faces
            var verts = new List<double>(n * 3);
            foreach (var c in corners)
            {
                verts.Add(c.x);
                verts.Add(c.y);
                verts.Add(c.z);
            }

            // Speckle face encoding: [vertexCount, i0, i1, ..., iN-1]
            var faces = new List<int>(n + 1) { n };
            for (int i = 0; i < n; i++)
                faces.Add(i);

            // Speckle Base Mesh
            var speckleMesh = new Speckle.Objects.Geometry.Mesh
            {
                vertices = verts,
                faces = faces,
                colors = new List<int>(),
                textureCoordinates = new List<double>(),
                units = "mm"
            };

            // Rhino Mesh for Grasshopper visualisation
            var rhinoMesh = new Rhino.Geometry.Mesh();
            foreach (var c in corners)
                rhinoMesh.Vertices.Add(c.x, c.y, c.z);

            // Rhino faces hold only triangles and quads, so larger polygons are fanned from vertex
            // 0. A hexagon gives triangles (0,1,2), (0,2,3), (0,3,4) and (0,4,5), which cover it
            // correctly when the polygon is convex.
            if (n == 3)
            {
                rhinoMesh.Faces.AddFace(0, 1, 2);
            }
            else if (n == 4)
            {
                rhinoMesh.Faces.AddFace(0, 1, 2, 3);
            }
            else
            {
                // Triangle-fan triangulation for n-gons
                for (int i = 1; i < n - 1; i++)
                    rhinoMesh.Faces.AddFace(0, i, i + 1);
            }

            // Computes vertex normals so the preview shades correctly, then compacts the mesh.
            rhinoMesh.Normals.ComputeNormals();
            rhinoMesh.Compact();

            return new SpeckleGeometryWrapper
            {
                Base = speckleMesh,
                GeometryBase = rhinoMesh,
                Path = new List<string>(path),
                Properties = new SpecklePropertyGroupGoo(new Dictionary<string, object>()),
                Color = null,
                Material = null
            };
        }

        /// <summary>
        /// Packs several polygons into one Speckle Mesh and one Rhino Mesh, with vertices not
        /// shared between polygons. Two passes walk the same list with identical skip rules, so
        /// Speckle face indices and Rhino vertex indices stay in step.
        /// </summary>
        private static SpeckleGeometryWrapper CreateMultiPolygonMeshGeometryWrapper(
            List<List<(double x, double y, double z)>> polygons,
            List<string> path)
        {
            // A null or empty input returns null.
            if (polygons == null || polygons.Count == 0) return null;
            
            var vertices = new List<double>();
            var facesList = new List<int>();
            int vertOffs = 0;

            foreach (var poly in polygons)
            {
                // Null polygons and polygons with fewer than three points are skipped without
                // taking index space; the Rhino pass below must skip exactly the same ones.
                if (poly == null || poly.Count < 3) continue;
                foreach (var pt in poly)
                {
                    vertices.Add(pt.x);
                    vertices.Add(pt.y);
                    vertices.Add(pt.z);
                }
                // Each face is its vertex count followed by indices shifted by vertOffs. Two quads
                // therefore encode as [4,0,1,2,3,4,4,5,6,7].
                facesList.Add(poly.Count);
                for (int i = 0; i < poly.Count; i++)
                {
                    facesList.Add(vertOffs + i);
                }
                vertOffs += poly.Count;
            }
            
            // If every polygon was skipped, no mesh is produced and null is returned.
            if (facesList.Count == 0) return null;
            
            var speckleMesh = new Speckle.Objects.Geometry.Mesh
            {
                vertices = vertices,
                faces = facesList,
                colors = new List<int>(),
                textureCoordinates = new List<double>(),
                units = "mm"
            };

            var rhinoMesh = new Rhino.Geometry.Mesh();
            // ridx follows the same running offset as vertOffs, so each Rhino face points at the
            // vertices added for its own polygon.
            int ridx = 0;
            foreach (var poly in polygons)
            {
                if (poly == null || poly.Count < 3) continue;
                foreach (var pt in poly)
                {
                    rhinoMesh.Vertices.Add(pt.x, pt.y, pt.z);
                }
                int n = poly.Count;
                // Triangles and quads map directly to Rhino faces, and larger polygons are fanned
                // from their first vertex, as in CreatePolygonMeshGeometryWrapper.
                if (n == 3)
                {
                    rhinoMesh.Faces.AddFace(ridx, ridx + 1, ridx + 2);
                }
                else if (n == 4)
                {
                    rhinoMesh.Faces.AddFace(ridx, ridx + 1, ridx + 2, ridx + 3);
                }
                else
                {
                    for (int i = 1; i < n - 1; i++)
                        rhinoMesh.Faces.AddFace(ridx, ridx + i, ridx + i + 1);
                }
                ridx += n;
            }

            rhinoMesh.Normals.ComputeNormals();
            rhinoMesh.Compact();

            return new SpeckleGeometryWrapper
            {
                Base = speckleMesh,
                GeometryBase = rhinoMesh,
                Path = new List<string>(path),
                Properties = new SpecklePropertyGroupGoo(new Dictionary<string, object>()),
                Color = null,
                Material = null
            };
        }

        /// <summary>
        /// Copies project metadata and global settings into an MBPMetadata record, blanking
        /// identifying text according to _sanitizeLevel. When Metadata or Global is null, that
        /// group of fields keeps MBPMetadata's own defaults.
        /// </summary>
        private MBPMetadata ConvertMetadata(BuildingData data)
        {
            var meta = new MBPMetadata();
            var m = data.Metadata;
            var g = data.Global;

            // From Medium upward, the project, building, code, client and architect names are
            // emptied. Dates and technical design values are always kept.
            bool shouldRedactBigPayload = _sanitizeLevel >= SanitizeLevel.Medium;

            if (m != null)
            {
                meta.projectName = shouldRedactBigPayload ? "" : m.Project_Name ?? "";
                meta.buildingName = shouldRedactBigPayload ? "" : m.Building_Name ?? "";
                meta.projectCode = shouldRedactBigPayload ? "" : m.Project_Code ?? "";
                meta.clientName = shouldRedactBigPayload ? "" : m.Client_Name ?? "";
                meta.architectName = shouldRedactBigPayload ? "" : m.Architect_Name ?? "";
                meta.createdDate = m.Created_Date ?? "";
                meta.modifiedDate = m.Modified_Date ?? "";
                meta.structureType = m.Structure_Type ?? "";
                meta.storiesAbove = m.Stories_Above;
                meta.storiesBelow = m.Stories_Below;
                meta.buildingUse = m.Building_Use ?? "";
                meta.designStandard = m.Design_Standard ?? "";
                meta.seismicZone = m.Seismic_Zone ?? "";
                meta.siteClass = m.Site_Class ?? "";
                meta.seismicSystemX = m.Seismic_System_X ?? "";
                meta.seismicSystemY = m.Seismic_System_Y ?? "";
                meta.basicWindSpeed = m.Basic_Wind_Speed;
                meta.terrainCategory = m.Terrain_Category ?? "";
                // Notes are blanked at every level above None, which is a lower threshold than the
                // one for names.
                meta.notes = _sanitizeLevel > SanitizeLevel.None ? "" : m.Notes ?? "";
            }

            if (g != null)
            {
                // When Global exists, a missing unit system defaults to "metric" and a missing
                // north direction to "Y+".
                meta.unitSystem = g.UnitSystem ?? "metric";
                meta.originX = g.Origin_X;
                meta.originY = g.Origin_Y;
                meta.originZ = g.Origin_Z;
                meta.northDirection = g.North_Direction ?? "Y+";
                meta.trueNorthAngle = g.True_North_Angle;
            }

            return meta;
        }

        // ── Grid lines ──────────────────────────────────────────────

        private List<MBPGrid> ConvertGrids(BuildingData data)
        {
            // Returns an empty list when Grids is null; in that case no success is recorded.
            var list = new List<MBPGrid>();
            if (data.Grids == null) return list;

            foreach (var g in data.Grids)
            {
                // Each grid is passed positionally as axis, label, span and distance, so the
                // MBPGrid constructor's parameter order must match.
                list.Add(new MBPGrid(g.Axis, g.Label, g.Span, g.Distance));
            }
            // Success is recorded once per call for the whole grid set, not once per grid.
            _reporter.RecordSuccess("Grids");
            return list;
        }

        // ── Levels ──────────────────────────────────────────────────

        private List<MBPLevel> ConvertLevels(BuildingData data)
        {
            // Converts level records one to one, with empty strings for missing names and labels.
            // A missing Level_Type becomes "Standard".
            var list = new List<MBPLevel>();
            if (data.Levels == null) return list;

            foreach (var l in data.Levels)
            {
                list.Add(new MBPLevel
                {
                    name = l.Name ?? "",
                    label = l.Label ?? "",
                    height = l.Height,
                    distance = l.Distance,
                    topOfBeamOffset = l.Top_of_Beam_Offset,
                    slOffset = l.SL_Offset,
                    levelType = l.Level_Type ?? "Standard",
                    isGL = l.Is_GL,
                    slabOnBeam = l.Slab_On_Beam
                });
            }
            // As with grids, one success entry covers the whole level set.
            _reporter.RecordSuccess("Levels");
            return list;
        }

        // ── Members ─────────────────────────────────────────────────

        private List<SpeckleDataObjectWrapper> BuildColumnWrappers(BuildingData data, List<string> rootPath)
        {
            // Turns every non-void column into a DataObject wrapper under the "Columns" path. Each
            // column is placed from its grid intersection and floor, and a column that cannot be
            // placed is skipped with a reported reason.
            var wrappers = new List<SpeckleDataObjectWrapper>();
            if (data.Layout_Column == null) return wrappers;

            // Every column wrapper's Path points to this same list instance, while geometry
            // wrappers hold their own copies.
            var colPath = new List<string>(rootPath) { "Columns" };
            foreach (var col in data.Layout_Column)
            {
                if (col == null || col.Is_Void) continue;
                // _grid must resolve the intersection label to XY and the floor to a base and top
                // Z. Failing either check skips only this column.
                var xy = _grid.ResolveGridIntersection(col.Grid_Intersection);
                if (!xy.HasValue)
                {
                    _reporter.RecordSkip("Columns", $"Cannot resolve grid '{col.Grid_Intersection}'");
                    continue;
                }
                var zRange = _grid.ResolveColumnZ(col.Floor);
                if (!zRange.HasValue)
                {
                    _reporter.RecordSkip("Columns", $"Cannot resolve floor '{col.Floor}'");
                    continue;
                }

                var posX = xy.Value.X + col.Offset_X;
                var posY = xy.Value.Y + col.Offset_Y;
                // The X/Y offsets always apply. The base and top offsets are ignored in Analytical
                // mode, so analytical columns run exactly from floor base to floor top.
                var posZ = zRange.Value.BaseZ + (_mode == SpeckleExportMode.Analytical ? 0.0 : col.Offset_Base);
                var posZ2 = zRange.Value.TopZ + (_mode == SpeckleExportMode.Analytical ? 0.0 : col.Offset_Top);

                SpeckleGeometryWrapper geometryWrapper = null;
                if (_mode == SpeckleExportMode.Physical && data.Catalog_Column != null)
                {
                    // Catalog types are matched by exact, case-sensitive Type_ID, unlike the
                    // case-insensitive load lookup, and the first match wins.
                    var catalog = data.Catalog_Column.FirstOrDefault(c => string.Equals(c?.Type_ID, col.Type_ID, StringComparison.Ordinal));
                    if (catalog != null)
                    {
                        var (w, d) = JustificationHelper.GetSectionDims(catalog);
                        if (w > 0 && d > 0)
                        {
                            // A vertical axis means width runs along world Y and depth along world
                            // X before rotation. For w = 400, d = 600 and rotation 0, Y spans ±200
                            // and X spans ±300 around the column position.
                            geometryWrapper = CreateBeamBoxMeshGeometryWrapper(
                                posX, posY, posZ, posX, posY, posZ2, w, d, col.Rotation, colPath);
                        }
                    }
                }

                // Falls back to a centre line outside Physical mode, or when there is no catalog
                // match, the dimensions are not positive, or the box builder returned null, for
                // example when top Z is within 0.001 mm of base Z.
                if (geometryWrapper == null)
                {
                    geometryWrapper = CreateLineGeometryWrapper(posX, posY, posZ, posX, posY, posZ2, colPath);
                }

                // The raw offsets are recorded even in Analytical mode, where they did not move
                // the geometry.
                var customProps = new Dictionary<string, object>
                {
                    ["mbp_member_type"] = "Column",
                    ["mbp_floor"] = col.Floor ?? "",
                    ["mbp_grid_intersection"] = col.Grid_Intersection ?? "",
                    ["mbp_type_id"] = col.Type_ID ?? "",
                    ["mbp_column_base_type"] = col.Column_Base_Type ?? "",
                    ["mbp_rotation"] = col.Rotation,
                    ["mbp_offset_x"] = col.Offset_X,
                    ["mbp_offset_y"] = col.Offset_Y,
                    ["mbp_offset_base"] = col.Offset_Base,
                    ["mbp_offset_top"] = col.Offset_Top,
                    ["mbp_notes"] = col.Notes ?? "",
                    ["mbp_custom_properties_json"] = SerializeCustomProperties(col.CustomProperties)
                };

                if (_mode == SpeckleExportMode.Analytical)
                {
                    // The support entry is added only in Analytical mode and only when
                    // ResolveAnalyticalSupport returns a value.
                    var support = ResolveAnalyticalSupport(data, col);
                    if (support != null)
                    {
                        customProps["mbp_analytical_support"] = support;
                    }
                }

                // A missing Instance_ID gets a new GUID on every run, so that column's
                // applicationId changes between exports.
                var dataObject = new DataObject
                {
                    name = col.Instance_ID ?? "Column",
                    displayValue = new List<Base> { geometryWrapper.Base },
                    properties = customProps,
                    applicationId = !string.IsNullOrEmpty(col.Instance_ID) ? col.Instance_ID : Guid.NewGuid().ToString()
                };

                // displayValue holds only the Speckle Base, while the wrapper also keeps the Rhino
                // geometry for Grasshopper preview.
                wrappers.Add(new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { geometryWrapper },
                    Path = colPath
                });
                // Success is recorded per column, so the count equals the number of wrappers
                // returned.
                _reporter.RecordSuccess("Columns");
            }
            return wrappers;
        }
    }
}
