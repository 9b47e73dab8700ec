/*
 * Builds, for one floor, a layer of solid hatch rectangles showing which load setting applies to
 * each slab area, plus a legend layer listing those loads. CollectSlabRegions turns secondary-beam
 * bays, split into strips, and standalone slabs into rectangles tagged with a load ID through the
 * slab catalogue. AppendLoadMapLayers scales and shifts them, colors each distinct load ID by its
 * sorted position, and hatches them. AppendLegend then stacks a swatch and a description per used
 * load to the right of the hatched area. The unit factor comes from the active Rhino document
 * once, at construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using DalviZo.Data;
using Rhino;
using Rhino.Geometry;

namespace DalviZo.Core
{
    /// <summary>
    /// 荷重図レイヤー生成。スラブ配置からスラブ単位で荷重ID参照しハッチング。
    /// </summary>
    public class MB_LoadMapGenerator
    {
        private readonly BuildingData _data;
        private readonly MB_GridSystem _gridSystem;
        private readonly double _conversionFactor;

        public MB_LoadMapGenerator(BuildingData data, MB_GridSystem gridSystem)
        {
            _data = data;
            _gridSystem = gridSystem;
            var doc = RhinoDoc.ActiveDoc;
            // Uses the active document's model units, or millimetres when no document is open; the
            // factor stays fixed for this instance.
            _conversionFactor = data.GetConversionFactor(doc?.ModelUnitSystem ?? UnitSystem.Millimeters);
        }

        /// <summary>
        /// Generate load map hatch layers and legend text layer for each floor plan.
        /// </summary>
        /// <param name="hatchOpacity">透過度(0-100%)。</param>
        public void AppendLoadMapLayers(
            PlanLayer floorPlan, Level currentLevel, double xOffset, int hatchOpacity = 50)
        {
            // Returns before touching the plan when no load settings exist or no document is open.
            if (_data.Load_Settings == null || !_data.Load_Settings.Any()) return;

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            // Falls back to pattern index 0 when the document has no pattern named "Solid".
            int solidPatternIndex = doc.HatchPatterns.FindName("Solid")?.Index ?? 0;

            var slabRegions = CollectSlabRegions(currentLevel.Name);
            // A floor with no slab regions returns before the LoadMap child layers are created.
            if (slabRegions.Count == 0) return;

            // Settings are keyed by Load_ID with the default, case-sensitive comparer; duplicate
            // IDs keep the first row.
            var loadSettingsMap = _data.Load_Settings
                .Where(ls => !string.IsNullOrWhiteSpace(ls.Load_ID))
                .GroupBy(ls => ls.Load_ID)
                .ToDictionary(g => g.Key, g => g.First());

            // Distinct, sorted load IDs for this floor, compared ignoring case. An ID's position
            // here is its color index, so the same ID can get a different color on a floor with a
            // different set of loads.
            var distinctLoadIds = slabRegions
                .Select(r => r.LoadId)
                .Where(id => id != null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var hatchLayer = floorPlan.AddChild("LoadMap_Hatch");
            var legendLayer = floorPlan.AddChild("LoadMap_Legend");

            BoundingBox planBBox = BoundingBox.Empty;

            // Out-of-range opacity is clamped, e.g. 150 is stored as "100" and -5 as "0".
            int effectiveOpacity = Math.Clamp(hatchOpacity, 0, 100);
            string opacityStr = effectiveOpacity.ToString();

            foreach (var region in slabRegions)
            {
                if (region.LoadId == null) continue;

                int loadIndex = distinctLoadIds.FindIndex(id =>
                    string.Equals(id, region.LoadId, StringComparison.OrdinalIgnoreCase));
                if (loadIndex < 0) continue;

                // Region coordinates are multiplied by the unit factor, and only X is shifted by
                // xOffset; e.g. X1 2000 with factor 1 and xOffset 50000 lands at 52000.
                double x1 = region.X1 * _conversionFactor + xOffset;
                double y1 = region.Y1 * _conversionFactor;
                double x2 = region.X2 * _conversionFactor + xOffset;
                double y2 = region.Y2 * _conversionFactor;

                var rectCurve = MakeRectCurve(x1, y1, x2, y2, 0);
                var color = GetLoadColor(loadIndex);
                string colorStr = $"{color.R},{color.G},{color.B}";

                Hatch[] hatches = null;
                try
                {
                    // A failed hatch creation skips that region instead of aborting the floor.
                    hatches = Hatch.Create(rectCurve, solidPatternIndex, 0.0, 1.0, doc.ModelAbsoluteTolerance);
                }
                catch (Exception) { continue; }

                if (hatches == null || hatches.Length == 0) continue;

                foreach (var hatch in hatches)
                {
                    if (hatch == null) continue;
                    // Each hatch carries its load ID, its RGB color as "R,G,B" and its opacity as
                    // user strings; the fill color itself is not set on the hatch here.
                    hatch.SetUserString("MB_Source", "MBP_2D_Plan");
                    hatch.SetUserString("MB_LoadID", region.LoadId);
                    hatch.SetUserString("MB_HatchColor", colorStr);
                    hatch.SetUserString("MB_HatchOpacity", opacityStr);
                    hatchLayer.Geometries.Add(hatch);
                    // The accumulated extent later decides where the legend goes.
                    planBBox.Union(hatch.GetBoundingBox(false));
                }
            }

            // Only load IDs found with exact case in Load_Settings get legend rows, in sorted
            // order; a hatched ID whose case differs from its settings row gets no row.
            var usedSettings = distinctLoadIds
                .Where(id => loadSettingsMap.ContainsKey(id))
                .Select(id => loadSettingsMap[id])
                .ToList();

            if (usedSettings.Count > 0)
            {
                // If no hatch was produced, the extent of everything already on the floor plan is
                // used instead.
                if (!planBBox.IsValid)
                {
                    foreach (var geo in floorPlan.GetAllGeometries())
                    {
                        if (geo != null) planBBox.Union(geo.GetBoundingBox(false));
                    }
                }

                AppendLegend(legendLayer, usedSettings, distinctLoadIds, planBBox, doc, solidPatternIndex, hatchOpacity);
            }
        }

        /// <summary>
        /// Collect slab regions for the given floor from secondary beams (slab backbone)
        /// and external slabs (non-beam slabs).
        /// </summary>
        private List<SlabRegion> CollectSlabRegions(string floor)
        {
            var regions = new List<SlabRegion>();

            // Maps slab Type_ID to Load_ID ignoring case; a later catalogue row with the same
            // Type_ID overwrites an earlier one, and rows missing either value are dropped.
            var typeToLoad = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (_data.Catalog_Slab != null)
            {
                foreach (var cat in _data.Catalog_Slab)
                {
                    if (!string.IsNullOrWhiteSpace(cat.Type_ID) && !string.IsNullOrWhiteSpace(cat.Load_ID))
                        typeToLoad[cat.Type_ID] = cat.Load_ID;
                }
            }

            if (_data.Layout_SecondaryBeam != null)
            {
                foreach (var beam in _data.Layout_SecondaryBeam)
                {
                    // Keeps beams on this floor (ignoring case) that are not void, have an area
                    // code and have at least one span naming a slab type.
                    if (!string.Equals(beam.Floor, floor, StringComparison.OrdinalIgnoreCase)) continue;
                    if (beam.Is_Void) continue;
                    if (string.IsNullOrWhiteSpace(beam.Area_Code)) continue;
                    if (beam.Spans == null || beam.Spans.Count == 0) continue;

                    bool hasType = beam.Spans.Any(s => !string.IsNullOrWhiteSpace(s.Slab_Type_ID));
                    if (!hasType) continue;

                    Rhino.Geometry.Rectangle3d rect;
                    // An area code the grid cannot parse skips that beam rather than failing the
                    // whole map.
                    try { rect = _gridSystem.ParseAreaCode(beam.Area_Code); }
                    catch (Exception) { continue; }

                    double rectXMin = rect.X.Min;
                    double rectYMin = rect.Y.Min;
                    double rectXMax = rect.X.Max;
                    double rectYMax = rect.Y.Max;

                    // Span types are ordered by Span_Index; null types become empty strings so
                    // those strips can be skipped.
                    var spanTypes = beam.Spans
                        .OrderBy(s => s.Span_Index)
                        .Select(s => s.Slab_Type_ID ?? "")
                        .ToArray();

                    // The bay is cut into Division + 1 strips; negative Division values give a
                    // single strip.
                    int divCount = Math.Max(0, beam.Division) + 1;

                    if (spanTypes.Length > 0)
                    {
                        // Direction "X" splits the bay along Y; any other value splits along X.
                        // E.g. a 6000 × 9000 bay with Division 2 and Direction X gives strips at Y
                        // 0–3000, 3000–6000 and 6000–9000, each across the full X range.
                        bool isXDir = string.Equals(beam.Direction, "X", StringComparison.OrdinalIgnoreCase);
                        for (int i = 0; i < divCount; i++)
                        {
                            // Strip i uses span i's type. When there are fewer spans than strips,
                            // the last span's type repeats, and extra spans are ignored. Types are
                            // trimmed before lookup.
                            string typeId = (i < spanTypes.Length ? spanTypes[i] : spanTypes[spanTypes.Length - 1]).Trim();
                            if (string.IsNullOrWhiteSpace(typeId)) continue;

                            // Strips whose type has no load in the catalogue are left out.
                            if (!typeToLoad.TryGetValue(typeId, out var loadId)) continue;

                            SlabRegion sr;
                            if (isXDir)
                            {
                                double divWidth = (rectYMax - rectYMin) / divCount;
                                sr = new SlabRegion
                                {
                                    X1 = rectXMin, X2 = rectXMax,
                                    Y1 = rectYMin + i * divWidth, Y2 = rectYMin + (i + 1) * divWidth,
                                    LoadId = loadId
                                };
                            }
                            else
                            {
                                double divWidth = (rectXMax - rectXMin) / divCount;
                                sr = new SlabRegion
                                {
                                    Y1 = rectYMin, Y2 = rectYMax,
                                    X1 = rectXMin + i * divWidth, X2 = rectXMin + (i + 1) * divWidth,
                                    LoadId = loadId
                                };
                            }
                            regions.Add(sr);
                        }
                    }
                }
            }

            // Standalone slabs cover their whole area rectangle, and their Type_ID is looked up
            // without trimming.
            if (_data.Layout_Slab != null)
            {
                foreach (var slab in _data.Layout_Slab)
                {
                    if (!string.Equals(slab.Floor, floor, StringComparison.OrdinalIgnoreCase)) continue;
                    if (slab.Is_Void) continue;
                    if (string.IsNullOrWhiteSpace(slab.Area_Code)) continue;
                    if (string.IsNullOrWhiteSpace(slab.Type_ID)) continue;
                    if (!typeToLoad.TryGetValue(slab.Type_ID, out var loadId)) continue;

                    Rhino.Geometry.Rectangle3d rect;
                    try { rect = _gridSystem.ParseAreaCode(slab.Area_Code); }
                    catch (Exception) { continue; }

                    regions.Add(new SlabRegion
                    {
                        X1 = rect.X.Min, Y1 = rect.Y.Min,
                        X2 = rect.X.Max, Y2 = rect.Y.Max,
                        LoadId = loadId
                    });
                }
            }

            return regions;
        }

        /// <summary>
        /// A rectangle in grid coordinates, before unit scaling and offset, tagged with its load
        /// ID.
        /// </summary>
        private class SlabRegion
        {
            public double X1, Y1, X2, Y2;
            public string LoadId;
        }

        /// <summary>
        /// A five-point polyline whose repeated first point closes the rectangle, so Hatch.Create
        /// can use it as a boundary.
        /// </summary>
        private Rhino.Geometry.PolylineCurve MakeRectCurve(double x1, double y1, double x2, double y2, double z)
        {
            var pts = new Point3d[]
            {
                new Point3d(x1, y1, z),
                new Point3d(x2, y1, z),
                new Point3d(x2, y2, z),
                new Point3d(x1, y2, z),
                new Point3d(x1, y1, z)
            };
            return new Rhino.Geometry.PolylineCurve(pts);
        }

        private System.Drawing.Color GetLoadColor(int loadIndex)
        {
            // Hue steps by about 137.5 degrees per index so neighbouring indices differ strongly:
            // index 0 → 0°, 1 → 137.5°, 2 → 275.0°, 3 → 52.5°.
            double hue = (loadIndex * 137.508) % 360.0;
            // Saturation 0.45–0.75 and lightness 0.62–0.80 come from a Random seeded by the index,
            // so a plan hatch and its legend swatch with the same index get the same color.
            var rng = new Random(loadIndex * 1337 + 42);
            double saturation = 0.45 + rng.NextDouble() * 0.3;
            double lightness = 0.62 + rng.NextDouble() * 0.18;

            return HslToColor(hue, saturation, lightness);
        }

        private static System.Drawing.Color HslToColor(double h, double s, double l)
        {
            // HSL to RGB with h in degrees and s and l in 0–1; e.g. h 0, s 0.6, l 0.7 gives c
            // 0.36, x 0, m 0.52 and RGB (224, 132, 132) after truncation.
            double c = (1.0 - Math.Abs(2.0 * l - 1.0)) * s;
            double x = c * (1.0 - Math.Abs((h / 60.0) % 2.0 - 1.0));
            double m = l - c / 2.0;

            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }

            return System.Drawing.Color.FromArgb(
                (int)Math.Clamp((r + m) * 255, 0, 255),
                (int)Math.Clamp((g + m) * 255, 0, 255),
                (int)Math.Clamp((b + m) * 255, 0, 255));
        }

        private void AppendLegend(PlanLayer legendLayer, List<LoadSetting> usedSettings,
            List<string> usedLoadIds, BoundingBox planBBox, RhinoDoc doc, int solidPatternIndex, int hatchOpacity)
        {
            // With no plan extent at all, a default box at the origin is used so the legend still
            // has a position.
            if (!planBBox.IsValid)
            {
                planBBox = new BoundingBox(Point3d.Origin, new Point3d(1000.0 * _conversionFactor, 10000.0 * _conversionFactor, 0));
            }

            double legendOffsetX = 3000.0 * _conversionFactor;
            double rowHeight = 700.0 * _conversionFactor;
            double swatchW = 600.0 * _conversionFactor;
            double swatchH = 450.0 * _conversionFactor;
            double textOffset = 150.0 * _conversionFactor;
            double legendTextSize = 200.0 * _conversionFactor;
            double titleTextSize = 250.0 * _conversionFactor;

            // The legend sits 3000 scaled units right of the plan's right edge, with its title
            // level with the plan's top.
            double legendX = planBBox.Max.X + legendOffsetX;
            double legendY = planBBox.Max.Y;

            // Title "荷重凡例"
            var titlePt = new Point3d(legendX, legendY, 0);
            legendLayer.Texts.Add(new PlanText("荷重凡例", titlePt, titleTextSize,
                new Plane(titlePt, Vector3d.ZAxis), legendLayer.Name));

            // The first row starts one and a half rows below the title, and each row moves down
            // 700 scaled units. With factor 1 the first swatch spans Ymax − 1050 to Ymax − 1500,
            // and its text sits at Ymax − 1275.
            double currentY = legendY - rowHeight * 1.5;

            int effectiveOpacity = Math.Clamp(hatchOpacity, 0, 100);
            string opacityStr = effectiveOpacity.ToString();

            foreach (var ls in usedSettings)
            {
                // The color index is this ID's position in the same sorted list used for the plan
                // hatches, so legend swatches match the plan colors.
                int colorIndex = usedLoadIds.FindIndex(id =>
                    string.Equals(id, ls.Load_ID, StringComparison.OrdinalIgnoreCase));

                double swatchBottom = currentY;
                double swatchTop = currentY - swatchH;
                double swatchMid = (swatchBottom + swatchTop) / 2.0;

                var rectCurve = MakeRectCurve(legendX, swatchTop, legendX + swatchW, swatchBottom, 0);
                var color = GetLoadColor(colorIndex);
                string colorStr = $"{color.R},{color.G},{color.B}";

                Hatch[] hatches = null;
                try
                {
                    hatches = Hatch.Create(rectCurve, solidPatternIndex, 0.0, 1.0, doc.ModelAbsoluteTolerance);
                }
                catch (Exception) { }

                // A swatch whose hatch could not be created is left out, but the row's text is
                // still written.
                if (hatches != null)
                {
                    foreach (var hatch in hatches)
                    {
                        if (hatch == null) continue;
                        // Legend swatches get source, color and opacity tags but no MB_LoadID.
                        hatch.SetUserString("MB_Source", "MBP_2D_Plan");
                        hatch.SetUserString("MB_HatchColor", colorStr);
                        hatch.SetUserString("MB_HatchOpacity", opacityStr);
                        legendLayer.Geometries.Add(hatch);
                    }
                }

                // DL and LL_Floor are rounded to whole numbers, e.g. "L1: Office  DL=3500  LL=2900
                // (N/m²)".
                string displayText = $"{ls.Load_ID}: {ls.Room_Name}  DL={ls.DL:F0}  LL={ls.LL_Floor:F0} (N/m²)";
                var textPoint = new Point3d(legendX + swatchW + textOffset, swatchMid, 0);
                legendLayer.Texts.Add(new PlanText(displayText, textPoint, legendTextSize,
                    new Plane(textPoint, Vector3d.ZAxis), legendLayer.Name));

                currentY -= rowHeight;
            }
        }
    }
}
