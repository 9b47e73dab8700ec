/*
 * Turns a parsed building prompt into a BuildingData model and can later mark parts of that model
 * as void for cut clauses. Generate picks a template, applies numeric overrides from the options,
 * then fills one shared BuildingData in a fixed order: global settings, grid lines, levels,
 * catalogs, load settings, then the column, main-beam and secondary-beam layouts. The layout steps
 * read the Grids, Levels and catalogs that the earlier steps wrote, so that order must hold.
 * ApplyCuts runs on a finished model and only sets Is_Void flags, returning warnings rather than
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalviZo.Core.IO;
using DalviZo.Core.Validation;
using DalviZo.Data;

namespace DalviZo.Core
{
    public static class MB_BuildingGenerator
    {
        /// <summary>
        /// A null prompt throws ArgumentNullException. The template named by TemplateName supplies
        /// the level offsets. A Structure option can swap the template used for catalogs and load
        /// settings, without changing those offsets.
        /// </summary>
        public static BuildingData Generate(BuildingPromptResult prompt)
        {
            if (prompt == null) throw new ArgumentNullException(nameof(prompt));

            // An unknown TemplateName that makes Get return null falls back to the "Office"
            // template.
            BuildingTemplateDefinition template = MB_BuildingTemplate.Get(prompt.TemplateName) ?? MB_BuildingTemplate.Get("Office");
            // Choose default by structure, but allow Structure override via options.
            BuildingTemplateDefinition chosenByStructure = template; // start from TemplateName
            // An unrecognised Structure value adds a warning to the prompt and keeps the
            // TemplateName template. It does not stop generation.
            if (prompt.Options.TryGetValue("Structure", out var structureKey))
            {
                var byStructure = MB_BuildingTemplate.GetByStructure(structureKey);
                if (byStructure != null) chosenByStructure = byStructure;
                else prompt.Warnings.Add($"Unknown Structure '{structureKey}'. Using default catalog.");
            }
            double tobOffset = template.TopOfBeamOffset;
            double slOffset = template.SlabOffset;
            // Overrides are parsed with the invariant culture, so "-50" gives -50. "1,5" fails to
            // parse and leaves the template value as it was.
            if (prompt.Options.TryGetValue("TopOfBeam", out string tobOpt) &&
                double.TryParse(tobOpt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double tobVal))
                tobOffset = tobVal;
            if (prompt.Options.TryGetValue("SlabOffset", out string slOpt) &&
                double.TryParse(slOpt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double slVal))
                slOffset = slVal;

            // BuildCatalogCache runs last, after every catalog list has been filled. The layout
            // steps call First() on the catalogs, so an empty catalog would throw there.
            BuildingData data = new BuildingData();
            GenerateGlobal(data, prompt);
            GenerateGrids(data, prompt);
            GenerateLevels(data, prompt, tobOffset, slOffset);
            GenerateCatalogs(data, chosenByStructure);
            GenerateLoadSettings(data, chosenByStructure);
            GenerateLayoutColumn(data);
            GenerateLayoutMainBeam(data);
            GenerateLayoutSecondaryBeam(data, prompt);
            data.BuildCatalogCache();
            return data;
        }

        /// <summary>
        /// Origin is read as "x,y", so "100, 200" gives 100 and 200 after trimming, and any parts
        /// after the second are ignored. A part that fails to parse is set to 0 by TryParse. With
        /// no Unit option the unit stays "metric".
        /// </summary>
        private static void GenerateGlobal(BuildingData data, BuildingPromptResult prompt)
        {
            double ox = 0, oy = 0;
            if (prompt.Options.TryGetValue("Origin", out string originStr))
            {
                string[] parts = originStr.Split(',');
                if (parts.Length >= 2)
                {
                    double.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ox);
                    double.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out oy);
                }
            }
            string unit = "metric";
            if (prompt.Options.TryGetValue("Unit", out string unitStr))
                unit = unitStr.Trim().ToLower();

            data.Global = new GlobalSettings
            {
                Origin_X = ox,
                Origin_Y = oy,
                UnitSystem = unit
            };
        }

        /// <summary>
        /// Each axis gets one more grid line than it has spans, labelled from 1 upward. The first
        /// line has span 0 and each later line carries the span before it. For example, XSpans
        /// [6000, 8000] gives X1=0, X2=6000, X3=8000, and empty spans give a single line X1.
        /// </summary>
        private static void GenerateGrids(BuildingData data, BuildingPromptResult prompt)
        {
            data.Grids.Clear();
            List<double> xSpans = prompt.XSpans;
            List<double> ySpans = prompt.YSpans;

            // X-axis gridlines (count = spans + 1)
            for (int i = 0; i <= xSpans.Count; i++)
            {
                data.Grids.Add(new GridLine
                {
                    Axis = "X",
                    Label = $"X{i + 1}",
                    Span = i == 0 ? 0 : xSpans[i - 1]
                });
            }

            // Y-axis gridlines (count = spans + 1)
            for (int i = 0; i <= ySpans.Count; i++)
            {
                data.Grids.Add(new GridLine
                {
                    Axis = "Y",
                    Label = $"Y{i + 1}",
                    Span = i == 0 ? 0 : ySpans[i - 1]
                });
            }
        }

        /// <summary>
        /// Builds NumFloors + 1 levels. 1F sits at distance 0, each later level adds its story
        /// height to a running distance, and the top one is named RF. For example, n=3 with heights
        /// [4000, 3500, 3500] gives 2F at 4000, 3F at 7500 and RF at 11000. StoryHeights must have
        /// at least NumFloors entries or the indexing throws. With n=0 only 1F is created.
        /// </summary>
        private static void GenerateLevels(BuildingData data, BuildingPromptResult prompt, double tobOffset, double slOffset)
        {
            data.Levels.Clear();
            int n = prompt.NumFloors;
            List<double> heights = prompt.StoryHeights;

            // Level 0: 1F with height 0
            data.Levels.Add(new Level
            {
                Name = "1F",
                Label = "1FL",
                Height = 0,
                Distance = 0,
                Top_of_Beam_Offset = tobOffset,
                SL_Offset = slOffset
            });

            double cumDist = 0;
            for (int i = 0; i < n; i++)
            {
                double h = heights[i];
                cumDist += h;
                string name = (i == n - 1) ? "RF" : $"{i + 2}F";
                string label = (i == n - 1) ? "RF" : $"{i + 2}FL";
                data.Levels.Add(new Level
                {
                    Name = name,
                    Label = label,
                    Height = h,
                    Distance = cumDist,
                    Top_of_Beam_Offset = tobOffset,
                    SL_Offset = slOffset
                });
            }
        }

        /// <summary>
        /// Clears every catalog and adds one entry from each template factory. The column,
        /// main-beam, secondary-beam and slab factories are called without a null check, so the
        /// template must supply them. Wall, brace and post catalogs are left empty.
        /// </summary>
        private static void GenerateCatalogs(BuildingData data, BuildingTemplateDefinition tmpl)
        {
            data.Catalog_Column.Clear();
            data.Catalog_MainBeam.Clear();
            data.Catalog_SecondaryBeam.Clear();
            data.Catalog_Slab.Clear();
            data.Catalog_Wall.Clear();
            data.Catalog_Brace.Clear();
            data.Catalog_Post.Clear();
            data.Catalog_Material.Clear();

            // 使用模板工厂方法创建 Catalog 实例
            data.Catalog_Column.Add(tmpl.CreateColumnCatalog());
            data.Catalog_MainBeam.Add(tmpl.CreateMainBeamCatalog());
            data.Catalog_SecondaryBeam.Add(tmpl.CreateSecondaryBeamCatalog());
            data.Catalog_Slab.Add(tmpl.CreateSlabCatalog());
            if (tmpl.CreateMaterial != null)
                data.Catalog_Material.AddRange(tmpl.CreateMaterial());

            // Foundation catalogs
            if (data.Catalog_IsolatedFoundation == null) data.Catalog_IsolatedFoundation = new List<IsolatedFoundationCatalog>();
            if (data.Catalog_StripFoundation == null) data.Catalog_StripFoundation = new List<StripFoundationCatalog>();
            if (data.Catalog_MatFoundation == null) data.Catalog_MatFoundation = new List<MatFoundationCatalog>();
            if (data.Catalog_Pile == null) data.Catalog_Pile = new List<PileCatalog>();
            data.Catalog_IsolatedFoundation.Clear();
            data.Catalog_StripFoundation.Clear();
            data.Catalog_MatFoundation.Clear();
            data.Catalog_Pile.Clear();
            if (tmpl.CreateIsolatedFoundationCatalog != null) data.Catalog_IsolatedFoundation.Add(tmpl.CreateIsolatedFoundationCatalog());
            if (tmpl.CreateStripFoundationCatalog != null) data.Catalog_StripFoundation.Add(tmpl.CreateStripFoundationCatalog());
            if (tmpl.CreateMatFoundationCatalog != null) data.Catalog_MatFoundation.Add(tmpl.CreateMatFoundationCatalog());
            if (tmpl.CreatePileCatalog != null) data.Catalog_Pile.Add(tmpl.CreatePileCatalog());
        }

        /// <summary>
        /// Load settings are replaced as a whole and stay empty when the template has no factory
        /// for them.
        /// </summary>
        private static void GenerateLoadSettings(BuildingData data, BuildingTemplateDefinition tmpl)
        {
            data.Load_Settings.Clear();
            if (tmpl.CreateLoadSettings != null)
                data.Load_Settings.AddRange(tmpl.CreateLoadSettings());
        }

        /// <summary>
        /// Places a column at every grid intersection on every level except the last, because the
        /// top level has nothing above it. For example, 3 X labels, 2 Y labels and 4 levels give 3
        /// × 6 = 18 columns.
        /// </summary>
        private static void GenerateLayoutColumn(BuildingData data)
        {
            data.Layout_Column.Clear();
            // Labels are sorted by their number through GridLabelOrder, so X10 follows X9 instead
            // of following X1 as it would in plain string order.
            List<string> xLabels = data.Grids.Where(g => g.Axis == "X").OrderBy(g => GridLabelOrder(g.Label)).Select(g => g.Label).ToList();
            List<string> yLabels = data.Grids.Where(g => g.Axis == "Y").OrderBy(g => GridLabelOrder(g.Label)).Select(g => g.Label).ToList();

            // 柱截面统一使用 catalog 中的第一个截面
            string colTypeId = data.Catalog_Column.First().Type_ID;

            // Take(Count - 1) drops the roof level.
            foreach (Level lvl in data.Levels.Take(data.Levels.Count - 1))
            {
                foreach (string xl in xLabels)
                {
                    foreach (string yl in yLabels)
                    {
                        string gridInt = $"{xl}-{yl}";
                        data.Layout_Column.Add(new LayoutColumn
                        {
                            Floor = lvl.Name,
                            Grid_Intersection = gridInt,
                            Type_ID = colTypeId
                        });
                    }
                }
            }
        }

        /// <summary>
        /// On every level above 1F, adds a beam between each pair of neighbouring X labels along
        /// every Y line, then between neighbouring Y labels along every X line. For example, 3 X
        /// and 2 Y labels give 2×2 + 3×1 = 7 beams per level.
        /// </summary>
        private static void GenerateLayoutMainBeam(BuildingData data)
        {
            data.Layout_MainBeam.Clear();
            List<string> xLabels = data.Grids.Where(g => g.Axis == "X").OrderBy(g => GridLabelOrder(g.Label)).Select(g => g.Label).ToList();
            List<string> yLabels = data.Grids.Where(g => g.Axis == "Y").OrderBy(g => GridLabelOrder(g.Label)).Select(g => g.Label).ToList();

            // 主梁截面统一使用 catalog 中的第一个截面
            string beamTypeId = data.Catalog_MainBeam.First().Type_ID;

            foreach (Level lvl in data.Levels.Skip(1))
            {
                foreach (string yl in yLabels)
                {
                    for (int i = 0; i < xLabels.Count - 1; i++)
                    {
                        data.Layout_MainBeam.Add(new LayoutMainBeam
                        {
                            Floor = lvl.Name,
                            Start_Grid = $"{xLabels[i]}-{yl}",
                            End_Grid = $"{xLabels[i + 1]}-{yl}",
                            Type_ID = beamTypeId
                        });
                    }
                }
                foreach (string xl in xLabels)
                {
                    for (int j = 0; j < yLabels.Count - 1; j++)
                    {
                        data.Layout_MainBeam.Add(new LayoutMainBeam
                        {
                            Floor = lvl.Name,
                            Start_Grid = $"{xl}-{yLabels[j]}",
                            End_Grid = $"{xl}-{yLabels[j + 1]}",
                            Type_ID = beamTypeId
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Adds one secondary-beam entry for each bay on every level above 1F. The bay index i is
        /// used both into the sorted labels and into prompt.XSpans, so this relies on the grids
        /// having been generated from these same spans.
        /// </summary>
        private static void GenerateLayoutSecondaryBeam(BuildingData data, BuildingPromptResult prompt)
        {
            data.Layout_SecondaryBeam.Clear();
            // Layout_Slab is cleared here as well, so no slab entries from an earlier generation
            // remain.
            data.Layout_Slab.Clear();
            List<string> xLabels = data.Grids.Where(g => g.Axis == "X").OrderBy(g => GridLabelOrder(g.Label)).Select(g => g.Label).ToList();
            List<string> yLabels = data.Grids.Where(g => g.Axis == "Y").OrderBy(g => GridLabelOrder(g.Label)).Select(g => g.Label).ToList();
            List<double> xSpans = prompt.XSpans;
            List<double> ySpans = prompt.YSpans;

            // 次梁/楼板截面统一使用 catalog 中的第一个截面
            string secondaryBeamTypeId = data.Catalog_SecondaryBeam.First().Type_ID;
            string slabTypeId = data.Catalog_Slab.First().Type_ID;

            foreach (Level lvl in data.Levels.Skip(1))
            {
                for (int i = 0; i < xLabels.Count - 1; i++)
                {
                    for (int j = 0; j < yLabels.Count - 1; j++)
                    {
                        double xSpan = xSpans[i];
                        double ySpan = ySpans[j];
                        // Beams run along X when the X span is not longer, and a tie also picks X.
                        string direction = xSpan <= ySpan ? "X" : "Y";
                        double longSpan = Math.Max(xSpan, ySpan);
                        // The bay is split into parts of at most 3000 along its longer span, with
                        // at least 1 part. For example, a 6000 × 8000 bay gives ceil(8000/3000) =
                        // 3 divisions and direction X.
                        int division = Math.Max(1, (int)Math.Ceiling(longSpan / 3000.0));
                        // For example, the bay between X1/Y1 and X2/Y2 gets the area code
                        // "X1Y1-X2Y2", which ApplyCuts later resolves against the axes.
                        string areaCode = $"{xLabels[i]}{yLabels[j]}-{xLabels[i + 1]}{yLabels[j + 1]}";

                        string beamTypes = JoinRepeat(secondaryBeamTypeId, division);
                        // Slabs get one more entry than beams, because division beams separate
                        // division + 1 slab strips. For example, 3 divisions give "S/S/S/S".
                        string slabTypes = JoinRepeat(slabTypeId, division + 1);
                        string beamOffsets = JoinRepeat("0", division);
                        string slabOffsets = JoinRepeat("0", division + 1);

                        // The slash-joined strings are turned into span entries, and the trailing
                        // slab type and offset are returned through the out parameters.
                        List<SpanEntry> spans = SpanSegmentSerializer.DeserializeWithTrailing(
                            division, beamTypes, slabTypes, beamOffsets, beamOffsets, slabOffsets, "",
                            out string trailingSlabType, out double trailingOffsetZ, "");

                        data.Layout_SecondaryBeam.Add(new LayoutSecondaryBeam
                        {
                            Floor = lvl.Name,
                            Area_Code = areaCode,
                            Direction = direction,
                            Division = division,
                            Spans = spans,
                            Trailing_Slab_Type_ID = trailingSlabType,
                            Trailing_Offset_Slab_Z = trailingOffsetZ
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Joins value with "/", and a count below 1 still yields one copy. For example, ("0", 3)
        /// gives "0/0/0".
        /// </summary>
        private static string JoinRepeat(string value, int count)
        {
            return string.Join("/", Enumerable.Repeat(value, Math.Max(1, count)));
        }

        /// <summary>
        /// Returns the first run of digits in the label, so "X12" gives 12. A label that is empty,
        /// has no digits, or has digits too large for int gives int.MaxValue, which sorts it last.
        /// </summary>
        private static int GridLabelOrder(string label)
        {
            if (string.IsNullOrEmpty(label)) return int.MaxValue;
            Match m = Regex.Match(label, @"\d+");
            return m.Success && int.TryParse(m.Value, out int order) ? order : int.MaxValue;
        }

        /// <summary>
        /// Marks layout items inside the cut cells as void and never clears an existing flag. Null
        /// data or an empty cut list returns an empty warning list and changes nothing. For each
        /// floor index t, columns are matched on level t-1 and slabs and beams on level t. For
        /// example, t=1 voids columns on 1F and slabs and beams on 2F.
        /// </summary>
        public static List<string> ApplyCuts(BuildingData data, IList<BuildingCutSpec> cuts)
        {
            var warnings = new List<string>();
            if (data == null || cuts == null || cuts.Count == 0) return warnings;

            // Grid axis names are compared without regard to case, and null grid entries are
            // skipped.
            var axisX = VoidOffsetRuleCore.BuildAxis((data.Grids ?? new List<GridLine>())
                .Where(g => g != null && string.Equals(g.Axis, "X", StringComparison.OrdinalIgnoreCase))
                .Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
            var axisY = VoidOffsetRuleCore.BuildAxis((data.Grids ?? new List<GridLine>())
                .Where(g => g != null && string.Equals(g.Axis, "Y", StringComparison.OrdinalIgnoreCase))
                .Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
            int bayCountX = axisX.Count - 1;
            int bayCountY = axisY.Count - 1;
            int floorCount = (data.Levels?.Count ?? 0) - 1; // t=1..floorCount correspond to floors 2..N+1

            // Without at least one bay in each direction and one floor above ground, no cell can
            // be resolved, so a single warning is returned instead.
            if (bayCountX < 1 || bayCountY < 1 || floorCount < 1)
            {
                warnings.Add("Cut clauses ignored: grid or levels are insufficient to resolve bays.");
                return warnings;
            }

            // Cut clauses are resolved into cell sets keyed by floor index t. Any warnings from
            // that step are added to the same list that this method returns.
            var byFloor = MB_CutVoidCore.BuildTargetCells(cuts, bayCountX, bayCountY, floorCount, warnings);

            foreach (KeyValuePair<int, HashSet<VoidOffsetRuleCore.Cell>> floorTarget in byFloor)
            {
                int t = floorTarget.Key;
                HashSet<VoidOffsetRuleCore.Cell> cells = floorTarget.Value;
                // Level index in data.Levels: floor F -> levels[F-1] (ground) and levels[F] (slab/beam).
                string groundFloorName = data.Levels[t - 1].Name;
                string slabFloorName = data.Levels[t].Name;

                // These sets collect only the secondary beams voided on the current floor, so
                // tertiary beams are matched only to parents removed in this pass.
                var removedInstances = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var removedAreaKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (LayoutSlab slab in (data.Layout_Slab ?? new List<LayoutSlab>()))
                {
                    if (slab == null) continue;
                    if (!string.Equals(slab.Floor, slabFloorName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!MB_CutVoidCore.ShouldVoidArea(slab.Area_Code, axisX, axisY, cells)) continue;
                    slab.Is_Void = true;
                }

                // This loop must run before the tertiary loop, because it fills the instance IDs
                // and floor|area|direction keys that the tertiary loop checks.
                foreach (LayoutSecondaryBeam sec in (data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>()))
                {
                    if (sec == null) continue;
                    if (!string.Equals(sec.Floor, slabFloorName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!MB_CutVoidCore.ShouldVoidArea(sec.Area_Code, axisX, axisY, cells)) continue;
                    sec.Is_Void = true;
                    if (!string.IsNullOrEmpty(sec.Instance_ID)) removedInstances.Add(sec.Instance_ID);
                    if (!string.IsNullOrEmpty(sec.Area_Code))
                        removedAreaKeys.Add($"{sec.Floor}|{sec.Area_Code}|{sec.Direction}");
                }

                // A tertiary beam becomes void when its parent matches by instance ID, or by the
                // same floor, area code and direction key.
                foreach (LayoutTertiaryBeam ter in (data.Layout_TertiaryBeam ?? new List<LayoutTertiaryBeam>()))
                {
                    if (ter == null || ter.Is_Void) continue;
                    bool parentRemoved =
                        (!string.IsNullOrEmpty(ter.Parent_Instance_ID) && removedInstances.Contains(ter.Parent_Instance_ID)) ||
                        (!string.IsNullOrEmpty(ter.Parent_Area_Code)
                         && removedAreaKeys.Contains($"{ter.Floor}|{ter.Parent_Area_Code}|{ter.Parent_Direction}"));
                    if (parentRemoved) ter.Is_Void = true;
                }

                // A main beam is tested by its two end grid points against the cut cells.
                foreach (LayoutMainBeam mb in (data.Layout_MainBeam ?? new List<LayoutMainBeam>()))
                {
                    if (mb == null) continue;
                    if (!string.Equals(mb.Floor, slabFloorName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!MB_CutVoidCore.ShouldVoidLine(mb.Start_Grid, mb.End_Grid, axisX, axisY, cells)) continue;
                    mb.Is_Void = true;
                }

                // Columns are matched on the ground level of the cut floor, not on the slab level.
                foreach (LayoutColumn col in (data.Layout_Column ?? new List<LayoutColumn>()))
                {
                    if (col == null) continue;
                    if (!string.Equals(col.Floor, groundFloorName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!MB_CutVoidCore.ShouldVoidColumn(col.Grid_Intersection, axisX, axisY, cells)) continue;
                    col.Is_Void = true;
                }
            }

            return warnings;
        }
    }
}
