using System.IO;
using System.Linq;
using DalviZo.Components;
using DalviZo.Core.Diff;
using DalviZo.Data;
using DalviZo.UI;
using Eto.Forms;
using Eto.Headless;
using Grasshopper.Kernel;
using Xunit;

namespace DalviZo.Tests.Diff
{
    /// <summary>
    /// Sharing the "Global" collection keeps xunit from running these tests in parallel with the
    /// other tests that use HeadlessPlatform state.
    /// </summary>
    [Collection("Global")]
    public class DiffApprovalTests
    {
        /// <summary>
        /// Zero changes means the two buildings match.
        /// </summary>
        static int ChangesBetween(object a, object b) => new BuildingDataDiffEngine().Diff((BuildingData)a, (BuildingData)b).Count;

        static DiffApprovalForm OpenForm() => HeadlessPlatform.OpenWindows.OfType<DiffApprovalForm>().Last();

        /// <summary>
        /// Matching is by prefix, so a label with more text after it still matches.
        /// </summary>
        static Button Button(Form form, string text) => form.Children.OfType<Button>().First(b => b.Text.StartsWith(text));

        [Fact]
        public void AutoApproveListsTheChangesGivesTheModifiedDataAndWritesTheAudit()
        {
            var (original, modified) = DiffEngineTests.MovedColumnDeletedBeamChangedSection();
            // The directory does not exist yet; the audit lands beside the path as
            // "b.mbp.approved.json".
            var audit = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "b.mbp");

            var c = GhSolve.Solve<Comp_I09_DiffApproval>(("Original", original), ("Modified", modified), ("AutoApprove", true), ("AuditPath", audit));

            // Ordered because output order is not fixed. A Remove names the whole record and no
            // field.
            Assert.Equal(new[] { "[✓] Modify | Catalog_Column[SC_Auto].Section_Profile_S_Start: \"350x350x16\" → \"400x400x19\"",
                                 "[✓] Modify | Layout_Column[X1-Y1 @ 1F].Grid_Intersection: \"X1-Y1\" → \"X2-Y2\"",
                                 "[✓] Remove | Layout_MainBeam[X1-Y1 → X2-Y1 @ 2F] (DELETE)" },
                GhSolve.Out(c, "Diff").Cast<string>().OrderBy(s => s));
            // With everything auto-approved, Approved matches Modified.
            Assert.Equal(0, ChangesBetween(GhSolve.Out1(c, "Approved"), modified));
            Assert.False((bool)GhSolve.Out1(c, "Pending"));
            Assert.Equal(3, GhSolve.Out(c, "ChangesList").OfType<Change>().Count());
            var session = ApprovalRecord.Load(audit + ".approved.json").Sessions.Single();
            Assert.Equal(("auto_approved", 3), (session.Status, session.ApprovedCount));
        }

        [Fact]
        public void IdenticalInputsGiveNoChanges()
        {
            var (original, _) = DiffEngineTests.MovedColumnDeletedBeamChangedSection();
            // The same instance on both sides gives an empty diff.
            var c = GhSolve.Solve<Comp_I09_DiffApproval>(("Original", original), ("Modified", original), ("AutoApprove", true));

            Assert.Empty(GhSolve.Out(c, "ChangesList"));
            Assert.Contains("Total changes: 0", (string)GhSolve.Out1(c, "Stats"));
        }

        [Fact]
        public void ApprovingOneChangeInTheWindowGivesApprovedWithOnlyThatChange()
        {
            HeadlessPlatform.Setup();
            var (original, modified) = DiffEngineTests.MovedColumnDeletedBeamChangedSection();
            // Opening the dialog leaves Pending true until the window is applied or cancelled.
            var c = GhSolve.Solve<Comp_I09_DiffApproval>(("Original", original), ("Modified", modified), ("OpenDialog", true));
            var form = OpenForm();
            Assert.True((bool)GhSolve.Out1(c, "Pending"));

            // the user ticks the deleted beam's row: the platform writes the cell and raises CellEdited
            var tree = form.Children.OfType<TreeGridView>().Single();
            var row = ((TreeGridItemCollection)tree.DataStore).SelectMany(h => ((TreeGridItem)h).Children).Cast<TreeGridItem>()
                .Single(r => (string)r.GetValue(1) == "Remove");
            row.SetValue(0, true);
            HeadlessPlatform.Callback<Grid.ICallback>(tree).OnCellEdited(tree, new GridViewCellEventArgs(tree.Columns[0], 0, 0, row));
            // Selecting a row fills SelectedInfo with that change's category, key and kind.
            tree.SelectedItem = row;
            HeadlessPlatform.Callback<Grid.ICallback>(tree).OnSelectionChanged(tree, System.EventArgs.Empty);
            Assert.StartsWith("Layout_MainBeam | X1-Y1 → X2-Y1 @ 2F | Remove", (string)GhSolve.Out1(c, "SelectedInfo"));
            // Apply closes the window and releases Approved, built from the ticked rows only.
            Button(form, "Apply").PerformClick();

            Assert.DoesNotContain(form, HeadlessPlatform.OpenWindows);
            Assert.False((bool)GhSolve.Out1(c, "Pending"));
            var approved = (BuildingData)GhSolve.Out1(c, "Approved");
            // Single: the removed beam is the only difference from the original.
            var applied = new BuildingDataDiffEngine().Diff(original, approved).Single();
            Assert.Equal((ChangeKind.Remove, "Layout_MainBeam"), (applied.Kind, applied.Category));
            Assert.Contains("Approved: 1", (string)GhSolve.Out1(c, "Stats"));
        }

        [Fact]
        public void ApproveAllNeedsArmingAndCancelDropsEveryApproval()
        {
            HeadlessPlatform.Setup();
            var (original, modified) = DiffEngineTests.MovedColumnDeletedBeamChangedSection();
            var doc = new GH_Document();
            var c = GhSolve.Add<Comp_I09_DiffApproval>(doc, ("Original", original), ("Modified", modified), ("OpenDialog", true));
            doc.NewSolution(false);
            var form = OpenForm();

            // Before the checkbox is armed, Approve All ticks nothing and the count stays 0 / 3.
            Button(form, "Approve All").PerformClick();
            Assert.Contains(form.Children.OfType<Label>(), l => l.Text.StartsWith("承認チェック: 0 / 3    |    初期状態"));
            // The form's only checkbox arms Approve All.
            form.Children.OfType<CheckBox>().Single().Checked = true;
            Button(form, "Approve All").PerformClick();
            Button(form, "Apply").PerformClick();
            Assert.Equal(0, ChangesBetween(GhSolve.Out1(c, "Approved"), modified));

            // Turning OpenDialog off and on again opens a fresh window for a second round.
            GhSolve.Input(c, "OpenDialog").SetPersistentData(false);
            c.ExpireSolution(true);
            GhSolve.Input(c, "OpenDialog").SetPersistentData(true);
            c.ExpireSolution(true);
            form = OpenForm();
            Button(form, "Cancel").PerformClick();
            // Cancel drops every approval, so Approved goes back to the original even though the
            // previous round applied all three changes.
            Assert.Equal(0, ChangesBetween(GhSolve.Out1(c, "Approved"), original));
            Assert.Contains("Status: cancelled", (string)GhSolve.Out1(c, "Stats"));
        }

        [Fact]
        public void DiffPreviewGivesACurveAndColourPerLayoutChange()
        {
            var (original, modified) = DiffEngineTests.MovedColumnDeletedBeamChangedSection();
            var doc = new GH_Document();
            var diff = GhSolve.Add<Comp_I09_DiffApproval>(doc, ("Original", original), ("Modified", modified), ("AutoApprove", true));
            var prev = GhSolve.Add<Comp_S06_DiffPreview>(doc, ("Data", modified));
            GhSolve.Wire(diff, "ChangesList", prev, "Changes");
            doc.NewSolution(false);

            Assert.Equal(new[] { "Modify | Layout_Column | X1-Y1 @ 1F .Grid_Intersection", "Remove | Layout_MainBeam | X1-Y1 → X2-Y1 @ 2F" },
                GhSolve.Out(prev, "Description").Cast<string>().OrderBy(s => s));
            // Only the two layout changes get a curve; the catalog change is reported by a warning
            // instead.
            Assert.Equal(2, GhSolve.Out(prev, "Curves").Length);
            // Both sides are sorted by green so the colours compare whatever their output order.
            Assert.Equal(new[] { DiffPreviewGeometry.ModifyColor, DiffPreviewGeometry.RemoveColor }.OrderBy(x => x.G),
                GhSolve.Out(prev, "Colors").Cast<System.Drawing.Color>().OrderBy(x => x.G));
            Assert.Contains(prev.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.StartsWith("1 catalog change(s)"));
        }

        [Fact]
        public void CatalogDiffPreviewCountsTheMembersOfTheChangedEntry()
        {
            var (original, modified) = DiffEngineTests.MovedColumnDeletedBeamChangedSection();
            var doc = new GH_Document();
            var diff = GhSolve.Add<Comp_I09_DiffApproval>(doc, ("Original", original), ("Modified", modified), ("AutoApprove", true));
            var prev = GhSolve.Add<Comp_S07_CatalogDiffPreview>(doc, ("Data", modified));
            GhSolve.Wire(diff, "ChangesList", prev, "Changes");
            doc.NewSolution(false);

            // Every column uses the changed SC_Auto entry, so all of them count as affected.
            Assert.Equal(modified.Layout_Column.Count, GhSolve.Out1(prev, "AffectedCount"));
            Assert.Equal(modified.Layout_Column.Count, GhSolve.Out(prev, "AffectedCurves").Length);
            Assert.Contains("Section_Profile_S_Start:\n    Before: \"350x350x16\"\n    After:  \"400x400x19\"",
                ((string)GhSolve.Out1(prev, "CatalogDiff")).Replace("\r", ""));
        }
    }
}
