/*
 * Drives the Layout Editor window headlessly through LayoutEditorSession. The session wires
 * generator, editor and validator into one Grasshopper document and opens the form on the first
 * solution. It then sends mouse, key, menu and segment events straight to the platform callbacks.
 * Tests check the edited BuildingData in the editor's own Data, in the D04 output after Apply
 * Changes, or in the V01 report downstream. The tests sit in the "Global" xUnit collection, so
 * they run one after another over shared HeadlessPlatform lists such as OpenWindows and Messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalviZo.Components;
using DalviZo.Data;
using DalviZo.UI;
using Eto.Drawing;
using Eto.Forms;
using Eto.Headless;
using Grasshopper.Kernel;
using Xunit;

namespace DalviZo.Tests.UI
{
    /// <summary>
    /// Opens the Layout Editor from D04 on a generated building (I04 → D04 Open=True → V01) and acts on its
    /// window as a user does. The canvas is never sized, so it keeps zoom 1 and no pan: world (x, y) mm is
    /// screen (x, -y). Grids X1..X3 and Y1..Y3 lie at 0, 7200, 14400; levels 1F, 2F, RF.
    /// </summary>
    sealed class LayoutEditorSession : IDisposable
    {
        public readonly GH_Document Doc = new GH_Document();
        /// <summary>
        /// Lay's Data output feeds Val, so each solution after Apply Changes refreshes the
        /// validator's Report.
        /// </summary>
        public readonly Comp_D04_LayoutEditor Lay;
        public readonly Comp_V01_BuildingDataValidator Val;
        /// <summary>
        /// The form edits this same object: a Place shows up in Data's Layout lists before Apply
        /// Changes.
        /// </summary>
        public readonly BuildingData Data;
        public readonly LayoutEditorForm Form;
        public readonly LayoutCanvas Canvas;

        public LayoutEditorSession()
        {
            HeadlessPlatform.Setup();
            var gen = GhSolve.Add<Comp_I04_GenerateBuildingInformation>(Doc, ("BuildingDefinition", "Office, 2F, 2x2"));
            Lay = GhSolve.Add<Comp_D04_LayoutEditor>(Doc, ("Open", true));
            Val = GhSolve.Add<Comp_V01_BuildingDataValidator>(Doc);
            GhSolve.Wire(gen, "BuildingData", Lay, "Data");
            GhSolve.Wire(Lay, "Data", Val, "Data");
            Doc.NewSolution(false);
            Data = (BuildingData)GhSolve.Out1(Lay, "Data");
            // Last picks the newest LayoutEditorForm in case earlier ones are still listed.
            Form = HeadlessPlatform.OpenWindows.OfType<LayoutEditorForm>().Last();
            Canvas = Form.Children.OfType<LayoutCanvas>().Single();
        }

        /// <summary>
        /// Each drop-down is found by an item key only it holds: the category list by Column, the
        /// floor list by RF, the grid list by X1.
        /// </summary>
        DropDown Drop(string key) => Form.Children.OfType<DropDown>().First(d => d.Items.Any(i => i.Key == key));
        public string Category { set => Drop("Column").SelectedKey = value; }
        public string Floor { set => Drop("RF").SelectedKey = value; }
        public string Grid { set => Drop("X1").SelectedKey = value; }
        /// <summary>
        /// Sets the first combo box's text, the type ID that Place gives a new member.
        /// </summary>
        public string TypeId { set => Form.Children.OfType<ComboBox>().First().Text = value; }
        public Button Button(string text) => Form.Children.OfType<Button>().First(b => b.Text == text);
        public void Press(string text) => Button(text).PerformClick();
        /// <summary>
        /// Status is the first label in the container that holds Apply Changes, where the editor
        /// writes messages such as "Member selected.".
        /// </summary>
        public string Status => ((Container)Button("Apply Changes").Parent).Children.OfType<Label>().First().Text;

        /// <summary>The text box under the label of that text in the parameter panel.</summary>
        public TextBox Param(string label)
        {
            var all = Form.Children.ToList();
            // If no label has that text, FindIndex gives -1 and Skip(-1) skips nothing, so the
            // first text box on the form is returned instead.
            return all.Skip(all.FindIndex(c => c is Label l && l.Text == label)).OfType<TextBox>().First();
        }

        public void Click(double x, double y, MouseButtons button = MouseButtons.Primary)
        {
            // World mm becomes screen by negating y, valid at zoom 1 with no pan. A down and an up
            // at the same point make one click with no drag.
            var at = new PointF((float)x, (float)-y);
            var cb = HeadlessPlatform.Callback<Control.ICallback>(Canvas);
            cb.OnMouseDown(Canvas, new MouseEventArgs(button, Keys.None, at));
            cb.OnMouseUp(Canvas, new MouseEventArgs(button, Keys.None, at));
        }

        /// <summary>Clicks a segment of the mode or view switch: the platform selects it and reports the change.</summary>
        public void Segment(string text)
        {
            var seg = Form.Children.OfType<SegmentedButton>().First(s => s.Items.Any(i => i.Text == text));
            seg.SelectedIndex = seg.Items.IndexOf(seg.Items.First(i => i.Text == text));
            HeadlessPlatform.Callback<SegmentedButton.ICallback>(seg).OnSelectedIndexesChanged(seg, EventArgs.Empty);
        }

        /// <summary>
        /// Only KeyDown is sent, and to the canvas, so this covers keys the canvas handles itself;
        /// menu shortcuts go through Shortcut.
        /// </summary>
        public void Key(Keys key) =>
            HeadlessPlatform.Callback<Control.ICallback>(Canvas).OnKeyDown(Canvas, new KeyEventArgs(key, KeyEventType.KeyDown));

        /// <summary>Does what the platform does for a menu shortcut: clicks the menu item bound to it.</summary>
        public void Shortcut(Keys keys) => Items(Form.Menu.Items).First(m => m.Shortcut == keys).PerformClick();

        /// <summary>
        /// Flattens the menu tree depth-first: each item, then the items under it when it is a
        /// ButtonMenuItem, so Shortcut finds bindings in submenus. First throws if no item carries
        /// the keys.
        /// </summary>
        static IEnumerable<MenuItem> Items(IEnumerable<MenuItem> items) =>
            items.SelectMany(m => new[] { m }.Concat(m is ButtonMenuItem b ? Items(b.Items) : Enumerable.Empty<MenuItem>()));

        public void Paint()
        {
            // Renders the canvas once into an 800 x 600 bitmap via OnPaint. Tests call this after
            // edits so the drawing code runs over each new member and any exception fails the
            // test.
            var bitmap = new Bitmap(800, 600, PixelFormat.Format32bppRgba);
            HeadlessPlatform.Callback<Drawable.ICallback>(Canvas).OnPaint(Canvas, new PaintEventArgs(new Graphics(bitmap), new RectangleF(0, 0, 800, 600)));
        }

        public void Dispose()
        {
            // Clears a preset message-box answer so it does not carry into the next test, then
            // closes the form.
            HeadlessPlatform.MessageBoxAnswer = null;
            Form.Close();
        }
    }

    [Collection("Global")]
    public class LayoutEditorTests
    {
        [Fact]
        public void PlacedMovedAndDeletedMembersReachTheOutputAndTheValidatorAfterApply()
        {
            using var ed = new LayoutEditorSession();
            var before = (string)GhSolve.Out1(ed.Val, "Report"); // 1F columns carry no beam yet

            // Places a column in the default Column category on RF: the click 150 mm and 100 mm
            // off X2-Y2 snaps to it, and the column gets the SC_Auto type ID checked below.
            ed.Floor = "RF";
            ed.Click(7350, 7100); // near X2-Y2: snaps to it
            ed.Press("Place");
            ed.Category = "MainBeam";
            ed.Floor = "1F";
            // Two clicks give the main beam's ends: (120, -90) snaps to X1-Y1 and (7200, 60) to
            // X2-Y1.
            ed.Click(120, -90);
            ed.Click(7200, 60);
            ed.Press("Place");
            ed.Category = "Column";
            // In Edit mode a click selects the member under it instead of picking a point. Update
            // then moves the member with the new Offset_X, and Delete removes the one clicked
            // next.
            ed.Segment("✎ Edit");
            ed.Click(14400, 14400);
            ed.Param("Offset_X (mm)").Text = "500";
            ed.Press("Update"); // moves the 1F column at X3-Y3
            ed.Click(0, 14400);
            ed.Press("Delete"); // the 1F column at X1-Y3
            ed.Paint();
            // Only Apply Changes pushes the edits to D04's output and on to the validator. The
            // Info text shows the window stayed open, and a title without " *" shows nothing is
            // left unapplied.
            ed.Press("Apply Changes");

            var data = (BuildingData)GhSolve.Out1(ed.Lay, "Data");
            Assert.Contains(data.Layout_Column, c => c.Floor == "RF" && c.Grid_Intersection == "X2-Y2" && c.Type_ID == "SC_Auto");
            Assert.Contains(data.Layout_MainBeam, b => b.Floor == "1F" && b.Start_Grid == "X1-Y1" && b.End_Grid == "X2-Y1" && b.Type_ID == "G_Auto");
            Assert.Contains(data.Layout_Column, c => c.Floor == "1F" && c.Grid_Intersection == "X3-Y3" && c.Offset_X == 500);
            Assert.DoesNotContain(data.Layout_Column, c => c.Floor == "1F" && c.Grid_Intersection == "X1-Y3");
            var report = (string)GhSolve.Out1(ed.Val, "Report");
            Assert.Contains("Column at 'X1-Y1' (Floor=1F)", before);
            Assert.DoesNotContain("Column at 'X1-Y1' (Floor=1F)", report);   // the new beam holds it
            Assert.Contains("(1F) に柱がありません: 2F/X1-Y3→X2-Y3", report); // the deleted column held this 2F beam
            Assert.Equal("Layout Editor is already open", GhSolve.Out1(ed.Lay, "Info"));
            Assert.DoesNotContain(" *", ed.Form.Title);
        }

        [Fact]
        public void TheWindowHoldsTheFileMarkerUntilOpenTurnsFalse()
        {
            HeadlessPlatform.Setup();
            // A fresh temp path per run. The editor keeps file + ".gh-editing" while open and
            // removes it when Open turns false.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mbp.json");
            var doc = new GH_Document();
            var gen = GhSolve.Add<Comp_I04_GenerateBuildingInformation>(doc, ("BuildingDefinition", "Office, 2F, 2x2"));
            var lay = GhSolve.Add<Comp_D04_LayoutEditor>(doc, ("Open", true), ("File", file));
            GhSolve.Wire(gen, "BuildingData", lay, "Data");
            doc.NewSolution(false);
            var form = HeadlessPlatform.OpenWindows.OfType<LayoutEditorForm>().Last();
            Assert.True(File.Exists(file + ".gh-editing"));

            GhSolve.Input(lay, "Open").SetPersistentData(false);
            doc.NewSolution(false);
            Assert.DoesNotContain(form, HeadlessPlatform.OpenWindows);
            Assert.False(File.Exists(file + ".gh-editing"));
            Assert.Equal("Layout Editor closed", GhSolve.Out1(lay, "Info"));
            // Once closed, D04 passes its input through as the very object the generator produced.
            Assert.Same(GhSolve.Out1(gen, "BuildingData"), GhSolve.Out1(lay, "Data"));
        }

        [Fact]
        public void EveryCategoryIsPlacedAndPaintedInPlanAndElevation()
        {
            using var ed = new LayoutEditorSession();
            // Load catalog entries and an offset X3-Y3 node are set before UpdateData, so the load
            // categories have catalog entries and painting covers a moved node.
            ed.Data.Catalog_PointLoad = new List<PointLoadCatalog> { new PointLoadCatalog { Load_ID = "PL1" } };
            ed.Data.Catalog_LineLoad = new List<LineLoadCatalog> { new LineLoadCatalog { Load_ID = "LL1" } };
            ed.Data.Grid_Nodes = new List<GridNode> { new GridNode { X_Label = "X3", Y_Label = "Y3", Offset_X = 400, Offset_Y = -300 } };
            ed.Form.UpdateData(ed.Data);
            ed.Floor = "1F";
            // Each step holds a category, a floor and flat x, y click pairs: one point, two end
            // points or one cell, and none for WallOpening and the beam loads.
            var steps = new (string Category, string Floor, double[] Clicks)[]
            {
                ("Post", "1F", new double[] { 7200, 7200 }), ("Wall", "1F", new double[] { 0, 0, 0, 7200 }),
                ("Brace", "1F", new double[] { 7200, 0, 14400, 0 }), ("Slab", "1F", new double[] { 3600, 3600 }),
                ("CantileverSlab", "1F", new double[] { 10000, 3600 }), ("SecondaryBeam", "1F", new double[] { 3600, 3600 }),
                ("TertiaryBeam", "1F", new double[] { 3600, 3600 }), ("MatFoundation", "1F", new double[] { 3600, 10000 }),
                ("IsolatedFoundation", "1F", new double[] { 14400, 14400 }), ("Pile", "1F", new double[] { 14400, 7200 }),
                ("StripFoundation", "1F", new double[] { 0, 14400, 7200, 14400 }), ("CantileverBeam", "1F", new double[] { 14400, 0 }),
                ("WallOpening", "1F", new double[0]), ("BeamPointLoad", "2F", new double[0]), ("BeamLineLoad", "2F", new double[0]),
            };
            foreach (var (category, floor, clicks) in steps)
            {
                // Reflection reads the matching Layout_ list; a null list counts as 0 before the
                // first Place.
                var list = (IList)typeof(BuildingData).GetProperty("Layout_" + category).GetValue(ed.Data);
                int before = list?.Count ?? 0;
                ed.Category = category;
                ed.Floor = floor;
                // Type ID is set only when the combo box is visible for that category.
                if (ed.Form.Children.OfType<ComboBox>().First().Visible) ed.TypeId = category + "_T";
                if (category == "BeamLineLoad") ed.Param("Range_End (mm)").Text = "2000";
                for (int i = 0; i < clicks.Length; i += 2) ed.Click(clicks[i], clicks[i + 1]);
                ed.Press("Place");
                // The failure message carries the status label, so a refused placement says why.
                Assert.True(before + 1 == ((IList)typeof(BuildingData).GetProperty("Layout_" + category).GetValue(ed.Data)).Count, category + ": " + ed.Status);
                ed.Paint();
            }
            foreach (var floor in new[] { "1F", "2F", "RF" }) { ed.Floor = floor; ed.Paint(); }

            // CommonModifier is the platform's main modifier key; with E it switches the canvas to
            // elevation.
            ed.Shortcut(Application.Instance.CommonModifier | Keys.E);
            Assert.Equal(LayoutCanvas.ViewMode.Elevation, ed.Canvas.CurrentViewMode);
            foreach (var grid in new[] { "X1", "X2", "X3", "Y1", "Y2", "Y3" }) { ed.Grid = grid; ed.Paint(); }
            ed.Category = "Brace";
            ed.TypeId = "BR";
            ed.Click(14400, 4000); // Y3 elevation: X3 at 2F
            ed.Click(7200, 8000);  // X2 at RF
            ed.Press("Place");
            // The brace spans X3 at 2F to X2 at RF on grid Y3 and is recorded with Floor 2F.
            Assert.Contains(ed.Data.Layout_Brace, b => b.Floor == "2F" && b.Start_Grid == "X3-Y3" && b.End_Grid == "X2-Y3");
            ed.Paint();
        }

        [Fact]
        public void UndoAndRedoStepThroughPlaceMoveAndDelete()
        {
            using var ed = new LayoutEditorSession();
            // Reads the RF column at X1-Y1, or null when absent, after each undo or redo.
            Func<LayoutColumn> placed = () => ed.Data.Layout_Column.SingleOrDefault(c => c.Floor == "RF" && c.Grid_Intersection == "X1-Y1");
            ed.Floor = "RF";
            ed.Click(0, 0);
            ed.Press("Place");
            ed.Segment("✎ Edit");
            ed.Click(0, 0);
            ed.Param("Offset_X (mm)").Text = "500";
            ed.Press("Update"); // moves it 500 mm off its grid point
            // Delete on the canvas prompts first; the headless platform records the prompt text in
            // Messages.
            ed.Key(Keys.Delete);
            Assert.Contains("Confirm Delete: Delete the selected member?", HeadlessPlatform.Messages);
            Assert.Null(placed());
            // " *" in the title marks edits not yet applied.
            Assert.EndsWith(" *", ed.Form.Title);

            var undo = Application.Instance.CommonModifier | Keys.Z;
            var redo = Application.Instance.CommonModifier | Keys.Y;
            // Menu shortcuts and buttons step through the same history: move, then place, are
            // undone in reverse order. Undo disables once nothing is left to undo.
            ed.Shortcut(undo);
            Assert.Equal(500, placed().Offset_X);
            ed.Shortcut(undo);
            Assert.Equal(0, placed().Offset_X);
            ed.Press("↩ Undo");
            Assert.Null(placed());
            Assert.False(ed.Button("↩ Undo").Enabled);
            // Redo replays place, move and delete in order, and disables at the end of the
            // history.
            ed.Shortcut(redo);
            Assert.Equal(0, placed().Offset_X);
            ed.Press("↪ Redo");
            Assert.Equal(500, placed().Offset_X);
            ed.Shortcut(redo);
            Assert.Null(placed());
            Assert.False(ed.Button("↪ Redo").Enabled);
        }

        [Fact]
        public void ACopyTakesTheValuesOfTheMemberClickedFirst()
        {
            using var ed = new LayoutEditorSession();
            ed.Category = "Post";
            ed.Floor = "1F";
            ed.TypeId = "P1";
            ed.Param("Rotation (°)").Text = "30";
            ed.Click(7200, 7200);
            ed.Press("Place");
            ed.TypeId = "P2";
            ed.Param("Rotation (°)").Text = "0";

            ed.Click(7200, 7200); // selects the post: its values fill the fields
            ed.Click(0, 7200);
            // The copy at X1-Y2 takes P1 and 30° from the selected post, not the P2 and 0 typed
            // before the selection.
            ed.Press("Place");
            Assert.Contains(ed.Data.Layout_Post, p => p.Grid_Intersection == "X1-Y2" && p.Type_ID == "P1" && p.Rotation == 30);
            Assert.Equal(2, ed.Data.Layout_Post.Count);
        }

        [Fact]
        public void HarmlessMistakesAreRefusedAndTheDataStays()
        {
            using var ed = new LayoutEditorSession();
            ed.Data.Catalog_LineLoad = new List<LineLoadCatalog> { new LineLoadCatalog { Load_ID = "LL1" } };
            // A JSON snapshot taken now is compared at the end, so none of the refused actions may
            // change any field.
            string before = Newtonsoft.Json.JsonConvert.SerializeObject(ed.Data);

            ed.Category = "MainBeam";
            ed.Floor = "1F";
            ed.Click(0, 0);
            // With the same start and end, Place stays disabled and no beam can be made.
            ed.Click(30, 20); // snaps back onto the start
            Assert.Equal("Start and end points are the same.", ed.Status);
            Assert.False(ed.Button("Place").Enabled);

            ed.Category = "BeamLineLoad";
            ed.Floor = "2F";
            ed.Press("Place"); // range 0 to 0
            Assert.Contains(HeadlessPlatform.Messages, m => m.StartsWith("Cannot Place Load: Range_End (0) must be greater than Range_Start (0)."));

            ed.Shortcut(Application.Instance.CommonModifier | Keys.E); // area members have no place in elevation
            ed.Category = "MatFoundation";
            ed.Click(3600, 2000);
            Assert.Equal("Invalid grid position.", ed.Status);

            Assert.Equal(before, Newtonsoft.Json.JsonConvert.SerializeObject(ed.Data));
            // Refusals add no undo entry either, so the history stays empty.
            Assert.False(ed.Button("↩ Undo").Enabled);
        }

        [Fact]
        public void FilterAndShortcutsActOnTheCanvas()
        {
            // Not in a using block: Dispose is called by hand at the end, so the filter window's
            // closing can be checked after it.
            var ed = new LayoutEditorSession();
            var ctrl = Application.Instance.CommonModifier;
            ed.Shortcut(ctrl | Keys.F);
            var filter = HeadlessPlatform.OpenWindows.OfType<LayoutFilterForm>().Last();
            // The filter window's last drop-down is its floor choice. Setting it filters the
            // canvas at once and shows a clear button labelled with the floor.
            filter.Children.OfType<DropDown>().Last().SelectedKey = "2F";
            Assert.Equal("2F", ed.Canvas.FilterFloor);
            Assert.Equal("Filter: 2F  ✕", ed.Button("Filter: 2F  ✕").Text);

            ed.Key(Keys.D2);
            ed.Floor = "1F";
            // While filtered to 2F, a click on 1F selects nothing, so Update stays disabled.
            ed.Click(0, 0); // the 1F column there is filtered out
            Assert.False(ed.Button("Update").Enabled);
            ed.Floor = "2F";
            ed.Click(0, 0);
            Assert.Equal("Member selected.", ed.Status);
            Assert.True(ed.Button("Update").Enabled);

            // Ctrl+Shift+F clears the filter and hides the filter button.
            ed.Shortcut(ctrl | Keys.Shift | Keys.F);
            Assert.Null(ed.Canvas.FilterFloor);
            Assert.False(ed.Form.Children.OfType<Button>().Any(b => b.Text.StartsWith("Filter:") && b.Visible));
            // Escape drops the selection; the CommonModifier+1 shortcut then brings the Place
            // button back.
            ed.Key(Keys.Escape);
            Assert.False(ed.Button("Update").Enabled);
            ed.Shortcut(ctrl | Keys.D1);
            Assert.True(ed.Button("Place").Visible);
            // F1 opens the shortcut list window.
            ed.Shortcut(Keys.F1);
            Assert.Contains(HeadlessPlatform.OpenWindows, w => w is ShortcutListForm);
            ed.Dispose();
            Assert.DoesNotContain(filter, HeadlessPlatform.OpenWindows); // closing the editor closes its filter window
        }
    }
}
