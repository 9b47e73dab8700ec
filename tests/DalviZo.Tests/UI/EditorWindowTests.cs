using System.Linq;
using DalviZo.Components;
using DalviZo.UI;
using Eto.Forms;
using Xunit;
using static DalviZo.Tests.UI.EditorWindow;

namespace DalviZo.Tests.UI
{
    [Collection("Global")]
    public class EditorWindowTests
    {
        [Fact]
        public void GridsEditorRenamesALabelWithItsLayoutReferences()
        {
            var (editor, w) = Open<Comp_D06_GridsEditor, GridsEditorForm>();
            var grid = All(w).OfType<GridView>().Single();

            OnNext<Dialog<DialogResult>>(d => Button(d, "Yes, update layout").PerformClick());
            EditCell(grid, 0, 1, "XA");
            Button(w, "Apply").PerformClick();

            var data = Output(editor);
            Assert.Equal("XA", data.Grids[0].Label);
            Assert.Contains(data.Layout_Column, c => c.Grid_Intersection.StartsWith("XA-"));
            Assert.DoesNotContain(data.Layout_Column, c => c.Grid_Intersection.StartsWith("X1-"));
            Assert.Equal("Grids Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void LevelsEditorAppliesAStoryHeight()
        {
            var (editor, w) = Open<Comp_D07_LevelsEditor, LevelsEditorForm>();

            EditCell(All(w).OfType<GridView>().Single(), 1, 2, "3500");
            Assert.Equal(4000, Output(editor).Levels[1].Height);
            Button(w, "Apply").PerformClick();

            var levels = Output(editor).Levels;
            Assert.Equal(3500, levels[1].Height);
            Assert.Equal(3500 + levels[2].Height, levels[2].Distance);
            Assert.Equal("Levels Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void BuildingFrameEditorAppliesMetadata()
        {
            var (editor, w) = Open<Comp_D09_BuildingFrameEditor, BuildingFrameEditorForm>();

            Field<TextBox>(w, "Project_Name:").Text = "Tower A";
            Button(w, "Apply Active Tab").PerformClick();

            Assert.Equal("Tower A", Output(editor).Metadata.Project_Name);
            Assert.Equal("Building Frame Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void LoadSettingEditorAppliesALoadValue()
        {
            var (editor, w) = Open<Comp_D08_LoadSettingEditor, LoadSettingEditorForm>();
            var legacy = w.Children.OfType<TabPage>().Single(p => p.Text == "Legacy (deprecated)");

            legacy.Children.OfType<ListBox>().Single().SelectedIndex = 1;
            Field<TextBox>(legacy, "DL:").Text = "1.5";
            Button(w, "Apply Changes").PerformClick();

            Assert.Equal(1.5, Output(editor).Load_Settings[1].DL);
            Assert.Equal("Load Setting Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void CatalogEditorRenamesATypeIdWithItsLayoutReferences()
        {
            var (editor, w) = Open<Comp_D03_CatalogEditor, CatalogEditorForm>();
            var column = w.Children.OfType<TabPage>().First(p => p.Text == "Column");

            column.Children.OfType<ListBox>().First().SelectedIndex = 0;
            Field<TextBox>(column, "Type_ID").Text = "SC_1";
            OnNext<Dialog<DialogResult>>(d => Button(d, "Yes, update layout").PerformClick());
            Button(w, "Apply Changes").PerformClick();

            var data = Output(editor);
            Assert.Equal("SC_1", data.Catalog_Column[0].Type_ID);
            Assert.All(data.Layout_Column, c => Assert.Equal("SC_1", c.Type_ID));
            Assert.Equal("Catalog Editor is already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }

        [Fact]
        public void DataEditorAppliesACellEdit()
        {
            var (editor, w) = Open<Comp_D01_UIDataEditor, DataEditorForm>();
            var grid = All(w).OfType<GridView>().Single();

            All(w).OfType<DropDown>().Single().SelectedValue = "Column";
            EditCell(grid, 0, Column(grid, "Rotation"), "45");
            Button(w, "Apply Changes").PerformClick();

            Assert.Equal(45, Output(editor).Layout_Column[0].Rotation);
            Assert.Equal("Editor window already open", GhSolve.Out1(editor, "Info"));
            Close(editor);
        }
    }
}
