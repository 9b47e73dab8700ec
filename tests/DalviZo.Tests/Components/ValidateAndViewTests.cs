/*
 * Builds the "Office, 5F, 4x3" building with the I04 component and passes its BuildingData to the
 * V01 validator and the D05 viewer. The tests check the components' outputs and the headless
 * windows they open, clicking their buttons and answering their save dialog. Other tests edit the
 * generated data and then run LayoutValidationEngine or DashboardCalculator on it directly. Open
 * windows and the dialog hook are static headless state, so the class runs in the shared Global
 * collection and clears DialogAnswer after use.
 */
using System.IO;
using System.Linq;
using DalviZo.Components;
using DalviZo.Core;
using DalviZo.Data;
using DalviZo.UI;
using Eto.Forms;
using Eto.Headless;
using Grasshopper.Kernel;
using Xunit;

namespace DalviZo.Tests.Components
{
    /// <summary>V01 and D05 solved through the Grasshopper stand-in, their windows driven through their own controls.</summary>
    [Collection("Global")]
    public class ValidateAndViewTests
    {
        /// <summary>
        /// Solves I04 on its own and casts its BuildingData output, for tests that edit or inspect
        /// the data without wiring it to another component.
        /// </summary>
        static BuildingData Generated() =>
            (BuildingData)GhSolve.Out1(GhSolve.Solve<Comp_I04_GenerateBuildingInformation>(("BuildingDefinition", "Office, 5F, 4x3")), "BuildingData");

        [Fact]
        public void ValidatesGeneratedBuildingAndOpensViewer()
        {
            // Setup comes before solving because V01 with Open true shows its window on the
            // headless platform, where the test then looks it up in OpenWindows.
            HeadlessPlatform.Setup();
            var doc = new GH_Document();
            var gen = GhSolve.Add<Comp_I04_GenerateBuildingInformation>(doc, ("BuildingDefinition", "Office, 5F, 4x3"));
            var v = GhSolve.Add<Comp_V01_BuildingDataValidator>(doc, ("Open", true));
            GhSolve.Wire(gen, "BuildingData", v, "Data");
            doc.NewSolution(false);

            // Valid data passes through V01 as the same instance, with no copy.
            Assert.Same(GhSolve.Out1(gen, "BuildingData"), GhSolve.Out1(v, "ValidatedData"));
            Assert.Equal(0, GhSolve.Out1(v, "ErrorCount"));
            Assert.Equal(20, GhSolve.Out1(v, "WarningCount")); // [V-VOID-3]: the 1F columns stand on no foundation
            Assert.Equal(true, GhSolve.Out1(v, "IsValid"));
            Assert.StartsWith("=== Validation Report (v5.0.1) ===\nErrors:   0\nWarnings: 20", ((string)GhSolve.Out1(v, "Report")).Replace("\r", ""));

            // Last() picks the most recently opened viewer, since OpenWindows is shared with the
            // other tests in the collection.
            var viewer = HeadlessPlatform.OpenWindows.OfType<ValidationViewerForm>().Last();
            var labels = viewer.Children.OfType<Label>().Select(l => l.Text).ToList();
            // Of the 18 rules only the foundation rule warns, and its 20 warnings fill the issue
            // grid with one row each, matching WarningCount.
            Assert.Contains("18 rules ran, 17 passed, 1 with warning", labels);
            Assert.Equal(20, viewer.Children.OfType<GridView>().Last().DataStore.Count());

            // Turning Open off and solving again must close the viewer that the earlier solve
            // opened.
            GhSolve.Input(v, "Open").SetPersistentData(false);
            v.ExpireSolution(true);
            Assert.DoesNotContain(viewer, HeadlessPlatform.OpenWindows);
        }

        [Fact]
        public void ErrorsBlockTheDataUnlessThrowOnErrorIsOff()
        {
            var data = Generated();
            // An unknown column type is the single error, so the default ThrowOnError blocks the
            // output, reports IsValid false and raises one runtime error.
            data.Layout_Column[0].Type_ID = "NoSuchColumn";

            var blocking = GhSolve.Solve<Comp_V01_BuildingDataValidator>(("Data", data));
            Assert.Null(GhSolve.Out1(blocking, "ValidatedData"));
            Assert.Equal(1, GhSolve.Out1(blocking, "ErrorCount"));
            Assert.Equal(false, GhSolve.Out1(blocking, "IsValid"));
            Assert.Contains("'NoSuchColumn'", (string)GhSolve.Out1(blocking, "Report"));
            Assert.Single(blocking.RuntimeMessages(GH_RuntimeMessageLevel.Error));

            // With ThrowOnError false the same data instance passes through, although it is still
            // reported invalid.
            var passing = GhSolve.Solve<Comp_V01_BuildingDataValidator>(("Data", data), ("ThrowOnError", false));
            Assert.Same(data, GhSolve.Out1(passing, "ValidatedData"));
            Assert.Equal(false, GhSolve.Out1(passing, "IsValid"));
        }

        [Fact]
        public void DataViewerShowsMembersAndQuantitiesAndExportsThemAsCsv()
        {
            HeadlessPlatform.Setup();
            var d = GhSolve.Solve<Comp_D05_DataViewer>(("Data", Generated()), ("Open", true));
            Assert.Equal("Data Viewer opened", GhSolve.Out1(d, "Info"));
            var form = HeadlessPlatform.OpenWindows.OfType<DataViewerForm>().Last();
            Assert.Contains(form.Children.OfType<Label>(), l => l.Text == "Total 315 members");
            Assert.Contains(form.Children.OfType<Label>(), l => l.Text == "Warnings: 20");
            // The tree's first root item holds one child per storey, 1F to 5F and then RF.
            var floors = ((TreeGridItem)((TreeGridItemCollection)form.Children.OfType<TreeGridView>().Single().DataStore)[0]).Children;
            Assert.Equal(new[] { "1F", "2F", "3F", "4F", "5F", "RF" }, floors.Cast<TreeGridItem>().Select(f => (string)f.Values[0]));

            form.Children.OfType<Button>().Single(b => b.Text == "Issues...").PerformClick();
            var issues = HeadlessPlatform.OpenWindows.Last();
            Assert.Equal("Validation Issues — Data Viewer", issues.Title);
            Assert.Equal(20, ((GridView)issues.Content).DataStore.Count());

            var path = Path.Combine(Path.GetTempPath(), "dalvizo-quantities-" + System.Guid.NewGuid() + ".csv");
            // The hook writes a unique temp path into the save dialog and confirms it, and the
            // finally block clears the hook so no later test receives this answer.
            HeadlessPlatform.DialogAnswer = dialog => { ((FileDialog)dialog).FileName = path; return DialogResult.Ok; };
            try
            {
                form.Children.OfType<Button>().Single(b => b.Text == "Export CSV...").PerformClick();
            }
            finally
            {
                HeadlessPlatform.DialogAnswer = null;
            }
            // Closing the viewer also closes the issues window it opened.
            form.Close();
            Assert.DoesNotContain(issues, HeadlessPlatform.OpenWindows);
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            // 20 columns per storey, 4 m high; 31 main beams of 7.2 m; 28.8 m x 21.6 m of 150 mm slab per floor
            Assert.Contains("1F,柱,SN490,SC_Auto,20,80.00,-,1.710,13.424", lines);
            Assert.Contains(",大梁,SN400,G_Auto,31,223.20,-,2.473,19.413", lines);
            // 28.8 × 21.6 = 622.08 m²; × 0.15 m = 93.312 m³; × 2.4 t/m³ = 223.949 t.
            Assert.Contains(",床,Fc21,S_Auto,48,-,622.08,93.312,223.949", lines);
            // The row after the material header is the Fc21 total: 5 × 93.312 = 466.560 m³, and ×
            // 2.4 = 1119.744 t.
            Assert.Equal("Fc21,466.560,1119.744", lines[lines.ToList().IndexOf("Material,Total Volume [m³],Total Weight [t]") + 1]);
        }

        [Fact]
        public void DataViewerChecksTheColumnsOfAFloorWrittenAsALevelsLabel()
        {
            var data = Generated();
            // Removing the 1F column at X1-Y1 makes the engine report an issue that names 1F.
            data.Layout_Column.RemoveAll(c => c.Floor == "1F" && c.Grid_Intersection == "X1-Y1");
            // Each call builds a new engine, so it reads the levels as they stand at that moment.
            string[] Issues() => new LayoutValidationEngine(data).Validate().Select(i => i.Message).ToArray();
            var byName = Issues();
            // Moves each storey name into Label and prefixes Name, so a floor written as "1F" now
            // matches only a level's label.
            foreach (var level in data.Levels) { level.Label = level.Name; level.Name = "Level " + level.Name; }

            Assert.Contains(byName, m => m.Contains("下階 (1F)"));
            // Identical messages after the rename show that floors are matched by label as well as
            // by name.
            Assert.Equal(byName, Issues());
        }

        [Fact]
        public void DataViewerWeighsAConcreteColumnAsConcreteThoughASteelGradeIsLeftOnIt()
        {
            var data = Generated();
            var column = data.Catalog_Column[0]; // Material_S stays SN490
            // Setting Member_Type to RC with an RC section and Fc21 makes this a concrete column,
            // while its steel grade is left in place.
            column.Member_Type = "RC";
            column.ShapeType_RC = "Rect";
            column.Section_Profile_RC_Start = "600x600";
            column.Material_RC = "Fc21";

            var rows = new DashboardCalculator(data).CalculateQuantityTable().Where(r => r.Category == "柱").ToList();
            Assert.NotEmpty(rows);
            // Every column row weighs 2.4 t per m³, the concrete density, and not the 7.85 of
            // steel.
            Assert.All(rows, r => Assert.Equal(2.4, r.Weight_t / r.Volume_m3, 6));
        }
    }
}
