using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalviZo.Data;

namespace DalviZo.Core.IO.IFC
{
    /// <summary>
    /// IFC export internal cache for the Grid2 + WebData model.
    ///
    /// Grid distances, levels, storey elevations and parsed profile dimensions.
    /// No IFC entities created here; pure data layer.
    /// </summary>
    internal class IfcCache
    {
        // ── Grid cumulative distances ────────────────────────────────────
         private readonly Dictionary<string, double> _xDist = new Dictionary<string, double>();     // GridLine.Label → cumulative distance (X-axis)
         private readonly Dictionary<string, double> _yDist = new Dictionary<string, double>();   // GridLine.Label → cumulative distance (Y-axis)
         private readonly Dictionary<string, Level>     _levelByKey = new Dictionary<string, Level>(StringComparer.OrdinalIgnoreCase); // Level.Name / Level.Label → Level

        // ── Per-level elevation caches (Level.Name / Level.Label → value) ──
        private readonly Dictionary<string, double> _storyHeight    = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _topOfBeam      = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _upperTopOfBeam = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        // Optional per-node XY offset (mm). Populated from GridNode rows when
        // non-zero so main-frame columns / ground-anchored beams can snap to
        // the actual node location (e.g. X1-1 + (15, 0)). Null → no offset
        // data available (legacy result.json), all queries fall back to the
        // pure cumulative-grid path.
        private Dictionary<string, (double, double)> _nodeOffsets;

        /// <summary>
        /// Build cumulative distances from GridLine (+ optional GridNode offsets).
        /// First grid at distance=0. Call once before any Resolve* calls.
        /// </summary>
        /// <param name="grids">XGrid/YGrid from result.json.</param>
        /// <param name="levels">Level from result.json.</param>
        /// <param name="gridNodes">Optional node-offsets from result.json.
        /// Only nodes with non-zero X/Y drive non-zero output; passing the
        /// full list is fine (zero rows are filtered out).</param>
        public void BuildGridTables(
            IList<GridLine> grids,
            IList<Level> levels,
            IList<GridNode> gridNodes = null)
        {
            _xDist.Clear();
            _yDist.Clear();
            _levelByKey.Clear();
            // Rows with both offsets zero are dropped, so the map holds only nodes that actually
            // move a point. An empty map makes every offset lookup a no-op.
            _nodeOffsets = MB_GridGeometry.BuildNodeOffsetMap(
                (gridNodes ?? new List<GridNode>())
                    .Where(n => n != null && (n.Offset_X != 0 || n.Offset_Y != 0))
                    .Select(n => (n.X_Label, n.Y_Label, n.Offset_X, n.Offset_Y)));

            // X-axis: in the given order, accumulate from 0.
            var xGrids = grids.Where(g => g.Axis == "X" && !string.IsNullOrWhiteSpace(g.Label)).ToList();
            var xAxis  = MB_GridGeometry.BuildAxisGivenOrder(
                            xGrids.Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
            for (int i = 0; i < xGrids.Count; i++)
            {
                // Positions line up with xGrids by index, because both come from the same filtered
                // list in the same order. The computed Distance is also written back onto the
                // caller's GridLine objects.
                xGrids[i].Distance = xAxis.Positions[i];
                // Labels are matched case-sensitively here, unlike level keys. A repeated label
                // keeps the position of its last occurrence.
                _xDist[xGrids[i].Label] = xAxis.Positions[i];
            }

             // Y-axis: in the given order, accumulate from 0.
             var yGrids = grids.Where(g => g.Axis == "Y" && !string.IsNullOrWhiteSpace(g.Label)).ToList();
             var yAxis  = MB_GridGeometry.BuildAxisGivenOrder(
                             yGrids.Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
             for (int i = 0; i < yGrids.Count; i++)
             {
                 // Same as X: Distance is written back onto the input objects, and a repeated
                 // label's last position wins.
                 yGrids[i].Distance = yAxis.Positions[i];
                 _yDist[yGrids[i].Label] = yAxis.Positions[i];
             }

            // Levels: accumulate from 0 upward.
            var levelList = (levels ?? Enumerable.Empty<Level>()).ToList();
            double cumHeight = 0.0;
            foreach (var lv in levelList)
            {
                // Distance includes the level's own Height, so the first level sits at its own
                // height, not at 0. Heights 3000, 3500 give Distances 3000, 6500.
                cumHeight += lv.Height;
                lv.Distance = cumHeight;
                // A later level with the same Name (compared case-insensitively) replaces the
                // earlier one here and in every per-level cache, so the last one wins.
                _levelByKey[lv.Name] = lv;
                if (!string.IsNullOrWhiteSpace(lv.Label) && !string.Equals(lv.Label, lv.Name, StringComparison.OrdinalIgnoreCase))
                    _levelByKey[lv.Label] = lv;
            }

            _storyHeight .Clear();
            _topOfBeam   .Clear();
            _upperTopOfBeam.Clear();

            // Pre-compute storey-to-storey distances (levels in the given order).
            for (int i = 0; i < levelList.Count; i++)
            {
                var cur = levelList[i];
                // The storey height is the gap to the next level's Distance, which equals the next
                // level's Height. Only the last level falls back to its own Height, and a negative
                // Height there becomes 0. With heights 3000, 3500, both levels get sh = 3500.
                double sh  = i + 1 < levelList.Count
                    ? levelList[i+1].Distance - cur.Distance
                    : (cur.Height > 0 ? cur.Height : 0.0);
                double tob  = cur.Distance + cur.Top_of_Beam_Offset;
                // The upper top-of-beam uses the next level's own offset. For the last level it
                // projects one storey height up and reuses the current offset. Distance 6500, sh
                // 3500, offset -50 gives 9950.
                double ntob = i + 1 < levelList.Count
                    ? levelList[i+1].Distance + levelList[i+1].Top_of_Beam_Offset
                    : cur.Distance + sh + cur.Top_of_Beam_Offset;
                RegisterLevelCaches(cur, sh, tob, ntob);
            }
        }

        /// <summary>Register all lookup keys for a level (Name + Label fallback).</summary>
        private void RegisterLevelCaches(Level lv, double sh, double tob, double upperTob)
        {
            _storyHeight[lv.Name]      = sh;
            _topOfBeam[lv.Name]        = tob;
            _upperTopOfBeam[lv.Name]  = upperTob;

            // Label fallback: register separate caches so either key resolves equally.
            if (!string.IsNullOrWhiteSpace(lv.Label) &&
                !string.Equals(lv.Label, lv.Name, StringComparison.OrdinalIgnoreCase))
            {
                _storyHeight[lv.Label]      = sh;
                _topOfBeam[lv.Label]        = tob;
                _upperTopOfBeam[lv.Label]  = upperTob;
            }
        }

        /// <summary>
        /// Resolve a CSV/Grasshopper grid intersection string such as "X1-Y2" into model X/Y.
        /// The separator is the '-' character.
        /// </summary>
        /// <param name="gridIntersection">Intersection string (e.g. "X1-Y2").</param>
        /// <param name="x">Resolved cumulative X distance (model coordinate).</param>
        /// <param name="y">Resolved cumulative Y distance (model coordinate).</param>
        public bool TryResolveIntersection(string gridIntersection, out double x, out double y)
        {
            x = 0; y = 0;
            if (string.IsNullOrWhiteSpace(gridIntersection)) return false;

            // The split is at the first '-', so "X1-Y2-3" gives X label "X1" and Y label "Y2-3".
            // Labels are not trimmed in this form.
            int dash = gridIntersection.IndexOf('-');
            if (dash < 0) return false;

            var xLabel = gridIntersection.Substring(0, dash);
            var yLabel = gridIntersection.Substring(dash + 1);

            // On a false return x may already hold a value, so callers must ignore the outs
            // whenever the result is false.
            if (!_xDist.TryGetValue(xLabel, out x)) return false;
            if (!_yDist.TryGetValue(yLabel, out y)) return false;
            // The node offset is added after the grid lookup, so the result is the grid crossing
            // plus any registered (Offset_X, Offset_Y).
            ApplyNodeOffset(xLabel, yLabel, ref x, ref y);

            return true;
        }

        /// <summary>
        /// Apply (Offset_X, Offset_Y) for the (xLabel, yLabel) node when present.
        /// No-op when the cache is empty or the node is not registered (legacy
        /// result.json path, or unknown grid label).
        /// </summary>
        private void ApplyNodeOffset(string xLabel, string yLabel, ref double x, ref double y)
        {
            if (_nodeOffsets == null || _nodeOffsets.Count == 0) return;
            if (_nodeOffsets.TryGetValue(MB_GridGeometry.ComposeNodeKey(xLabel, yLabel), out var off))
            {
                x += off.Item1;
                y += off.Item2;
            }
        }

        /// <summary>
        /// Resolve an area code such as "X1Y2-X2Y3" into a bounding box (model coords).
        /// Used for flat exports (line, padfoot) where elements have a 2D footprint.
        /// </summary>
        /// <param name="areaCode">Area code string.</param>
        /// <param name="xMin">Left boundary X.</param>
        /// <param name="yMin">Bottom boundary Y.</param>
        /// <param name="xMax">Right boundary X.</param>
        /// <param name="yMax">Top boundary Y.</param>
        public bool TryResolveAreaCode(string areaCode, out double xMin, out double yMin, out double xMax, out double yMax)
        {
            xMin = yMin = xMax = yMax = 0;
            if (string.IsNullOrWhiteSpace(areaCode)) return false;

            // Format: "X1Y2-X2Y3", split by the first '-'.
            int dash = areaCode.IndexOf('-');
            if (dash < 0) return false;

            var lo = areaCode.Substring(0, dash);            // e.g. "X1Y2"
            var hi = areaCode.Substring(dash + 1);           // e.g. "X2Y3"

            if (!SplitGridCorner(lo, out var loXLbl, out var loYLbl)) return false;
            if (!SplitGridCorner(hi, out var hiXLbl, out var hiYLbl)) return false;

            // No node offsets are applied here and the corners are not reordered. "Min" is simply
            // the first corner's value and "Max" the second's, whatever their size.
            if (!_xDist.TryGetValue(loXLbl, out xMin)) return false;
            if (!_yDist.TryGetValue(loYLbl, out yMin)) return false;
            if (!_xDist.TryGetValue(hiXLbl, out xMax)) return false;
            if (!_yDist.TryGetValue(hiYLbl, out yMax)) return false;

            return true;
        }

        /// <summary>
        /// True when any corner of the area-code bounding box lands on a
        /// registered GridNode offset.
        /// </summary>
        public bool AreaTouchesNodeOffset(string areaCode)
        {
            if (_nodeOffsets == null || _nodeOffsets.Count == 0) return false;
            if (string.IsNullOrWhiteSpace(areaCode)) return false;
            int dash = areaCode.IndexOf('-');
            if (dash < 0) return false;
            if (!SplitGridCorner(areaCode.Substring(0, dash), out var xs, out var ys)) return false;
            if (!SplitGridCorner(areaCode.Substring(dash + 1), out var xe, out var ye)) return false;
            // Cumulative bbox distances must exist (otherwise area code is invalid);
            // then check whether any of the 4 corner labels lands on a registered
            // node.
            if (!_xDist.ContainsKey(xs) || !_yDist.ContainsKey(ys) ||
                !_xDist.ContainsKey(xe) || !_yDist.ContainsKey(ye)) return false;
            // The four corner keys match the quad order in TryGetAreaQuad: lower-left,
            // lower-right, upper-right, upper-left.
            return _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(xs, ys)) ||
                   _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(xe, ys)) ||
                   _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(xe, ye)) ||
                   _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(xs, ye));
        }

        /// <summary>
        /// Resolve an area code into four corner XY coordinates
        /// (lower-left, lower-right, upper-right, upper-left) for IfcSlab.
        /// </summary>
        /// <param name="areaCode">Area code string.</param>
        /// <param name="quad">Out: (X0,Y0, X1,Y1, X2,Y2, X3,Y3) in model coords.</param>
        public bool TryGetAreaQuad(string areaCode, out MB_GridGeometry.GridQuad quad)
        {
            quad = default;
            if (string.IsNullOrWhiteSpace(areaCode)) return false;
            int dash = areaCode.IndexOf('-');
            if (dash < 0) return false;
            if (!SplitGridCorner(areaCode.Substring(0, dash), out var xs, out var ys)) return false;
            if (!SplitGridCorner(areaCode.Substring(dash+1), out var xe, out var ye)) return false;
            if (!_xDist.TryGetValue(xs, out double xs0)) return false;
            if (!_yDist.TryGetValue(ys, out double ys0)) return false;
            if (!_xDist.TryGetValue(xe, out double xe0)) return false;
            if (!_yDist.TryGetValue(ye, out double ye0)) return false;
            // Per-corner GridNode offset applied to each of the four corners.
            double x0 = xs0, y0 = ys0; ApplyNodeOffset(xs, ys, ref x0, ref y0);
            double x1 = xe0, y1 = ys0; ApplyNodeOffset(xe, ys, ref x1, ref y1);
            double x2 = xe0, y2 = ye0; ApplyNodeOffset(xe, ye, ref x2, ref y2);
            double x3 = xs0, y3 = ye0; ApplyNodeOffset(xs, ye, ref x3, ref y3);
            quad = new MB_GridGeometry.GridQuad(
                x0, y0,    // lower-left
                x1, y1,    // lower-right
                x2, y2,    // upper-right
                x3, y3);   // upper-left
            return true;
        }

        /// <summary>Look up a Level by floor name or label, or null if not found.</summary>
        /// <param name="floorKey">Level.Name or Level.Label (e.g. "1", "RF").</param>
        /// <param name="level">The resolved Level or null.</param>
         public bool TryGetLevel(string floorKey, out Level level)
         {
             return _levelByKey.TryGetValue(floorKey, out level);
         }

        /// <summary>
        /// Resolve a grid intersection string of the form "X1/Y2" into model X/Y,
        /// including any registered node offset.
        /// </summary>
        /// <param name="s">Intersection string (e.g. "X1/Y2").</param>
        /// <param name="x">Intersection X coordinate.</param>
        /// <param name="y">Intersection Y coordinate.</param>
        public bool TryResolveSlashIntersection(string s, out double x, out double y)
        {
            x = 0; y = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            int slash = s.IndexOf('/');
            // A slash at index 0 is rejected because it would leave an empty X label. Both labels
            // are trimmed, so "X1 / Y2" resolves.
            if (slash <= 0) return false;
            var xLabel = s.Substring(0, slash).Trim();
            var yLabel = s.Substring(slash + 1).Trim();

            if (!_xDist.TryGetValue(xLabel, out x)) return false;
            if (!_yDist.TryGetValue(yLabel, out y)) return false;
            ApplyNodeOffset(xLabel, yLabel, ref x, ref y);

            return true;
        }

        /// <summary>Storey height for the given floor key. 0 if not found.</summary>
        /// <param name="floorKey">Level.Name or Level.Label.</param>
        public double GetStoryHeight(string floorKey)
        {
            if (string.IsNullOrWhiteSpace(floorKey)) return 0;
            // A Label maps to the level's Name first. The caches also hold Label keys, so
            // unmatched keys still fall through to a direct lookup.
            var key = ResolveFloorKey(floorKey) ?? floorKey;
            return _storyHeight.TryGetValue(key, out var v) ? v : 0;
        }

        /// <summary>Top-of-beam elevation (level distance + Top_of_Beam_Offset) for the given floor key. 0 if not found.</summary>
        public double GetTopOfBeamLevel(string floorKey)
        {
            if (string.IsNullOrWhiteSpace(floorKey)) return 0;
            var key = ResolveFloorKey(floorKey) ?? floorKey;
            return _topOfBeam.TryGetValue(key, out var v) ? v : 0;
        }

        /// <summary>Top-of-beam elevation of the storey above. 0 if not found.</summary>
        public double GetUpperTopOfBeamLevel(string floorKey)
        {
            if (string.IsNullOrWhiteSpace(floorKey)) return 0;
            var key = ResolveFloorKey(floorKey) ?? floorKey;
            return _upperTopOfBeam.TryGetValue(key, out var v) ? v : 0;
        }

        /// <summary>
        /// Normalize floor label to canonical Level.Name.
        /// Handles Label fallback: "RF" → Level.Name (whatever user named it).
        /// </summary>
        /// <param name="floor">Level.Name or Level.Label.</param>
        public string ResolveFloorKey(string floor)
        {
            if (string.IsNullOrWhiteSpace(floor)) return floor;
            // An unknown key is returned unchanged rather than null, so callers keep their input.
            return _levelByKey.TryGetValue(floor, out var lv) ? lv.Name : floor;
        }

        /// <summary>Storey ids by floor key (case-insensitive).</summary>
        public Dictionary<string, int> StoreyId { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Cross-section geometry parsed from MemberProfile (S/RC/SRC) or Wood.Section.</summary>
        public IfcCache.ProfileDims GetProfileDims(
            string memberType, string shapeTypeS, string shapeTypeRC,
            string profileS, string profileRC, string profileW)
        {
            // The key joins all six inputs with '|'. Null parts become empty text, so null and ""
            // share one cache entry.
            var key = $"{memberType}|{shapeTypeS}|{shapeTypeRC}|{profileS}|{profileRC}|{profileW}";
            if (_profileDims.TryGetValue(key, out var d)) return d;
            d = ParseProfileDims(memberType, shapeTypeS, shapeTypeRC, profileS, profileRC, profileW);
            _profileDims[key] = d;
            return d;
        }

        // ── Profile dims struct ─────────────

        /// <summary>Parsed cross-section geometry: H, B, Tw, Tf, T, R in mm.</summary>
        public struct ProfileDims
        {
            public double H, B, Tw, Tf, T, R;
        }

        private readonly Dictionary<string, ProfileDims> _profileDims = new Dictionary<string, ProfileDims>();

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

         /// <summary>Split grid corner "X1Y2" into ("X1", "Y2"). Returns false if not "...Y..." pattern.</summary>
         private static bool SplitGridCorner(string corner, out string xLabel, out string yLabel)
         {
             xLabel = yLabel = null;
             if (string.IsNullOrEmpty(corner)) return false;

             // Pattern: [xName][yName], e.g. "X1Y2" → X1 / Y2
             // Split at the first 'Y'; it must not be the first character.
             int sep = corner.IndexOf('Y');
             if (sep <= 0) return false;

             xLabel = corner.Substring(0, sep);    // "X1"
             yLabel = corner.Substring(sep);        // "Y2"
             return true;
         }

        private static ProfileDims ParseProfileDims(
            string memberType, string shapeTypeS, string shapeTypeRC,
            string profileS, string profileRC, string profileW)
        {
            // An unrecognised memberType, or an empty profile, yields all-zero dims. That zero
            // result is cached too.
            var d = new ProfileDims();  // H=0, B=0, Tw=0, Tf=0, T=0, R=0
            switch (memberType)
            {
                case "S":
                    ParseSteelProfile(shapeTypeS, profileS, ref d);
                    break;
                case "RC":
                    ParseRcProfile(shapeTypeRC, profileRC, ref d);
                    break;
                // SRC reads the concrete outline only; the steel profile fields are not used for
                // it.
                case "SRC":
                    ParseRcProfile(shapeTypeRC, profileRC, ref d);
                    break;
                case "W":
                    ParseWoodProfile(profileW, ref d);
                    break;
            }
            return d;
        }

        private static void ParseSteelProfile(string shapeType, string profile, ref ProfileDims d)
        {
            if (string.IsNullOrWhiteSpace(profile)) return;
            var nums = SplitDoubles(profile);
            if (nums.Length == 0) return;

            switch (shapeType)
            {
                case "H":   // H×B×Tw×Tf or H×B×Tw (3=equal flange/web)
                case "C":   // H×B×Tw×Tf or H×B×Tw
                    if (nums.Length >= 4)
                    {
                        d.H  = nums[0];
                        d.B  = nums[1];
                        d.Tw = nums[2];
                        d.Tf = nums[3];
                    }
                    else if (nums.Length == 3)
                    {
                        d.H  = nums[0];
                        d.B  = nums[1];
                        // With three numbers, one thickness is used for both web and flange.
                        // "200x100x8" gives Tw = Tf = 8.
                        d.Tw = d.Tf = nums[2];
                    }
                    break;

                // A single number gives only H. Two numbers set H and B but leave the thicknesses
                // at 0.
                case "Box": // H×B×Tw×Tf or H×B×Tw
                    d.H  = nums[0];
                    if (nums.Length >= 2) d.B = nums[1];
                    if (nums.Length == 3)
                    {
                        d.Tw = d.Tf = nums[2];
                        // T mirrors the web thickness, so consumers that read T see the same wall
                        // as Tw.
                        d.T  = nums[2];
                    }
                    else if (nums.Length >= 4)
                    {
                        d.Tw = nums[2];
                        d.Tf = nums[3];
                        d.T  = nums[2];
                    }
                    break;

                case "Pipe":  // φd×t (2 numbers)
                    // R receives the first number as written. Fewer than two numbers leaves every
                    // field 0.
                    if (nums.Length >= 2) { d.R = nums[0]; d.T = nums[1]; }
                    break;

                case "L":     // H×B×T (3 numbers)
                    if (nums.Length >= 3) { d.H = nums[0]; d.B = nums[1]; d.T = nums[2]; }
                    break;

                case "FB":    // H × T  (flat bar, 2 numbers)
                    if (nums.Length >= 2) { d.H = nums[0]; d.T = nums[1]; }
                    break;
            }
        }

        private static void ParseRcProfile(string shapeType, string profile, ref ProfileDims d)
        {
            if (string.IsNullOrWhiteSpace(profile)) return;
            var nums = SplitDoubles(profile);
            if (nums.Length == 0) return;

            switch (shapeType)
            {
                case "Rect":   // B×H  (width × height)
                    d.B = nums[0];
                    // A single number is taken as a square: "500" gives B = H = 500.
                    d.H = nums.Length >= 2 ? nums[1] : nums[0];
                    break;

                case "Round":   // φ (diameter only)
                    // H and B are also set to the diameter, so bounding-size consumers work for
                    // round sections.
                    d.R = nums[0];
                    d.H = nums[0];
                    d.B = nums[0];
                    break;

                default:       // other shapes: first number as H and T
                    // For unnamed shapes the first number fills both H and T, and the rest are
                    // ignored.
                    d.H = nums[0];
                    d.T = nums[0];
                    break;
            }
        }

        private static void ParseWoodProfile(string profile, ref ProfileDims d)
        {
            if (string.IsNullOrWhiteSpace(profile)) return;
            // Format: "115 × φ65 mm" or "ℓ50 × 100 mm"
            // Just extract all integer/float tokens.
            var nums = SplitDoubles(profile);
            // The first token is the width and the second the height; extra tokens are ignored.
            if (nums.Length >= 2) { d.B = nums[0]; d.H = nums[1]; }
            else if (nums.Length == 1) { d.B = d.H = nums[0]; }
        }

        private static double[] SplitDoubles(string s)
        {
            // The separators include the Latin 'x'/'X', the multiplication sign and 'φ'. "φ"
            // splits off an empty token, which is then skipped.
            var parts = s.Split(new[] { 'x', 'X', 'φ', '×' });
            var list  = new List<double>(parts.Length);
            foreach (var p in parts)
            {
                var t = p.Trim();
                if (string.IsNullOrEmpty(t)) continue;
                // Strip leading non-digit chars (e.g. 'ℓ', '-')
                int nStart = 0;
                // Leading letters or symbols such as 'ℓ' are skipped until a digit, '-' or '.'
                // appears.
                while (nStart < t.Length && !char.IsDigit(t[nStart]) && t[nStart] != '-' && t[nStart] != '.')
                    nStart++;
                if (nStart < t.Length && t[nStart] == '-') // skip '-' before number (e.g. "-0.02")
                {
                    nStart++;
                    while (nStart < t.Length && !char.IsDigit(t[nStart])) nStart++;
                }
                // Invariant culture keeps '.' as the decimal separator regardless of machine
                // locale. A token that fails to parse is dropped silently, so the returned count
                // can be smaller than the number of tokens.
                if (double.TryParse(
                        nStart < t.Length ? t.Substring(nStart) : t,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out double v))
                    list.Add(v);
            }
            return list.ToArray();
        }
    }
}
