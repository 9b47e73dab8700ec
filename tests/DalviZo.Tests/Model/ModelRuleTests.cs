/*
 * Tests the model rules on a generated SRC building. They cover grid intersections from summed
 * spans and per-node offsets, unit conversion, and grid lines split at moved nodes, as well as
 * height sums from levels and member offsets. Further tests cover mitred cantilever slab tips,
 * tertiary beam span coverage, member hashes, and the sync of placed members into the active Rhino
 * document. The tests build a new MB_GridSystem after each Grid_Nodes edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Core;
using DalviZo.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace DalviZo.Tests.Model
{
    /// <summary>The rules the model jobs rest on: grid positions, heights, cantilever mitres, member hashes and the
    /// diff-sync into the Rhino document.</summary>
    [Collection("Global")]
    public class ModelRuleTests
    {
        // X grids at 0, 6000, 12000, 18000; Y grids at 0, 7000, 14000 (millimetres).
        private static BuildingData Building() =>
            MB_BuildingGenerator.Generate(MB_BuildingPromptParser.Parse("SRC, 3F:4000:3500:3500, 3@6000 x 2@7000"));

        [Fact]
        public void GridSpansAddUpToIntersectionsAndANodeOffsetMovesOnlyItsNode()
        {
            var data = Building();
            // X3 lies two 6000 spans from X1, so it is at 12000; Y2 lies one 7000 span from Y1, so
            // it is at 7000.
            Assert.Equal(new Point3d(12000, 7000, 0), new MB_GridSystem(data).GetIntersection("X3-Y2"));

            // The offset moves X2-Y2 from (6000, 7000) to (6300, 6800), while X3-Y2 stays where it
            // was.
            data.Grid_Nodes.Add(new GridNode { X_Label = "X2", Y_Label = "Y2", Offset_X = 300, Offset_Y = -200 });
            var grid = new MB_GridSystem(data);
            Assert.Equal(new Point3d(6300, 6800, 0), grid.GetIntersection("X2-Y2"));
            Assert.Equal(new Point3d(12000, 7000, 0), grid.GetIntersection("X3-Y2"));

            // Four X grids by three Y grids give 12 intersections. Millimetres are divided by
            // 25.4, so 6300 mm becomes about 248.03 in.
            var inches = grid.GetAllIntersections(UnitSystem.Inches);
            Assert.Equal(12, inches.Count);
            Assert.Contains(inches, p => p.DistanceTo(new Point3d(6300 / 25.4, 6800 / 25.4, 0)) < 1e-9);
            Assert.Contains(inches, p => p.DistanceTo(new Point3d(18000 / 25.4, 14000 / 25.4, 0)) < 1e-9);

            // X2 (3 crossings) and Y2 (4 crossings) pass through the moved node: each becomes a segment per span plus two
            // tails; the other five stay whole.
            Assert.Equal(5 + (2 + 2) + (3 + 2), grid.Generate3DGridLines(UnitSystem.Millimeters).Count);
        }

        [Fact]
        public void HeightsComeFromLevelsBeamTopsAndMemberOffsets()
        {
            var levels = new List<Level>
            {
                new Level { Name = "1F", Distance = 0, Top_of_Beam_Offset = -100 },
                new Level { Name = "2F", Distance = 4000, Top_of_Beam_Offset = -150, SL_Offset = 20, Slab_On_Beam = true },
                new Level { Name = "RF", Distance = 7500, Top_of_Beam_Offset = -150 },
            };
            var heights = new MB_HeightCalculator(new GlobalSettings(), levels);

            // Level distance plus beam-top offset: 4000 − 150 = 3850.
            Assert.Equal(3850, heights.GetTopOfBeamLevel("2F"));
            // With Slab_On_Beam, the slab sits on the beam top and adds its 200 thickness and the
            // 20 SL_Offset: 3850 + 200 + 20 = 4070.
            Assert.Equal(4000 - 150 + 200 + 20, heights.GetSlabTopLevel("2F", 200));
            // Without Slab_On_Beam, the slab top is the beam top, 7350, whatever the thickness.
            Assert.Equal(7500 - 150, heights.GetSlabTopLevel("RF", 200));
            // The column runs from 1F's beam top (−100) to 2F's (3850), which is 3950, less the
            // base and top offsets: 3950 − 50 − 30 = 3870.
            Assert.Equal(3850 + 100 - 50 - 30, heights.CalculateColumnHeight(new LayoutColumn { Floor = "1F", Offset_Base = 50, Offset_Top = 30 }));
            // The top level has no level above it, so a column on RF cannot get a height.
            Assert.Throws<InvalidOperationException>(() => heights.CalculateColumnHeight(new LayoutColumn { Floor = "RF" }));
        }

        [Fact]
        public void CantileverSlabsMeetingAtAMovedCornerShareOneMitredTip()
        {
            var data = Building();
            var xPlus = new LayoutCantileverSlab { Floor = "2F", Base_Grid = "X3Y2-X4Y3", Direction = "X+", Length = 2000 };
            var yPlus = new LayoutCantileverSlab { Floor = "2F", Base_Grid = "X3Y2-X4Y3", Direction = "Y+", Length = 2000 };
            data.Layout_CantileverSlab.AddRange(new[] { xPlus, yPlus });
            // With the grid unmoved, no quad corners are produced for these slabs.
            Assert.Empty(MB_CantileverMiter.BuildQuadCorners(data, new MB_GridSystem(data), null));

            // Moving X4-Y2 slants the X+ edge, so at their shared corner X4-Y3 both tips go to where the outer
            // edges, 2000 out from each base edge, cross; X+'s far tip stays square.
            data.Grid_Nodes.Add(new GridNode { X_Label = "X4", Y_Label = "Y2", Offset_X = 500 });
            var warnings = new List<string>();
            var corners = MB_CantileverMiter.BuildQuadCorners(data, new MB_GridSystem(data), warnings);
            // Corner index 2 is the outer tip at the shared corner X4-Y3.
            Point3d tip = corners[xPlus][2];
            Assert.True(tip.DistanceTo(corners[yPlus][2]) < 1e-6);
            // The Y+ slab's outer edge lies 2000 beyond Y3 (14000), so the tip is at Y = 16000.
            Assert.Equal(16000, tip.Y, 6);
            Vector3d edge = new Point3d(18000, 14000, 0) - new Point3d(18500, 7000, 0);
            Vector3d fromBase = tip - new Point3d(18500, 7000, 0);
            // The cross product over the edge length gives the tip's distance from the slanted
            // base edge through the moved X4-Y2 (18500, 7000), which must be 2000.
            Assert.Equal(2000, Vector3d.CrossProduct(edge, fromBase).Length / edge.Length, 6);
            // The far tip is the moved node pushed 2000 along the unit normal (7000, 500)/√(7000²
            // + 500²), which is perpendicular to the edge (−500, 7000).
            Assert.True(corners[xPlus][1].DistanceTo(new Point3d(18500, 7000, 0) + new Vector3d(7000, 500, 0) / Math.Sqrt(7000 * 7000 + 500 * 500) * 2000) < 1e-6);
            Assert.Empty(warnings);

            // Different lengths: no mitre, square tips and one warning for the corner.
            yPlus.Length = 1500;
            corners = MB_CantileverMiter.BuildQuadCorners(data, new MB_GridSystem(data), warnings);
            // With no mitre, the Y+ tip is square at 14000 + 1500 = 15500.
            Assert.Equal(15500, corners[yPlus][2].Y, 6);
            Assert.Single(warnings, w => w.Contains("X4-Y3"));
        }

        [Fact]
        public void ATertiaryBeamCoversOnlyItsOwnParentsSpanNotThatOfAnotherBeamInTheSameBay()
        {
            var data = Building();
            var parent = data.Layout_SecondaryBeam.First(b => b.Floor == "2F");
            // The second beam has the same floor, area and direction as the parent, so only the
            // parent's instance ID sets them apart.
            var other = new LayoutSecondaryBeam { Floor = parent.Floor, Area_Code = parent.Area_Code, Direction = parent.Direction, Division = 1 };
            data.Layout_SecondaryBeam.Add(other);
            data.Layout_TertiaryBeam.Add(new LayoutTertiaryBeam
            {
                Floor = "2F", Parent_Instance_ID = parent.Instance_ID, Parent_Area_Code = parent.Area_Code, Parent_Direction = parent.Direction,
                Parent_Span_Index = 1, Direction = "Y", Division = 1,
            });

            // Coverage follows Parent_Instance_ID, so only the parent's span 1 counts as covered.
            var map = TertiarySpanCoverageMap.Build(data);
            Assert.True(map.IsCoveredByTertiary(parent, 1));
            Assert.False(map.IsCoveredByTertiary(other, 1));
        }

        [Fact]
        public void AMembersHashChangesWithItAndNotWithANodeElsewhere()
        {
            var data = Building();
            // Hashes a member key plus the offset signature of the given nodes only.
            string Hash(string type, params string[] nodes) => MB_HashCalculator.ComputeHash($"2F_X2-Y2_{type}" + MB_GridSystem.NodeOffsetHashSig(data, nodes));

            string before = Hash("C1", "X2-Y2");
            // The hash is 32 lowercase hex characters and is repeatable for equal input.
            Assert.Matches("^[0-9a-f]{32}$", before);
            Assert.Equal(before, Hash("C1", "X2-Y2"));
            Assert.NotEqual(before, Hash("C2", "X2-Y2"));
            Assert.Equal("", MB_HashCalculator.ComputeHash(""));

            // An offset at a node outside the hashed list leaves the hash as it was.
            data.Grid_Nodes.Add(new GridNode { X_Label = "X3", Y_Label = "Y3", Offset_Y = 250 });
            Assert.Equal(before, Hash("C1", "X2-Y2"));
            // A zero offset on the member's own node also leaves the hash as it was; only the
            // nonzero offset changes it.
            data.Grid_Nodes.Add(new GridNode { X_Label = "X2", Y_Label = "Y2", Offset_X = 0 });
            Assert.Equal(before, Hash("C1", "X2-Y2"));
            data.Grid_Nodes.Last().Offset_X = 100;
            Assert.NotEqual(before, Hash("C1", "X2-Y2"));
        }

        [Fact]
        public void SyncMembersAddsKeepsReplacesAndDeletesByUuidAndHashAndLeavesOtherObjects()
        {
            // The line drawn first carries no MB_Source string, and it must still exist after both
            // syncs.
            var doc = RhinoDoc.ActiveDoc;
            var drawn = doc.Objects.Add(new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 1, 0)), new ObjectAttributes());
            MB_ModelManager.PlacedMember Member(string uuid, string hash, double x) => new MB_ModelManager.PlacedMember
            {
                UUID = uuid, Category = "Column", Floor = "1F", TypeID = "C1", Hash = hash,
                Geometry = new LineCurve(new Point3d(x, 0, 0), new Point3d(x, 0, 3000)),
            };
            // Synced objects are found by the MB_Source user string and keyed by their MB_UUID.
            Dictionary<string, RhinoObject> Synced() => doc.Objects
                .Where(o => o.Attributes.GetUserString("MB_Source") == "MBP_3D")
                .ToDictionary(o => o.Attributes.GetUserString("MB_UUID"));

            MB_ModelManager.SyncMembers(new List<MB_ModelManager.PlacedMember> { Member("A", "a", 0), Member("B", "b", 1000), Member("C", "c", 2000) });
            var first = Synced();
            Assert.Equal(new[] { "A", "B", "C" }, first.Keys.OrderBy(k => k));
            // Members go on the layer path MBP_3D::Floor::Category and are named
            // Category_Floor_TypeID.
            int layer = doc.Layers.FindByFullPath("MBP_3D::1F::Column", -1);
            Assert.All(first.Values, o => Assert.Equal(layer, o.Attributes.LayerIndex));
            Assert.Equal("Column_1F_C1", first["A"].Attributes.Name);

            // A is unchanged and keeps its object; B's hash changes, so it is replaced with new
            // geometry; C is absent, so it is deleted; D is new, so it is added.
            MB_ModelManager.SyncMembers(new List<MB_ModelManager.PlacedMember> { Member("A", "a", 0), Member("B", "b2", 1500), Member("D", "d", 3000) });
            var second = Synced();
            Assert.Equal(new[] { "A", "B", "D" }, second.Keys.OrderBy(k => k));
            // An unchanged UUID and hash keep the same Rhino object ID.
            Assert.Equal(first["A"].Id, second["A"].Id);
            Assert.NotEqual(first["B"].Id, second["B"].Id);
            Assert.NotEqual(first["B"].Attributes.GetUserString("MB_Hash"), second["B"].Attributes.GetUserString("MB_Hash"));
            Assert.Equal(1500, second["B"].Geometry.GetBoundingBox(true).Min.X);
            Assert.Contains(doc.Objects, o => o.Id == drawn);
        }
    }
}
