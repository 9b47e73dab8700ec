/*
 * Converts a BuildingData object into the inputs that VoidOffsetRuleCore works on. Build fills one
 * Model with the X and Y grid axes, the floor names sorted by Distance, and per-element lists of
 * area, line and node entries, each carrying its floor, grid reference, void flag and a Location
 * string naming the source table and Instance_ID. BuildOffsetInputs makes a separate flat list of
 * offset records: one for each non-void column and post, and one for each end of each non-void
 * main beam, wall and brace. Both methods skip a null data object, null collections and null rows
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Validation;
using DalviZo.Data;

namespace DalviZo.Core.Validation.Rules
{
    internal static class VoidOffsetModelAdapter
    {
        /// <summary>
        /// Null data returns a freshly constructed Model with nothing added, so the caller gets a
        /// Model object rather than null.
        /// </summary>
        public static VoidOffsetRuleCore.Model Build(BuildingData data)
        {
            var model = new VoidOffsetRuleCore.Model();
            if (data == null) return model;

            // The axis filter is case-insensitive, so "x" and "X" both go to model.X. A grid whose
            // Axis is anything else, such as "Z" or null, ends up in neither axis. Label and Span
            // pairs reach BuildAxis in list order.
            model.X = VoidOffsetRuleCore.BuildAxis((data.Grids ?? new List<GridLine>())
                .Where(g => g != null && string.Equals(g.Axis, "X", StringComparison.OrdinalIgnoreCase))
                .Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
            model.Y = VoidOffsetRuleCore.BuildAxis((data.Grids ?? new List<GridLine>())
                .Where(g => g != null && string.Equals(g.Axis, "Y", StringComparison.OrdinalIgnoreCase))
                .Select(g => new KeyValuePair<string, double>(g.Label, g.Span)));
            // Levels with blank names are dropped, and the rest are sorted by ascending Distance.
            // For example, distances 7, 0 and 3.5 give the names in the order 0, 3.5, 7. OrderBy
            // is stable, so levels with equal Distance keep their input order.
            model.FloorsBottomUp = (data.Levels ?? new List<Level>())
                .Where(l => l != null && !string.IsNullOrWhiteSpace(l.Name))
                .OrderBy(l => l.Distance)
                .Select(l => l.Name)
                .ToList();

            // Slabs and secondary beams go into the same Areas list. Their Location prefix is the
            // only thing that tells the two sources apart in later output.
            foreach (var row in data.Layout_Slab ?? new List<LayoutSlab>())
            {
                if (row == null) continue;
                model.Areas.Add(new VoidOffsetRuleCore.AreaInput
                {
                    Floor = row.Floor, AreaCode = row.Area_Code, IsVoid = row.Is_Void,
                    Location = $"Layout_Slab[{row.Instance_ID}] {row.Floor}/{row.Area_Code}"
                });
            }
            foreach (var row in data.Layout_SecondaryBeam ?? new List<LayoutSecondaryBeam>())
            {
                if (row == null) continue;
                model.Areas.Add(new VoidOffsetRuleCore.AreaInput
                {
                    Floor = row.Floor, AreaCode = row.Area_Code, IsVoid = row.Is_Void,
                    Location = $"Layout_SecondaryBeam[{row.Instance_ID}] {row.Floor}/{row.Area_Code}"
                });
            }
            foreach (var row in data.Layout_MainBeam ?? new List<LayoutMainBeam>())
            {
                if (row == null) continue;
                // HasPlanOffset is true when any of the four end offsets is more than 1e-6 away
                // from zero. For example, offsets of 0, 0, 0 and 0.0000005 count as no offset.
                model.MainBeams.Add(new VoidOffsetRuleCore.LineInput
                {
                    Floor = row.Floor, StartGrid = row.Start_Grid, EndGrid = row.End_Grid, IsVoid = row.Is_Void,
                    Location = $"Layout_MainBeam[{row.Instance_ID}] {row.Floor}/{row.Start_Grid}→{row.End_Grid}",
                    HasPlanOffset = HasAny(row.Offset_Start_X, row.Offset_Start_Y, row.Offset_End_X, row.Offset_End_Y)
                });
            }
            foreach (var row in data.Layout_Wall ?? new List<LayoutWall>())
            {
                if (row == null) continue;
                // Walls and braces are added without HasPlanOffset being set here, even though
                // BuildOffsetInputs does read their end offsets.
                model.Walls.Add(new VoidOffsetRuleCore.LineInput
                {
                    Floor = row.Floor, StartGrid = row.Start_Grid, EndGrid = row.End_Grid, IsVoid = row.Is_Void,
                    Location = $"Layout_Wall[{row.Instance_ID}] {row.Floor}/{row.Start_Grid}→{row.End_Grid}"
                });
            }
            foreach (var row in data.Layout_Brace ?? new List<LayoutBrace>())
            {
                if (row == null) continue;
                model.Braces.Add(new VoidOffsetRuleCore.LineInput
                {
                    Floor = row.Floor, StartGrid = row.Start_Grid, EndGrid = row.End_Grid, IsVoid = row.Is_Void,
                    Location = $"Layout_Brace[{row.Instance_ID}] {row.Floor}/{row.Start_Grid}→{row.End_Grid}"
                });
            }
            foreach (var row in data.Layout_Column ?? new List<LayoutColumn>())
            {
                if (row == null) continue;
                // A column's plan offset is judged from only its two Offset_X and Offset_Y values,
                // using the same tolerance as for main beams.
                model.Columns.Add(new VoidOffsetRuleCore.NodeInput
                {
                    Floor = row.Floor, Intersection = row.Grid_Intersection, IsVoid = row.Is_Void,
                    Location = $"Layout_Column[{row.Instance_ID}] {row.Floor}/{row.Grid_Intersection}",
                    HasPlanOffset = HasAny(row.Offset_X, row.Offset_Y)
                });
            }
            foreach (var row in data.Layout_IsolatedFoundation ?? new List<LayoutIsolatedFoundation>())
            {
                if (row == null) continue;
                // Isolated foundations and piles share the FoundationNodes list, so the core
                // treats both as foundation nodes at a grid intersection.
                model.FoundationNodes.Add(new VoidOffsetRuleCore.NodeInput
                {
                    Floor = row.Floor, Intersection = row.Grid_Intersection, IsVoid = row.Is_Void,
                    Location = $"Layout_IsolatedFoundation[{row.Instance_ID}] {row.Floor}/{row.Grid_Intersection}"
                });
            }
            foreach (var row in data.Layout_Pile ?? new List<LayoutPile>())
            {
                if (row == null) continue;
                model.FoundationNodes.Add(new VoidOffsetRuleCore.NodeInput
                {
                    Floor = row.Floor, Intersection = row.Grid_Intersection, IsVoid = row.Is_Void,
                    Location = $"Layout_Pile[{row.Instance_ID}] {row.Floor}/{row.Grid_Intersection}"
                });
            }
            foreach (var row in data.Layout_StripFoundation ?? new List<LayoutStripFoundation>())
            {
                if (row == null) continue;
                model.StripFoundations.Add(new VoidOffsetRuleCore.LineInput
                {
                    Floor = row.Floor, StartGrid = row.Start_Grid, EndGrid = row.End_Grid, IsVoid = row.Is_Void,
                    Location = $"Layout_StripFoundation[{row.Instance_ID}] {row.Floor}/{row.Start_Grid}→{row.End_Grid}"
                });
            }
            foreach (var row in data.Layout_MatFoundation ?? new List<LayoutMatFoundation>())
            {
                if (row == null) continue;
                // Mat foundations use the area shape but go into their own MatFoundations list
                // instead of Areas.
                model.MatFoundations.Add(new VoidOffsetRuleCore.AreaInput
                {
                    Floor = row.Floor, AreaCode = row.Area_Code, IsVoid = row.Is_Void,
                    Location = $"Layout_MatFoundation[{row.Instance_ID}] {row.Floor}/{row.Area_Code}"
                });
            }
            return model;
        }

        /// <summary>
        /// Unlike Build, which keeps void rows and passes their IsVoid flag along, this method
        /// drops every void row. Null data gives an empty list.
        /// </summary>
        public static List<VoidOffsetRuleCore.OffsetInput> BuildOffsetInputs(BuildingData data)
        {
            var inputs = new List<VoidOffsetRuleCore.OffsetInput>();
            if (data == null) return inputs;

            foreach (var row in data.Layout_Column ?? new List<LayoutColumn>())
            {
                // FieldPrefix records which source fields the X and Y values came from, so the
                // core can name them when it reports.
                if (row == null || row.Is_Void) continue;
                inputs.Add(new VoidOffsetRuleCore.OffsetInput
                {
                    Location = $"Layout_Column[{row.Instance_ID}] {row.Floor}/{row.Grid_Intersection}",
                    Intersection = row.Grid_Intersection, OffsetX = row.Offset_X, OffsetY = row.Offset_Y, FieldPrefix = "Offset"
                });
            }
            foreach (var row in data.Layout_Post ?? new List<LayoutPost>())
            {
                if (row == null || row.Is_Void) continue;
                // Posts put their Position_X and Position_Y values into the OffsetX and OffsetY
                // slots, with the prefix "Position" instead of "Offset".
                inputs.Add(new VoidOffsetRuleCore.OffsetInput
                {
                    Location = $"Layout_Post[{row.Instance_ID}] {row.Floor}/{row.Grid_Intersection}",
                    Intersection = row.Grid_Intersection, OffsetX = row.Position_X, OffsetY = row.Position_Y, FieldPrefix = "Position"
                });
            }
            foreach (var row in data.Layout_MainBeam ?? new List<LayoutMainBeam>())
            {
                if (row == null || row.Is_Void) continue;
                // Both end entries share one Location and differ by Intersection and prefix. For
                // example, a beam from A1 to B1 yields an entry for A1 with the Offset_Start
                // values and an entry for B1 with the Offset_End values.
                string location = $"Layout_MainBeam[{row.Instance_ID}] {row.Floor}/{row.Start_Grid}→{row.End_Grid}";
                inputs.Add(new VoidOffsetRuleCore.OffsetInput
                {
                    Location = location, Intersection = row.Start_Grid, OffsetX = row.Offset_Start_X, OffsetY = row.Offset_Start_Y, FieldPrefix = "Offset_Start"
                });
                inputs.Add(new VoidOffsetRuleCore.OffsetInput
                {
                    Location = location, Intersection = row.End_Grid, OffsetX = row.Offset_End_X, OffsetY = row.Offset_End_Y, FieldPrefix = "Offset_End"
                });
            }
            foreach (var row in data.Layout_Wall ?? new List<LayoutWall>())
            {
                if (row == null || row.Is_Void) continue;
                // Walls follow the same two-entries-per-row pattern as main beams, using the start
                // and end grids as intersections.
                string location = $"Layout_Wall[{row.Instance_ID}] {row.Floor}/{row.Start_Grid}→{row.End_Grid}";
                inputs.Add(new VoidOffsetRuleCore.OffsetInput
                {
                    Location = location, Intersection = row.Start_Grid, OffsetX = row.Offset_Start_X, OffsetY = row.Offset_Start_Y, FieldPrefix = "Offset_Start"
                });
                inputs.Add(new VoidOffsetRuleCore.OffsetInput
                {
                    Location = location, Intersection = row.End_Grid, OffsetX = row.Offset_End_X, OffsetY = row.Offset_End_Y, FieldPrefix = "Offset_End"
                });
            }
            foreach (var row in data.Layout_Brace ?? new List<LayoutBrace>())
            {
                if (row == null || row.Is_Void) continue;
                string location = $"Layout_Brace[{row.Instance_ID}] {row.Floor}/{row.Start_Grid}→{row.End_Grid}";
                // Braces also add two entries per non-void row, so the list length is columns plus
                // posts plus twice the line elements, all counted after void and null rows are
                // skipped.
                inputs.Add(new VoidOffsetRuleCore.OffsetInput
                {
                    Location = location, Intersection = row.Start_Grid, OffsetX = row.Offset_Start_X, OffsetY = row.Offset_Start_Y, FieldPrefix = "Offset_Start"
                });
                inputs.Add(new VoidOffsetRuleCore.OffsetInput
                {
                    Location = location, Intersection = row.End_Grid, OffsetX = row.Offset_End_X, OffsetY = row.Offset_End_Y, FieldPrefix = "Offset_End"
                });
            }
            return inputs;
        }

        /// <summary>
        /// An empty argument list returns false. A NaN value fails the comparison, so NaN counts as
        /// no offset.
        /// </summary>
        private static bool HasAny(params double[] values)
        {
            // The absolute tolerance of 1e-6 treats tiny floating-point residue as zero, whatever
            // the unit of the offsets.
            return values.Any(v => Math.Abs(v) > 1e-6);
        }
    }
}
