/*
 * Turns one building-data object into per-floor structural plan drawings for the Grasshopper
 * canvas. SolveInstance builds a grid system and plan generator and lays the floors side by side
 * along X. Onto each floor plan it optionally adds load-map layers and, for one named floor,
 * foundation and pile layers. Each floor's PlanLayer tree is flattened into four output data trees
 * plus a list of the layer objects. The same list is kept under a lock so DrawViewportMeshes can
 * redraw the load-map hatches with their stored colour and opacity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Display;
using DalviZo.Data;
using DalviZo.Core;

namespace DalviZo.Components
{
    /// <summary>
    /// Generate structural plan drawings from building data
    /// </summary>
    public class Comp_S03_GeneratePlans : GH_Component
    {
        /// <summary>
        /// Last successfully generated floor plans, read by the viewport preview. SolveInstance
        /// swaps in a new list rather than editing this one, so a reader that grabbed the old
        /// reference can keep iterating it safely. When a solve fails, the list from the previous
        /// solve stays in place.
        /// </summary>
        private List<DalviZo.Data.PlanLayer> _previewPlanLayers = new List<DalviZo.Data.PlanLayer>();
        /// <summary>
        /// Guards only the reference swap and read of _previewPlanLayers; the drawing itself runs
        /// outside the lock.
        /// </summary>
        private readonly object _previewLock = new object();
        /// <summary>
        /// Toggled from the component's context menu and saved with the document by Write and Read;
        /// copied onto the plan generator at every solve.
        /// </summary>
        private bool _showNodeOffsetTags = true;

        public Comp_S03_GeneratePlans()
            : base("Generate Plans", "Plans",
                "Generate structural plan drawings with layers and text",
                "DalviZo", "4. Structure & Model")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are read by index in SolveInstance (0 Data, 1 LoadMap, 2 Opacity, 3
            // FndFloor), so the order here must match those GetData calls.
            pManager.AddGenericParameter("Data", "Data", "Building data object", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Show_LoadMap", "LoadMap", "Show load map (solid color hatching) on plan drawings (set to True to enable)", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Hatch_Opacity", "Opacity", "Fill opacity 0–100% (0=transparent, 100=opaque, default=50)", GH_ParamAccess.item, 50);
            pManager.AddTextParameter("Foundation_Plan_Floor", "FndFloor", "Floor name to render foundation plan on (e.g. \"1F\" / \"B1F\"). Empty = skip foundation drawing.", GH_ParamAccess.item, "");
            // Marks input 3 (Foundation_Plan_Floor) optional, so leaving it unwired keeps the
            // empty-string default and skips foundation drawing.
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs 0–3 are trees whose branch paths follow the floor and child-layer hierarchy
            // built by AddLayerToTree; output 4 is the flat list of floor PlanLayers.
            pManager.AddGeometryParameter("Geometries", "Geom", "All plan geometries", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Texts", "Texts", "Text entities", GH_ParamAccess.tree);
            pManager.AddTextParameter("TextContents", "TextContent", "Text content strings", GH_ParamAccess.tree);
            pManager.AddTextParameter("LayerNames", "Layers", "Layer names", GH_ParamAccess.tree);
            pManager.AddGenericParameter("PlanLayers", "Plans", "Plan layer objects (for Bake component)", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Generation information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            BuildingData data = null;
            // Without building data the solve stops here and leaves every output unset.
            if (!DA.GetData(0, ref data)) return;

            // Load map option
            bool showLoadMap = false;
            DA.GetData(1, ref showLoadMap);

            int opacity = 50;
            DA.GetData(2, ref opacity);

            // Foundation plan floor opt-in. Empty = skip.
            string foundationFloor = "";
            DA.GetData(3, ref foundationFloor);

            // These trees and the PlanLayer list are created before the try block, so the catch
            // handlers below can still hand whatever was built to the outputs.
            GH_Structure<IGH_GeometricGoo> geomTree = new GH_Structure<IGH_GeometricGoo>();
            GH_Structure<IGH_GeometricGoo> textTree = new GH_Structure<IGH_GeometricGoo>();
            GH_Structure<GH_String> textContentTree = new GH_Structure<GH_String>();
            GH_Structure<GH_String> layerNameTree = new GH_Structure<GH_String>();
            List<PlanLayer> floorPlanLayers = new List<PlanLayer>();
            string infoText = "";

            try
            {
                // Null and missing plan-settings cases are raised as MBDataException so they reach
                // the matching catch below and show its UserMessage.
                if (data == null)
                    throw new Exceptions.MBDataException("Building data is null", "NullData", componentName: this.Name);

                if (data.Structural_Plan == null)
                    throw new Exceptions.MBDataException(
                        "Structural_Plan settings not found.\nPlease check the Structural_Plan sheet in the Excel file.",
                        "MissingStructuralPlan",
                        componentName: this.Name);

                // Create grid system and plan generator
                MB_GridSystem gridSystem = new MB_GridSystem(data);
                MB_PlanGenerator planGenerator = new MB_PlanGenerator(data, gridSystem);

                // Menu toggle controls node offset annotations
                planGenerator.ShowNodeOffsetAnnotations = _showNodeOffsetTags;

                // Get conversion factor
                RhinoDoc doc = RhinoDoc.ActiveDoc;
                // Scale from the data's own unit to the Rhino model unit; millimetres are assumed
                // when there is no active document.
                double conversionFactor = data.GetConversionFactor(doc?.ModelUnitSystem ?? UnitSystem.Millimeters);

                // Convert unit systems for consistent calculations
                // Excel data is in its own unit, but we need consistent spacing between floors

                // Determine maximum X grid position in Excel unit
                double maxGridX_Excel = data.Grids
                    .Where(g => g.Axis.Equals("X", StringComparison.OrdinalIgnoreCase))
                    .Select(g => g.Distance).DefaultIfEmpty(0).Max();

                // Fixed 20m gap between floors (matching Excel unit system)
                double gapDistance = 20000.0; // Always 20m, regardless of Excel unit
                // The 20000 gap is expressed in the data's unit: an empty or "metric" UnitSystem
                // keeps 20000, and any other value is treated as inches, giving 20000 / 25.4 ≈
                // 787.4.
                double gapDistance_Excel;

                if (string.IsNullOrWhiteSpace(data.Global?.UnitSystem) ||
                    data.Global.UnitSystem.Equals("metric", StringComparison.OrdinalIgnoreCase))
                {
                    // Excel is in mm: gap is 20m = 20000mm
                    gapDistance_Excel = gapDistance; // 20000mm
                }
                else // Excel is in inches
                {
                    // Convert 20m to inches
                    gapDistance_Excel = gapDistance / 25.4; // 787.4 inches
                }

                // Convert to Rhino unit for final floor spacing calculation
                double xOffsetPerFloor = (maxGridX_Excel + gapDistance_Excel) * conversionFactor;

                // Floors are processed from the lowest Distance upward, so "previous level" below
                // always means the next lower level in this order.
                var levels = data.Levels.OrderBy(l => l.Distance).ToList();
                int geomIndex = 0;
                int textIndex = 0;

                // Free tier: limit to first floor
                bool isFreeTier = !Licensing.LicenseManager.IsPro;
                // When the licence manager reports no Pro licence only index 0 (the lowest level)
                // is generated; otherwise every level is.
                int floorsToRender = isFreeTier ? 1 : levels.Count;

                if (isFreeTier && levels.Count > 1)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Free plan: Showing first floor only (1 of {levels.Count} floors).\n" +
                        "This is a preview of the structural plan feature.\n" +
                        "Your data is safe. Upgrade to Pro to generate all floor plans.");
                }

                // Check trial guidance
                if (Licensing.LicenseManager.IsTrialPeriod && !Licensing.LicenseManager.HasValidLicense)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Trial: {Licensing.LicenseManager.TrialDaysRemaining} days remaining. " +
                        "Enjoying Pro features? Subscribe to keep them!");
                }

                // Initialize load map generator if enabled
                MB_LoadMapGenerator loadMapGenerator = showLoadMap
                    ? new MB_LoadMapGenerator(data, gridSystem)
                    : null;

                // Each floor is drawn at its own X offset so all plans sit next to each other in
                // one model space.
                for (int floorIndex = 0; floorIndex < floorsToRender; floorIndex++)
                {
                    var level = levels[floorIndex];
                    // Pass the previous level along with the current one.
                    var previousLevel = floorIndex > 0 ? levels[floorIndex - 1] : null;
                    // Offsets start at one full step, so even the first floor is shifted; e.g.
                    // metric data with the farthest X grid at 12000 and a factor of 1 gives a step
                    // of 32000, so floor 0 sits at X+32000 and floor 1 at X+64000.
                    double xOffset = xOffsetPerFloor * (floorIndex + 1);

                    // The generator receives the lower level as well (null for the first floor)
                    // along with the shifted X position.
                    var floorPlan = planGenerator.GenerateFloorPlan(level, previousLevel, xOffset);

                    // Append load map layers
                    if (loadMapGenerator != null)
                    {
                        // A load-map failure only warns for that floor; the floor plan without
                        // load layers is still kept and output.
                        try
                        {
                            loadMapGenerator.AppendLoadMapLayers(floorPlan, level, xOffset, opacity);
                        }
                        catch (Exception loadMapEx)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Load map generation failed for floor '{level.Name}': {loadMapEx.Message}");
                        }
                    }

                    // Foundation plan layers (opt-in via FndFloor input).
                    // Routes through MB_GridSystem.GetIntersection + grid offsets — NEVER
                    // raw cell coordinates.
                    if (!string.IsNullOrWhiteSpace(foundationFloor) &&
                        string.Equals(foundationFloor.Trim(), level.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the floor whose name matches FndFloor (trimmed, case-insensitive)
                        // gets foundation layers, and a failure there is reduced to a warning.
                        try
                        {
                            AppendFoundationLayers(floorPlan, data, gridSystem, level, xOffset, conversionFactor);
                        }
                        catch (Exception fndEx)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Foundation plan generation failed for floor '{level.Name}': {fndEx.Message}");
                        }
                    }

                    // The floor plan is collected after load-map and foundation children have been
                    // appended, so both outputs and the preview include them.
                    floorPlanLayers.Add(floorPlan);

                    // Convert to GH tree
                    GH_Path path = new GH_Path(floorIndex);
                    // Branch {floorIndex} holds the floor's own items; its child layers go to
                    // sub-branches such as {floorIndex;childIndex}. Both counters accumulate
                    // across all floors for the Info text.
                    AddLayerToTree(floorPlan, path, geomTree, textTree, textContentTree, layerNameTree,
                        ref geomIndex, ref textIndex);
                }

                // Info
                string rhinoUnit = MB_UnitConverter.GetUnitSystemName(doc?.ModelUnitSystem ?? UnitSystem.Millimeters);
                // Floors reports every level in the data; the geometry and text totals count only
                // what was actually added to the trees.
                infoText = "=== Structural Plans Generated ===\n";
                infoText += $"Floors: {levels.Count}\n";
                infoText += $"Total geometries: {geomIndex}\n";
                infoText += $"Total texts: {textIndex}\n";
                infoText += $"Excel Unit: {data.Global?.UnitSystem ?? "metric"}\n";
                infoText += $"Rhino Unit: {rhinoUnit}\n";
                infoText += $"Conversion Factor: {conversionFactor:F6}\n";
                infoText += $"Floor spacing: {xOffsetPerFloor:F2}\n";
                infoText += $"Load Map: {(showLoadMap ? $"Enabled (Opacity={opacity}%)" : "Disabled")}";

                // Store for DrawViewportMeshes preview
                lock (_previewLock)
                {
                    // A new list is published only once the whole loop has finished, so the
                    // preview never sees a half-filled list.
                    _previewPlanLayers = floorPlanLayers;
                }

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Generated plans for {levels.Count} floors");
            }
            catch (Exceptions.MBGeometryException geoEx)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, geoEx.UserMessage);
                infoText = $"Error: {geoEx.UserMessage}";
            }
            catch (Exceptions.MBGridException gridEx)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, gridEx.UserMessage);
                infoText = $"Error: {gridEx.UserMessage}";
            }
            catch (Exceptions.MBDataException dataEx)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, dataEx.UserMessage);
                infoText = $"Error: {dataEx.UserMessage}";
            }
            catch (Exceptions.MBException mbEx)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                infoText = $"Error: {mbEx.UserMessage}";
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are wrapped so the user sees a generic message, while the
                // exception's message and stack trace go into the wrapper's second argument.
                var mbEx = new Exceptions.MBException(
                    "An unexpected error occurred during plan generation.\nPlease check the debug log for details.",
                    $"UnexpectedError in {this.Name}: {ex.Message}\nStackTrace: {ex.StackTrace}",
                    this.Name, ex);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, mbEx.UserMessage);
                infoText = $"Error: {mbEx.UserMessage}";
            }

            // Outputs are set on every path that got past reading input 0, including after an
            // error, in which case the trees hold whatever floors were finished before the
            // failure.
            DA.SetDataTree(0, geomTree);
            DA.SetDataTree(1, textTree);
            DA.SetDataTree(2, textContentTree);
            DA.SetDataTree(3, layerNameTree);
            DA.SetDataList(4, floorPlanLayers);
            DA.SetData(5, infoText);
        }

        /// <summary>
        /// Custom viewport preview for load map hatch with transparency.
        /// Hatch geometry stores color info as UserStrings; DrawHatch renders with proper alpha.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // Base preview is drawn first; the loop below only adds the transparent load-map
            // hatches on top.
            base.DrawViewportMeshes(args);

            List<DalviZo.Data.PlanLayer> layers;
            lock (_previewLock)
            {
                layers = _previewPlanLayers;
            }

            // Null check on the reference copied out of the lock; an empty list simply draws
            // nothing.
            if (layers == null) return;

            foreach (var layer in layers)
            {
                DrawLoadMapLayer(args.Display, layer);
            }
        }

        private void DrawLoadMapLayer(DisplayPipeline display, DalviZo.Data.PlanLayer layer)
        {
            // Only layers whose name starts with "LoadMap_" are drawn here, but the recursion at
            // the end still visits the children of every layer.
            if (layer.Name.StartsWith("LoadMap_", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var geom in layer.Geometries)
                {
                    if (geom is Hatch hatch)
                    {
                        // Colour and opacity travel with each hatch as user strings, "r,g,b" and
                        // an integer percent; a hatch missing either string or with an unparsable
                        // value is skipped.
                        string colorStr = hatch.GetUserString("MB_HatchColor");
                        string opacityStr = hatch.GetUserString("MB_HatchOpacity");

                        if (!string.IsNullOrEmpty(colorStr) && !string.IsNullOrEmpty(opacityStr))
                        {
                            string[] rgb = colorStr.Split(',');
                            if (rgb.Length == 3 &&
                                int.TryParse(rgb[0], out int r) &&
                                int.TryParse(rgb[1], out int g) &&
                                int.TryParse(rgb[2], out int b) &&
                                int.TryParse(opacityStr, out int opacityPercent))
                            {
                                // opacityPercent (0-100%) → baseColor alpha for outline
                                int alpha = (int)((Math.Clamp(opacityPercent, 0, 100) * 255.0 / 100.0));
                                // Opacity maps linearly onto alpha after clamping to 0–100, e.g.
                                // 50% gives 50 × 255 / 100 = 127.5, truncated to 127.
                                Color baseColor = Color.FromArgb(alpha, r, g, b);
                                // Second colour is a darkened grey from the weighted luminance of
                                // the hatch colour scaled by 0.6, e.g. pure red (255,0,0) gives
                                // 255 × 0.3 × 0.6 = 45.9, truncated to 45.
                                int gray = (int)((r * 0.3 + g * 0.59 + b * 0.11) * 0.6);
                                // The grey takes the same alpha as the base colour.
                                Color fillColor = Color.FromArgb(Math.Clamp(alpha, 0, 255),
                                    gray, gray, gray);
                                try
                                {
                                    // Errors from drawing a single hatch are swallowed so one bad
                                    // hatch does not stop the rest of the preview.
                                    display.DrawHatch(hatch, baseColor, fillColor);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }

            // Depth-first recursion reaches load-map layers that sit as children at any depth
            // under a floor.
            foreach (var child in layer.Children)
            {
                DrawLoadMapLayer(display, child);
            }
        }

        /// <summary>
        /// Flattens one PlanLayer and its descendants into the output trees, all geometry and text
        /// of a layer going into the branch given by basePath.
        /// </summary>
        private void AddLayerToTree(
            DalviZo.Data.PlanLayer layer,
            GH_Path basePath,
            GH_Structure<IGH_GeometricGoo> geomTree,
            GH_Structure<IGH_GeometricGoo> textTree,
            GH_Structure<GH_String> textContentTree,
            GH_Structure<GH_String> layerNameTree,
            ref int totalGeoms,
            ref int totalTexts)
        {
            // Add geometries
            if (layer.Geometries.Count > 0)
            {
                foreach (var geom in layer.Geometries)
                {
                    // Each geometry gets a matching layer-name entry, so in a branch the layer
                    // names list the geometries first, each under the parent layer's name.
                    geomTree.Append(GH_Convert.ToGeometricGoo(geom), basePath);
                    layerNameTree.Append(new GH_String(layer.Name), basePath);
                    totalGeoms++;
                }
            }

            // Add texts
            if (layer.Texts.Count > 0)
            {
                foreach (var text in layer.Texts)
                {
                    // Texts are turned into text entities for the Texts output, and their raw
                    // strings go into TextContent in the same order.
                    var textEntity = text.ToTextEntity();
                    textTree.Append(GH_Convert.ToGeometricGoo(textEntity), basePath);
                    textContentTree.Append(new GH_String(text.Content), basePath);
                    // Text entries take their own LayerName rather than the layer's name, and are
                    // appended after the geometry names, so a branch's layer-name count equals its
                    // geometries plus its texts.
                    layerNameTree.Append(new GH_String(text.LayerName), basePath);
                    totalTexts++;
                }
            }

            // Process children
            for (int i = 0; i < layer.Children.Count; i++)
            {
                // Child i of a layer at {0} lands in {0;i}, its child j in {0;i;j}, so the tree
                // mirrors the layer hierarchy.
                var childPath = basePath.AppendElement(i);
                AddLayerToTree(layer.Children[i], childPath, geomTree, textTree, textContentTree, layerNameTree,
                    ref totalGeoms, ref totalTexts);
            }
        }

        /// <summary>
        /// Append Foundations / Foundations_Labels and Piles / Piles_Labels layers to the given floor PlanLayer.
        /// Opt-in via the FndFloor input — only called when the user explicitly requests a floor.
        /// Renders three foundation kinds (IsolatedFoundation / StripFoundation / MatFoundation)
        /// and pile circles at each pile-cap location. All coordinates resolved through
        /// <see cref="MB_GridSystem.GetIntersection(string)"/> — never raw cell numbers.
        /// </summary>
        private void AppendFoundationLayers(
            DalviZo.Data.PlanLayer floorPlan,
            DalviZo.Data.BuildingData data,
            DalviZo.Core.MB_GridSystem gridSystem,
            DalviZo.Data.Level currentLevel,
            double xOffset,
            double conversionFactor)
        {
            // With no plan or no data nothing is added, not even the empty foundation layers.
            if (floorPlan == null || data == null) return;
            string floorName = currentLevel.Name;

            // Create child layers so the existing flat PlanLayer collection picks them up.
            var foundationLayer = floorPlan.AddChild("Foundations");
            // These two child layers are created whenever the method runs, even if no record
            // matches the floor.
            var foundationLabelLayer = floorPlan.AddChild("Foundations_Labels");

            // Counts isolated, strip and mat foundations drawn; piles are counted separately in
            // pileCount.
            int drawn = 0;

            // ── Isolated Foundations ─────────────────────────────────────────
            if (data.Layout_IsolatedFoundation != null)
            {
                foreach (var rec in data.Layout_IsolatedFoundation)
                {
                    if (rec.Is_Void) continue;
                    if (!string.Equals(rec.Floor, floorName, StringComparison.OrdinalIgnoreCase)) continue;
                    // Records are filtered out when void, on another floor (case-insensitive name
                    // match) or without a matching catalog entry; none of these raise a message.
                    var catalog = data.FindCatalog(rec.Type_ID, "IsolatedFoundation") as DalviZo.Data.IsolatedFoundationCatalog;
                    if (catalog == null) continue;

                    try
                    {
                        // Grid intersection + top_start offsets
                        var p = gridSystem.GetIntersection(rec.Grid_Intersection);
                        // Offsets are added in data units and then scaled together with the grid
                        // point; the floor's xOffset is already in model units, so it is added
                        // after scaling.
                        double cx = p.X * conversionFactor + rec.Offset_X * conversionFactor + xOffset;
                        double cy = p.Y * conversionFactor + rec.Offset_Y * conversionFactor;

                        // Catalog widths are scaled to model units; the footing is drawn as a
                        // rectangle centred on (cx, cy) with Width_X along X and Width_Y along Y.
                        double wxMm = catalog.Width_X * conversionFactor;
                        double wyMm = catalog.Width_Y * conversionFactor;

                        // Axis-aligned rectangular footing centered on (cx,cy)
                        var plane = new Plane(new Point3d(cx, cy, 0), Vector3d.ZAxis);
                        // Intervals run from minus half to plus half of each width, so the plane
                        // origin is the footing's centre rather than a corner.
                        var rect = new Rectangle3d(plane, new Interval(-wxMm / 2, wxMm / 2), new Interval(-wyMm / 2, wyMm / 2));
                        foundationLayer.Geometries.Add(rect.ToNurbsCurve());

                        // Label text prefers the catalog Mark, then the record's Type_ID, then
                        // "F"; the height of 300 is in data units, scaled by the conversion factor
                        // like the geometry.
                        string mark = string.IsNullOrWhiteSpace(catalog?.Mark) ? rec.Type_ID ?? "F" : catalog.Mark;
                        foundationLabelLayer.Texts.Add(new DalviZo.Data.PlanText(
                            mark, new Point3d(cx, cy, 0), 300.0 * conversionFactor,
                            new Plane(new Point3d(cx, cy, 0), Vector3d.ZAxis), "Foundations_Labels"));

                        drawn++;
                    }
                    catch
                    {
                        // Skip malformed records silently — drawing should degrade gracefully
                    }
                }
            }

            // ── Strip Foundations ────────────────────────────────────────────
            if (data.Layout_StripFoundation != null)
            {
                foreach (var rec in data.Layout_StripFoundation)
                {
                    if (rec.Is_Void) continue;
                    if (!string.Equals(rec.Floor, floorName, StringComparison.OrdinalIgnoreCase)) continue;
                    var catalog = data.FindCatalog(rec.Type_ID, "StripFoundation") as DalviZo.Data.StripFoundationCatalog;
                    if (catalog == null) continue;

                    try
                    {
                        // Both ends of the strip come from grid intersection names; if either name
                        // does not resolve, the catch below skips just this record.
                        var a = gridSystem.GetIntersection(rec.Start_Grid);
                        var b = gridSystem.GetIntersection(rec.End_Grid);
                        var pA = new Point3d(a.X * conversionFactor + xOffset, a.Y * conversionFactor, 0);
                        var pB = new Point3d(b.X * conversionFactor + xOffset, b.Y * conversionFactor, 0);

                        // Strip footing drawn as a flat ribbon (perpendicular offset by footing_width)
                        var dir = pB - pA;
                        // Zero-length strips (start and end at the same intersection) are skipped,
                        // since no direction or perpendicular can be formed from them.
                        if (dir.Length < 1e-6) continue;
                        dir.Z = 0;
                        dir.Unitize();
                        // Crossing the direction with +Z gives a horizontal perpendicular on the
                        // right of the strip, e.g. direction (1,0,0) gives (0,-1,0).
                        var perp = Vector3d.CrossProduct(dir, Vector3d.ZAxis);
                        perp.Unitize();

                        // Half the footing width is applied to both sides, so a width of 600 with
                        // factor 1 puts the edges 300 either side of the grid line.
                        double halfW = catalog.Footing_Width * conversionFactor * 0.5;
                        var p1 = new Point3d(pA.X + perp.X * halfW, pA.Y + perp.Y * halfW, 0);
                        var p2 = new Point3d(pB.X + perp.X * halfW, pB.Y + perp.Y * halfW, 0);
                        var p3 = new Point3d(pB.X - perp.X * halfW, pB.Y - perp.Y * halfW, 0);
                        var p4 = new Point3d(pA.X - perp.X * halfW, pA.Y - perp.Y * halfW, 0);

                        // Closing the polyline with p1 repeated gives a closed four-sided outline:
                        // two edges offset along perp and two across the ends.
                        var poly = new Polyline(new[] { p1, p2, p3, p4, p1 });
                        foundationLayer.Geometries.Add(poly.ToNurbsCurve());

                        // Label at midpoint
                        var mid = new Point3d((pA.X + pB.X) / 2, (pA.Y + pB.Y) / 2, 0);
                        // Same fallback as isolated footings but with "SF" as the last resort.
                        string mark = string.IsNullOrWhiteSpace(catalog?.Mark) ? rec.Type_ID ?? "SF" : catalog.Mark;
                        foundationLabelLayer.Texts.Add(new DalviZo.Data.PlanText(
                            mark, mid, 300.0 * conversionFactor,
                            new Plane(mid, Vector3d.ZAxis), "Foundations_Labels"));

                        drawn++;
                    }
                    catch
                    {
                    }
                }
            }

            // ── Mat Foundations (slab on grade) ──────────────────────────────
            if (data.Layout_MatFoundation != null)
            {
                foreach (var rec in data.Layout_MatFoundation)
                {
                    if (rec.Is_Void) continue;
                    if (!string.Equals(rec.Floor, floorName, StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        // A missing catalog does not skip mat foundations; only the label changes,
                        // falling back to Type_ID or "MF".
                        var catalog = data.FindCatalog(rec.Type_ID, "MatFoundation") as DalviZo.Data.MatFoundationCatalog;
                        // The area code resolves to a rectangle given by a centre, width and
                        // height in data units, all scaled below.
                        var rc = gridSystem.ParseAreaCode(rec.Area_Code);

                        // Area code resolves to a rectangle; draw its outline
                        var plane = new Plane(new Point3d(rc.Center.X * conversionFactor + xOffset, rc.Center.Y * conversionFactor, 0), Vector3d.ZAxis);
                        // Rectangle is centred on the area's centre, so half the width and half
                        // the height go each way.
                        var rect = new Rectangle3d(plane,
                            new Interval(-(rc.Width / 2) * conversionFactor, rc.Width / 2 * conversionFactor),
                            new Interval(-(rc.Height / 2) * conversionFactor, rc.Height / 2 * conversionFactor));
                        foundationLayer.Geometries.Add(rect.ToNurbsCurve());

                        var mid = new Point3d(rc.Center.X * conversionFactor + xOffset, rc.Center.Y * conversionFactor, 0);
                        // Mat labels use a larger height (400 in data units) than isolated and
                        // strip labels (300).
                        string mark = string.IsNullOrWhiteSpace(catalog?.Mark) ? rec.Type_ID ?? "MF" : catalog.Mark;
                        foundationLabelLayer.Texts.Add(new DalviZo.Data.PlanText(
                            mark, mid, 400.0 * conversionFactor,
                            new Plane(mid, Vector3d.ZAxis), "Foundations_Labels"));

                        drawn++;
                    }
                    catch
                    {
                    }
                }
            }

            // ── Pile Layout — pile circles per Arrangement ──
            var pilePlanLayer = floorPlan.AddChild("Piles");
            // Pile layers are added even when no pile record matches, so the floor always gets
            // these two children along with the foundation pair.
            var pileLabelLayer = floorPlan.AddChild("Piles_Labels");
            int pileCount = 0;
            if (data.Layout_Pile != null)
            {
                foreach (var rec in data.Layout_Pile)
                {
                    if (rec.Is_Void) continue;
                    if (!string.Equals(rec.Floor, floorName, StringComparison.OrdinalIgnoreCase)) continue;
                    var pc = data.FindCatalog(rec.Type_ID, "Pile") as DalviZo.Data.PileCatalog;
                    if (pc == null) continue;

                    try
                    {
                        // Pile cap centered at the grid intersection
                        var p = gridSystem.GetIntersection(rec.Grid_Intersection);
                        // Pile caps use the grid intersection only; unlike isolated footings there
                        // is no per-record offset.
                        double cx = p.X * conversionFactor + xOffset;
                        double cy = p.Y * conversionFactor;

                        double pileRadiusMm = pc.Diameter * 0.5 * conversionFactor;
                        double capWxMm = rec.Pile_Cap_Width_X * conversionFactor;
                        double capWyMm = rec.Pile_Cap_Width_Y * conversionFactor;

                        // Pile circles per Arrangement preset
                        var positions = GetPilePlanArrangement(rec.Arrangement, capWxMm, capWyMm);
                        // Each returned offset is in model units relative to the cap centre, since
                        // the cap widths were already scaled before the preset was evaluated.
                        foreach (var pos in positions)
                        {
                            var pilePt = new Point3d(cx + pos.X, cy + pos.Y, 0);
                            var circlePlane = new Plane(pilePt, Vector3d.ZAxis);
                            var circle = new Circle(circlePlane, pileRadiusMm);
                            pilePlanLayer.Geometries.Add(circle.ToNurbsCurve());
                        }

                        // Element_Mark label + arrangement code
                        string mark = string.IsNullOrWhiteSpace(pc?.Mark) ? rec.Type_ID ?? "P" : pc.Mark;
                        // The label is centred on the cap and combines the mark with the raw
                        // Arrangement text, e.g. "P1 (4P)".
                        pileLabelLayer.Texts.Add(new DalviZo.Data.PlanText(
                            $"{mark} ({rec.Arrangement})", new Point3d(cx, cy, 0),
                            250.0 * conversionFactor,
                            new Plane(new Point3d(cx, cy, 0), Vector3d.ZAxis),
                            "Piles_Labels"));

                        // pileCount counts individual pile circles, not pile caps, so one "4P" cap
                        // adds 4.
                        pileCount += positions.Count;
                    }
                    catch
                    {
                    }
                }
            }

            // The summary remark is given only when at least one foundation or pile was drawn.
            if (drawn > 0 || pileCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Foundation plan ({floorName}): {drawn} foundation(s), {pileCount} pile(s) drawn.");
            }
        }

        /// <summary>
        /// Pile arrangement preset table — returns local-space offsets for the
        /// circle layout around the cap origin. Origin = (0,0).
        ///
        /// Supported codes (case-insensitive):
        ///   "1P"      → single pile at center
        ///   "2P"      → 2 piles along X
        ///   "3P"      → triangle (120°)
        ///   "4P"      → 2x2 grid
        ///   "5P"      → four corners + center
        ///   "6P"      → 2x3 rectangular grid
        ///   "7P"      → corners + middle row of three
        ///   "8P"      → 4x2 grid
        ///   "9P"      → 3x3 grid
        ///
        /// capWX/capWY are the cap footprint so the layout scales with rec data.
        /// </summary>
        private static System.Collections.Generic.List<Point3d> GetPilePlanArrangement(string arrangement, double capWX, double capWY)
        {
            // Offsets returned here are relative to the cap centre in the same units as
            // capWX/capWY, with Z always 0.
            var positions = new System.Collections.Generic.List<Point3d>();
            // A null arrangement is treated as "1P"; surrounding spaces and letter case are
            // ignored.
            string key = (arrangement ?? "1P").Trim().ToUpperInvariant();

            switch (key)
            {
                case "1P":
                    positions.Add(Point3d.Origin);
                    break;

                case "2P":
                {
                    // Two piles at ±a quarter of the cap width, e.g. a 2000-wide cap gives piles
                    // at -500 and +500.
                    double span = capWX * 0.25;
                    positions.Add(new Point3d(-span, 0, 0));
                    positions.Add(new Point3d(+span, 0, 0));
                    break;
                }

                case "3P":
                {
                    // Three points on a circle of radius a quarter of the smaller cap side: one
                    // straight below the centre and two at ±0.866r (about cos 30°) across and r/2
                    // above.
                    double r = Math.Min(capWX, capWY) * 0.25;
                    positions.Add(new Point3d(0, -r, 0));
                    positions.Add(new Point3d(-r * 0.866, r * 0.5, 0));
                    positions.Add(new Point3d(+r * 0.866, r * 0.5, 0));
                    break;
                }

                case "4P":
                {
                    // Four piles at ±a quarter of each cap width, so a 2000 × 1600 cap puts them
                    // at (±500, ±400).
                    double dx = capWX * 0.25, dy = capWY * 0.25;
                    positions.Add(new Point3d(-dx, -dy, 0));
                    positions.Add(new Point3d(+dx, -dy, 0));
                    positions.Add(new Point3d(-dx, +dy, 0));
                    positions.Add(new Point3d(+dx, +dy, 0));
                    break;
                }

                case "6P":
                {
                    // Three rows (j = -1, 0, 1, spaced capWY/3) of two piles each at ±capWX/4,
                    // giving six piles listed row by row from -Y to +Y.
                    double dx = capWX * 0.25, dy = capWY / 3.0;
                    for (int j = -1; j <= 1; j++)
                        for (int i = -1; i <= 1; i += 2)
                            positions.Add(new Point3d(i > 0 ? dx : -dx, j * dy, 0));
                    break;
                }

                case "9P":
                {
                    // Three-by-three grid spaced a third of each cap width, including the centre
                    // point.
                    double dx = capWX / 3.0, dy = capWY / 3.0;
                    for (int j = -1; j <= 1; j++)
                        for (int i = -1; i <= 1; i++)
                            positions.Add(new Point3d(i * dx, j * dy, 0));
                    break;
                }

                case "5P":
                {
                    // Cross arrangement — four corners + center
                    double dx = capWX / 3.0, dy = capWY / 3.0;
                    // Corner piles sit at ±a third of the cap widths, farther out than the quarter
                    // used by "4P", and the centre pile is added last.
                    positions.Add(new Point3d(-dx, -dy, 0));
                    positions.Add(new Point3d(+dx, -dy, 0));
                    positions.Add(new Point3d(-dx, +dy, 0));
                    positions.Add(new Point3d(+dx, +dy, 0));
                    positions.Add(Point3d.Origin);
                    break;
                }

                case "7P":
                {
                    // Seven piles: two corners below, a row of three through the centre, two
                    // corners above, all at a third of the cap widths.
                    double dx = capWX / 3.0, dy = capWY / 3.0;
                    positions.Add(new Point3d(-dx, -dy, 0));
                    positions.Add(new Point3d(+dx, -dy, 0));
                    positions.Add(new Point3d(-dx, 0, 0));
                    positions.Add(Point3d.Origin);
                    positions.Add(new Point3d(+dx, 0, 0));
                    positions.Add(new Point3d(-dx, +dy, 0));
                    positions.Add(new Point3d(+dx, +dy, 0));
                    break;
                }

                case "8P":
                {
                    // Rows are placed at ±capWY/4 along Y.
                    double dy = capWY * 0.25;
                    // Four columns at ±1/8 and ±3/8 of the cap width, e.g. a 4000-wide cap gives
                    // -1500, -500, 500, 1500, two piles each, making eight.
                    double[] xLines = new[] { -capWX * 0.375, -capWX * 0.125, capWX * 0.125, capWX * 0.375 };
                    for (int i = 0; i < xLines.Length; i++)
                    {
                        double x = xLines[i];
                        positions.Add(new Point3d(x, -dy, 0));
                        positions.Add(new Point3d(x, +dy, 0));
                    }
                    break;
                }

                default:
                    // Unrecognised code falls back to single-pile at cap centre so the
                    // component still draws something rather than failing silently.
                    positions.Add(Point3d.Origin);
                    break;
            }

            // List is never empty: each case, including the default, adds at least one position.
            return positions;
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // Menu item shows a check mark reflecting the current flag; clicking flips it and
            // re-solves so the plan generator picks up the new setting.
            Menu_AppendItem(menu, "節点移動のタグを表示 (Node offset tags)", (s, e) =>
            {
                _showNodeOffsetTags = !_showNodeOffsetTags;
                // Passing true recomputes right away, since the flag is only read at the start of
                // SolveInstance.
                ExpireSolution(true);
            }, true, _showNodeOffsetTags);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The flag is stored under its own key before base serialisation, and Read looks it up
            // by the same key.
            writer.SetBoolean("ShowNodeOffsetTags", _showNodeOffsetTags);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Reset to true before the lookup so documents saved without this key open with tags
            // shown.
            _showNodeOffsetTags = true;
            reader.TryGetBoolean("ShowNodeOffsetTags", ref _showNodeOffsetTags);
            return base.Read(reader);
        }

        /// <summary>
        /// Grasshopper identifies the component by this fixed GUID in saved documents, so it must
        /// stay unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("A1B2C3D4-0005-0000-0000-000000000005");
        protected override System.Drawing.Bitmap Icon => DalviZo.Util.IconLoader.LoadIcon("Icon_GenerateStructuralPlans.png");
    }
}
