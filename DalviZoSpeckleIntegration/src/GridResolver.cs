/*
 * Turns grid labels and level names from the building data into world coordinates. The constructor
 * does all of the setup. It fills case-insensitive maps from X and Y labels to positions and adds
 * level heights up into base Z values. It also collects non-zero node offsets and builds a grid
 * system only when such offsets exist. The point, area and edge parsers all go through
 * ResolveGridIntersection, so node offsets apply to each of them, while the Z resolvers read the
 * level list and the summed bases. The moved-quad and cantilever lookups use the grid system and
 * shift their results by the X/Y origin; the cantilever result is computed once and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Rhino.Geometry;
using DalviZo.Data;
using DalviZo.Core;

namespace DalviZo.SpeckleIntegration
{
    /// <summary>
    /// Resolves DalviZo's grid-based geometry references (
    /// "X1-Y1", "Level 1", "X1Y1-X3Y3") into Rhino world coordinates.
    /// Sources grid distances from <c>data.Grids</c> and Z levels from
    /// <c>data.Levels</c>.
    /// </summary>
    public class GridResolver
    {
        /// <summary>
        /// Maps a grid label to its position along X, ignoring case; filled once in the
        /// constructor.
        /// </summary>
        private readonly Dictionary<string, double> _xCoords;
        private readonly Dictionary<string, double> _yCoords;
        private readonly List<Level> _levels;
        /// <summary>
        /// Maps a level name to its base Z: Origin_Z plus the heights of that level and of every
        /// earlier named level.
        /// </summary>
        private readonly Dictionary<string, double> _floorZ;
        private readonly double _originZ;
        /// <summary>
        /// Holds per-node XY shifts keyed by the composed node key; only nodes with a non-zero
        /// offset are entered.
        /// </summary>
        private readonly Dictionary<string, (double dx, double dy)> _nodeOffsets;
        // Global.Origin shift, subtracted from quad corners before emit.
        private readonly double _originX;
        private readonly double _originY;
        // Grid system, built only when node offsets exist.
        private readonly MB_GridSystem _gridSystemForQuad;
        // Cantilever-miter cache, keyed by slab. Computed once.
        private Dictionary<LayoutCantileverSlab, Point3d[]> _cantMiterCorners;
        /// <summary>
        /// Set on the first call to GetCantileverQuadCorners, so a null or failed result is not
        /// computed again.
        /// </summary>
        private bool _cantMiterTried;
        private readonly BuildingData _dataForQuad;

        public GridResolver(BuildingData data)
        {
            _xCoords = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _yCoords = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _levels = data?.Levels ?? new List<Level>();
            _floorZ = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

            _originZ = data?.Global?.Origin_Z ?? 0.0;
            // Only nodes with a non-zero offset are passed in, so an empty map means no
            // intersection is shifted and the grid system below is never built.
            _nodeOffsets = MB_GridGeometry.BuildNodeOffsetMap(
                (data?.Grid_Nodes ?? new List<GridNode>())
                .Where(n => n != null && (n.Offset_X != 0.0 || n.Offset_Y != 0.0))
                .Select(n => (n.X_Label, n.Y_Label, n.Offset_X, n.Offset_Y)));

            // Seed the axis dictionaries from data.Grids.
            if (data?.Grids != null)
            {
                // The axis match is exact and case-sensitive ("X", not "x"), and lines with empty
                // labels are dropped.
                var xGrids = data.Grids.Where(g => g?.Axis == "X" && !string.IsNullOrEmpty(g.Label)).ToList();
                var yGrids = data.Grids.Where(g => g?.Axis == "Y" && !string.IsNullOrEmpty(g.Label)).ToList();

                PopulateAxisCoords(xGrids, _xCoords);
                PopulateAxisCoords(yGrids, _yCoords);
            }

            // Base Z per Level, cumulative from Origin_Z.
            double cumulative = _originZ;
            if (_levels != null)
            {
                foreach (var lvl in _levels)
                {
                    if (string.IsNullOrEmpty(lvl?.Name)) continue;
                    // Each height is added before the entry is stored, so a level's base includes
                    // its own height: with Origin_Z 0 and heights 3000 then 3500, the bases are
                    // 3000 and 6500. Unnamed levels are skipped and add no height, and a repeated
                    // name keeps the later value.
                    cumulative += lvl.Height;
                    _floorZ[lvl.Name] = cumulative;
                }
            }

            _originX = data?.Global?.Origin_X ?? 0.0;
            _originY = data?.Global?.Origin_Y ?? 0.0;
            _dataForQuad = data;

            if (_nodeOffsets.Count > 0 && data?.Grids != null)
            {
                // If the build fails, the grid system stays null, so TryGetMovedAreaQuad returns
                // false and GetCantileverQuadCorners returns null.
                try { _gridSystemForQuad = new MB_GridSystem(data); }
                catch { _gridSystemForQuad = null; }
            }
        }

        public bool HasNodeOffsets => _nodeOffsets.Count > 0;

        /// <summary>
        /// Succeeds only when the grid system exists, the area touches an offset node and its quad
        /// can be built; the quad is then shifted by minus the X/Y origin. On false, the caller
        /// gets a default quad.
        /// </summary>
        public bool TryGetMovedAreaQuad(string areaCode, out MB_GridGeometry.GridQuad quad)
        {
            quad = default;
            if (_gridSystemForQuad == null) return false;
            if (!_gridSystemForQuad.AreaTouchesNodeOffset(areaCode)) return false;
            if (!_gridSystemForQuad.TryGetAreaQuad(areaCode, out quad)) return false;
            if (_originX != 0.0 || _originY != 0.0)
                quad = quad.Translated(-_originX, -_originY);
            return true;
        }

        public IReadOnlyDictionary<LayoutCantileverSlab, Point3d[]> GetCantileverQuadCorners()
        {
            // Returns the cached value after the first call, even when that value is null.
            if (_cantMiterTried) return _cantMiterCorners;
            _cantMiterTried = true;
            if (_gridSystemForQuad == null || _dataForQuad == null) return null;
            try
            {
                var result = MB_CantileverMiter.BuildQuadCorners(_dataForQuad, _gridSystemForQuad, null);
                // The corner arrays are shifted in place, so the dictionary returned by
                // BuildQuadCorners is itself modified.
                if ((_originX != 0.0 || _originY != 0.0) && result != null)
                {
                    foreach (var k in result.Keys.ToList())
                    {
                        var pts = result[k];
                        for (int i = 0; i < pts.Length; i++)
                            pts[i] = new Point3d(pts[i].X - _originX, pts[i].Y - _originY, pts[i].Z);
                    }
                }
                // An empty result is stored as null, so callers see null both when there is no
                // data and when the build fails.
                _cantMiterCorners = result != null && result.Count > 0 ? result : null;
            }
            catch { _cantMiterCorners = null; }
            return _cantMiterCorners;
        }

        /// <summary>
        /// Tests whether (px, py) lies inside q, or within tol of it, by walking the edges in the
        /// order 00, 10, 11, 01. Using the sign of the signed area makes the test work for either
        /// winding. For each edge, the cross product equals the point's perpendicular distance
        /// times the edge length, so comparing it with -tol * len lets the point lie up to tol
        /// outside each edge.
        /// </summary>
        public static bool QuadContains(MB_GridGeometry.GridQuad q, double px, double py, double tol)
        {
            double sign = q.SignedArea() >= 0 ? 1.0 : -1.0;
            bool EdgeOk(double ax, double ay, double bx, double by)
            {
                double len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
                // A zero-length edge from coincident corners accepts every point, so it never
                // rejects.
                if (len <= 0.0) return true;
                double cross = (bx - ax) * (py - ay) - (by - ay) * (px - ax);
                // Example: edge (0,0)→(10,0) on a counter-clockwise quad, point (5,-0.5), tol 1.
                // Then cross = 10 × -0.5 = -5, which is ≥ -10, so the edge passes.
                return cross * sign >= -tol * len;
            }
            return EdgeOk(q.X00, q.Y00, q.X10, q.Y10) &&
                   EdgeOk(q.X10, q.Y10, q.X11, q.Y11) &&
                   EdgeOk(q.X11, q.Y11, q.X01, q.Y01) &&
                   EdgeOk(q.X01, q.Y01, q.X00, q.Y00);
        }

        /// <summary>
        /// When any line has a non-zero Distance, every line's Distance becomes its position, zeros
        /// included; otherwise positions are built from the spans in list order. A repeated label
        /// keeps the last value written.
        /// </summary>
        private static void PopulateAxisCoords(List<GridLine> grids, Dictionary<string, double> coords)
        {
            if (grids == null || grids.Count == 0) return;

            // Prefer absolute Distance; fall back to span accumulation when all distances are zero.
            bool hasAbsolute = grids.Any(g => g.Distance != 0.0);
            if (hasAbsolute)
            {
                foreach (var gl in grids) coords[gl.Label] = gl.Distance;
            }
            else
            {
                var axis = MB_GridGeometry.BuildAxisGivenOrder(
                    grids.Select(g => new KeyValuePair<string, double>(g?.Label, g?.Span ?? 0.0)));
                for (int i = 0; i < axis.Count; i++)
                    coords[axis.Labels[i]] = axis.Positions[i];
            }
        }

        /// <summary>
        /// Expects exactly one hyphen, as in "X1-Y1"; labels are trimmed and matched ignoring case,
        /// and a missing label gives null. Any node offset for the pair is added, so with X1 at 0,
        /// Y1 at 6000 and offset (200, 0) the result is (200, 6000).
        /// </summary>
        public (double x, double y)? ResolveGridIntersection(string gridIntersection)
        {
            if (string.IsNullOrEmpty(gridIntersection)) return null;
            var parts = gridIntersection.Split('-');
            if (parts.Length != 2) return null;
            string xLabel = parts[0].Trim();
            string yLabel = parts[1].Trim();
            if (!_xCoords.TryGetValue(xLabel, out double x)) return null;
            if (!_yCoords.TryGetValue(yLabel, out double y)) return null;
            if (_nodeOffsets.Count > 0)
            {
                var key = MB_GridGeometry.ComposeNodeKey(xLabel, yLabel);
                if (_nodeOffsets.TryGetValue(key, out var off)) { x += off.dx; y += off.dy; }
            }
            return (x, y);
        }

        /// <summary>
        /// Returns the summed base Z stored by the constructor, which already includes the level's
        /// own height.
        /// </summary>
        public double? ResolveFloorZ(string floorName)
        {
            if (string.IsNullOrEmpty(floorName)) return null;
            if (!_floorZ.TryGetValue(floorName, out double z)) return null;
            return z;
        }

        /// <summary>
        /// Top-of-slab Z = base Z + Top_of_Beam_Offset + Slab.Thickness
        /// (only when Slab_On_Beam = true) + SL_Offset.
        /// </summary>
        public double? ResolveSlabTopZ(string floorName, double thickness)
        {
            if (string.IsNullOrEmpty(floorName)) return null;
            // The level is found by the first case-insensitive name match, and its base Z is then
            // read under that level's own name.
            var lvl = _levels?.FirstOrDefault(l => string.Equals(l?.Name, floorName, StringComparison.OrdinalIgnoreCase));
            if (lvl == null) return null;
            if (!_floorZ.TryGetValue(lvl.Name, out double baseZ)) return null;

            // Example: base 3000, beam offset -100, thickness 200 and SL_Offset 50 give 3150 when
            // Slab_On_Beam is set and 2950 when it is not.
            double add = lvl.Slab_On_Beam ? thickness : 0.0;
            return baseZ + lvl.Top_of_Beam_Offset + add + lvl.SL_Offset;
        }

        /// <summary>
        /// Top-of-beam Z = base Z + Top_of_Beam_Offset.
        /// </summary>
        public double? ResolveBeamTopZ(string floorName)
        {
            if (string.IsNullOrEmpty(floorName)) return null;
            var lvl = _levels?.FirstOrDefault(l => string.Equals(l?.Name, floorName, StringComparison.OrdinalIgnoreCase));
            if (lvl == null) return null;
            if (!_floorZ.TryGetValue(lvl.Name, out double baseZ)) return null;

            return baseZ + lvl.Top_of_Beam_Offset;
        }

        /// <summary>
        /// Column Z range. Bottom = base Z + Top_of_Beam_Offset; top is the level
        /// above at its Top_of_Beam_Offset, otherwise bottom + floor height
        /// (4000 when no height is known).
        /// </summary>
        public (double bottom, double top)? ResolveColumnZ(string floorName)
        {
            if (string.IsNullOrEmpty(floorName)) return null;
            // _levels is never null here, because the constructor substitutes an empty list.
            int idx = _levels.FindIndex(l => string.Equals(l?.Name, floorName, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return null;
            var lvl = _levels[idx];
            if (lvl == null) return null;
            if (!_floorZ.TryGetValue(lvl.Name, out double baseZ)) return null;

            double bottom = baseZ + lvl.Top_of_Beam_Offset;

            // The top comes from the next level in list order, not by Z, so the order of the list
            // defines which level is above.
            if (idx < _levels.Count - 1)
            {
                var upper = _levels[idx + 1];
                if (upper != null && !string.IsNullOrEmpty(upper.Name) && _floorZ.TryGetValue(upper.Name, out double upperBaseZ))
                {
                    double top = upperBaseZ + upper.Top_of_Beam_Offset;
                    return (bottom, top);
                }
            }

            // Fallback height order: the next level's Height, then this level's Height, then 4000.
            // For example, the last level with Height 3200 spans bottom to bottom + 3200.
            double floorH = idx + 1 < _levels.Count ? _levels[idx + 1].Height : 0.0;
            if (floorH <= 0.0) floorH = lvl.Height;
            if (floorH <= 0.0) floorH = 4000.0;
            return (bottom, bottom + floorH);
        }

        /// <summary>Same Z range as columns — Wall has height = floor height.</summary>
        public (double bottom, double top)? ResolveWallZ(string floorName)
        {
            // Shares the column logic, so walls and columns on a level span the same Z range.
            var col = ResolveColumnZ(floorName);
            if (col == null) return null;
            return (col.Value.bottom, col.Value.top);
        }

        /// <summary>
        /// Labels are ordered by position and rebuilt as a new list on every access.
        /// </summary>
        public IReadOnlyList<string> XGridLabels => _xCoords.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();
        public IReadOnlyList<string> YGridLabels => _yCoords.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList();

        /// <summary>
        /// Parse a compound grid area code such as "X1Y1-X3Y3" into
        /// [x0, x1, y0, y1]. The two corners may be in any order. Returns null
        /// on parse failure or missing grid coordinates.
        /// </summary>
        public (double xMin, double xMax, double yMin, double yMax)? ParseAreaCode(string areaCode)
        {
            if (string.IsNullOrWhiteSpace(areaCode)) return null;
            areaCode = areaCode.Trim();

            // Only labels made of the letter and digits match, as in "X1Y1-X3Y3"; labels such as
            // "XA", or codes with spaces, fail. The regex is built on each call.
            var rx = new Regex(@"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            var m = rx.Match(areaCode);
            if (!m.Success) return null;

            string x1Label = m.Groups[1].Value;
            string y1Label = m.Groups[2].Value;
            string x2Label = m.Groups[3].Value;
            string y2Label = m.Groups[4].Value;

            // Both corners go through ResolveGridIntersection, so node offsets apply, and the
            // result is the axis-aligned box of just those two points. For example, X1Y3-X3Y1 with
            // X1=0, X3=12000, Y1=0, Y3=9000 gives (0, 12000, 0, 9000).
            var p1 = ResolveGridIntersection(x1Label + "-" + y1Label);
            var p2 = ResolveGridIntersection(x2Label + "-" + y2Label);
            if (!p1.HasValue || !p2.HasValue) return null;

            return (Math.Min(p1.Value.x, p2.Value.x), Math.Max(p1.Value.x, p2.Value.x),
                    Math.Min(p1.Value.y, p2.Value.y), Math.Max(p1.Value.y, p2.Value.y));
        }

        /// <summary>
        /// Parse BaseGrid "X1/Y1-X1/Y2" into ((x1, y1), (x2, y2)). Returns null
        /// on parse failure or missing grid coordinates.
        /// </summary>
        public ((double x, double y) start, (double x, double y) end)? ParseBaseGridEdge(string baseGrid)
        {
            if (string.IsNullOrWhiteSpace(baseGrid)) return null;

            // The slash and the spaces around the separators are optional, so "X1/Y1-X1/Y2" and
            // "X1Y1 - X1Y2" both match.
            var rx = new Regex(@"^(X\d+)\s*/?\s*(Y\d+)\s*-\s*(X\d+)\s*/?\s*(Y\d+)$", RegexOptions.IgnoreCase);
            var m = rx.Match(baseGrid.Trim());
            if (!m.Success) return null;

            string x1 = m.Groups[1].Value;
            string y1 = m.Groups[2].Value;
            string x2 = m.Groups[3].Value;
            string y2 = m.Groups[4].Value;

            var p1 = ResolveGridIntersection(x1 + "-" + y1);
            var p2 = ResolveGridIntersection(x2 + "-" + y2);
            if (!p1.HasValue || !p2.HasValue) return null;

            // Unlike ParseAreaCode, the corner order is kept as start and end, and no min/max is
            // applied.
            return (p1.Value, p2.Value);
        }

        /// <summary>
        /// Direction string ("X+", "X-", "Y+", "Y-") → 2D vector. Null if unrecognised.
        /// </summary>
        public static (double dx, double dy)? ParseDirection(string direction)
        {
            if (string.IsNullOrWhiteSpace(direction)) return null;
            // Matching happens after trimming and upper-casing, so " y- " gives (0, -1).
            switch (direction.Trim().ToUpperInvariant())
            {
                case "X+": return (1.0, 0.0);
                case "X-": return (-1.0, 0.0);
                case "Y+": return (0.0, 1.0);
                case "Y-": return (0.0, -1.0);
                default: return null;
            }
        }
    }
}
