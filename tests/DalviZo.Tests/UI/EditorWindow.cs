using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Eto.Forms;
using Eto.Headless;
using Grasshopper.Kernel;

namespace DalviZo.Tests.UI
{
    /// <summary>Opens an editor from its component, as the host does, and acts on its window as a user would.</summary>
    public static class EditorWindow
    {
        /// <summary>GenBuilding wired into editor T with Open=True (and File, or the input named fileInput, when given), solved; returns the window.</summary>
        public static (T editor, W window) Open<T, W>(string file = null, string fileInput = "File") where T : GH_Component, new() where W : Window
        {
            HeadlessPlatform.Setup();
            SynchronizationContext.SetSynchronizationContext(new UiThreadContext());
            var doc = new GH_Document();
            var gen = GhSolve.Add<DalviZo.Components.Comp_I04_GenerateBuildingInformation>(doc, ("BuildingDefinition", "Office, 2F, 2x2"));
            var editor = file == null ? GhSolve.Add<T>(doc, ("Open", true)) : GhSolve.Add<T>(doc, ("Open", true), (fileInput, file));
            GhSolve.Wire(gen, "BuildingData", editor, "Data");
            var before = HeadlessPlatform.OpenWindows.ToList();
            doc.NewSolution(false);
            return (editor, HeadlessPlatform.OpenWindows.Except(before).OfType<W>().Single());
        }

        /// <summary>The test's thread as the editor's UI thread: what its awaits continue with runs one at a time.</summary>
        sealed class UiThreadContext : SynchronizationContext
        {
            static readonly object gate = new object();
            public override void Post(SendOrPostCallback d, object state) => ThreadPool.QueueUserWorkItem(_ => { lock (gate) d(state); });
            public override SynchronizationContext CreateCopy() => this;
        }

        public static DalviZo.Data.BuildingData Output(GH_Component editor) => (DalviZo.Data.BuildingData)GhSolve.Out1(editor, "Data");

        /// <summary>Sets Open=False and solves: the component closes its window.</summary>
        public static void Close(GH_Component editor)
        {
            GhSolve.Input(editor, "Open").SetPersistentData(false);
            editor.OnPingDocument().NewSolution(false);
        }

        public static IEnumerable<Control> All(Container c) => c.Children;

        public static Button Button(Container c, string text) => c.Children.OfType<Button>().First(b => b.Text == text);

        /// <summary>The first control of type C after the label with this text (a form's "Name:" field).</summary>
        public static C Field<C>(Container c, string label) where C : Control =>
            c.Children.SkipWhile(x => !(x is Label l && l.Text == label)).OfType<C>().First();

        /// <summary>Edits one cell as the platform does: CellEditing, the cell's binding writes the text, CellEdited.</summary>
        public static void EditCell(GridView grid, int row, int column, string text)
        {
            var item = grid.DataStore.ElementAt(row);
            var col = grid.Columns[column];
            var args = new GridViewCellEventArgs(col, row, column, item);
            var callback = HeadlessPlatform.Callback<Grid.ICallback>(grid);
            callback.OnCellEditing(grid, args);
            ((TextBoxCell)col.DataCell).Binding.SetValue(item, text);
            callback.OnCellEdited(grid, args);
        }

        /// <summary>The text a cell shows, read through its binding.</summary>
        public static string CellText(GridView grid, int row, int column) =>
            ((TextBoxCell)grid.Columns[column].DataCell).Binding.GetValue(grid.DataStore.ElementAt(row));

        public static int Column(GridView grid, string header) => grid.Columns.IndexOf(grid.Columns.First(c => c.HeaderText == header));

        /// <summary>Selects rows as a click does: the selection, then SelectionChanged.</summary>
        public static void Select(GridView grid, params int[] rows)
        {
            grid.SelectedRows = rows;
            HeadlessPlatform.Callback<Grid.ICallback>(grid).OnSelectionChanged(grid, EventArgs.Empty);
        }

        /// <summary>Answers the next window of type D that is shown (a modal dialog) with act.</summary>
        public static void OnNext<D>(Action<D> act) where D : Window
        {
            Action<Window> handler = null;
            handler = w =>
            {
                if (!(w is D d)) return;
                HeadlessPlatform.WindowShown -= handler;
                act(d);
            };
            HeadlessPlatform.WindowShown += handler;
        }
    }
}
