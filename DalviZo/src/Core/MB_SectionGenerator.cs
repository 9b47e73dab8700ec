/*
 * Draws a two-dimensional elevation of the frame along one grid line, returned as a tree of
 * PlanLayer objects that hold curves and texts. The constructor caches every catalog entry by
 * Type_ID, fixes the unit conversion factor and builds a height calculator. GenerateSection is the
 * entry point: it picks the grid, then calls one generator per member kind for each level, and
 * ends with level labels, dimensions and the title. Every generator maps plan coordinates onto a
 * flat drawing: the horizontal axis is model Y for an X-axis grid and model X otherwise, the
 * vertical axis is elevation, all at Z = 0 and shifted by the caller's xOffset and yOffset. Most
 * member generators wrap each member in an empty catch, so one bad record is skipped without
 * stopping the drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;
using DalviZo.Helpers;
using Rhino.Geometry;

namespace DalviZo.Core
{
    /// <summary>
    /// Each instance is bound to one BuildingData and grid system through the constructor.
    /// GenerateSection only reads that cached state and adds to layers it creates itself, so it can
    /// be called for several grids with different offsets to lay several elevations side by side.
    /// </summary>
    public class MB_SectionGenerator
    {
        private BuildingData _data;
        private MB_GridSystem _gridSystem;
        private StructuralPlanSettings _settings;
        /// <summary>
        /// Maps Type_ID to a catalog entry of any kind. Lookups cast with "as", so a Type_ID that
        /// resolves to an entry of another kind gives null, and that member is skipped.
        /// </summary>
        private Dictionary<string, ICatalog> _catalogCache;
        /// <summary>
        /// Multiplied onto raw data values such as grid distances, offsets and profile sizes to
        /// turn them into model units. The dimension texts divide by it again to show data-unit
        /// numbers.
        /// </summary>
        private double _conversionFactor;
        /// <summary>
        /// Chooses between the larger metric constants and the smaller imperial ones for margins,
        /// clearances and default heights throughout the class, for example a column label margin
        /// of 200 or 8.
        /// </summary>
        private bool _isExcelMetric;
        /// <summary>
        /// Supplies floor levels, top-of-beam levels, slab top levels, and column and wall heights
        /// in data units. Callers scale the results with _conversionFactor.
        /// </summary>
        private MB_HeightCalculator _heightCalc;
        /// <summary>
        /// When true, GenerateTitle adds a note line under the title if SectionLineHasNodeOffset
        /// finds a shifted node on the drawn grid line.
        /// </summary>
        public bool ShowNodeOffsetNote { get; set; } = true;

        /// <summary>
        /// Expects data.Structural_Plan and data.Levels to be set. If Global is null or its
        /// UnitSystem is blank, the null-conditional check short-circuits to metric before
        /// UnitSystem is read.
        /// </summary>
        public MB_SectionGenerator(BuildingData data, MB_GridSystem gridSystem)
        {
            _data = data;
            _gridSystem = gridSystem;
            _settings = data.Structural_Plan;
            _heightCalc = new MB_HeightCalculator(data.Global, data.Levels);

            // 単位系が未設定または metric のときはメートル系として扱う
            _isExcelMetric = string.IsNullOrWhiteSpace(data.Global?.UnitSystem) || data.Global.UnitSystem.Equals("metric", StringComparison.OrdinalIgnoreCase);

            _catalogCache = new Dictionary<string, ICatalog>();
            // Catalogs are loaded in a fixed order: column, main beam, secondary beam, wall, slab,
            // brace, post. A Type_ID that appears in two catalogs keeps the entry loaded last, so
            // a post with the same ID as a column replaces it in the cache.
            if (data.Catalog_Column != null) foreach (var c in data.Catalog_Column) _catalogCache[c.Type_ID] = c;
            if (data.Catalog_MainBeam != null) foreach (var b in data.Catalog_MainBeam) _catalogCache[b.Type_ID] = b;
            if (data.Catalog_SecondaryBeam != null) foreach (var b in data.Catalog_SecondaryBeam) _catalogCache[b.Type_ID] = b;
            if (data.Catalog_Wall != null) foreach (var w in data.Catalog_Wall) _catalogCache[w.Type_ID] = w;
            if (data.Catalog_Slab != null) foreach (var s in data.Catalog_Slab) _catalogCache[s.Type_ID] = s;
            if (data.Catalog_Brace != null) foreach (var b in data.Catalog_Brace) _catalogCache[b.Type_ID] = b;
            if (data.Catalog_Post != null) foreach (var p in data.Catalog_Post) _catalogCache[p.Type_ID] = p;

            // Without an active Rhino document the model unit falls back to millimetres, so the
            // factor is then computed against millimetres.
            _conversionFactor = data.GetConversionFactor(Rhino.RhinoDoc.ActiveDoc?.ModelUnitSystem ?? Rhino.UnitSystem.Millimeters);
        }

        /// <summary>
        /// Returns a root layer named after the grid. Its children come in a fixed order: grid
        /// lines, grid labels, eight member groups per level in list order, then level labels,
        /// height and span dimensions, and the title. An unknown grid name throws ArgumentException
        /// before any layer is built.
        /// </summary>
        public PlanLayer GenerateSection(string gridName, double xOffset, double yOffset)
        {
            // Grid labels are matched case-insensitively, so "x1" finds "X1". With duplicate
            // labels the first grid in the list wins.
            var grid = _data.Grids.FirstOrDefault(g => g.Label.Equals(gridName, StringComparison.OrdinalIgnoreCase));
            if (grid == null) throw new ArgumentException($"Grid '{gridName}' not found");

            // Only an axis of "X" gives an X section. Any other axis value, including a blank one,
            // is drawn as a Y section.
            bool isXSection = grid.Axis.Equals("X", StringComparison.OrdinalIgnoreCase);

            var sectionLayer = new PlanLayer($"Section_{gridName}");

            // The grid and label layers are built before the level loop, so they sit first among
            // the root's children.
            var gridsLayer = new PlanLayer("Grid");
            GenerateGridLines(gridsLayer, gridName, isXSection, xOffset, yOffset);
            sectionLayer.Children.Add(gridsLayer);

            var gridLabelsLayer = new PlanLayer("Grid_Labels");
            GenerateGridLabels(gridLabelsLayer, gridName, isXSection, xOffset, yOffset);
            sectionLayer.Children.Add(gridLabelsLayer);

            // Each level gets its own layers, prefixed with the level name, so members of
            // different floors stay separable. Slabs and cantilever slabs have no label layer.
            foreach (var level in _data.Levels)
            {
                var columnLayer = new PlanLayer($"{level.Name}_Column");
                var columnLabelLayer = new PlanLayer($"{level.Name}_Column_Labels");
                GenerateColumns(level.Name, gridName, isXSection, xOffset, yOffset, columnLayer, columnLabelLayer);
                sectionLayer.Children.Add(columnLayer);
                sectionLayer.Children.Add(columnLabelLayer);

                var postLayer = new PlanLayer($"{level.Name}_Post");
                var postLabelLayer = new PlanLayer($"{level.Name}_Post_Labels");
                GeneratePosts(level.Name, gridName, isXSection, xOffset, yOffset, postLayer, postLabelLayer);
                sectionLayer.Children.Add(postLayer);
                sectionLayer.Children.Add(postLabelLayer);

                var beamLayer = new PlanLayer($"{level.Name}_Beam");
                var beamLabelLayer = new PlanLayer($"{level.Name}_Beam_Labels");
                GenerateBeams(level.Name, gridName, isXSection, xOffset, yOffset, beamLayer, beamLabelLayer);
                sectionLayer.Children.Add(beamLayer);
                sectionLayer.Children.Add(beamLabelLayer);

                var wallLayer = new PlanLayer($"{level.Name}_Wall");
                var wallLabelLayer = new PlanLayer($"{level.Name}_Wall_Labels");
                GenerateWalls(level.Name, gridName, isXSection, xOffset, yOffset, wallLayer, wallLabelLayer);
                sectionLayer.Children.Add(wallLayer);
                sectionLayer.Children.Add(wallLabelLayer);

                var slabLayer = new PlanLayer($"{level.Name}_Slab");
                GenerateSlabs(level.Name, gridName, isXSection, xOffset, yOffset, slabLayer);
                sectionLayer.Children.Add(slabLayer);

                var braceLayer = new PlanLayer($"{level.Name}_Brace");
                var braceLabelLayer = new PlanLayer($"{level.Name}_Brace_Labels");
                GenerateBraces(level.Name, gridName, isXSection, xOffset, yOffset, braceLayer, braceLabelLayer);
                sectionLayer.Children.Add(braceLayer);
                sectionLayer.Children.Add(braceLabelLayer);

                var cantilverBeamLayer = new PlanLayer($"{level.Name}_CantileverBeam");
                var cantilverBeamLabelLayer = new PlanLayer($"{level.Name}_CantileverBeam_Labels");
                GenerateCantileverBeams(level.Name, gridName, isXSection, xOffset, yOffset, cantilverBeamLayer, cantilverBeamLabelLayer);
                sectionLayer.Children.Add(cantilverBeamLayer);
                sectionLayer.Children.Add(cantilverBeamLabelLayer);

                var cantilverSlabLayer = new PlanLayer($"{level.Name}_CantileverSlab");
                GenerateCantileverSlabs(level.Name, gridName, isXSection, xOffset, yOffset, cantilverSlabLayer);
                sectionLayer.Children.Add(cantilverSlabLayer);
            }

            // Level labels, dimensions and title are drawn once for the whole section after all
            // levels are done, because they span every level.
            var levelLabelLayer = new PlanLayer("Level_Labels");
            GenerateLevelLabels(gridName, isXSection, xOffset, yOffset, levelLabelLayer);
            sectionLayer.Children.Add(levelLabelLayer);

            var heightDimLayer = new PlanLayer("Dimensions_Height");
            GenerateHeightDimensions(gridName, isXSection, xOffset, yOffset, heightDimLayer);
            sectionLayer.Children.Add(heightDimLayer);

            var spanDimLayer = new PlanLayer("Dimensions_Span");
            GenerateSpanDimensions(gridName, isXSection, xOffset, yOffset, spanDimLayer);
            sectionLayer.Children.Add(spanDimLayer);

            var titleLayer = new PlanLayer("Title");
            GenerateTitle(gridName, isXSection, xOffset, yOffset, titleLayer);
            sectionLayer.Children.Add(titleLayer);

            return sectionLayer;
        }

        /// <summary>
        /// Draws the grids that cross this section line as vertical lines and every level as a
        /// horizontal line. At least one crossing grid is needed: with none, Min throws, and the
        /// exception leaves GenerateSection because this method has no catch.
        /// </summary>
        private void GenerateGridLines(PlanLayer layer, string sectionGridName, bool isXSection, double xOffset, double yOffset)
        {
            // An X section is cut along an X grid, so the grids seen crossing it are the Y grids,
            // and the reverse for a Y section.
            string targetAxis = isXSection ? "Y" : "X";
            List<GridLine> orthogonalGrids = _data.Grids
                .Where(g => g.Axis.Equals(targetAxis, StringComparison.OrdinalIgnoreCase))
                .ToList();
            
            // Calculate max height for vertical extent
            double maxHeight = CalculateMaxHeight();
            
            // Apply extension settings (convert from mm to model units)
            double gridExtensionStart = _settings.Grid_Extension_Start * _conversionFactor;
            // Worked example with a factor of 1: Grid_Extension_Start 1000 and Grid_Extension_End
            // 1500 make each vertical line run from 1000 below yOffset to 1500 above the top of
            // CalculateMaxHeight.
            double gridExtensionEnd = _settings.Grid_Extension_End * _conversionFactor;
            
            // Draw vertical grid lines (orthogonal grids)
            // Extend above top level (GL + maxHeight) with gridExtension
            // Extend below GL with gridExtension
            foreach (var grid in orthogonalGrids)
            {
                // The horizontal drawing coordinate is the grid's Distance, scaled. Nothing is
                // subtracted, so a grid at Distance 0 sits exactly on xOffset.
                double x = grid.Distance * _conversionFactor;
                Line gridLine = new Line(
                    new Point3d(xOffset + x, yOffset - gridExtensionStart, 0),
                    new Point3d(xOffset + x, yOffset + maxHeight + gridExtensionEnd, 0));
                layer.Geometries.Add(gridLine.ToNurbsCurve());
            }
            
            // Draw horizontal level lines (only for horizontal grids)
            // Calculate horizontal extent from minimum to maximum grid positions
            // Extend both sides with identical gridExtension, independent of grid numbers
            double minX = orthogonalGrids.Min(g => g.Distance) * _conversionFactor;
            double maxX = orthogonalGrids.Max(g => g.Distance) * _conversionFactor;
            
            foreach (var level in _data.Levels)
            {
                // Each level line sits at that level's floor level above yOffset, so yOffset marks
                // elevation zero of the drawing.
                double y = _heightCalc.GetFloorLevel(level.Name) * _conversionFactor;
                Line levelLine = new Line(
                    new Point3d(xOffset + minX - gridExtensionStart, yOffset + y, 0),
                    new Point3d(xOffset + maxX + gridExtensionEnd, yOffset + y, 0));
                layer.Geometries.Add(levelLine.ToNurbsCurve());
            }
        }

        /// <summary>
        /// Puts a circled label under the bottom end of each crossing grid line. Positions use the
        /// same Grid_Extension_Start as GenerateGridLines, so the balloons line up with the lines
        /// drawn there.
        /// </summary>
        private void GenerateGridLabels(PlanLayer layer, string sectionGridName, bool isXSection, double xOffset, double yOffset)
        {
            string targetAxis = isXSection ? "Y" : "X";
            List<GridLine> orthogonalGrids = _data.Grids
                .Where(g => g.Axis.Equals(targetAxis, StringComparison.OrdinalIgnoreCase))
                .ToList();
            
            // Grid circle radius based on FullScale to keep size fixed
            double circleRadius = _settings.Text_Height_Grid * _conversionFactor * 1.2; // 1.2x text height
            // The centre sits one radius plus Grid_Balloon_Offset_Base below the line's bottom
            // end, so the top of the circle lies exactly Grid_Balloon_Offset_Base below it. With
            // grid text height 250 the radius is 300.
            double balloonOffset = circleRadius + _settings.Grid_Balloon_Offset_Base * _conversionFactor;
            double gridExtensionStart = _settings.Grid_Extension_Start * _conversionFactor;

            foreach (var grid in orthogonalGrids)
            {
                double x = grid.Distance * _conversionFactor;
                
                // Position circle center below GL with offset
                Point3d circleCenter = new Point3d(xOffset + x, yOffset - gridExtensionStart - balloonOffset, 0);
                
                // Draw circle
                var circle = new Circle(circleCenter, circleRadius);
                layer.Geometries.Add(circle.ToNurbsCurve());
                
                // Draw text inside circle (centered, horizontal)
                var textPlane = new Plane(circleCenter, Vector3d.ZAxis);
                // 0.6 times the grid text height is half the circle radius of 1.2 times, so the
                // label fits inside the balloon whatever Text_Height_Grid is.
                double textHeight = _settings.Text_Height_Grid * _conversionFactor * 0.6;
                var text = new PlanText(grid.Label, circleCenter, textHeight, textPlane, layer.Name);
                layer.Texts.Add(text);
            }
        }

        /// <summary>
        /// Draws each column of one floor that stands on the section grid as a rectangle from its
        /// base level up by its calculated height, with its Type_ID to the right.
        /// </summary>
        private void GenerateColumns(string floor, string gridName, bool isXSection, double xOffset, double yOffset, 
            PlanLayer geomLayer, PlanLayer labelLayer)
        {
            if (_data.Layout_Column == null) return;

            // Keeps non-void columns whose Floor equals the level name exactly. IsOnGrid then
            // checks whether the column's intersection lies on the section line.
            var columns = _data.Layout_Column.Where(c => !c.Is_Void && c.Floor == floor && IsOnGrid(c.Grid_Intersection, gridName, isXSection)).ToList();

            foreach (var col in columns)
            {
                try
                {
                    // A missing Type_ID or a cached entry that is not a ColumnCatalog skips the
                    // column silently.
                    var catalog = _catalogCache.ContainsKey(col.Type_ID) ? _catalogCache[col.Type_ID] as ColumnCatalog : null;
                    if (catalog == null) continue;

                    // The grid intersection comes back in data units. Both it and the column's
                    // plan offsets are scaled here, so the offsets shift the drawn position along
                    // the section.
                    Point3d basePoint = _gridSystem.GetIntersection(col.Grid_Intersection);
                    basePoint.X = basePoint.X * _conversionFactor + col.Offset_X * _conversionFactor;
                    basePoint.Y = basePoint.Y * _conversionFactor + col.Offset_Y * _conversionFactor;
                    // The column base starts at the top-of-beam level of its own floor plus
                    // Offset_Base, so a negative Offset_Base drops it below that level.
                    double topBeamLevel = _heightCalc.GetTopOfBeamLevel(col.Floor) * _conversionFactor;
                    basePoint.Z = topBeamLevel + col.Offset_Base * _conversionFactor;

                    double height = _heightCalc.CalculateColumnHeight(col) * _conversionFactor;
                    // Only the horizontal coordinate across the section and the base Z of
                    // basePoint are used by the projection, so the other plan coordinate does not
                    // matter here.
                    var rect = ProjectColumnToSection(basePoint, catalog, height, isXSection, col.Rotation, xOffset, yOffset);
                    
                    if (rect.IsValid)
                    {
                        geomLayer.Geometries.Add(rect.ToNurbsCurve());
                        
                        // Metric data uses the larger margin, 200, and imperial data uses 8, both
                        // scaled like any other data value.
                        double textMargin = _isExcelMetric ? 200 : 8;
                        double width = rect.X.Length;
                        // The anchor sits a full rectangle width plus the margin to the right of
                        // the centre, so the gap after the right edge is half the width plus the
                        // margin. A 600-wide column with a 200 margin puts its label 800 right of
                        // the centre.
                        Point3d textPos = new Point3d(rect.Center.X + width + textMargin * _conversionFactor, rect.Center.Y, 0);
                        Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
                        double textHeight = _settings.Text_Height_Member * _conversionFactor;
                        labelLayer.Texts.Add(new PlanText(col.Type_ID, textPos, textHeight, textPlane, labelLayer.Name));
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Builds the column outline as a rectangle that starts at base Z and rises by height,
        /// centred on the column's horizontal coordinate. Posts and columns share this projection.
        /// </summary>
        private Rectangle3d ProjectColumnToSection(Point3d basePoint, ColumnCatalog catalog, double height, bool isXSection, double rotation, double xOffset, double yOffset)
        {
            // Determine width based on rotation (W>D = Strong Axis / Depth)
            double width, depth;
            GetColumnSectionSize(catalog, isXSection, rotation, out width, out depth);

            // In an X section the horizontal drawing axis is model Y, so the column's Y position
            // becomes its place along the elevation.
            double centerH = isXSection ? basePoint.Y : basePoint.X;
            double centerZ = basePoint.Z;

            // The plane origin is half the height above the base, and the Y interval is symmetric,
            // so the bottom edge falls exactly on base Z.
            Point3d center = new Point3d(xOffset + centerH, yOffset + centerZ + height / 2, 0);
            Plane plane = new Plane(center, Vector3d.ZAxis);
            Interval intervalX = new Interval(-width / 2, width / 2);
            Interval intervalY = new Interval(-height / 2, height / 2);

            return new Rectangle3d(plane, intervalX, intervalY);
        }

        /// <summary>
        /// Returns the catalog width and depth, scaled to model units and swapped when the rotation
        /// is near a right angle. Both section directions apply the same swap, so the drawn width
        /// is the profile width unless the column is turned.
        /// </summary>
        private void GetColumnSectionSize(ColumnCatalog catalog, bool isXSection, double rotation, out double width, out double depth)
        {
            string sectionProfile = MB_CatalogHelper.GetColumnSectionProfile(catalog);
            string shapeType = MB_CatalogHelper.GetColumnShapeType(catalog);

            double baseWidth = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile) * _conversionFactor;
            double baseDepth = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile) * _conversionFactor;

            // Normalize rotation
            double rot = rotation % 360;
            // The C# remainder keeps the sign of the dividend, so -90 % 360 is -90. Adding 360
            // gives 270, which then counts as rotated.
            if (rot < 0) rot += 360;

            // Only angles strictly inside 45–135 or 225–315 swap width and depth. Exactly 45, 135,
            // 225 or 315 keep the unrotated sizes, as do 0 and 180.
            bool isRotated = (rot > 45 && rot < 135) || (rot > 225 && rot < 315);

            if (isXSection)
            {
                // X-Section (Frame along X): Depth = Height, Width = Horizontal
                // If not rotated: Width = W (along X), Depth = D (along Y)
                // If rotated: Width = D (along X), Depth = W (along Y)
                if (isRotated) { width = baseDepth; depth = baseWidth; }
                else { width = baseWidth; depth = baseDepth; }
            }
            else
            {
                // Y-Section (Frame along Y): Depth = Height, Width = Horizontal
                // If not rotated: Width = D (along Y), Depth = W (along X)
                // If rotated: Width = W (along Y), Depth = D (along X)
                if (isRotated) { width = baseDepth; depth = baseWidth; }
                else { width = baseWidth; depth = baseDepth; }
            }
        }

        /// <summary>
        /// Draws posts like short columns, but only those whose offset across the section stays
        /// within the display tolerance.
        /// </summary>
        private void GeneratePosts(string floor, string gridName, bool isXSection, double xOffset, double yOffset, 
            PlanLayer geomLayer, PlanLayer labelLayer)
        {
            if (_data.Layout_Post == null) return;

            // Besides floor and grid matching, IsPostWithinTolerance drops posts pushed too far
            // off the section plane, for example Position_X 150 against a tolerance of 100 in an X
            // section.
            var posts = _data.Layout_Post.Where(p => !p.Is_Void && p.Floor == floor && IsOnGrid(p.Grid_Intersection, gridName, isXSection) && IsPostWithinTolerance(p, isXSection)).ToList();

            foreach (var post in posts)
            {
                try
                {
                    // Look up catalog
                    var catalog = _catalogCache.ContainsKey(post.Type_ID) ? _catalogCache[post.Type_ID] as PostCatalog : null;
                    if (catalog == null) continue;

                    // Treat post like a short column
                    // Base Z = Top of Beam (Floor) + Position_Z
                    
                    Point3d basePoint = _gridSystem.GetIntersection(post.Grid_Intersection);
                    // Position_X and Position_Y play the role that Offset_X and Offset_Y play for
                    // columns. They are added in data units before scaling.
                    basePoint.X = basePoint.X * _conversionFactor + post.Position_X * _conversionFactor;
                    basePoint.Y = basePoint.Y * _conversionFactor + post.Position_Y * _conversionFactor;
                    
                    // Calculate Base Z
                    double topBeamLevel = _heightCalc.GetTopOfBeamLevel(post.Floor) * _conversionFactor;
                    // As with columns, the base is the top-of-beam level of the post's floor plus
                    // Offset_Base.
                    basePoint.Z = topBeamLevel + post.Offset_Base * _conversionFactor;

                    // Pass a dummy LayoutColumn to CalculateColumnHeight (reuses logic for finding next floor)
                    double height = _heightCalc.CalculateColumnHeight(new LayoutColumn { Floor = post.Floor, Offset_Base = post.Offset_Base, Offset_Top = post.Offset_Top }) * _conversionFactor;
                    
                    // Post catalog has compatible props (Section_Profile...) so cast or map it
                    // ColumnCatalog and PostCatalog have same relevant properties for size calculation
                    var colCatalog = new ColumnCatalog 
                    { 
                        Type_ID = catalog.Type_ID,
                        Member_Type = catalog.Member_Type, 
                        Section_Profile_S_Start = catalog.Section_Profile_S_Start, 
                        Section_Profile_RC_Start = catalog.Section_Profile_RC_Start, 
                        Section_Profile_W_Start = catalog.Section_Profile_W_Start, 
                        ShapeType_S = catalog.ShapeType_S,
                        ShapeType_RC = catalog.ShapeType_RC,
                        ShapeType_W = catalog.ShapeType_W
                    };

                    // The height comes from CalculateColumnHeight given a temporary LayoutColumn
                    // that carries only Floor, Offset_Base and Offset_Top. The size comes from a
                    // ColumnCatalog copy that carries only the member type, start profiles and
                    // shape types, so posts reuse the column rules for both.
                    var rect = ProjectColumnToSection(basePoint, colCatalog, height, isXSection, post.Rotation, xOffset, yOffset);
                    
                    if (rect.IsValid)
                    {
                        geomLayer.Geometries.Add(rect.ToNurbsCurve());
                        
                        // Label: Catalog ID on right
                        double textMargin = _isExcelMetric ? 200 : 8;
                        // The label uses the same right-side rule and margin as columns, so column
                        // and post labels line up when they share a horizontal position.
                        double width = rect.X.Length;
                        Point3d textPos = new Point3d(rect.Center.X + width + textMargin * _conversionFactor, rect.Center.Y, 0);
                        Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
                        double textHeight = _settings.Text_Height_Member * _conversionFactor;
                        labelLayer.Texts.Add(new PlanText(post.Type_ID, textPos, textHeight, textPlane, labelLayer.Name));
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Draws main beams of one floor that run along the section line. Each is cut back at
        /// supporting columns, then drawn as one rectangle or as tapered pieces, and labelled above
        /// with its Type_ID.
        /// </summary>
        private void GenerateBeams(string floor, string gridName, bool isXSection, double xOffset, double yOffset, 
            PlanLayer geomLayer, PlanLayer labelLayer)
        {
            if (_data.Layout_MainBeam != null)
            {
                // A beam passes this filter when either end lies on the section grid, so beams
                // crossing the section also pass. ProjectBeamToSection and
                // ProjectTaperedBeamToSection then reject those that do not run along it.
                var beams = _data.Layout_MainBeam.Where(b => !b.Is_Void && b.Floor == floor && IsBeamOnGrid(b.Start_Grid, b.End_Grid, gridName, isXSection)).ToList();

                foreach (var beam in beams)
                {
                    try
                    {
                        // Only MainBeamCatalog entries are drawn. Any other kind cached under the
                        // same Type_ID skips the beam.
                        var catalog = _catalogCache.ContainsKey(beam.Type_ID) ? _catalogCache[beam.Type_ID] as MainBeamCatalog : null;
                        if (catalog == null) continue;

                        Point3d startPoint = _gridSystem.GetIntersection(beam.Start_Grid);
                        Point3d endPoint = _gridSystem.GetIntersection(beam.End_Grid);

                        startPoint.X = startPoint.X * _conversionFactor + beam.Offset_Start_X * _conversionFactor;
                        startPoint.Y = startPoint.Y * _conversionFactor + beam.Offset_Start_Y * _conversionFactor;

                        endPoint.X = endPoint.X * _conversionFactor + beam.Offset_End_X * _conversionFactor;
                        endPoint.Y = endPoint.Y * _conversionFactor + beam.Offset_End_Y * _conversionFactor;
                        
                        // The beam top starts at its floor's top-of-beam level. The Z offsets and
                        // justification below shift it.
                        double topLevel = _heightCalc.GetTopOfBeamLevel(beam.Floor) * _conversionFactor;
                        
                        // Apply beam Z offset
                        double beamZOffset = (beam.Offset_Start_Z + beam.Offset_End_Z) / 2.0;
                        // A sloped beam is drawn flat at the mean of its two end offsets.
                        // Offset_Start_Z 100 and Offset_End_Z -50 lift it by 25.
                        topLevel += beamZOffset * _conversionFactor;
                        
                        // Beam level adjustment by justification
                        topLevel += JustificationHelper.GetFloorLevelOffset(beam.Justification, JustificationHelper.GetSectionDepth(catalog), _conversionFactor);

                        // Determine column widths at start and end grids for cutting
                        string currentLevel = beam.Floor;
                        // The columns under a floor's beams are looked up on the level below. At
                        // the first level, or for an unknown floor, the same floor is used.
                        string lowerLevel = GetLowerFloor(currentLevel);

                        // A zero width means no column or post was found at that end, and the span
                        // there is not cut.
                        double startColumnWidth = GetColumnWidthAtGrid(beam.Start_Grid, lowerLevel, isXSection);
                        double endColumnWidth = GetColumnWidthAtGrid(beam.End_Grid, lowerLevel, isXSection);

                        // A null section count counts as one section. Any text other than "1" goes
                        // to the tapered path, which only draws "2" and "3".
                        string numSections = catalog.Number_Of_Sections ?? "1";

                        Rectangle3d? beamRect = null;

                        if (numSections == "1")
                        {
                            // Single section beam
                            string profile = MB_CatalogHelper.GetMainBeamSectionProfile(catalog);
                            double width = 0;
                            double height = 0;

                            // The ?? operator binds tighter than ?:, so the "Rect" default applies
                            // only when the member type is neither "S" nor "W" and ShapeType_RC is
                            // null. An S or W beam can pass a null shape type.
                            string shapeType = catalog.Member_Type == "S" ? catalog.ShapeType_S :
                                   catalog.Member_Type == "W" ? catalog.ShapeType_W :
                                   catalog.ShapeType_RC ?? "Rect";               width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, profile);
                            // Width and depth stay in data units here, because
                            // ProjectBeamToSection scales them itself.
                            height = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, profile);
                            
                            // ProjectBeamToSection adds the outline to the layer on success and
                            // returns null for beams that cross the section, so those get no label
                            // either.
                            beamRect = ProjectBeamToSection(startPoint, endPoint, width, height, topLevel, isXSection, xOffset, yOffset, geomLayer, startColumnWidth, endColumnWidth);
                        }
                        else
                        {
                            // Multi-section beam (tapered)
                            beamRect = ProjectTaperedBeamToSection(startPoint, endPoint, catalog, beam, topLevel, isXSection, xOffset, yOffset, geomLayer, startColumnWidth, endColumnWidth);
                        }

                        // For tapered beams the returned rectangle is never added to the layer. It
                        // only decides whether a label is placed and where.
                        if (beamRect.HasValue && beamRect.Value.IsValid)
                        {
                            // The label height uses the depth parsed from the main-beam profile
                            // without a shape type, not the drawn rectangle, so on tapered beams
                            // it ignores the actual end depths.
                            double labelDepth = MB_CatalogHelper.ParseDepth(MB_CatalogHelper.GetMainBeamSectionProfile(catalog), null);
                            double textMargin = _isExcelMetric ? 50 : 2;
                            // With depth 600, text height 250 and margin 50 at a factor of 1, the
                            // label anchor sits 300 + 250 + 50 = 600 above the rectangle centre,
                            // clearing the beam top by one text height plus the margin.
                            Point3d textPos = new Point3d(beamRect.Value.Center.X, beamRect.Value.Center.Y + labelDepth * _conversionFactor / 2 + _settings.Text_Height_Member * _conversionFactor + textMargin * _conversionFactor, 0);
                            Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
                            double textHeight = _settings.Text_Height_Member * _conversionFactor;
                            labelLayer.Texts.Add(new PlanText(beam.Type_ID, textPos, textHeight, textPlane, labelLayer.Name));
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Draws a constant-section beam as a rectangle hanging below topLevel, its span shortened
        /// by half the column width at each end. Returns the rectangle, or null when the beam does
        /// not run along the section or the rectangle is invalid.
        /// </summary>
        private Rectangle3d? ProjectBeamToSection(Point3d start, Point3d end, double width, double depth, double topLevel, bool isXSection, double xOffset, double yOffset, PlanLayer layer, double startColumnWidth = 0, double endColumnWidth = 0)
        {
            width *= _conversionFactor;
            depth *= _conversionFactor;

            // The parallel check runs on the model-unit plan points before any cutting, so a beam
            // crossing the section returns null without touching the layer.
            if (!IsBeamParallelToSection(start, end, isXSection)) return null;
            
            // Cut the span by half of the column width at each end
            double gStart = isXSection ? start.Y : start.X;
            double gEnd = isXSection ? end.Y : end.X;
            double adjStart = gStart;
            double adjEnd = gEnd;
            
            if (startColumnWidth > 0)
            {
                // Each cut moves an end toward the other one. With gStart 0, gEnd 6000 and column
                // widths 600 and 800, adjStart becomes 300 and adjEnd 5600, giving a span of 5300
                // centred at 2950.
                adjStart += (gEnd > gStart ? 1 : -1) * (startColumnWidth / 2.0);
            }
            if (endColumnWidth > 0)
            {
                adjEnd += (gStart > gEnd ? 1 : -1) * (endColumnWidth / 2.0);
            }
            
            double adjustedSpanDimension = System.Math.Abs(adjEnd - adjStart);
            double centerCoord = (adjStart + adjEnd) / 2;

            // The centre is half the depth below topLevel, so the top edge of the rectangle sits
            // exactly on topLevel.
            Point3d center = new Point3d(xOffset + centerCoord, yOffset + topLevel - depth / 2, 0);
            Plane plane = new Plane(center, Vector3d.ZAxis);
            Interval intervalX = new Interval(-adjustedSpanDimension / 2, adjustedSpanDimension / 2);
            Interval intervalY = new Interval(-depth / 2, depth / 2);

            var rect = new Rectangle3d(plane, intervalX, intervalY);
            
            if (rect.IsValid)
            {
                layer.Geometries.Add(rect.ToNurbsCurve());
                return rect;
            }
            return null;
        }

        /// <summary>
        /// Decides whether a member runs along the section by comparing its plan displacement on
        /// both axes. The larger one must lie on the section's horizontal drawing axis. Equal
        /// displacements, including a zero-length member, return false.
        /// </summary>
        private bool IsBeamParallelToSection(Point3d start, Point3d end, bool isXSection)
        {
            if (isXSection)
            {
                // X section: beam should be along Y or vertical
                return System.Math.Abs(end.Y - start.Y) > System.Math.Abs(end.X - start.X);
            }
            else
            {
                // Y section: beam should be along X or vertical
                return System.Math.Abs(end.X - start.X) > System.Math.Abs(end.Y - start.Y);
            }
        }

        private Rectangle3d? ProjectTaperedBeamToSection(Point3d start, Point3d end, MainBeamCatalog catalog, 
            LayoutMainBeam beam, double topLevel, bool isXSection, double xOffset, double yOffset, PlanLayer layer, 
            double startColumnWidth = 0, double endColumnWidth = 0)
        {
            if (!IsBeamParallelToSection(start, end, isXSection)) return null;

            string numSections = catalog.Number_Of_Sections ?? "1";
            // A null member type counts as RC. Upper-casing makes "s" and "rc" match the cases
            // below.
            string memberType = catalog.Member_Type?.ToUpper() ?? "RC";
            // RC and SRC share the RC shape type and default to "Rect". S and W fall back to an
            // empty shape type, as does any unknown member type.
            string shapeType = memberType switch
            {
                "S" => catalog.ShapeType_S ?? "",
                "RC" or "SRC" => catalog.ShapeType_RC ?? "Rect",
                "W" => catalog.ShapeType_W ?? "",
                _ => ""
            };
            
            // Get depths for each section with member type awareness
            double depthStart = 0, depthMiddle = 0, depthEnd = 0;
            double widthStart = 0, widthMiddle = 0, widthEnd = 0;
            
            // Each position takes its sizes from the profile of the matching member type. A blank
            // profile leaves that depth at 0, and an unknown member type leaves every depth at 0,
            // which draws the pieces as flat lines.
            switch (memberType)
            {
                case "S":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Start))
                    {
                        depthStart = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_S_Start) * _conversionFactor;
                        widthStart = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_S_Start) * _conversionFactor;
                    }
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_Middle))
                    {
                        depthMiddle = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_S_Middle) * _conversionFactor;
                        widthMiddle = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_S_Middle) * _conversionFactor;
                    }
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_S_End))
                    {
                        depthEnd = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_S_End) * _conversionFactor;
                        widthEnd = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_S_End) * _conversionFactor;
                    }
                    break;
                case "RC":
                case "SRC":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Start))
                    {
                        depthStart = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_RC_Start) * _conversionFactor;
                        widthStart = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_RC_Start) * _conversionFactor;
                    }
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_Middle))
                    {
                        depthMiddle = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_RC_Middle) * _conversionFactor;
                        widthMiddle = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_RC_Middle) * _conversionFactor;
                    }
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_RC_End))
                    {
                        depthEnd = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_RC_End) * _conversionFactor;
                        widthEnd = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_RC_End) * _conversionFactor;
                    }
                    break;
                case "W":
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Start))
                    {
                        depthStart = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_W_Start) * _conversionFactor;
                        widthStart = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_W_Start) * _conversionFactor;
                    }
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_Middle))
                    {
                        depthMiddle = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_W_Middle) * _conversionFactor;
                        widthMiddle = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_W_Middle) * _conversionFactor;
                    }
                    if (!string.IsNullOrWhiteSpace(catalog.Section_Profile_W_End))
                    {
                        depthEnd = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, catalog.Section_Profile_W_End) * _conversionFactor;
                        widthEnd = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, catalog.Section_Profile_W_End) * _conversionFactor;
                    }
                    break;
            }
            
            // Cut-adjusted nominal coordinates for tapered beams
            double gStart = isXSection ? start.Y : start.X;
            double gEnd = isXSection ? end.Y : end.X;
            
            double adjStart = gStart;
            double adjEnd = gEnd;
            
            if (startColumnWidth > 0)
            {
                adjStart += (gEnd > gStart ? 1 : -1) * (startColumnWidth / 2.0);
            }
            if (endColumnWidth > 0)
            {
                adjEnd += (gStart > gEnd ? 1 : -1) * (endColumnWidth / 2.0);
            }
            
            // Strict axial rule: Taper beams span dimension is cut by rigidly half of column axial width
            double spanLengthAlongSection = System.Math.Abs(adjEnd - adjStart);
            double centerCoord = (adjStart + adjEnd) / 2.0;

            // A two-section beam is one trapezoid whose depth runs straight from the start depth
            // to the end depth over the cut span.
            if (numSections == "2")
            {
                // 2-section tapered beam
                CreateTrapezoid(adjStart, adjEnd, depthStart, depthEnd, topLevel, xOffset, yOffset, isXSection, layer);

                double maxDepth = (depthStart + depthEnd) / 2.0;
                Point3d center = new Point3d(xOffset + centerCoord, yOffset + topLevel - maxDepth / 2, 0);
                Rectangle3d rect = new Rectangle3d(new Plane(center, Vector3d.ZAxis), 
                    new Interval(-spanLengthAlongSection / 2, spanLengthAlongSection / 2), 
                    new Interval(-maxDepth / 2, maxDepth / 2));
                return rect;
            }
            else if (numSections == "3")
            {
                // 3-section tapered beam
                double taperStart = catalog.Taper_Length_Start.GetValueOrDefault() * _conversionFactor;
                double taperEnd = catalog.Taper_Length_End.GetValueOrDefault() * _conversionFactor;

                // Determine direction
                double dirMult = (gEnd > gStart) ? 1 : -1;
                double midStart = adjStart + dirMult * taperStart;
                double midEnd = adjEnd - dirMult * taperEnd;

                // Section 1: tapered
                CreateTrapezoid(adjStart, midStart, depthStart, depthMiddle, topLevel, xOffset, yOffset, isXSection, layer);

                // Section 2: constant
                CreateTrapezoid(midStart, midEnd, depthMiddle, depthMiddle, topLevel, xOffset, yOffset, isXSection, layer);

                // Section 3: tapered
                CreateTrapezoid(midEnd, adjEnd, depthMiddle, depthEnd, topLevel, xOffset, yOffset, isXSection, layer);

                Point3d center = new Point3d(xOffset + centerCoord, yOffset + topLevel - depthMiddle / 2, 0);
                Rectangle3d rect = new Rectangle3d(new Plane(center, Vector3d.ZAxis), 
                    new Interval(-spanLengthAlongSection / 2, spanLengthAlongSection / 2), 
                    new Interval(-depthMiddle / 2, depthMiddle / 2));
                return rect;
            }

            // Any other section count, such as "4", draws nothing and returns null, so the caller
            // adds no label.
            return null;
        }

        /// <summary>
        /// Adds one closed four-sided outline: the top edge lies on topLevel between the two
        /// horizontal positions, and the bottom edge drops by startDepth at one end and endDepth at
        /// the other. The order p1, p2, p4, p3 walks the outline without crossing itself.
        /// </summary>
        private void CreateTrapezoid(double startH, double endH, double startDepth, double endDepth, 
            double topLevel, double xOffset, double yOffset, bool isXSection, PlanLayer layer)
        {
            Point3d p1 = new Point3d(xOffset + startH, yOffset + topLevel, 0);
            Point3d p2 = new Point3d(xOffset + endH, yOffset + topLevel, 0);
            Point3d p3 = new Point3d(xOffset + startH, yOffset + topLevel - startDepth, 0);
            Point3d p4 = new Point3d(xOffset + endH, yOffset + topLevel - endDepth, 0);

            Polyline pl = new Polyline(new List<Point3d> { p1, p2, p4, p3, p1 });
            layer.Geometries.Add(pl.ToNurbsCurve());
        }

        /// <summary>
        /// Draws walls of one floor that run along the section line as rectangles between their
        /// computed base and top, with their Type_ID at the centre.
        /// </summary>
        private void GenerateWalls(string floor, string gridName, bool isXSection, double xOffset, double yOffset, 
            PlanLayer geomLayer, PlanLayer labelLayer)
        {
            if (_data.Layout_Wall == null) return;

            var walls = _data.Layout_Wall.Where(w => !w.Is_Void && w.Floor == floor && IsWallOnGrid(w.Start_Grid, w.End_Grid, gridName, isXSection)).ToList();

            // One registry serves all walls of this floor within this call and is passed to every
            // height calculation. A new one is made for each level.
            var beamRegistry = new MB_BeamRegistry();

            foreach (var wall in walls)
            {
                try
                {
                    // Only WallCatalog entries are drawn. Other kinds under the same Type_ID skip
                    // the wall.
                    var catalog = _catalogCache.ContainsKey(wall.Type_ID) ? _catalogCache[wall.Type_ID] as WallCatalog : null;
                    if (catalog == null) continue;

                    Point3d wallStart = _gridSystem.GetIntersection(wall.Start_Grid);
                    Point3d wallEnd = _gridSystem.GetIntersection(wall.End_Grid);

                    // Apply offsets (converted to model units)
                    wallStart.X = wallStart.X * _conversionFactor + wall.Offset_Start_X * _conversionFactor;
                    wallStart.Y = wallStart.Y * _conversionFactor + wall.Offset_Start_Y * _conversionFactor;
                    wallEnd.X = wallEnd.X * _conversionFactor + wall.Offset_End_X * _conversionFactor;
                    wallEnd.Y = wallEnd.Y * _conversionFactor + wall.Offset_End_Y * _conversionFactor;

                    // The thickness is computed in model units and passed to CalculateWallHeight
                    // together with the end points and the factor.
                    double thickness = catalog.Thickness * _conversionFactor;

                    // Calculate wall height
                    var (wallBaseZ, wallTopZ) = _heightCalc.CalculateWallHeight(wall, beamRegistry, wallStart, wallEnd, thickness, _conversionFactor);

                    // The calculator's base and top are multiplied by the factor here, so they are
                    // taken as data-unit values.
                    wallBaseZ = wallBaseZ * _conversionFactor;
                    wallTopZ = wallTopZ * _conversionFactor;

                    string sectionProfile = MB_CatalogHelper.GetWallSectionProfile(catalog);
                    // The width parsed from the wall profile is passed on in data units, and
                    // ProjectWallToSection scales it.
                    double width = MB_CatalogHelper.ParseWidthWithShapeType(catalog.ShapeType_RC ?? "Rect", sectionProfile);

                    var rect = ProjectWallToSection(wallStart, wallEnd, width, wallBaseZ, wallTopZ, isXSection, xOffset, yOffset, geomLayer);
                    
                    // Label
                    if (rect.HasValue && rect.Value.IsValid)
                    {
                        Point3d textPos = new Point3d(rect.Value.Center.X, rect.Value.Center.Y, 0);
                        Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
                        double textHeight = _settings.Text_Height_Member * _conversionFactor;
                        labelLayer.Texts.Add(new PlanText(wall.Type_ID, textPos, textHeight, textPlane, labelLayer.Name));
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Draws a wall running along the section as a rectangle covering its full plan length,
        /// with no column cut, and from baseZ up to topZ. Returns null when the wall crosses the
        /// section or the rectangle is invalid.
        /// </summary>
        private Rectangle3d? ProjectWallToSection(Point3d start, Point3d end, double thickness, double baseZ, double topZ, bool isXSection, double xOffset, double yOffset, PlanLayer layer)
        {
            thickness *= _conversionFactor;
            
            // Check if wall is parallel to section
            if (!IsBeamParallelToSection(start, end, isXSection)) return null;

            // Only the displacement along the drawing axis counts, so a wall from Y 0 to 6000 in
            // an X section draws 6000 wide whatever its X.
            double spanLength = isXSection ? Math.Abs(end.Y - start.Y) : Math.Abs(end.X - start.X);
            double centerH = isXSection ? (start.Y + end.Y) / 2 : (start.X + end.X) / 2;
            // With base 0 and top 3000 the centre is at 1500 and the half-height is 1500, so the
            // edges land on 0 and 3000.
            double centerV = (baseZ + topZ) / 2;

            Point3d center = new Point3d(xOffset + centerH, yOffset + centerV, 0);
            Plane plane = new Plane(center, Vector3d.ZAxis);
            Interval intervalX = new Interval(-spanLength / 2, spanLength / 2);
            Interval intervalY = new Interval(-(topZ - baseZ) / 2, (topZ - baseZ) / 2);

            var rect = new Rectangle3d(plane, intervalX, intervalY);
            
            if (rect.IsValid)
            {
                layer.Geometries.Add(rect.ToNurbsCurve());
                return rect;
            }
            return null;
        }

        /// <summary>
        /// Draws the slab top of one floor as horizontal line pieces at its floor level, one for
        /// each merged stretch of the section covered by slabs or secondary-beam bays. No thickness
        /// is drawn.
        /// </summary>
        private void GenerateSlabs(string floor, string gridName, bool isXSection, double xOffset, double yOffset,
            PlanLayer geomLayer)
        {
            // The level comes from CalculateFloorLevel, which may differ from the GetFloorLevel
            // used for the level lines.
            double slabLevel = _heightCalc.CalculateFloorLevel(floor) * _conversionFactor;
            
            string targetAxis = isXSection ? "Y" : "X";
            var visibleGrids = _data.Grids.Where(g => g.Axis.Equals(targetAxis, StringComparison.OrdinalIgnoreCase)).ToList();
            // With fewer than two crossing grids there is no bay to cover, so no slab line is
            // drawn.
            if (visibleGrids.Count < 2) return;

            var intervals = CollectSlabCoverageIntervals(floor, gridName, isXSection);
            if (intervals.Count == 0) return;

            // Interval ends are data-unit distances from the global origin and are scaled here.
            // With a factor of 1 the interval (0, 6000) becomes a line from xOffset to xOffset +
            // 6000.
            foreach (var iv in intervals)
            {
                Line lineCurve = new Line(
                    new Point3d(xOffset + iv.Item1 * _conversionFactor, yOffset + slabLevel, 0),
                    new Point3d(xOffset + iv.Item2 * _conversionFactor, yOffset + slabLevel, 0));

                geomLayer.Geometries.Add(lineCurve.ToNurbsCurve());
            }
        }

        // スラブ上面レベル線の区間抽出
        private List<(double, double)> CollectSlabCoverageIntervals(string floor, string gridName, bool isXSection)
        {
            // Gathers, for every non-void slab and secondary-beam record on this floor, the
            // stretch its area covers along the section, then merges the overlaps. An unknown grid
            // name gives an empty list.
            var intervals = new List<(double, double)>();
            var grid = _data.Grids?.FirstOrDefault(g => g.Label.Equals(gridName, StringComparison.OrdinalIgnoreCase));
            if (grid == null) return intervals;
            // The cut position is the section grid's Distance in data units, the same measure that
            // AddSlabCoverageInterval compares area edges against.
            double cutPos = grid.Distance;
            // Without Global the origin counts as zero, so area coordinates are used as they are.
            double originX = _data.Global?.Origin_X ?? 0.0;
            double originY = _data.Global?.Origin_Y ?? 0.0;
            if (_data.Layout_Slab != null)
            {
                foreach (var slab in _data.Layout_Slab)
                {
                    if (slab.Is_Void || slab.Floor != floor) continue;
                    AddSlabCoverageInterval(intervals, slab.Area_Code, cutPos, isXSection, originX, originY);
                }
            }
            // Secondary-beam bays count as covered, so their Area_Code extends the slab line like
            // a slab record.
            if (_data.Layout_SecondaryBeam != null)
            {
                // 小梁の区画も被覆区間に数える。
                foreach (var sb in _data.Layout_SecondaryBeam)
                {
                    if (sb.Is_Void || sb.Floor != floor) continue;
                    AddSlabCoverageInterval(intervals, sb.Area_Code, cutPos, isXSection, originX, originY);
                }
            }
            // 重複・隣接区間をマージ
            intervals.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            var merged = new List<(double, double)>();
            foreach (var iv in intervals)
            {
                // Intervals that touch or overlap within 1e-6 join the previous one. A contained
                // interval leaves its end unchanged, and a gap starts a new stretch.
                if (merged.Count > 0 && iv.Item1 <= merged[merged.Count - 1].Item2 + 1e-6)
                {
                    var last = merged[merged.Count - 1];
                    if (iv.Item2 > last.Item2)
                        merged[merged.Count - 1] = (last.Item1, iv.Item2);
                }
                else
                {
                    merged.Add(iv);
                }
            }
            return merged;
        }

        /// <summary>
        /// Adds the stretch along the section covered by one area code, but only when the section
        /// grid passes through or along the edge of that area. Any exception from ParseAreaCode is
        /// swallowed and the area is ignored.
        /// </summary>
        private void AddSlabCoverageInterval(List<(double, double)> intervals, string areaCode, double cutPos,
            bool isXSection, double originX, double originY)
        {
            try
            {
                Rectangle3d area = _gridSystem.ParseAreaCode(areaCode);
                // For an X section the area's X extent is checked against the cut, and its Y
                // extent gives the stretch drawn. A Y section swaps them. Both are measured from
                // the global origin.
                double axMin = isXSection ? area.X.Min - originX : area.Y.Min - originY;
                double axMax = isXSection ? area.X.Max - originX : area.Y.Max - originY;
                double rgA = isXSection ? area.Y.Min - originY : area.X.Min - originX;
                double rgB = isXSection ? area.Y.Max - originY : area.X.Max - originX;
                // The bounds are inclusive within 1e-6, so a grid on the edge between two bays
                // counts for both. For an area at X 6000–12000, cut positions 6000 and 12000 both
                // include it.
                if (cutPos < axMin - 1e-6 || cutPos > axMax + 1e-6) return; // not aligned with this grid line
                // Zero or negative widths are dropped, so a degenerate area adds nothing.
                if (rgB - rgA <= 1e-6) return;
                intervals.Add((rgA, rgB));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Draws braces of one floor whose two ends both lie on the section grid, running from this
        /// floor's top-of-beam level to the next floor's, and labels each with its Type_ID above
        /// the centre.
        /// </summary>
        private void GenerateBraces(string floor, string gridName, bool isXSection, double xOffset, double yOffset, 
            PlanLayer geomLayer, PlanLayer labelLayer)
        {
            if (_data.Layout_Brace == null) return;
            // Unlike beams, both ends must be on the section grid, so a brace leaning out of the
            // section plane is never drawn.
            var braces = _data.Layout_Brace.Where(b => !b.Is_Void && b.Floor == floor && IsBraceOnGrid(b.Start_Grid, b.End_Grid, gridName, isXSection)).ToList();

            foreach (var brace in braces)
            {
                try
                {
                    // Only BraceCatalog entries are drawn. Other kinds under the same Type_ID skip
                    // the brace.
                    var catalog = _catalogCache.ContainsKey(brace.Type_ID) ? _catalogCache[brace.Type_ID] as BraceCatalog : null;
                    if (catalog == null) continue;

                    Point3d startPoint = _gridSystem.GetIntersection(brace.Start_Grid);
                    Point3d endPoint = _gridSystem.GetIntersection(brace.End_Grid);

                    startPoint.X = startPoint.X * _conversionFactor + brace.Offset_Start_X * _conversionFactor;
                    startPoint.Y = startPoint.Y * _conversionFactor + brace.Offset_Start_Y * _conversionFactor;
                    endPoint.X = endPoint.X * _conversionFactor + brace.Offset_End_X * _conversionFactor;
                    endPoint.Y = endPoint.Y * _conversionFactor + brace.Offset_End_Y * _conversionFactor;

                    // Node Z = top of beam level (minus half the beam depth when snap is on)
                    double startZ = _heightCalc.GetTopOfBeamLevel(brace.Floor) * _conversionFactor + brace.Offset_Start_Z * _conversionFactor;
                    // At the top level or for an unknown floor the upper floor is the same floor,
                    // so both ends start at one level and differ only by their Z offsets.
                    string upperFloor = GetUpperFloor(brace.Floor);
                    double endZ = _heightCalc.GetTopOfBeamLevel(upperFloor) * _conversionFactor + brace.Offset_End_Z * _conversionFactor;

                    if (_settings.Brace_Snap_To_Beam_Center)
                    {
                        // The beam depths are read from the first main beam found at each end's
                        // intersection on the matching floor and come back in data units, so they
                        // are scaled here. Where no beam is found the depth is 0 and that end does
                        // not move.
                        double startBeamHeight = GetBeamDepthAtGrid(brace.Start_Grid, brace.Floor) * _conversionFactor;
                        double endBeamHeight = GetBeamDepthAtGrid(brace.End_Grid, upperFloor) * _conversionFactor;
                        startZ -= (startBeamHeight / 2);
                        endZ -= (endBeamHeight / 2);
                    }

                    string sectionProfile = MB_CatalogHelper.GetBraceSectionProfile(catalog);
                    double width = 0;
                    double height = 0;

                    // As for main beams, "Rect" is the default only on the RC branch, because ??
                    // binds tighter than ?:.
                    string shapeType = catalog.Member_Type == "S" ? catalog.ShapeType_S :
                             catalog.Member_Type == "W" ? catalog.ShapeType_W :
                             catalog.ShapeType_RC ?? "Rect";            width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
                    height = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);
                    
                    // LayoutBraceHelper.IsDouble decides from the brace's Type whether a second,
                    // crossing member is drawn.
                    bool isDouble = LayoutBraceHelper.IsDouble(brace.Type);

                    double cutback = _settings.Brace_Cutback * _conversionFactor;
                    // The cutback is scaled here and applied in ProjectBraceToSection along the
                    // brace's own direction, not horizontally.
                    Rectangle3d? rect = ProjectBraceToSection(startPoint, endPoint, startZ, endZ, width, height, isXSection, xOffset, yOffset, geomLayer, cutback);
                    
                    // The second pass swaps the end heights, so the two members cross in an X. Its
                    // return value is ignored, and the label follows the first member.
                    if (isDouble)
                    {
                        // Inverted pass for X-braces
                        ProjectBraceToSection(startPoint, endPoint, endZ, startZ, width, height, isXSection, xOffset, yOffset, geomLayer, cutback);
                    }
                    
                    // A null result means the first member had almost no length in the drawing, so
                    // no label is added.
                    if (rect.HasValue)
                    {
                        double textHeight = _settings.Text_Height_Member * _conversionFactor;
                        // The label anchor is one text height above the centre of the first
                        // member's cut-back line.
                        Point3d textPos = new Point3d(rect.Value.Center.X, rect.Value.Center.Y + textHeight, 0);
                        Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
                        labelLayer.Texts.Add(new PlanText(brace.Type_ID, textPos, textHeight, textPlane, labelLayer.Name));
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Draws a brace as a band of the given depth centred on the line between its two end
        /// points in the drawing, shortened by the cutback at each end. Returns an axis-aligned
        /// rectangle at the band centre whose width equals the cut length, for labelling.
        /// </summary>
        private Rectangle3d? ProjectBraceToSection(Point3d start, Point3d end, double startZ, double endZ, double width, double depth,
            bool isXSection, double xOffset, double yOffset, PlanLayer layer, double cutback)
        {
            width *= _conversionFactor;
            depth *= _conversionFactor;
            
            // Get coordinates based on section direction
            double startH = isXSection ? start.Y : start.X;
            // In an X section a brace between Y 0 and Y 6000 spans 0 to 6000 on the drawing,
            // whatever its X.
            double endH = isXSection ? end.Y : end.X;
            
            // Create 3D points in section view
            // X section: horizontal = Y (model), vertical = Z (elevation)
            // Y section: horizontal = X (model), vertical = Z (elevation)
            Point3d p1 = new Point3d(xOffset + startH, yOffset + startZ, 0);
            Point3d p2 = new Point3d(xOffset + endH, yOffset + endZ, 0);
            
            // Calculate 3D vector
            Vector3d braceVec = p2 - p1;
            double braceLength = braceVec.Length;
            // Ends closer than 0.001 model units in the drawing give no direction to work with, so
            // nothing is drawn and null is returned.
            if (braceLength < 0.001) return null;
            
            braceVec /= braceLength;
            
            // Perpendicular vector in section view (horizontal perpendicular)
            Vector3d perpVec = new Vector3d(-braceVec.Y, braceVec.X, 0);
            
            // Apply cutback
            Point3d pCutL = p1 + (braceVec * cutback);
            // From p1 (0, 0) to p2 (3000, 4000) the length is 5000. A cutback of 100 moves the
            // ends to (60, 80) and (2940, 3920).
            Point3d pCutR = p2 - (braceVec * cutback);
            
            double halfDepth = (depth / 2.0);
            
            // Create quadrilateral (parallelogram)
            Point3d bl = pCutL + (perpVec * halfDepth);
            // Each cut end moves half the depth to either side along the perpendicular, giving a
            // rectangle turned to follow the brace.
            Point3d br = pCutR + (perpVec * halfDepth);
            Point3d tr = pCutR - (perpVec * halfDepth);
            Point3d tl = pCutL - (perpVec * halfDepth);
            
            Polyline poly = new Polyline(new[] { bl, br, tr, tl, bl });
            layer.Geometries.Add(poly.ToNurbsCurve());
            
            // Return center and spanning dimension
            Point3d center = (pCutL + pCutR) / 2.0;
            Plane plane = Plane.WorldXY;
            plane.Origin = center;
            
            // Approximate rectangle for dimension purposes
            double applicableWidth = (pCutR - pCutL).Length;
            Interval intervalX = new Interval(-applicableWidth / 2.0, applicableWidth / 2.0);
            Interval intervalY = new Interval(-depth / 2.0, depth / 2.0);
            
            return new Rectangle3d(plane, intervalX, intervalY);
        }

        /// <summary>
        /// Writes "GL" at GL_Level and each level's Label at its floor level, all in one column
        /// left of the drawing.
        /// </summary>
        private void GenerateLevelLabels(string gridName, bool isXSection, double xOffset, double yOffset, PlanLayer layer)
        {
            double textHeight = _settings.Text_Height_Grid * _conversionFactor;
            
            // Apply Grid_Extension_Start to match gridl band left edge extension (model units)
            double gridExtensionStart = _settings.Grid_Extension_Start * _conversionFactor;
            
            // Level labels always on the left side with margin
            double labelMargin = _isExcelMetric ? 500 : 20; // mm or inch equivalent
            // The column sits the start extension plus a margin left of xOffset. Extension 1000
            // and the metric margin 500 put it at -1500. It is measured from xOffset, not from the
            // leftmost grid.
            double xPos = -(gridExtensionStart + labelMargin * _conversionFactor);
            
            // GL label (always display)
            double glLevel = _settings.GL_Level * _conversionFactor;
            // The GL text sits one text height below its level, while level labels sit half a text
            // height above theirs, so GL does not collide with a first level at the same height.
            Point3d glPos = new Point3d(xOffset + xPos, yOffset + glLevel - textHeight, 0);
            Plane glPlane = new Plane(glPos, Vector3d.ZAxis);
            layer.Texts.Add(new PlanText("GL", glPos, textHeight, glPlane, layer.Name));
            
            foreach (var level in _data.Levels)
            {
                double y = _heightCalc.GetFloorLevel(level.Name) * _conversionFactor;
                Point3d levelPos = new Point3d(xOffset + xPos, yOffset + y + textHeight / 2, 0);
                Plane levelPlane = new Plane(levelPos, Vector3d.ZAxis);
                // The floor level is looked up by level.Name, but the text written is level.Label.
                layer.Texts.Add(new PlanText(level.Label, levelPos, textHeight, levelPlane, layer.Name));
            }
        }

        /// <summary>
        /// Draws a vertical chain of dimension lines left of the drawing, one per level from the
        /// previous level up, each labelled with its height in data units.
        /// </summary>
        private void GenerateHeightDimensions(string gridName, bool isXSection, double xOffset, double yOffset, PlanLayer layer)
        {
            string targetAxis = isXSection ? "Y" : "X";
            var orthGrids = _data.Grids.Where(g => g.Axis.Equals(targetAxis, StringComparison.OrdinalIgnoreCase)).ToList();
            
            // Leftmost orthogonal grid position (model units)
            double gridExtensionStart = orthGrids.Any() ? orthGrids.Min(g => g.Distance) * _conversionFactor : 0;
            
            // Position height dimensions left of the grid extension
            double xPos = gridExtensionStart - _settings.Grid_Extension_End * _conversionFactor - (_isExcelMetric ? 1000 : 40) * _conversionFactor;

            // The first segment starts at yOffset, elevation zero, not at GL_Level. A first level
            // at elevation 0 therefore gets a zero-length line labelled "0".
            double prevLevelY = 0;
            foreach (var level in _data.Levels)
            {
                double currentY = _heightCalc.GetFloorLevel(level.Name) * _conversionFactor;
                
                // Dimension line from prev level to current level
                Point3d p1 = new Point3d(xOffset + xPos, yOffset + prevLevelY, 0);
                Point3d p2 = new Point3d(xOffset + xPos, yOffset + currentY, 0);
                Line line = new Line(p1, p2);
                layer.Geometries.Add(line.ToNurbsCurve());

                // Text (height value)
                double distMm = (currentY - prevLevelY);
                // Dividing by the factor turns the model-unit gap back into data units. With
                // levels at 0, 4000 and 7500 the texts read 0, 4000 and 3500.
                string text = $"{distMm / _conversionFactor:F0}";
                
                // The text sits 500 (metric) or 20 to the right of the line, halfway between the
                // two levels.
                Point3d textPos = new Point3d(xOffset + xPos + (_isExcelMetric ? 500 : 20) * _conversionFactor, yOffset + (prevLevelY + currentY) / 2, 0);
                Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
                double textHeight = _settings.Dimension_Text_Height * _conversionFactor;
                
                layer.Texts.Add(new PlanText(text, textPos, textHeight, textPlane, layer.Name));

                prevLevelY = currentY;
            }
        }

        /// <summary>
        /// Draws a horizontal chain of dimensions below the drawing between each pair of
        /// neighbouring crossing grids, sorted by distance, each labelled with its spacing in data
        /// units.
        /// </summary>
        private void GenerateSpanDimensions(string gridName, bool isXSection, double xOffset, double yOffset, PlanLayer layer)
        {
            string targetAxis = isXSection ? "Y" : "X";
            // Sorting by Distance makes every spacing positive, even when the grids are listed out
            // of order.
            var orthGrids = _data.Grids.Where(g => g.Axis.Equals(targetAxis, StringComparison.OrdinalIgnoreCase)).OrderBy(g => g.Distance).ToList();
            if (orthGrids.Count < 2) return;

            // Despite its name, this value is the vertical position of the chain below yOffset:
            // end extension plus 1000 (metric) or 40.
            double xPos = 0 - _settings.Grid_Extension_End * _conversionFactor - (_isExcelMetric ? 1000 : 40) * _conversionFactor; // extension at bottom
            
            for (int i = 0; i < orthGrids.Count - 1; i++)
            {
                double g1 = orthGrids[i].Distance * _conversionFactor;
                double g2 = orthGrids[i + 1].Distance * _conversionFactor;
                double dist = g2 - g1;

                Point3d p1 = new Point3d(xOffset + g1, yOffset + xPos, 0);
                Point3d p2 = new Point3d(xOffset + g2, yOffset + xPos, 0);
                Line line = new Line(p1, p2);
                layer.Geometries.Add(line.ToNurbsCurve());

                // Grids at 0, 6000 and 13500 give the texts 6000 and 7500, centred over each span
                // and raised 500 (metric) or 20 above the line.
                string text = $"{dist / _conversionFactor:F0}";
                Point3d textPos = new Point3d(xOffset + (g1 + g2) / 2, yOffset + xPos + (_isExcelMetric ? 500 : 20) * _conversionFactor, 0);
                Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
                double textHeight = _settings.Dimension_Text_Height * _conversionFactor;

                layer.Texts.Add(new PlanText(text, textPos, textHeight, textPlane, layer.Name));
            }
        }

        private void GenerateTitle(string gridName, bool isXSection, double xOffset, double yOffset, PlanLayer layer)
        {
            // The title is the grid name followed by a fixed suffix, drawn 1.5 times the grid text
            // height.
            string title = $"{gridName}通り軸組図";
            double titleXOffset = (_isExcelMetric ? 1000 : 40) * _conversionFactor;
            double titleYOffset = -(_isExcelMetric ? 3000 : 120) * _conversionFactor;

            // Title Left Aligned, left of the grid extension
            double gridExtensionStart = _settings.Grid_Extension_Start * _conversionFactor;
            // The title starts left of the start extension by 1000 (metric) or 40, and 3000
            // (metric) or 120 below yOffset. With an extension of 1000 it sits at x -2000 and y
            // -3000 relative to the offsets.
            double textX = xOffset - gridExtensionStart - titleXOffset;
            double textY = yOffset + titleYOffset;

            Point3d textPos = new Point3d(textX, textY, 0);
            Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
            double textHeight = _settings.Text_Height_Grid * _conversionFactor * 1.5;

            layer.Texts.Add(new PlanText(title, textPos, textHeight, textPlane, layer.Name));

            // 添え書き: この通りのスパン寸法は節点移動後の軸距離(実寸と異なる場合あり)
            if (ShowNodeOffsetNote && SectionLineHasNodeOffset(gridName, isXSection))
            {
                // The note is drawn at half the grid text height and starts 1.5 title heights
                // below the title anchor, in the same column.
                double noteHeight = _settings.Text_Height_Grid * _conversionFactor * 0.5;
                double noteY = textPos.Y - textHeight * 1.5;
                var notePos = new Point3d(textPos.X, noteY, 0);
                layer.Texts.Add(new PlanText("※ 節点移動あり（スパンは実寸と異なる）", notePos, noteHeight,
                    new Plane(notePos, Vector3d.ZAxis), layer.Name));
            }
        }

        // この通りに節点移動(Offset_X/Y != 0)を持つ節点があるか
        private bool SectionLineHasNodeOffset(string gridName, bool isXSection)
        {
            // Returns true when any non-null node with a non-zero Offset_X or Offset_Y has, on the
            // axis of this section, a label equal to the grid name after trimming, ignoring case.
            // The offsets are compared exactly with zero, so any shift counts.
            var nodes = _data.Grid_Nodes;
            if (nodes == null || nodes.Count == 0 || string.IsNullOrWhiteSpace(gridName)) return false;
            foreach (var n in nodes)
            {
                if (n == null) continue;
                if (n.Offset_X == 0 && n.Offset_Y == 0) continue;
                // For an X section the node's X_Label is compared, since that is the label naming
                // the X grid line the node sits on.
                string label = isXSection ? n.X_Label : n.Y_Label;
                if (string.Equals(label?.Trim(), gridName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the top of the vertical grid lines in model units before their end extension:
        /// the last level's floor level plus the last storey height. Without levels it falls back
        /// to 10000 (metric) or 400.
        /// </summary>
        private double CalculateMaxHeight()
        {
            if (_data.Levels == null || _data.Levels.Count == 0)
            {
                return (_isExcelMetric ? 10000 : 400) * _conversionFactor; // Default
            }
            
            // Find highest level
            var highestLevel = _data.Levels.Last();
            // The last entry of the list is taken as the top, so Levels is expected in ascending
            // order.
            double height = _heightCalc.GetFloorLevel(highestLevel.Name) * _conversionFactor;
            
            // Add height of one more level for clearance
            if (_data.Levels.Count > 1)
            {
                int lastIdx = _data.Levels.Count - 1;
                double lastLevel = _heightCalc.GetFloorLevel(_data.Levels[lastIdx].Name) * _conversionFactor;
                double prevLevel = _heightCalc.GetFloorLevel(_data.Levels[lastIdx - 1].Name) * _conversionFactor;
                double levelHeight = lastLevel - prevLevel;
                // Levels at 0, 4000 and 7500 give 7500 + 3500 = 11000, so the lines reach one
                // storey above the top level.
                height += levelHeight;
            }
            else
            {
                // Single level: add 3m (120 inch) clearance
                double clearance = _isExcelMetric ? 3000 : 120;
                // With a single level there is no storey height to repeat, so 3000 (metric) or 120
                // is added instead.
                height += clearance * _conversionFactor;
            }
            
            return height;
        }

        /// <summary>
        /// An intersection name is split on '-' into two grid labels. A section on an X grid checks
        /// the first label, and one on a Y grid checks the second. "X1-Y2" lies on X1 and on Y2,
        /// while a name with any other number of hyphens lies on no grid.
        /// </summary>
        private bool IsOnGrid(string intersection, string gridName, bool isXSection)
        {
            var parts = intersection.Split('-');
            if (parts.Length != 2) return false;

            if (isXSection)
                return parts[0].Equals(gridName, StringComparison.OrdinalIgnoreCase);
            else
                return parts[1].Equals(gridName, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsBeamOnGrid(string startGrid, string endGrid, string gridName, bool isXSection)
        {
            // Beams count as on the grid when either end is, so crossing beams pass here and are
            // only rejected later by the parallel test.
            return IsOnGrid(startGrid, gridName, isXSection) || IsOnGrid(endGrid, gridName, isXSection);
        }

        private bool IsWallOnGrid(string startGrid, string endGrid, string gridName, bool isXSection)
        {
            // Walls follow the same either-end rule as beams.
            return IsBeamOnGrid(startGrid, endGrid, gridName, isXSection);
        }

        private bool IsBraceOnGrid(string startGrid, string endGrid, string gridName, bool isXSection)
        {
            // Braces need both ends on the grid.
            return IsOnGrid(startGrid, gridName, isXSection) && IsOnGrid(endGrid, gridName, isXSection);
        }

        /// <summary>
        /// Takes an area code of two corners joined by a hyphen, each corner written without a
        /// separator, such as "X1Y1-X2Y3". Rebuilds each corner as an intersection name and reports
        /// whether either corner lies on the section grid.
        /// </summary>
        private bool IsCantileverSlabAreaOnGrid(string areaCode, string gridName, bool isXSection)
        {
            if (string.IsNullOrEmpty(areaCode)) return false;
            
            string[] corners = areaCode.Split('-');
            if (corners.Length != 2) return false;
            
            var corner1 = SplitGridCorner(corners[0]);
            var corner2 = SplitGridCorner(corners[1]);
            
            if (corner1 == null || corner2 == null) return false;
            
            string intersection1 = $"{corner1[0]}-{corner1[1]}";
            string intersection2 = $"{corner2[0]}-{corner2[1]}";
            
            return IsOnGrid(intersection1, gridName, isXSection) || IsOnGrid(intersection2, gridName, isXSection);
        }

        /// <summary>
        /// Splits a corner at the first letter after its first character, so "X1Y2" becomes "X1"
        /// and "Y2". A null or empty corner, or one with no later letter, gives null.
        /// </summary>
        private static string[] SplitGridCorner(string corner)
        {
            if (string.IsNullOrEmpty(corner)) return null;

            int split = -1;
            for (int i = 1; i < corner.Length; i++)
            {
                if (char.IsLetter(corner[i]))  // Handles A1, A11, AB12, etc.
                {
                    split = i;
                    break;
                }
            }

            if (split < 0) return null;

            return new string[]
            {
                corner.Substring(0, split),
                corner.Substring(split)
            };
        }

        /// <summary>
        /// Returns the level listed just before the given one. At the first level or for an unknown
        /// name it returns the name unchanged.
        /// </summary>
        private string GetLowerFloor(string currentFloor)
        {
            if (_data.Levels == null || _data.Levels.Count == 0) return currentFloor;
            
            int idx = _data.Levels.FindIndex(l => l.Name == currentFloor);
            if (idx <= 0) return currentFloor; // Base level or not found
            
            return _data.Levels[idx - 1].Name;
        }
        
        /// <summary>
        /// Returns the depth of the first non-void main beam on the floor that starts or ends at
        /// the given intersection, in data units from its profile. Returns 0 when no beam or no
        /// MainBeamCatalog is found.
        /// </summary>
        private double GetBeamDepthAtGrid(string gridIntersection, string floor)
        {
            if (_data.Layout_MainBeam == null) return 0;
            
            var beam = _data.Layout_MainBeam.FirstOrDefault(b => 
                !b.Is_Void && b.Floor == floor && 
                (b.Start_Grid.Equals(gridIntersection, StringComparison.OrdinalIgnoreCase) || 
                 b.End_Grid.Equals(gridIntersection, StringComparison.OrdinalIgnoreCase)));
                 
            if (beam == null) return 0;
            
            var catalog = _catalogCache.ContainsKey(beam.Type_ID) ? _catalogCache[beam.Type_ID] as MainBeamCatalog : null;
            if (catalog == null) return 0;
            
            string sectionProfile = MB_CatalogHelper.GetMainBeamSectionProfile(catalog);
            return MB_CatalogHelper.ParseDepth(sectionProfile, null);
        }

        /// <summary>
        /// Returns the level listed just after the given one. At the last level or for an unknown
        /// name it returns the name unchanged.
        /// </summary>
        private string GetUpperFloor(string currentFloor)
        {
            if (_data.Levels == null || _data.Levels.Count == 0) return currentFloor;
            
            int idx = _data.Levels.FindIndex(l => l.Name == currentFloor);
            if (idx < 0 || idx >= _data.Levels.Count - 1) return currentFloor;
            
            return _data.Levels[idx + 1].Name;
        }

        /// <summary>
        /// Compares the post's raw offset across the section plane, in data units, with
        /// Post_Display_Tolerance. With a tolerance of 100, Position_X 80 shows in an X section and
        /// 150 does not. The check is inclusive.
        /// </summary>
        private bool IsPostWithinTolerance(LayoutPost post, bool isXSection)
        {
            double tolerance = _settings.Post_Display_Tolerance;
            if (isXSection)
            {
                return Math.Abs(post.Position_X) <= tolerance;
            }
            else
            {
                return Math.Abs(post.Position_Y) <= tolerance;
            }
        }

        /// <summary>
        /// Returns the drawn width, in model units, of the column or post at an intersection on the
        /// given floor, searching columns first. Returns 0 when neither has a matching catalog.
        /// </summary>
        private double GetColumnWidthAtGrid(string gridIntersection, string floor, bool isXSection)
        {
            // Find column at this grid location and floor
            if (_data.Layout_Column != null)
            {
                var column = _data.Layout_Column.FirstOrDefault(c => 
                    !c.Is_Void && 
                    c.Floor == floor && 
                    c.Grid_Intersection.Equals(gridIntersection, StringComparison.OrdinalIgnoreCase));
                    
                if (column != null)
                {
                    var catalog = _catalogCache.ContainsKey(column.Type_ID) ? _catalogCache[column.Type_ID] as ColumnCatalog : null;
                    if (catalog != null)
                    {
                        double width, depth;
                        GetColumnSectionSize(catalog, isXSection, column.Rotation, out width, out depth);
                        return width;
                    }
                }
            }
            
            // Also check posts as they might be at beam ends
            if (_data.Layout_Post != null)
            {
                var post = _data.Layout_Post.FirstOrDefault(p => 
                    !p.Is_Void && 
                    p.Floor == floor && 
                    p.Grid_Intersection.Equals(gridIntersection, StringComparison.OrdinalIgnoreCase));
                    
                if (post != null)
                {
                    var catalog = _catalogCache.ContainsKey(post.Type_ID) ? _catalogCache[post.Type_ID] as PostCatalog : null;
                    if (catalog != null)
                    {
                        // The post is turned into a ColumnCatalog carrying only its member type,
                        // start profiles and shape types, so GetColumnSectionSize can size it like
                        // a column.
                        var colCatalog = new ColumnCatalog 
                        { 
                            Type_ID = catalog.Type_ID,
                            Member_Type = catalog.Member_Type, 
                            Section_Profile_S_Start = catalog.Section_Profile_S_Start, 
                            Section_Profile_RC_Start = catalog.Section_Profile_RC_Start, 
                            Section_Profile_W_Start = catalog.Section_Profile_W_Start, 
                            ShapeType_S = catalog.ShapeType_S,
                            ShapeType_RC = catalog.ShapeType_RC,
                            ShapeType_W = catalog.ShapeType_W
                        };
                        
                        double width, depth;
                        GetColumnSectionSize(colCatalog, isXSection, post.Rotation, out width, out depth);
                        return width;
                    }
                }
            }
            
            return 0;
        }

        /// <summary>
        /// Keeps cantilever records of this floor whose Type is not "Beam" or whose base grid lies
        /// on the section, but draws only those of Type "Beam" with a SecondaryBeamCatalog. Other
        /// types are looked up and then passed over.
        /// </summary>
        private void GenerateCantileverBeams(string floor, string gridName, bool isXSection, double xOffset, double yOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            if (_data.Layout_CantileverBeam == null) return;

            var cantileverBeams = _data.Layout_CantileverBeam.Where(cb => 
                !cb.Is_Void && 
                cb.Floor == floor && 
                (cb.Type != "Beam" || IsOnGrid(cb.Base_Grid, gridName, isXSection))).ToList();

            foreach (var cantBeam in cantileverBeams)
            {
                try
                {
                    var catalog = _catalogCache.ContainsKey(cantBeam.Type_ID) ? _catalogCache[cantBeam.Type_ID] as SecondaryBeamCatalog : null;
                    if (catalog == null) continue;

                    if (cantBeam.Type == "Beam")
                    {
                        GenerateCantileverBeam(cantBeam, catalog, floor, gridName, isXSection, xOffset, yOffset, geomLayer, labelLayer);
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Draws a cantilever beam that runs along the section as a rectangle hanging below its top
        /// level, from its base point out by its Length in its direction. It returns early for an
        /// unknown direction or a beam that crosses the section.
        /// </summary>
        private void GenerateCantileverBeam(LayoutCantileverBeam cantBeam, SecondaryBeamCatalog catalog, string floor, string gridName, bool isXSection, double xOffset, double yOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Calculate beam geometry
            Point3d startPoint = _gridSystem.GetIntersection(cantBeam.Base_Grid);
            startPoint.X = startPoint.X * _conversionFactor + cantBeam.Offset_Start_X * _conversionFactor;
            startPoint.Y = startPoint.Y * _conversionFactor + cantBeam.Offset_Start_Y * _conversionFactor;

            // Parse direction
            Vector3d direction = ParseDirection(cantBeam.Direction);
            // An empty or unrecognised Direction gives Vector3d.Unset, and nothing is drawn.
            if (direction == Vector3d.Unset) return;

            // Calculate end point based on length and direction
            Point3d endPoint = startPoint + direction * (cantBeam.Length * _conversionFactor);
            // The end offsets are added after the length is applied, so they shift only the far
            // end in plan.
            endPoint.X += cantBeam.Offset_End_X * _conversionFactor;
            endPoint.Y += cantBeam.Offset_End_Y * _conversionFactor;

            // Check if beam is along the section grid
            if (!IsCantileverBeamOnSection(startPoint, endPoint, gridName, isXSection)) return;

            // Calculate beam level
            double topLevel = _heightCalc.GetTopOfBeamLevel(floor) * _conversionFactor;
            // Both ends start at this floor's top-of-beam level plus their own Z offsets.
            double startZ = topLevel + cantBeam.Offset_Start_Z * _conversionFactor;
            double endZ = topLevel + cantBeam.Offset_End_Z * _conversionFactor;
            
            // Apply beam Z offset for justification
            double beamZOffset = (startZ + endZ) / 2.0;
            // Despite its name, this value is the beam's top level: the mean of the two end levels
            // plus the justification shift.
            beamZOffset += JustificationHelper.GetFloorLevelOffset(cantBeam.Justification, JustificationHelper.GetSectionDepth(catalog), _conversionFactor);

            // Project to section view - get horizontal coordinate based on direction
            double startCoord = isXSection ? startPoint.Y : startPoint.X;
            // The drawn length is the catalog-free Length, scaled. The plan end offsets do not
            // change it.
            double length = cantBeam.Length * _conversionFactor;
            double endCoord = startCoord;

            // Calculate end coordinate based on direction and section type
            string dirUpper = cantBeam.Direction.ToUpper();
            // Only a direction along the drawing axis lengthens the span. In an X section "Y+"
            // extends toward larger Y and "Y-" toward smaller Y, while an X direction leaves the
            // end equal to the start.
            if (isXSection)
            {
                if (dirUpper == "Y+") endCoord = startCoord + length;
                else if (dirUpper == "Y-") endCoord = startCoord - length;
            }
            else
            {
                if (dirUpper == "X+") endCoord = startCoord + length;
                else if (dirUpper == "X-") endCoord = startCoord - length;
            }

            // Create cantilever beam rectangle
            string sectionProfile = MB_CatalogHelper.GetSecondaryBeamSectionProfile(catalog);
            double width = 0;
            double height = 0;

            string shapeType = catalog.Member_Type == "S" ? catalog.ShapeType_S :
                              catalog.Member_Type == "W" ? catalog.ShapeType_W :
                              catalog.ShapeType_RC ?? "Rect";
            width = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
            height = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);
            
            width *= _conversionFactor;
            height *= _conversionFactor;

            // Taking the min and max of the two coordinates makes the rectangle valid for either
            // direction. Its top edge lies on the top level and it hangs down by the section
            // depth.
            Rectangle3d rect = new Rectangle3d(Plane.WorldXY, 
                new Point3d(xOffset + Math.Min(startCoord, endCoord), yOffset + beamZOffset - height, 0),
                new Point3d(xOffset + Math.Max(startCoord, endCoord), yOffset + beamZOffset, 0));
            
            geomLayer.Geometries.Add(rect.ToNurbsCurve());

            double textMargin = _isExcelMetric ? 100 : 4;
            double textHeight = _settings.Text_Height_Member * _conversionFactor;
            // The label sits centred over the span, half a text height plus 100 (metric) or 4
            // above the beam top.
            Point3d textPos = new Point3d(xOffset + (startCoord + endCoord) / 2, 
                                          yOffset + beamZOffset + textHeight * 0.5 + textMargin * _conversionFactor, 0);
            Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
            labelLayer.Texts.Add(new PlanText(cantBeam.Type_ID, textPos, textHeight, textPlane, labelLayer.Name));
        }

        /// <summary>
        /// Draws a short bar for a cantilever along the main beam it hangs from. Its Base_Grid
        /// names two intersections, and the bar is drawn between them at the cantilever's level,
        /// labelled with its Type_ID.
        /// </summary>
        private void GenerateBeamNose(LayoutCantileverBeam cantBeam, SecondaryBeamCatalog catalog, string floor, string gridName, bool isXSection, double xOffset, double yOffset, PlanLayer geomLayer, PlanLayer labelLayer)
        {
            // Calculate the connection point on the base main beam line
            string[] corners = cantBeam.Base_Grid.Split('-');
            if (corners.Length != 2) return;

            // Within each half of Base_Grid a '/' separates the two grid labels. It is replaced by
            // '-' to form the intersection names GetIntersection expects, so "X1/Y1-X2/Y1" yields
            // "X1-Y1" and "X2-Y1".
            string start = corners[0].Replace("/", "-");
            string end = corners[1].Replace("/", "-");

            Point3d p1 = _gridSystem.GetIntersection(start);
            Point3d p2 = _gridSystem.GetIntersection(end);

            // Only the plan coordinates are scaled, since Z is set from the level further down.
            p1.X *= _conversionFactor;
            p1.Y *= _conversionFactor;
            p2.X *= _conversionFactor;
            p2.Y *= _conversionFactor;

            // Parse direction to get extension vector
            Vector3d direction = ParseDirection(cantBeam.Direction);
            if (direction == Vector3d.Unset) return;

            double extLength = (cantBeam.Length * _conversionFactor) - (cantBeam.Length * _conversionFactor); // Should be 0, just a placeholder
            
            // Shift p1 and p2 along the extension direction to find nose connection point
            p1 = p1 + direction * extLength;
            p2 = p2 + direction * extLength;

            // Apply offset
            p1.X += cantBeam.Offset_Start_X * _conversionFactor;
            // The start offsets move the first intersection and the end offsets the second, in
            // model units.
            p1.Y += cantBeam.Offset_Start_Y * _conversionFactor;
            p2.X += cantBeam.Offset_End_X * _conversionFactor;
            p2.Y += cantBeam.Offset_End_Y * _conversionFactor;

            // Check if relevant main beam is along the section grid
            if (!IsBeamOnGrid(start, end, gridName, isXSection)) return;

            // Calculate beam level
            double topLevel = _heightCalc.GetTopOfBeamLevel(floor) * _conversionFactor;
            // Both ends start at the floor's top-of-beam level plus their Z offsets. The mean of
            // the two, plus the justification shift, becomes the bar's centre height.
            double startZ = topLevel + cantBeam.Offset_Start_Z * _conversionFactor;
            double endZ = topLevel + cantBeam.Offset_End_Z * _conversionFactor;
            
            double beamZOffset = (startZ + endZ) / 2.0;
            beamZOffset += JustificationHelper.GetFloorLevelOffset(cantBeam.Justification, JustificationHelper.GetSectionDepth(catalog), _conversionFactor);

            // Project to section view - get horizontal coordinate based on grid direction
            double startCoord = isXSection ? p1.Y : p1.X;
            // The bar spans the two intersections' coordinates along the drawing axis, so in an X
            // section it runs from the first point's Y to the second's.
            double endCoord = isXSection ? p2.Y : p2.X;

            // Create thin nose bridge
            string sectionProfile = MB_CatalogHelper.GetSecondaryBeamSectionProfile(catalog);
            string shapeType = catalog.Member_Type == "S" ? catalog.ShapeType_S :
                              catalog.Member_Type == "W" ? catalog.ShapeType_W :
                              catalog.ShapeType_RC ?? "Rect";
            double nWidth = MB_CatalogHelper.ParseWidthWithShapeType(shapeType, sectionProfile);
            double nHeight = MB_CatalogHelper.ParseDepthWithShapeType(shapeType, sectionProfile);
            
            nWidth *= _conversionFactor;
            nHeight *= _conversionFactor;

            // Unlike GenerateCantileverBeam, this rectangle is centred on the computed level and
            // extends half the depth above and below it.
            Rectangle3d rect = new Rectangle3d(Plane.WorldXY, 
                new Point3d(xOffset + startCoord, yOffset + beamZOffset - nHeight / 2, 0),
                new Point3d(xOffset + endCoord, yOffset + beamZOffset + nHeight / 2, 0));
            
            geomLayer.Geometries.Add(rect.ToNurbsCurve());

            double textMargin = _isExcelMetric ? 100 : 4;
            double textHeight = _settings.Text_Height_Member * _conversionFactor;
            Point3d textPos = new Point3d(xOffset + (startCoord + endCoord) / 2, 
                                          yOffset + beamZOffset + textMargin * _conversionFactor, 0);
            Plane textPlane = new Plane(textPos, Vector3d.ZAxis);
            labelLayer.Texts.Add(new PlanText(cantBeam.Type_ID, textPos, textHeight, textPlane, labelLayer.Name));
        }

        /// <summary>
        /// Draws cantilever slabs of one floor as rectangles of their slab thickness, sticking out
        /// from the base area by their Length in their direction, when that direction runs along
        /// the section.
        /// </summary>
        private void GenerateCantileverSlabs(string floor, string gridName, bool isXSection, double xOffset, double yOffset, PlanLayer geomLayer)
        {
            if (_data.Layout_CantileverSlab == null) return;

            // A record passes when either corner of its Base_Grid area lies on the section grid.
            var cantileverSlabs = _data.Layout_CantileverSlab.Where(cs => 
                !cs.Is_Void && 
                cs.Floor == floor && 
                IsCantileverSlabAreaOnGrid(cs.Base_Grid, gridName, isXSection)).ToList();

            foreach (var cantSlab in cantileverSlabs)
            {
                try
                {
                    // Only SlabCatalog entries are drawn. Other kinds under the same Type_ID skip
                    // the record.
                    var catalog = _catalogCache.ContainsKey(cantSlab.Type_ID) ? _catalogCache[cantSlab.Type_ID] as SlabCatalog : null;
                    if (catalog == null) continue;

                    // Parse area code to get base area geometry
                    Rectangle3d baseArea = _gridSystem.ParseAreaCode(cantSlab.Base_Grid);
                    // The base area is scaled on both axes into a new world-XY rectangle, so the
                    // projections below work in model units.
                    Rectangle3d scaledArea = new Rectangle3d(
                        Plane.WorldXY,
                        new Interval(baseArea.X.Min * _conversionFactor, baseArea.X.Max * _conversionFactor),
                        new Interval(baseArea.Y.Min * _conversionFactor, baseArea.Y.Max * _conversionFactor)
                    );

                    // Parse direction
                    Vector3d direction = ParseDirection(cantSlab.Direction);
                    if (direction == Vector3d.Unset) continue;

                    // Length is scaled here, while the thickness below is first used in data units
                    // for the level and scaled separately.
                    double extLength = cantSlab.Length * _conversionFactor;

                    // Check if cantilever slab is along the section grid
                    if (!IsCantileverSlabOnSection(scaledArea, direction, extLength, gridName, isXSection)) continue;

                    // Get thickness
                    string thicknessStr = catalog.Section_Profile_RC_Start;
                    if (string.IsNullOrWhiteSpace(thicknessStr)) continue;
                    
                    // The RC start profile is read as a plain number. Text that does not parse
                    // throws, and the catch skips the slab.
                    double thickness = double.Parse(thicknessStr);
                    double thicknessScaled = thickness * _conversionFactor;

                    // Calculate slab level
                    double slabLevel = _heightCalc.GetSlabTopLevel(floor, thickness) * _conversionFactor;
                    slabLevel += cantSlab.Offset_Z * _conversionFactor;

                    // Calculate projection width based on direction
                    double projStart, projEnd;
                    if (cantSlab.Direction.ToUpper() == "X+")
                    {
                        // After the section check, only directions along the drawing axis reach
                        // here. In an X section with "Y+", an area spanning Y 0–6000 and a length
                        // of 1500, the slab spans 6000 to 7500.
                        projStart = isXSection ? scaledArea.Y.Min : scaledArea.X.Max;
                        projEnd = projStart + (isXSection ? 0 : extLength);
                    }
                    else if (cantSlab.Direction.ToUpper() == "X-")
                    {
                        projStart = isXSection ? scaledArea.Y.Min : scaledArea.X.Min;
                        projEnd = projStart - (isXSection ? 0 : extLength);
                    }
                    else if (cantSlab.Direction.ToUpper() == "Y+")
                    {
                        projStart = isXSection ? scaledArea.Y.Max : scaledArea.X.Min;
                        projEnd = projStart + (isXSection ? extLength : 0);
                    }
                    else if (cantSlab.Direction.ToUpper() == "Y-")
                    {
                        projStart = isXSection ? scaledArea.Y.Min : scaledArea.X.Min;
                        projEnd = projStart - (isXSection ? extLength : 0);
                    }
                    else continue;

                    // Create rectangle
                    Rectangle3d rect = new Rectangle3d(
                        Plane.WorldXY,
                        new Point3d(xOffset + Math.Min(projStart, projEnd), yOffset + slabLevel - thicknessScaled, 0),
                        new Point3d(xOffset + Math.Max(projStart, projEnd), yOffset + slabLevel, 0)
                    );
                    
                    geomLayer.Geometries.Add(rect.ToNurbsCurve());
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Maps "X+", "X-", "Y+" and "Y-", trimmed and in any case, to unit plan vectors. Anything
        /// else, including null or blank text, gives Vector3d.Unset, which callers test for.
        /// </summary>
        private Vector3d ParseDirection(string direction)
        {
            if (string.IsNullOrWhiteSpace(direction)) return Vector3d.Unset;
            
            direction = direction.Trim().ToUpper();
            switch (direction)
            {
                case "X+": return new Vector3d(1, 0, 0);
                case "X-": return new Vector3d(-1, 0, 0);
                case "Y+": return new Vector3d(0, 1, 0);
                case "Y-": return new Vector3d(0, -1, 0);
                default: return Vector3d.Unset;
            }
        }

        /// <summary>
        /// Treats a cantilever beam as running along the section when its unit plan direction has
        /// more than 0.1 on the drawing axis. An X section needs a Y component, so a purely
        /// X-pointing beam is rejected.
        /// </summary>
        private bool IsCantileverBeamOnSection(Point3d startPt, Point3d endPt, string gridName, bool isXSection)
        {
            // Check if beam direction is parallel to section
            Vector3d dir = endPt - startPt;
            dir.Unitize();
            
            if (isXSection)
            {
                return Math.Abs(dir.Y) > 0.1;
            }
            else
            {
                return Math.Abs(dir.X) > 0.1;
            }
        }

        /// <summary>
        /// Decides only from the direction vector. An X section needs a Y component above 0.1, and
        /// a Y section an X component, so "Y+" passes for X sections and "X-" for Y sections.
        /// </summary>
        private bool IsCantileverSlabOnSection(Rectangle3d baseArea, Vector3d direction, double length, string gridName, bool isXSection)
        {
            // Check if cantilever slab is on the section line
            if (isXSection)
            {
                return Math.Abs(direction.Y) > 0.1;
            }
            else
            {
                return Math.Abs(direction.X) > 0.1;
            }
        }
    }
}
