/*
 * Builds the three-storey SRC building in Src with I04 in a fresh Grasshopper document for each
 * case, wires its BuildingData into the component under test and solves. The tests then check the
 * component's outputs and the objects it bakes or syncs into RhinoDoc.ActiveDoc. OnLayer counts
 * objects by full layer path. Synced maps each member's MB_UUID to its Rhino object id, so a
 * changed id shows that a member was replaced and an unchanged id that it was kept. Several cases
 * edit the generated data in place, clear its catalog cache when catalogs change, and expire only
 * the component so that it solves again on the edited object. The Rhino document and its unit
 * system are shared, so the class runs in the Global collection and restores millimetres after
 * switching units.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DalviZo.Components;
using DalviZo.Data;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace DalviZo.Tests.Model
{
    /// <summary>O01, S01, S02, S03 and S05 solved on I04's building, wired as the host wires them. They write to the
    /// shared Rhino document.</summary>
    [Collection("Global")]
    public class ModelJobTests
    {
        // 4 X grids (0, 6000, 12000, 18000), 3 Y grids (0, 7000, 14000), levels 1F, 2F, 3F, RF.
        private const string Src = "SRC, 3F:4000:3500:3500, 3@6000 x 2@7000";

        /// <summary>
        /// Returns the generator too, so a test can reach and edit the same BuildingData instance
        /// the component was solved on.
        /// </summary>
        private static (GH_Component gen, T c) Solve<T>(params (string, object)[] inputs) where T : GH_Component, new()
        {
            var doc = new GH_Document();
            var gen = GhSolve.Add<Comp_I04_GenerateBuildingInformation>(doc, ("BuildingDefinition", Src));
            var c = GhSolve.Add<T>(doc, inputs);
            GhSolve.Wire(gen, "BuildingData", c, "Data");
            doc.NewSolution(false);
            return (gen, c);
        }

        private static List<RhinoObject> OnLayer(string path)
        {
            var doc = RhinoDoc.ActiveDoc;
            // FindByFullPath gives -1 for a missing layer, and the index check then turns that
            // into an empty list.
            int index = doc.Layers.FindByFullPath(path, -1);
            return doc.Objects.Where(o => index >= 0 && o.Attributes.LayerIndex == index).ToList();
        }

        /// <summary>
        /// Only objects tagged with MB_Source "MBP_3D" are counted; ToDictionary throws if two of
        /// them share an MB_UUID, so a sync must leave exactly one object per member.
        /// </summary>
        private static Dictionary<string, System.Guid> Synced() => RhinoDoc.ActiveDoc.Objects
            .Where(o => o.Attributes.GetUserString("MB_Source") == "MBP_3D")
            .ToDictionary(o => o.Attributes.GetUserString("MB_UUID"), o => o.Id);

        private static string[] Texts(GH_Component c) => GhSolve.Out(c, "TextContents").Cast<string>().ToArray();

        [Fact]
        public void Grid3DGivesALinePerGridAndAPointPerCrossingAndBakesThemOnceOnTheGridLayer()
        {
            // Src has 4 + 3 = 7 grid lines and 4 × 3 = 12 crossings; (18000, 14000, 0) is where
            // the last X grid meets the last Y grid.
            var (_, c) = Solve<Comp_O01_Generate3DGrid>(("Bake", true));
            Assert.Equal(7, GhSolve.Out(c, "Lines").Length);
            var points = GhSolve.Out(c, "Points").Cast<Point3d>().ToList();
            Assert.Equal(12, points.Count);
            Assert.Contains(new Point3d(18000, 14000, 0), points);

            // After a second solve with Bake still on, the layer must hold 7 lines and not 14.
            c.ExpireSolution(true);
            var baked = OnLayer("MBP_Grids");
            Assert.Equal(7, baked.Count);
            Assert.All(baked, o => Assert.IsType<LineCurve>(o.Geometry));

            // The building's millimetres are scaled into a Meters model
            RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Meters;
            try
            {
                // Under Meters, the crossing at 18000, 14000 mm comes out as 18, 14.
                var (_, inMeters) = Solve<Comp_O01_Generate3DGrid>();
                Assert.Contains(new Point3d(18, 14, 0), GhSolve.Out(inMeters, "Points").Cast<Point3d>());
            }
            finally
            {
                // Restores millimetres for the later tests that use the shared document.
                RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Millimeters;
            }
        }

        [Fact]
        public void BuildModelSyncsMembersPerFloorAndCategoryAndReplacesOnlyAChangedMember()
        {
            var (gen, c) = Solve<Comp_S01_BuildModel>(("Sync", true));
            var info = (string)GhSolve.Out1(c, "Info");
            // Counts for 12 crossings over three storeys: 12 × 3 = 36 columns; main beams are 3
            // spans × 3 Y lines + 2 spans × 4 X lines = 17 per floor, and 17 × 3 = 51; slabs are
            // 24 × 3 = 72.
            Assert.Contains("Columns: 36\n", info);
            Assert.Contains("Main Beams: 51\n", info);
            Assert.Contains("Secondary Beams: 54\n", info);
            Assert.Contains("Slabs: 72\n", info);
            Assert.Equal(2 * 36, GhSolve.Out(c, "Columns").Length); // SRC: concrete and steel solid each
            // Levels rise by 4000 + 3500 + 3500, so the roof sits at 11000.
            Assert.True(c.ClippingBox.Max.Z > 10000);               // the preview reaches the roof
            Assert.Equal(12, OnLayer("MBP_3D::1F::Column").Count);
            Assert.Equal(17, OnLayer("MBP_3D::RF::MainBeam").Count);
            Assert.Equal(24, OnLayer("MBP_3D::3F::Slab").Count);

            var before = Synced();
            var column = ((BuildingData)GhSolve.Out1(gen, "BuildingData")).Layout_Column.First(l => l.Floor == "2F");
            // The edit is made on the generator's own output, so solving only S01 again picks up
            // the offset.
            column.Offset_X = 100;
            c.ExpireSolution(true);
            var after = Synced();

            Assert.Equal(before.Keys.OrderBy(k => k), after.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "BEAM_3F_X1-Y1_X2-Y1", "COL_2F_X1-Y1" }, before.Keys.Where(k => before[k] != after[k]).OrderBy(k => k)); // the beam ends at the column's face

            // Solving I04 again yields fresh BuildingData that no longer carries the Offset_X
            // edit.
            GhSolve.Input(gen, "BuildingDefinition").SetPersistentData("SRC, 3F:4000:3500:3800, 3@6000 x 2@7000");
            gen.ExpireSolution(true);
            var moved = Synced(); // 3F is 300 taller: its columns and the roof move; the offset column is back
            Assert.Equal(after.Keys.OrderBy(k => k), moved.Keys.OrderBy(k => k));
            // Expected replacements are the 3F columns, every RF member and the two members the
            // offset had changed; every other id must survive.
            Assert.Equal(after.Keys.Where(k => k.StartsWith("COL_3F_") || k.Contains("_RF_") || before[k] != after[k]).OrderBy(k => k),
                after.Keys.Where(k => moved[k] != after[k]).OrderBy(k => k));
        }

        [Fact]
        public void StructuralModelGivesCentreLinesAndMidSurfacesPerCategoryAndSyncsThemToItsLayers()
        {
            Solve<Comp_S01_BuildModel>(("Sync", true));
            var built = Synced();
            var (_, c) = Solve<Comp_S02_StructuralAnalysisModel>(("Sync", true));
            Assert.Equal(built, Synced()); // the analysis model stands beside S01's members, which share its UUIDs
            var columns = GhSolve.Out(c, "ColumnLines").Cast<Line>().ToList();
            Assert.Equal(36, columns.Count);
            // Every column line points straight up, from base to top.
            Assert.All(columns, l => Assert.True(l.Direction.X == 0 && l.Direction.Y == 0 && l.Direction.Z > 0));
            // There is one line per main beam and per secondary beam, matching S01's 51 and 54.
            Assert.Equal(51 + 54, GhSolve.Out(c, "BeamLines").Length);
            Assert.Equal(72, GhSolve.Out(c, "SlabSurfaces").Length);
            Assert.Equal(12, OnLayer("MB_Str_AnalysisModel::3F::Column").Count);
            Assert.Equal(24, OnLayer("MB_Str_AnalysisModel::RF::Slab").Count);
        }

        [Fact]
        public void BuildModelEndsAMainBeamAtTheFaceOfAPostStandingAtItsEnd()
        {
            var (gen, c) = Solve<Comp_S01_BuildModel>(("Sync", true));
            var data = (BuildingData)GhSolve.Out1(gen, "BuildingData");
            data.Layout_Column.First(l => l.Floor == "2F" && l.Grid_Intersection == "X2-Y1").Is_Void = true; // a post stands there instead
            // This is a 200 × 200 box post; ClearCatalogCache lets lookups see the added catalog
            // entry.
            data.Catalog_Post.Add(new PostCatalog { Type_ID = "P1", Member_Type = "S", ShapeType_S = "Box", Section_Profile_S_Start = "200x200x9" });
            data.Layout_Post.Add(new LayoutPost { Floor = "2F", Grid_Intersection = "X2-Y1", Type_ID = "P1" });
            data.ClearCatalogCache();
            c.ExpireSolution(true);

            // This 3F main beam runs along Y1 from X1 at 0 toward X2 at 6000, where the post now
            // stands.
            var id = Synced()["BEAM_3F_X1-Y1_X2-Y1"];
            var beam = RhinoDoc.ActiveDoc.Objects.First(o => o.Id == id);
            Assert.Equal(6000 - 100, beam.Geometry.GetBoundingBox(true).Max.X, 6); // the 200 box post's face
        }

        [Fact]
        public void BuildModelTakesASecondaryBeamTypeFromItsOwnCatalogWhenABraceTypeHasTheSameId()
        {
            var (gen, c) = Solve<Comp_S01_BuildModel>();
            var data = (BuildingData)GhSolve.Out1(gen, "BuildingData");
            // The brace type reuses the first secondary beam's Type_ID; a count that stays at 54
            // shows that secondary beams are looked up in their own catalog.
            data.Catalog_Brace.Add(new BraceCatalog { Type_ID = data.Catalog_SecondaryBeam[0].Type_ID, Member_Type = "S" });
            data.ClearCatalogCache();
            c.ExpireSolution(true);

            Assert.Contains("Secondary Beams: 54\n", (string)GhSolve.Out1(c, "Info"));
        }

        [Fact]
        public void StructuralModelRunsAPostLineFromItsBaseOffsetToItsTopOffset()
        {
            var (gen, c) = Solve<Comp_S02_StructuralAnalysisModel>();
            var data = (BuildingData)GhSolve.Out1(gen, "BuildingData");
            data.Catalog_Post.Add(new PostCatalog { Type_ID = "P1", Member_Type = "S", ShapeType_S = "Box", Section_Profile_S_Start = "200x200x9" });
            // Offset_Base raises the line's start by 100 and Offset_Top lowers its end by 200.
            data.Layout_Post.Add(new LayoutPost { Floor = "1F", Grid_Intersection = "X2-Y2", Type_ID = "P1", Offset_Base = 100, Offset_Top = 200 });
            data.ClearCatalogCache();
            c.ExpireSolution(true);

            // Only the added post yields a line, so the generated building itself gives none.
            var post = Assert.IsType<Line>(Assert.Single(GhSolve.Out(c, "PostLines")));
            Assert.Equal(-200 + 100, post.From.Z); // beam tops: 1F at -200, 2F at 4000 - 200
            Assert.Equal(3800 - 200, post.To.Z);
        }

        [Fact]
        public void StructuralModelKeepsTheTertiaryBeamsOfTwoBaysOfOneSecondaryBeamOnSync()
        {
            var (gen, c) = Solve<Comp_S02_StructuralAnalysisModel>(("Sync", true));
            var data = (BuildingData)GhSolve.Out1(gen, "BuildingData");
            // Adds two tertiary beams, one in bay 1 and one in bay 2 of the first 2F secondary
            // beam, each with one span of the parent's type.
            var parent = data.Layout_SecondaryBeam.First(b => b.Floor == "2F");
            foreach (int bay in new[] { 1, 2 })
                data.Layout_TertiaryBeam.Add(new LayoutTertiaryBeam
                {
                    Floor = "2F", Parent_Instance_ID = parent.Instance_ID, Parent_Area_Code = parent.Area_Code, Parent_Direction = parent.Direction,
                    Parent_Span_Index = bay, Direction = "Y", Division = 1, Spans = { new SpanEntry { Span_Index = 1, Type_ID = parent.Spans[0].Type_ID } },
                });
            c.ExpireSolution(true);

            // Both tertiary beams are synced, one per bay.
            Assert.Equal(2, OnLayer("MB_Str_AnalysisModel::2F::TertiaryBeam").Count);
        }

        [Fact]
        public void PlansGiveAPlanPerFloorAndTheNodeOffsetTagsFollowTheSavedMenuToggle()
        {
            var (gen, c) = Solve<Comp_S03_GeneratePlans>();
            var plans = GhSolve.Out(c, "PlanLayers").Cast<PlanLayer>().ToList();
            Assert.Equal(new[] { "Structural_Plan_1F", "Structural_Plan_2F", "Structural_Plan_3F", "Structural_Plan_RF" }, plans.Select(p => p.Name));
            Assert.All(plans, p => Assert.NotEmpty(p.Children));
            // The X4 grid label appears once in each of the four plans.
            Assert.Equal(4, Texts(c).Count(t => t == "X4"));

            ((BuildingData)GhSolve.Out1(gen, "BuildingData")).Grid_Nodes.Add(new GridNode { X_Label = "X2", Y_Label = "Y2", Offset_X = 300 });
            c.ExpireSolution(true);
            Assert.Equal(4, Texts(c).Count(t => t == "(+300, 0)"));

            var menu = new ContextMenuStrip();
            c.AppendMenuItems(menu);
            // The output read right after the click no longer holds the tag.
            menu.Items.Cast<ToolStripItem>().Single(i => i.Text.Contains("Node offset tags")).PerformClick();
            Assert.DoesNotContain("(+300, 0)", Texts(c));

            // Writes the component, reads the chunk into a new component and writes that one, so
            // the toggle must survive a save and reopen.
            var saved = new GH_LooseChunk("S03");
            c.Write(saved);
            var reopened = new Comp_S03_GeneratePlans();
            reopened.Read(saved);
            var resaved = new GH_LooseChunk("S03");
            reopened.Write(resaved);
            // Starts as true, so only a stored false can make the test pass.
            bool shown = true;
            Assert.True(resaved.TryGetBoolean("ShowNodeOffsetTags", ref shown));
            Assert.False(shown);
        }

        [Fact]
        public void SectionsGiveASectionPerChosenGridWithTextsAndAskForGridsWhenNoneAreGiven()
        {
            var (_, c) = Solve<Comp_S05_GenerateSections>(("SectionGridsX", "X2"));
            // The Y grids are set after the first solve, and the document is solved again so X2,
            // Y1 and Y3 give three sections.
            GhSolve.Input(c, "SectionGridsY").SetPersistentData("Y1", "Y3");
            c.OnPingDocument().NewSolution(false);
            Assert.Equal(3, GhSolve.Out(c, "SectionLayers").Length);
            Assert.Contains("RF", Texts(c));
            Assert.Contains("Total sections: 3", (string)GhSolve.Out1(c, "Info"));

            var (_, none) = Solve<Comp_S05_GenerateSections>();
            Assert.Contains(none.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("No section grids specified."));
        }
    }
}
