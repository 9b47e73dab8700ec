/*
 * Builds one level's structural framing plan as a tree of named PlanLayer objects holding
 * RhinoCommon curves, hatches, dimensions and texts, from the building data and grid system passed
 * to the constructor. The constructor sets up the shared read-only state: one catalog dictionary
 * keyed by Type_ID for every member kind, and one factor that turns spreadsheet lengths into model
 * units. GenerateFloorPlan creates every child layer and then calls one generator per element
 * kind. Each member generator filters its layout list by floor name and Is_Void, resolves grid
 * intersections or area codes through the grid system, multiplies by the factor and adds xOffset
 * to X only. Grid nodes with a nonzero offset bend the grid lines into polylines and switch
 * area-based beams and slabs from rectangles to quadrilaterals. Each member is drawn inside its
 * own try block, so a record that throws is skipped and the rest of the plan is still drawn.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using DalviZo.Data;
using DalviZo.Helpers;

namespace DalviZo.Core
{
    /// <summary>
    /// 構造伏図生成クラス（簡潔な実装）
    /// </summary>
    public class MB_PlanGenerator
    {
        // ================================================================
        // フィールド
        // ================================================================
        private BuildingData _data;
        /// <summary>
        /// Resolves intersection names, area codes and quads to coordinates in spreadsheet units.
        /// Every result taken from it is multiplied by _conversionFactor in this class before it is
        /// drawn.
        /// </summary>
        private MB_GridSystem _gridSystem;
        /// <summary>
        /// Drawing settings such as extensions, gaps, offsets and text heights. Their lengths are
        /// in spreadsheet units and are multiplied by the conversion factor at each place they are
        /// used.
        /// </summary>
        private StructuralPlanSettings _settings;
        /// <summary>
        /// A single dictionary holds every catalog kind, keyed by Type_ID. Callers test the
        /// concrete catalog type with "is", so an ID registered under a different kind behaves like
        /// a missing entry.
        /// </summary>
        private Dictionary<string, ICatalog> _catalogCache;
        private double _conversionFactor;  // Excel座標（mm）→ Rhino座標への変換係数
        /// <summary>
        /// Only the fixed fallback sizes, label gaps and title offsets in this class switch on this
        /// flag. Catalog and layout values are scaled by the conversion factor alone.
        /// </summary>
        private bool _isExcelMetric;       // Excel側の単位系（true=metric, false=imperial）

        /// <summary>
        /// ノードオフセット時に交点へ追加表示する円と座標テキストの表示制御。
        /// 図面設定「ノードオフセット表示」フラグを受ける。
        /// </summary>
        public bool ShowNodeOffsetAnnotations { get; set; } = true;


        // ================================================================
        // コンストラクタ
        // ================================================================
        public MB_PlanGenerator(BuildingData data, MB_GridSystem gridSystem)
        {
            _data = data;
            _gridSystem = gridSystem;
            // Every generator reads its gaps, offsets and text heights from this settings object,
            // so it must be present on the data before construction.
            _settings = data.Structural_Plan;
            // Excel側のmetric/imperial判定（GenerateColumns等のフォールバック値切替で参照）
            // Global.UnitSystem未設定ならmetricで動作
            _isExcelMetric = string.IsNullOrWhiteSpace(data.Global?.UnitSystem)
                          || data.Global.UnitSystem.Equals("metric", StringComparison.OrdinalIgnoreCase);
            // The catalog lists are loaded in the order below into one dictionary, and a later
            // assignment replaces an earlier one. When two kinds share a Type_ID, the later list
            // wins, with posts last. The replaced ID then fails the type test in the generator
            // that expected the earlier kind, and that member is skipped.
            _catalogCache = new Dictionary<string, ICatalog>();

            // カタログをキャッシュ
            if (data.Catalog_Column != null)
                foreach (var cat in data.Catalog_Column)
                    _catalogCache[cat.Type_ID] = cat;

            // A null list is skipped, so a building with no main beam catalog still constructs,
            // and any main beam layout that refers to a type then finds nothing.
            if (data.Catalog_MainBeam != null)
                foreach (var cat in data.Catalog_MainBeam)
                    _catalogCache[cat.Type_ID] = cat;

            if (data.Catalog_SecondaryBeam != null)
                foreach (var cat in data.Catalog_SecondaryBeam)
                    _catalogCache[cat.Type_ID] = cat;

            if (data.Catalog_Wall != null)
                foreach (var cat in data.Catalog_Wall)
                    _catalogCache[cat.Type_ID] = cat;

            if (data.Catalog_Slab != null)
                foreach (var cat in data.Catalog_Slab)
                    _catalogCache[cat.Type_ID] = cat;

            // Brace catalogs are cached, but GenerateBraces never looks them up. It labels a brace
            // with its raw Type_ID.
            if (data.Catalog_Brace != null)
                foreach (var cat in data.Catalog_Brace)
                    _catalogCache[cat.Type_ID] = cat;

            // Posts are loaded last, so a post type overwrites any earlier catalog with the same
            // ID.
            if (data.Catalog_Post != null)
                foreach (var cat in data.Catalog_Post)
                    _catalogCache[cat.Type_ID] = cat;

            // 単位変換係数の取得
            // Excel側はmetric(mm) / imperial(inch)どちらでも入力される。
            // Rhinoの現在の単位系から変換係数を求める。
            var rhinoUnits = Rhino.RhinoDoc.ActiveDoc?.ModelUnitSystem
                             ?? Rhino.UnitSystem.Millimeters;
            // The factor is computed once here. Changing the Rhino document units after
            // construction does not change plans made by this instance. Every length from the data
            // and the settings is multiplied by it before drawing, so an Excel length of 6000
            // becomes 6000 times this factor in model units.
            _conversionFactor = data.GetConversionFactor(rhinoUnits);
        }

        // ================================================================
        // 部材ラベル表示（型式 → Mark 解決）
        // ================================================================
        /// <summary>
        /// 型式ID (sec_1, gir_a3 など) から、カタログで設定された
        /// Mark（例: "S1", "G-2"）を図面ラベル用に解決する。
        /// カタログ未設定または Mark 未設定（null/空白）なら型式IDをそのまま返す。
        ///
        /// 柱・間柱・大梁のラベルに使用する。
        /// </summary>
        private string GetDisplayLabel(string layoutTypeId)
        {
            // The empty check comes first because Dictionary.TryGetValue throws on a null key. A
            // null ID goes straight to the fallback below.
            if (!string.IsNullOrEmpty(layoutTypeId)
                && _catalogCache != null
                && _catalogCache.TryGetValue(layoutTypeId, out var cat))
            {
                // A Mark that is blank or whitespace falls back to the type ID. A null ID labels
                // as "?", so a label is always produced.
                if (!string.IsNullOrWhiteSpace(cat?.Mark)) return cat.Mark;
            }
            // An ID with no cache entry, for example a type that only exists in a removed catalog,
            // is shown exactly as written in the layout.
            return layoutTypeId ?? "?";
        }

        // ================================================================
        // メインメソッド：特定レベルの伏図生成
        // ================================================================
        public PlanLayer GenerateFloorPlan(Level currentLevel, Level belowLevel, double xOffset)
        {
            // The root name includes the level name, so plans for different levels get distinct
            // root layers.
            var rootLayer = new PlanLayer($"Structural_Plan_{currentLevel.Name}");

            // Every child layer is created up front, even when the level has nothing of that kind,
            // so each plan has the same layer set. The generators below only add geometry and text
            // to the layers they are given.
            var gridLayer = rootLayer.AddChild("Grid_Lines");
            var gridLabelLayer = rootLayer.AddChild("Grid_Labels");
            var dimensionsXLayer = rootLayer.AddChild("Dimensions_X");
            var dimensionsYLayer = rootLayer.AddChild("Dimensions_Y");
            // Current-level members get hatches and labels in their own layers. The "_Below"
            // layers receive outlines only, so their label layers stay empty.
            var columnsCurrentLayer = rootLayer.AddChild("Columns_Current");
            var columnsCurrentLabelsLayer = rootLayer.AddChild("Columns_Current_Labels");
            var columnsBelowLayer = rootLayer.AddChild("Columns_Below");
            var columnsBelowLabelsLayer = rootLayer.AddChild("Columns_Below_Labels");
            var postsCurrentLayer = rootLayer.AddChild("Posts_Current");
            var postsCurrentLabelsLayer = rootLayer.AddChild("Posts_Current_Labels");
            var postsBelowLayer = rootLayer.AddChild("Posts_Below");
            var postsBelowLabelsLayer = rootLayer.AddChild("Posts_Below_Labels");
            var mainBeamsLayer = rootLayer.AddChild("MainBeams");
            var mainBeamsLabelLayer = rootLayer.AddChild("MainBeams_Labels");
            var secBeamsLayer = rootLayer.AddChild("SecondaryBeams");
            var secBeamsLabelLayer = rootLayer.AddChild("SecondaryBeams_Labels");
            var cantileverBeamsLayer = rootLayer.AddChild("CantileverBeams");
            var cantileverBeamsLabelLayer = rootLayer.AddChild("CantileverBeams_Labels");
            var slabsLayer = rootLayer.AddChild("Slabs");
            var slabsLabelLayer = rootLayer.AddChild("Slabs_Labels");
            var cantileverSlabsLayer = rootLayer.AddChild("CantileverSlabs");
            var cantileverSlabsLabelLayer = rootLayer.AddChild("CantileverSlabs_Labels");
            var wallsLayer = rootLayer.AddChild("Walls");
            var wallsLabelLayer = rootLayer.AddChild("Walls_Labels");
            var bracesLayer = rootLayer.AddChild("Braces");
            var bracesLabelLayer = rootLayer.AddChild("Braces_Labels");
            var titleLayer = rootLayer.AddChild("Title");

            // The generators share no state except the layers they are handed, because the fields
            // they read do not change after construction. Their order therefore only decides the
            // order of items inside a layer that two of them share.
            GenerateGridLines(gridLayer, xOffset);
            GenerateGridLabels(gridLabelLayer, xOffset);
            // Offset annotations share the grid-label layer, so toggling that layer also hides the
            // annotation circles.
            GenerateNodeOffsetAnnotations(gridLabelLayer, xOffset);
            // The title is placed relative to the lowest and leftmost grids, not the drawn grid
            // extents, so it does not depend on the grid lines being generated first.
            GenerateTitle(currentLevel.Name, titleLayer, xOffset);
            // Dimensions are added to two separate layers: chained spans and a total along X, and
            // the same along Y.
            GenerateDimensions(dimensionsXLayer, dimensionsYLayer, xOffset);
            // The true flag draws the full section with hatch and label on the current level's
            // column layers.
            GenerateColumns(currentLevel.Name, xOffset, true, columnsCurrentLayer, columnsCurrentLabelsLayer);

            // Below-level columns and posts are drawn as outlines only, with no hatch or label, to
            // show what supports this floor.
            if (belowLevel != null)
                GenerateColumns(belowLevel.Name, xOffset, false, columnsBelowLayer, columnsBelowLabelsLayer);

            // Posts follow the same current/below pattern as columns and go to separate layers.
            GeneratePosts(currentLevel.Name, xOffset, true, postsCurrentLayer, postsCurrentLabelsLayer);

            if (belowLevel != null)
                GeneratePosts(belowLevel.Name, xOffset, false, postsBelowLayer, postsBelowLabelsLayer);

            // Main beams find their trimming columns through GetLowerFloor, which reads
            // _data.Levels, not through belowLevel. They are still trimmed when the caller passes
            // a null belowLevel.
            GenerateMainBeams(currentLevel.Name, xOffset, mainBeamsLayer, mainBeamsLabelLayer);
            GenerateSecondaryBeams(currentLevel.Name, xOffset, secBeamsLayer, secBeamsLabelLayer);
            // Tertiary beams go to the secondary beam layers, so both kinds are styled and toggled
            // together.
            GenerateTertiaryBeams(currentLevel.Name, xOffset, secBeamsLayer, secBeamsLabelLayer);
            GenerateCantileverBeams(currentLevel.Name, xOffset, cantileverBeamsLayer, cantileverBeamsLabelLayer);
            // Besides explicit slabs, this also draws the slabs generated from secondary and
            // tertiary beam spans, all into the same two slab layers.
            GenerateSlabs(currentLevel.Name, xOffset, slabsLayer, slabsLabelLayer);
            // Cantilever slabs have their own layers, so they can be styled apart from the slabs
            // inside grid bays.
            GenerateCantileverSlabs(currentLevel.Name, xOffset, cantileverSlabsLayer, cantileverSlabsLabelLayer);
            GenerateWalls(currentLevel.Name, xOffset, wallsLayer, wallsLabelLayer);
            GenerateBraces(currentLevel.Name, xOffset, bracesLayer, bracesLabelLayer);

            // The caller receives only the root layer. All content is reached through its children
            // in the order they were added.
            return rootLayer;
        }

        // ================================================================
        // 通芯線生成
        // ================================================================
        private void GenerateGridLines(PlanLayer layer, double xOffset)
        {
            // Axis matching uses EqualsIgnoreCase, so "x" and "X" both count. Grids on any other
            // axis are ignored by the grid lines.
            var xGrids = _data.Grids
                .Where(g => g.Axis.EqualsIgnoreCase("X"))
                .ToList();
            // Neither list is sorted here. The straight-line branches use Min and Max, and the
            // polyline branches sort as they go.
            var yGrids = _data.Grids
                .Where(g => g.Axis.EqualsIgnoreCase("Y"))
                .ToList();

            // At least two grids on each axis are needed. A single grid would give a line with no
            // span and make the labels and dimensions meaningless.
            if (yGrids.Count < 2 || xGrids.Count < 2) return;

            // Straight X lines all share the same extent, from the lowest to the highest Y grid,
            // so they start and end level with each other.
            double minY = yGrids.Min(g => g.Distance) * _conversionFactor;
            double maxY = yGrids.Max(g => g.Distance) * _conversionFactor;
            // The extensions are added beyond both ends of every line, straight or bent. Start is
            // below or left of the lowest grid, and end is above or right of the highest.
            double extStart = _settings.Grid_Extension_Start * _conversionFactor;
            double extEnd = _settings.Grid_Extension_End * _conversionFactor;

            // ノードオフセットを持つ交点を Map に正規化して引けるようにする
            var offsetMap = BuildNodeOffsetMap();

            // X通（縦線、上下方向）
            // 各X通について、この線を横切るY通との交点を走査し
            // オフセット対象のノードが1つでもあれば折れ線1本に集約する。
            // 対象がなければ2点を結ぶ直線で描く。
            foreach (var xGrid in xGrids)
            {
                // xOffset shifts X only. Every Y coordinate in the plan stays in plan position.
                double x = xGrid.Distance * _conversionFactor + xOffset;

                // この X 通が通るのは yGrids。LineTouchesOffset で早期判定
                bool touches = LineTouchesOffset(offsetMap, xGrid.Label, yGrids, lineIsX: true);

                // A line without any offset node keeps the cheaper two-point form, so grids with
                // no node offsets render exactly as before.
                if (touches)
                {
                    // 線全体を折れ線で構成：各 Y 通 (元 + オフセット) を順に追加
                    var pts = new List<Point3d>();
                    // Sorting by Distance makes the polyline run from bottom to top, whatever
                    // order the grids are listed in.
                    foreach (var yGrid in yGrids.OrderBy(y => y.Distance))
                    {
                        double px = x;
                        // The crossing height is the Y grid's own Distance. The Y line itself may
                        // bend there, but this point only moves by the node offset of this exact
                        // crossing.
                        double py = yGrid.Distance * _conversionFactor;
                        // Grid lines that pass through an offset node are drawn as one polyline
                        // through every crossing, sorted by distance. Points without an offset
                        // stay on the straight line. Node offsets are unscaled and get the
                        // conversion factor here.
                        if (offsetMap.TryGetValue(MB_GridGeometry.ComposeNodeKey(xGrid.Label, yGrid.Label), out var off))
                        {
                            px += off.offX * _conversionFactor;
                            py += off.offY * _conversionFactor;
                        }
                        // One point per Y grid means a bent X line has as many vertices as there
                        // are Y grids, plus the two extension points added next.
                        pts.Add(new Point3d(px, py, 0));
                    }
                    // 端点に延長（下端・上端）
                    pts.Insert(0, new Point3d(pts[0].X, pts[0].Y - extStart, 0));
                    // The extension points copy the X of the first and last crossing, so when an
                    // end node is offset, the extension continues straight from the shifted point.
                    // Example with a factor of 1 and xOffset 0: an X grid at 6000 over Y grids 0,
                    // 6000 and 12000, with +500 X offset at the middle crossing, gives
                    // (6000,−ext), (6000,0), (6500,6000), (6000,12000), (6000,12000+ext).
                    pts.Add(new Point3d(pts[pts.Count - 1].X, pts[pts.Count - 1].Y + extEnd, 0));

                    // A PolylineCurve keeps the straight segments between crossings, so the bend
                    // happens only at offset nodes.
                    var pl = new PolylineCurve(pts);
                    layer.Geometries.Add(pl);
                }
                else
                {
                    // The straight line uses the overall Y range, so it matches the ends of the
                    // bent lines only when no end node is offset.
                    Point3d start = new Point3d(x, minY - extStart, 0);
                    Point3d end = new Point3d(x, maxY + extEnd, 0);
                    var line = new Line(start, end);
                    layer.Geometries.Add(line.ToNurbsCurve());
                }
            }

            // Y通（横線、左右方向）
            double minX = xGrids.Min(g => g.Distance) * _conversionFactor;
            // These X extents are unscaled until multiplied here, and xOffset is added at the
            // point construction below.
            double maxX = xGrids.Max(g => g.Distance) * _conversionFactor;

            foreach (var yGrid in yGrids)
            {
                // Y grid lines take no xOffset in Y. xOffset enters through px in the polyline
                // branch or through minX and maxX in the straight branch.
                double y = yGrid.Distance * _conversionFactor;

                // lineIsX is false so the key is composed X label first, the same order the map
                // uses.
                bool touches = LineTouchesOffset(offsetMap, yGrid.Label, xGrids, lineIsX: false);

                if (touches)
                {
                    var pts = new List<Point3d>();
                    // Sorting by Distance makes the horizontal polyline run from left to right.
                    foreach (var xGrid in xGrids.OrderBy(x => x.Distance))
                    {
                        // xOffset is added before the node offset, so an offset node moves
                        // relative to its shifted grid position.
                        double px = xGrid.Distance * _conversionFactor + xOffset;
                        double py = y;
                        if (offsetMap.TryGetValue(MB_GridGeometry.ComposeNodeKey(xGrid.Label, yGrid.Label), out var off))
                        {
                            px += off.offX * _conversionFactor;
                            py += off.offY * _conversionFactor;
                        }
                        pts.Add(new Point3d(px, py, 0));
                    }
                    // The left and right extensions copy the Y of the end crossings, mirroring the
                    // vertical case.
                    pts.Insert(0, new Point3d(pts[0].X - extStart, pts[0].Y, 0));
                    pts.Add(new Point3d(pts[pts.Count - 1].X + extEnd, pts[pts.Count - 1].Y, 0));

                    var pl = new PolylineCurve(pts);
                    layer.Geometries.Add(pl);
                }
                else
                {
                    // The straight horizontal line spans from the leftmost to the rightmost X grid
                    // plus the extensions, with xOffset added to both ends.
                    Point3d start = new Point3d(minX - extStart + xOffset, y, 0);
                    Point3d end = new Point3d(maxX + extEnd + xOffset, y, 0);
                    var line = new Line(start, end);
                    layer.Geometries.Add(line.ToNurbsCurve());
                }
            }
        }

        /// <summary>
        /// ノードオフセット一覧を Map (ノードキー → (offset_X, offset_Y)) に正規化
        /// </summary>
        private Dictionary<string, (double offX, double offY)> BuildNodeOffsetMap()
        {
            // Nodes with both offsets at 0 are dropped, so a node listed without an offset never
            // turns its grid lines into polylines.
            var raw = (_data.Grid_Nodes ?? new List<GridNode>())
                .Where(n => n != null && (n.Offset_X != 0 || n.Offset_Y != 0))
                .Select(n => (n.X_Label, n.Y_Label, n.Offset_X, n.Offset_Y));
            // Key composition is left to MB_GridGeometry, the same helper GenerateGridLines and
            // LineTouchesOffset use for lookups, so both sides build keys the same way. The
            // offsets in the map stay in spreadsheet units.
            return MB_GridGeometry.BuildNodeOffsetMap(raw);
        }

        /// <summary>
        /// この通り線（グリッドライン）が、他軸の通りを横切る交点のうち
        /// オフセットを持つものが 1 つでもあれば true。
        /// lineIsX=true なら this は X 通、crossGrids は Y 通のリスト。
        /// </summary>
        private static bool LineTouchesOffset(
            Dictionary<string, (double offX, double offY)> map,
            string lineLabel,
            List<GridLine> crossGrids,
            bool lineIsX)
        {
            // An empty map means no line bends, so every grid is drawn straight without building
            // any keys.
            if (map.Count == 0) return false;
            // The search returns at the first crossing found in the map. Only whether an offset
            // exists matters here; the offset values are read again while the points are built.
            foreach (var cross in crossGrids)
            {
                // Node keys are always composed X label first, then Y label, so the argument order
                // is flipped when the current line is a Y grid.
                string key = lineIsX
                    ? MB_GridGeometry.ComposeNodeKey(lineLabel, cross.Label)
                    : MB_GridGeometry.ComposeNodeKey(cross.Label, lineLabel);
                if (map.ContainsKey(key)) return true;
            }
            return false;
        }

        /// <summary>
        /// ノードオフセットを持つ交点に、白抜き円と座標テキストを描く。
        /// </summary>
        private void GenerateNodeOffsetAnnotations(PlanLayer layer, double xOffset)
        {
            // The flag is read when this method runs, so it must be set before GenerateFloorPlan
            // is called.
            if (!ShowNodeOffsetAnnotations) return;
            // This returns early when no node has a nonzero offset. Grid_Nodes is then read
            // directly; the map builder above tolerates null, but this loop needs the list
            // present.
            if (BuildNodeOffsetMap().Count == 0) return;

            // Duplicate grid labels keep the first distance, so ToDictionary cannot throw.
            var xGrids = _data.Grids.Where(g => g.Axis.EqualsIgnoreCase("X"))
                                    .GroupBy(g => g.Label)
                                    .ToDictionary(g => g.Key, g => g.First().Distance);
            // Y grids are grouped the same way as X grids. Both lookups store unscaled distances,
            // which are converted together with the node offset below.
            var yGrids = _data.Grids.Where(g => g.Axis.EqualsIgnoreCase("Y"))
                                    .GroupBy(g => g.Label)
                                    .ToDictionary(g => g.Key, g => g.First().Distance);

            // The annotation circle radius is a quarter of Text_Height_Grid and the text height is
            // half. For example, a text height of 500 gives a radius of 125 and text of 250,
            // before conversion.
            double ballR = _settings.Text_Height_Grid * _conversionFactor * 0.5;
            // 円の半径 = ballR の半分、テキスト文字高は ballR と同じ
            double circleR = ballR * 0.5;
            // textH equals ballR. It is computed separately but from the same formula, so the text
            // is twice the circle radius.
            double textH = _settings.Text_Height_Grid * _conversionFactor * 0.5;

            // Each node is checked again here because the map only answers "is there an offset",
            // while this loop also needs the node's labels and signed offsets for the text.
            foreach (var n in _data.Grid_Nodes)
            {
                if (n == null) continue;
                // Nodes whose offsets are both zero are skipped, matching the filter used to build
                // the offset map.
                if (n.Offset_X == 0 && n.Offset_Y == 0) continue;
                // Labels are trimmed before lookup, but the grid dictionary keys are not. A grid
                // label with surrounding spaces will never match.
                string xLabel = n.X_Label?.Trim() ?? "";
                string yLabel = n.Y_Label?.Trim() ?? "";
                // A node whose label names no grid on its axis is skipped without drawing
                // anything.
                if (!xGrids.TryGetValue(xLabel, out var xDist)) continue;
                if (!yGrids.TryGetValue(yLabel, out var yDist)) continue;

                // The circle is centered on the shifted node, which is the bent vertex of the grid
                // polylines. Example with a factor of 1 and xOffset 0: X grid 6000, Y grid 6000
                // and offsets +500 and 0 give center (6500, 6000) and the text "(+500, 0)".
                double x = (xDist + n.Offset_X) * _conversionFactor + xOffset;
                double y = (yDist + n.Offset_Y) * _conversionFactor;
                var center = new Point3d(x, y, 0);

                // 白抜きの円
                var circle = new Circle(center, circleR);
                // The circle is only an outline with no hatch, so the grid lines stay visible
                // through it.
                layer.Geometries.Add(circle.ToNurbsCurve());

                // 座標テキスト "(±px, ±py)"（右上に配置）
                string text = $"({FormatOffset(n.Offset_X)}, {FormatOffset(n.Offset_Y)})";
                // The text is placed diagonally one diameter up and right of the circle center, so
                // it clears the circle.
                var textPos = new Point3d(x + circleR * 2, y + circleR * 2, 0);
                // The offsets are printed in spreadsheet units, unconverted, while the position
                // uses model units.
                layer.Texts.Add(new PlanText(
                    text,
                    textPos,
                    textH,
                    new Plane(textPos, Vector3d.ZAxis),
                    layer.Name));
            }
        }

        /// <summary>
        /// Positive values get an explicit "+" and at most three decimals. For example, 12.5
        /// becomes "+12.5" and -3 becomes "-3". Zero prints as "0".
        /// </summary>
        private static string FormatOffset(double v) => v > 0 ? $"+{v:0.###}" : v.ToString("0.###");

        // ================================================================
        // 通芯記号生成
        // ================================================================
        private void GenerateGridLabels(PlanLayer layer, double xOffset)
        {
            // The balloon radius is 1.2 times the grid text height. The label center sits a radius
            // plus Grid_Balloon_Offset_Base beyond the extended line end, so the circle touches no
            // line.
            double ballRadius = _settings.Text_Height_Grid * _conversionFactor * 1.2;
            // Settings_Report_Drawingの"Grid_Balloon_Offset_Base"列
            double offsetBase = _settings.Grid_Balloon_Offset_Base * _conversionFactor;
            // Example before conversion: a text height of 500 gives a balloon radius of 600 and a
            // text height of 300. With Grid_Balloon_Offset_Base 400, the label center sits 1000
            // beyond the extension end.
            double labelOffset = ballRadius + offsetBase;

            // Every grid gets a balloon, and any axis other than X takes the Y branch. Unlike the
            // grid lines there is no two-grid minimum, and DefaultIfEmpty(0) puts the other axis's
            // minimum at 0 when it has no grids.
            foreach (var grid in _data.Grids)
            {
                // 通芯記号を線の末端の外側に配置
                Point3d labelPos;
                // The minimum of the other axis is recomputed for every grid inside the loop. The
                // result is the same on each pass.
                if (grid.Axis.Equals("X", StringComparison.OrdinalIgnoreCase))
                {
                    // X方向は下端の外側に配置
                    double minY = _data.Grids.Where(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                             .Select(g => g.Distance).DefaultIfEmpty(0).Min() * _conversionFactor;
                    double extStart = _settings.Grid_Extension_Start * _conversionFactor;
                    // The position uses the grid's Distance and ignores node offsets. On a line
                    // whose bottom node is offset, the balloon sits below the unshifted position,
                    // not below the bent line end.
                    labelPos = new Point3d(grid.Distance * _conversionFactor + xOffset, minY - extStart - labelOffset, 0);
                }
                else
                {
                    // Y方向は左に配置
                    double minX = _data.Grids.Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase))
                                             .Select(g => g.Distance).DefaultIfEmpty(0).Min() * _conversionFactor;
                    double extStart = _settings.Grid_Extension_Start * _conversionFactor;
                    // Y grid balloons sit to the left of the leftmost X grid, at the grid's own
                    // height, with xOffset applied once.
                    labelPos = new Point3d(minX - extStart - labelOffset + xOffset, grid.Distance * _conversionFactor, 0);
                }

                // 円を作成
                var circle = new Circle(labelPos, ballRadius);
                // The balloon circle and the label text share the same center point, so the text
                // is placed at the balloon center.
                layer.Geometries.Add(circle.ToNurbsCurve());

                // テキストを作成（文字高は Text_Height_Grid の60%）
                var plane = new Plane(labelPos, Vector3d.ZAxis);
                // At 0.6 times the text height, the label fits inside a balloon whose radius is
                // 1.2 times the text height.
                var text = new PlanText(grid.Label, labelPos, _settings.Text_Height_Grid * _conversionFactor * 0.6, plane, layer.Name);
                // The label is the grid's Label exactly as stored, with no trimming or catalog
                // lookup.
                layer.Texts.Add(text);
            }
        }

        // ================================================================
        // 寸法線生成
        // ================================================================
        private void GenerateDimensions(PlanLayer dimensionsX, PlanLayer dimensionsY, double xOffset)
        {
            // X方向通芯
            var xGrids = _data.Grids
                .Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase))
                .OrderBy(g => g.Distance)
                .ToList();

            // Y方向通芯
            var yGrids = _data.Grids
                .Where(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase))
                .OrderBy(g => g.Distance)
                .ToList();

            // The same two-grid minimum as the grid lines applies, so dimensions are only drawn
            // when grid lines are drawn.
            if (xGrids.Count < 2 || yGrids.Count < 2) return;

            // Only the lowest Y grid positions the horizontal dimension lines. The X-direction
            // chain is positioned from the first X grid below.
            double minY = yGrids.Min(g => g.Distance) * _conversionFactor;

            // The Y1/Y2 gaps place the span chain and the total line at different distances from
            // the grid. Their signs come from the settings.
            double dimY1 = _settings.Dimension_Gap_Y1 * _conversionFactor;  // 内側の寸法線
            double dimY2 = _settings.Dimension_Gap_Y2 * _conversionFactor;  // 外側の寸法線
            double dimX1 = _settings.Dimension_Gap_X1 * _conversionFactor;  // 内側の寸法線
            double dimX2 = _settings.Dimension_Gap_X2 * _conversionFactor;  // 外側の寸法線
            double dimOffsetY = _settings.Dimension_Base_Offset_Y * _conversionFactor;  // Y方向の寸法線の基準オフセット
            double dimOffsetX = _settings.Dimension_Base_Offset_X * _conversionFactor;  // X方向の寸法線の基準オフセット

            // --- Y方向寸法（X通芯間の距離） ---
            // 内側の寸法線（各スパンの距離）
            double dimY = minY - dimOffsetY + dimY1;
            // One dimension is made per adjacent pair after sorting, so n X grids give n−1 chained
            // dimensions.
            for (int i = 0; i < xGrids.Count - 1; i++)
            {
                // Measure points are placed at Y=0 rather than on a grid. Only the X positions
                // matter, because the dimension line is placed by dimPoint.
                Point3d start = new Point3d(xGrids[i].Distance * _conversionFactor + xOffset, 0, 0);
                Point3d end = new Point3d(xGrids[i + 1].Distance * _conversionFactor + xOffset, 0, 0);
                // The dimension line sits midway between the measured points at height dimY.
                // Example: minY 0, Base_Offset_Y 3000 and Gap_Y1 1000 with a factor of 1 put it at
                // Y = −2000.
                Point3d dimPoint = new Point3d((start.X + end.X) / 2, dimY, 0);

                // ヘルパーメソッドを使用して寸法線を作成
                var dim = CreateLinearDimension(start, end, dimPoint, Vector3d.YAxis);
                if (dim != null)
                {
                    // 数値のみを設定
                    double spanDim = xGrids[i + 1].Span * _conversionFactor;
                    // The text is overridden with the span field from the later grid, not the
                    // measured gap, and written with no decimals. For example, a Span of 6000
                    // shows "6000".
                    dim.PlainText = spanDim.ToString("F0");
                    // Only dimensions that were created are added. The span text has already been
                    // replaced by then.
                    dimensionsY.Geometries.Add(dim);
                }
            }

            // 外側の寸法線（全体の距離）
            dimY = minY - dimOffsetY + dimY2;
            // The total spans the first to the last X grid by Distance. It gets no PlainText
            // override, so it keeps the dimension's own text for the measured length.
            Point3d startTotal = new Point3d(xGrids[0].Distance * _conversionFactor + xOffset, 0, 0);
            Point3d endTotal = new Point3d(xGrids[xGrids.Count - 1].Distance * _conversionFactor + xOffset, 0, 0);
            // The total line uses Gap_Y2 instead of Gap_Y1, so it sits at its own distance from
            // the span chain.
            Point3d dimPointTotal = new Point3d((startTotal.X + endTotal.X) / 2, dimY, 0);

            // ヘルパーメソッドを使用して寸法線を作成
            var dimTotal = CreateLinearDimension(startTotal, endTotal, dimPointTotal, Vector3d.YAxis);
            if (dimTotal != null)
            {
                dimensionsY.Geometries.Add(dimTotal);
            }

            // --- X方向寸法（Y通芯間の距離） ---
            // 原点で水平に作成し、90度回転してから通芯位置へ移動する
            var origin = new Point3d(xGrids[0].Distance * _conversionFactor + xOffset, yGrids[0].Distance * _conversionFactor, 0);

            // 内側の寸法線（各スパンの距離）
            double dimX = dimOffsetX - dimX1;
            // The X-direction chain is built differently: each dimension is drawn horizontally at
            // the world origin, then rotated and moved.
            for (int i = 0; i < yGrids.Count - 1; i++)
            {
                // The segment length comes from the later grid's Span, while its start is placed
                // from the Distance difference below. Consecutive segments line up end to end only
                // when each Span equals the Distance gap.
                double spanDist = yGrids[i + 1].Span * _conversionFactor;
                var start = new Point3d(0, 0, 0);
                var end = new Point3d(spanDist, 0, 0);
                // In the unrotated frame the dimension line lies at Y = dimX, half way along the
                // span.
                var dimPoint = new Point3d(spanDist / 2, dimX, 0);

                var dim = CreateLinearDimension(start, end, dimPoint, Vector3d.YAxis);
                // A failed dimension skips only that span, and the loop goes on to the next pair.
                if (dim == null) continue;

                // The text is the scaled Span with no decimals, the same format as the horizontal
                // chain.
                dim.PlainText = spanDist.ToString("F0");

                // 文字を縦書きにする：Z軸中心に90度回転
                var rotation = Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin);
                // A 90° counterclockwise turn about the world origin maps (x, y) to (−y, x). The
                // span now runs up the Y axis from the origin, and the dimension line moves to X =
                // −dimX.
                dim.Transform(rotation);

                // 回転後に通芯位置へ移動
                var translation = Transform.Translation(new Vector3d(origin.X - dimX, origin.Y + (yGrids[i].Distance - yGrids[0].Distance) * _conversionFactor, 0));
                // After the move, the measured points lie at X = origin.X − dimX and the dimension
                // line at origin.X − 2·dimX. Each segment starts at its lower grid's height above
                // the first Y grid, plus origin.Y.
                dim.Transform(translation);
                dimensionsX.Geometries.Add(dim);
            }

            // 外側の寸法線（全体の距離）
            dimX = dimOffsetX - dimX2;
            // The total uses the Distance range, unlike the chained segments, which use Span.
            double totalLen = (yGrids[yGrids.Count - 1].Distance - yGrids[0].Distance) * _conversionFactor;
            var totalStart = new Point3d(0, 0, 0);
            var totalEnd   = new Point3d(totalLen, 0, 0);
            var totalDimPoint = new Point3d(totalLen / 2, dimX, 0);
            var totalDim = CreateLinearDimension(totalStart, totalEnd, totalDimPoint, Vector3d.YAxis);
            if (totalDim != null)
            {
                // 文字を縦書きにする
                var rotation = Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin);
                // The same rotation and move as the chain are applied, with no Y shift beyond
                // origin.Y, so the total starts at the first Y grid.
                totalDim.Transform(rotation);

                var translation = Transform.Translation(new Vector3d(origin.X - dimX, origin.Y, 0));
                totalDim.Transform(translation);
                // The total keeps its own dimension text. Only the chained segments carry Span
                // text.
                dimensionsX.Geometries.Add(totalDim);
            }
        }

        // ================================================================
        // 寸法線作成ヘルパーメソッド
        // ================================================================
        private LinearDimension CreateLinearDimension(Point3d start, Point3d end, Point3d dimPoint, Vector3d direction)
        {
            // The direction argument is not used; the dimension is always built on the world XY
            // plane from the three points.
            var dim = new LinearDimension(Plane.WorldXY, new Point2d(start.X, start.Y), new Point2d(end.X, end.Y),
                                          new Point2d(dimPoint.X, dimPoint.Y));
            // Every dimension made here gets the converted Dimension_Text_Height. No other style
            // property is set here.
            dim.TextHeight = _settings.Dimension_Text_Height * _conversionFactor;
            // A dimension is returned on every path through this helper; the null checks at the
            // call sites never skip one.
            return dim;
        }

        // ================================================================
        // タイトル生成
        // ================================================================
        private void GenerateTitle(string levelName, PlanLayer layer, double xOffset)
        {
            // The title is the level name followed by a fixed suffix, with no other formatting.
            string title = $"{levelName}伏図";
            // タイトル配置：最左X通芯・最下Y通芯を基準に左下へ配置
            var minYGrids = _data.Grids.Where(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase));
            // Both grid queries are deferred LINQ sequences, enumerated again by Any and by Min
            // below.
            var minXGrids = _data.Grids.Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase));

            // With no grids on an axis, the minimum on that axis defaults to 0, so the title stays
            // near the origin.
            double minY = minYGrids.Any() ? minYGrids.Min(g => g.Distance) * _conversionFactor : 0;
            double minX = minXGrids.Any() ? minXGrids.Min(g => g.Distance) * _conversionFactor : 0;

            // XオフセットとYオフセットをマイナス値（Excel単位）で指定し、変換係数を乗算
            double titleOffsetX = _isExcelMetric ? -3000.0 : -118.11;  // metric=3000mm / imperial=118.11inch
            // The offsets are in spreadsheet units and are scaled together with minX and minY.
            double titleOffsetY = _isExcelMetric ? -3500.0 : -137.80;  // metric=3500mm / imperial=137.80inch
            // Example in metric with a factor of 1: minX 0, minY 0 and xOffset 50000 put the title
            // at (47000, −3500).
            double titleX = xOffset + minX + titleOffsetX * _conversionFactor;
            double titleY = minY + titleOffsetY * _conversionFactor;
            Point3d titlePos = new Point3d(titleX, titleY, 0);
            var plane = new Plane(titlePos, Vector3d.ZAxis);

            // 文字サイズを調整（1.5倍に拡大）
            double titleHeight = _settings.Text_Height_Grid * _conversionFactor * 1.5;
            // The title height is 1.5 times the grid text height. With a grid text height of 500
            // it is 750 before conversion.
            var text = new PlanText(title, titlePos, titleHeight, plane, layer.Name);
            layer.Texts.Add(text);
        }

        // ================================================================
        // 柱生成
        // ================================================================
        private void GenerateColumns(string floor, double xOffset, bool isCurrent, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Floor names must match exactly, including case. Void columns are dropped before any
            // geometry work.
            var columns = _data.Layout_Column
                .Where(c => c.Floor == floor && !c.Is_Void)
                .ToList();

            foreach (var column in columns)
            {
                // The try covers everything for one column, so a failure on one column never stops
                // the others.
                try
                {
                    var pos = _gridSystem.GetIntersection(column.Grid_Intersection);
                    // Intersections come back unscaled and offsets are in spreadsheet units, so
                    // both are converted before xOffset is added. pos is a Point3d copy, so
                    // changing it does not affect the grid system.
                    pos.X = pos.X * _conversionFactor + column.Offset_X * _conversionFactor + xOffset;
                    pos.Y = pos.Y * _conversionFactor + column.Offset_Y * _conversionFactor;
                    // Z is forced to 0 so the plan is flat whatever height the intersection
                    // carries.
                    pos.Z = 0;

                    // A column is skipped when its type is unknown or not a column catalog. It is
                    // also skipped when Type_ID is null, because TryGetValue throws and the catch
                    // ends that column.
                    if (!_catalogCache.TryGetValue(column.Type_ID, out var catalog) || catalog is not ColumnCatalog colCatalog)
                        continue;

                    // 断面図形を生成（軸回転を適用）
                    string sectionProfile = MB_CatalogHelper.GetColumnSectionProfile(colCatalog);
                    // A null or unrecognised shape type skips every named branch below and is
                    // drawn as a plain rectangle.
                    string shapeType = MB_CatalogHelper.GetColumnShapeType(colCatalog);

                    // Each shape helper returns its own list, replacing this one. Only the
                    // rectangle branch adds to it.
                    var curves = new List<NurbsCurve>();

                    // Shape types compare case-insensitively, so "box" and "BOX" both select the
                    // box section.
                    if (shapeType != null && shapeType.Equals("H", StringComparison.OrdinalIgnoreCase))
                    {
                        // H形鋼：上下フランジ + ウェブ
                        curves = CreateHColumnShape(pos, sectionProfile, column.Rotation);
                    }
                    else if (shapeType != null && shapeType.Equals("Box", StringComparison.OrdinalIgnoreCase))
                    {
                        // 角形鋼管：外側矩形 + 内側矩形
                        curves = CreateBoxColumnShape(pos, sectionProfile, column.Rotation);
                    }
                    else if (shapeType != null && shapeType.Equals("Pipe", StringComparison.OrdinalIgnoreCase))
                    {
                        // 丸形鋼管：外側円 + 内側円
                        curves = CreatePipeColumnShape(pos, sectionProfile, column.Rotation);
                    }
                    else if (shapeType != null && shapeType.Equals("C", StringComparison.OrdinalIgnoreCase))
                    {
                        // 溝形鋼
                        curves = CreateCColumnShape(pos, sectionProfile, column.Rotation);
                    }
                    else if (shapeType != null && shapeType.Equals("L", StringComparison.OrdinalIgnoreCase))
                    {
                        // 山形鋼：L形状
                        curves = CreateLColumnShape(pos, sectionProfile, column.Rotation);
                    }
                    else
                    {
                        // 矩形（RC / Rect / SRC）
                        double width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
                        double depth = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);
                        // Width and depth are parsed in spreadsheet units and scaled here.
                        // Rotation is in degrees about the column center.
                        var rect = CreateRotatedRectangle(pos, width * _conversionFactor, depth * _conversionFactor, column.Rotation);
                        curves.Add(rect.ToNurbsCurve());
                    }

                    // 断面図形を描画
                    foreach (var curve in curves)
                    {
                        // The outlines are added before any hatch, in the same layer. A
                        // below-level column stops after this loop, so only its outline appears.
                        geomLayer.Geometries.Add(curve);
                    }

                    // ハッチングを追加（現行のみ）
                    if (isCurrent && curves.Count > 0)
                    {
                        // An H section is three separate closed rectangles, so each gets its own
                        // hatch. The box and pipe types hatch only the ring between curves[0] and
                        // curves[1]. If no inner curve was produced, they get no hatch.
                        if (shapeType != null && shapeType.Equals("H", StringComparison.OrdinalIgnoreCase))
                        {
                            // H形鋼：各カーブにハッチング
                            foreach (var curve in curves)
                            {
                                var hatch = CreateHatch(curve);
                                if (hatch != null)
                                {
                                    geomLayer.Geometries.Add(hatch);
                                }
                            }
                        }
                        else if (shapeType != null && shapeType.Equals("Box", StringComparison.OrdinalIgnoreCase))
                        {
                            // 角形鋼管：外側-内側のリング形状でハッチング
                            if (curves.Count >= 2)
                            {
                                var hatch = CreateRingHatch(curves[0], curves[1]);
                                if (hatch != null)
                                {
                                    geomLayer.Geometries.Add(hatch);
                                }
                            }
                        }
                        else if (shapeType != null && shapeType.Equals("Pipe", StringComparison.OrdinalIgnoreCase))
                        {
                            // 丸形鋼管：外側-内側のリング形状でハッチング
                            if (curves.Count >= 2)
                            {
                                var hatch = CreateRingHatch(curves[0], curves[1]);
                                if (hatch != null)
                                {
                                    geomLayer.Geometries.Add(hatch);
                                }
                            }
                        }
                        else if (shapeType != null && shapeType.Equals("C", StringComparison.OrdinalIgnoreCase))
                        {
                            // 溝形鋼：外形をそのままハッチング
                            var hatch = CreateHatch(curves[0]);
                            if (hatch != null)
                            {
                                geomLayer.Geometries.Add(hatch);
                            }
                        }
                        else if (shapeType != null && shapeType.Equals("L", StringComparison.OrdinalIgnoreCase))
                        {
                            // 山形鋼：L形状をそのままハッチング
                            var hatch = CreateHatch(curves[0]);
                            if (hatch != null)
                            {
                                geomLayer.Geometries.Add(hatch);
                            }
                        }
                        else
                        {
                            // 矩形（RC / Rect / SRC）をハッチング
                            var hatch = CreateHatch(curves[0]);
                            // The rectangle branch produced exactly one closed curve, which is
                            // hatched whole.
                            if (hatch != null)
                            {
                                geomLayer.Geometries.Add(hatch);
                            }
                        }
                    }

                    // ラベル表示（現行のみ、柱の右側）
                    if (isCurrent)
                    {
                        double width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
                        // Width and depth are parsed again from the same profile, because the
                        // shape branches above keep theirs local.
                        double depth = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);
                        // The label anchor uses the parsed width and depth as a rectangle for
                        // every shape type. For pipes and angles this is an approximation of the
                        // real outline.
                        var rotatedCorners = GetRectangleCorners(pos, width * _conversionFactor, depth * _conversionFactor, column.Rotation);

                        // 右側(Max X)寄りのコーナー
                        var rightMost = rotatedCorners.OrderByDescending(p => p.X).ThenByDescending(p => p.Y).First();

                        // Columns get a fixed sideways gap of 400 mm or 15.75 in, in spreadsheet
                        // units. Posts below use no X gap.
                        double labelMm = _isExcelMetric ? 400.0 : 15.75;  // metric=400mm / imperial=15.75inch Label offset
                        // X方向は固定オフセット、Y方向はLabel_Offset_Columnを加算。
                        Point3d labelPos = new Point3d(
                            rightMost.X + labelMm * _conversionFactor,
                            rightMost.Y + _settings.Label_Offset_Column * _conversionFactor,
                            rightMost.Z);

                        // Example in metric with a factor of 1: a 600 × 600 column at (0,0) with
                        // rotation 0 has corners at ±300. The rightmost-then-highest corner is
                        // (300,300), so the label sits at (700, 300 + Label_Offset_Column).
                        var plane = new Plane(labelPos, Vector3d.ZAxis);
                        // GetDisplayLabel shows the catalog Mark when one is set, otherwise the
                        // Type_ID.
                        var text = new PlanText(GetDisplayLabel(column.Type_ID), labelPos, _settings.Text_Height_Member * _conversionFactor, plane, labelLayer.Name);
                        labelLayer.Texts.Add(text);
                    }
                }
                catch (Exception)
                {
                    // Any exception for one column skips only that column. Outlines or hatches
                    // already added for it stay in the layer.
                    continue;
                }
            }
        }

        // ================================================================
        // 間柱生成
        // ================================================================
        private void GeneratePosts(string floor, double xOffset, bool isCurrent, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Posts are filtered like columns: exact floor name and not void.
            var posts = _data.Layout_Post
                .Where(p => p.Floor == floor && !p.Is_Void)
                .ToList();

            foreach (var post in posts)
            {
                try
                {
                    var pos = _gridSystem.GetIntersection(post.Grid_Intersection);
                    // Posts use Position_X and Position_Y as their offsets, while columns use
                    // Offset_X and Offset_Y. A new Point3d is built here instead of changing the
                    // intersection.
                    var adjustedPos = new Point3d(
                        pos.X * _conversionFactor + post.Position_X * _conversionFactor + xOffset,
                        pos.Y * _conversionFactor + post.Position_Y * _conversionFactor,
                        0
                    );

                    // The catalog check comes after the position math, so a bad intersection fails
                    // first, in the catch.
                    if (!_catalogCache.TryGetValue(post.Type_ID, out var catalog) || catalog is not PostCatalog postCatalog)
                        continue;

                    // 断面図形を生成（軸回転を適用）
                    string sectionProfile = MB_CatalogHelper.GetPostSectionProfile(postCatalog);
                    // The post catalog has its own profile and shape helpers, but the shape
                    // branches below are the same as for columns.
                    string shapeType = MB_CatalogHelper.GetPostShapeType(postCatalog);

                    // As with columns, only the rectangle branch adds to this list. The other
                    // branches replace it with the helper's result.
                    var curves = new List<NurbsCurve>();

                    if (shapeType != null && shapeType.Equals("H", StringComparison.OrdinalIgnoreCase))
                    {
                        // H形鋼：上下フランジ + ウェブ
                        curves = CreateHColumnShape(adjustedPos, sectionProfile, post.Rotation);
                    }
                    else if (shapeType != null && shapeType.Equals("Box", StringComparison.OrdinalIgnoreCase))
                    {
                        // 角形鋼管：外側矩形 + 内側矩形
                        curves = CreateBoxColumnShape(adjustedPos, sectionProfile, post.Rotation);
                    }
                    else if (shapeType != null && shapeType.Equals("Pipe", StringComparison.OrdinalIgnoreCase))
                    {
                        // 丸形鋼管：外側円 + 内側円
                        curves = CreatePipeColumnShape(adjustedPos, sectionProfile, post.Rotation);
                    }
                    else if (shapeType != null && shapeType.Equals("C", StringComparison.OrdinalIgnoreCase))
                    {
                        // 溝形鋼
                        curves = CreateCColumnShape(adjustedPos, sectionProfile, post.Rotation);
                    }
                    else if (shapeType != null && shapeType.Equals("L", StringComparison.OrdinalIgnoreCase))
                    {
                        // 山形鋼：L形状
                        curves = CreateLColumnShape(adjustedPos, sectionProfile, post.Rotation);
                    }
                    else
                    {
                        // 矩形（W / RC / Rect / SRC）
                        double width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
                        double depth = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);
                        var rect = CreateRotatedRectangle(adjustedPos, width * _conversionFactor, depth * _conversionFactor, post.Rotation);
                        // The rectangle branch is also the fallback for an unknown or null shape
                        // type.
                        curves.Add(rect.ToNurbsCurve());
                    }

                    // 断面図形を描画
                    foreach (var curve in curves)
                    {
                        // Below-level posts stop after their outlines, like columns, because the
                        // hatch and label blocks require isCurrent.
                        geomLayer.Geometries.Add(curve);
                    }

                    // ハッチングを追加（現行のみ）
                    if (isCurrent && curves.Count > 0)
                    {
                        if (shapeType != null && shapeType.Equals("H", StringComparison.OrdinalIgnoreCase))
                        {
                            // H形鋼：各カーブにハッチング
                            foreach (var curve in curves)
                            {
                                var hatch = CreateHatch(curve);
                                if (hatch != null)
                                {
                                    geomLayer.Geometries.Add(hatch);
                                }
                            }
                        }
                        else if (shapeType != null && shapeType.Equals("Box", StringComparison.OrdinalIgnoreCase))
                        {
                            // 角形鋼管：外側-内側のリング形状でハッチング
                            if (curves.Count >= 2)
                            {
                                var hatch = CreateRingHatch(curves[0], curves[1]);
                                if (hatch != null)
                                {
                                    geomLayer.Geometries.Add(hatch);
                                }
                            }
                        }
                        else if (shapeType != null && shapeType.Equals("Pipe", StringComparison.OrdinalIgnoreCase))
                        {
                            // 丸形鋼管：外側-内側のリング形状でハッチング
                            if (curves.Count >= 2)
                            {
                                var hatch = CreateRingHatch(curves[0], curves[1]);
                                if (hatch != null)
                                {
                                    geomLayer.Geometries.Add(hatch);
                                }
                            }
                        }
                        else if (shapeType != null && shapeType.Equals("C", StringComparison.OrdinalIgnoreCase))
                        {
                            // 溝形鋼：外形をそのままハッチング
                            var hatch = CreateHatch(curves[0]);
                            if (hatch != null)
                            {
                                geomLayer.Geometries.Add(hatch);
                            }
                        }
                        else if (shapeType != null && shapeType.Equals("L", StringComparison.OrdinalIgnoreCase))
                        {
                            // 山形鋼：L形状をそのままハッチング
                            var hatch = CreateHatch(curves[0]);
                            if (hatch != null)
                            {
                                geomLayer.Geometries.Add(hatch);
                            }
                        }
                        else
                        {
                            // 矩形（RC / Rect / SRC）をハッチング
                            var hatch = CreateHatch(curves[0]);
                            if (hatch != null)
                            {
                                geomLayer.Geometries.Add(hatch);
                            }
                        }
                    }

                    // ラベル表示（現行のみ、間柱の右側コーナー基準）
                    if (isCurrent)
                    {
                        double postWidth = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
                        double postDepth = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);
                        // Posts use the same rectangle approximation as columns to find the label
                        // corner, whatever their real shape.
                        var rotatedCorners = GetRectangleCorners(adjustedPos, postWidth * _conversionFactor, postDepth * _conversionFactor, post.Rotation);

                        // Ties on X go to the higher corner, so an unrotated post labels at its
                        // top-right corner.
                        var rightMost = rotatedCorners.OrderByDescending(p => p.X).ThenByDescending(p => p.Y).First();

                        // Posts add no sideways gap, only the Label_Offset_Column lift, so the
                        // label starts right at the corner's X.
                        Point3d labelPos = new Point3d(
                            rightMost.X,
                            rightMost.Y + _settings.Label_Offset_Column * _conversionFactor,
                            rightMost.Z);

                        var plane = new Plane(labelPos, Vector3d.ZAxis);
                        // Post labels use GetDisplayLabel like columns, so a catalog Mark replaces
                        // the Type_ID.
                        var text = new PlanText(GetDisplayLabel(post.Type_ID), labelPos, _settings.Text_Height_Member * _conversionFactor, plane, labelLayer.Name);
                        labelLayer.Texts.Add(text);
                    }
                }
                catch (Exception)
                {
                    // A post that throws is skipped. Geometry already added for it stays.
                    continue;
                }
            }
        }

        // ================================================================
        // 大梁生成
        // ================================================================
        private void GenerateMainBeams(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Main beams are filtered by exact floor name and Is_Void, the same rule as columns.
            var beams = _data.Layout_MainBeam
                .Where(b => b.Floor == floor && !b.Is_Void)
                .ToList();

            foreach (var beam in beams)
            {
                try
                {
                    // Both ends must resolve; if either lookup throws, the whole beam is skipped
                    // in the catch.
                    var start = _gridSystem.GetIntersection(beam.Start_Grid);
                    var end = _gridSystem.GetIntersection(beam.End_Grid);

                    // Each end gets its own offset in spreadsheet units before xOffset, so a beam
                    // can be shifted off the grid at one end only.
                    start.X = start.X * _conversionFactor + beam.Offset_Start_X * _conversionFactor + xOffset;
                    start.Y = start.Y * _conversionFactor + beam.Offset_Start_Y * _conversionFactor;
                    start.Z = 0;
                    end.X = end.X * _conversionFactor + beam.Offset_End_X * _conversionFactor + xOffset;
                    end.Y = end.Y * _conversionFactor + beam.Offset_End_Y * _conversionFactor;
                    end.Z = 0;

                    // The catalog check comes after the position math, so a bad intersection and
                    // an unknown type both end in no drawing.
                    if (!_catalogCache.TryGetValue(beam.Type_ID, out var catalog) || catalog is not MainBeamCatalog mainCatalog)
                        continue;

                    List<NurbsCurve> outlines;
                    // A null section count defaults to "1", which selects the uniform outline.
                    string numOfSections = mainCatalog.Number_Of_Sections ?? "1";

                    // 材質に応じた断面プロファイルを取得
                    string sectionProfile = MB_CatalogHelper.GetMainBeamSectionProfile(mainCatalog);
                    // A null ShapeType_RC becomes "Rect". Null S or W shapes are passed through as
                    // null to the width parser.
                    string shapeType = mainCatalog.Member_Type == "S" ? mainCatalog.ShapeType_S : (mainCatalog.Member_Type == "W" ? mainCatalog.ShapeType_W : mainCatalog.ShapeType_RC ?? "Rect");
                    // This width stays in spreadsheet units. It is scaled when passed to
                    // CreateBeamOutlines and is also used unscaled in the label offset.
                    double width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);

                    // 両端柱幅を取得（大梁方向の柱幅を使用）
                    var beamDir = (end - start);
                    // The direction is taken after xOffset has been added to both ends, which
                    // cancels in the difference. It feeds the column-width projection and not the
                    // outline itself.
                    beamDir.Unitize();

                    // 端点の下階柱幅を取得
                    string lowerFloor = GetLowerFloor(floor);
                    // Trim widths are looked up on the floor below by intersection name only; the
                    // beam's end offsets are not considered. No matching column or post gives 0,
                    // which leaves that end untrimmed.
                    double startColumnWidth = GetColumnWidthAtGrid(beam.Start_Grid, lowerFloor, beamDir);
                    double endColumnWidth = GetColumnWidthAtGrid(beam.End_Grid, lowerFloor, beamDir);

                    // Number_Of_Sections is compared as a string. Only exactly "1" (or a null that
                    // defaults to "1") gives a uniform beam; any other text goes to the tapered
                    // path.
                    if (numOfSections == "1")
                    {
                        // 等幅大梁
                        outlines = CreateBeamOutlines(start, end, width * _conversionFactor, startColumnWidth, endColumnWidth);
                    }
                    else
                    {
                        // 変断面大梁
                        outlines = CreateTaperedBeamOutlines(start, end, mainCatalog, beam, startColumnWidth, endColumnWidth);
                    }

                    // A uniform beam contributes two open edge lines. A tapered beam contributes
                    // two, six or none, depending on its section count.
                    geomLayer.Geometries.AddRange(outlines);

                    // ラベルを梁の脇に配置（大梁の幅の2倍を基準にオフセット）
                    var labelOffset = _settings.Text_Offset_Beam + width * 2 - _settings.Text_Height_Member;
                    // Example before conversion: Text_Offset_Beam 200, width 300 and text height
                    // 250 give 200 + 600 − 250 = 550 from the beam axis.
                    var labelPos = CreateBeamLabelPlane(start, end, labelOffset * _conversionFactor);
                    var labelCenter = labelPos.Item1;
                    var labelPlane = labelPos.Item2;
                    // Main beam labels use GetDisplayLabel, so a catalog Mark replaces the
                    // Type_ID.
                    var text = new PlanText(GetDisplayLabel(beam.Type_ID), labelCenter, _settings.Text_Height_Member * _conversionFactor, labelPlane, labelLayer.Name);
                    labelLayer.Texts.Add(text);
                }
                catch (Exception)
                {
                    // A beam that throws is skipped. Geometry added before the failure stays.
                    continue;
                }
            }
        }

        // ================================================================
        // 小梁生成
        // ================================================================
        private void GenerateSecondaryBeams(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Secondary beams are area-based: each record divides one grid bay into parallel beam
            // lines.
            var beams = _data.Layout_SecondaryBeam
                .Where(b => b.Floor == floor && !b.Is_Void)
                .ToList();

            // Each beam record can produce several lines, one per division, each with its own
            // type.
            foreach (var beam in beams)
            {
                try
                {
                    // Spans から型式の配列を作る
                    string[] typeIds = beam.Spans != null
                        ? beam.Spans.OrderBy(s => s.Span_Index).Select(s => s.Type_ID ?? "").ToArray()
                        : new string[0];

                    // 型式数が分割数に満たなければ省略
                    if (beam.Division == 0) continue;
                    // The beam continues only when there are at least Division types. A shorter
                    // list skips the whole beam.
                    int expected = beam.Division;
                    if (typeIds.Length != expected && typeIds.Length < expected) continue;

                    // エリア座標（矩形）
                    var area = _gridSystem.ParseAreaCode(beam.Area_Code);

                    // 小梁の分割線（始点・終点）
                    var dividedSegments = new List<(Point3d, Point3d)>();

                    // 区画の角にノードオフセットがあれば四辺形で分割、なければ矩形近似
                    MB_GridGeometry.GridQuad mainQuad = new MB_GridGeometry.GridQuad();
                    // A quad is used only when an area corner has a node offset and the quad can
                    // be built. Otherwise the axis-aligned rectangle from ParseAreaCode is used,
                    // even if a node offset exists but TryGetAreaQuad failed.
                    bool isGW = _gridSystem.AreaTouchesNodeOffset(beam.Area_Code)
                        && _gridSystem.TryGetAreaQuad(beam.Area_Code, out mainQuad);
                    // isGW selects the quad-based lines that follow skewed bay edges. Otherwise
                    // the lines are axis-aligned in the rectangle.
                    if (isGW)
                    {
                        // 四辺形基準の分割線
                        var mainQ = mainQuad.Scaled(_conversionFactor);
                        // Direction "X" means the lines run along X and are spaced out in Y. A
                        // Direction that is neither X nor Y produces no lines and nothing is
                        // drawn.
                        if (beam.Direction.EqualsIgnoreCase("X"))
                        {
                            double minV = area.Y.Min * _conversionFactor;
                            // The rectangle's Y range is used only to turn division positions into
                            // ratios. The quad supplies the actual line ends.
                            double maxV = area.Y.Max * _conversionFactor;
                            foreach (var d in MB_GridGeometry.DivisionPositionsByRatio(minV, maxV, beam.Division))
                            {
                                // Division positions are computed on the rectangle's bounds and
                                // then turned into a 0..1 ratio. The quad line at that ratio
                                // follows the skewed edges instead of a straight constant-Y line.
                                double vRatio = maxV > minV ? (d - minV) / (maxV - minV) : 0;
                                // The quad was scaled before this, so ln is already in model
                                // units. xOffset is still to be added in the drawing loop.
                                var ln = mainQ.SpanLineAtV(vRatio);
                                dividedSegments.Add((
                                    new Point3d(ln.Item1.Item1, ln.Item1.Item2, 0),
                                    new Point3d(ln.Item2.Item1, ln.Item2.Item2, 0)));
                            }
                        }
                        else if (beam.Direction.EqualsIgnoreCase("Y"))
                        {
                            // For "Y" the division positions run across the bay's X range, and
                            // SpanLineAtU gives lines running along V.
                            double minU = area.X.Min * _conversionFactor;
                            double maxU = area.X.Max * _conversionFactor;
                            foreach (var d in MB_GridGeometry.DivisionPositionsByRatio(minU, maxU, beam.Division))
                            {
                                double uRatio = maxU > minU ? (d - minU) / (maxU - minU) : 0;
                                var ln = mainQ.SpanLineAtU(uRatio);
                                dividedSegments.Add((
                                    new Point3d(ln.Item1.Item1, ln.Item1.Item2, 0),
                                    new Point3d(ln.Item2.Item1, ln.Item2.Item2, 0)));
                            }
                        }
                    }
                    else
                    {
                        // 矩形近似分割
                        if (beam.Direction.EqualsIgnoreCase("X"))
                        {
                            // Each X-direction line runs the full bay width, from X.Min to X.Max,
                            // at a division height d.
                            double startX = area.X.Min * _conversionFactor;
                            double endX = area.X.Max * _conversionFactor;
                            double stripMinY = area.Y.Min * _conversionFactor;
                            double stripMaxY = area.Y.Max * _conversionFactor;
                            // The ratio-based positions from MB_GridGeometry are already scaled,
                            // because the bounds passed in were scaled.
                            foreach (var d in MB_GridGeometry.DivisionPositionsByRatio(stripMinY, stripMaxY, beam.Division))
                                dividedSegments.Add((new Point3d(startX, d, 0), new Point3d(endX, d, 0)));
                        }
                        else if (beam.Direction.EqualsIgnoreCase("Y"))
                        {
                            // Y-direction lines run the full bay height at each division position
                            // d along X.
                            double startY = area.Y.Min * _conversionFactor;
                            double endY = area.Y.Max * _conversionFactor;
                            double stripMinX = area.X.Min * _conversionFactor;
                            double stripMaxX = area.X.Max * _conversionFactor;
                            foreach (var d in MB_GridGeometry.DivisionPositionsByRatio(stripMinX, stripMaxX, beam.Division))
                                dividedSegments.Add((new Point3d(d, startY, 0), new Point3d(d, endY, 0)));
                        }
                    }

                    // idx walks typeIds in step with the segment list, so the n-th line in
                    // division order takes the n-th span's type.
                    int idx = 0;
                    foreach (var (start, end) in dividedSegments)
                    {
                        // 型式は分割線ごとに Spans から順に取得
                        string typeId = typeIds[idx].Trim();

                        // An unknown or non-secondary catalog type still advances idx, so the
                        // following lines keep their own types rather than shifting down by one.
                        if (!_catalogCache.TryGetValue(typeId, out var catalog) || catalog is not SecondaryBeamCatalog secCatalog) { idx++; continue; }

                        // The profile and shape type come from the secondary catalog, using the
                        // same member-type rule as main beams.
                        string stickProfile = MB_CatalogHelper.GetSecondaryBeamSectionProfile(secCatalog);
                        // Member_Type is compared case-sensitively, and anything other than "S" or
                        // "W" reads the RC shape, defaulting to "Rect".
                        string stickShapeType = secCatalog.Member_Type == "S" ? secCatalog.ShapeType_S : (secCatalog.Member_Type == "W" ? secCatalog.ShapeType_W : secCatalog.ShapeType_RC ?? "Rect");
                        double width = MB_CatalogHelper.ParseWidthWithShapeType(stickShapeType, stickProfile);

                        // xOffset is added only here, because the segment points were built
                        // without it in both branches.
                        var adjustedStart = new Point3d(start.X + xOffset, start.Y, 0);
                        var adjustedEnd = new Point3d(end.X + xOffset, end.Y, 0);

                        // Secondary beams are not trimmed at columns; the outline runs to the
                        // segment ends.
                        var outlines = CreateBeamOutlines(adjustedStart, adjustedEnd, width * _conversionFactor);
                        geomLayer.Geometries.AddRange(outlines);

                        // ラベルは梁幅に固定オフセットを加えた位置に配置
                        double smallOffsetMm = _isExcelMetric ? 100.0 : 3.94;  // metric=100mm / imperial=3.94inch
                        // The label is pushed past the beam width by Text_Offset_Beam plus a fixed
                        // gap. The gap is 100 in metric or 3.94 in imperial, both in spreadsheet
                        // units. Half the text height is subtracted so the text sits closer to the
                        // beam. The sum is converted once at the call below.
                        var labelOffset = _settings.Text_Offset_Beam + width - _settings.Text_Height_Member / 2 + smallOffsetMm;
                        // Example in metric before conversion: Text_Offset_Beam 200, width 150 and
                        // text height 250 give 200 + 150 − 125 + 100 = 325 from the axis.
                        var labelPos = CreateBeamLabelPlane(adjustedStart, adjustedEnd, labelOffset * _conversionFactor);
                        var labelCenter = labelPos.Item1;
                        var labelPlane = labelPos.Item2;
                        // Secondary beam labels show the trimmed Type_ID as written, not a catalog
                        // Mark.
                        var text = new PlanText(typeId, labelCenter, _settings.Text_Height_Member * _conversionFactor, labelPlane, labelLayer.Name);
                        labelLayer.Texts.Add(text);

                        idx++;
                    }
                }
                catch (Exception)
                {
                    // One beam failing, for example on an unparsable area code, skips every line
                    // of that beam, including lines not yet drawn.
                    continue;
                }
            }
        }

        // ================================================================
        // 三梁生成（小梁で分割された帯をさらに分割する梁）
        // ================================================================
        private void GenerateTertiaryBeams(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Tertiary beams need their parent secondary beams, so both lists must exist.
            if (_data.Layout_TertiaryBeam == null || _data.Layout_SecondaryBeam == null) return;
            var beams = _data.Layout_TertiaryBeam.Where(b => b.Floor == floor && !b.Is_Void).ToList();
            // Only tertiary beams on this floor count, but the parent lookup below searches every
            // secondary beam.
            if (beams.Count == 0) return;
            // Instance_ID → 小梁 の対応表
            var secByInstance = _data.Layout_SecondaryBeam
                .Where(sb => !string.IsNullOrWhiteSpace(sb.Instance_ID))
                .GroupBy(sb => sb.Instance_ID)
                .ToDictionary(g => g.Key, g => g.First());

            // Each tertiary beam divides one strip of its parent secondary beam's area.
            foreach (var tb in beams)
            {
                // Division 0 is rejected before the try, so such a record produces no beams.
                if (tb.Division == 0) continue;
                try
                {
                    // 親の小梁（Instance_IDで引く／無ければ区画・方向で辿る）
                    LayoutSecondaryBeam parent = null;
                    // The parent is looked up by Instance_ID first. Only when no Instance_ID match
                    // exists does it fall back to the first secondary beam with the same floor,
                    // area code and direction, compared case-insensitively. If several beams
                    // match, the earliest in the list wins.
                    if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID) && secByInstance.TryGetValue(tb.Parent_Instance_ID, out var p))
                        parent = p;
                    else
                        parent = _data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                            string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
                    // A tertiary beam with no resolvable parent draws nothing.
                    if (parent == null) continue;

                    var area = _gridSystem.ParseAreaCode(parent.Area_Code);
                    // The parent span number is clamped to at least 1, so a zero or negative
                    // Parent_Span_Index falls back to the first strip. It is 1-based: k=1 covers
                    // the range from Y.Min to Y.Min+step.
                    int k = Math.Max(1, tb.Parent_Span_Index);     // 親スパン番号（1始まり）
                    // A parent Division of 0 or less still counts as 1, giving two strips.
                    int nParent = Math.Max(1, parent.Division);    // 親を割る数

                    // 親小梁で分割された帯（矩形）を求める
                    double stripMinU, stripMaxU, stripMinV, stripMaxV;
                    // Any parent Direction other than "X", including unknown text, takes the U
                    // branch below.
                    if (parent.Direction.EqualsIgnoreCase("X"))
                    {
                        // A parent secondary beam with Division n cuts its area into n+1 equal
                        // strips. For example, a 6000 area with Division 2 gives step 2000, and
                        // k=2 gives the strip from 2000 to 4000 relative to area.Y.Min. These
                        // values are still in spreadsheet units; the conversion factor is applied
                        // later.
                        double step = (area.Y.Max - area.Y.Min) / (nParent + 1);
                        stripMinV = area.Y.Min + (k - 1) * step;
                        stripMaxV = area.Y.Min + k * step;
                        stripMinU = area.X.Min;
                        stripMaxU = area.X.Max;
                    }
                    else
                    {
                        // This mirrors the X case along the U axis. The strip spans the whole area
                        // height and 1/(nParent+1) of its width.
                        double step = (area.X.Max - area.X.Min) / (nParent + 1);
                        stripMinU = area.X.Min + (k - 1) * step;
                        stripMaxU = area.X.Min + k * step;
                        stripMinV = area.Y.Min;
                        stripMaxV = area.Y.Max;
                    }

                    // 親区画が四辺形なら、親スパンのサブ四辺形を基準に分割する
                    MB_GridGeometry.GridQuad parentQuad = new MB_GridGeometry.GridQuad();
                    // The quad path applies only when the parent's area touches a node offset and
                    // a quad can be built. Otherwise the strip rectangle is used.
                    bool parentGW = _gridSystem.AreaTouchesNodeOffset(parent.Area_Code)
                        && _gridSystem.TryGetAreaQuad(parent.Area_Code, out parentQuad);

                    MB_GridGeometry.GridQuad parentSubQuad = new MB_GridGeometry.GridQuad();
                    if (parentGW)
                    {
                        // SubQuadV and SubQuadU take a 0-based index, so k-1 is passed. The
                        // division count is nParent, which matches the strip split above when both
                        // split into nParent+1 parts.
                        parentSubQuad = parent.Direction.EqualsIgnoreCase("X")
                            ? parentQuad.SubQuadV(nParent, k - 1)
                            : parentQuad.SubQuadU(nParent, k - 1);
                    }

                    // Division was checked as nonzero above, so this only lifts a negative
                    // Division to 1.
                    int m = Math.Max(1, tb.Division);      // 割る数
                    var spansOfParent = (tb.Spans ?? new List<SpanEntry>()).OrderBy(s => s.Span_Index).ToList();
                    // Segment points here are in model units without xOffset, which is added in
                    // the drawing loop.
                    var dividedSegments = new List<(Point3d, Point3d)>();
                    if (parentGW)
                    {
                        // The sub-quad is scaled once, and the ratio lines taken from it are in
                        // model units.
                        var pqScaled = parentSubQuad.Scaled(_conversionFactor);
                        // A tertiary Direction other than "X" goes to the U branch, so unknown
                        // text still draws lines; secondary beams draw nothing in that case.
                        if (tb.Direction.EqualsIgnoreCase("X"))
                        {
                            // stripMinV and stripMaxV are unscaled, and so is v. The ratio
                            // computed from them is unit-free, so it can be applied to the already
                            // scaled pqScaled. Mixing scaled and unscaled values here would still
                            // give a correct ratio, because both ends share the same units.
                            foreach (double v in MB_GridGeometry.DivisionPositionsByStep(stripMinV, stripMaxV, m))
                            {
                                // A zero-width strip would divide by zero. The ratio falls back to
                                // 0, which places the line on the first edge of the sub-quad.
                                double curV = stripMaxV > stripMinV ? (v - stripMinV) / (stripMaxV - stripMinV) : 0;
                                var ln = pqScaled.SpanLineAtV(curV);
                                dividedSegments.Add((new Point3d(ln.Item1.Item1, ln.Item1.Item2, 0),
                                                     new Point3d(ln.Item2.Item1, ln.Item2.Item2, 0)));
                            }
                        }
                        else
                        {
                            // This mirrors the V case: positions along the strip's U range become
                            // ratios across the sub-quad.
                            foreach (double u in MB_GridGeometry.DivisionPositionsByStep(stripMinU, stripMaxU, m))
                            {
                                double curU = stripMaxU > stripMinU ? (u - stripMinU) / (stripMaxU - stripMinU) : 0;
                                var ln = pqScaled.SpanLineAtU(curU);
                                dividedSegments.Add((new Point3d(ln.Item1.Item1, ln.Item1.Item2, 0),
                                                     new Point3d(ln.Item2.Item1, ln.Item2.Item2, 0)));
                            }
                        }
                    }
                    else
                    {
                        // 矩形近似：等分
                        if (tb.Direction.EqualsIgnoreCase("X"))
                        {
                            // In the rectangular path the strip bounds are unscaled, so each
                            // endpoint and each division position is multiplied by the conversion
                            // factor individually.
                            double startX = stripMinU * _conversionFactor, endX = stripMaxU * _conversionFactor;
                            // Each X-direction line runs the full strip width at a division
                            // height.
                            foreach (var v in MB_GridGeometry.DivisionPositionsByStep(stripMinV, stripMaxV, m))
                            { double vPos = v * _conversionFactor; dividedSegments.Add((new Point3d(startX, vPos, 0), new Point3d(endX, vPos, 0))); }
                        }
                        else
                        {
                            double minY = stripMinV * _conversionFactor, maxY = stripMaxV * _conversionFactor;
                            // Y-direction lines run the full strip height at each U division.
                            foreach (var u in MB_GridGeometry.DivisionPositionsByStep(stripMinU, stripMaxU, m))
                            { double uPos = u * _conversionFactor; dividedSegments.Add((new Point3d(uPos, minY, 0), new Point3d(uPos, maxY, 0))); }
                        }
                    }

                    // 型式は分割線ごとに Spans から順に取得（不足分は最後の型式を繰り返す）
                    for (int seg = 0; seg < dividedSegments.Count; seg++)
                    {
                        // Segments are visited in the order the division helper produced them,
                        // which is also the order types are assigned.
                        var (s, e) = dividedSegments[seg];
                        // Spans are sorted by Span_Index, and the n-th division line takes the
                        // n-th span's type. When there are fewer spans than lines, the last span's
                        // type is reused. A blank type skips only that line; the loop continues.
                        string tid = seg < spansOfParent.Count
                            ? (spansOfParent[seg].Type_ID?.Trim() ?? "")
                            : (spansOfParent.Count > 0 ? (spansOfParent[spansOfParent.Count - 1].Type_ID?.Trim() ?? "") : "");
                        if (string.IsNullOrWhiteSpace(tid)) continue;
                        // Tertiary beams use secondary-beam catalog entries. A type of any other
                        // kind skips that line.
                        if (!_catalogCache.TryGetValue(tid, out var c) || c is not SecondaryBeamCatalog sc) continue;
                        string prof = MB_CatalogHelper.GetSecondaryBeamSectionProfile(sc);
                        // The shape type is chosen by the same member-type rule as for secondary
                        // beams.
                        string st = sc.Member_Type == "S" ? sc.ShapeType_S : (sc.Member_Type == "W" ? sc.ShapeType_W : sc.ShapeType_RC ?? "Rect");
                        double w = MB_CatalogHelper.ParseWidthWithShapeType(st, prof);
                        // xOffset is applied here for both the quad and the rectangle paths.
                        var adjS = new Point3d(s.X + xOffset, s.Y, 0);
                        var adjE = new Point3d(e.X + xOffset, e.Y, 0);
                        // Like secondary beams, tertiary beams are drawn as two open edges with no
                        // column trim.
                        geomLayer.Geometries.AddRange(CreateBeamOutlines(adjS, adjE, w * _conversionFactor));
                        double labelOffsetMm = _isExcelMetric ? 100.0 : 3.94;  // metric=100mm / imperial=3.94inch
                        // The label offset uses the same formula and fixed gap as secondary beams,
                        // so both kinds line up.
                        var lp = CreateBeamLabelPlane(adjS, adjE, (_settings.Text_Offset_Beam + w - _settings.Text_Height_Member / 2 + labelOffsetMm) * _conversionFactor);
                        // The label is the trimmed type ID as written, not a catalog Mark.
                        labelLayer.Texts.Add(new PlanText(tid, lp.Item1, _settings.Text_Height_Member * _conversionFactor, lp.Item2, labelLayer.Name));
                    }
                }
                catch (Exception) { continue; }
            }
        }

        // ================================================================
        // 片持梁生成
        // ================================================================
        private void GenerateCantileverBeams(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Cantilever beams are filtered by exact floor name and Is_Void like the other
            // members.
            var beams = _data.Layout_CantileverBeam
                .Where(b => b.Floor == floor && !b.Is_Void)
                .ToList();

            foreach (var cantBeam in beams)
            {
                try
                {
                    // Both branches below assign start and end with xOffset included, ready for
                    // drawing.
                    Point3d start, end;

                    // Type "Beam" is drawn from a single base intersection along Direction for
                    // Length. Type "BeamNose" spans two intersections. Any other Type is skipped
                    // silently.
                    if (cantBeam.Type == "Beam")
                    {
                        // 片持梁：基準交点から方向・長さで配置
                        var baseInt = _gridSystem.GetIntersection(cantBeam.Base_Grid);
                        // xOffset is not added yet. It is applied when start and end are built
                        // below, so dir*Length is added in unshifted coordinates.
                        baseInt.X = baseInt.X * _conversionFactor + cantBeam.Offset_Start_X * _conversionFactor;
                        baseInt.Y = baseInt.Y * _conversionFactor + cantBeam.Offset_Start_Y * _conversionFactor;

                        var dir = MB_GeometryFactory.ParseDirection(cantBeam.Direction);
                        // Example with a factor of 1: base (0,0), dir (1,0,0) and Length 2000 give
                        // an end at (2000,0) before the end offsets.
                        var endPos = baseInt + dir * cantBeam.Length * _conversionFactor;
                        endPos.X += cantBeam.Offset_End_X * _conversionFactor;
                        endPos.Y += cantBeam.Offset_End_Y * _conversionFactor;

                        // xOffset is applied once to both ends here, after all offset math.
                        start = new Point3d(baseInt.X + xOffset, baseInt.Y, 0);
                        end = new Point3d(endPos.X + xOffset, endPos.Y, 0);
                    }
                    else if (cantBeam.Type == "BeamNose")
                    {
                        // 梁先端(BeamNose)：2交点間に、隣接片持梁の長さから自身の長さを引いた分だけ外側へ配置
                        var parts = cantBeam.Base_Grid.Split('-');
                        // Base_Grid must split on '-' into exactly two intersections; any other
                        // count skips this nose.
                        if (parts.Length != 2) continue;

                        // Spaces are removed and '/' becomes '-' inside each part. For example
                        // "X1/Y1-X2/Y1" gives "X1-Y1" and "X2-Y1".
                        string p1 = parts[0].Replace(" ", "").Replace("/", "-");
                        string p2 = parts[1].Replace(" ", "").Replace("/", "-");

                        var int1 = _gridSystem.GetIntersection(p1);
                        var int2 = _gridSystem.GetIntersection(p2);
                        // Both intersections are scaled before the nose shift, so noseLength is
                        // added in model units.
                        int1.X *= _conversionFactor; int1.Y *= _conversionFactor;
                        int2.X *= _conversionFactor; int2.Y *= _conversionFactor;

                        var dir = MB_GeometryFactory.ParseDirection(cantBeam.Direction);
                        // 同じ階・同じ向きの片持梁（Type==Beam）の長さを取得
                        double adjacentBeamLength = 0;
                        // Only the first matching "Beam" on this floor and direction is used,
                        // compared by exact string, not case-insensitively. When none exists the
                        // length is 0, so the nose shifts inward by its own Length.
                        var adjacentBeams = _data.Layout_CantileverBeam?
                            .Where(c => c.Type == "Beam" && c.Floor == floor && c.Direction == cantBeam.Direction && !c.Is_Void)
                            .ToList();
                        if (adjacentBeams != null && adjacentBeams.Count > 0)
                        {
                            // The adjacent length is scaled here, matching the scaled nose Length
                            // subtracted next.
                            adjacentBeamLength = adjacentBeams[0].Length * _conversionFactor;
                        }

                        // For example, an adjacent cantilever of 1500 and a nose Length of 300
                        // move the nose line 1200 outward along dir.
                        double noseLength = adjacentBeamLength - cantBeam.Length * _conversionFactor;  // 隣接片持梁長さ − 自身の長さ

                        // 基準線から noseLength 分だけ外側へオフセット
                        int1 += dir * noseLength;
                        // Both ends move by the same vector, so the nose line stays parallel to
                        // the line between the two intersections.
                        int2 += dir * noseLength;

                        // オフセット適用
                        int1.X += cantBeam.Offset_Start_X * _conversionFactor;
                        // The per-end offsets are added after the shift, in scaled units.
                        int1.Y += cantBeam.Offset_Start_Y * _conversionFactor;
                        int2.X += cantBeam.Offset_End_X * _conversionFactor;
                        int2.Y += cantBeam.Offset_End_Y * _conversionFactor;

                        start = new Point3d(int1.X + xOffset, int1.Y, 0);
                        end = new Point3d(int2.X + xOffset, int2.Y, 0);
                    }
                    else
                    {
                        // A Type other than "Beam" or "BeamNose" draws nothing and skips the
                        // catalog lookup.
                        continue;
                    }

                    // The catalog is checked only after the geometry has been computed. Cantilever
                    // beams must use a secondary-beam catalog entry; any other catalog type is
                    // skipped.
                    if (!_catalogCache.TryGetValue(cantBeam.Type_ID, out var catalog) || catalog is not SecondaryBeamCatalog sbCatalog)
                        continue;

                    // 材質に応じた断面プロファイルを取得
                    string stickProfile = MB_CatalogHelper.GetSecondaryBeamSectionProfile(sbCatalog);
                    // The shape type comes from the secondary catalog by the usual member-type
                    // rule.
                    string stickShapeType = sbCatalog.Member_Type == "S" ? sbCatalog.ShapeType_S : (sbCatalog.Member_Type == "W" ? sbCatalog.ShapeType_W : sbCatalog.ShapeType_RC ?? "Rect");
                    double width = MB_CatalogHelper.ParseWidthWithShapeType(stickShapeType, stickProfile);

                    // 片持梁は簡易に矩形で描画
                    var curve = CreateBeamPolygon(start, end, width * _conversionFactor);
                    // The band is closed but not hatched and not trimmed at columns.
                    geomLayer.Geometries.Add(curve);

                    // ラベルを梁の脇に配置（梁幅を基準にオフセット）
                    var labelOffset = (_settings.Text_Offset_Beam + width);
                    // Unlike the other beams, this offset does not subtract the text height.
                    // Example before conversion: Text_Offset_Beam 200 and width 150 give 350.
                    var labelPos = CreateBeamLabelPlane(start, end, labelOffset * _conversionFactor);
                    var labelCenter = labelPos.Item1;
                    var labelPlane = labelPos.Item2;
                    // The label is the raw Type_ID, not a catalog Mark.
                    var text = new PlanText(cantBeam.Type_ID, labelCenter, _settings.Text_Height_Member * _conversionFactor, labelPlane, labelLayer.Name);
                    labelLayer.Texts.Add(text);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        // ================================================================
        // スラブ生成
        // ================================================================
        private void GenerateSlabs(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // 1. 直接的に指定されたスラブ
            var slabs = _data.Layout_Slab
                .Where(s => s.Floor == floor && !s.Is_Void)
                .ToList();

            foreach (var slab in slabs)
            {
                try
                {
                    // ノードオフセットのある区画は四辺形で描く
                    MB_GridGeometry.GridQuad slabQ = new MB_GridGeometry.GridQuad();
                    // Explicit slabs switch to a quad outline under the same rule as secondary
                    // beams: a node offset on a corner and a quad that can be built.
                    if (_gridSystem.AreaTouchesNodeOffset(slab.Area_Code) && _gridSystem.TryGetAreaQuad(slab.Area_Code, out slabQ))
                    {
                        // The quad corners are unscaled; DrawQuadSlabOutline scales them and adds
                        // xOffset.
                        DrawQuadSlabOutline(QuadCornerArray(slabQ), slab.Type_ID, xOffset, geomLayer, labelLayer);
                    }
                    else
                    {
                        var area = _gridSystem.ParseAreaCode(slab.Area_Code);
                        // Five points, with the last repeating the first, close the rectangle.
                        var outline = new Polyline(new[]
                        {
                            new Point3d(area.X.Min * _conversionFactor + xOffset, area.Y.Min * _conversionFactor, 0),
                            new Point3d(area.X.Max * _conversionFactor + xOffset, area.Y.Min * _conversionFactor, 0),
                            new Point3d(area.X.Max * _conversionFactor + xOffset, area.Y.Max * _conversionFactor, 0),
                            new Point3d(area.X.Min * _conversionFactor + xOffset, area.Y.Max * _conversionFactor, 0),
                            new Point3d(area.X.Min * _conversionFactor + xOffset, area.Y.Min * _conversionFactor, 0)
                        });
                        geomLayer.Geometries.Add(outline.ToNurbsCurve());
                        // The label sits at the rectangle center in model units.
                        var center = new Point3d((area.X.Min + area.X.Max) / 2 * _conversionFactor + xOffset,
                                                 (area.Y.Min + area.Y.Max) / 2 * _conversionFactor, 0);
                        var plane = new Plane(center, Vector3d.ZAxis);
                        // Slab labels show the raw Type_ID.
                        var text = new PlanText(slab.Type_ID, center, _settings.Text_Height_Member * _conversionFactor, plane, labelLayer.Name);
                        labelLayer.Texts.Add(text);
                    }
                }
                catch (Exception) { continue; }
            }

            // 2. 小梁から自動生成（Division分スラブ生成）
            GenerateSlabsFromSecondaryBeam(floor, xOffset, geomLayer, labelLayer);

            // 3. 三梁から自動生成
            GenerateSlabsFromTertiaryBeam(floor, xOffset, geomLayer, labelLayer);
        }

        // ================================================================
        // 小梁からスラブ自動生成（Division分生成）
        // ================================================================
        private void GenerateSlabsFromSecondaryBeam(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Slabs between secondary beams come from each beam's span list, one slab per span.
            var beams = _data.Layout_SecondaryBeam
                .Where(b => b.Floor == floor && !b.Is_Void)
                .ToList();

            foreach (var beam in beams)
            {
                try
                {
                    // スラブ型式の配列（末尾の繰り返しを含む）
                    string[] typeIds = beam.GetSpansWithTrailing()
                        .OrderBy(s => s.Span_Index).Select(s => s.Slab_Type_ID ?? "").ToArray();
                    // A beam whose spans carry no slab type at all produces no slabs and skips the
                    // quad lookup entirely.
                    if (typeIds.Length == 0 || typeIds.All(string.IsNullOrWhiteSpace)) continue;

                    // ノードオフセットのある区画は四辺形で分割
                    MB_GridGeometry.GridQuad beamQ = new MB_GridGeometry.GridQuad();
                    // Slab quads follow the same node-offset rule as the beam lines, so the slabs
                    // line up with the skewed beams.
                    bool beamGW = _gridSystem.AreaTouchesNodeOffset(beam.Area_Code)
                        && _gridSystem.TryGetAreaQuad(beam.Area_Code, out beamQ);

                    // Division 0 means the beam does not subdivide. One slab is drawn over the
                    // whole area using the first non-blank-trimmed type; if that first type is
                    // blank, nothing is drawn for this beam.
                    if (beam.Division == 0)
                    {
                        // Division=0: 区画全体に1枚
                        string typeId = typeIds[0].Trim();
                        // With Division 0, only the first span's slab type is used.
                        if (string.IsNullOrWhiteSpace(typeId)) continue;
                        if (beamGW)
                        {
                            DrawQuadSlabOutline(QuadCornerArray(beamQ), typeId, xOffset, geomLayer, labelLayer);
                        }
                        else
                        {
                            // A null subArea makes the helper parse the beam's whole area code.
                            GenerateSingleSlabOutline(beam.Area_Code, typeId, null, xOffset, geomLayer, labelLayer);
                        }
                    }
                    else
                    {
                        // Division>0: Division+1 枚に分割（三梁で覆われるスパンは除く）
                        int expected = beam.Division + 1;
                        // The area is parsed once per beam and shared by every span slot below.
                        var area = _gridSystem.ParseAreaCode(beam.Area_Code);
                        // The coverage map is rebuilt for every beam inside the loop. It decides
                        // which 1-based spans already receive slabs from tertiary beams, so that
                        // area is not also drawn as a plain span slab.
                        TertiarySpanCoverageMap coverage = TertiarySpanCoverageMap.Build(_data);
                        // The loop stops at Division+1 slots or at the number of types, whichever
                        // is smaller. With fewer types than slots, the later slots get no slab.
                        for (int i = 0; i < typeIds.Length && i < expected; i++)
                        {
                            string typeId = typeIds[i].Trim();
                            // A blank type skips only that span, so the following spans keep their
                            // own positions.
                            if (string.IsNullOrWhiteSpace(typeId)) continue;

                            // The index is 0-based and the coverage map takes 1-based spans, hence
                            // i+1.
                            if (coverage.IsCoveredByTertiary(beam, i + 1)) continue;

                            // The sub-quad index is i, the 0-based span, and the division count is
                            // the beam's Division.
                            if (beamGW)
                            {
                                // 四辺形をスパンごとに分割
                                var subQ = beam.Direction.EqualsIgnoreCase("X")
                                    ? beamQ.SubQuadV(beam.Division, i)
                                    : beamQ.SubQuadU(beam.Division, i);
                                DrawQuadSlabOutline(QuadCornerArray(subQ), typeId, xOffset, geomLayer, labelLayer);
                            }
                            else
                            {
                                // 矩形近似
                                Rectangle3d? subArea = CalculatePlanSubArea(area, beam.Direction, i, beam.Division);
                                // A null subArea from a Direction that is neither X nor Y skips
                                // that slab.
                                if (subArea.HasValue)
                                    GenerateSingleSlabOutline(beam.Area_Code, typeId, subArea, xOffset, geomLayer, labelLayer);
                            }
                        }
                    }
                }
                catch (Exception) { continue; }
            }
        }

        // ================================================================
        // 三梁からスラブ自動生成
        // ================================================================
        private void GenerateSlabsFromTertiaryBeam(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Tertiary slabs need both lists, like the tertiary beams.
            if (_data.Layout_TertiaryBeam == null || _data.Layout_SecondaryBeam == null) return;
            var beams = _data.Layout_TertiaryBeam.Where(b => b.Floor == floor && !b.Is_Void).ToList();
            if (beams.Count == 0) return;
            // The lookup is built once per call, shared by every tertiary beam on this floor.
            var secByInstance = _data.Layout_SecondaryBeam
                .Where(sb => !string.IsNullOrWhiteSpace(sb.Instance_ID))
                .GroupBy(sb => sb.Instance_ID)
                .ToDictionary(g => g.Key, g => g.First());

            foreach (var tb in beams)
            {
                try
                {
                    // The tertiary beam's own spans, with any trailing entries, supply the slab
                    // types.
                    var parentSpans = tb.GetSpansWithTrailing().ToList();
                    // A tertiary beam with no slab type in any span is skipped before the parent
                    // search.
                    if (!parentSpans.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID))) continue;

                    LayoutSecondaryBeam parent = null;
                    if (!string.IsNullOrWhiteSpace(tb.Parent_Instance_ID) && secByInstance.TryGetValue(tb.Parent_Instance_ID, out var p))
                        parent = p;
                    else
                        parent = _data.Layout_SecondaryBeam.FirstOrDefault(sb =>
                            string.Equals(sb.Floor, tb.Floor, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(sb.Area_Code, tb.Parent_Area_Code, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(sb.Direction, tb.Parent_Direction, StringComparison.OrdinalIgnoreCase));
                    // No parent means no strip to divide, so no slab is drawn.
                    if (parent == null) continue;

                    var area = _gridSystem.ParseAreaCode(parent.Area_Code);
                    // The same clamps as GenerateTertiaryBeams apply, so slabs use the same strip
                    // as the beams.
                    int k = Math.Max(1, tb.Parent_Span_Index);
                    int nParent = Math.Max(1, parent.Division);

                    // 親小梁で分割された帯（矩形）
                    double splitMinU, splitMaxU, splitMinV, splitMaxV;
                    // This repeats the strip computation in GenerateTertiaryBeams. If one is
                    // changed, the slabs and the tertiary beams no longer share the same strip.
                    if (parent.Direction.EqualsIgnoreCase("X"))
                    {
                        double step = (area.Y.Max - area.Y.Min) / (nParent + 1);
                        splitMinV = area.Y.Min + (k - 1) * step;
                        splitMaxV = area.Y.Min + k * step;
                        splitMinU = area.X.Min;
                        splitMaxU = area.X.Max;
                    }
                    else
                    {
                        double step = (area.X.Max - area.X.Min) / (nParent + 1);
                        splitMinU = area.X.Min + (k - 1) * step;
                        splitMaxU = area.X.Min + k * step;
                        splitMinV = area.Y.Min;
                        splitMaxV = area.Y.Max;
                    }

                    MB_GridGeometry.GridQuad quadP = new MB_GridGeometry.GridQuad();
                    // The quad choice follows the parent's area, as in GenerateTertiaryBeams.
                    bool isGW = _gridSystem.AreaTouchesNodeOffset(parent.Area_Code)
                        && _gridSystem.TryGetAreaQuad(parent.Area_Code, out quadP);

                    // 親スパンのサブ四辺形（四辺形区画時）
                    MB_GridGeometry.GridQuad subQuadP = new MB_GridGeometry.GridQuad();
                    if (isGW)
                    {
                        subQuadP = parent.Direction.EqualsIgnoreCase("X")
                            ? quadP.SubQuadV(nParent, k - 1)
                            : quadP.SubQuadU(nParent, k - 1);
                    }

                    // n is at least 1, so every strip gets at least two slots.
                    int n = Math.Max(1, tb.Division);
                    // The tertiary beam's Division n produces n+1 slab slots, and each slot takes
                    // the slab type at the same position in parentSpans. Spans beyond n+1 are
                    // ignored. With fewer spans than slots, the count depends on what
                    // GetSpansWithTrailing yields.
                    int totalSlots = n + 1;                                      // 三梁の Division+1

                    bool tbIsX = tb.Direction.EqualsIgnoreCase("X");

                    // The loop stops at the smaller of the span count and totalSlots.
                    for (int slot = 0; slot < parentSpans.Count && slot < totalSlots; slot++)
                    {
                        string tid = parentSpans[slot].Slab_Type_ID?.Trim() ?? "";
                        // A blank slab type skips only that slot.
                        if (string.IsNullOrWhiteSpace(tid)) continue;

                        if (isGW)
                        {
                            // On a quad parent, the tertiary sub-quad is cut from the parent's
                            // sub-quad. This keeps the slab inside the same skewed strip the
                            // tertiary beams were drawn in.
                            var subQ = tbIsX ? subQuadP.SubQuadV(n, slot) : subQuadP.SubQuadU(n, slot);
                            // Quad corners stay unscaled here; DrawQuadSlabOutline converts them.
                            DrawQuadSlabOutline(QuadCornerArray(subQ), tid, xOffset, geomLayer, labelLayer);
                        }
                        else
                        {
                            // 矩形分割
                            double subMinU, subMaxU, subMinV, subMaxV;
                            if (tbIsX)
                            {
                                // In the rectangular split, the strip is divided into totalSlots
                                // equal pieces. For example, a 2000 strip with Division 1 gives
                                // two 1000 slots.
                                double sy = (splitMaxV - splitMinV) / totalSlots;
                                // Example with X: strip 2000 to 4000 with Division 1 gives sy
                                // 1000, so slot 0 spans 2000 to 3000 and slot 1 spans 3000 to
                                // 4000.
                                subMinU = splitMinU; subMinV = splitMinV + slot * sy;
                                subMaxU = splitMaxU; subMaxV = splitMinV + (slot + 1) * sy;
                            }
                            else
                            {
                                // The Y case divides the strip's U range into totalSlots equal
                                // widths.
                                double sx = (splitMaxU - splitMinU) / totalSlots;
                                subMinU = splitMinU + slot * sx; subMinV = splitMinV;
                                subMaxU = splitMinU + (slot + 1) * sx; subMaxV = splitMaxV;
                            }
                            var plane = Plane.WorldXY;
                            // The rectangle is in spreadsheet units; GenerateSingleSlabOutline
                            // scales it.
                            Rectangle3d subArea = new Rectangle3d(plane,
                                new Interval(subMinU, subMaxU), new Interval(subMinV, subMaxV));
                            // The area code passed here is only a label. subArea is always set, so
                            // GenerateSingleSlabOutline never parses this composed "_T" string.
                            GenerateSingleSlabOutline($"{parent.Area_Code}_T{slot + 1}", tid, subArea, xOffset, geomLayer, labelLayer);
                        }
                    }
                }
                catch (Exception) { continue; }
            }
        }

        /// <summary>
        /// 構造伏図用のサブエリア計算（分割方向の帯を返す）
        /// </summary>
        private Rectangle3d? CalculatePlanSubArea(Rectangle3d area, string direction, int index, int division)
        {
            // Any exception here returns null, so the caller simply draws no slab for that span.
            try
            {
                if (direction.Equals("X", StringComparison.OrdinalIgnoreCase))
                {
                    // The strip bounds come from MB_GridGeometry using the 0-based index from the
                    // caller's loop.
                    var (stripMinY, stripMaxY) = MB_GridGeometry.StripIntervalByStep(
                        area.Y.Min, area.Y.Max, division, index);
                    var plane = Plane.WorldXY;
                    var interval = new Interval(area.X.Min, area.X.Max);
                    var stripInterval = new Interval(stripMinY, stripMaxY);
                    // Direction "X" keeps the full X range and takes a Y strip.
                    return new Rectangle3d(plane, interval, stripInterval);
                }
                else if (direction.Equals("Y", StringComparison.OrdinalIgnoreCase))
                {
                    var (stripMinX, stripMaxX) = MB_GridGeometry.StripIntervalByStep(
                        area.X.Min, area.X.Max, division, index);
                    var plane = Plane.WorldXY;
                    var stripInterval = new Interval(stripMinX, stripMaxX);
                    var interval = new Interval(area.Y.Min, area.Y.Max);
                    // Direction "Y" keeps the full Y range and takes an X strip.
                    return new Rectangle3d(plane, stripInterval, interval);
                }
                // Any other direction returns null.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 構造伏図用のスラブ外形描画（Column_Code不要版）
        /// </summary>
        private void GenerateSingleSlabOutline(string areaCode, string slabTypeID,
            Rectangle3d? subArea, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Any failure skips this slab silently, including an area code that cannot be parsed.
            try
            {
                Rectangle3d area;
                if (subArea.HasValue)
                {
                    // The sub-area is in spreadsheet units, like a parsed area code.
                    area = subArea.Value;
                }
                else
                {
                    area = _gridSystem.ParseAreaCode(areaCode);
                }

                // 矩形の輪郭を作成
                var outline = new Polyline(new[]
                {
                    new Point3d(area.X.Min * _conversionFactor + xOffset, area.Y.Min * _conversionFactor, 0),
                    new Point3d(area.X.Max * _conversionFactor + xOffset, area.Y.Min * _conversionFactor, 0),
                    new Point3d(area.X.Max * _conversionFactor + xOffset, area.Y.Max * _conversionFactor, 0),
                    new Point3d(area.X.Min * _conversionFactor + xOffset, area.Y.Max * _conversionFactor, 0),
                    new Point3d(area.X.Min * _conversionFactor + xOffset, area.Y.Min * _conversionFactor, 0)
                });

                // The outline is added before the label is built, so a failure while labelling
                // still leaves the outline.
                geomLayer.Geometries.Add(outline.ToNurbsCurve());

                // ラベル配置（中心）
                var center = new Point3d((area.X.Min + area.X.Max) / 2 * _conversionFactor + xOffset,
                                        (area.Y.Min + area.Y.Max) / 2 * _conversionFactor, 0);
                var plane = new Plane(center, Vector3d.ZAxis);
                // Slab labels use the given type ID as written.
                var text = new PlanText(slabTypeID, center, _settings.Text_Height_Member * _conversionFactor, plane, labelLayer.Name);
                labelLayer.Texts.Add(text);
            }
            catch (Exception)
            {
                // エラーは無視して継続
            }
        }

        /// <summary>GridQuad の四隅を点配列に変換</summary>
        private static Point3d[] QuadCornerArray(MB_GridGeometry.GridQuad quad)
        {
            // The corners are ordered (0,0), (1,0), (1,1), (0,1) so the polyline runs around the
            // quad without crossing itself.
            return new[]
            {
                new Point3d(quad.X00, quad.Y00, 0.0),
                new Point3d(quad.X10, quad.Y10, 0.0),
                new Point3d(quad.X11, quad.Y11, 0.0),
                new Point3d(quad.X01, quad.Y01, 0.0),
            };
        }

        /// <summary>四隅の点から閉じたスラブ外形とラベルを描く（単位変換と xOffset を適用）</summary>
        private void DrawQuadSlabOutline(Point3d[] corners, string labelText,
            double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Only the first four corners are used. A shorter array throws, which each caller's
            // catch turns into a skipped slab.
            var pts = new Point3d[5];
            for (int i = 0; i < 4; i++)
                pts[i] = new Point3d(corners[i].X * _conversionFactor + xOffset, corners[i].Y * _conversionFactor, 0);
            // The closing point repeats the first, so the outline is closed.
            pts[4] = pts[0];
            var outline = new Polyline(pts);
            geomLayer.Geometries.Add(outline.ToNurbsCurve());
            // Take(4) drops the repeated closing point, so it does not pull the label toward
            // corner 0.
            var center = new Point3d(pts.Take(4).Average(p => p.X), pts.Take(4).Average(p => p.Y), 0);
            // Example with a factor of 1: corners (0,0), (6000,0), (6500,6000) and (0,6000) put
            // the label at (3125, 3000).
            var plane = new Plane(center, Vector3d.ZAxis);
            var text = new PlanText(labelText, center, _settings.Text_Height_Member * _conversionFactor, plane, labelLayer.Name);
            labelLayer.Texts.Add(text);
        }

        /// <summary>
        /// Cantilever slabs are drawn from a base area code in one direction, or from a miter quad
        /// when one is built for that slab.
        /// </summary>
        private void GenerateCantileverSlabs(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // 留め（四辺形）が求まるスラブは四辺形で、それ以外は基準区画から方向へ矩形で描く
            var slabs = _data.Layout_CantileverSlab
                .Where(s => s.Floor == floor && !s.Is_Void)
                .ToList();

            // Miter corners are built once for all cantilever slabs. The map is keyed by the slab
            // object itself, so lookups only match these exact instances from _data.
            var miterMap = MB_CantileverMiter.BuildQuadCorners(_data, _gridSystem, null);

            // Each slab is handled on its own: miter quad first, then the directional rectangle.
            foreach (var slab in slabs)
            {
                try
                {
                    // When a miter quad can be built for this slab, it replaces the simple
                    // rectangle. The quad corners are unscaled, and DrawQuadSlabOutline applies
                    // the conversion and xOffset.
                    if (miterMap.TryGetValue(slab, out var miterCorners))
                    {
                        // The miter quad has exactly four corners, matching DrawQuadSlabOutline.
                        DrawQuadSlabOutline(miterCorners, slab.Type_ID, xOffset, geomLayer, labelLayer);
                        // The rectangle path is skipped once a miter has been drawn.
                        continue;
                    }

                    // 基準区画から方向へ矩形
                    var baseGrid = _gridSystem.ParseAreaCode(slab.Base_Grid);
                    // Base_Grid is parsed as an area code here, not as an intersection as for
                    // cantilever beams.
                    var dir = MB_GeometryFactory.ParseDirection(slab.Direction);
                    // Length is scaled once and added to scaled area edges below.
                    double length = slab.Length * _conversionFactor;

                    // 輪郭を作成
                    Point3d[] outlinePoints;
                    // The direction is classified by its dominant component. Anything with |X| >
                    // 0.5 is treated as ±X, and everything else as ±Y, including a zero vector,
                    // which ends up as -Y.
                    if (Math.Abs(dir.X) > 0.5)
                    {
                        // Example for +X with a factor of 1: area X 0..6000 and Y 0..6000 with
                        // Length 1500 give a rectangle from X 6000 to 7500 over Y 0..6000.
                        if (dir.X > 0)
                        {
                            // +X方向片持スラブ
                            outlinePoints = new[]
                            {
                                new Point3d(baseGrid.X.Max * _conversionFactor + xOffset, baseGrid.Y.Min * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Max * _conversionFactor + length + xOffset, baseGrid.Y.Min * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Max * _conversionFactor + length + xOffset, baseGrid.Y.Max * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Max * _conversionFactor + xOffset, baseGrid.Y.Max * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Max * _conversionFactor + xOffset, baseGrid.Y.Min * _conversionFactor, 0)
                            };
                        }
                        else
                        {
                            // -X方向片持スラブ
                            outlinePoints = new[]
                            {
                                new Point3d(baseGrid.X.Min * _conversionFactor - length + xOffset, baseGrid.Y.Min * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Min * _conversionFactor + xOffset, baseGrid.Y.Min * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Min * _conversionFactor + xOffset, baseGrid.Y.Max * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Min * _conversionFactor - length + xOffset, baseGrid.Y.Max * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Min * _conversionFactor - length + xOffset, baseGrid.Y.Min * _conversionFactor, 0)
                            };
                        }
                    }
                    else
                    {
                        // The ±Y cases extend from the area's top or bottom edge across its full X
                        // range.
                        if (dir.Y > 0)
                        {
                            // +Y方向片持スラブ
                            outlinePoints = new[]
                            {
                                new Point3d(baseGrid.X.Min * _conversionFactor + xOffset, baseGrid.Y.Max * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Max * _conversionFactor + xOffset, baseGrid.Y.Max * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Max * _conversionFactor + xOffset, baseGrid.Y.Max * _conversionFactor + length, 0),
                                new Point3d(baseGrid.X.Min * _conversionFactor + xOffset, baseGrid.Y.Max * _conversionFactor + length, 0),
                                new Point3d(baseGrid.X.Min * _conversionFactor + xOffset, baseGrid.Y.Max * _conversionFactor, 0)
                            };
                        }
                        else
                        {
                            // -Y方向片持スラブ
                            outlinePoints = new[]
                            {
                                new Point3d(baseGrid.X.Min * _conversionFactor + xOffset, baseGrid.Y.Min * _conversionFactor - length, 0),
                                new Point3d(baseGrid.X.Max * _conversionFactor + xOffset, baseGrid.Y.Min * _conversionFactor - length, 0),
                                new Point3d(baseGrid.X.Max * _conversionFactor + xOffset, baseGrid.Y.Min * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Min * _conversionFactor + xOffset, baseGrid.Y.Min * _conversionFactor, 0),
                                new Point3d(baseGrid.X.Min * _conversionFactor + xOffset, baseGrid.Y.Min * _conversionFactor - length, 0)
                            };
                        }
                    }

                    // Each branch lists five points with the first repeated, so the outline is
                    // closed.
                    var outline = new Polyline(outlinePoints);
                    geomLayer.Geometries.Add(outline.ToNurbsCurve());

                    // ラベル配置
                    var center = new Point3d(outlinePoints.Take(4).Average(p => p.X), outlinePoints.Take(4).Average(p => p.Y), 0);
                    // The label sits at the average of the four distinct corners.
                    var plane = new Plane(center, Vector3d.ZAxis);
                    // Cantilever slab labels show the raw Type_ID.
                    var text = new PlanText(slab.Type_ID, center, _settings.Text_Height_Member * _conversionFactor, plane, labelLayer.Name);
                    labelLayer.Texts.Add(text);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        // ================================================================
        // 壁生成
        // ================================================================
        private void GenerateWalls(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Walls are filtered by exact floor name and Is_Void like the other members.
            var walls = _data.Layout_Wall
                .Where(w => w.Floor == floor && !w.Is_Void)
                .ToList();

            foreach (var wall in walls)
            {
                try
                {
                    // Both ends must resolve; a failure skips the whole wall in the catch.
                    var start = _gridSystem.GetIntersection(wall.Start_Grid);
                    var end = _gridSystem.GetIntersection(wall.End_Grid);

                    // Each end takes its own offset before xOffset, as for main beams.
                    start.X = start.X * _conversionFactor + wall.Offset_Start_X * _conversionFactor + xOffset;
                    start.Y = start.Y * _conversionFactor + wall.Offset_Start_Y * _conversionFactor;
                    start.Z = 0;
                    end.X = end.X * _conversionFactor + wall.Offset_End_X * _conversionFactor + xOffset;
                    end.Y = end.Y * _conversionFactor + wall.Offset_End_Y * _conversionFactor;
                    end.Z = 0;

                    // Only WallCatalog entries are accepted, and Thickness is the only property
                    // read.
                    if (!_catalogCache.TryGetValue(wall.Type_ID, out var catalog) || catalog is not WallCatalog wallCatalog)
                        continue;

                    // Walls are drawn as a closed band of their catalog thickness centered on the
                    // grid line. Unlike beams, they are not trimmed at columns, and the band is
                    // hatched.
                    var curve = CreateBeamPolygon(start, end, wallCatalog.Thickness * _conversionFactor);
                    // The band is closed by CreateBeamPolygon, so it can be hatched.
                    geomLayer.Geometries.Add(curve);

                    // ハッチング追加
                    var hatch = CreateHatch(curve);
                    // A hatch that cannot be made is left out, and the outline is kept.
                    if (hatch != null)
                    {
                        geomLayer.Geometries.Add(hatch);
                    }

                    // ラベルを壁の脇に配置（壁厚を基準にオフセット）
                    var labelOffset = (_settings.Text_Offset_Beam + wallCatalog.Thickness);
                    // Example before conversion: Text_Offset_Beam 200 and Thickness 150 give 350
                    // from the axis.
                    var labelPos = CreateBeamLabelPlane(start, end, labelOffset * _conversionFactor);
                    var labelCenter = labelPos.Item1;
                    var labelPlane = labelPos.Item2;
                    // Wall labels show the raw Type_ID.
                    var text = new PlanText(wall.Type_ID, labelCenter, _settings.Text_Height_Member * _conversionFactor, labelPlane, labelLayer.Name);
                    labelLayer.Texts.Add(text);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        // ================================================================
        // ブレース生成
        // ================================================================
        private void GenerateBraces(string floor, double xOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Only braces have a null check on their layout list, returning early with nothing
            // drawn.
            var braces = _data.Layout_Brace?
                .Where(b => b.Floor == floor && !b.Is_Void)
                .ToList();
            if (braces == null) return;

            foreach (var brace in braces)
            {
                try
                {
                    // Brace ends are grid intersections with per-end offsets, as for walls.
                    var start = _gridSystem.GetIntersection(brace.Start_Grid);
                    var end = _gridSystem.GetIntersection(brace.End_Grid);

                    start.X = start.X * _conversionFactor + brace.Offset_Start_X * _conversionFactor + xOffset;
                    start.Y = start.Y * _conversionFactor + brace.Offset_Start_Y * _conversionFactor;
                    start.Z = 0;
                    end.X = end.X * _conversionFactor + brace.Offset_End_X * _conversionFactor + xOffset;
                    end.Y = end.Y * _conversionFactor + brace.Offset_End_Y * _conversionFactor;
                    end.Z = 0;

                    // The direction is used only for the length check; the shift below looks at dx
                    // and dy.
                    var direction = end - start;
                    // Braces shorter than 0.001 model units are skipped, because their direction
                    // and offset would be undefined.
                    if (direction.Length < 0.001) continue;

                    // ブレース線を Brace_Line_Offset 分だけ軸と垂直にずらす
                    double dx = Math.Abs(end.X - start.X);
                    // dx and dy decide whether the brace counts as vertical, for both the shift
                    // and the label orientation.
                    double dy = Math.Abs(end.Y - start.Y);

                    Vector3d offsetDir;
                    // The shift depends only on the dominant axis, so diagonal braces move
                    // perpendicular to whichever axis is longer. An exact 45° brace counts as
                    // horizontal.
                    if (dy > dx)
                    {
                        // 縦方向のブレースは -X 側へ移動
                        offsetDir = new Vector3d(-1, 0, 0);
                    }
                    else
                    {
                        // 横方向のブレースは +Y 側へ移動
                        offsetDir = new Vector3d(0, 1, 0);
                    }

                    // The absolute value is taken, so a negative Brace_Line_Offset still shifts
                    // toward -X or +Y.
                    var offset = Math.Abs(_settings.Brace_Line_Offset * _conversionFactor);
                    // Both ends move by the same vector, so the line stays parallel to the brace
                    // axis.
                    var shiftedStart = start + offsetDir * offset;
                    var shiftedEnd = end + offsetDir * offset;

                    // 単線ブレース：中心線1本のみ
                    var line = new Line(shiftedStart, shiftedEnd);
                    // A brace is a single centerline with no width or hatch.
                    geomLayer.Geometries.Add(line.ToNurbsCurve());

                    // ラベル配置：ブレースの中点付近に配置
                    var labelPos = (shiftedStart + shiftedEnd) / 2;

                    // dy>dx（ブレースが縦方向）の場合、文字を縦向きに回転させる
                    bool isVerticalBrace = dy > dx;
                    // The plane is set in both branches below, so the text follows the brace's
                    // dominant axis.
                    Plane plane;
                    Point3d adjustedLabelPos = labelPos;

                    // Example with a factor of 1: a brace from (0,0) to (6000,3000) has dx > dy,
                    // so it shifts toward +Y and its label is horizontal.
                    if (isVerticalBrace)
                    {
                        // 縦方向のブレースは、文字を線の左側に寄せる
                        adjustedLabelPos = new Point3d(
                            labelPos.X - _settings.Text_Height_Member * _conversionFactor * 2,
                            labelPos.Y,
                            labelPos.Z);

                        // X軸=(0,1,0), Y軸=(-1,0,0) の平面で文字を縦向きにする
                        var xAxis = new Vector3d(0, 1, 0);
                        var yAxis = new Vector3d(-1, 0, 0);
                        // This plane's X axis points along +Y, so the text reads upward, rotated
                        // 90° counterclockwise.
                        plane = new Plane(adjustedLabelPos, xAxis, yAxis);
                    }
                    else
                    {
                        // A horizontal brace's label is lifted by twice the text height above the
                        // shifted midpoint.
                        adjustedLabelPos = new Point3d(
                            labelPos.X,
                            labelPos.Y + _settings.Text_Height_Member * _conversionFactor * 2,
                            labelPos.Z);

                        plane = new Plane(adjustedLabelPos, Vector3d.ZAxis);
                    }

                    // Brace labels show the raw Type_ID; the brace catalog is never read here.
                    var text = new PlanText(brace.Type_ID, adjustedLabelPos, _settings.Text_Height_Member * _conversionFactor, plane, labelLayer.Name);
                    labelLayer.Texts.Add(text);
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }

        // ================================================================
        // ヘルパーメソッド群
        // ================================================================
        private Polyline CreateRotatedRectangle(Point3d center, double width, double depth, double rotationDeg)
        {
            // The rotation is counterclockwise in degrees about the center, applied to the local
            // corners with the standard 2D rotation matrix.
            double angle = rotationDeg * Math.PI / 180.0;
            // Example with a factor of 1: width 400, depth 200 and rotation 90 map local
            // (200,−100) to (100,200), so the width ends up along Y.
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            // Width runs along the local X axis and depth along local Y, before rotation.
            double halfW = width / 2;
            double halfD = depth / 2;

            // ローカル座標での頂点
            var localPoints = new[]
            {
                new Point3d(-halfW, -halfD, 0),
                new Point3d(halfW, -halfD, 0),
                new Point3d(halfW, halfD, 0),
                new Point3d(-halfW, halfD, 0)
            };

            // 回転と移動
            var points = new List<Point3d>();
            foreach (var p in localPoints)
            {
                double x = p.X * cos - p.Y * sin + center.X;
                double y = p.X * sin + p.Y * cos + center.Y;
                points.Add(new Point3d(x, y, 0));
            }
            // The first point is repeated so the polyline is closed, which CreateHatch requires.
            points.Add(points[0]); // 閉じる

            // The returned polyline has five points with the first repeated.
            return new Polyline(points);
        }

        // 矩形の4隅を取得（ラベル配置判定用）
        private List<Point3d> GetRectangleCorners(Point3d center, double width, double depth, double rotationDeg)
        {
            // This uses the same angle conversion and rotation as CreateRotatedRectangle, so the
            // corners match the drawn rectangle.
            double angle = rotationDeg * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            double halfW = width / 2;
            double halfD = depth / 2;

            // ローカル座標での頂点
            var localPoints = new[]
            {
                new Point3d(-halfW, -halfD, 0),
                new Point3d(halfW, -halfD, 0),
                new Point3d(halfW, halfD, 0),
                new Point3d(-halfW, halfD, 0)
            };

            // 回転と移動して頂点リストを返す
            var corners = new List<Point3d>();
            foreach (var p in localPoints)
            {
                double x = p.X * cos - p.Y * sin + center.X;
                double y = p.X * sin + p.Y * cos + center.Y;
                corners.Add(new Point3d(x, y, 0));
            }

            // This uses the same corner math as CreateRotatedRectangle but leaves the outline
            // open, because only the corner positions are needed.
            return corners;
        }

        /// <summary>
        /// Returns the two long edges of a beam band, trimmed inward at each end by half the column
        /// width given. A width of 0 leaves that end at its grid point.
        /// </summary>
        private List<NurbsCurve> CreateBeamOutlines(Point3d start, Point3d end, double width, double startColumnWidth = 0, double endColumnWidth = 0)
        {
            // A zero-length beam cannot be unitized, so its direction stays zero. Its trim and
            // perpendicular are then zero too, and both outline lines collapse to points.
            var direction = end - start;
            // The unit direction is needed so the column trims are measured in real distances.
            direction.Unitize();

            // 柱幅に応じて端点を調整
            Point3d adjustedStart = start;
            Point3d adjustedEnd = end;

            // The trim width is already converted to model units by GetColumnWidthAtGrid, so only
            // half of it is subtracted at each end. For example, a 600 column moves the end 300
            // inward.
            if (startColumnWidth > 0)
            {
                // 始点から柱幅の1/2分だけ移動
                adjustedStart = start + direction * (startColumnWidth / 2);
            }

            if (endColumnWidth > 0)
            {
                // 終点から柱幅の1/2分だけ移動（逆方向）
                adjustedEnd = end - direction * (endColumnWidth / 2);
            }

            // The perpendicular is the left-hand normal of start→end, so p1 and p2 lie on the left
            // edge.
            var perpendicular = new Vector3d(-direction.Y, direction.X, 0);
            // Example with a factor of 1: a beam from (0,0) to (6000,0) with width 300 and 600
            // columns at both ends gives edges from (300,±150) to (5700,±150).
            double hw = width / 2;

            var p1 = adjustedStart + perpendicular * hw;
            var p2 = adjustedEnd + perpendicular * hw;
            var p3 = adjustedStart - perpendicular * hw;
            var p4 = adjustedEnd - perpendicular * hw;

            // 上下の輪郭線を作成
            var line1 = new Line(p1, p2);
            // The two edges are separate lines. The ends stay open, as in the uniform beam.
            var line2 = new Line(p3, p4);

            // Only the two long edges are returned, and the ends stay open. That lets the beam
            // meet the column outline without a closing stroke.
            return new List<NurbsCurve> { line1.ToNurbsCurve(), line2.ToNurbsCurve() };
        }

        /// <summary>
        /// Returns the edge lines of a two- or three-section main beam, trimmed at the columns in
        /// the same way as the uniform beam.
        /// </summary>
        private List<NurbsCurve> CreateTaperedBeamOutlines(Point3d start, Point3d end, MainBeamCatalog catalog, LayoutMainBeam layout, double startColumnWidth = 0, double endColumnWidth = 0)
        {
            // 変断面大梁の輪郭線
            // Number_Of_Sections: 1（通常）、2（2段変断面）、3（3段変断面）
            string numberOfSections = catalog.Number_Of_Sections ?? "1";
            // Member_Type is upper-cased here, so "s" and "S" both select steel in this method.
            string memberType = catalog.Member_Type?.ToUpper() ?? "RC";

            // 梁の方向ベクトル
            var direction = end - start;
            direction.Unitize();

            // 柱幅に応じて端点を調整
            Point3d adjustedStart = start;
            Point3d adjustedEnd = end;

            if (startColumnWidth > 0)
            {
                // 始点から柱幅の1/2分だけ移動
                adjustedStart = start + direction * (startColumnWidth / 2);
            }

            if (endColumnWidth > 0)
            {
                // 終点から柱幅の1/2分だけ移動（逆方向）
                adjustedEnd = end - direction * (endColumnWidth / 2);
            }

            // 材質に応じた断面形状を取得
            string shapeType = "";
            // The shape type switch and the profile switch below use the same cases.
            switch (memberType)
            {
                case "S": shapeType = catalog.ShapeType_S ?? ""; break;
                case "RC":
                // RC and SRC share the RC shape and profiles.
                case "SRC": shapeType = catalog.ShapeType_RC ?? "Rect"; break;
                case "W": shapeType = catalog.ShapeType_W ?? ""; break;
                // An unknown member type leaves shapeType empty and all widths at 0. The tapered
                // lines then lie on the axis.
                default: shapeType = "";
                    break;
            }

            // Widths stay 0 unless the matching profile is non-blank, so a blank profile draws
            // that end on the axis.
            double widthStart = 0;
            double widthMiddle = 0;
            double widthEnd = 0;

            // 材質に応じた断面プロファイルを取得
            switch (memberType)
            {
                case "S":
                    // Each width is parsed with the member's shape type and scaled here, so the
                    // line helpers receive model units.
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start))
                        widthStart = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_S_Start) * _conversionFactor;
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Middle))
                        widthMiddle = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_S_Middle) * _conversionFactor;
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_End))
                        widthEnd = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_S_End) * _conversionFactor;
                    break;

                case "RC":
                case "SRC":
                    // RC and SRC read the same profile fields, with the shape defaulting to "Rect"
                    // when none is set.
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
                        widthStart = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_RC_Start) * _conversionFactor;
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Middle))
                        widthMiddle = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_RC_Middle) * _conversionFactor;
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_End))
                        widthEnd = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_RC_End) * _conversionFactor;
                    break;

                case "W":
                    // Timber ("W") profiles follow the same start/middle/end pattern.
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Start))
                        widthStart = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_W_Start) * _conversionFactor;
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Middle))
                        widthMiddle = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_W_Middle) * _conversionFactor;
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_End))
                        widthEnd = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_W_End) * _conversionFactor;
                    break;
            }

            // The perpendicular is the left-hand normal of the direction, as in
            // CreateBeamOutlines.
            Vector3d perpendicular = new Vector3d(-direction.Y, direction.X, 0);

            // Outlines are appended by CreateTaperedLines, two lines per segment.
            var outlines = new List<NurbsCurve>();

            // Any section count other than "2" or "3" produces no outlines, so the beam is not
            // drawn.
            if (numberOfSections == "2")
            {
                // 2段変断面：始点幅→終点幅
                CreateTaperedLines(adjustedStart, adjustedEnd, widthStart, widthEnd, direction, perpendicular, outlines);
            }
            else if (numberOfSections == "3")
            {
                // 3段変断面：始端テーパー、中央等幅、終端テーパー
                double taperLengthStart = (catalog.Taper_Length_Start ?? 0) * _conversionFactor;
                // Missing taper lengths count as 0, which collapses that taper onto the column
                // face.
                double taperLengthEnd = (catalog.Taper_Length_End ?? 0) * _conversionFactor;

                // 始端テーパー終了位置
                var taperEndStart = adjustedStart + direction * taperLengthStart;
                // 終端テーパー開始位置
                var taperStartEnd = adjustedEnd - direction * taperLengthEnd;

                // 1. 始点→始端テーパー終了
                CreateTaperedLines(adjustedStart, taperEndStart, widthStart, widthMiddle, direction, perpendicular, outlines);

                // 2. 始端テーパー終了→終端テーパー開始（等幅）
                CreateTaperedLines(taperEndStart, taperStartEnd, widthMiddle, widthMiddle, direction, perpendicular, outlines);

                // 3. 終端テーパー開始→終点
                CreateTaperedLines(taperStartEnd, adjustedEnd, widthMiddle, widthEnd, direction, perpendicular, outlines);
            }

            // Example for three sections with a factor of 1: a 6000 beam with 1000 tapers at both
            // ends gives segments 0–1000, 1000–5000 and 5000–6000.
            return outlines;
        }

        /// <summary>
        /// Appends the two edges of one trapezoid, running from widthStart at start to widthEnd at
        /// end, to the given list.
        /// </summary>
        private void CreateTaperedLines(Point3d start, Point3d end, double widthStart, double widthEnd, Vector3d beamVec, Vector3d perpVec, List<NurbsCurve> outlines)
        {
            // The half-widths are measured from the axis on both sides, so the taper is symmetric
            // about the centerline.
            double halfWidthStart = widthStart / 2;
            double halfWidthEnd = widthEnd / 2;

            var p1 = start + perpVec * halfWidthStart;
            var p2 = end + perpVec * halfWidthEnd;
            var p3 = start - perpVec * halfWidthStart;
            var p4 = end - perpVec * halfWidthEnd;

            // 上下の輪郭線を作成
            var line1 = new Line(p1, p2);
            // The edges are not joined, so consecutive segments share end points without extra
            // strokes.
            outlines.Add(line1.ToNurbsCurve());

            var line2 = new Line(p3, p4);
            outlines.Add(line2.ToNurbsCurve());
        }

        /// <summary>
        /// Returns a closed band of the given width centered on start→end, with no trimming at the
        /// ends.
        /// </summary>
        private NurbsCurve CreateBeamPolygon(Point3d start, Point3d end, double width)
        {
            var direction = end - start;
            // A zero-length input leaves the direction unitized to nothing, so the band collapses.
            direction.Unitize();
            var perpendicular = new Vector3d(-direction.Y, direction.X, 0);
            double hw = width / 2;

            var p1 = start + perpendicular * hw;
            var p2 = end + perpendicular * hw;
            var p3 = end - perpendicular * hw;
            var p4 = start - perpendicular * hw;

            // The points go around the band in order (left side forward, right side back) so the
            // polygon is closed and does not cross itself.
            var polyline = new Polyline(new[] { p1, p2, p3, p4, p1 });
            // The closed curve can be passed straight to CreateHatch.
            return polyline.ToNurbsCurve();
        }

        /// <summary>
        /// Returns the label position and its text plane for a linear member.
        /// </summary>
        private (Point3d, Plane) CreateBeamLabelPlane(Point3d start, Point3d end, double offset)
        {
            var direction = end - start;
            direction.Unitize();
            // The left-hand normal sets which side the label goes to; positive offsets go to the
            // left of start→end.
            var perpendicular = new Vector3d(-direction.Y, direction.X, 0);

            // Labels sit at the midpoint, offset along the left-hand normal of start→end. The text
            // plane follows the beam direction, so reversing start and end flips the label to the
            // other side and turns it upside down.
            var labelPos = (start + end) / 2 + perpendicular * offset;
            // Example: start (0,0), end (6000,0) and offset 500 give label (3000,500) with text
            // reading along +X.
            var plane = new Plane(labelPos, new Vector3d(direction.X, direction.Y, 0),
                                             new Vector3d(perpendicular.X, perpendicular.Y, 0));

            return (labelPos, plane);
        }

        /// <summary>
        /// Returns null for an open or null boundary, or when Hatch.Create fails or yields nothing.
        /// </summary>
        private Hatch? CreateHatch(NurbsCurve boundaryCurve)
        {
            try
            {
                if (boundaryCurve == null || !boundaryCurve.IsClosed)
                    return null;

                // ハッチングを作成（パターン0）
                var hatches = Hatch.Create(boundaryCurve, 0, 0, 1.0, 0.001);
                if (hatches != null && hatches.Length > 0)
                {
                    // Only the first hatch is returned, which for a single closed curve is the
                    // whole fill.
                    return hatches[0];
                }
            }
            catch (Exception)
            {
                // ハッチ作成失敗は無視
            }

            return null;
        }

        /// <summary>
        /// Returns a hatch filling the area between two closed curves, or null if either is missing
        /// or open.
        /// </summary>
        private Hatch? CreateRingHatch(NurbsCurve outerCurve, NurbsCurve innerCurve)
        {
            try
            {
                if (outerCurve == null || !outerCurve.IsClosed || innerCurve == null || !innerCurve.IsClosed)
                    return null;

                // 外側と内側のカーブを使ってリング状ハッチングを作成
                var curves = new List<Rhino.Geometry.Curve> { outerCurve, innerCurve };
                // The outer and inner curves are passed together so the hatch fills only the area
                // between them.
                var hatches = Hatch.Create(curves, 0, 0, 1.0, 0.001);
                // Only the first hatch is returned, which covers the ring.
                if (hatches != null && hatches.Length > 0)
                {
                    return hatches[0];
                }
            }
            catch (Exception)
            {
                // ハッチ作成失敗は無視
            }

            return null;
        }

        /// <summary>
        /// Builds an H section as three separate rectangles about the given center, or one fallback
        /// rectangle when the profile cannot be used.
        /// </summary>
        private List<NurbsCurve> CreateHColumnShape(Point3d center, string sectionProfile, double rotationDeg)
        {
            // H形鋼断面を3つの矩形で構成：上フランジ、ウェブ、下フランジ
            var curves = new List<NurbsCurve>();

            try
            {
                // プロファイルから "300x300x10x15" のように解析
                // "H-300x300x10x15" のようにプレフィックスが付く場合は除去
                string cleanProfile = sectionProfile;
                // Everything before the first '-' is treated as a prefix and removed. A profile
                // with more than one dash keeps only the part after the first one.
                if (cleanProfile.IndexOf('-') is int dashIdx && dashIdx >= 0)
                {
                    cleanProfile = cleanProfile.Substring(dashIdx + 1);
                }
                // Split uses a lowercase 'x' only. "300X300" stays one part, the parse in the
                // fallback branch throws, and the catch draws the default rectangle.
                string[] parts = cleanProfile.Split('x');

                // H形鋼は4つの値（せい、フランジ幅、ウェブ厚、フランジ厚）が必要
                if (parts.Length < 4)  // 4つ未満は矩形で代用
                {
                    // デフォルト値で処理
                    double defaultWidth = _isExcelMetric ? 200.0 : 7.87;   // metric=200mm / imperial=7.87inch
                    double defaultDepth = _isExcelMetric ? 300.0 : 11.81;  // metric=300mm / imperial=11.81inch
                    // double.Parse uses the current culture, so a comma-decimal locale can reject
                    // "7.5" and fall into the placeholder.
                    double widthForCalc = parts.Length >= 2 ? double.Parse(parts[1], CultureInfo.InvariantCulture) * _conversionFactor : defaultWidth * _conversionFactor;
                    // With two or three parts, part 1 is the width and part 0 the depth, matching
                    // the order of the full four-value profile.
                    double depthForCalc = parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor : defaultDepth * _conversionFactor;
                    var defaultRect = CreateRotatedRectangle(center, widthForCalc, depthForCalc, rotationDeg);
                    curves.Add(defaultRect.ToNurbsCurve());
                    return curves;
                }

                // H形鋼の場合は4つの値を使用
                double depth = double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor;  // 全せい
                // Example: "H-300x300x10x15" gives depth 300, width 300, web 10 and flange 15,
                // before scaling.
                double width = double.Parse(parts[1], CultureInfo.InvariantCulture) * _conversionFactor;  // フランジ幅
                double webThickness = double.Parse(parts[2], CultureInfo.InvariantCulture) * _conversionFactor;  // ウェブ厚
                double flangeThickness = double.Parse(parts[3], CultureInfo.InvariantCulture) * _conversionFactor;  // フランジ厚

                // Flange centers sit at ±(halfDepth − flange/2). In the example they are at
                // ±142.5.
                double halfDepth = depth / 2;

                // ローカル座標（中心＝ウェブ重心）で位置を求め、回転後に配置

                // 矩形1: 上フランジ（Width × Flange）
                var ext1_local = new Point3d(0, halfDepth - flangeThickness / 2, 0);
                // Each flange center is rotated about the column center first, so the flange
                // rectangles turn with the section.
                var ext1 = RotateAndTranslate(ext1_local, center, rotationDeg);
                var rect1 = CreateRotatedRectangle(ext1, width, flangeThickness, rotationDeg);
                curves.Add(rect1.ToNurbsCurve());

                // 矩形2: ウェブ（Web × (Depth - 2*Flange)）
                double webHeight = depth - 2 * flangeThickness;
                // The web height is 270 in the example: 300 minus two 15 flanges.
                var rect2 = CreateRotatedRectangle(center, webThickness, webHeight, rotationDeg);
                curves.Add(rect2.ToNurbsCurve());

                // 矩形3: 下フランジ（Width × Flange）
                var ext2_local = new Point3d(0, -halfDepth + flangeThickness / 2, 0);
                var ext2 = RotateAndTranslate(ext2_local, center, rotationDeg);
                var rect3 = CreateRotatedRectangle(ext2, width, flangeThickness, rotationDeg);
                curves.Add(rect3.ToNurbsCurve());
            }
            catch (Exception)
            {
                // フォールバック：通常の矩形
                double defaultWidth = _isExcelMetric ? 200.0 : 7.87;   // metric=200mm / imperial=7.87inch
                // The catch fallback uses the same default sizes as the short-profile branch.
                double defaultDepth = _isExcelMetric ? 300.0 : 11.81;  // metric=300mm / imperial=11.81inch
                var defaultRect = CreateRotatedRectangle(center, defaultWidth * _conversionFactor, defaultDepth * _conversionFactor, rotationDeg);
                curves.Add(defaultRect.ToNurbsCurve());
            }

            // The three-rectangle result is the only case where CreateHatch hatches each curve
            // separately.
            return curves;
        }

        /// <summary>
        /// Rotates a local point counterclockwise by the angle about the origin, then moves it to
        /// the center.
        /// </summary>
        private Point3d RotateAndTranslate(Point3d localPoint, Point3d center, double rotationDeg)
        {
            double angle = rotationDeg * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);

            double x = localPoint.X * cos - localPoint.Y * sin + center.X;
            double y = localPoint.X * sin + localPoint.Y * cos + center.Y;

            return new Point3d(x, y, 0);
        }

        /// <summary>
        /// Builds a box section as an outer and an inner rectangle, or a single rectangle when the
        /// inner one would vanish.
        /// </summary>
        private List<NurbsCurve> CreateBoxColumnShape(Point3d center, string sectionProfile, double rotationDeg)
        {
            // 角形鋼管断面を外側矩形と内側矩形で構成
            var curves = new List<NurbsCurve>();

            try
            {
                // プロファイルから "200x200x6" のように解析（プレフィックスは除去）
                string cleanProfile = sectionProfile;
                if (cleanProfile.IndexOf('-') is int dashIdx && dashIdx >= 0)
                {
                    cleanProfile = cleanProfile.Substring(dashIdx + 1);
                }
                // Example: "200x200x6" gives an outer 200 × 200 and an inner 188 × 188, before
                // scaling.
                string[] parts = cleanProfile.Split('x');

                if (parts.Length < 3)
                {
                    // 不足分はフォールバック
                    double defaultSize = _isExcelMetric ? 400.0 : 15.75;  // metric=400mm / imperial=15.75inch
                    double widthForCalc = parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor : defaultSize * _conversionFactor;
                    // With two parts, the depth is set equal to the width and the second part is
                    // ignored; with one part the depth is the default size.
                    double depthForCalc = parts.Length >= 2 ? widthForCalc : defaultSize * _conversionFactor;
                    var defaultRect = CreateRotatedRectangle(center, widthForCalc, depthForCalc, rotationDeg);
                    curves.Add(defaultRect.ToNurbsCurve());
                    return curves;
                }

                // 通常処理
                double width = double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor;  // 外側幅
                double depth = double.Parse(parts[1], CultureInfo.InvariantCulture) * _conversionFactor;  // 外側奥行
                double thickness = double.Parse(parts[2], CultureInfo.InvariantCulture) * _conversionFactor;  // 板厚

                // 外側矩形
                var outer = CreateRotatedRectangle(center, width, depth, rotationDeg);
                curves.Add(outer.ToNurbsCurve());

                // 内側矩形（幅 - 2*板厚）
                double innerWidth = width - (2 * thickness);
                // Both inner dimensions subtract two wall thicknesses.
                double innerDepth = depth - (2 * thickness);

                // The inner outline is produced only when the walls leave a positive opening.
                // Without it the section is a solid rectangle, and the ring hatch is not drawn.
                if (innerWidth > 0 && innerDepth > 0)
                {
                    var inner = CreateRotatedRectangle(center, innerWidth, innerDepth, rotationDeg);
                    curves.Add(inner.ToNurbsCurve());
                }
            }
            catch (Exception)
            {
                // フォールバック：通常の矩形
                double defaultSize = _isExcelMetric ? 400.0 : 15.75;  // metric=400mm / imperial=15.75inch
                // The fallback is a square of the default size.
                var defaultRect = CreateRotatedRectangle(center, defaultSize * _conversionFactor, defaultSize * _conversionFactor, rotationDeg);
                curves.Add(defaultRect.ToNurbsCurve());
            }

            return curves;
        }

        /// <summary>
        /// Builds a pipe section as an outer and an inner circle, or one circle when no inner one
        /// fits.
        /// </summary>
        private List<NurbsCurve> CreatePipeColumnShape(Point3d center, string sectionProfile, double rotationDeg)
        {
            // 丸形鋼管断面を外側円と内側円で構成
            var curves = new List<NurbsCurve>();

            try
            {
                // プロファイルから "98.1x6.0" のように解析（プレフィックスは除去）
                string cleanProfile = sectionProfile;
                if (cleanProfile.IndexOf('-') is int dashIdx && dashIdx >= 0)
                {
                    cleanProfile = cleanProfile.Substring(dashIdx + 1);
                }
                // Example: "98.1x6.0" gives an outer radius of 49.05 and an inner diameter of
                // 86.1, before scaling.
                string[] parts = cleanProfile.Split('x');

                // A single value is treated as the outer diameter. Rotation has no effect on
                // circles.
                if (parts.Length < 2)
                {
                    // 不足分はフォールバック
                    double defaultDiameter = _isExcelMetric ? 300.0 : 11.81;  // metric=300mm / imperial=11.81inch
                    double diameterForCalc = parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor : defaultDiameter * _conversionFactor;
                    var defaultCircle = new Circle(new Plane(center, Vector3d.ZAxis), diameterForCalc / 2);
                    curves.Add(defaultCircle.ToNurbsCurve());
                    return curves;
                }

                // 通常処理
                double diameter = double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor;  // 外径
                // The wall thickness is subtracted twice from the diameter.
                double wallThickness = double.Parse(parts[1], CultureInfo.InvariantCulture) * _conversionFactor;  // 肉厚

                // 外側円
                var outerCircle = new Circle(new Plane(center, Vector3d.ZAxis), diameter / 2);
                curves.Add(outerCircle.ToNurbsCurve());

                // 内側円
                double innerDiameter = diameter - (2 * wallThickness);
                // With no positive inner diameter only the outer circle is returned, and no ring
                // hatch is drawn.
                if (innerDiameter > 0)
                {
                    var innerCircle = new Circle(new Plane(center, Vector3d.ZAxis), innerDiameter / 2);
                    curves.Add(innerCircle.ToNurbsCurve());
                }
            }
            catch (Exception)
            {
                // フォールバック（半径）
                double defaultRadius = _isExcelMetric ? 150.0 : 5.91;  // metric=150mm / imperial=5.91inch
                // The fallback uses a radius directly, half of the default diameter used above.
                var defaultCircle = new Circle(new Plane(center, Vector3d.ZAxis), defaultRadius * _conversionFactor);
                curves.Add(defaultCircle.ToNurbsCurve());
            }

            return curves;
        }

        /// <summary>
        /// Builds a channel section as one closed eight-point outline about the web centerline.
        /// </summary>
        private List<NurbsCurve> CreateCColumnShape(Point3d center, string sectionProfile, double rotationDeg)
        {
            // 溝形鋼断面を外形ポリラインで構成
            var curves = new List<NurbsCurve>();

            try
            {
                // プロファイルから "100x50x5x7.5" のように解析（プレフィックスは除去）
                string cleanProfile = sectionProfile;
                if (cleanProfile.IndexOf('-') is int dashIdx && dashIdx >= 0)
                {
                    cleanProfile = cleanProfile.Substring(dashIdx + 1);
                }
                // Example: "100x50x5x7.5" gives height 100, flange width 50, web 5 and flange 7.5,
                // before scaling.
                string[] parts = cleanProfile.Split('x');

                if (parts.Length < 4)
                {
                    // 不足分はフォールバック
                    double defaultWidth = _isExcelMetric ? 80.0 : 3.15;    // metric=80mm / imperial=3.15inch
                    double defaultDepth = _isExcelMetric ? 200.0 : 7.87;   // metric=200mm / imperial=7.87inch
                    double widthForCalc = parts.Length >= 2 ? double.Parse(parts[1], CultureInfo.InvariantCulture) * _conversionFactor : defaultWidth * _conversionFactor;
                    double depthForCalc = parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor : defaultDepth * _conversionFactor;
                    var defaultRect = CreateRotatedRectangle(center, widthForCalc, depthForCalc, rotationDeg);
                    curves.Add(defaultRect.ToNurbsCurve());
                    return curves;
                }

                // 通常処理
                double height = double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor;    // 高さ
                double width = double.Parse(parts[1], CultureInfo.InvariantCulture) * _conversionFactor;     // フランジ幅
                double webThickness = double.Parse(parts[2], CultureInfo.InvariantCulture) * _conversionFactor;  // ウェブ厚
                double flangeThickness = double.Parse(parts[3], CultureInfo.InvariantCulture) * _conversionFactor; // フランジ厚

                double halfHeight = height / 2;
                // The center lies on the web centerline, so the flanges extend width − halfWeb
                // toward local +X and the section is not centered on its bounding box.
                double halfWeb = webThickness / 2;

                // centerを原点としてローカル座標で外形点を定義（ウェブ中心基準）
                var localPoints = new List<Point3d>
                {
                    new Point3d(width - halfWeb, halfHeight, 0),                 // 点1: 上フランジ先端
                    new Point3d(-halfWeb, halfHeight, 0),                        // 点2: ウェブ外側上端
                    new Point3d(-halfWeb, -halfHeight, 0),                       // 点3: ウェブ外側下端
                    new Point3d(width - halfWeb, -halfHeight, 0),                // 点4: 下フランジ先端
                    new Point3d(width - halfWeb, -halfHeight + flangeThickness, 0), // 点5: 下フランジ先端内側
                    new Point3d(halfWeb, -halfHeight + flangeThickness, 0),      // 点6: ウェブ内側下端
                    new Point3d(halfWeb, halfHeight - flangeThickness, 0),       // 点7: ウェブ内側上端
                    new Point3d(width - halfWeb, halfHeight - flangeThickness, 0) // 点8: 上フランジ先端内側
                };

                // 各点を center 中心に回転させてから、最後に閉じる
                var rotatedPoints = new List<Point3d>();
                // Rotation is about the web center, with the open side facing local +X before
                // rotation.
                double angle = rotationDeg * Math.PI / 180.0;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);

                foreach (var localPoint in localPoints)
                {
                    // ローカル座標から回転して最終座標を計算
                    double x = localPoint.X * cos - localPoint.Y * sin + center.X;
                    double y = localPoint.X * sin + localPoint.Y * cos + center.Y;
                    rotatedPoints.Add(new Point3d(x, y, 0));
                }

                // 最後に始点に戻して閉じる
                rotatedPoints.Add(rotatedPoints[0]);

                var polyline = new Polyline(rotatedPoints);
                // A single closed curve is returned, which CreateHatch fills whole.
                curves.Add(polyline.ToNurbsCurve());
            }
            catch (Exception)
            {
                // フォールバック
                double defaultWidth = _isExcelMetric ? 80.0 : 3.15;    // metric=80mm / imperial=3.15inch
                double defaultDepth = _isExcelMetric ? 200.0 : 7.87;   // metric=200mm / imperial=7.87inch
                var defaultRect = CreateRotatedRectangle(center, defaultWidth * _conversionFactor, defaultDepth * _conversionFactor, rotationDeg);
                curves.Add(defaultRect.ToNurbsCurve());
            }

            return curves;
        }

        /// <summary>
        /// Builds an angle section as one closed six-point L outline.
        /// </summary>
        private List<NurbsCurve> CreateLColumnShape(Point3d center, string sectionProfile, double rotationDeg)
        {
            // 山形鋼断面をL形状で構成
            var curves = new List<NurbsCurve>();

            try
            {
                // プロファイルから "90x90x7" のように解析（プレフィックスは除去）
                string cleanProfile = sectionProfile;
                if (cleanProfile.IndexOf('-') is int dashIdx && dashIdx >= 0)
                {
                    cleanProfile = cleanProfile.Substring(dashIdx + 1);
                }
                // Example: "90x90x7" gives legs of 90 along local X and local Y and a thickness of
                // 7, before scaling.
                string[] parts = cleanProfile.Split('x');

                if (parts.Length < 3)
                {
                    // 不足分はフォールバック
                    double defaultWidth = parts.Length >= 1 ? double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor : 90.0 * _conversionFactor;
                    // The 90 default here is used for both unit systems.
                    double defaultDepth = parts.Length >= 2 ? double.Parse(parts[1], CultureInfo.InvariantCulture) * _conversionFactor : 90.0 * _conversionFactor;
                    var defaultRect = CreateRotatedRectangle(center, defaultWidth, defaultDepth, rotationDeg);
                    curves.Add(defaultRect.ToNurbsCurve());
                    return curves;
                }

                // 通常処理
                double height = double.Parse(parts[0], CultureInfo.InvariantCulture) * _conversionFactor;        // X方向脚長
                // The L is anchored at its outer corner, so the section extends from the center
                // into the local +X, +Y quadrant.
                double width = double.Parse(parts[1], CultureInfo.InvariantCulture) * _conversionFactor;         // Y方向脚長
                double thickness = double.Parse(parts[2], CultureInfo.InvariantCulture) * _conversionFactor;      // 板厚

                // L型の6つの点を定義（ローカル座標系で左下基準）
                var localPoints = new List<Point3d>
                {
                    new Point3d(height, thickness, 0),      // X脚先端の内側
                    new Point3d(thickness, thickness, 0),   // 入隅
                    new Point3d(thickness, width, 0),       // Y脚先端の内側
                    new Point3d(0, width, 0),               // Y脚先端の外側
                    new Point3d(0, 0, 0),                   // 原点
                    new Point3d(height, 0, 0)               // X脚先端の外側
                };

                // 各点を rotation で回転させ、centerを中心に配置
                var rotatedPoints = new List<Point3d>();
                // Rotation is about the outer corner at the center point.
                double angle = rotationDeg * Math.PI / 180.0;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);

                foreach (var localPoint in localPoints)
                {
                    // ローカル座標から回転して最終座標を計算
                    double x = localPoint.X * cos - localPoint.Y * sin + center.X;
                    double y = localPoint.X * sin + localPoint.Y * cos + center.Y;
                    rotatedPoints.Add(new Point3d(x, y, 0));
                }

                // 最後に始点に戻して閉じる
                rotatedPoints.Add(rotatedPoints[0]);

                var polyline = new Polyline(rotatedPoints);
                // A single closed curve is returned, which CreateHatch fills whole.
                curves.Add(polyline.ToNurbsCurve());
            }
            catch (Exception)
            {
                // フォールバック
                var defaultRect = CreateRotatedRectangle(center, 90.0 * _conversionFactor, 90.0 * _conversionFactor, rotationDeg);
                // The catch fallback is a 90 × 90 square, scaled.
                curves.Add(defaultRect.ToNurbsCurve());
            }

            return curves;
        }

        /// <summary>
        /// Returns the name of the level just before the given one in _data.Levels, or the given
        /// name itself when there is none.
        /// </summary>
        private string GetLowerFloor(string currentFloor)
        {
            if (_data.Levels == null || _data.Levels.Count == 0) return currentFloor;
            var levels = _data.Levels;
            int idx = levels.FindIndex(l => l.Name == currentFloor);
            // The level order in _data.Levels is taken to run from bottom to top. An unknown floor
            // name (index -1) and the first level both return the floor itself.
            if (idx <= 0) return currentFloor;  // 最初のレベル
            // The lookup compares names exactly, including case.
            return levels[idx - 1].Name;
        }

        /// <summary>
        /// Returns a column or post width projected onto the beam direction, in model units, for
        /// trimming beam ends.
        /// </summary>
        private double GetColumnWidthAtGrid(string gridIntersection, string floor, Vector3d beamDirection)
        {
            // 指定の交点と階にある柱を検索
            if (_data.Layout_Column != null)
            {
                // Columns are searched before posts. The first non-void match at the same
                // intersection, compared case-insensitively, wins, and a post there is used only
                // if no column with a valid catalog exists.
                var column = _data.Layout_Column.FirstOrDefault(c =>
                    !c.Is_Void && c.Floor == floor && c.Grid_Intersection.Equals(gridIntersection, StringComparison.OrdinalIgnoreCase));

                // Only the first matching column is checked. If its catalog is missing, the search
                // moves on to posts and does not try another column.
                if (column != null)
                {
                    // A null Type_ID makes ContainsKey throw. The exception reaches
                    // GenerateMainBeams, whose catch skips that beam.
                    var catalog = _catalogCache.ContainsKey(column.Type_ID) ? _catalogCache[column.Type_ID] as ColumnCatalog : null;
                    if (catalog != null)
                    {
                        string sectionProfile = MB_CatalogHelper.GetColumnSectionProfile(catalog);
                        string shapeType = MB_CatalogHelper.GetColumnShapeType(catalog);
                        double width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
                        // Width and depth are parsed in spreadsheet units and scaled in the
                        // projections below.
                        double depth = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);

                        // 柱の回転方向を計算
                        double angle = column.Rotation * Math.PI / 180.0;
                        Vector3d colLocalX = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);      // 柱のローカルX軸
                        // The column's local axes follow its Rotation, the same angle used to draw
                        // its section.
                        Vector3d colLocalY = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0);     // 柱のローカルY軸

                        // 梁方向への柱幅・せいの投影
                        double widthAlongBeam = Math.Abs(beamDirection * colLocalX) * width * _conversionFactor;
                        // Example with a factor of 1: a 600 × 400 column with rotation 0 gives 600
                        // for a beam along X and 400 for a beam along Y. At 45°, both projections
                        // are about 424 and 283, so 424 is used.
                        double depthAlongBeam = Math.Abs(beamDirection * colLocalY) * depth * _conversionFactor;

                        // 大きい方を返す（梁軸線上の実際の柱幅）
                        return Math.Max(widthAlongBeam, depthAlongBeam);
                    }
                }
            }

            // 間柱でも検索
            if (_data.Layout_Post != null)
            {
                // Posts are matched by the same intersection and floor rule as columns.
                var post = _data.Layout_Post.FirstOrDefault(p =>
                    !p.Is_Void && p.Floor == floor && p.Grid_Intersection.Equals(gridIntersection, StringComparison.OrdinalIgnoreCase));

                if (post != null)
                {
                    var catalog = _catalogCache.ContainsKey(post.Type_ID) ? _catalogCache[post.Type_ID] as PostCatalog : null;
                    // The post catalog has its own helpers, but the projection below is the same
                    // as for columns.
                    if (catalog != null)
                    {
                        string sectionProfile = MB_CatalogHelper.GetPostSectionProfile(catalog);
                        string shapeType = MB_CatalogHelper.GetPostShapeType(catalog);
                        double width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
                        double depth = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);

                        // 柱の回転方向を計算
                        double angle = post.Rotation * Math.PI / 180.0;
                        // The post's rotation sets its local axes, as for columns.
                        Vector3d colLocalX = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0);
                        Vector3d colLocalY = new Vector3d(-Math.Sin(angle), Math.Cos(angle), 0);

                        // 梁方向への柱幅・せいの投影
                        double widthAlongBeam = Math.Abs(beamDirection * colLocalX) * width * _conversionFactor;
                        // The larger projection is returned, the same as for columns.
                        double depthAlongBeam = Math.Abs(beamDirection * colLocalY) * depth * _conversionFactor;

                        // 大きい方を返す（梁軸線上の実際の柱幅）
                        return Math.Max(widthAlongBeam, depthAlongBeam);
                    }
                }
            }

            // A 0 result means no trim at that end in CreateBeamOutlines.
            return 0;
        }
    }
}
