using DalviZo.Core;
using DalviZo.Data;
using Xunit;

namespace DalviZo.Tests.Core
{
    public class BuildingPromptTests
    {
        [Fact]
        public void StoreysWithHeightsRepeatTheLastHeight()
        {
            // Two heights are given for three storeys, so the last height, 3500, fills the
            // remaining storey.
            var r = MB_BuildingPromptParser.Parse("SRC, 3F:4000:3500, 3@6000 x 2@7000");
            Assert.Equal("SRC", r.TemplateName);
            Assert.Equal(3, r.NumFloors);
            Assert.Equal(new[] { 4000.0, 3500.0, 3500.0 }, r.StoryHeights);
            Assert.Empty(r.Warnings);
        }

        [Fact]
        public void SpansWithMillimetresAndPlainCounts()
        {
            // A bare count "2" gives two bays of a default span; only their count and sign are
            // fixed here.
            var r = MB_BuildingPromptParser.Parse("Office, 5F, 3@6000 x 2");
            Assert.Equal(new[] { 6000.0, 6000.0, 6000.0 }, r.XSpans);
            Assert.Equal(2, r.YSpans.Count);
            Assert.All(r.YSpans, s => Assert.True(s > 0));
        }

        [Fact]
        public void PerBaySpanListsGiveTheListedSpans()
        {
            // A comma list after "3@" gives each bay its own span in place of a repeated value.
            var r = MB_BuildingPromptParser.Parse("Office, 3F, 3@6000,7200,6000 x 2@7000,8000");
            Assert.Equal(new[] { 6000.0, 7200.0, 6000.0 }, r.XSpans);
            Assert.Equal(new[] { 7000.0, 8000.0 }, r.YSpans);
            Assert.Empty(r.Warnings);
        }

        [Fact]
        public void OptionsAndCutClausesAreCollected()
        {
            // Option keys are looked up lower-case. "@3F+" means from 3F upward. The unknown
            // anchor Q drops that cut with a warning, and the rest of the prompt still parses.
            var r = MB_BuildingPromptParser.Parse("Office, 5F, 4x3, Structure=SRC, cut:NE 1x2@3F+, cut:Q 1x1");
            Assert.Equal("SRC", r.Options["structure"]);
            var cut = Assert.Single(r.Cuts);
            Assert.Equal("NE", cut.Anchor);
            Assert.Equal(1, cut.WidthBays);
            Assert.Equal(2, cut.HeightBays);
            Assert.Equal(3, cut.Floor);
            Assert.True(cut.AndAbove);
            Assert.Contains(r.Warnings, w => w.Contains("cut:Q"));
        }

        [Fact]
        public void MalformedDefinitionFallsBackWithWarnings()
        {
            // Each unreadable part falls back to a default (Office, 3 floors, 3 spans) and adds
            // one warning, three in all.
            var r = MB_BuildingPromptParser.Parse("Castle, lots, wide");
            Assert.Equal("Office", r.TemplateName);
            Assert.Equal(3, r.NumFloors);
            Assert.Equal(3, r.XSpans.Count);
            Assert.Equal(3, r.Warnings.Count);

            // A blank prompt still gives a result, with a warning saying it is empty.
            var empty = MB_BuildingPromptParser.Parse("  ");
            Assert.Contains(empty.Warnings, w => w.StartsWith("Prompt is empty"));
        }

        [Fact]
        public void ApplyCutsMarksRecordsVoidInsteadOfDeleting()
        {
            var parsed = MB_BuildingPromptParser.Parse("Office, 3F, 4x3, cut:NE 1x1");
            BuildingData data = MB_BuildingGenerator.Generate(parsed);
            int beams = data.Layout_MainBeam.Count, bays = data.Layout_SecondaryBeam.Count;
            Assert.DoesNotContain(data.Layout_MainBeam, b => b.Is_Void);

            // Cuts flag records with Is_Void and do not delete them, so record counts and
            // positions stay as generated. Only the bays inside the cut are voided.
            MB_BuildingGenerator.ApplyCuts(data, parsed.Cuts);

            Assert.Equal(beams, data.Layout_MainBeam.Count);
            Assert.Equal(bays, data.Layout_SecondaryBeam.Count);
            Assert.Contains(data.Layout_MainBeam, b => b.Is_Void);
            Assert.Contains(data.Layout_SecondaryBeam, b => b.Is_Void);
            Assert.Contains(data.Layout_SecondaryBeam, b => !b.Is_Void);
        }
    }
}
