/*
 * Exercises the building validation rules through MB_DataValidator.ValidateWithReport, pulling one
 * named rule's result from the full report. Each test starts from the same small grid and two
 * levels and asserts that a valid layout passes. It then edits the data step by step to trigger
 * specific faults. Expected messages are matched by their bracketed code prefix or rebuilt with
 * Lang.Get from the same key and arguments, so the assertions follow the active language.
 */
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core.Localization;
using DalviZo.Core.Validation;
using DalviZo.Data;
using Xunit;

namespace DalviZo.Tests.Validation
{
    /// <summary>The Core/Validation rules as MB_DataValidator runs them: per family a good case and the fault it reports.</summary>
    public class ValidationRuleTests
    {
        // X1 -6000- X2 -6000- X3, Y1 -6000- Y2; levels 1F and 2F
        static BuildingData Building()
        {
            var d = new BuildingData();
            // Span is the distance from the previous line on the same axis, giving X positions 0,
            // 6000 and 12000 and Y positions 0 and 6000.
            foreach (var (axis, label, span) in new[] { ("X", "X1", 0.0), ("X", "X2", 6000.0), ("X", "X3", 6000.0), ("Y", "Y1", 0.0), ("Y", "Y2", 6000.0) })
                d.Grids.Add(new GridLine { Axis = axis, Label = label, Span = span });
            d.Levels.Add(new Level { Name = "1F", Label = "1F", Distance = 0 });
            d.Levels.Add(new Level { Name = "2F", Label = "2F", Distance = 4000 });
            return d;
        }

        /// <summary>
        /// Single requires the report to hold exactly one result under that rule name; the whole
        /// validator runs on every call.
        /// </summary>
        static RuleExecutionResult Run(BuildingData data, string rule) =>
            MB_DataValidator.ValidateWithReport(data).RuleResults.Single(r => r.RuleName == rule);

        static List<string> Errors(BuildingData data, string rule) => Run(data, rule).Errors.Select(m => m.Message).ToList();

        static List<string> Warnings(BuildingData data, string rule) => Run(data, rule).Warnings.Select(m => m.Message).ToList();

        [Fact]
        public void GridNodeOffsetsMustKeepLabelOrderAndNameExistingLines()
        {
            var data = Building();
            data.Grid_Nodes.Add(new GridNode { X_Label = "X2", Y_Label = "Y1", Offset_X = 300 });
            Assert.Empty(Errors(data, "GridNodes_Valid"));

            // X2 sits at 6000, so -6500 places it at -500, before X1 at 0.
            data.Grid_Nodes[0].Offset_X = -6500; // X2 moves past X1
            Assert.Contains(Errors(data, "GridNodes_Valid"), m => m.StartsWith("[V-N1]"));

            data.Grid_Nodes[0] = new GridNode { X_Label = "X9", Y_Label = "Y1", Offset_X = 300 };
            // A node naming a missing line yields one error, whose first six characters are its
            // code.
            Assert.Equal("[V-N4]", Errors(data, "GridNodes_Valid").Single().Substring(0, 6));
        }

        [Fact]
        public void VoidsNeedSupportAndOffsetsStayWithinTheBay()
        {
            var data = Building();
            // The slab's bay is closed by four main beams on 2F, and the column offset of 1000
            // stays within a quarter of the 6000 span, so neither rule reports anything.
            data.Layout_Slab.Add(new LayoutSlab { Floor = "2F", Area_Code = "X1Y1-X2Y2", Type_ID = "S" });
            foreach (var (s, e) in new[] { ("X1-Y1", "X2-Y1"), ("X1-Y2", "X2-Y2"), ("X1-Y1", "X1-Y2"), ("X2-Y1", "X2-Y2") })
                data.Layout_MainBeam.Add(new LayoutMainBeam { Floor = "2F", Start_Grid = s, End_Grid = e, Type_ID = "G" });
            data.Layout_Column.Add(new LayoutColumn { Floor = "1F", Grid_Intersection = "X1-Y1", Type_ID = "C", Offset_X = 1000 });
            data.Layout_IsolatedFoundation.Add(new LayoutIsolatedFoundation { Floor = "1F", Grid_Intersection = "X1-Y1" });
            // Errors and warnings are both checked, since the support and offset faults below
            // appear as either.
            Assert.Empty(Run(data, "Void_Consistency").Errors.Concat(Run(data, "Void_Consistency").Warnings));
            Assert.Empty(Run(data, "Offset_Limits").Errors.Concat(Run(data, "Offset_Limits").Warnings));

            // Index 3 is the beam from X2-Y1 to X2-Y2.
            data.Layout_MainBeam[3].Is_Void = true;   // the slab's X2 edge loses its beam
            data.Layout_IsolatedFoundation.Clear();   // the column now stands on nothing
            Assert.StartsWith("[V-VOID-1]", Errors(data, "Void_Consistency").Single());
            Assert.StartsWith("[V-VOID-3]", Warnings(data, "Void_Consistency").Single());

            data.Layout_Column[0].Offset_X = 2000;    // over 1/4 of the 6000 span
            Assert.StartsWith("[V-OFF-2]", Warnings(data, "Offset_Limits").Single());
            data.Layout_Column[0].Offset_X = -3000;   // half the span: into the next bay
            Assert.StartsWith("[V-OFF-1]", Errors(data, "Offset_Limits").Single());
        }

        [Fact]
        public void OpeningsMustHaveSizeAndNotOverlap()
        {
            var data = Building();
            var wall = new LayoutWall { Floor = "1F", Start_Grid = "X1-Y1", End_Grid = "X2-Y1", Type_ID = "W" };
            data.Layout_Wall.Add(wall);
            // The two wall openings cover 0 to 1000 and 1000 to 2000, and the slab openings cover
            // 500 to 1500 and 1500 to 2500 along X; openings that only touch pass.
            data.Layout_WallOpening.Add(new LayoutWallOpening { Parent_Instance_ID = wall.Instance_ID, Offset_From_Start = 0, Width = 1000, Height = 2000 });
            data.Layout_WallOpening.Add(new LayoutWallOpening { Parent_Instance_ID = wall.Instance_ID, Offset_From_Start = 1000, Width = 1000, Height = 2000 });
            data.Layout_SlabOpening.Add(new LayoutSlabOpening { Floor = "2F", Area_Code = "X1Y1-X2Y2", Center_X = 1000, Center_Y = 1000, Width = 1000, Depth = 1000 });
            data.Layout_SlabOpening.Add(new LayoutSlabOpening { Floor = "2F", Area_Code = "X1Y1-X2Y2", Center_X = 2000, Center_Y = 1000, Width = 1000, Depth = 1000 });
            Assert.Empty(Errors(data, "WallOpening_OverlapAndOverflow"));
            Assert.Empty(Errors(data, "SlabOpening_OverlapAndOverflow"));

            // Each second opening now overlaps the first by 100: the wall one covers 900 to 1900,
            // and the slab one covers 1400 to 2400.
            data.Layout_WallOpening[1].Offset_From_Start = 900;
            data.Layout_SlabOpening[1].Center_X = 1900;
            Assert.Equal(new[] { Lang.Get("rule.wallopening.overlap") }, Errors(data, "WallOpening_OverlapAndOverflow"));
            Assert.Equal(new[] { Lang.Get("rule.slabopening.overlap", "2F", "X1Y1-X2Y2") }, Errors(data, "SlabOpening_OverlapAndOverflow"));

            // A zero size replaces the overlap error, so only the invalid-size message is
            // reported, with the value 0.
            data.Layout_WallOpening[1].Width = 0;
            data.Layout_SlabOpening[1].Depth = 0;
            Assert.Equal(new[] { Lang.Get("rule.opening.width_invalid", 0.0) }, Errors(data, "WallOpening_OverlapAndOverflow"));
            Assert.Equal(new[] { Lang.Get("rule.opening.depth_invalid", 0.0) }, Errors(data, "SlabOpening_OverlapAndOverflow"));
        }

        [Fact]
        public void ChildMembersMustResolveTheirParent()
        {
            var data = Building();
            var wall = new LayoutWall { Floor = "1F", Start_Grid = "X1-Y1", End_Grid = "X2-Y1", Type_ID = "W" };
            var sec = new LayoutSecondaryBeam { Floor = "2F", Area_Code = "X1Y1-X2Y2", Direction = "X", Division = 1, Spans = new List<SpanEntry> { new SpanEntry() } };
            data.Layout_Wall.Add(wall);
            data.Layout_SecondaryBeam.Add(sec);
            // One opening finds its wall by instance ID, and the other by floor and grid ends,
            // which match the single wall.
            data.Layout_WallOpening.Add(new LayoutWallOpening { Parent_Instance_ID = wall.Instance_ID, Width = 900, Height = 2000 });
            data.Layout_WallOpening.Add(new LayoutWallOpening { Floor = "1F", Start_Grid = "X1-Y1", End_Grid = "X2-Y1", Width = 900, Height = 2000 });
            data.Layout_SlabOpening.Add(new LayoutSlabOpening { Floor = "2F", Area_Code = "X1Y1-X2Y2", Width = 500, Depth = 500 });
            // With one span, index 2 is still in range.
            data.Layout_TertiaryBeam.Add(new LayoutTertiaryBeam { Floor = "2F", Parent_Instance_ID = sec.Instance_ID, Parent_Span_Index = 2 });
            foreach (var rule in new[] { "WallOpening_ParentResolution", "SlabOpening_ParentResolution", "TertiaryBeam_ParentResolution" })
                Assert.Empty(Errors(data, rule));

            data.Layout_WallOpening[0].Parent_Instance_ID = "gone";
            // A second wall on the same floor and grid ends makes the grid-matched opening
            // ambiguous, which is reported with the count 2.
            data.Layout_Wall.Add(new LayoutWall { Floor = "1F", Start_Grid = "X1-Y1", End_Grid = "X2-Y1", Type_ID = "W" });
            // No member in this data is placed on bay X2Y1-X3Y2 of 2F.
            data.Layout_SlabOpening[0].Area_Code = "X2Y1-X3Y2";
            data.Layout_TertiaryBeam[0].Parent_Span_Index = 3; // one span: indices 1..2
            Assert.Equal(new[] { Lang.Get("rule.wallopening.parent_guid_missing", "gone"), Lang.Get("rule.wallopening.parent_ambiguous", 2) },
                Errors(data, "WallOpening_ParentResolution"));
            Assert.Equal(Lang.Get("rule.slabopening.no_parent_area", "2F", "X2Y1-X3Y2"), Errors(data, "SlabOpening_ParentResolution").Single());
            // The message gets the bad index, the span count and the parent's instance ID.
            Assert.Equal(Lang.Get("rule.tertiary.span_index_out_of_range", 3, 2, sec.Instance_ID), Errors(data, "TertiaryBeam_ParentResolution").Single());
        }

        [Fact]
        public void MatFoundationCoversOneBay()
        {
            var data = Building();
            data.Layout_MatFoundation.Add(new LayoutMatFoundation { Floor = "1F", Area_Code = "X1Y1-X2Y2" });
            Assert.Empty(Errors(data, "MatFoundation_SingleBay"));

            data.Layout_MatFoundation[0].Area_Code = "X1Y1-X3Y2";
            // X1 to X3 crosses two bays along X and one along Y, matching the 2 and 1 in the
            // expected message.
            Assert.Equal(Lang.Get("rule.matfoundation.multi_bay", "X1Y1-X3Y2", "1F", 2, 1), Errors(data, "MatFoundation_SingleBay").Single());
        }

        [Fact]
        public void DesignPhaseAndJustificationTakeOnlyTheirNamedValues()
        {
            var data = Building();
            // Padding and lower case are accepted for the phase, as is "top" for justification,
            // and the void beam's "Middle" is not reported.
            data.Metadata.Design_Phase = " converged ";
            data.Layout_MainBeam.Add(new LayoutMainBeam { Floor = "2F", Start_Grid = "X1-Y1", End_Grid = "X2-Y1", Justification = "top" });
            data.Layout_MainBeam.Add(new LayoutMainBeam { Floor = "2F", Start_Grid = "X2-Y1", End_Grid = "X3-Y1", Justification = "Middle", Is_Void = true });
            Assert.Empty(Errors(data, "DesignPhase_Valid"));
            Assert.Empty(Errors(data, "Justification_Valid"));

            data.Metadata.Design_Phase = "Final";
            // Middle on the solid beam is reported, located by its instance ID, floor, and start
            // and end grids.
            data.Layout_MainBeam[0].Justification = "Middle";
            Assert.Equal(Lang.Get("rule.design_phase.invalid", "Final"), Errors(data, "DesignPhase_Valid").Single());
            Assert.Equal($"Layout_MainBeam[{data.Layout_MainBeam[0].Instance_ID}] (Floor=2F, X1-Y1→X2-Y1)", Run(data, "Justification_Valid").Errors.Single().Location);
        }
    }
}
