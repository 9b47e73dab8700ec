using System.Collections.Generic;
using DalviZo.Components;
using DalviZo.Data;
using DalviZo.UI;
using Eto.Drawing;
using Eto.Headless;
using Xunit;

namespace DalviZo.Tests.UI
{
    /// <summary>
    /// The Layout Editor's canvas on a generated building: grids X1..X3 and Y1..Y3 at 0, 7200, 14400 mm, levels
    /// 1F (0), 2F (4000), RF (8000); columns on 1F and 2F, main and secondary beams on 2F and RF. An unsized
    /// canvas keeps zoom 1 and no pan, so world (x, y) mm is screen (x, -y).
    /// </summary>
    [Collection("Global")]
    public class LayoutCanvasTests
    {
        static LayoutCanvas Canvas(out BuildingData data)
        {
            HeadlessPlatform.Setup();
            var gen = GhSolve.Solve<Comp_I04_GenerateBuildingInformation>(("BuildingDefinition", "Office, 2F, 2x2"));
            data = (BuildingData)GhSolve.Out1(gen, "BuildingData");
            var canvas = new LayoutCanvas();
            canvas.SetData(data);
            return canvas;
        }

        static PointF At(double x, double y) => new PointF((float)x, (float)-y);

        [Fact]
        public void HitTestFindsTheMemberOfTheCategoryDrawnUnderThePoint()
        {
            var canvas = Canvas(out var data);
            canvas.SelectedCategory = "Column";
            canvas.SelectedFloor = "1F";
            var hit = Assert.IsType<LayoutColumn>(canvas.HitTest(At(7206, 7206)));
            Assert.Equal(("1F", "X2-Y2"), (hit.Floor, hit.Grid_Intersection));
            Assert.Null(canvas.HitTest(At(7212, 7206)));          // beyond 10 px
            canvas.SelectedFloor = "RF";
            Assert.Null(canvas.HitTest(At(7200, 7200)));          // no column on that floor

            canvas.SelectedCategory = "MainBeam";
            var beam = Assert.IsType<LayoutMainBeam>(canvas.HitTest(At(3000, 14408)));
            Assert.Equal(("RF", "X1-Y3", "X2-Y3"), (beam.Floor, beam.Start_Grid, beam.End_Grid));
            canvas.SelectedCategory = "SecondaryBeam";
            Assert.Equal("X2Y1-X3Y2", Assert.IsType<LayoutSecondaryBeam>(canvas.HitTest(At(9000, 5000))).Area_Code);
            canvas.FilterFloor = "2F";
            Assert.Null(canvas.HitTest(At(9000, 5000)));          // filtered out

            canvas.FilterFloor = null;
            canvas.SelectedGrid = "Y1";
            canvas.CurrentViewMode = LayoutCanvas.ViewMode.Elevation;
            canvas.SelectedCategory = "Column";
            var column = Assert.IsType<LayoutColumn>(canvas.HitTest(At(14405, 6000)));
            Assert.Equal(("2F", "X3-Y1"), (column.Floor, column.Grid_Intersection));
            canvas.SelectedCategory = "MainBeam";
            Assert.Equal("2F", Assert.IsType<LayoutMainBeam>(canvas.HitTest(At(10000, 4000))).Floor);
            Assert.Null(canvas.HitTest(At(10000, 2000)));
        }

        [Fact]
        public void ClicksSnapToTheNearestGridIntersectionOrCell()
        {
            var canvas = Canvas(out var data);
            Assert.Equal("X2-Y3", canvas.GetNearestGridIntersection(At(9000, 12000), out var snapped));
            Assert.Equal(At(7200, 14400), snapped);
            Assert.Equal("X2Y1-X3Y2", canvas.GetNearestAreaCode(At(9000, 5000)));
            Assert.Null(canvas.GetNearestAreaCode(At(-100, 5000)));

            // a moved grid node: the address stays, the snap point follows the node
            data.Grid_Nodes = new List<GridNode> { new GridNode { X_Label = "X2", Y_Label = "Y3", Offset_X = 500, Offset_Y = -300 } };
            canvas.SetData(data);
            Assert.Equal("X2-Y3", canvas.GetNearestGridIntersection(At(9000, 12000), out snapped));
            Assert.Equal(At(7700, 14100), snapped);

            // elevation on grid Y1: nearest X grid and nearest level
            canvas.SelectedGrid = "Y1";
            canvas.CurrentViewMode = LayoutCanvas.ViewMode.Elevation;
            Assert.Equal("X3-Y1", canvas.GetNearestGridIntersection(At(13000, 6500), out snapped, out var floor));
            Assert.Equal(("RF", At(14400, 8000)), (floor, snapped));
        }
    }
}
