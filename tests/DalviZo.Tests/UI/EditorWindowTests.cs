/*
 * Each test drives one editor window through the EditorWindow helpers. Open builds a document,
 * feeds the generated "Office, 2F, 2x2" building into the editor and solves it, then hands back
 * the single new window. The test then edits cells and fields and clicks buttons as a user would,
 * and reads results from the component's Data output, mostly after an Apply. A dialog is answered
 * by arming OnNext before the click that shows it, because the handler must already be subscribed
 * when the window appears. Every test ends with Close, which sets Open to false and re-solves so
 * the component closes its window.
 */
using System.Linq;
using DalviZo.Components;
using DalviZo.UI;
using Eto.Forms;
using Xunit;
using static DalviZo.Tests.UI.EditorWindow;

namespace DalviZo.Tests.UI
{
    /// <summary>
    /// xUnit runs tests that share a named collection one at a time. That matters here because
    /// HeadlessPlatform's DialogAnswer, Messages, WindowShown and open windows are static and
    /// shared by every test.
    /// </summary>
    [Collection("Global")]
    public class EditorWindowTests
    {
        [Fact]
        public void GridsEditorRenamesALabelWithItsLayoutReferences()
        {
            var (editor, w) = Open<Comp_D06_GridsEditor, GridsEditorForm>();
            var grid = All(w).OfType<GridView>().Single();

            // Armed before both the edit and the Apply, so it is subscribed whichever of them
            // raises the prompt. It answers only the first Dialog<DialogResult> shown, then
            // detaches.
            OnNext<Dialog<DialogResult>>(d => Button(d, "Yes, update layout").PerformClick());
            // Renames row 0's label to XA. The assertions expect grid 0 to carry XA, no layout
            // column to keep an "X1-" intersection, and some to start with "XA-", so the layout
            // references were renamed along with the grid.
            EditCell(grid, 0, 1, "XA");
            Button(w, "Apply").PerformClick();

            var data = Output(editor);
            Assert.Equal("XA", data.Grids[0].Label);
            Assert.Contains(data.Layout_Column, c => c.Grid_Intersection.StartsWith("XA-"));
            Assert.DoesNotContain(data.Layout_Column, c => c.Grid_Intersection.StartsWith("X1-"));
            // Apply re-solves the component while its window stays open, so Info reports the
            // window as already open.
            Assert.Equal("Grids Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void LevelsEditorAppliesAStoryHeight()
        {
            var (editor, w) = Open<Comp_D07_LevelsEditor, LevelsEditorForm>();

            // Sets row 1, column 2 to 3500. The next assertion shows the output still holds 4000
            // until Apply is clicked.
            EditCell(All(w).OfType<GridView>().Single(), 1, 2, "3500");
            Assert.Equal(4000, Output(editor).Levels[1].Height);
            Button(w, "Apply").PerformClick();

            var levels = Output(editor).Levels;
            Assert.Equal(3500, levels[1].Height);
            // The test expects level 2's Distance to follow the changed height: 3500 plus level
            // 2's own Height.
            Assert.Equal(3500 + levels[2].Height, levels[2].Distance);
            Assert.Equal("Levels Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void BuildingFrameEditorAppliesMetadata()
        {
            var (editor, w) = Open<Comp_D09_BuildingFrameEditor, BuildingFrameEditorForm>();

            // Kept so the Undo below can be checked against the value before the Apply.
            var before = Output(editor).Metadata.Project_Name;
            // Field takes the first TextBox after the label "Project_Name:".
            Field<TextBox>(w, "Project_Name:").Text = "Tower A";
            Button(w, "Apply Active Tab").PerformClick();

            // Apply Active Tab writes the edited field into the output.
            Assert.Equal("Tower A", Output(editor).Metadata.Project_Name);
            Button(w, "↩ Undo").PerformClick(); // the history outlives the Apply's own re-solve
            Assert.Equal(before, Output(editor).Metadata.Project_Name);
            Assert.Equal("Building Frame Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void LoadSettingEditorAppliesALoadValue()
        {
            var (editor, w) = Open<Comp_D08_LoadSettingEditor, LoadSettingEditorForm>();
            // The Legacy tab is found by its caption, and its controls are searched within that
            // page only.
            var legacy = w.Children.OfType<TabPage>().Single(p => p.Text == "Legacy (deprecated)");

            var before = Output(editor).Load_Settings[1].DL;
            // Selecting index 1 in the list loads entry 1 into the fields, so the DL edit lands on
            // Load_Settings[1].
            legacy.Children.OfType<ListBox>().Single().SelectedIndex = 1;
            Field<TextBox>(legacy, "DL:").Text = "1.5";
            Button(w, "Apply Changes").PerformClick();

            Assert.Equal(1.5, Output(editor).Load_Settings[1].DL);
            Button(w, "↩ Undo").PerformClick(); // one Undo reverts the Apply, after its re-solve
            Assert.Equal(before, Output(editor).Load_Settings[1].DL);
            Assert.Equal("Load Setting Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void CatalogEditorRenamesATypeIdWithItsLayoutReferences()
        {
            var (editor, w) = Open<Comp_D03_CatalogEditor, CatalogEditorForm>();
            var column = w.Children.OfType<TabPage>().First(p => p.Text == "Column");

            column.Children.OfType<ListBox>().First().SelectedIndex = 0;
            // Entry 0 was selected first, so the new Type_ID goes to Catalog_Column[0].
            Field<TextBox>(column, "Type_ID").Text = "SC_1";
            // "Yes, update layout" makes the rename cascade. The Assert.All below expects every
            // Layout_Column row to carry SC_1 afterwards.
            OnNext<Dialog<DialogResult>>(d => Button(d, "Yes, update layout").PerformClick());
            Button(w, "Apply Changes").PerformClick();

            var data = Output(editor);
            Assert.Equal("SC_1", data.Catalog_Column[0].Type_ID);
            Assert.All(data.Layout_Column, c => Assert.Equal("SC_1", c.Type_ID));
            Assert.Equal("Catalog Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void DataEditorAppliesACellEditDownstream()
        {
            var (editor, w) = Open<Comp_D01_UIDataEditor, DataEditorForm>();
            // A validator is added to the same document, wired to the editor's Data and solved, so
            // it sees whatever the editor outputs.
            var validator = GhSolve.Add<Comp_V01_BuildingDataValidator>(editor.OnPingDocument());
            GhSolve.Wire(editor, "Data", validator, "Data");
            editor.OnPingDocument().NewSolution(false);
            var grid = All(w).OfType<GridView>().Single();

            // The drop-down picks the category that the single grid shows.
            All(w).OfType<DropDown>().Single().SelectedValue = "Column";
            EditCell(grid, 0, Column(grid, "Type_ID"), "NOPE");
            // No errors yet, because the cell edit has not reached the validator before Apply.
            Assert.Equal(0, GhSolve.Out1(validator, "ErrorCount"));
            Button(w, "Apply Changes").PerformClick();

            Assert.Equal("NOPE", Output(editor).Layout_Column[0].Type_ID);
            // The data editor's Info text differs in wording from the other editors'.
            Assert.Equal("Editor window already open", GhSolve.Out1(editor, "Info"));
            // The validator's Report mentions the new value, showing that Apply re-solved the
            // downstream component.
            Assert.Contains("NOPE", (string)GhSolve.Out1(validator, "Report"));

            // A snapshot taken before the delete; the expected result is this sequence without
            // index 1.
            var columns = Output(editor).Layout_Column.ToList();
            Select(grid, 1);
            // Delete Data removes the selected row, and the following Apply publishes the change.
            Button(w, "Delete Data").PerformClick();
            Button(w, "Apply Changes").PerformClick();
            Assert.Equal(columns.Where((c, i) => i != 1), Output(editor).Layout_Column);
            Close(editor);
        }

        [Fact]
        public void DeletingAGridLabelCascadesOnlyWhenAsked()
        {
            var (editor, w) = Open<Comp_D06_GridsEditor, GridsEditorForm>();
            var grid = All(w).OfType<GridView>().Single();

            // Row 2 is deleted together with its layout data, then row 1 is deleted as a grid
            // only. Each OnNext is armed just before its own Delete click because the handler
            // detaches after one dialog.
            Select(grid, 2);
            OnNext<Dialog<DialogResult>>(d => Button(d, "Delete grid + layout data").PerformClick());
            Button(w, "Delete").PerformClick();
            Select(grid, 1);
            OnNext<Dialog<DialogResult>>(d => Button(d, "Delete grid only (not recommended)").PerformClick());
            Button(w, "Delete").PerformClick();
            Button(w, "Apply").PerformClick();

            var data = Output(editor);
            // X2 and X3 are gone from the labels. References to X3 vanish from columns and main
            // beams, while columns at X2 remain because only the grid was deleted there.
            Assert.Equal(new[] { "X1", "Y1", "Y2", "Y3" }, data.Grids.Select(g => g.Label));
            Assert.DoesNotContain(data.Layout_Column, c => c.Grid_Intersection.StartsWith("X3-"));
            Assert.DoesNotContain(data.Layout_MainBeam, b => b.Start_Grid.StartsWith("X3-") || b.End_Grid.StartsWith("X3-"));
            Assert.Contains(data.Layout_Column, c => c.Grid_Intersection.StartsWith("X2-"));
            Close(editor);
        }

        [Fact]
        public void UndoAndRedoStepThroughCellEdits()
        {
            var (grids, gw) = Open<Comp_D06_GridsEditor, GridsEditorForm>();
            var gridView = All(gw).OfType<GridView>().Single();
            // Row 1, column 2 goes from 7200 to 5000. Undo and Redo are checked through CellText,
            // which reads the cell's binding, before any Apply.
            EditCell(gridView, 1, 2, "5000");
            Button(gw, "Undo").PerformClick();
            Assert.Equal("7200", CellText(gridView, 1, 2));
            Button(gw, "Redo").PerformClick();
            Assert.Equal("5000", CellText(gridView, 1, 2));
            Button(gw, "Apply").PerformClick();
            Assert.Equal(5000, Output(grids).Grids[1].Span);
            Close(grids);

            var (editor, w) = Open<Comp_D01_UIDataEditor, DataEditorForm>();
            var grid = All(w).OfType<GridView>().Single();
            All(w).OfType<DropDown>().Single().SelectedValue = "Column";
            // In the data editor the output shows the undone value (0) and the redone value (45)
            // with no Apply click in between.
            EditCell(grid, 0, Column(grid, "Rotation"), "45");
            Button(w, "Undo").PerformClick();
            Assert.Equal(0, Output(editor).Layout_Column[0].Rotation);
            Button(w, "Redo").PerformClick();
            Assert.Equal(45, Output(editor).Layout_Column[0].Rotation);
            Close(editor);
        }

        [Fact]
        public void DataEditorRedoesAnAddedRowAndDropsItsHistoryWhenTheRowsAreReplaced()
        {
            // A unique temporary path keeps runs apart, and the CSV shares the workbook's name.
            var xlsx = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"editor-{System.Guid.NewGuid():N}.xlsx");
            var csv = System.IO.Path.ChangeExtension(xlsx, ".csv");
            // The workbook is written from a freshly generated building, so the editor opens from
            // a file through its "Path" input rather than "File".
            DalviZo.Core.MB_ExcelWriter.CreateNewFromTemplate((DalviZo.Data.BuildingData)GhSolve.Out1(GhSolve.Solve<Comp_I04_GenerateBuildingInformation>(("BuildingDefinition", "Office, 2F, 2x2")), "BuildingData"), xlsx);
            var (editor, w) = Open<Comp_D01_UIDataEditor, DataEditorForm>(xlsx, "Path");
            All(w).OfType<DropDown>().Single().SelectedValue = "Column";
            int Rows() => Output(editor).Layout_Column.Count;
            int count = Rows();
            // The same answer serves both file dialogs: Export writes this CSV and Import later
            // reads it back.
            Eto.Headless.HeadlessPlatform.DialogAnswer = d => { ((FileDialog)d).FileName = csv; return DialogResult.Ok; };
            try
            {
                // Exporting first gives Import CSV a file to load at the end.
                Button(w, "Export CSV").PerformClick();
                Button(w, "Add Data").PerformClick();
                Button(w, "Undo").PerformClick();
                Assert.Equal(count, Rows());
                Button(w, "Redo").PerformClick();
                Assert.Equal(count + 1, Rows());

                Button(w, "Undo").PerformClick();
                // Reset to Initial replaces the rows after the Undo, so the Redo that follows has
                // nothing to redo and the count stays unchanged.
                Button(w, "Reset to Initial").PerformClick();
                Button(w, "Redo").PerformClick();
                Assert.Equal(count, Rows());

                Button(w, "Add Data").PerformClick();
                Button(w, "Undo").PerformClick();
                // Import CSV replaces the rows the same way, so the pending Redo of the added row
                // is dropped.
                Button(w, "Import CSV").PerformClick();
                Button(w, "Redo").PerformClick();
                Assert.Equal(count, Rows());
            }
            finally
            {
                // Clears the shared dialog answer so later tests in the collection see real
                // dialogs, then closes the window and removes both files.
                Eto.Headless.HeadlessPlatform.DialogAnswer = null;
                Close(editor);
                System.IO.File.Delete(xlsx);
                System.IO.File.Delete(csv);
            }
        }

        [Fact]
        public void DataEditorRevalidatesSortsAndSearchesEditedRows()
        {
            // SpinUntil polls for up to 20000 ms and returns false on timeout, so a validation
            // that never settles fails the Assert.True instead of hanging.
            bool Until(System.Func<bool> done) => System.Threading.SpinWait.SpinUntil(done, 20000); // the edit's background validation
            var (editor, w) = Open<Comp_D01_UIDataEditor, DataEditorForm>();
            var grid = All(w).OfType<GridView>().Single();
            var apply = Button(w, "Apply Changes");
            All(w).OfType<DropDown>().Single().SelectedValue = "Column";
            int at = Column(grid, "Grid_Intersection"), typeId = Column(grid, "Type_ID");
            // Row 1's own intersection, kept so the duplicate can be undone later.
            var own = CellText(grid, 1, at);

            // Fixing one of two duplicate rows clears the error of the other
            EditCell(grid, 1, at, CellText(grid, 0, at));
            // Copying row 0's intersection into row 1 creates a duplicate, which disables Apply.
            Assert.True(Until(() => !apply.Enabled));
            EditCell(grid, 0, typeId, "");
            // Three errors are expected here: the two duplicate rows plus the empty Type_ID.
            Assert.True(Until(() => apply.ToolTip.StartsWith("3 error")));
            EditCell(grid, 1, at, own);
            // Restoring row 1 clears the duplicate on both rows, leaving only the empty Type_ID
            // error.
            Assert.True(Until(() => apply.ToolTip.StartsWith("1 error")));

            // A column of numbers and texts sorts with the numbers first
            EditCell(grid, 1, typeId, "5");
            // The header click goes through the platform callback, as a real click would. "5"
            // ending up first shows the numbers sorting ahead of the texts.
            Eto.Headless.HeadlessPlatform.Callback<Grid.ICallback>(grid).OnColumnHeaderClick(grid, new GridColumnEventArgs(grid.Columns[typeId]));
            Assert.Equal("5", CellText(grid, 0, typeId));

            // An edited floor is found by the search
            EditCell(grid, 2, Column(grid, "Floor"), "9F");
            // The floor search field filters the grid, and the count is polled until exactly the
            // edited row remains.
            Field<TextBox>(w, "Floor:").Text = "9F";
            Assert.True(Until(() => grid.DataStore.Count() == 1));
            Close(editor);
        }

        [Fact]
        public void BulkEditSetsAFieldOnTheSelectedRowsAndUndoes()
        {
            var (editor, w) = Open<Comp_D01_UIDataEditor, DataEditorForm>();
            var grid = All(w).OfType<GridView>().Single();
            All(w).OfType<DropDown>().Single().SelectedValue = "Column";

            // Rows 0 and 1 are selected. The dialog handler then picks Rotation, types 90 and
            // confirms.
            Select(grid, 0, 1);
            OnNext<BulkEditDialog>(d =>
            {
                All(d).OfType<DropDown>().Single().SelectedValue = "Rotation";
                All(d).OfType<TextBox>().Single().Text = "90";
                Button(d, "OK").PerformClick();
            });
            Button(w, "Bulk Edit").PerformClick();
            Button(w, "Apply Changes").PerformClick();

            var columns = Output(editor).Layout_Column;
            // Only the two selected rows change; row 2 keeps 0.
            Assert.Equal(new double[] { 90, 90, 0 }, columns.Take(3).Select(c => c.Rotation));
            Button(w, "Undo").PerformClick();
            // columns is not read from Output again, so this assertion sees the Undo through the
            // list obtained after Apply. It also expects every row to be back at 0.
            Assert.All(columns, c => Assert.Equal(0, c.Rotation));
            Button(w, "Redo").PerformClick();
            Assert.Equal(new double[] { 90, 90, 0 }, columns.Take(3).Select(c => c.Rotation));
            Close(editor);
        }

        [Fact]
        public void EditingLockMarkerStaysWhileTheWindowIsOpen()
        {
            // A unique temporary project path; the editors mark it with a file of the same name
            // plus ".gh-editing".
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"lock-{System.Guid.NewGuid():N}.mbp.json");
            var marker = file + ".gh-editing";
            // For each editor type, the marker must exist while the window is open and be gone
            // after Close. The type name labels any failure.
            void Check<T, W>() where T : Grasshopper.Kernel.GH_Component, new() where W : Window
            {
                var (editor, _) = Open<T, W>(file);
                Assert.True(System.IO.File.Exists(marker), typeof(T).Name);
                Close(editor);
                Assert.False(System.IO.File.Exists(marker), typeof(T).Name);
            }
            Check<Comp_D03_CatalogEditor, CatalogEditorForm>();
            Check<Comp_D06_GridsEditor, GridsEditorForm>();
            Check<Comp_D07_LevelsEditor, LevelsEditorForm>();
            Check<Comp_D08_LoadSettingEditor, LoadSettingEditorForm>();
            Check<Comp_D09_BuildingFrameEditor, BuildingFrameEditorForm>();
        }

        [Fact]
        public void EmptyOrDuplicatedGridLabelsAndLevelNamesAreRefused()
        {
            string Refused(Window w, string apply)
            {
                // Messages that already existed are skipped. Single then requires exactly one new
                // message starting with "Input Error", so none, or two or more, fails the test.
                int seen = Eto.Headless.HeadlessPlatform.Messages.Count;
                Button(w, apply).PerformClick();
                return Eto.Headless.HeadlessPlatform.Messages.Skip(seen).Single(m => m.StartsWith("Input Error"));
            }

            var (grids, gw) = Open<Comp_D06_GridsEditor, GridsEditorForm>();
            // An empty label on row 0 is refused, and the output keeps X1, showing the refused
            // Apply changed nothing.
            EditCell(All(gw).OfType<GridView>().Single(), 0, 1, "");
            Assert.Contains("Row 1: Label is empty.", Refused(gw, "Apply"));
            Assert.Equal("X1", Output(grids).Grids[0].Label);
            Close(grids);

            var (frame, fw) = Open<Comp_D09_BuildingFrameEditor, BuildingFrameEditorForm>();
            All(fw).OfType<TabControl>().Single().SelectedIndex = 2;
            // In the frame editor, tab 2's grid view is the last one. Setting row 1's label to X1
            // duplicates row 0 on the X axis.
            EditCell(All(fw).OfType<GridView>().Last(), 1, 1, "X1");
            Assert.Contains("Axis=X: Label 'X1' is duplicated.", Refused(fw, "Apply Active Tab"));
            Assert.Equal("X2", Output(frame).Grids[1].Label);
            Close(frame);

            var (levels, lw) = Open<Comp_D07_LevelsEditor, LevelsEditorForm>();
            var levelGrid = All(lw).OfType<GridView>().Single();
            // Row 1 renamed to 1F duplicates row 0. Next, a lone space counts as empty, and the
            // message numbers rows from 1.
            EditCell(levelGrid, 1, 0, "1F");
            Assert.Contains("Name '1F' is duplicated.", Refused(lw, "Apply"));
            EditCell(levelGrid, 1, 0, " ");
            Assert.Contains("Row 2: Name is empty.", Refused(lw, "Apply"));
            Assert.Equal("2F", Output(levels).Levels[1].Name);
            Close(levels);
        }

        [Fact]
        public void OptionalNumbersTakeTheTypedTextOrNoValue()
        {
            var (catalog, cw) = Open<Comp_D03_CatalogEditor, CatalogEditorForm>();
            All(cw).OfType<TabControl>().Single().SelectedIndex = 9;
            var material = cw.Children.OfType<TabPage>().Single(p => p.Text == "Material");
            Field<TextBox>(material, "Density").Text = "7777";
            // An empty text gives no value (null) for the optional CO2_Factor, while "7777" is
            // stored as a number.
            Field<TextBox>(material, "CO2_Factor").Text = "";
            Button(cw, "Apply Changes").PerformClick();
            Assert.Equal(7777, Output(catalog).Catalog_Material[0].Density);
            Assert.Null(Output(catalog).Catalog_Material[0].CO2_Factor);
            Close(catalog);

            var (editor, w) = Open<Comp_D01_UIDataEditor, DataEditorForm>();
            var grid = All(w).OfType<GridView>().Single();
            All(w).OfType<DropDown>().Single().SelectedValue = "Catalog_Material";
            // The data editor applies the same rule through its cells, and the output shows both
            // values without an Apply.
            EditCell(grid, 1, Column(grid, "Density"), "7000");
            EditCell(grid, 1, Column(grid, "CO2_Factor"), "");
            Assert.Equal(7000, Output(editor).Catalog_Material[1].Density);
            Assert.Null(Output(editor).Catalog_Material[1].CO2_Factor);
            Close(editor);
        }

        [Fact]
        public void ATypeIdRenamedInTheCatalogOnlyLeavesTheLayoutsAsTheyWere()
        {
            var (editor, w) = Open<Comp_D03_CatalogEditor, CatalogEditorForm>();
            All(w).OfType<TabControl>().Single().SelectedIndex = 1;
            var beams = w.Children.OfType<TabPage>().Single(p => p.Text == "Main Beam");
            var oldId = Output(editor).Catalog_MainBeam[0].Type_ID;

            Field<TextBox>(beams, "Type_ID").Text = "G9";
            bool asked = false;
            // The flag proves the rename prompt appeared. "No, catalog only" leaves every
            // Layout_MainBeam row on the old Type_ID.
            OnNext<Dialog<DialogResult>>(d => { asked = true; Button(d, "No, catalog only").PerformClick(); });
            Button(w, "Apply Changes").PerformClick();

            Assert.True(asked);

            var data = Output(editor);
            Assert.Equal("G9", data.Catalog_MainBeam[0].Type_ID);
            Assert.All(data.Layout_MainBeam, b => Assert.Equal(oldId, b.Type_ID));
            Close(editor);
        }

        [Fact]
        public void CatalogEditorAppliesAnEditMadeAfterComingBackToATab()
        {
            var (editor, w) = Open<Comp_D03_CatalogEditor, CatalogEditorForm>();
            var tabs = All(w).OfType<TabControl>().Single();
            // Leaving the Main Beam tab and returning to it must still let an edit in its fields
            // reach the catalog on Apply.
            tabs.SelectedIndex = 1;
            tabs.SelectedIndex = 0;
            tabs.SelectedIndex = 1; // Main Beam's list is still at its first entry
            var beams = w.Children.OfType<TabPage>().Single(p => p.Text == "Main Beam");

            Field<TextBox>(beams, "Type_ID").Text = "G9";
            OnNext<Dialog<DialogResult>>(d => Button(d, "No, catalog only").PerformClick());
            Button(w, "Apply Changes").PerformClick();

            Assert.Equal("G9", Output(editor).Catalog_MainBeam[0].Type_ID);
            Close(editor);
        }
    }
}
