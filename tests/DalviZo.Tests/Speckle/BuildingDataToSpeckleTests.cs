/*
 * Tests the E06 component, which converts BuildingData into Speckle collections. Mode 0 gives line
 * display values, mode 2 gives meshes, and mode 1 gives an analytical set with supports and loads
 * stored as member properties plus a structural model of nodes and 1D members. Further tests check
 * the Sanitize levels applied to metadata and the report of mapped and skipped items. The Building
 * helper adds one of each extra member type to a small generated office, and the helpers read
 * wrapped collections by name.
 */
using System.Collections.Generic;
using System.Linq;
using DalviZo.Components;
using DalviZo.Data;
using DalviZo.SpeckleIntegration.Structural;
using Grasshopper.Kernel;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Objects.Data;
using Speckle.Objects.Geometry;
using Speckle.Sdk.Models;
using Speckle.Sdk.Models.Collections;
using Xunit;

namespace DalviZo.Tests.Speckle
{
    public class BuildingDataToSpeckleTests
    {
        // Grasshopper with the Speckle connector installed has these assemblies loaded before E06 solves.
        static BuildingDataToSpeckleTests()
        {
            // Referencing the types loads their assemblies.
            _ = new[] { typeof(Base), typeof(DataObject), typeof(SpeckleRootCollectionWrapper) };
        }

        [Fact]
        public void ConvertsGeneratedBuildingForPublish()
        {
            var doc = new GH_Document();
            var gen = GhSolve.Add<Comp_I04_GenerateBuildingInformation>(doc, ("BuildingDefinition", "Office, 5F, 4x3"));
            // Mode 1 with Target 1 should be recorded in the output properties as the analytical
            // mode and its target.
            var e06 = GhSolve.Add<Comp_E06_BuildingDataToSpeckle>(doc, ("Mode", 1), ("Target", 1));
            GhSolve.Wire(gen, "BuildingData", e06, "BuildingData");
            doc.NewSolution(false);

            var root = Assert.IsType<SpeckleRootCollectionWrapper>(GhSolve.Out1(e06, "Speckle"));
            Assert.Equal(new[] { "Columns", "Beams", "SecondaryBeams", "Slabs", "Catalogs", "Structural Model" }, Names(root));
            // These counts come from the generated five-storey 4×3 office.
            Assert.StartsWith("Columns: 100, MainBeams: 155, SecondaryBeams: 180, Slabs: 240", (string)GhSolve.Out1(e06, "Stats"));
            var props = (Dictionary<string, object>)GhSolve.Out1(e06, "Properties");
            Assert.Equal("Analytical", props["mbp_export_mode"]);
            Assert.Equal("ETABS", props["mbp_analytical_target"]);
            Assert.Empty(e06.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void EachModeSendsItsCategories()
        {
            var data = Building();
            // Mode 0 returns a collection for each of the eleven categories filled in Building().
            var viewer = Convert(data, mode: 0);
            Assert.Equal(new[] { "Columns", "Beams", "Walls", "SecondaryBeams", "TertiaryBeams", "CantileverBeams", "Slabs",
                "WallOpenings", "IsolatedFoundations", "BeamPointLoads", "Catalogs" }, Names(viewer));
            // Four intersections on each of two floors give 8 columns; the other counts come from
            // the generator plus one of each added member.
            Assert.Equal(new[] { 8, 8, 1, 6, 1, 1 }, Counts(viewer, "Columns", "Beams", "Walls", "SecondaryBeams", "TertiaryBeams", "CantileverBeams"));
            Assert.IsType<Line>(Objects(viewer, "Columns")[0].displayValue[0]);

            var physical = Convert(data, mode: 2);
            // The physical mode drops only the point-load category and uses meshes instead of
            // lines.
            Assert.Equal(Names(viewer).Where(n => n != "BeamPointLoads"), Names(physical));
            Assert.IsType<Mesh>(Objects(physical, "Columns")[0].displayValue[0]);
            // The opening cuts the wall into three panels (above, left, right): three quads.
            Assert.Equal(3 * 5, ((Mesh)Objects(physical, "Walls")[0].displayValue[0]).faces.Count);

            // Analytical: no walls, openings, foundation geometry or load arrows; supports and loads ride on the members.
            var analytical = Convert(data, mode: 1);
            Assert.Equal(new[] { "Columns", "Beams", "SecondaryBeams", "TertiaryBeams", "CantileverBeams", "Slabs", "Catalogs", "Structural Model" },
                Names(analytical));
            // The column at the foundation's intersection on 1F carries the foundation as its
            // support.
            var support = (Dictionary<string, object>)Objects(analytical, "Columns").First(o => (string)o.properties["mbp_grid_intersection"] == "X1-Y1"
                && (string)o.properties["mbp_floor"] == "1F").properties["mbp_analytical_support"];
            Assert.Equal("IsolatedFoundation", support["support_type"]);
            // Exactly one beam carries point loads, and it carries exactly one.
            Assert.Single((List<Dictionary<string, object>>)Objects(analytical, "Beams")
                .Single(o => o.properties.ContainsKey("mbp_point_loads")).properties["mbp_point_loads"]);

            var model = (Collection)analytical.Elements.OfType<SpeckleCollectionWrapper>().Single(c => c.Name == "Structural Model").Base;
            var members = model.elements.OfType<Collection>().Single(c => c.name == "Members1D").elements.Cast<MbpMember1D>().ToList();
            // Columns, main, secondary, tertiary and cantilever beams: 8 + 8 + 6 + 1 + 1 = 24
            // members; slabs are not among them.
            Assert.Equal(8 + 8 + 6 + 1 + 1, members.Count);
            var fixedNodes = model.elements.OfType<Collection>().Single(c => c.name == "Nodes").elements.Cast<MbpNode>()
                .Where(n => n.restraint.code == "FFFFFF").ToList();
            // Only one node carries that restraint code: the column base at the foundation.
            Assert.Equal(new[] { "N_1F_X1-Y1_b" }, fixedNodes.Select(n => n.name));
        }

        [Fact]
        public void SanitizeLevelsBlankWhatTheyShould()
        {
            var data = Building();
            data.Metadata.Project_Name = "Tower A";
            data.Metadata.Client_Name = "Client Co";
            data.Metadata.Notes = "internal notes";
            data.Metadata.Structure_Type = "S";

            // Solves E06 at one Sanitize level and returns the metadata dictionary from its
            // properties.
            Dictionary<string, object> Metadata(int level) => (Dictionary<string, object>)((Dictionary<string, object>)GhSolve.Out1(
                GhSolve.Solve<Comp_E06_BuildingDataToSpeckle>(("BuildingData", data), ("Sanitize", level)), "Properties"))["mbp_metadata"];

            var full = Metadata(0);
            var light = Metadata(1);
            var strict = Metadata(2);
            Assert.Equal(new object[] { "Tower A", "Client Co", "internal notes", "S" },
                new[] { full["projectName"], full["clientName"], full["notes"], full["structureType"] });
            // Level 1 blanks only the notes.
            Assert.Equal(new object[] { "Tower A", "Client Co", "", "S" },
                new[] { light["projectName"], light["clientName"], light["notes"], light["structureType"] });
            // Level 2 also blanks project and client names; structure type survives at every
            // level.
            Assert.Equal(new object[] { "", "", "", "S" },
                new[] { strict["projectName"], strict["clientName"], strict["notes"], strict["structureType"] });
        }

        [Fact]
        public void ReportCountsMappedAndSkipped()
        {
            var data = Building();
            // X9-Y9 is off the grid and 9F is not a level, so each of these members is skipped.
            data.Layout_Column.Add(new LayoutColumn { Floor = "1F", Grid_Intersection = "X9-Y9", Type_ID = "SC_Auto" });
            data.Layout_BeamPointLoad[0].Floor = "9F";

            var e06 = GhSolve.Solve<Comp_E06_BuildingDataToSpeckle>(("BuildingData", data));

            var report = (string)GhSolve.Out1(e06, "Report");
            // Eight of nine mapped is 88.9%, reported as 89%.
            Assert.Contains("  Columns: 8 / 9 (89%), 1 skipped", report);
            Assert.Contains("  BeamPointLoads: 0 / 1 (0%), 1 skipped", report);
            Assert.Contains("Total objects: 46", report);
            var stats = (string)GhSolve.Out1(e06, "Stats");
            Assert.StartsWith("Columns: 8, MainBeams: 8, Walls: 1, SecondaryBeams: 6,", stats);
            // Stats leave out a category with nothing mapped.
            Assert.DoesNotContain("BeamPointLoads", stats);
        }

        /// <summary>Office, 2F, 1x1 from I04, with a foundation, a wall with an opening, a point load, a cantilever and a tertiary beam.</summary>
        private static BuildingData Building()
        {
            var gen = GhSolve.Solve<Comp_I04_GenerateBuildingInformation>(("BuildingDefinition", "Office, 2F, 1x1"));
            var data = (BuildingData)GhSolve.Out1(gen, "BuildingData");
            data.Layout_IsolatedFoundation.Add(new LayoutIsolatedFoundation { Floor = "1F", Grid_Intersection = "X1-Y1", Type_ID = "F1" });
            data.Layout_Wall.Add(new LayoutWall { Instance_ID = "W1", Floor = "1F", Start_Grid = "X1-Y1", End_Grid = "X2-Y1" });
            data.Layout_WallOpening.Add(new LayoutWallOpening { Parent_Instance_ID = "W1", Floor = "1F", Offset_From_Start = 1000, Width = 900, Height = 2000 });
            data.Layout_BeamPointLoad.Add(new LayoutBeamPointLoad { Floor = "2F", Start_Grid = "X1-Y1", End_Grid = "X2-Y1", Load_ID = "P1", Position = 3600 });
            data.Layout_CantileverBeam.Add(new LayoutCantileverBeam { Floor = "2F", Base_Grid = "X2-Y1", Direction = "X+", Length = 1500, Type_ID = "SG_Auto" });
            // The first 2F secondary beam becomes the tertiary beam's parent.
            var parent = data.Layout_SecondaryBeam.First(s => s.Floor == "2F");
            data.Layout_TertiaryBeam.Add(new LayoutTertiaryBeam { Floor = "2F", Parent_Instance_ID = parent.Instance_ID, Parent_Span_Index = 1,
                Direction = "Y", Division = 1, Spans = { new SpanEntry { Span_Index = 1, Type_ID = "SG_Auto" } } });
            return data;
        }

        private static SpeckleRootCollectionWrapper Convert(BuildingData data, int mode) =>
            (SpeckleRootCollectionWrapper)GhSolve.Out1(GhSolve.Solve<Comp_E06_BuildingDataToSpeckle>(("BuildingData", data), ("Mode", mode)), "Speckle");

        private static string[] Names(SpeckleCollectionWrapper root) => root.Elements.OfType<SpeckleCollectionWrapper>().Select(c => c.Name).ToArray();

        /// <summary>
        /// Single throws when no collection, or more than one, has the name.
        /// </summary>
        private static List<DataObject> Objects(SpeckleCollectionWrapper root, string name) =>
            root.Elements.OfType<SpeckleCollectionWrapper>().Single(c => c.Name == name).Elements.OfType<SpeckleDataObjectWrapper>().Select(w => w.DataObject).ToList();

        private static int[] Counts(SpeckleCollectionWrapper root, params string[] names) => names.Select(n => Objects(root, n).Count).ToArray();
    }
}
