/*
 * Grasshopper component that turns a building data object and lists of grid names into structural
 * section drawings, with foundations and piles added to each section. SolveInstance checks the
 * inputs, keeps only one grid per axis on the free plan, and works out a layout origin from the
 * grid extents. It then asks MB_SectionGenerator to draw each section at a running offset, adds
 * footings and piles through AppendFoundationsToSection, and flattens each section's layer tree
 * into the output trees with AddLayerToTree. X-sections form one row from left to right, and
 * Y-sections form a second row placed above it using CalculateSectionHeight. The node-offset note
 * toggle lives in _showNodeOffsetNotes, is copied into the generator on every solve, and is saved
 * and loaded through Write and Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using DalviZo.Data;
using DalviZo.Core;
using DalviZo.Util;
using DalviZo.Exceptions;
using DalviZo.Licensing;
using System.Windows.Forms;

namespace DalviZo.Components
{
    /// <summary>
    /// Component in the "DalviZo" category; its only state that lasts between solves is the
    /// node-offset note toggle, and every output is rebuilt on each solve.
    /// </summary>
    public class Comp_S05_GenerateSections : GH_Component
    {
        /// <summary>
        /// Flipped from the context menu, copied into the section generator before any section is
        /// drawn, and saved with the document under "ShowNodeOffsetNotes".
        /// </summary>
        private bool _showNodeOffsetNotes = true;

        /// <summary>
        /// The description repeats the layout that SolveInstance computes: sections start one floor
        /// spacing along X, above the Y-grid extent, and Y-sections sit in a row above the
        /// X-sections.
        /// </summary>
        public Comp_S05_GenerateSections()
            : base("Generate Sections", "Sections",
                  "Generate structural section drawings (軸組図) with layers and text.\n" +
                  "Origin: X = floorSpacing * 1 (same X position as 1st floor plan)\n" +
                  "        Y = Y-grid max + margin (above floor plans)\n" +
                  "X-sections (GridsX) are placed horizontally in X-direction.\n" +
                  "Y-sections (GridsY) are placed horizontally above X-sections.",
                  "DalviZo", "4. Structure & Model")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Input 0 is required; if nothing arrives, SolveInstance returns before any output is
            // set.
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddTextParameter("SectionGridsX", "GridsX", "X-axis section grid names (e.g., X1, X2, X3)", GH_ParamAccess.list);
            pManager.AddTextParameter("SectionGridsY", "GridsY", "Y-axis section grid names (e.g., Y1, Y2, Y3)", GH_ParamAccess.list);
            // Either grid list may be left empty, but SolveInstance reports an error when both are
            // empty.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // All four trees share one branch per generated section, numbered 0, 1, 2… with
            // X-sections first and then Y-sections.
            pManager.AddGeometryParameter("Geometries", "Geom", "All section geometries (lines, curves, rectangles)", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Texts", "Texts", "Text entities (TextEntity objects)", GH_ParamAccess.tree);
            pManager.AddTextParameter("TextContents", "TextContent", "Text content strings (for reference)", GH_ParamAccess.tree);
            // Names are appended once per geometry and once per text in the order AddLayerToTree
            // visits layers, so they line up with geometry-then-text entries and not with either
            // tree alone.
            pManager.AddTextParameter("LayerNames", "Layers", "Layer names for each geometry", GH_ParamAccess.tree);
            // Holds the root PlanLayer of each section with its child layers still attached.
            pManager.AddGenericParameter("SectionLayers", "Sections", "Section layer objects (PlanLayer, for Bake component)", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Generation information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData data = null;
            List<string> gridsX = new List<string>();
            List<string> gridsY = new List<string>();

            // GetDataList leaves an optional list empty when nothing is connected, and the checks
            // below treat that as no grids.
            if (!DA.GetData(0, ref data)) return;
            DA.GetDataList(1, gridsX);
            DA.GetDataList(2, gridsY);

            // The containers are filled inside the try block and only passed to DA at the end, so
            // any thrown exception leaves every output unset.
            GH_Structure<IGH_GeometricGoo> geomTree = new GH_Structure<IGH_GeometricGoo>();
            GH_Structure<IGH_GeometricGoo> textTree = new GH_Structure<IGH_GeometricGoo>();
            GH_Structure<GH_String> textContentTree = new GH_Structure<GH_String>();
            GH_Structure<GH_String> layerNameTree = new GH_Structure<GH_String>();
            List<PlanLayer> sectionLayers = new List<PlanLayer>();
            string info = "";

            try
            {
                // Validate data
                if (data == null)
                    throw new MBDataException("Building data is null", "NullData", sheetName: Name);
                if (data.Structural_Plan == null)
                    throw new MBDataException("Structural_Plan settings not found.\n" +
                        "Please check the Structural_Plan sheet in the Excel file.", "MissingStructuralPlan", sheetName: Name);
                // Fails only when both lists are empty; names on one axis are enough to continue.
                if ((gridsX == null || gridsX.Count == 0) && (gridsY == null || gridsY.Count == 0))
                    throw new MBDataException("No section grids specified.\n" +
                        "Please provide X or Y grid names (e.g., X1, Y2)", "NoSectionGrids", sheetName: Name);

                // Free plan limitation: 1 X-section + 1 Y-section
                bool isFree = !LicenseManager.IsPro;
                // Counted before any truncation so the warning reports what was asked for; for
                // example, 3 X names and 2 Y names give "of 5 requested".
                int totalRequested = (gridsX?.Count ?? 0) + (gridsY?.Count ?? 0);
                // Free mode keeps the first name on each axis, and the warning appears only when a
                // name was actually dropped.
                if (isFree)
                {
                    bool truncated = false;
                    if (gridsX != null && gridsX.Count > 1)
                    {
                        gridsX = gridsX.Take(1).ToList();
                        truncated = true;
                    }
                    if (gridsY != null && gridsY.Count > 1)
                    {
                        gridsY = gridsY.Take(1).ToList();
                        truncated = true;
                    }
                    if (truncated)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Free plan: Showing 1 X-section and 1 Y-section (of {totalRequested} requested).\n" +
                            "Your data is safe. Upgrade to Pro for unlimited sections.");
                    }
                }

                // Initialize grid system
                MB_GridSystem gridSystem = new MB_GridSystem(data);

                // Initialize section generator
                MB_SectionGenerator generator = new MB_SectionGenerator(data, gridSystem);
                // Set before any GenerateSection call so every section in this solve uses the same
                // toggle value.
                generator.ShowNodeOffsetNote = _showNodeOffsetNotes;

                // Get unit conversion factor
                var doc = Rhino.RhinoDoc.ActiveDoc;
                // Factor from the data's units to the Rhino model units, using millimetres when no
                // document is active; every length below, including the fixed margins, is
                // multiplied by it.
                double conversionFactor = data.GetConversionFactor(doc?.ModelUnitSystem ?? Rhino.UnitSystem.Millimeters);

                // Determine if Excel data is metric
                bool isExcelMetric = string.IsNullOrWhiteSpace(data.Global?.UnitSystem) ||
                                   data.Global.UnitSystem.Equals("metric", StringComparison.OrdinalIgnoreCase);

                // Calculate origin: source units, then convert to display units
                // X = floorSpacing * 1 (same X position as 1st floor plan)
                // floorSpacing = maxX + margin (same as planViewOffset)
                double marginMm = isExcelMetric ? 20000.0 : 787.4;

                // Calculate floorSpacing (same as planViewOffset in Comp_S04_GeneratePlans)
                double floorSpacing = 0.0;
                // The margin picked above depends on isExcelMetric, where a blank or missing unit
                // system counts as metric. Example with metric data, factor 1 and a largest X-grid
                // distance of 24000: floorSpacing = 24000 + 20000 = 44000. With no X grids it
                // falls back to 10000 times the factor.
                var xGrids = data.Grids.Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase));
                if (xGrids.Any())
                {
                    floorSpacing = (xGrids.Max(g => g.Distance) + marginMm) * conversionFactor;
                }
                else
                {
                    floorSpacing = 10000.0 * conversionFactor;
                }

                // Origin X = floorSpacing * 1 (same X position as 1st floor plan)
                double originX = floorSpacing * 1.0;

                // Calculate Y-grid max distance (for Y-section vertical offset from origin)
                double originY = 0.0;
                // Worked out the same way from the Y grids, so both section rows start one margin
                // past the furthest Y line; a maximum of 18000 in metric at factor 1 gives 38000.
                var yGrids = data.Grids.Where(g => g.Axis.Equals("Y", StringComparison.OrdinalIgnoreCase));
                if (yGrids.Any())
                {
                    originY = (yGrids.Max(g => g.Distance) + marginMm) * conversionFactor;
                }
                else
                {
                    originY = 10000.0 * conversionFactor;
                }

                // totalSections also serves as the branch index, so it advances only after a
                // section succeeds.
                int totalSections = 0;
                int xSectionCount = 0;
                int ySectionCount = 0;

                // Generate X-axis sections (GridsX) - horizontally in X-direction
                double currentXPos = originX;
                // Every X-section shares this base Y; only the X position moves along the row.
                double currentYPos = originY;
                // The tallest X-section seen so far, used to lift the Y-section row clear of the X
                // row.
                double xSectionMaxHeight = 0.0; // Track max height of X-section for Y-section positioning

                if (gridsX != null && gridsX.Count > 0)
                {
                    foreach (string gridName in gridsX)
                    {
                        try
                        {
                            // GenerateSection receives the absolute placement, and the same
                            // offsets are passed to AppendFoundationsToSection so foundations land
                            // inside that drawing.
                            var sectionLayer = generator.GenerateSection(gridName, currentXPos, currentYPos);
                            AppendFoundationsToSection(sectionLayer, data, gridSystem, gridName, "X",
                                currentXPos, currentYPos, conversionFactor);

                            // Because totalSections grows only on success, a failed grid leaves no
                            // empty branch and the next section takes its index.
                            GH_Path path = new GH_Path(totalSections);
                            AddLayerToTree(sectionLayer, path, geomTree, textTree, textContentTree, layerNameTree);
                            sectionLayers.Add(sectionLayer);

                            // Calculate section width and height for next section offset
                            double sectionWidth = CalculateSectionWidth(gridName, data, conversionFactor, isExcelMetric, true);
                            // Step to the next slot = section width + one layout margin. With Y
                            // grids spanning 0 to 12000 (metric, factor 1) the width is 22000, so
                            // the next section starts at 44000 + 22000 + 20000 = 86000.
                            currentXPos += sectionWidth + marginMm * conversionFactor;

                            // Calculate section height for Y-section positioning
                            double sectionHeight = CalculateSectionHeight(data, conversionFactor, isExcelMetric);
                            // The height depends only on the levels and not on the grid name, so
                            // every iteration gives the same value; the maximum is kept all the
                            // same.
                            if (sectionHeight > xSectionMaxHeight)
                            {
                                xSectionMaxHeight = sectionHeight;
                            }

                            totalSections++;
                            xSectionCount++;
                        }
                        catch (Exception ex)
                        {
                            // A failure on one grid is reported and the loop goes on. currentXPos
                            // is advanced inside the try block, so the next section is drawn in
                            // the failed one's slot.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, 
                                $"Error generating X-section {gridName}: {ex.Message}");
                        }
                    }
                }

                // Generate Y-axis sections (GridsY) - horizontally in X-direction, above X-sections
                if (gridsY != null && gridsY.Count > 0)
                {
                    // The Y row starts again at originX and is raised by the tallest X-section
                    // plus a margin. If no X-section succeeded, xSectionMaxHeight stays 0 and the
                    // row sits one margin above originY. Example: 38000 + 17000 + 20000 = 75000.
                    currentXPos = originX;
                    // Y-sections are horizontal (X-direction), positioned above X-sections
                    // YOffset = originY + maximum height of X-section + margin
                    currentYPos = originY + xSectionMaxHeight + marginMm * conversionFactor;

                    foreach (string gridName in gridsY)
                    {
                        try
                        {
                            var sectionLayer = generator.GenerateSection(gridName, currentXPos, currentYPos);
                            AppendFoundationsToSection(sectionLayer, data, gridSystem, gridName, "Y",
                                currentXPos, currentYPos, conversionFactor);

                            // Y-section branches continue the numbering after the X-sections.
                            GH_Path path = new GH_Path(totalSections);
                            AddLayerToTree(sectionLayer, path, geomTree, textTree, textContentTree, layerNameTree);
                            sectionLayers.Add(sectionLayer);

                            // Calculate section width
                            double sectionWidth = CalculateSectionWidth(gridName, data, conversionFactor, isExcelMetric, false);
                            // A Y-section's width comes from the span of the X grids, because
                            // isXSection is false.
                            currentXPos += sectionWidth + marginMm * conversionFactor;

                            totalSections++;
                            ySectionCount++;
                        }
                        catch (Exception ex)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, 
                                $"Error generating Y-section {gridName}: {ex.Message}");
                        }
                    }
                }

                // Generate info message
                info = $"=== Section Generation Summary ===\n";
                // The counts include only sections that were generated without an exception.
                info += $"X-axis sections (GridsX): {xSectionCount}\n";
                info += $"Y-axis sections (GridsY): {ySectionCount}\n";
                info += $"Total sections: {totalSections}\n\n";
                info += $"Layout:\n";
                info += $"  Origin: X={originX:F0}, Y={originY:F0}\n";
                info += $"  Floor spacing (X): {floorSpacing:F0}\n";
                info += $"  Calculation (X): X-grid max + margin\n";
                info += $"  Calculation (Y): Y-grid max + margin (above floor plans)\n";
                info += $"  X-section area: Horizontal (X-direction), above floor plans\n";
                info += $"  Y-section area: Horizontal (X-direction), above X-sections\n\n";
                info += $"Unit: {data.Global?.UnitSystem ?? "metric"} → {MB_UnitConverter.GetUnitSystemName(doc?.ModelUnitSystem ?? Rhino.UnitSystem.Millimeters)}\n";
                // The factor is listed only when it differs from 1 by more than 0.001.
                if (Math.Abs(conversionFactor - 1.0) > 0.001)
                {
                    info += $"Conversion factor: {conversionFactor:F6}\n";
                }

                // Reached only when validation passed; single-section failures above have already
                // been reported as separate messages.
                DA.SetDataTree(0, geomTree);
                DA.SetDataTree(1, textTree);
                DA.SetDataTree(2, textContentTree);
                DA.SetDataTree(3, layerNameTree);
                DA.SetDataList(4, sectionLayers);
                DA.SetData(5, info);
            }
            catch (MBException mbEx)
            {
                // MBException carries a message meant for the user; other exceptions are wrapped
                // below, with the raw message and stack trace placed in the second argument rather
                // than shown directly.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
            }
            catch (Exception ex)
            {
                var err = new MBException(
                    "An unexpected error occurred during section generation.\n" +
                    "Please check the debug log for details.",
                    "UnexpectedError in GenerateSections: " + ex.Message + "\nStackTrace: " + ex.StackTrace,
                    Name, ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err.UserMessage);
            }
        }

        /// <summary>
        /// Add layer geometries to GH_Structure tree
        /// </summary>
        private void AddLayerToTree(
            PlanLayer layer,
            GH_Path basePath,
            GH_Structure<IGH_GeometricGoo> geomTree,
            GH_Structure<IGH_GeometricGoo> textTree,
            GH_Structure<GH_String> textContentTree,
            GH_Structure<GH_String> layerNameTree)
        {
            // Add geometries
            foreach (var geom in layer.Geometries)
            {
                // Each geometry gets a matching layer-name entry, and all entries for one section
                // share basePath.
                geomTree.Append(GH_Convert.ToGeometricGoo(geom), basePath);
                layerNameTree.Append(new GH_String(layer.Name), basePath);
            }

            // Add texts
            foreach (var text in layer.Texts)
            {
                // The text is converted to a TextEntity for the geometry-typed text tree, while
                // its raw string goes to the contents tree at the same position.
                var textEntity = text.ToTextEntity();
                textTree.Append(GH_Convert.ToGeometricGoo(textEntity), basePath);
                textContentTree.Append(new GH_String(text.Content), basePath);
                layerNameTree.Append(new GH_String(layer.Name), basePath);
            }

            // Process child layers recursively
            foreach (var child in layer.Children)
            {
                // Depth-first recursion with the same path, so a section's whole layer hierarchy,
                // including the Foundations, Foundations_Labels and Piles children, is flattened
                // into one branch, each item tagged with its own layer's Name.
                AddLayerToTree(child, basePath, geomTree, textTree, textContentTree, layerNameTree);
            }
        }

        /// <summary>
        /// Calculate section width based on corresponding grid distances
        /// </summary>
        private double CalculateSectionWidth(string gridName, BuildingData data, double conversionFactor, 
                                            bool isExcelMetric, bool isXSection)
        {
            // For X-sections (perpendicular to X-axis), width is determined by Y-axis grids
            // For Y-sections (perpendicular to Y-axis), width is determined by X-axis grids
            string targetAxis = isXSection ? "Y" : "X";
            // An X-section cuts across the Y grids, so its horizontal extent is the span of the
            // Y-grid distances, and the reverse holds for Y-sections.
            var targetGrids = data.Grids.Where(g => 
                g.Axis.Equals(targetAxis, StringComparison.OrdinalIgnoreCase)).ToList();

            // Width = span + a fixed margin (10000 for metric). Grids at 0, 6000 and 12000 with
            // factor 1 give 12000 + 10000 = 22000. With no grids on that axis, a default of 20000
            // (metric) times the factor is used.
            if (targetGrids.Any())
            {
                var minDistance = targetGrids.Min(g => g.Distance) * conversionFactor;
                var maxDistance = targetGrids.Max(g => g.Distance) * conversionFactor;
                double marginMm = isExcelMetric ? 10000.0 : 393.7;
                return (maxDistance - minDistance) + marginMm * conversionFactor;
            }

            // Default width if no grids found
            return (isExcelMetric ? 20000.0 : 787.4) * conversionFactor;
        }

        /// <summary>
        /// Calculate section height based on building height
        /// </summary>
        private double CalculateSectionHeight(BuildingData data, double conversionFactor, bool isExcelMetric)
        {
            double marginMm = isExcelMetric ? 10000.0 : 393.7;
            
            // With no levels, only the margin is returned, scaled by the factor.
            if (data.Levels == null || data.Levels.Count == 0)
                return marginMm * conversionFactor;

            // Floor heights come from MB_HeightCalculator, given the global settings and the level
            // list.
            var heightCalculator = new MB_HeightCalculator(data.Global, data.Levels);
            
            // Roof level + roof height
            var topLevel = data.Levels.Last();
            // The top level is taken as the last entry in list order, not by sorting on height.
            double topLevelHeight = heightCalculator.GetFloorLevel(topLevel.Name) * conversionFactor;
            
            // Add roof height
            double roofHeight = 0.0;
            if (data.Levels.Count > 1)
            {
                // Estimate roof height from last level
                int lastIdx = data.Levels.Count - 1;
                double lastLevelHeight = heightCalculator.GetFloorLevel(data.Levels[lastIdx].Name) * conversionFactor;
                double prevLevelHeight = heightCalculator.GetFloorLevel(data.Levels[lastIdx - 1].Name) * conversionFactor;
                // Roof height is estimated as the difference between the last two levels; topLevel
                // is the same entry as the last level, so topLevelHeight equals lastLevelHeight.
                // Levels at 0, 3000, 6000 and 9000 give 9000 + 3000 + 5000 = 17000 at factor 1.
                roofHeight = lastLevelHeight - prevLevelHeight;
            }
            else
            {
                // Default roof height if only one level
                double defaultRoofHeight = isExcelMetric ? 3000.0 : 118.1;
                // With one level there is no storey difference, so a fixed 3000 (metric) is used.
                roofHeight = defaultRoofHeight * conversionFactor;
            }

            // Total height = topLevel + roofHeight + margin for ground offset
            double groundOffsetMargin = isExcelMetric ? 5000.0 : 196.9;
            return topLevelHeight + roofHeight + groundOffsetMargin * conversionFactor;
        }

        /// <summary>
        /// Append isolated foundations and piles to the section layer.
        /// Filters by Grid_Intersection belonging to the section grid, projects to X (section along Y) or Y (section along X).
        /// </summary>
        private void AppendFoundationsToSection(
            PlanLayer sectionLayer,
            BuildingData data,
            MB_GridSystem gridSystem,
            string sectionGridName,
            string sectionAxis,
            double xOffset,
            double yOffset,
            double conversionFactor)
        {
            // Any missing argument returns before child layers are created.
            if (sectionLayer == null || data == null || gridSystem == null || string.IsNullOrWhiteSpace(sectionGridName))
                return;

            string trimmedGrid = sectionGridName.Trim();
            // The three child layers are added whenever the guard passes, even if no item matches,
            // so a section can carry empty Foundations, Foundations_Labels and Piles layers.
            var foundationsLayer = sectionLayer.AddChild("Foundations");
            var foundationLabelsLayer = sectionLayer.AddChild("Foundations_Labels");
            var pilesLayer = sectionLayer.AddChild("Piles");

            int foundationCount = 0;
            int pileCount = 0;
            // Vertical reference is the floor level of the level with the smallest Distance. If
            // that lookup throws, the reference stays 0 and drawing goes on.
            double gL1ZMm = 0.0;
            try
            {
                var heightCalc = new MB_HeightCalculator(data.Global, data.Levels);
                var l1 = data.Levels?.OrderBy(l => l.Distance).FirstOrDefault();
                if (l1 != null)
                    gL1ZMm = heightCalc.GetFloorLevel(l1.Name) * conversionFactor;
            }
            catch { }

            // Match section by grid: "X1-Y1" -> X1 for GridsX, Y1 for GridsY
            bool GridMatchesSection(string gridIntersection)
            {
                // Splits an intersection name on '-': "X1-Y1" gives "X1" and "Y1". An X-section
                // compares the first part and a Y-section the second, ignoring case and
                // surrounding spaces. Names with fewer than two parts never match.
                if (string.IsNullOrWhiteSpace(gridIntersection)) return false;
                var parts = gridIntersection.Trim().Split('-');
                if (parts.Length < 2) return false;
                var xPart = parts[0].Trim();
                var yPart = parts[1].Trim();
                if (sectionAxis == "X")
                    return string.Equals(xPart, trimmedGrid, StringComparison.OrdinalIgnoreCase);
                return string.Equals(yPart, trimmedGrid, StringComparison.OrdinalIgnoreCase);
            }

            if (data.Layout_IsolatedFoundation != null)
            {
                foreach (var item in data.Layout_IsolatedFoundation)
                {
                    // Void items and items on other grids are skipped, as are items whose catalog
                    // entry is missing or not an IsolatedFoundationCatalog.
                    if (item.Is_Void || !GridMatchesSection(item.Grid_Intersection))
                        continue;
                    var cat = data.FindCatalog(item.Type_ID, "IsolatedFoundation") as IsolatedFoundationCatalog;
                    if (cat == null) continue;
                    try
                    {
                        var xy = gridSystem.GetIntersection(item.Grid_Intersection);
                        // The plan position is the grid intersection plus the item's X/Y offsets,
                        // all scaled by the factor.
                        xy.X = xy.X * conversionFactor + item.Offset_X * conversionFactor;
                        xy.Y = xy.Y * conversionFactor + item.Offset_Y * conversionFactor;
                        // A section through an X grid runs along Y, so it uses the Y coordinate
                        // and Width_Y; a Y-section uses X and Width_X.
                        double posH = (sectionAxis == "X") ? xy.Y : xy.X;
                        double widthH = ((sectionAxis == "X") ? cat.Width_Y : cat.Width_X) * conversionFactor;
                        double depthMm = cat.Depth * conversionFactor;
                        // The top sits at the reference level plus Offset_Top, and the bottom is
                        // one catalog depth below it. Example: reference 0, Offset_Top −500, depth
                        // 1500 and width 2000 at posH 6000 give a box from 5000 to 7000 across and
                        // from −2000 to −500 up, before the section offsets.
                        double topH = gL1ZMm + item.Offset_Top * conversionFactor;
                        double bottomH = topH - depthMm;
                        var pts = new[]
                        {
                            new Point3d(xOffset + posH - widthH / 2, yOffset + bottomH, 0.0),
                            new Point3d(xOffset + posH + widthH / 2, yOffset + bottomH, 0.0),
                            new Point3d(xOffset + posH + widthH / 2, yOffset + topH, 0.0),
                            new Point3d(xOffset + posH - widthH / 2, yOffset + topH, 0.0),
                            new Point3d(xOffset + posH - widthH / 2, yOffset + bottomH, 0.0)
                        };
                        // The five points repeat the first corner, so the polyline is a closed
                        // rectangle.
                        var pl = new Polyline(pts);
                        var curve = pl.ToNurbsCurve();
                        foundationsLayer.Geometries.Add(curve);
                        var labelPoint = new Point3d(xOffset + posH, yOffset + (bottomH + topH) * 0.5, 0.0);
                        // The label sits at the box centre, shows Type_ID or "F" when it is null,
                        // and has a text height of 250 times the factor.
                        foundationLabelsLayer.Texts.Add(new PlanText(item.Type_ID ?? "F", labelPoint, 250.0 * conversionFactor,
                            new Plane(labelPoint, Vector3d.ZAxis), "Foundations_Labels"));
                        // An item whose intersection lookup or drawing throws is skipped without a
                        // message and is not counted.
                        foundationCount++;
                    }
                    catch { }
                }
            }

            if (data.Layout_Pile != null)
            {
                foreach (var item in data.Layout_Pile)
                {
                    if (item.Is_Void || !GridMatchesSection(item.Grid_Intersection))
                        continue;
                    var cat = data.FindCatalog(item.Type_ID, "Pile") as PileCatalog;
                    if (cat == null) continue;
                    try
                    {
                        var xy = gridSystem.GetIntersection(item.Grid_Intersection);
                        // A pile's horizontal position comes from the grid intersection alone,
                        // along the same axis rule as the footings.
                        double posH = (sectionAxis == "X") ? xy.Y * conversionFactor : xy.X * conversionFactor;
                        double topH = gL1ZMm + item.Offset_Top * conversionFactor;
                        double lengthMm = cat.Length * conversionFactor;
                        double diameterMm = cat.Diameter * conversionFactor;
                        var top = new Point3d(xOffset + posH, yOffset + topH, 0.0);
                        // The pile axis runs straight down from its top by the catalog length.
                        var bottom = new Point3d(xOffset + posH, yOffset + topH - lengthMm, 0.0);
                        var line = new LineCurve(top, bottom);
                        pilesLayer.Geometries.Add(line);
                        // A square outline, with side equal to the diameter, hangs just below the
                        // pile top and marks the pile head.
                        var center = new Point3d(xOffset + posH, yOffset + topH - diameterMm * 0.5, 0.0);
                        var plane = new Plane(center, Vector3d.ZAxis);
                        var circle = new Rectangle3d(plane, new Interval(-diameterMm / 2, diameterMm / 2),
                            new Interval(-diameterMm / 2, diameterMm / 2));
                        pilesLayer.Geometries.Add(circle.ToNurbsCurve());
                        pileCount++;
                    }
                    catch { }
                }
            }

            // A remark is shown only when at least one footing or pile was added to this section.
            if (foundationCount > 0 || pileCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Section ({sectionGridName}): added {foundationCount} foundation(s), {pileCount} pile(s).");
            }
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // The menu item shows a check mark for the current state; clicking flips it and
            // ExpireSolution(true) re-runs the solve so the generator picks up the new value.
            Menu_AppendItem(menu, "節点移動の注記を表示 (Node offset notes)", (s, e) =>
            {
                _showNodeOffsetNotes = !_showNodeOffsetNotes;
                ExpireSolution(true);
            }, true, _showNodeOffsetNotes);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The toggle is stored before the base class writes the rest of the component.
            writer.SetBoolean("ShowNodeOffsetNotes", _showNodeOffsetNotes);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Reset to true first so that files without the key load with the notes shown.
            _showNodeOffsetNotes = true;
            reader.TryGetBoolean("ShowNodeOffsetNotes", ref _showNodeOffsetNotes);
            return base.Read(reader);
        }

        /// <summary>
        /// The icon is loaded by resource name through IconLoader.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => IconLoader.LoadIcon("Icon_GenerateSections.png");

        /// <summary>
        /// Grasshopper matches saved definitions to components by this GUID, so changing it stops
        /// existing files from loading this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("8A5B6C7D-9E0F-1A2B-3C4D-5E6F7A8B9C0D");
    }
}
