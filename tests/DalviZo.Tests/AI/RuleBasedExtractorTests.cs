using DalviZo.AI;
using Xunit;

namespace DalviZo.Tests.AI
{
    public class RuleBasedExtractorTests
    {
        [Fact]
        public void ExtractsStoreysSpansUseAndStructureFromFreeText()
        {
            var en = RuleBasedExtractor.Extract("A 4-storey RC office, 3 x 2 spans of 7.2 m, floor height 3.8 m");
            Assert.Equal((4, "RC", "Office", 3, 2, 21600.0, 14400.0, 3800.0),
                (en.StoriesAbove, en.StructureType, en.BuildingUse, en.SpansX, en.SpansY, en.PlanWidthXMm, en.PlanWidthYMm, en.FloorHeightMm));
            Assert.True(en.IsSufficientForGeneration);
            Assert.Equal("Office, 4F:3800, 3@7200 x 2@7200, Structure=RC", en.ToStructuredSyntax());

            var ja = RuleBasedExtractor.Extract("5 階建ての S 造工場、平面 50m × 30m、階高 6000");
            Assert.Equal((5, "S", "Factory", 50000.0, 30000.0, 6000.0),
                (ja.StoriesAbove, ja.StructureType, ja.BuildingUse, ja.PlanWidthXMm, ja.PlanWidthYMm, ja.FloorHeightMm));
            Assert.True(ja.IsSufficientForGeneration);

            var basement = RuleBasedExtractor.Extract("10F mansion B1F, RC, 3x4");
            Assert.Equal((10, 1, "RC", "Mansion", 3, 4),
                (basement.StoriesAbove, basement.StoriesBelow, basement.StructureType, basement.BuildingUse, basement.SpansX, basement.SpansY));

            var vague = RuleBasedExtractor.Extract("A steel office near the river");
            Assert.False(vague.IsSufficientForGeneration);
            Assert.Equal("", vague.ToStructuredSyntax());
            Assert.Contains("Metadata.Stories_Above", vague.ListMissingFields());
            Assert.DoesNotContain("Metadata.Structure_Type", vague.ListMissingFields());
        }
    }
}
