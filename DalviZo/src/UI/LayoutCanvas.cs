/*
 * Draws a building's grid layout in an Eto drawable, in plan or elevation, and turns mouse input
 * into panning, zooming, snap previews and selection. SetData stores the model and rebuilds the
 * grid caches: axis positions, label lookups, node offsets and floor elevations. It then fits the
 * view, and the transforms, snapping and hit tests all read those caches. Mouse down records press
 * state, and mouse move and mouse up consume it. On release the canvas chooses among ending a pan,
 * a rectangle selection, a click and a context-menu request. Hit tests dispatch on the selected
 * category string, and setters of view state call Invalidate to repaint.
 */
using Eto.Drawing;
using Eto.Forms;
using DalviZo.Core;
using DalviZo.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalviZo.UI
{
    public partial class LayoutCanvas : Drawable
    {
        const float BALLOON_RADIUS = 14;
        const float GRID_LABEL_FONT_SIZE = 10;
        const float MEMBER_LABEL_FONT_SIZE = 12;
        private const float POINT_LOAD_ARROW_H = 18f;
        private const float POINT_LOAD_HEAD = 5f;
        private const float LINE_LOAD_BAND_H = 14f;
        private const float LINE_LOAD_HEAD = 3f;
        private const float LINE_LOAD_SPACING = 14f;

        const float COLUMN_RADIUS_WORLD = 150f;

        /// <summary>
        /// Screen-pixel distance within which a strip foundation's segment counts as hit in plan
        /// view.
        /// </summary>
        const float HIT_THRESHOLD_PX = 10;
        /// <summary>
        /// The zoom range is applied only to wheel zooming; FitToContent sets _zoom directly
        /// without this clamp.
        /// </summary>
        const double ZOOM_MIN = 0.0001;
        const double ZOOM_MAX = 10.0;
        /// <summary>
        /// Pixels left free on each side by FitToContent, so the fitted area is the control size
        /// minus twice this value; a control 240 px or less in either direction skips fitting.
        /// </summary>
        const float MARGIN = 120f;

        // ─── 상태 ───────────────────────────────────────────────────────────
        BuildingData _data;
        /// <summary>
        /// Chooses which extent FitToContent measures and which branch the snap and hit-test code
        /// takes.
        /// </summary>
        ViewMode _viewMode = ViewMode.Plan;
        string _selectedFloor;
        string _selectedGrid;
        string _selectedCategory;

        // 표고 허용범위 (bottomZ ≈ viewZ 조건 완화, 단위 m)
        double _elevationTolerance = 1.0;

        // 팬(패닝) 상태
        bool _isPanning = false;
        /// <summary>
        /// Mouse position where the pan started; each move adds the total offset from here to
        /// _panOrigin, so rounding does not pile up across moves.
        /// </summary>
        PointF _panStart;
        PointF _panOrigin;

        // 줌: 1 world unit = _zoom pixels
        double _zoom = 1.0;             // px per mm  (클수록 확대)
        /// <summary>
        /// Screen position of world origin; WorldToScreen adds it after scaling and negating Y.
        /// </summary>
        PointF _pan = PointF.Empty;     // screen offset (origin in world)

        // 그리드 캐시
        List<(string Label, double Pos)> _xGrids = new List<(string, double)>();
        List<(string Label, double Pos)> _yGrids = new List<(string, double)>();
        List<(string Label, double Pos)> _levels = new List<(string, double)>();
        /// <summary>
        /// Lookups ignore case, so labels differing only in case share one entry and the later grid
        /// overwrites the earlier one.
        /// </summary>
        Dictionary<string, double> _xGridDict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, double> _yGridDict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // 그리드 레이블→인덱스 (자연순 정렬 기준)
        Dictionary<string, int> _xGridIndexDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Values are indexes into _xGrids/_yGrids; the lists are cleared first, so each index
        /// equals the loop counter i in RebuildGridCache.
        /// </summary>
        Dictionary<string, int> _yGridIndexDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // 층 표고 캐시 — Name(E3/G3/RS1)과 Label(FL+3.45)을 모두 키로 둬 어느 쪽으로 참조해도 즉시 조회
        Dictionary<string, double> _floorZDict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // 층 바로 위 층(정렬된 레벨 기준)
        Dictionary<string, string> _upperFloorDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Grid_Nodes 오프셋 — 키 "xLabel-yLabel", 값 (Offset_X, Offset_Y). 없는 격자는 기본 간격 사용
        Dictionary<string, (double Ox, double Oy)> _nodeOffsets
            = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);
        // 축별 좌표 — Rebuild에서 계산
        DalviZo.Core.MB_GridGeometry.AxisPositions _axisX = new DalviZo.Core.MB_GridGeometry.AxisPositions();
        DalviZo.Core.MB_GridGeometry.AxisPositions _axisY = new DalviZo.Core.MB_GridGeometry.AxisPositions();
        // 오프셋이 걸린 격자선 레이블
        readonly HashSet<string> _movedXLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Labels of grid lines that have at least one offset intersection, split out of the
        /// _nodeOffsets keys.
        /// </summary>
        readonly HashSet<string> _movedYLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 선택
        object _selectedItem;

        // 다중 선택
        private readonly HashSet<object> _selectedItems = new HashSet<object>();

        string _firstClickAddress;

        // 데이터시트 필터 (류/층)
        string _filterTypeId;
        string _filterFloor;

        // ─── 사각 선택 / Ctrl 클릭 상태 ────────────────────────────────────
        bool _primaryDown = false;
        /// <summary>
        /// Press location: it is the fixed corner of a rectangle selection and the point
        /// HandleClick tests, so a click is judged where the button went down, not where it was
        /// released.
        /// </summary>
        PointF _mouseDownPt;
        /// <summary>
        /// Ctrl state is sampled at press time; a Ctrl press never turns into a rectangle selection
        /// and becomes a toggle click on release.
        /// </summary>
        bool _isCtrlDown = false;
        bool _isRectSelecting = false;
        PointF _rectCurrent;

        // ─── 스냅 프리뷰 ────────────────────────────────────────────────────
        SnapInfo _hoverSnap = default;
        /// <summary>
        /// Label of the last snap shown; a default SnapInfo has a null label, so leaving every snap
        /// target repaints once and then stops.
        /// </summary>
        string _lastSnapLabel;

        // 3차 보 배치 대상 (부모 작은보 / 스팬)
        LayoutSecondaryBeam _tbTargetParent = null;
        int _tbTargetSpan = 0;

        // ─── Events ──────────────────────────────────────────────────────────
        public event EventHandler<LayoutHitEventArgs> ItemClicked;
        /// <summary>
        /// Raised with the raw screen location on each move that is neither a pan nor a rectangle
        /// drag.
        /// </summary>
        public event EventHandler<PointF> CanvasHovered;
        // 다중 선택 변경 알림 (Property 패널 → 그룹 편집 진입용)
        public event EventHandler MultiSelectionChanged;

        // ─── Public API ───────────────────────────────────────────────────────
        public event EventHandler<LayoutContextMenuEventArgs> RightClicked;

        /// <summary>
        /// Changing the mode refits, because plan fits the grid extents while elevation fits the
        /// selected grid's axis and the level range.
        /// </summary>
        public ViewMode CurrentViewMode
        {
            get => _viewMode;
            set { _viewMode = value; FitToContent(); Invalidate(); }
        }

        /// <summary>
        /// The floor, grid and category setters only repaint; none of them refits the view.
        /// </summary>
        public string SelectedFloor
        {
            get => _selectedFloor;
            set { _selectedFloor = value; Invalidate(); }
        }
        public string SelectedGrid
        {
            get => _selectedGrid;
            set { _selectedGrid = value; Invalidate(); }
        }
        public string SelectedCategory
        {
            get => _selectedCategory;
            set { _selectedCategory = value; Invalidate(); }
        }
        /// <summary>
        /// Negative tolerances are stored as 0.
        /// </summary>
        public double ElevationTolerance
        {
            get => _elevationTolerance;
            set { _elevationTolerance = Math.Max(0, value); Invalidate(); }
        }
        public object SelectedItem => _selectedItem;

        /// <summary>현재 다중 선택 항목들 (읽기 전용)</summary>
        public IReadOnlyCollection<object> SelectedItems => _selectedItems;

        public string FilterTypeId { get => _filterTypeId; set { _filterTypeId = value; Invalidate(); } }
        public string FilterFloor { get => _filterFloor; set { _filterFloor = value; Invalidate(); } }

        public LayoutCanvas()
        {
            BackgroundColor = Colors.White;
        }

        /// <summary>
        /// The cache must be rebuilt before FitToContent, which reads _xGrids, _yGrids and _levels;
        /// null data leaves every cache empty and the fit returns early.
        /// </summary>
        public void SetData(BuildingData data)
        {
            _data = data;
            RebuildGridCache();
            FitToContent();
            Invalidate();
        }

        void RebuildGridCache()
        {
            // Every cache is reset before the null check, so a model without grids cannot keep the
            // previous model's grids, offsets or floors.
            _xGrids.Clear(); _yGrids.Clear(); _levels.Clear();
            _xGridDict.Clear(); _yGridDict.Clear();
            _xGridIndexDict.Clear(); _yGridIndexDict.Clear();
            _floorZDict.Clear(); _upperFloorDict.Clear();
            _nodeOffsets.Clear();
            _movedXLines.Clear(); _movedYLines.Clear();
            _axisX = new DalviZo.Core.MB_GridGeometry.AxisPositions();
            _axisY = new DalviZo.Core.MB_GridGeometry.AxisPositions();
            // With no grid list the method returns here, so levels are not mapped either and floor
            // lookups stay empty.
            if (_data?.Grids == null) return;

            // 축별 기본 간격 누적 → 자연순 레이블 정렬
            var spanLabelsX = new List<(string Label, double Span)>();
            var spanLabelsY = new List<(string Label, double Span)>();
            // Grid entries whose axis is neither X nor Y, in any case, are skipped.
            foreach (var g in _data.Grids)
            {
                if (g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase))
                    spanLabelsX.Add((g.Label, g.Span));
                else if (g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase))
                    spanLabelsY.Add((g.Label, g.Span));
            }

            // X grids (left to right)
            var axisX = MB_GridGeometry.BuildAxisNaturalOrder(spanLabelsX.Select(t => new KeyValuePair<string, double>(t.Label, t.Span)));
            // Labels and Positions are parallel lists of the same length, Count, so entry i of
            // each describes one grid line.
            for (int i = 0; i < axisX.Count; i++)
            {
                _xGrids.Add((axisX.Labels[i], axisX.Positions[i]));
                _xGridDict[axisX.Labels[i]] = axisX.Positions[i];
                _xGridIndexDict[axisX.Labels[i]] = _xGrids.Count - 1;
            }

            // Y grids (bottom to top)
            var axisY = MB_GridGeometry.BuildAxisNaturalOrder(spanLabelsY.Select(t => new KeyValuePair<string, double>(t.Label, t.Span)));
            for (int i = 0; i < axisY.Count; i++)
            {
                _yGrids.Add((axisY.Labels[i], axisY.Positions[i]));
                _yGridDict[axisY.Labels[i]] = axisY.Positions[i];
                _yGridIndexDict[axisY.Labels[i]] = _yGrids.Count - 1;
            }
            // The full axis objects are kept because BuildAreaQuad needs them to compute offset
            // cell corners.
            _axisX = axisX;
            _axisY = axisY;

            // Grid_Nodes 오프셋 (격자선 교차점이 기본 간격 대비 밀리는 값)
            _nodeOffsets = MB_GridGeometry.BuildNodeOffsetMap(
                (_data.Grid_Nodes ?? new List<GridNode>())
                    .Where(n => n != null && (n.Offset_X != 0 || n.Offset_Y != 0))
                    .Select(n => (n.X_Label, n.Y_Label, n.Offset_X, n.Offset_Y)));

            // 오프셋이 걸린 격자선 기록
            foreach (string key in _nodeOffsets.Keys)
            {
                // Keys are split at the first dash into the X and Y labels; a key with no dash or
                // a leading dash is skipped. Example: "X3-Y2" marks line X3 and line Y2 as moved.
                int dash = key.IndexOf('-');
                if (dash <= 0) continue;
                _movedXLines.Add(key.Substring(0, dash));
                _movedYLines.Add(key.Substring(dash + 1));
            }

            // 층·층고 매핑 (Name="E3/G3/RS1", Label="FL+3.45", Distance 필수)
            if (_data.Levels != null)
            {
                // Levels are sorted by ascending Distance, so entry i+1 is always the next higher
                // level.
                var sorted = _data.Levels.OrderBy(l => l.Distance).ToList();
                for (int i = 0; i < sorted.Count; i++)
                {
                    var lvl = sorted[i];
                    string floorKey = lvl.Name ?? lvl.Label;
                    _levels.Add((floorKey, lvl.Distance));
                    _floorZDict[floorKey] = lvl.Distance;
                    if (!string.IsNullOrEmpty(lvl.Label) &&
                        !string.Equals(lvl.Label, floorKey, StringComparison.OrdinalIgnoreCase))
                        _floorZDict[lvl.Label] = lvl.Distance;

                    // 다음 레벨(더 높은 표고) = 이 층 바로 위 층
                    if (i + 1 < sorted.Count)
                    {
                        // The upper floor is stored by its Name (or Label) key, so the value can
                        // be looked up again in _floorZDict; the highest level gets no entry.
                        string upperFloorKey = sorted[i + 1].Name ?? sorted[i + 1].Label;
                        _upperFloorDict[floorKey] = upperFloorKey;
                        if (!string.IsNullOrEmpty(lvl.Label) && !string.Equals(lvl.Label, floorKey, StringComparison.OrdinalIgnoreCase))
                            _upperFloorDict[lvl.Label] = upperFloorKey;
                    }
                }
            }
        }

        public void FitToContent()
        {
            // With no size yet the method returns and keeps the previous zoom and pan.
            if (Width <= 0 || Height <= 0) return;

            double contentW, contentH;

            if (_viewMode == ViewMode.Plan)
            {
                // Grids are in ascending position order, so the first and last entries give the
                // full plan extent; a single line or zero extent on either axis skips fitting.
                if (_xGrids.Count == 0 || _yGrids.Count == 0) return;
                contentW = _xGrids.Last().Pos - _xGrids.First().Pos;
                contentH = _yGrids.Last().Pos - _yGrids.First().Pos;
                if (contentW <= 0 || contentH <= 0) return;
            }
            else // Elevation
            {
                // Target the grid selected by the user
                double horizRange = GetElevationHorizontalRange();
                // With fewer than two levels the vertical range defaults to 1 world unit, so a
                // single level does not block fitting; without a selected grid, however,
                // horizRange is 0 and fitting stops.
                double vertRange = _levels.Count >= 2 ? _levels.Last().Pos - _levels.First().Pos : 1.0;
                if (horizRange <= 0 || vertRange <= 0) return;
                contentW = horizRange;
                contentH = vertRange;
            }

            // Example: a 1000x800 control gives viewW 760 and viewH 560; content 20000x10000 then
            // gives scaleX 0.038 and scaleY 0.056.
            float viewW = this.Width - MARGIN * 2;
            float viewH = this.Height - MARGIN * 2;
            if (viewW <= 0 || viewH <= 0)
            {
                return;
            }

            double scaleX = viewW / contentW;
            double scaleY = viewH / contentH;
            // The smaller scale is used so both directions fit; in the example above zoom becomes
            // 0.038.
            _zoom = Math.Min(scaleX, scaleY);

            double midU = _viewMode == ViewMode.Plan
                ? (_xGrids.First().Pos + _xGrids.Last().Pos) / 2
                : GetElevationHorizontalCenter();

            double midV = _viewMode == ViewMode.Plan
                ? (_yGrids.First().Pos + _yGrids.Last().Pos) / 2
                : (_levels.Count >= 2 ? (_levels.First().Pos + _levels.Last().Pos) / 2 : 0);

            // Pan is chosen so the content midpoint lands on the control centre; Y is added
            // because WorldToScreen negates world Y, so -midV*zoom + pan.Y equals Height/2.
            _pan = new PointF(
                (float)(this.Width / 2.0 - midU * _zoom),
                (float)(this.Height / 2.0 + midV * _zoom));
        }

        // 선택 축 가로폭 (selectedGrid로 X축/Y축 결정)
        double GetElevationHorizontalRange()
        {
            // Returning 0 when no grid is selected makes FitToContent skip the elevation fit.
            if (string.IsNullOrEmpty(_selectedGrid)) return 0;
            var grids = GetElevationGrids();
            if (grids.Count < 2) return 0;
            return grids.Last().Pos - grids.First().Pos;
        }

        // 선택 축 가로 중심 (selectedGrid로 X축/Y축 결정)
        double GetElevationHorizontalCenter()
        {
            // Unlike the range, the centre does not require a selected grid and falls back to
            // _yGrids through GetElevationGrids.
            var grids = GetElevationGrids();
            if (grids.Count == 0) return 0;
            return (grids.First().Pos + grids.Last().Pos) / 2;
        }

        // 선택 격자 이름이 X로 시작하면 _yGrids(Y축 정면/후면), 아니면 _xGrids(X축 좌/우측면)
        List<(string Label, double Pos)> GetElevationGrids()
        {
            // A selected grid whose name starts with X runs along the Y axis, so its horizontal
            // positions come from _yGrids; any other name uses _xGrids, and an empty selection
            // uses _yGrids.
            if (string.IsNullOrEmpty(_selectedGrid)) return _yGrids;
            return _selectedGrid.StartsWith("X", StringComparison.OrdinalIgnoreCase) ? _yGrids : _xGrids;
        }

        // ─── Transform ────────────────────────────────────────────────────────
        PointF WorldToScreen(double wx, double wy)
        {
            // Y is negated so world +Y points up on screen. Example: zoom 0.05, pan (100,700) and
            // world (2000,3000) give screen (200,550).
            return new PointF(
                (float)(wx * _zoom + _pan.X),
                (float)(-wy * _zoom + _pan.Y));
        }

        (double wx, double wy) ScreenToWorld(PointF sp)
        {
            // This is the exact inverse of WorldToScreen; (200,550) with the same zoom and pan
            // returns (2000,3000).
            double wx = (sp.X - _pan.X) / _zoom;
            double wy = -((sp.Y - _pan.Y) / _zoom);
            return (wx, wy);
        }

        // Elevation view: horizontal axis = grid direction, vertical axis = Z
        PointF ElevationToScreen(double horiz, double vertZ)
        {
            // Uses the same formula as WorldToScreen, with Z in place of world Y, so the shared
            // zoom and pan work in both modes.
            return new PointF(
                (float)(horiz * _zoom + _pan.X),
                (float)(-vertZ * _zoom + _pan.Y));
        }

        // ─── Paint ────────────────────────────────────────────────────────────
        PointF GridIntersectionToScreen(string xLabel, string yLabel)
        {
            // An unknown label leaves the position at 0, so the point lands on the world origin
            // line instead of failing.
            _xGridDict.TryGetValue(xLabel, out double xPos);
            _yGridDict.TryGetValue(yLabel, out double yPos);
            return WorldToScreen(xPos, yPos);
        }

        // ─── Mouse ────────────────────────────────────────────────────────────
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            // 중간 버튼 또는 Shift+왼쪽 클릭 → 팬 시작
            if (e.Buttons == MouseButtons.Middle ||
                (e.Buttons == MouseButtons.Primary && e.Modifiers == Keys.Shift))
            {
                // Panning needs the middle button, or the primary button with exactly Shift;
                // Shift+Ctrl is not a pan. The starting pan is saved so each move offsets from a
                // fixed origin.
                _isPanning = true;
                _panStart = e.Location;
                _panOrigin = _pan;
                e.Handled = true;
                return;
            }

            // Only the primary button starts click or rectangle tracking; the decision is deferred
            // to mouse move and mouse up.
            if (e.Buttons == MouseButtons.Primary)
            {
                _primaryDown = true;
                _mouseDownPt = e.Location;
                _isCtrlDown = e.Modifiers.HasFlag(Keys.Control);
                _isRectSelecting = false;
                e.Handled = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if (_isPanning)
            {
                // The new pan is the saved origin plus the total cursor offset since the press.
                _pan = new PointF(
                    _panOrigin.X + (e.Location.X - _panStart.X),
                    _panOrigin.Y + (e.Location.Y - _panStart.Y));
                Invalidate();
                return;
            }

            // 5px 이상 드래그 → 사각 선택 모드
            if (_primaryDown && !_isCtrlDown)
            {
                // Movement more than 5 px from the press point switches to rectangle selection,
                // and the switch holds until release even if the cursor returns.
                float dx = e.Location.X - _mouseDownPt.X;
                float dy = e.Location.Y - _mouseDownPt.Y;
                if ((float)Math.Sqrt(dx * dx + dy * dy) > 5f)
                    _isRectSelecting = true;
            }

            // While dragging a rectangle, hover events and snap previews are suppressed.
            if (_isRectSelecting)
            {
                _rectCurrent = e.Location;
                Invalidate();
                return;
            }

            CanvasHovered?.Invoke(this, e.Location);

            // 스냅 프리뷰
            var snap = ComputeHoverSnap(e.Location);
            // Repaint happens only when the snap label changes, so moving within one snap target
            // does not redraw.
            if (snap.Label != _lastSnapLabel)
            {
                _hoverSnap = snap;
                _lastSnapLabel = snap.Label;
                Invalidate();
            }
        }

        // ─── Snap Hover ────────────────────────────────────────────────────────
        SnapInfo ComputeHoverSnap(PointF screenPt)
        {
            // Without data or a category there is nothing to snap to, and the default has no
            // label.
            if (_data == null || string.IsNullOrEmpty(_selectedCategory)) return default;
            switch (_selectedCategory)
            {
                // Point-like members snap to a single grid intersection in plan, or to a
                // grid–level crossing in elevation.
                case "Column": case "Post": case "Wall": case "Pile":
                case "MainBeam": case "Brace":
                case "CantileverBeam":
                case "IsolatedFoundation":
                case "StripFoundation":
                    if (_viewMode == ViewMode.Plan)
                    {
                        // The nearest X and Y lines are moved by their node offset before the
                        // distance test, so the preview sits on the offset point; targets more
                        // than 50 screen px away are rejected.
                        if (_xGrids.Count == 0 || _yGrids.Count == 0) break;
                        var (wx, wy) = ScreenToWorld(screenPt);
                        var nx = FindNearest(_xGrids, wx);
                        var ny = FindNearest(_yGrids, wy);
                        double snapX = nx.Pos, snapY = ny.Pos;
                        ApplyNodeOffsetAt(nx.Label, ny.Label, ref snapX, ref snapY);
                        var pt = WorldToScreen(snapX, snapY);
                        if (Distance(screenPt, pt) > 50f) break;
                        return new SnapInfo { Kind = SnapKind.Intersection, Label = $"{nx.Label}-{ny.Label}", Pt1 = pt };
                    }
                    else
                    {
                        var elevGrids = GetElevationGrids();
                        if (elevGrids.Count == 0 || _levels.Count == 0) break;
                        // This inverts ElevationToScreen inline, giving the horizontal position
                        // and the Z value under the cursor.
                        double horiz = (screenPt.X - _pan.X) / _zoom;
                        double vertZ = (_pan.Y - screenPt.Y) / _zoom;
                        var nh = FindNearest(elevGrids, horiz);
                        var nv = FindNearest(_levels, vertZ);
                        var ept = ElevationToScreen(nh.Pos, nv.Pos);
                        if (Distance(screenPt, ept) > 50f) break;
                        return new SnapInfo { Kind = SnapKind.Intersection, Label = $"{nh.Label}-{nv.Label}", Pt1 = ept };
                    }

                // Area members snap to a whole grid cell and only in plan, which needs at least
                // two lines on each axis.
                case "Slab": case "CantileverSlab":
                case "SecondaryBeam": case "MatFoundation":
                    if (_viewMode != ViewMode.Plan || _xGrids.Count < 2 || _yGrids.Count < 2) break;
                    var (wxA, wyA) = ScreenToWorld(screenPt);
                    int colA = -1, rowA = -1;
                    // A cell is found by the first interval that contains the point; a point
                    // exactly on a shared line takes the lower index, and a point outside the grid
                    // leaves -1.
                    for (int xi = 0; xi < _xGrids.Count - 1; xi++)
                        if (_xGrids[xi].Pos <= wxA && wxA <= _xGrids[xi + 1].Pos) { colA = xi; break; }
                    for (int yi = 0; yi < _yGrids.Count - 1; yi++)
                        if (_yGrids[yi].Pos <= wyA && wyA <= _yGrids[yi + 1].Pos) { rowA = yi; break; }
                    // The indexes are passed by reference and checked afterwards, so a cell that
                    // is still unresolved gives no snap.
                    ResolveAreaCellQuadFinal(screenPt, ref colA, ref rowA);
                    if (colA < 0 || rowA < 0) break;
                    // The top-left corner uses row+1 because larger world Y appears higher on
                    // screen.
                    var topLeft = WorldToScreen(_xGrids[colA].Pos, _yGrids[rowA + 1].Pos);
                    var btmRight = WorldToScreen(_xGrids[colA + 1].Pos, _yGrids[rowA].Pos);
                    var snapInfo = new SnapInfo
                    {
                        Kind = SnapKind.Area,
                        Label = $"{_xGrids[colA].Label}{_yGrids[rowA].Label}-{_xGrids[colA + 1].Label}{_yGrids[rowA + 1].Label}",
                        Pt1 = topLeft, Pt2 = btmRight
                    };
                    // 오프셋이 걸린 셀만 실제 사변형 좌표 사용
                    if (_nodeOffsets.Count > 0 && CellTouchesNodeOffset(colA, rowA))
                    {
                        // The quad is built only for cells touching an offset node; other cells
                        // keep the plain rectangle from Pt1 and Pt2.
                        var q = MB_GridGeometry.BuildAreaQuad(
                            _axisX, _axisY, _nodeOffsets, colA, rowA, colA + 1, rowA + 1);
                        snapInfo.QuadPts = QuadToScreen(q);
                    }
                    return snapInfo;
            }
            return default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // Releasing after a pan only ends the pan, with no selection or click.
            if (_isPanning) { _isPanning = false; return; }

            if (_primaryDown)
            {
                _primaryDown = false;
                if (_isRectSelecting)
                {
                    // Rectangle hits are added to the existing multi-selection, never replacing
                    // it, and the change event fires only when something was hit.
                    _isRectSelecting = false;
                    var hits = GetItemsInScreenRect(_mouseDownPt, e.Location);
                    foreach (var h in hits)
                        _selectedItems.Add(h);
                    if (hits.Count > 0)
                        MultiSelectionChanged?.Invoke(this, EventArgs.Empty);
                    Invalidate();
                }
                else
                {
                    // A release without a drag is treated as a click at the press point, using the
                    // Ctrl state captured then.
                    HandleClick(_mouseDownPt, _isCtrlDown);
                }
            }

            // A secondary-button release is handled on its own path, because it never sets
            // _primaryDown; it reports the hit item and a snap label for the context menu.
            if (e.Buttons == MouseButtons.Alternate)
            {
                object hit = HitTest(e.Location);
                string snap = GetSnapForContextMenu(e.Location);
                RightClicked?.Invoke(this, new LayoutContextMenuEventArgs(e.Location, hit, snap));
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Each wheel notch scales zoom by 1.15 up or down; the result is clamped to the range.
            double factor = e.Delta.Height > 0 ? 1.15 : 1 / 1.15;
            double newZoom = Math.Max(ZOOM_MIN, Math.Min(ZOOM_MAX, _zoom * factor));

            float pivX = e.Location.X;
            float pivY = e.Location.Y;
            // The world point under the cursor stays fixed. Example: pan.X 100, cursor 300, zoom
            // 1→1.15 gives pan 300−200×1.15=70, and (300−70)/1.15=200 both before and after; at a
            // clamp limit the ratio is 1 and pan is unchanged.
            _pan = new PointF(
                (float)(pivX - (pivX - _pan.X) * (newZoom / _zoom)),
                (float)(pivY - (pivY - _pan.Y) * (newZoom / _zoom)));
            _zoom = newZoom;
            Invalidate();
            e.Handled = true;
        }

        /// <summary>
        /// isCtrlHeld = true → 기존 선택 유지, 클릭된 항목 토글(선택/해제)
        /// isCtrlHeld = false → 기존 선택 단일 교체(기존 동작과 동일)
        /// </summary>
        void HandleClick(PointF screenPt, bool isCtrlHeld = false)
        {
            // Without data a click does nothing and raises no event.
            if (_data == null) return;
            var hit = HitTest(screenPt);

            // A Ctrl click on empty space skips this branch and falls to the single-selection path
            // below.
            if (isCtrlHeld && hit != null)
            {
                // 기존 단일 선택 항목을 멀티 셋에 먼저 이관
                if (_selectedItems.Count == 0 && _selectedItem != null && _selectedItem != hit)
                    _selectedItems.Add(_selectedItem);

                // Clicking an item already in the set removes it, and clicking it again adds it
                // back; _selectedItem is left as it was on this path.
                if (_selectedItems.Contains(hit))
                    _selectedItems.Remove(hit);  // 해제
                else
                    _selectedItems.Add(hit);      // 추가

                MultiSelectionChanged?.Invoke(this, EventArgs.Empty);
                Invalidate();
                ItemClicked?.Invoke(this, new LayoutHitEventArgs(hit, screenPt, isCtrlHeld: true));
                return;
            }

            // 단일 선택 (Ctrl 없을 때)
            _selectedItem = hit;
            // The condition only matters for a Ctrl click on empty space, which keeps the
            // multi-selection while clearing the single one.
            if (!isCtrlHeld) _selectedItems.Clear();

            ItemClicked?.Invoke(this, new LayoutHitEventArgs(hit, screenPt));
            Invalidate();
        }

        // ─── Hit Test ─────────────────────────────────────────────────────────
        public object HitTest(PointF screenPt)
        {
            // Each category tests only its own member list; unknown categories and a missing
            // category return null.
            if (_data == null || string.IsNullOrEmpty(_selectedCategory)) return null;
            switch (_selectedCategory)
            {
                case "Column": return HitTestColumn(screenPt);
                case "MainBeam": return HitTestMainBeam(screenPt);
                case "Wall": return HitTestWall(screenPt);
                case "Slab": case "SecondaryBeam": return HitTestArea(screenPt, _selectedCategory);
                case "Post": return HitTestPost(screenPt);
                case "Brace": return HitTestBrace(screenPt);
                case "CantileverBeam": return HitTestCantileverBeam(screenPt);
                case "CantileverSlab": return HitTestCantileverSlab(screenPt);
                case "IsolatedFoundation": return HitTestIsolatedFoundation(screenPt);
                case "Pile": return HitTestPile(screenPt);
                case "MatFoundation": return HitTestMatFoundation(screenPt);
                case "StripFoundation": return HitTestStripFoundation(screenPt);
                case "TertiaryBeam": return HitTestTertiaryBeam(screenPt);
            }
            return null;
        }

        object HitTestMatFoundation(PointF sp)
        {
            // Elevation hits use each mat's elevation rectangle and skip the floor filter; void
            // mats are ignored in both views.
            if (_viewMode != ViewMode.Plan)
            {
                foreach (var mf in _data.Layout_MatFoundation ?? Enumerable.Empty<LayoutMatFoundation>())
                    if (mf != null && !mf.Is_Void && TryGetMatElevationRect(mf, out var er) && er.Contains(sp))
                        return mf;
                return null;
            }
            foreach (var mf in _data.Layout_MatFoundation ?? Enumerable.Empty<LayoutMatFoundation>())
            {
                if (mf == null || mf.Is_Void || !MatchesSelectedFloor(mf.Floor)) continue;
                // The area code must parse even when the offset quad is used, because the
                // rectangle fallback needs its corners.
                if (!TryParseAreaCode(mf.Area_Code, out double x1, out double y1, out double x2, out double y2)) continue;
                // 실제(오프셋 반영) 사변형 좌표 우선
                if (TryGetAreaQuadActual(mf.Area_Code, out var mq))
                {
                    // When a quad exists, a miss moves on to the next mat without trying the
                    // rectangle.
                    if (!PointInQuad(sp, QuadToScreen(mq))) continue;
                    return mf;
                }
                // 사각형 폴백
                var a = WorldToScreen(Math.Min(x1, x2), Math.Min(y1, y2));
                var b = WorldToScreen(Math.Max(x1, x2), Math.Max(y1, y2));
                // Min/Max and Abs are needed because negating Y makes the screen corner order
                // differ from the world corner order.
                var r = new RectangleF(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
                if (r.Contains(sp)) return mf;
            }
            return null;
        }

        object HitTestStripFoundation(PointF sp)
        {
            // The first element whose rectangle or segment hits is returned, so list order decides
            // overlaps.
            if (_viewMode != ViewMode.Plan)
            {
                foreach (var sf in _data.Layout_StripFoundation ?? Enumerable.Empty<LayoutStripFoundation>())
                    if (sf != null && !sf.Is_Void && TryGetStripElevationRect(sf, out var er) && er.Contains(sp))
                        return sf;
                return null;
            }
            foreach (var ft in _data.Layout_StripFoundation ?? Enumerable.Empty<LayoutStripFoundation>())
            {
                if (ft == null || ft.Is_Void || !MatchesSelectedFloor(ft.Floor)) continue;
                // Both ends go through the offset-aware intersection parse, so the segment follows
                // moved grid nodes; an end that fails to parse skips the foundation.
                if (!TryParseIntersectionActual(ft.Start_Grid, out double x1, out double y1) ||
                    !TryParseIntersectionActual(ft.End_Grid, out double x2, out double y2)) continue;
                var p1 = WorldToScreen(x1, y1);
                var p2 = WorldToScreen(x2, y2);
                if (DistanceToSegment(sp, p1, p2) <= HIT_THRESHOLD_PX) return ft;
            }
            return null;
        }
    }
}
