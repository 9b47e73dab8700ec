/*
 * Turns building cut clauses into per-story sets of bay cells, then decides whether areas, grid
 * lines and column intersections fall inside those voids. BuildTargetCells places each cut with
 * TryResolveOrigin, spreads it over its story range and collects the cells keyed by story. Clauses
 * outside the grid or the story range are skipped with a warning. The ShouldVoid methods take one
 * story's set and test elements that VoidOffsetRuleCore breaks into cells or edges. Areas need
 * only one target cell, but lines and columns need every in-grid neighbouring cell to be a target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Validation;
using static DalviZo.Core.Validation.VoidOffsetRuleCore;

namespace DalviZo.Core
{
    public static class MB_CutVoidCore
    {
        /// <summary>
        /// Keys are 1-based story numbers, and stories no cut reaches are absent. Overlapping cuts
        /// merge because the sets ignore duplicate cells.
        /// </summary>
        public static Dictionary<int, HashSet<Validation.VoidOffsetRuleCore.Cell>> BuildTargetCells(
            IEnumerable<BuildingCutSpec> cuts, int nxBays, int nyBays, int numStories, IList<string> warnings)
        {
            var result = new Dictionary<int, HashSet<Cell>>();
            // A null cut list or an empty grid gives an empty result without any warning.
            if (cuts == null || nxBays < 1 || nyBays < 1 || numStories < 1) return result;

            foreach (var cut in cuts)
            {
                if (cut == null) continue;

                if (!TryResolveOrigin(cut, nxBays, nyBays, out int x0, out int y0))
                {
                    warnings?.Add($"Cut '{cut.Raw}' exceeds the grid range ({nxBays}x{nyBays} bays). Clause ignored.");
                    continue;
                }

                int fromStory, toStory;
                if (cut.Floor.HasValue)
                {
                    if (cut.Floor.Value < 1 || cut.Floor.Value > numStories)
                    {
                        warnings?.Add($"Cut '{cut.Raw}' floor @{cut.Floor.Value}F is outside 1..{numStories}. Clause ignored.");
                        continue;
                    }
                    fromStory = cut.Floor.Value;
                    // AndAbove runs from the given floor to the top story, so floor 3 in a 5-story
                    // building covers stories 3 to 5.
                    toStory = cut.AndAbove ? numStories : cut.Floor.Value;
                }
                else
                {
                    // A clause with no floor applies to every story.
                    fromStory = 1;
                    toStory = numStories;
                }

                for (int fl = fromStory; fl <= toStory; fl++)
                {
                    if (!result.TryGetValue(fl, out var set))
                        result[fl] = set = new HashSet<Cell>();
                    // The cells span x0 to x0+WidthBays-1, and TryResolveOrigin has already
                    // checked that the cut fits in the grid.
                    for (int xi = x0; xi < x0 + cut.WidthBays; xi++)
                        for (int yi = y0; yi < y0 + cut.HeightBays; yi++)
                            set.Add(new Cell(xi, yi));
                }
            }

            return result;
        }

        /// <summary>
        /// Fails when the cut has non-positive size or is larger than the grid. E wins over W and N
        /// wins over S. A missing letter centres the cut with integer division, rounding toward
        /// west or south: with 5 bays and width 2, x0 is 1.
        /// </summary>
        public static bool TryResolveOrigin(BuildingCutSpec cut, int nxBays, int nyBays, out int x0, out int y0)
        {
            x0 = y0 = 0;
            if (cut == null || cut.WidthBays < 1 || cut.HeightBays < 1) return false;
            if (cut.WidthBays > nxBays || cut.HeightBays > nyBays) return false;

            // A null anchor becomes empty, which centres the cut on both axes.
            string a = (cut.Anchor ?? "").Trim().ToUpperInvariant();
            if (a.Contains("E")) x0 = nxBays - cut.WidthBays;
            else if (a.Contains("W")) x0 = 0;
            else x0 = (nxBays - cut.WidthBays) / 2; 

            if (a.Contains("N")) y0 = nyBays - cut.HeightBays;
            else if (a.Contains("S")) y0 = 0;
            else y0 = (nyBays - cut.HeightBays) / 2; 

            return true;
        }

        public static bool ShouldVoidArea(string areaCode, VoidOffsetRuleCore.GridAxis x, VoidOffsetRuleCore.GridAxis y, HashSet<Cell> targets)
        {
            if (targets == null || targets.Count == 0) return false;
            var cells = VoidOffsetRuleCore.DecomposeAreaToCells(areaCode, x, y);
            // An area is voided if any one of its cells is a target. An area that breaks into no
            // cells is never voided.
            return cells.Count > 0 && cells.Any(targets.Contains);
        }

        public static bool ShouldVoidLine(string startGrid, string endGrid, VoidOffsetRuleCore.GridAxis x, VoidOffsetRuleCore.GridAxis y, HashSet<Cell> targets)
        {
            if (targets == null || targets.Count == 0) return false;
            var edges = VoidOffsetRuleCore.DecomposeLineToEdges(startGrid, endGrid, x, y);
            if (edges.Count == 0) return false;

            // Bay counts are one less than the grid line counts.
            int nx = x.Count - 1, ny = y.Count - 1;
            foreach (var e in edges)
            {
                // A horizontal edge on line Yi lies between the cells at Yi-1 and Yi, and a
                // vertical edge between Xi-1 and Xi. Neighbours outside the grid are ignored, so a
                // perimeter edge needs only its inner cell targeted.
                var adjA = e.Horizontal ? new Cell(e.Xi, e.Yi - 1) : new Cell(e.Xi - 1, e.Yi);
                var adjB = new Cell(e.Xi, e.Yi);
                if (InGrid(adjA, nx, ny) && !targets.Contains(adjA)) return false;
                if (InGrid(adjB, nx, ny) && !targets.Contains(adjB)) return false;
            }
            return true;
        }

        public static bool ShouldVoidColumn(string intersection, VoidOffsetRuleCore.GridAxis x, VoidOffsetRuleCore.GridAxis y, HashSet<Cell> targets)
        {
            if (targets == null || targets.Count == 0) return false;
            if (!VoidOffsetRuleCore.TrySplitIntersection(intersection, out string xg, out string yg)) return false;
            if (!x.Index.TryGetValue(xg, out int xi) || !y.Index.TryGetValue(yg, out int yi)) return false;

            int nx = x.Count - 1, ny = y.Count - 1;
            // These are the four bays that meet at the intersection.
            var owners = new[] { new Cell(xi - 1, yi - 1), new Cell(xi, yi - 1), new Cell(xi - 1, yi), new Cell(xi, yi) };
            bool any = false;
            foreach (var own in owners)
            {
                if (InGrid(own, nx, ny))
                {
                    any = true;
                    if (!targets.Contains(own)) return false;
                }
            }
            // Returns false when no neighbouring bay lies inside the grid.
            return any;
        }

        private static bool InGrid(Cell c, int nxBays, int nyBays)
            => c.Xi >= 0 && c.Xi < nxBays && c.Yi >= 0 && c.Yi < nyBays;
    }
}
