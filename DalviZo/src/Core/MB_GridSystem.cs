using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Geometry;
using GH_IO.Serialization;
using DalviZo.Data;
using DalviZo.Exceptions;

namespace DalviZo.Core
{
    /// <summary>
    /// Grid system class with cached lookup and grid address parsing
    /// Handles grid label conversion and grid address format (X1-Y2)
    /// </summary>
    public class MB_GridSystem
    {
        // Parsed data
        private BuildingData _data;

        // Cache: Grid label → TotalDistance (accumulated from origin)
        private Dictionary<string, double> _gridPositions;

        // Cache: Grid address → Point3d (intersection point, computed on demand only)
        private Dictionary<string, Point3d> _intersectionCache;

        // Cache: Area code → Rectangle3d (parsed area code result)
        private Dictionary<string, Rectangle3d> _areaCodeCache;

        /// <summary>Grid Nodes — offsets per intersection node (key = "XL-YL")</summary>
        private Dictionary<string, (double offsetX, double offsetY)> _nodeOffsets;

        /// <summary>Axis X: labels in natural order → indices</summary>
        private MB_GridGeometry.AxisPositions _axisX;
        /// <summary>Axis Y snapshot</summary>
        private MB_GridGeometry.AxisPositions _axisY;

        /// <summary>
        /// Constructor - initializes and builds cache from BuildingData
        /// Calculates TotalDistance from Span if not already calculated
        /// </summary>
        /// <param name="data">BuildingData containing Grid collection</param>
        public MB_GridSystem(BuildingData data)
        {
            _data = data;
            _gridPositions = new Dictionary<string, double>();
            _intersectionCache = new Dictionary<string, Point3d>();
            _areaCodeCache = new Dictionary<string, Rectangle3d>();

            // Calculate TotalDistance from Span for all grids
            // TotalDistance represents cumulative distance from origin
            CalculateDistancesFromSpan(data.Grids);

            // Build lookup dictionary: Label → TotalDistance
            foreach (var grid in data.Grids)
            {
                // Labels are keyed case-sensitively and the last duplicate label wins. An address
                // such as "x1-y2" passes the case-insensitive regex but fails this lookup.
                _gridPositions[grid.Label] = grid.Distance;
            }

            // Grid Nodes - build once and cache
            _nodeOffsets = MB_GridGeometry.BuildNodeOffsetMap(
                (data.Grid_Nodes ?? new List<GridNode>())
                    .Where(n => n != null && (n.Offset_X != 0 || n.Offset_Y != 0))
                    .Select(n => (n.X_Label, n.Y_Label, n.Offset_X, n.Offset_Y)));

            // Axis snapshot (X,Y) - build natural order from Span only once
            _axisX = MB_GridGeometry.BuildAxisNaturalOrder(
                (data.Grids ?? new List<GridLine>())
                .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Label) && g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase))
                .Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));

            _axisY = MB_GridGeometry.BuildAxisNaturalOrder(
                (data.Grids ?? new List<GridLine>())
                .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Label) && g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase))
                .Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
        }

        /// <summary>AreaCode cell corner has Grid Node offset</summary>
        public bool AreaTouchesNodeOffset(string areaCode)
        {
            // With no offset nodes, every area is a plain rectangle, so the regex and index
            // lookups are skipped.
            if (_nodeOffsets.Count == 0 || string.IsNullOrWhiteSpace(areaCode))
                return false;
            if (!TryParseAreaIndices(areaCode, out int x0, out int y0, out int x1, out int y1))
                return false;
            // The corner key is built from the axis labels stored at each index, not from the
            // typed text, so "x1" and "X1" resolve to the same node.
            bool Corner(int xi, int yj) => _nodeOffsets.ContainsKey(
                MB_GridGeometry.ComposeNodeKey(_axisX.Labels[xi], _axisY.Labels[yj]));
            return Corner(x0, y0) || Corner(x1, y0) || Corner(x1, y1) || Corner(x0, y1);
        }

        /// <summary>Quad from 4 ORIGINAL corners (1 unit for Gen; Gen scales later)</summary>
        public bool TryGetAreaQuad(string areaCode, out MB_GridGeometry.GridQuad quad)
        {
            // The quad stays default whenever the method returns false.
            quad = default;
            if (string.IsNullOrWhiteSpace(areaCode)) return false;
            if (!TryParseAreaIndices(areaCode, out int x0, out int y0, out int x1, out int y1))
                return false;
            // Corners come from GetIntersection and already carry node offsets in metres, before
            // any unit conversion. Callers scale the quad afterwards.
            Point3d C(int xi, int yj) => GetIntersection(_axisX.Labels[xi] + "-" + _axisY.Labels[yj]);
            var p00 = C(x0, y0);
            var p10 = C(x1, y0);
            var p11 = C(x1, y1);
            var p01 = C(x0, y1);
            quad = new MB_GridGeometry.GridQuad(p00.X, p00.Y, p10.X, p10.Y, p11.X, p11.Y, p01.X, p01.Y);
            return true;
        }

        /// <summary>Tokenise + bound via axis index</summary>
        private bool TryParseAreaIndices(string areaCode, out int x0, out int y0, out int x1, out int y1)
        {
            // The outputs are zero on every failure path.
            x0 = y0 = x1 = y1 = 0;
            // Area codes that cannot be parsed, or that name unknown labels, return false here
            // instead of throwing, unlike ParseAreaCode.
            var match = Regex.Match(areaCode.Trim(), @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            if (!_axisX.TryGetIndex(match.Groups[1].Value, out x0)) return false;
            if (!_axisY.TryGetIndex(match.Groups[2].Value, out y0)) return false;
            if (!_axisX.TryGetIndex(match.Groups[3].Value, out x1)) return false;
            if (!_axisY.TryGetIndex(match.Groups[4].Value, out y1)) return false;
            // normalize range
            if (x1 < x0) { int t = x1; x1 = x0; x0 = t; }
            if (y1 < y0) { int t = y1; y1 = y0; y0 = t; }
            return true;
        }

        /// <summary>
        /// Calculate TotalDistance for grids (accumulated distance from origin)
        /// Groups by Axis, sorts by label (natural order), and accumulates Span values
        /// Span must already include the offset (grid distance + offset)
        /// </summary>
        /// <param name="grids">List of grid lines</param>
        private void CalculateDistancesFromSpan(List<GridLine> grids)
        {
            AccumulateGridDistances(grids);
        }

        /// <summary>
        /// Accumulate Distance values on grid lines by Axis (cumulative positions from origin).
        /// Call after Offset has been applied to Span so Distance matches offset spans.
        /// </summary>
        public static void AccumulateGridDistances(List<GridLine> grids)
        {
            if (grids == null || grids.Count == 0)
                return;

            // Grouping is by the exact Axis string, so "x" and "X" accumulate as separate axes
            // here, even though the lookups elsewhere compare axis names case-insensitively.
            var gridsByAxis = grids.GroupBy(g => g.Axis);

            foreach (var axisGroup in gridsByAxis)
            {
                // Positions accumulate in natural label order, so X2 follows X1 and X10 follows
                // X9. With spans 0, 6 and 4, the Distances come out as 0, 6 and 10. The first
                // grid's Span is its distance from the origin, and a negative Span anywhere throws
                // before any later grid on that axis is updated.
                var sortedGrids = axisGroup.OrderBy(g => g.Label, new NaturalStringComparer()).ToList();

                double cumulativeDistance = 0.0;

                for (int i = 0; i < sortedGrids.Count; i++)
                {
                    var grid = sortedGrids[i];

                    if (grid.Span < 0)
                    {
                        throw new MBGridException(
                            $"Grid '{grid.Label}' has negative Span: {grid.Span}. Span must be >= 0.",
                            $"InvalidSpan: {grid.Label} Span={grid.Span}",
                            grid.Label);
                    }

                    cumulativeDistance += grid.Span;
                    // Distance is written back onto the GridLine instance itself, so other holders
                    // of the same BuildingData see the accumulated values.
                    grid.Distance = cumulativeDistance;
                }
            }
        }

        /// <summary>
        /// Get 2D position of grid label (no caching - direct lookup)
        /// </summary>
        /// <param name="label">Grid label (e.g., "X1", "Y2")</param>
        /// <returns>3D point (2D proyection with Z=0)</returns>
        public Point3d GetPoint(string label)
        {
            if (string.IsNullOrWhiteSpace(label))
                throw new ArgumentException("Grid label is empty");

            label = label.Trim();

            // The trimmed label is looked up case-sensitively, while the X/Y prefix test further
            // down ignores case.
            if (!_gridPositions.ContainsKey(label))
                throw new ArgumentException($"Grid label not found: {label}");

            double distance = _gridPositions[label];
            
            // Get origin from Global (default to 0 if not set)
            double originX = _data.Global?.Origin_X ?? 0.0;
            double originY = _data.Global?.Origin_Y ?? 0.0;
            
            // Determine axis from label prefix
            if (label.StartsWith("X", StringComparison.OrdinalIgnoreCase))
            {
                // X grid: vertical line at X position
                return new Point3d(distance + originX, originY, 0);
            }
            else if (label.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
            {
                // Y grid: horizontal line at Y position
                return new Point3d(originX, distance + originY, 0);
            }
            else
            {
                throw new ArgumentException($"Invalid grid label format: {label}");
            }
        }

        /// <summary>
        /// Get intersection point (on-demand computation only)
        /// Format: 'X1-Y2' → Point3d
        /// Uses cache to avoid recomputation
        /// </summary>
        /// <param name="gridAddress">Grid address (e.g., "X1-Y2")</param>
        /// <returns>Intersection point</returns>
        public Point3d GetIntersection(string gridAddress)
        {
            if (string.IsNullOrWhiteSpace(gridAddress))
                throw new ArgumentException("Grid address is empty");

            gridAddress = gridAddress.Trim();

            // Check cache (on-demand cache only)
            if (_intersectionCache.TryGetValue(gridAddress, out Point3d cachedPoint))
            {
                return cachedPoint;
            }

            // Parse grid address: 'X1-Y2' → ['X1', 'Y2']
            var match = Regex.Match(
                gridAddress,
                @"^(X\d+)-(Y\d+)$",
                RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new FormatException($"Invalid grid address format: {gridAddress}. Expected format: 'X1-Y2'");

            string xLabel = match.Groups[1].Value;  // e.g., "X1"
            string yLabel = match.Groups[2].Value;  // e.g., "Y2"

            // Get 2D positions
            Point3d xPos = GetPoint(xLabel);  // X grid position
            Point3d yPos = GetPoint(yLabel);  // Y grid position

            // Compute 2D intersection: (X_position, Y_position, 0)
            Point3d intersection = new Point3d(xPos.X, yPos.Y, 0);

            // Grid Node: per-node composite position (offsets in metres)
            if (_nodeOffsets.Count > 0 && _nodeOffsets.TryGetValue(
                    MB_GridGeometry.ComposeNodeKey(xLabel, yLabel), out var ofs))
                intersection = new Point3d(intersection.X + ofs.offsetX, intersection.Y + ofs.offsetY, 0);

            // Cache result (on-demand cache)
            _intersectionCache[gridAddress] = intersection;

            return intersection;
        }

        /// <summary>
        /// Parse area code to rectangle
        /// Format: 'X1Y1-X2Y2' → Rectangle3d
        /// </summary>
        /// <param name="areaCode">Area code (e.g., "X1Y1-X2Y3")</param>
        /// <returns>Rectangle3d</returns>
        public Rectangle3d ParseAreaCode(string areaCode)
        {
            if (string.IsNullOrWhiteSpace(areaCode))
                throw new ArgumentException("Area code is empty");

            areaCode = areaCode.Trim();

            // Check cache
            if (_areaCodeCache.TryGetValue(areaCode, out Rectangle3d cachedRect))
            {
                return cachedRect;
            }

            // Parse area code: 'X1Y1-X2Y2' → ['X1Y1', 'X2Y2'] (case-insensitive)
            var match = Regex.Match(areaCode, @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new FormatException($"Invalid area code format: {areaCode}. Expected format: 'X1Y1-X2Y2'");

            string x1 = match.Groups[1].Value;  // e.g., "X1"
            string y1 = match.Groups[2].Value;  // e.g., "Y1"
            string x2 = match.Groups[3].Value;  // e.g., "X2"
            string y2 = match.Groups[4].Value;  // e.g., "Y2"

            // Get intersection points
            Point3d p1 = GetIntersection($"{x1}-{y1}");
            Point3d p2 = GetIntersection($"{x2}-{y2}");

            // Create Rectangle3d
            Plane plane = Plane.WorldXY;
            // Min and Max make the rectangle independent of corner order, so "X2Y2-X1Y1" equals
            // "X1Y1-X2Y2". Node offsets move the corners, but the result stays axis-aligned;
            // TryGetAreaQuad gives the slanted shape.
            Interval xInterval = new Interval(Math.Min(p1.X, p2.X), Math.Max(p1.X, p2.X));
            Interval yInterval = new Interval(Math.Min(p1.Y, p2.Y), Math.Max(p1.Y, p2.Y));

            Rectangle3d rect = new Rectangle3d(plane, xInterval, yInterval);

            // Cache result
            _areaCodeCache[areaCode] = rect;

            return rect;
        }

        /// <summary>
        /// Generate 3D grid lines for visualization
        /// Returns List&lt;LineCurve&gt; that can be converted to Rhino.Geometry for preview
        /// </summary>
        /// <returns>List of LineCurve representing grid lines</returns>
        public List<LineCurve> Generate3DGridLines(UnitSystem? rhinoUnitSystem = null)
        {
            var gridLines = new List<LineCurve>();

            if (_data.Grids == null || _data.Grids.Count == 0)
                return gridLines;

            // Default to Millimeters when Rhino unit is not provided.
            UnitSystem unitSystem = rhinoUnitSystem ?? UnitSystem.Millimeters;

            // Convert meters → user unit via the owning Building's UnitConvert.
            double conversionFactor = _data.GetConversionFactor(unitSystem);

            // Extension length for grid line visualization (converted to user units)
            double extension = 10000.0 * conversionFactor;

            // Origin offset
            double originX = (_data.Global?.Origin_X ?? 0.0) * conversionFactor;
            double originY = (_data.Global?.Origin_Y ?? 0.0) * conversionFactor;

            // Get X and Y grids
            var xGrids = _data.Grids.Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase)).ToList();
            var yGrids = _data.Grids.Where(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase)).ToList();

            // Lines are sized by the extent of the other axis, so a grid with only one axis
            // produces no lines at all.
            if (xGrids.Count == 0 || yGrids.Count == 0)
                return gridLines;

            // Calculate bounds for grid lines (converted to user units + origin offset)
            double minYPos = yGrids.Min(g => g.Distance * conversionFactor) + originY;
            double maxYPos = yGrids.Max(g => g.Distance * conversionFactor) + originY;
            double minXPos = xGrids.Min(g => g.Distance * conversionFactor) + originX;
            double maxXPos = xGrids.Max(g => g.Distance * conversionFactor) + originX;

            // Generate vertical lines (X grids) with horizontal extension
            foreach (var xGrid in xGrids)
            {
                double xPos = xGrid.Distance * conversionFactor + originX;

                // Grid Nodes: polyline; "fat tail" only if this X grid touches an offset node (else rectangle = original)
                bool touchesOffset = LineTouchesNodeOffset(xGrid.Label, yGrids, lineIsX: true);
                if (touchesOffset)
                {
                    var pts = new List<Point3d>();
                    // Points are ordered by crossing-grid Distance, so the polyline runs bottom to
                    // top (and left to right in the Y loop below) whatever order the list is in.
                    foreach (var yg in yGrids.OrderBy(g => g.Distance))
                    {
                        double x = xPos;
                        double y = yg.Distance * conversionFactor + originY;
                        if (_nodeOffsets.TryGetValue(MB_GridGeometry.ComposeNodeKey(xGrid.Label, yg.Label), out var ofs))
                        {
                            x += ofs.offsetX * conversionFactor;
                            y += ofs.offsetY * conversionFactor;
                        }
                        pts.Add(new Point3d(x, y, 0));
                    }
                    // A bent line is emitted as several separate segments, one per span plus two
                    // tails, rather than one curve. Callers counting lines get more than one per
                    // grid.
                    AppendPolylineWithTails(gridLines, pts, new Vector3d(0, 1, 0), extension);   // tail axis = Y
                    continue;
                }

                // Create line from extended bottom to extended top (ORIGINAL)
                Point3d startPoint = new Point3d(xPos, minYPos - extension, 0);
                Point3d endPoint = new Point3d(xPos, maxYPos + extension, 0);

                var line = new LineCurve(startPoint, endPoint);
                gridLines.Add(line);
            }

            // Generate horizontal lines (Y grids) with vertical extension
            foreach (var yGrid in yGrids)
            {
                double yPos = yGrid.Distance * conversionFactor + originY;

                // Grid Nodes: polyline; "fat tail" only if this Y grid touches an offset node
                bool touchesOffset = LineTouchesNodeOffset(yGrid.Label, xGrids, lineIsX: false);
                if (touchesOffset)
                {
                    var pts = new List<Point3d>();
                    foreach (var xg in xGrids.OrderBy(g => g.Distance))
                    {
                        double x = xg.Distance * conversionFactor + originX;
                        double y = yPos;
                        if (_nodeOffsets.TryGetValue(MB_GridGeometry.ComposeNodeKey(xg.Label, yGrid.Label), out var ofs))
                        {
                            x += ofs.offsetX * conversionFactor;
                            y += ofs.offsetY * conversionFactor;
                        }
                        pts.Add(new Point3d(x, y, 0));
                    }
                    AppendPolylineWithTails(gridLines, pts, new Vector3d(1, 0, 0), extension);   // tail axis = X
                    continue;
                }

                // Create line from extended left to extended right (ORIGINAL)
                Point3d startPoint = new Point3d(minXPos - extension, yPos, 0);
                Point3d endPoint = new Point3d(maxXPos + extension, yPos, 0);

                var line = new LineCurve(startPoint, endPoint);
                gridLines.Add(line);
            }

            return gridLines;
        }

        /// <summary>True if this line (X grid label or Y grid label) touches an offset Grid Node</summary>
        private bool LineTouchesNodeOffset(string lineLabel, List<GridLine> crossGrids, bool lineIsX = true)
        {
            if (_nodeOffsets.Count == 0) return false;
            foreach (var cg in crossGrids)
            {
                string key = lineIsX
                    ? MB_GridGeometry.ComposeNodeKey(lineLabel, cg.Label)
                    : MB_GridGeometry.ComposeNodeKey(cg.Label, lineLabel);
                if (_nodeOffsets.ContainsKey(key)) return true;
            }
            return false;
        }

        /// <summary>Add ±tail at the ends + split the points list into adjacent LineCurves</summary>
        private static void AppendPolylineWithTails(
            List<LineCurve> gridLines,
            List<Point3d> pts,
            Vector3d axisDir,
            double extension)
        {
            if (pts.Count == 0) return;
            var first = pts[0];
            var last  = pts[pts.Count - 1];
            // The tails extend straight along the axis from the first and last offset points, not
            // from the un-offset ends. The caller's pts list is changed in place.
            pts.Insert(0, first - axisDir * extension);
            pts.Add(last + axisDir * extension);
            // With n points plus 2 tails, this adds n+1 segments; a single point gives two tail
            // segments.
            for (int i = 0; i < pts.Count - 1; i++)
                gridLines.Add(new LineCurve(pts[i], pts[i + 1]));
        }

        /// <summary>
        /// Get all grid intersection points for visualization
        /// </summary>
        /// <returns>List of intersection points</returns>
        public List<Point3d> GetAllIntersections(UnitSystem? rhinoUnitSystem = null)
        {
            var points = new List<Point3d>();

            // Default to Millimeters when Rhino unit is not provided.
            UnitSystem unitSystem = rhinoUnitSystem ?? UnitSystem.Millimeters;

            // Get conversion factor and origin offset
            double conversionFactor = _data.GetConversionFactor(unitSystem);
            double originX = (_data.Global?.Origin_X ?? 0.0) * conversionFactor;
            double originY = (_data.Global?.Origin_Y ?? 0.0) * conversionFactor;

            // Get X and Y grids
            var xGrids = _data.Grids.Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase)).ToList();
            var yGrids = _data.Grids.Where(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase)).ToList();

            // Generate all intersection points
            foreach (var xGrid in xGrids)
            {
                foreach (var yGrid in yGrids)
                {
                    Point3d point = new Point3d(
                        xGrid.Distance * conversionFactor + originX,
                        yGrid.Distance * conversionFactor + originY,
                        0);
                    // This repeats GetIntersection's offset rule, but in user units and without
                    // the intersection cache.
                    if (_nodeOffsets.Count > 0 && _nodeOffsets.TryGetValue(
                            MB_GridGeometry.ComposeNodeKey(xGrid.Label, yGrid.Label), out var ofs))
                        point = new Point3d(point.X + ofs.offsetX * conversionFactor, point.Y + ofs.offsetY * conversionFactor, 0);
                    points.Add(point);
                }
            }

            return points;
        }

        /// <summary>
        /// Get area boundary grid lines (4 edges) only
        /// Returns 4 lines forming the boundary of the specified area code
        /// </summary>
        /// <param name="areaCode">Area code (e.g., "X1Y1-X2Y2")</param>
        /// <param name="conversionFactor">Conversion factor from meters to user units</param>
        /// <returns>List of 4 LineCurve objects forming the area boundary</returns>
        public List<LineCurve> GetAreaBoundaryGridLines(string areaCode, double conversionFactor = 1.0)
        {
            var boundaryLines = new List<LineCurve>();

            if (string.IsNullOrWhiteSpace(areaCode))
                throw new ArgumentException("Area code is empty");

            areaCode = areaCode.Trim();

            // Parse area code: 'X1Y1-X2Y2' → two grid addresses
            var match = Regex.Match(areaCode, @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new FormatException($"Invalid area code format: {areaCode}. Expected format: 'X1Y1-X2Y2'");

            string x1Group = match.Groups[1].Value;
            string y1Group = match.Groups[2].Value;
            string x2Group = match.Groups[3].Value;
            string y2Group = match.Groups[4].Value;

            double originX = (_data.Global?.Origin_X ?? 0.0) * conversionFactor;
            double originY = (_data.Global?.Origin_Y ?? 0.0) * conversionFactor;

            // Grid Node corner: base position + corner node offset, in user units
            Point3d Corner(string xl, string yl)
            {
                // Corner indexes _gridPositions directly, so it must only be called after the
                // label check below has passed.
                double x = _gridPositions[xl] * conversionFactor + originX;
                double y = _gridPositions[yl] * conversionFactor + originY;
                if (_nodeOffsets.TryGetValue(MB_GridGeometry.ComposeNodeKey(xl, yl), out var ofs))
                {
                    x += ofs.offsetX * conversionFactor;
                    y += ofs.offsetY * conversionFactor;
                }
                return new Point3d(x, y, 0);
            }

            // Validate grid labels exist
            if (!_gridPositions.ContainsKey(x1Group) ||
                !_gridPositions.ContainsKey(x2Group) ||
                !_gridPositions.ContainsKey(y1Group) ||
                !_gridPositions.ContainsKey(y2Group))
            {
                throw new ArgumentException($"Grid label not found in area code: {areaCode}");
            }

            // COMPATIBILITY path: xMin/xMax/yMin/yMax + 4 boundary edge path.
            // Grid Node path: if any of the 4 cell corners have an offset,
            // emit DIRECT corner-to-corner lines using Corner() (no split)
            if (_nodeOffsets.Count > 0)
            {
                // Order corners by ORIGINAL grid index (cell corners)
                string L = _gridPositions[x1Group] <= _gridPositions[x2Group] ? x1Group : x2Group;
                // ReferenceEquals works here only because L was assigned from one of these two
                // variables. If both labels are the same string, R becomes x1Group as well.
                string R = ReferenceEquals(L, x1Group) ? x2Group : x1Group;
                string B = _gridPositions[y1Group] <= _gridPositions[y2Group] ? y1Group : y2Group;
                string T = ReferenceEquals(B, y1Group) ? y2Group : y1Group;

                bool anyOffset =
                    _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(L, B)) ||
                    _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(R, B)) ||
                    _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(R, T)) ||
                    _nodeOffsets.ContainsKey(MB_GridGeometry.ComposeNodeKey(L, T));

                // If no corner of this cell has an offset, control falls through to the
                // axis-aligned path, even when other cells do have offsets.
                if (anyOffset)
                {
                    Point3d LB = Corner(L, B);
                    Point3d RB = Corner(R, B);
                    Point3d RT = Corner(R, T);
                    Point3d LT = Corner(L, T);

                    boundaryLines.Add(new LineCurve(LB, RB));  // bottom: X LEFT → RIGHT, Y BOTTOM
                    boundaryLines.Add(new LineCurve(RB, RT));  // right:  X RIGHT,         Y BOTTOM → TOP
                    boundaryLines.Add(new LineCurve(RT, LT));  // top:    X RIGHT → LEFT, Y TOP
                    boundaryLines.Add(new LineCurve(LT, LB));  // left:   X LEFT,         Y TOP → BOTTOM
                    return boundaryLines;
                }
            }

            // Calculate bounds (COMPATIBILITY)
            double xPos1 = _gridPositions[x1Group] * conversionFactor + originX;
            double xPos2 = _gridPositions[x2Group] * conversionFactor + originX;
            double yPos1 = _gridPositions[y1Group] * conversionFactor + originY;
            double yPos2 = _gridPositions[y2Group] * conversionFactor + originY;

            double xMin = Math.Min(xPos1, xPos2);
            double xMax = Math.Max(xPos1, xPos2);
            double yMin = Math.Min(yPos1, yPos2);
            double yMax = Math.Max(yPos1, yPos2);

            // Generate 4 boundary lines (COMPATIBILITY)
            // Bottom edge
            boundaryLines.Add(new LineCurve(
                new Point3d(xMin, yMin, 0),
                new Point3d(xMax, yMin, 0)
            ));

            // Right edge
            boundaryLines.Add(new LineCurve(
                new Point3d(xMax, yMin, 0),
                new Point3d(xMax, yMax, 0)
            ));

            // Top edge
            boundaryLines.Add(new LineCurve(
                new Point3d(xMax, yMax, 0),
                new Point3d(xMin, yMax, 0)
            ));

            // Left edge
            boundaryLines.Add(new LineCurve(
                new Point3d(xMin, yMax, 0),
                new Point3d(xMin, yMin, 0)
            ));

            return boundaryLines;
        }

        /// <summary>
        /// Get grid lines within area code bounds only (filtered by area code range)
        /// Only returns grid lines that are within the area code range
        /// </summary>
        /// <param name="areaCode">Area code (e.g., "X1Y1-X2Y2")</param>
        /// <param name="conversionFactor">Conversion factor from meters to user units</param>
        /// <returns>List of LineCurve objects representing grid lines within area code</returns>
        public List<LineCurve> GetGridLinesInArea(string areaCode, double conversionFactor = 1.0)
        {
            var gridLines = new List<LineCurve>();

            if (string.IsNullOrWhiteSpace(areaCode))
                throw new ArgumentException("Area code is empty");

            areaCode = areaCode.Trim();

            // Parse area code: 'X1Y1-X2Y2' → two grid addresses
            var match = Regex.Match(areaCode, @"^(X\d+)(Y\d+)-(X\d+)(Y\d+)$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new FormatException($"Invalid area code format: {areaCode}. Expected format: 'X1Y1-X2Y2'");

            string x1Group = match.Groups[1].Value;
            string y1Group = match.Groups[2].Value;
            string x2Group = match.Groups[3].Value;
            string y2Group = match.Groups[4].Value;

            double originX = (_data.Global?.Origin_X ?? 0.0) * conversionFactor;
            double originY = (_data.Global?.Origin_Y ?? 0.0) * conversionFactor;

            // Validate grid labels exist
            if (!_gridPositions.ContainsKey(x1Group) ||
                !_gridPositions.ContainsKey(x2Group) ||
                !_gridPositions.ContainsKey(y1Group) ||
                !_gridPositions.ContainsKey(y2Group))
            {
                throw new ArgumentException($"Grid label not found in area code: {areaCode}");
            }

            // Calculate bounds
            double xPos1 = _gridPositions[x1Group];
            double xPos2 = _gridPositions[x2Group];
            double yPos1 = _gridPositions[y1Group];
            double yPos2 = _gridPositions[y2Group];

            double xMin = Math.Min(xPos1, xPos2);
            double xMax = Math.Max(xPos1, xPos2);
            double yMin = Math.Min(yPos1, yPos2);
            double yMax = Math.Max(yPos1, yPos2);

            // Get X and Y grids that are within the area code range
            var xGridsInRange = _data.Grids
                .Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase) &&
                           g.Distance >= xMin && g.Distance <= xMax)
                .ToList();

            var yGridsInRange = _data.Grids
                .Where(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase) &&
                           g.Distance >= yMin && g.Distance <= yMax)
                .ToList();

            // Grid Node path: when this AreaCode cell has offset corners,
            // interpolate per-grid-line position along the cell's slanted quad
            // instead of applying a single global X/Y centre offset.
            if (AreaTouchesNodeOffset(areaCode) && TryGetAreaQuad(areaCode, out var quadOrig))
            {
                // The quad is built in metres without the origin and is only scaled here, so lines
                // on this path do not include Origin_X/Origin_Y. The plain path below does include
                // them.
                var quad = quadOrig.Scaled(conversionFactor);

                foreach (var xGrid in xGridsInRange)
                {
                    // u is the fraction across the cell. With xMin 6, xMax 10 and a grid at 7, u =
                    // 0.25. A zero-width cell maps every line to u = 0.
                    double u = (xMax > xMin) ? (xGrid.Distance - xMin) / (xMax - xMin) : 0.0;
                    var (span_start, span_end) = quad.SpanLineAtU(u);
                    gridLines.Add(new LineCurve(
                        new Point3d(span_start.Item1, span_start.Item2, 0),
                        new Point3d(span_end.Item1, span_end.Item2, 0)));
                }
                foreach (var yGrid in yGridsInRange)
                {
                    double v = (yMax > yMin) ? (yGrid.Distance - yMin) / (yMax - yMin) : 0.0;
                    var (span_left, span_right) = quad.SpanLineAtV(v);
                    gridLines.Add(new LineCurve(
                        new Point3d(span_left.Item1, span_left.Item2, 0),
                        new Point3d(span_right.Item1, span_right.Item2, 0)));
                }
                return gridLines;
            }

            // COMPATIBILITY path: no Grid Node offset in this cell.
            // Generate vertical lines (X grids) only for those within range
            foreach (var xGrid in xGridsInRange)
            {
                double xPos = xGrid.Distance * conversionFactor + originX;

                // Create line covering only y-range of area code
                Point3d startPoint = new Point3d(xPos, yMin * conversionFactor + originY, 0);
                Point3d endPoint = new Point3d(xPos, yMax * conversionFactor + originY, 0);

                var line = new LineCurve(startPoint, endPoint);
                gridLines.Add(line);
            }

            // Generate horizontal lines (Y grids) only for those within range
            foreach (var yGrid in yGridsInRange)
            {
                double yPos = yGrid.Distance * conversionFactor + originY;

                // Create line covering only x-range of area code
                Point3d startPoint = new Point3d(xMin * conversionFactor + originX, yPos, 0);
                Point3d endPoint = new Point3d(xMax * conversionFactor + originX, yPos, 0);

                var line = new LineCurve(startPoint, endPoint);
                gridLines.Add(line);
            }

            return gridLines;
        }

        /// <summary>
        /// Grid Nodes COMPOSITE hash signature: ONLY nodes touching the given grid refs (node keys "XL-YL")
        ///
        /// The returned string does not depend on unrelated refs nor on nodes without an offset,
        /// so a node change only affects the signatures that reference it.
        ///
        /// Format per matching node: "_N[XL-YL:offsetX,offsetY]".
        /// No matching node → empty string.
        /// </summary>
        public static string NodeOffsetHashSig(BuildingData data, params string[] gridRefs)
        {
            var nodes = data?.Grid_Nodes;
            // An empty string means no offset node touches any of the refs, so a cache keyed on
            // this signature is left unchanged.
            if (nodes == null || nodes.Count == 0 || gridRefs == null) return "";
            StringBuilder sb = null;
            foreach (var gr in gridRefs)
            {
                if (string.IsNullOrWhiteSpace(gr)) continue;
                string t = gr.Trim();
                foreach (var nd in nodes)
                {
                    if (nd == null) continue;
                    // Nodes whose offsets are zero are skipped, so adding or removing a zero node
                    // never changes the signature.
                    if (nd.Offset_X == 0.0 && nd.Offset_Y == 0.0) continue;
                    if (string.Equals(MB_GridGeometry.ComposeNodeKey(nd.X_Label, nd.Y_Label), t,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        (sb ??= new StringBuilder())
                            .Append("_N[").Append(t).Append(':').Append(nd.Offset_X).Append(',').Append(nd.Offset_Y).Append(']');
                        // Only the first matching node counts for each ref. Repeated refs append
                        // the same node again, once per occurrence.
                        break; // a single node per ref, if any
                    }
                }
            }
            return sb?.ToString() ?? "";
        }

        /// <summary>
        /// Clear the intersection cache (call when grids change)
        /// </summary>
        public void ClearIntersectionCache()
        {
            // Only intersections are cleared. _areaCodeCache and _gridPositions keep their old
            // values.
            _intersectionCache?.Clear();
        }

        /// <summary>
        /// Get cache statistics (for debugging/performance monitoring)
        /// </summary>
        /// <returns>Tuple of (Grid label positions count, Cached intersections count)</returns>
        public (int gridNodes, int cachedIntersections) GetCacheStats()
        {
            return (
                gridNodes: _gridPositions?.Count ?? 0,
                cachedIntersections: _intersectionCache?.Count ?? 0
            );
        }

        /// <summary>
        /// Custom string comparer for natural sorting (e.g., X1, X2, X10 instead of X1, X10, X2)
        /// </summary>
        private class NaturalStringComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                // Two nulls compare as equal.
                if (x == null && y == null) return 0;
                // Null sorts before any string.
                if (x == null) return -1;
                if (y == null) return 1;

                // Extract numbers from strings for natural sorting
                var xMatch = Regex.Match(x, @"(\d+)");
                var yMatch = Regex.Match(y, @"(\d+)");

                if (xMatch.Success && yMatch.Success)
                {
                    // A digit run too long to fit in an int makes int.Parse throw an
                    // OverflowException, so the sort stops.
                    int xNum = int.Parse(xMatch.Value);
                    int yNum = int.Parse(yMatch.Value);
                    return xNum.CompareTo(yNum);
                }

                // Fallback to string comparison
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
