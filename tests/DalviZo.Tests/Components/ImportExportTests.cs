/*
 * The tests run DalviZo's import and export components inside the stub GH_Document, using one
 * building that Comp_I04 generates from a fixed definition string. A round trip exports that
 * building and reads it back in. It then compares every list count and a fingerprint of grids,
 * levels, catalogs and member placement. The export waits for its save or folder dialog, which
 * opens on RhinoApp.Idle. RaiseIdleAnswering raises Idle and fills in the modal dialog from a
 * WinForms timer, so the importer gets data only after that. The other tests solve single
 * components and check the written IFC, STBridge or workbook text, the file watch, or the runtime
 * messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using DalviZo.Components;
using DalviZo.Core;
using DalviZo.Data;
using Grasshopper.Kernel;
using Rhino;
using Xunit;

namespace DalviZo.Tests.Components
{
    /// <summary>
    /// Import and export jobs solved as the host joins them. The exports open their WinForms dialog on RhinoApp.Idle
    /// (a global event), so the class runs in the Global collection and, like the host, answers the dialog through its
    /// own controls (needs a display: run under xvfb-run).
    /// </summary>
    [Collection("Global")]
    public class ImportExportTests : IDisposable
    {
        /// <summary>
        /// Every test generates from this one definition, so round trips and single-component
        /// checks all measure the same building.
        /// </summary>
        private const string Definition = "SRC, 3F, 3x2, cut:NE 1x1@2F+";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and no file
        /// leaks between them.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dalvizo-io-" + Guid.NewGuid().ToString("N"));

        public ImportExportTests() => Directory.CreateDirectory(_dir);

        /// <summary>
        /// The delete is recursive, so the csv subfolder and any watched or written files go with
        /// the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void JsonExportThenImportKeepsTheBuilding()
        {
            // Wiring Success into Import makes the importer read only once the export reports it
            // wrote the file named by FilePath.
            var (source, read) = RoundTrip<Comp_E03_JsonExport, Comp_I03_JsonImport>(Path.Combine(_dir, "b.mbp.json"),
                (exp, imp) => { GhSolve.Wire(exp, "FilePath", imp, "File"); GhSolve.Wire(exp, "Success", imp, "Import"); });

            Assert.Equal(Counts(source), Counts(read));
            Assert.Equal(Fingerprint(source), Fingerprint(read));
        }

        [Fact]
        public void CsvExportThenImportKeepsTheBuilding()
        {
            var folder = Path.Combine(_dir, "csv");
            // The folder path is given to the importer directly, not wired. The export gets the
            // same folder only through its answered folder dialog.
            var (source, read) = RoundTrip<Comp_E02_CsvExport, Comp_I02_CsvImport>(folder,
                (exp, imp) => { GhSolve.Input(imp, "Folder").SetPersistentData(folder); GhSolve.Wire(exp, "Success", imp, "Import"); });

            Assert.Equal(Counts(source), Counts(read));
            Assert.Equal(Fingerprint(source), Fingerprint(read));
        }

        [Fact]
        public void ExcelExportThenImportKeepsTheBuilding()
        {
            // Only the path is wired; the Excel importer has no Import trigger here.
            var (source, read) = RoundTrip<Comp_E01_ExcelExport, Comp_I01_ExcelImport>(Path.Combine(_dir, "b.xlsx"),
                (exp, imp) => GhSolve.Wire(exp, "FilePath", imp, "Path"));

            // The Excel reader migrates the Load_Setting sheet into Load_Settings_JPN (MigrateLegacyLoadSettings).
            var expected = Counts(source);
            expected["Load_Settings_JPN"] = expected["Load_Settings"];
            expected["Load_Settings"] = 0;
            // Only the counts need adjusting, because the fingerprint covers no load settings.
            Assert.Equal(expected, Counts(read));
            Assert.Equal(Fingerprint(source), Fingerprint(read));
        }

        [Fact]
        public void JsonImportWithWatchReloadsAfterTheFileChanges()
        {
            var file = Path.Combine(_dir, "watched.mbp.json");
            var building = Generate();
            new DalviZo.Core.IO.JSON.BuildingDataJsonWriter().Write(building, file);
            var doc = new GH_Document();
            // With Import and Watch both set, the importer reads the file in the first solution
            // and keeps watching it afterwards.
            var imp = GhSolve.Add<Comp_I03_JsonImport>(doc, ("File", file), ("Import", true), ("Watch", true));
            doc.NewSolution(false);
            var first = (BuildingData)GhSolve.Out1(imp, "Data");

            // Cutting the column list to five entries and rewriting the file gives the reload a
            // change the test can measure.
            building.Layout_Column.RemoveRange(5, building.Layout_Column.Count - 5);
            new DalviZo.Core.IO.JSON.BuildingDataJsonWriter().Write(building, file);
            var reloaded = first;
            // The loop polls for up to 100 × 100 ms, about 10 s, until Data is a different object.
            // A null or non-building output during the reload falls back to first, so polling goes
            // on.
            for (int i = 0; i < 100 && reloaded == first; i++)
            {
                Thread.Sleep(100);
                reloaded = GhSolve.Out1(imp, "Data") as BuildingData ?? first;
            }
            // RemoveObject calls the importer's RemovedFromDocument, and the false flag skips a
            // new solution.
            doc.RemoveObject(imp, false);

            Assert.NotSame(first, reloaded);
            Assert.Equal(5, reloaded.Layout_Column.Count);
        }

        [Fact]
        public void IfcExportWritesAnEntityPerMember()
        {
            var file = Path.Combine(_dir, "b.ifc");
            var data = Generate();
            var c = GhSolve.Solve<Comp_E04_IFC_Export>(("Data", data), ("FilePath", file), ("Export", true));

            Assert.True((bool)GhSolve.Out1(c, "Success"));
            var ifc = File.ReadAllText(file);
            Assert.StartsWith("ISO-10303-21;", ifc);
            Assert.Contains("=IFCSIUNIT(*,.LENGTHUNIT.,.MILLI.,.METRE.);", ifc);
            // The escaped parenthesis must follow the name directly, so only IFCCOLUMN entities
            // count; types such as IFCCOLUMNTYPE do not match.
            Assert.Equal(data.Layout_Column.Count(m => !m.Is_Void), Regex.Matches(ifc, "=IFCCOLUMN\\(").Count);
            // Each non-void main beam counts once, and each non-void secondary beam counts its
            // Division. With 4 main beams and one secondary beam of Division 3, the test expects 7
            // IFCBEAM entities.
            Assert.Equal(data.Layout_MainBeam.Count(m => !m.Is_Void) + data.Layout_SecondaryBeam.Where(m => !m.Is_Void).Sum(m => m.Division),
                Regex.Matches(ifc, "=IFCBEAM\\(").Count);
        }

        [Fact]
        public void StbExportWritesNodesOnTheGridsAndMembers()
        {
            var file = Path.Combine(_dir, "b.stb");
            var data = Generate();
            var c = GhSolve.Solve<Comp_E07_STBridge_Export>(("Data", data), ("FilePath", file), ("Export", true));

            Assert.True((bool)GhSolve.Out1(c, "Success"));
            var stb = System.Xml.Linq.XDocument.Load(file).Root;
            var nodes = stb.Descendants().Where(e => e.Name.LocalName == "StbNode").ToList();
            foreach (var axis in new[] { "X", "Y" })
            {
                // The accumulator turns spans into grid line positions as running sums. Spans 0,
                // 6000 and 7000 give 0, 6000 and 13000.
                double at = 0;
                var gridLines = data.Grids.Where(g => g.Axis == axis).Select(g => at += g.Span).ToList();
                // Assert.Subset takes the superset first, so every grid line position must appear
                // as some node's coordinate on that axis. The double cast throws if a node lacks
                // the attribute.
                Assert.Subset(new HashSet<double>(nodes.Select(n => (double)n.Attribute(axis))), new HashSet<double>(gridLines));
            }
            // Secondary beams are not counted in the STBridge file; only columns map to StbColumn
            // and main beams to StbGirder.
            Assert.Equal(data.Layout_Column.Count(m => !m.Is_Void), stb.Descendants().Count(e => e.Name.LocalName == "StbColumn"));
            Assert.Equal(data.Layout_MainBeam.Count(m => !m.Is_Void), stb.Descendants().Count(e => e.Name.LocalName == "StbGirder"));
        }

        [Fact]
        public void StbExportWritesTheDiameterOfARoundConcreteColumn()
        {
            var file = Path.Combine(_dir, "round.stb");
            var data = Generate();
            var column = data.Catalog_Column[0];
            // The first column type becomes round concrete, so every column that uses it needs a
            // circular RC section.
            column.Member_Type = "RC";
            column.ShapeType_RC = "Round";
            column.Section_Profile_RC_Start = "D600";
            var c = GhSolve.Solve<Comp_E07_STBridge_Export>(("Data", data), ("FilePath", file), ("Export", true));

            Assert.True((bool)GhSolve.Out1(c, "Success"));
            var stb = System.Xml.Linq.XDocument.Load(file).Root;
            // Distinct must leave the single value "600". Matching on LocalName ignores the XML
            // namespace.
            Assert.Equal(new[] { "600" }, stb.Descendants().Where(e => e.Name.LocalName == "StbSecColumn_RC_Circle").Select(e => (string)e.Attribute("D")).Distinct());
        }

        [Fact]
        public void DebugReaderListsSheetsAndRows()
        {
            var file = Path.Combine(_dir, "b.xlsx");
            var data = Generate();
            // The workbook is written directly, not through the export component, so no dialog has
            // to be answered.
            MB_ExcelWriter.CreateNewFromTemplate(data, file);

            var info = (string)GhSolve.Out1(GhSolve.Solve<Comp_D02_DebugReader>(("Path", file), ("SheetName", "Levels")), "Info");

            Assert.Contains("- Grid_Line\n", info);
            Assert.Contains("- Layout_Column\n", info);
            // The count includes the header row, so three levels give "Total Rows: 4".
            Assert.Contains($"Total Rows: {data.Levels.Count + 1}", info);
            // A2 is the first data row, which must hold the first level.
            Assert.Contains("A2: [1F]", info);
        }

        [Fact]
        public void ImportersReportMissingAndUnreadableFilesInTheirOwnMessages()
        {
            // Global.csv is present but Levels.csv is not. The error must name the missing
            // required file and not the one that exists.
            File.WriteAllText(Path.Combine(_dir, "Global.csv"), "Key,Value\n");
            var csv = GhSolve.Solve<Comp_I02_CsvImport>(("Folder", _dir), ("Import", true));
            var unreadable = Path.Combine(_dir, "broken.xlsx");
            // A text file with an .xlsx name must give exactly one error and a null Data output.
            File.WriteAllText(unreadable, "not a workbook");
            var xlsx = GhSolve.Solve<Comp_I01_ExcelImport>(("Path", unreadable));
            var missing = GhSolve.Solve<Comp_I01_ExcelImport>(("Path", Path.Combine(_dir, "none.xlsx")));

            Assert.False((bool)GhSolve.Out1(csv, "Success"));
            Assert.Contains(csv.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.Contains("Required file not found: Levels.csv"));
            Assert.DoesNotContain(csv.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.Contains("Global.csv"));
            Assert.Null(GhSolve.Out1(xlsx, "Data"));
            Assert.Single(xlsx.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            Assert.Null(GhSolve.Out1(missing, "Data"));
            Assert.Contains(missing.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith("The specified file was not found."));

            // An optional table that fails to read is left empty, and the import says so
            var folder = Path.Combine(_dir, "csv");
            new DalviZo.Core.IO.CSV.BuildingDataCsvWriter().Write(Generate(), folder);
            // The only row has a non-numeric Rotation, and the assertions below expect the whole
            // table to come back empty, not just that row.
            File.WriteAllText(Path.Combine(folder, "Layout_Column.csv"), "Floor,Rotation\n1F,not a number\n");
            var partial = GhSolve.Solve<Comp_I02_CsvImport>(("Folder", folder), ("Import", true));
            Assert.True((bool)GhSolve.Out1(partial, "Success"));
            Assert.Empty(((BuildingData)GhSolve.Out1(partial, "Data")).Layout_Column);
            Assert.Contains(partial.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("Layout_Column.csv"));
        }

        [Fact]
        public void JsonImportWarnsOfANewerSchemaAndStillLoads()
        {
            var file = Path.Combine(_dir, "newer.mbp.json");
            // The minimal document has one level and a version string that the test expects to
            // trigger the [V-10] warning.
            File.WriteAllText(file, "{\"version\":\"5.10.0\",\"Global\":{},\"Levels\":[{\"Name\":\"1F\"}]}");

            var c = GhSolve.Solve<Comp_I03_JsonImport>(("File", file), ("Import", true));

            Assert.True((bool)GhSolve.Out1(c, "Success"));
            Assert.Single(((BuildingData)GhSolve.Out1(c, "Data")).Levels);
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.StartsWith("[V-10]") && m.Contains("5.10.0"));
        }

        private static BuildingData Generate() =>
            (BuildingData)GhSolve.Out1(GhSolve.Solve<Comp_I04_GenerateBuildingInformation>(("BuildingDefinition", Definition)), "BuildingData");

        /// <summary>I04 → export (Export=True, its dialog answered with target on Idle) → import, wired by join.</summary>
        private static (BuildingData source, BuildingData read) RoundTrip<TExport, TImport>(string target, Action<TExport, TImport> join)
            where TExport : GH_Component, new() where TImport : GH_Component, new()
        {
            var doc = new GH_Document();
            var gen = GhSolve.Add<Comp_I04_GenerateBuildingInformation>(doc, ("BuildingDefinition", Definition));
            var exp = GhSolve.Add<TExport>(doc, ("Export", true));
            var imp = GhSolve.Add<TImport>(doc);
            GhSolve.Wire(gen, "BuildingData", exp, "Data");
            join(exp, imp);
            // The first solution leaves the importer empty: the export's dialog has not been
            // answered yet, as the next assertion checks.
            doc.NewSolution(false);
            Assert.Null(GhSolve.Out1(imp, "Data"));

            // After the dialog is answered, Success and the importer's Data are expected to be
            // set.
            RaiseIdleAnswering(target);

            // The export's Message output becomes the failure text, so a failed export explains
            // itself.
            Assert.True((bool)GhSolve.Out1(exp, "Success"), (string)GhSolve.Out1(exp, "Message"));
            return ((BuildingData)GhSolve.Out1(gen, "BuildingData"), Assert.IsType<BuildingData>(GhSolve.Out1(imp, "Data")));
        }

        /// <summary>
        /// Raises Idle; the modal dialog it opens is answered as a user would, from a WinForms timer that ticks in the
        /// dialog's loop: a file name typed and Save clicked, or the folder opened in the tree and OK clicked.
        /// </summary>
        private static void RaiseIdleAnswering(string answer)
        {
            // A WinForms timer ticks on the message loop, which the modal dialog's own loop pumps,
            // so the tick runs while the dialog is open.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Ticks before the dialog appears find no visible modal form and return.
                    var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                    if (form == null) return;
                    // Stopping first makes sure the dialog is answered only once.
                    timer.Stop();
                    var controls = All(form).ToList();
                    var tree = controls.OfType<TreeView>().FirstOrDefault();
                    // A tree view marks the folder dialog (the CSV export); otherwise it is the
                    // save dialog.
                    if (tree != null)
                    {
                        // The folder is created first so that the tree can show it.
                        Directory.CreateDirectory(answer);
                        tree.SelectedNode = FindFolder(tree, answer);
                        controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                    }
                    else
                    {
                        // The exact ComboBox type and the editable style skip derived combo boxes
                        // and fixed drop-down lists, leaving the box where a file name is typed.
                        controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle != ComboBoxStyle.DropDownList).Text = answer;
                        controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
                    }
                };
                timer.Start();
                // Idle is raised synchronously, so this returns only after the handlers it runs
                // have returned.
                RhinoApp.RaiseIdle();
            }
        }

        /// <summary>
        /// The list is depth-first and starts with the form itself.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));

        /// <summary>
        /// Roots and their children are expanded first so that the top places have nodes to search.
        /// </summary>
        private static TreeNode FindFolder(TreeView tree, string folder)
        {
            foreach (TreeNode root in tree.Nodes)
            {
                root.Expand();
                foreach (TreeNode place in root.Nodes) place.Expand();
            }
            while (true)
            {
                // The search picks the deepest node whose path is a prefix of the folder at a
                // separator boundary. The added slashes stop /tmp/dal from matching
                // /tmp/dalvizo-io-x. A root tagged "/" trims to "", becomes "/", and matches any
                // absolute folder.
                var node = Nodes(tree.Nodes).Where(n => n.Tag is string p && p.StartsWith("/") && (folder + "/").StartsWith(p.TrimEnd('/') + "/"))
                    .OrderByDescending(n => ((string)n.Tag).Length).FirstOrDefault();
                // The loop stops on the folder itself, or on no match. It also stops when the best
                // node is already expanded, since expanding it again would find nothing deeper and
                // loop forever.
                if (node == null || ((string)node.Tag).TrimEnd('/') == folder || node.IsExpanded) return node;
                // The node is expanded so that its children can be searched on the next pass.
                node.Expand();
            }
        }

        /// <summary>
        /// This flattens the tree pre-order, each node before its children.
        /// </summary>
        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Nodes(n.Nodes)));

        /// <summary>Item count of every list in the building.</summary>
        private static Dictionary<string, int> Counts(BuildingData d) =>
            typeof(BuildingData).GetProperties().Where(p => typeof(IList).IsAssignableFrom(p.PropertyType))
                .ToDictionary(p => p.Name, p => ((IList)p.GetValue(d))?.Count ?? 0);

        /// <summary>What places the members: grids, levels, catalogs and each member's floor, grids, type and void flag.</summary>
        private static List<string> Fingerprint(BuildingData d) =>
            d.Grids.Select(g => $"grid {g.Axis} {g.Label} {g.Span}")
                .Concat(d.Levels.Select(l => $"level {l.Name} {l.Height} {l.Top_of_Beam_Offset} {l.SL_Offset}"))
                .Concat(d.Catalog_Column.Select(c => $"column type {c.Type_ID} {c.Member_Type} {c.Section_Profile_S_Start} {c.Section_Profile_RC_Start}"))
                .Concat(d.Catalog_MainBeam.Select(c => $"beam type {c.Type_ID} {c.Member_Type} {c.Section_Profile_S_Start} {c.Section_Profile_RC_Start}"))
                .Concat(d.Layout_Column.Select(m => $"column {m.Floor} {m.Grid_Intersection} {m.Type_ID} {m.Is_Void}"))
                .Concat(d.Layout_MainBeam.Select(m => $"beam {m.Floor} {m.Start_Grid} {m.End_Grid} {m.Type_ID} {m.Is_Void}"))
                .Concat(d.Layout_SecondaryBeam.Select(m => $"secondary {m.Floor} {m.Area_Code} {m.Direction} {m.Division} {m.Is_Void}"))
                .ToList();
    }
}
