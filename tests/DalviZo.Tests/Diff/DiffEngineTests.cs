/*
 * Tests the building-data diff workflow. One shared fixture generates a two-storey office and
 * deep-copies it, then moves a column, deletes a main beam and changes a column section in the
 * copy. The diff engine's changes are compared as sorted "Kind Category[key].Field" strings, so
 * the order in which the engine returns them does not matter. The same changes then go to the
 * approval applier, the catalog cascade resolver and the approval record.
 */
using System.IO;
using System.Linq;
using DalviZo.Core;
using DalviZo.Core.Diff;
using DalviZo.Data;
using Newtonsoft.Json;
using Xunit;

namespace DalviZo.Tests.Diff
{
    public class DiffEngineTests
    {
        /// <summary>
        /// A JSON round trip gives a copy that shares no list or object with the original, so edits
        /// to the copy leave the original as generated.
        /// </summary>
        static BuildingData Copy(BuildingData data) => JsonConvert.DeserializeObject<BuildingData>(JsonConvert.SerializeObject(data));

        /// <summary>The acceptance case: a generated building and a copy with a moved column, a deleted beam and a changed catalog section.</summary>
        public static (BuildingData original, BuildingData modified) MovedColumnDeletedBeamChangedSection()
        {
            var original = MB_BuildingGenerator.Generate(MB_BuildingPromptParser.Parse("Office, 2F, 2x1"));
            var modified = Copy(original);
            // The diff reports this move as one Modify of Grid_Intersection. It is keyed by the
            // column's old position, "X1-Y1 @ 1F", not reported as a remove plus an add.
            modified.Layout_Column[0].Grid_Intersection = "X2-Y2";
            modified.Layout_MainBeam.RemoveAt(0);
            modified.Catalog_Column[0].Section_Profile_S_Start = "400x400x19";
            return (original, modified);
        }

        /// <summary>
        /// Add and Remove changes have an empty FieldPath, so their lines end in a bare dot, for
        /// example "Add Levels[PH].".
        /// </summary>
        static string Line(Change c) => $"{c.Kind} {c.Category}[{c.ResolvedDisplayKey}].{c.FieldPath}";

        [Fact]
        public void ReportsAddRemoveModifyInLayoutsCatalogsGridsAndLevels()
        {
            var (original, modified) = MovedColumnDeletedBeamChangedSection();
            modified.Layout_Column.Add(new LayoutColumn { Grid_Intersection = "X1-Y1", Floor = "2F", Type_ID = "SC_Auto" });
            modified.Catalog_MainBeam.Add(new MainBeamCatalog { Type_ID = "G2" });
            modified.Catalog_SecondaryBeam.Clear();
            modified.Grids.First(g => g.Label == "X2").Span = 8000;
            modified.Levels.Add(new Level { Name = "PH", Distance = 12000 });

            // Sorting the formatted lines makes the assertion independent of the engine's output
            // order.
            var changes = new BuildingDataDiffEngine().Diff(original, modified).Select(Line).OrderBy(s => s);

            Assert.Equal(new[]
            {
                "Add Catalog_MainBeam[G2].",
                "Add Layout_Column[X1-Y1 @ 2F].",
                "Add Levels[PH].",
                "Modify Catalog_Column[SC_Auto].Section_Profile_S_Start",
                "Modify Grids[X grid X2].Span",
                "Modify Layout_Column[X1-Y1 @ 1F].Grid_Intersection",
                "Remove Catalog_SecondaryBeam[SG_Auto].",
                "Remove Layout_MainBeam[X1-Y1 → X2-Y1 @ 2F].",
            }, changes);
            // A fresh deep copy must diff to nothing, which shows values are compared rather than
            // object identity.
            Assert.Empty(new BuildingDataDiffEngine().Diff(original, Copy(original)));
        }

        [Fact]
        public void ApplierTakesOnlyApprovedChanges()
        {
            var (original, modified) = MovedColumnDeletedBeamChangedSection();
            modified.Layout_Column.Add(new LayoutColumn { Grid_Intersection = "X1-Y1", Floor = "2F", Type_ID = "SC_Auto" });
            var changes = new BuildingDataDiffEngine().Diff(original, modified);
            // Every change except the column move is approved: the section change, the beam
            // removal and the added column.
            foreach (var c in changes) c.Approved = c.FieldPath != "Grid_Intersection";

            var approved = ApprovalApplier.Apply(original, modified, changes);

            // Only the unapproved move is left between the applied result and the modified model.
            Assert.Equal(new[] { "Modify Layout_Column[X1-Y1 @ 1F].Grid_Intersection" },
                new BuildingDataDiffEngine().Diff(approved, modified).Select(Line));
            // Four changes exist and three were approved, so the original and the applied result
            // differ by exactly those three.
            Assert.Equal(3, new BuildingDataDiffEngine().Diff(original, approved).Count);
            // Apply leaves its input untouched: the original still has its generated section.
            Assert.Equal("350x350x16", original.Catalog_Column[0].Section_Profile_S_Start);
        }

        [Fact]
        public void CascadeResolverFindsTheMembersOfAChangedCatalogEntry()
        {
            var (_, modified) = MovedColumnDeletedBeamChangedSection();
            // With one column voided, the affected count drops by one. Void members are therefore
            // left out, while the moved column at X2-Y2 still counts through its Type_ID.
            modified.Layout_Column[1].Is_Void = true;

            var columns = CatalogCascadeResolver.FindAffected(modified, "Catalog_Column", "SC_Auto");
            // Each secondary beam references the slab entry twice, through its first span and its
            // trailing slab, hence the count of beams times two.
            var slabs = CatalogCascadeResolver.FindAffected(modified, "Catalog_Slab", modified.Catalog_Slab[0].Type_ID);

            Assert.Equal(modified.Layout_Column.Count - 1, columns.Count);
            Assert.Contains(columns, a => a.DisplayKey == "X2-Y2 @ 1F" && a.ReferencePath == "Type_ID");
            Assert.Equal(modified.Layout_SecondaryBeam.Count * 2, slabs.Count);
            Assert.Equal(new[] { "Spans[0].Slab_Type_ID", "Trailing_Slab_Type_ID" }, slabs.Select(a => a.ReferencePath).Distinct().OrderBy(r => r));
            // An unknown Type_ID yields an empty list rather than an error.
            Assert.Empty(CatalogCascadeResolver.FindAffected(modified, "Catalog_Column", "nothing"));
        }

        [Fact]
        public void AuditRecordIsAppendedNotOverwritten()
        {
            // The random folder name keeps test runs from sharing one record file.
            var path = ApprovalRecord.GetApprovalPath(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "b.mbp"));
            var (original, modified) = MovedColumnDeletedBeamChangedSection();
            var changes = new BuildingDataDiffEngine().Diff(original, modified);
            // Only the first change is approved, so each session records exactly one approved
            // change.
            changes[0].Approved = true;

            ApprovalRecord.AppendSession(path, ApprovalSession.FromChanges(changes, "applied"));
            // A second session written to the same path must be added after the first, not replace
            // it.
            ApprovalRecord.AppendSession(path, ApprovalSession.FromChanges(changes, "cancelled"));

            Assert.EndsWith("b.mbp.approved.json", path);
            var sessions = ApprovalRecord.Load(path).Sessions;
            Assert.Equal(new[] { "applied", "cancelled" }, sessions.Select(s => s.Status));
            Assert.Equal(changes[0].ChangeId, sessions[0].ApprovedChanges.Single().ChangeId);
        }
    }
}
