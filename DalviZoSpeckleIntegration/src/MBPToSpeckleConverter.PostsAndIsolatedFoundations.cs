/*
 * Turns post and isolated-foundation layout records into Speckle data objects with display meshes
 * or lines, and supplies mesh builders for axis-aligned boxes, quad prisms, stepped footings, and
 * line-aligned boxes and inverted-T sections. Each builder computes corner points and lists planar
 * quad faces. It passes them with the object path to CreateMultiPolygonMeshGeometryWrapper, and
 * returns null for a non-positive size or a degenerate line. The two build methods resolve each
 * record's grid point and levels through _grid, look up catalog sizes, choose geometry by _mode,
 * and log every skip or success in _reporter under one category name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Connectors.GrasshopperShared.Registration;
using Speckle.Objects.Data;
using Speckle.Objects.Geometry;
using DalviZo.Core;
using DalviZo.Data;

namespace DalviZo.SpeckleIntegration
{
    public partial class MBPToSpeckleConverter
    {
        #region Geometry Helpers

        /// <summary>
        /// Builds an axis-aligned box hanging down from topZ and centred on (centerX, centerY);
        /// isolated foundations without a pedestal use it. Example: centre (10, 5), widths 4 and 2,
        /// topZ 3, height 1 gives x 8..12, y 4..6, z 2..3.
        /// </summary>
        private static SpeckleGeometryWrapper CreateBoxMeshGeometryWrapper(
            double centerX,
            double centerY,
            double topZ,
            double widthX,
            double widthY,
            double height,
            List<string> path)
        {
            // A zero or negative size in any direction would give a flat or inside-out box, so the
            // caller gets null instead of a mesh.
            if (widthX <= 0 || widthY <= 0 || height <= 0)
            {
                return null;
            }

            double halfW = widthX / 2.0;
            double halfD = widthY / 2.0;
            // The box extends downward, so topZ is its upper face and bottomZ is derived rather
            // than passed in.
            double bottomZ = topZ - height;

            (double x, double y, double z) p0 = (centerX - halfW, centerY - halfD, bottomZ);
            (double x, double y, double z) p1 = (centerX + halfW, centerY - halfD, bottomZ);
            (double x, double y, double z) p2 = (centerX + halfW, centerY + halfD, bottomZ);
            (double x, double y, double z) p3 = (centerX - halfW, centerY + halfD, bottomZ);
            (double x, double y, double z) p4 = (centerX - halfW, centerY - halfD, topZ);
            (double x, double y, double z) p5 = (centerX + halfW, centerY - halfD, topZ);
            (double x, double y, double z) p6 = (centerX + halfW, centerY + halfD, topZ);
            (double x, double y, double z) p7 = (centerX - halfW, centerY + halfD, topZ);

            // 6 faces, 4 vertices each.
            return CreateMultiPolygonMeshGeometryWrapper(
                new List<List<(double x, double y, double z)>>
                {
                    // Top face first, then the bottom with reversed vertex order so its winding
                    // runs opposite to the top, then the four sides going around p0→p1→p2→p3.
                    new List<(double x, double y, double z)> { p4, p5, p6, p7 },
                    new List<(double x, double y, double z)> { p0, p3, p2, p1 },
                    new List<(double x, double y, double z)> { p0, p1, p5, p4 },
                    new List<(double x, double y, double z)> { p1, p2, p6, p5 },
                    new List<(double x, double y, double z)> { p2, p3, p7, p6 },
                    new List<(double x, double y, double z)> { p3, p0, p4, p7 },
                },
                path);
        }

        /// <summary>
        /// Extrudes a grid quad's four corners straight down by height from topZ, keeping the
        /// quad's own corner positions instead of a centre and widths.
        /// </summary>
        private static SpeckleGeometryWrapper CreateQuadPrismMeshGeometryWrapper(
            MB_GridGeometry.GridQuad quad,
            double topZ,
            double height,
            List<string> path)
        {
            if (height <= 0)
            {
                return null;
            }

            // A quad with zero or negative area gives no usable prism, so null is returned just as
            // for a non-positive height.
            if (quad.Area() <= 0)
            {
                return null;
            }

            // Corner order X00, X10, X11, X01 walks around the quad, so consecutive points in each
            // face list share an edge.
            double bottomZ = topZ - height;
            (double x, double y, double z) a0 = (quad.X00, quad.Y00, bottomZ);
            (double x, double y, double z) a1 = (quad.X10, quad.Y10, bottomZ);
            (double x, double y, double z) a2 = (quad.X11, quad.Y11, bottomZ);
            (double x, double y, double z) a3 = (quad.X01, quad.Y01, bottomZ);
            (double x, double y, double z) b0 = (quad.X00, quad.Y00, topZ);
            (double x, double y, double z) b1 = (quad.X10, quad.Y10, topZ);
            (double x, double y, double z) b2 = (quad.X11, quad.Y11, topZ);
            (double x, double y, double z) b3 = (quad.X01, quad.Y01, topZ);

            return CreateMultiPolygonMeshGeometryWrapper(
                new List<List<(double x, double y, double z)>>
                {
                    // The bottom face lists a0, a3, a2, a1, the reverse of the top's order, so its
                    // winding is opposite; each side face joins one bottom edge to the matching
                    // top edge.
                    new List<(double x, double y, double z)> { b0, b1, b2, b3 },
                    new List<(double x, double y, double z)> { a0, a3, a2, a1 },
                    new List<(double x, double y, double z)> { a0, a1, b1, b0 },
                    new List<(double x, double y, double z)> { a1, a2, b2, b1 },
                    new List<(double x, double y, double z)> { a2, a3, b3, b2 },
                    new List<(double x, double y, double z)> { a3, a0, b0, b3 },
                },
                path);
        }

        /// <summary>
        /// Builds a pedestal box sitting on a wider footing box, both centred on (centerX,
        /// centerY), as one mesh. Heights are passed explicitly; BuildIsolatedFoundationWrappers
        /// sets pedBot equal to footTop so the two solids touch.
        /// </summary>
        private static SpeckleGeometryWrapper CreateSteppedFoundationMeshGeometryWrapper(
            double centerX,
            double centerY,
            double pedW,
            double pedD,
            double pedTop,
            double pedBot,
            double footW,
            double footD,
            double footTop,
            double footBot,
            List<string> path)
        {
            // Heights are not checked here; only the four plan widths must be positive, otherwise
            // null is returned.
            if (pedW <= 0 || pedD <= 0 || footW <= 0 || footD <= 0)
            {
                return null;
            }

            // Half-widths of pedestal (ph) and footing (gh) give the corner offsets from the
            // centre.
            double phW = pedW / 2.0;
            double phD = pedD / 2.0;
            double ghW = footW / 2.0;
            double ghD = footD / 2.0;

            (double x, double y, double z) p0 = (centerX - phW, centerY - phD, pedBot);
            (double x, double y, double z) p1 = (centerX + phW, centerY - phD, pedBot);
            (double x, double y, double z) p2 = (centerX + phW, centerY + phD, pedBot);
            (double x, double y, double z) p3 = (centerX - phW, centerY + phD, pedBot);
            (double x, double y, double z) p4 = (centerX - phW, centerY - phD, pedTop);
            (double x, double y, double z) p5 = (centerX + phW, centerY - phD, pedTop);
            (double x, double y, double z) p6 = (centerX + phW, centerY + phD, pedTop);
            (double x, double y, double z) p7 = (centerX - phW, centerY + phD, pedTop);

            (double x, double y, double z) g0 = (centerX - ghW, centerY - ghD, footBot);
            (double x, double y, double z) g1 = (centerX + ghW, centerY - ghD, footBot);
            (double x, double y, double z) g2 = (centerX + ghW, centerY + ghD, footBot);
            (double x, double y, double z) g3 = (centerX - ghW, centerY + ghD, footBot);
            (double x, double y, double z) g4 = (centerX - ghW, centerY - ghD, footTop);
            (double x, double y, double z) g5 = (centerX + ghW, centerY - ghD, footTop);
            (double x, double y, double z) g6 = (centerX + ghW, centerY + ghD, footTop);
            (double x, double y, double z) g7 = (centerX - ghW, centerY + ghD, footTop);

            var polygons = new List<List<(double x, double y, double z)>>
            {
                // Pedestal faces: top and four sides only. It has no bottom face because it stands
                // on the footing top.
                new List<(double x, double y, double z)> { p4, p5, p6, p7 },
                new List<(double x, double y, double z)> { p0, p1, p5, p4 },
                new List<(double x, double y, double z)> { p1, p2, p6, p5 },
                new List<(double x, double y, double z)> { p2, p3, p7, p6 },
                new List<(double x, double y, double z)> { p3, p0, p4, p7 },
                new List<(double x, double y, double z)>
                {
                    (centerX - ghW, centerY - ghD, footTop),
                    (centerX - phW, centerY - ghD, footTop),
                    (centerX - phW, centerY + ghD, footTop),
                    (centerX - ghW, centerY + ghD, footTop),
                },
                new List<(double x, double y, double z)>
                {
                    (centerX + phW, centerY - ghD, footTop),
                    (centerX + ghW, centerY - ghD, footTop),
                    (centerX + ghW, centerY + ghD, footTop),
                    (centerX + phW, centerY + ghD, footTop),
                },
                new List<(double x, double y, double z)>
                {
                    (centerX - phW, centerY - ghD, footTop),
                    (centerX + phW, centerY - ghD, footTop),
                    (centerX + phW, centerY - phD, footTop),
                    (centerX - phW, centerY - phD, footTop),
                },
                new List<(double x, double y, double z)>
                {
                    (centerX - phW, centerY + phD, footTop),
                    (centerX + phW, centerY + phD, footTop),
                    (centerX + phW, centerY + ghD, footTop),
                    (centerX - phW, centerY + ghD, footTop),
                },
                new List<(double x, double y, double z)> { g0, g3, g2, g1 },
                new List<(double x, double y, double z)> { g0, g1, g5, g4 },
                new List<(double x, double y, double z)> { g1, g2, g6, g5 },
                new List<(double x, double y, double z)> { g2, g3, g7, g6 },
                new List<(double x, double y, double z)> { g3, g0, g4, g7 },
            };

            return CreateMultiPolygonMeshGeometryWrapper(polygons, path);
        }

        /// <summary>
        /// Builds a box of the given width and height swept along the plan line from (sx, sy) to
        /// (ex, ey), hanging down from topZ.
        /// </summary>
        private static SpeckleGeometryWrapper CreateExtrudedLineBoxMeshGeometryWrapper(
            double sx,
            double sy,
            double ex,
            double ey,
            double topZ,
            double crossSectionWidth,
            double height,
            List<string> path)
        {
            if (crossSectionWidth <= 0 || height <= 0)
            {
                return null;
            }

            var dx = ex - sx;
            var dy = ey - sy;
            // Plan length of the line; used both to reject degenerate input and to normalise the
            // direction.
            var length = Math.Sqrt((dx * dx) + (dy * dy));

            // Start and end closer than 1e-6 give no direction to offset from, so no mesh is made.
            if (length < 1e-6)
            {
                return null;
            }

            // Unit perpendicular found by rotating the direction 90° counter-clockwise. Example:
            // (0,0)→(4,0) gives dx 4, dy 0, length 4, perp (0,1); width 2 puts p0 at (0,1,topZ)
            // and p2 at (0,-1,topZ).
            var perpX = -dy / length;
            var perpY = dx / length;
            var half = crossSectionWidth / 2.0;
            var bottomZ = topZ - height;

            // Even-numbered points are at topZ and odd ones at bottomZ. p0–p3 sit at the start and
            // p4–p7 at the end; p0, p1, p4 and p5 lie on the +perp side.
            var p0 = (sx + (perpX * half), sy + (perpY * half), topZ);
            var p1 = (sx + (perpX * half), sy + (perpY * half), bottomZ);
            var p2 = (sx - (perpX * half), sy - (perpY * half), topZ);
            var p3 = (sx - (perpX * half), sy - (perpY * half), bottomZ);
            var p4 = (ex + (perpX * half), ey + (perpY * half), topZ);
            var p5 = (ex + (perpX * half), ey + (perpY * half), bottomZ);
            var p6 = (ex - (perpX * half), ey - (perpY * half), topZ);
            var p7 = (ex - (perpX * half), ey - (perpY * half), bottomZ);

            return CreateMultiPolygonMeshGeometryWrapper(
                new List<List<(double x, double y, double z)>>
                {
                    // Order: top, bottom, +perp side, −perp side, start cap, end cap.
                    new List<(double x, double y, double z)> { p0, p4, p6, p2 },
                    new List<(double x, double y, double z)> { p1, p3, p7, p5 },
                    new List<(double x, double y, double z)> { p1, p5, p4, p0 },
                    new List<(double x, double y, double z)> { p3, p2, p6, p7 },
                    new List<(double x, double y, double z)> { p1, p0, p2, p3 },
                    new List<(double x, double y, double z)> { p5, p7, p6, p4 },
                },
                path);
        }

        /// <summary>
        /// Builds an inverted-T section swept along the line from (sx, sy) to (ex, ey): a stem of
        /// width stemW and height stemH below topZ, over a footing of width footingW and depth
        /// footingD.
        /// </summary>
        private static SpeckleGeometryWrapper CreateExtrudedTShapeMeshGeometryWrapper(
            double sx,
            double sy,
            double ex,
            double ey,
            double topZ,
            double stemW,
            double stemH,
            double footingW,
            double footingD,
            List<string> path)
        {
            // All four section sizes must be positive and the line must have length, otherwise
            // null is returned.
            if (stemW <= 0 || stemH <= 0 || footingW <= 0 || footingD <= 0)
            {
                return null;
            }

            var dx = ex - sx;
            var dy = ey - sy;
            var length = Math.Sqrt((dx * dx) + (dy * dy));

            if (length < 1e-6)
            {
                return null;
            }

            // (lx, ly) is the unit direction and (nx, ny) its left normal, which offsetPoint uses
            // for every lateral offset; positive offsets give the _R points and negative ones the
            // _L points.
            var lx = dx / length;
            var ly = dy / length;
            var nx = -ly;
            var ny = lx;

            // 基点 (px, py) から法線方向に offset だけずらし、高さ z に置いた点
            (double x, double y, double z) offsetPoint(double px, double py, double offset, double z) => (
                px + nx * offset,
                py + ny * offset,
                z
            );

            // Build an inverted-T extruded profile (16 vertices) from planar quad faces.
            var halfStemW = stemW / 2.0;
            var halfFootW = footingW / 2.0;

            // yTop, yStemBot and the other y-prefixed values are heights fed to offsetPoint as z.
            // The footing top equals the stem bottom, so the stem sits directly on the footing.
            var yTop = topZ;
            var yStemBot = topZ - stemH;
            var yFootTop = yStemBot;
            var yFootBot = yFootTop - footingD;

            // a_ points are at the start of the line and b_ points at the end. stem_top names the
            // stem's lower corners at yStemBot.
            var a_top_R = offsetPoint(sx, sy, halfStemW, yTop);
            var a_top_L = offsetPoint(sx, sy, -halfStemW, yTop);
            var a_stem_top_R = offsetPoint(sx, sy, halfStemW, yStemBot);
            var a_stem_top_L = offsetPoint(sx, sy, -halfStemW, yStemBot);
            var b_top_R = offsetPoint(ex, ey, halfStemW, yTop);
            var b_top_L = offsetPoint(ex, ey, -halfStemW, yTop);
            var b_stem_top_R = offsetPoint(ex, ey, halfStemW, yStemBot);
            var b_stem_top_L = offsetPoint(ex, ey, -halfStemW, yStemBot);
            var a_foot_top_R = offsetPoint(sx, sy, halfFootW, yFootTop);
            var a_foot_top_L = offsetPoint(sx, sy, -halfFootW, yFootTop);
            var a_foot_bot_R = offsetPoint(sx, sy, halfFootW, yFootBot);
            var a_foot_bot_L = offsetPoint(sx, sy, -halfFootW, yFootBot);
            var b_foot_top_R = offsetPoint(ex, ey, halfFootW, yFootTop);
            var b_foot_top_L = offsetPoint(ex, ey, -halfFootW, yFootTop);
            var b_foot_bot_R = offsetPoint(ex, ey, halfFootW, yFootBot);
            var b_foot_bot_L = offsetPoint(ex, ey, -halfFootW, yFootBot);

            // The stem has no bottom face and the footing no full top face. The two foot-top
            // strips cover only the footing top outside the stem width, so the twelve quads form
            // the T outline.
            var polygons = new List<List<(double x, double y, double z)>>
            {
                new List<(double x, double y, double z)> { a_top_R, b_top_R, b_top_L, a_top_L }, // outer top
                new List<(double x, double y, double z)> { a_top_R, a_stem_top_R, b_stem_top_R, b_top_R }, // stem right side
                new List<(double x, double y, double z)> { a_top_L, b_top_L, b_stem_top_L, a_stem_top_L }, // stem left side
                new List<(double x, double y, double z)> { a_foot_bot_R, a_foot_bot_L, b_foot_bot_L, b_foot_bot_R }, // bottom foot
                new List<(double x, double y, double z)> { a_foot_top_R, a_foot_bot_R, b_foot_bot_R, b_foot_top_R }, // foot right outer
                new List<(double x, double y, double z)> { a_foot_top_L, b_foot_top_L, b_foot_bot_L, a_foot_bot_L }, // foot left outer
                new List<(double x, double y, double z)> { a_foot_top_R, b_foot_top_R, offsetPoint(ex, ey, halfStemW, yFootTop), offsetPoint(sx, sy, halfStemW, yFootTop) }, // foot top right
                new List<(double x, double y, double z)> { offsetPoint(sx, sy, -halfStemW, yFootTop), offsetPoint(ex, ey, -halfStemW, yFootTop), b_foot_top_L, a_foot_top_L }, // foot top left
                new List<(double x, double y, double z)> { a_top_R, a_top_L, a_stem_top_L, a_stem_top_R }, // start cap
                new List<(double x, double y, double z)> { a_foot_top_R, a_foot_top_L, a_foot_bot_L, a_foot_bot_R }, // start foot cap
                new List<(double x, double y, double z)> { b_top_R, b_stem_top_R, b_stem_top_L, b_top_L }, // end cap
                new List<(double x, double y, double z)> { b_foot_top_R, b_foot_bot_R, b_foot_bot_L, b_foot_top_L }, // end foot cap
            };

            return CreateMultiPolygonMeshGeometryWrapper(polygons, path);
        }
        #endregion

        /// <summary>
        /// Makes one data object per non-void post. Its display is a section box in Physical mode
        /// when the catalog gives positive sizes, and a vertical line otherwise.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildPostWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();

            // No post list means an empty result, and nothing is reported to _reporter.
            if (data.Layout_Post == null)
            {
                return result;
            }

            // A single path list is shared by every post wrapper and its geometry, so changing it
            // later affects all of them.
            var postPath = new List<string>(rootPath) { "Posts" };

            foreach (var post in data.Layout_Post)
            {
                if (post == null || post.Is_Void)
                {
                    continue;
                }

                // Both lookups can return null. gridPt supplies plan (x, y) as Item1/Item2, and
                // columnZ supplies base and top levels as Item1/Item2.
                var gridPt = _grid.ResolveGridIntersection(post.Grid_Intersection);
                var columnZ = _grid.ResolveColumnZ(post.Floor);

                // Unresolvable posts are logged with floor and grid label and left out of the
                // result.
                if (gridPt == null || columnZ == null)
                {
                    _reporter.RecordSkip(
                        "Posts",
                        $"resolve failed: {post.Floor} {post.Grid_Intersection}");
                    continue;
                }

                // Position_X/Y shift the post from the grid intersection. Example: grid point (6,
                // 3) with Position_X 0.2 gives x 6.2.
                var x = gridPt.Value.Item1 + post.Position_X;
                var y = gridPt.Value.Item2 + post.Position_Y;
                // Analytical mode drops the base and top offsets so posts run exactly between the
                // resolved levels. The properties below still record the authored offsets.
                var baseZ = columnZ.Value.Item1 + (_mode == SpeckleExportMode.Analytical ? 0.0 : post.Offset_Base);
                var topZ = columnZ.Value.Item2 + (_mode == SpeckleExportMode.Analytical ? 0.0 : post.Offset_Top);
                SpeckleGeometryWrapper geom = null;
                if (_mode == SpeckleExportMode.Physical && data.Catalog_Post != null)
                {
                    // Catalog lookup matches Type_ID case-sensitively. A missing catalog, missing
                    // entry or non-positive size falls through to the line display.
                    var postCatalog = data.Catalog_Post.FirstOrDefault(c => string.Equals(c?.Type_ID, post.Type_ID, StringComparison.Ordinal));
                    if (postCatalog != null)
                    {
                        var dims = JustificationHelper.GetSectionDims(postCatalog);
                        var wx = dims.Item1;
                        var wy = dims.Item2;
                        if (wx > 0 && wy > 0)
                        {
                            // Passing the same (x, y) as start and end makes the beam box vertical
                            // from baseZ to topZ, turned by post.Rotation in plan.
                            geom = CreateBeamBoxMeshGeometryWrapper(
                                x,
                                y,
                                baseZ,
                                x,
                                y,
                                topZ,
                                wx,
                                wy,
                                post.Rotation,
                                postPath);
                        }
                    }
                }

                // Line fallback covers Analytical mode and every Physical case where no box was
                // built.
                if (geom == null)
                {
                    geom = CreateLineGeometryWrapper(
                        x,
                        y,
                        baseZ,
                        x,
                        y,
                        topZ,
                        postPath);
                }

                // name falls back to "Post", and applicationId falls back to a new GUID when
                // Instance_ID is null or empty, so such posts get a different id on each export.
                var dataObject = new DataObject
                {
                    name = post.Instance_ID ?? "Post",
                    displayValue = new List<Speckle.Sdk.Models.Base> { geom.Base },
                    properties = new Dictionary<string, object>
                    {
                        ["mbp_member_type"] = "Post",
                        ["mbp_floor"] = post.Floor ?? "",
                        ["mbp_grid_intersection"] = post.Grid_Intersection ?? "",
                        ["mbp_type_id"] = post.Type_ID ?? "",
                        ["mbp_position_x"] = post.Position_X,
                        ["mbp_position_y"] = post.Position_Y,
                        ["mbp_rotation"] = post.Rotation,
                        ["mbp_offset_base"] = post.Offset_Base,
                        ["mbp_offset_top"] = post.Offset_Top,
                        ["mbp_notes"] = post.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(post.CustomProperties)
                    },
                    applicationId = !string.IsNullOrEmpty(post.Instance_ID) 
                        ? post.Instance_ID 
                        : Guid.NewGuid().ToString()
                };

                // The same DataObject instance is assigned to both Base and DataObject.
                var wrapper = new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { geom },
                    Path = postPath,
                };

                result.Add(wrapper);
                _reporter.RecordSuccess("Posts");
            }

            return result;
        }

        /// <summary>
        /// Makes one solid per non-void isolated foundation, as a stepped pedestal-on-footing or a
        /// plain box from catalog sizes; Analytical mode yields none.
        /// </summary>
        private List<SpeckleDataObjectWrapper> BuildIsolatedFoundationWrappers(BuildingData data, List<string> rootPath)
        {
            var result = new List<SpeckleDataObjectWrapper>();

            if (data.Layout_IsolatedFoundation == null)
            {
                return result;
            }

            // Foundations have no analytical form here, so Analytical mode returns an empty list
            // without logging any skips.
            if (_mode == SpeckleExportMode.Analytical)
            {
                return result;
            }

            var foundationPath = new List<string>(rootPath) { "IsolatedFoundations" };

            foreach (var foundation in data.Layout_IsolatedFoundation)
            {
                if (foundation == null || foundation.Is_Void)
                {
                    continue;
                }

                var gridPt = _grid.ResolveGridIntersection(foundation.Grid_Intersection);
                // Unlike posts, only one level is resolved. The foundation's top is the floor's
                // beam-top level, and the solid hangs down from it.
                var topZ = _grid.ResolveBeamTopZ(foundation.Floor);

                if (gridPt == null || topZ == null)
                {
                    _reporter.RecordSkip(
                        "IsolatedFoundations",
                        $"resolve failed: {foundation.Floor} {foundation.Grid_Intersection}");
                    continue;
                }

                // Type_ID matching here ignores case. A null Catalog_IsolatedFoundation makes
                // footingCatalog null through ?. and is reported as "catalog not found".
                var footingCatalog = data.Catalog_IsolatedFoundation?
                    .FirstOrDefault(c => string.Equals(c?.Type_ID, foundation.Type_ID, StringComparison.OrdinalIgnoreCase));

                if (footingCatalog == null)
                {
                    _reporter.RecordSkip("IsolatedFoundations", $"catalog not found: {foundation.Type_ID}");
                    continue;
                }

                var x = gridPt.Value.Item1 + foundation.Offset_X;
                var y = gridPt.Value.Item2 + foundation.Offset_Y;
                // Offset_X/Y shift the plan centre and Offset_Top raises or lowers the top of the
                // whole solid.
                var z = topZ.Value + foundation.Offset_Top;
                // A pedestal is drawn only when all three pedestal values are present and
                // positive; otherwise the footing alone is a box.
                var hasPedestal = footingCatalog.Pedestal_Width_X.HasValue
                    && footingCatalog.Pedestal_Width_Y.HasValue
                    && footingCatalog.Pedestal_Height.HasValue
                    && footingCatalog.Pedestal_Width_X.Value > 0
                    && footingCatalog.Pedestal_Width_Y.Value > 0
                    && footingCatalog.Pedestal_Height.Value > 0;

                SpeckleGeometryWrapper geom;
                if (hasPedestal)
                {
                    // Levels stack downward from z. Example: z 0, pedestal height 0.5, depth 0.8
                    // gives pedestal 0..-0.5 and footing -0.5..-1.3.
                    double pedTopZ = z;
                    double pedBotZ = z - footingCatalog.Pedestal_Height!.Value;
                    double footTopZ = pedBotZ;
                    double footBotZ = footTopZ - footingCatalog.Depth;
                    geom = CreateSteppedFoundationMeshGeometryWrapper(
                        x,
                        y,
                        footingCatalog.Pedestal_Width_X!.Value,
                        footingCatalog.Pedestal_Width_Y!.Value,
                        pedTopZ,
                        pedBotZ,
                        footingCatalog.Width_X,
                        footingCatalog.Width_Y,
                        footTopZ,
                        footBotZ,
                        foundationPath);
                }
                else
                {
                    // Without a pedestal the box's top is z and its height is the catalog Depth.
                    geom = CreateBoxMeshGeometryWrapper(
                        x,
                        y,
                        z,
                        footingCatalog.Width_X,
                        footingCatalog.Width_Y,
                        footingCatalog.Depth,
                        foundationPath);
                }

                // A null mesh from non-positive catalog widths or depth drops the foundation
                // without a _reporter entry.
                if (geom == null)
                {
                    continue;
                }

                // Properties hold the catalog footing width and depth beside the placement
                // offsets; pedestal sizes are not copied.
                var dataObject = new DataObject
                {
                    name = foundation.Instance_ID ?? "IsolatedFoundation",
                    displayValue = new List<Speckle.Sdk.Models.Base> { geom.Base },
                    properties = new Dictionary<string, object>
                    {
                        ["mbp_member_type"] = "IsolatedFoundation",
                        ["mbp_floor"] = foundation.Floor ?? "",
                        ["mbp_grid_intersection"] = foundation.Grid_Intersection ?? "",
                        ["mbp_type_id"] = foundation.Type_ID ?? "",
                        ["mbp_offset_x"] = foundation.Offset_X,
                        ["mbp_offset_y"] = foundation.Offset_Y,
                        ["mbp_offset_top"] = foundation.Offset_Top,
                        ["mbp_catalog_width_x"] = footingCatalog.Width_X,
                        ["mbp_catalog_width_y"] = footingCatalog.Width_Y,
                        ["mbp_catalog_depth"] = footingCatalog.Depth,
                        ["mbp_notes"] = foundation.Notes ?? "",
                        ["mbp_custom_properties_json"] = SerializeCustomProperties(foundation.CustomProperties)
                    },
                    applicationId = !string.IsNullOrEmpty(foundation.Instance_ID) 
                        ? foundation.Instance_ID 
                        : Guid.NewGuid().ToString()
                };

                var wrapper = new SpeckleDataObjectWrapper
                {
                    Base = dataObject,
                    DataObject = dataObject,
                    Geometries = new List<SpeckleGeometryWrapper> { geom },
                    Path = foundationPath,
                };

                result.Add(wrapper);
                _reporter.RecordSuccess("IsolatedFoundations");
            }

            return result;
        }
    }
}
