using DalviZo.Components;
using DalviZo.Data;
using Grasshopper.Kernel;
using Xunit;

namespace DalviZo.Tests.Components
{
    public class GenerateBuildingTests
    {
        [Fact]
        public void GeneratesBuildingDataFromDefinition()
        {
            var c = GhSolve.Solve<Comp_I04_GenerateBuildingInformation>(("BuildingDefinition", "SRC, 3F:4000:3500:3500, 3@6000 x 2@7000"));

            var data = Assert.IsType<BuildingData>(GhSolve.Out1(c, "BuildingData"));
            Assert.Equal(4, data.Levels.Count);
            Assert.Equal(7, data.Grids.Count);
            Assert.Equal(3 * 4 * 3, data.Layout_Column.Count);
            Assert.Contains("Floors    : 3F (+ RF) = 4 levels", (string)GhSolve.Out1(c, "Info"));
            Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }

        [Fact]
        public void EmptyDefinitionGivesTheComponentsOwnWarning()
        {
            var c = GhSolve.Solve<Comp_I04_GenerateBuildingInformation>(("BuildingDefinition", ""));
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.StartsWith("Prompt is empty"));
        }
    }
}
