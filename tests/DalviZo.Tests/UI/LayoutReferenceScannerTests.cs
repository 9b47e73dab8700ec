/*
 * Checks that the layout reference scanner finds where a type ID, grid label and level name are
 * used in building data. Scan loads the internal scanner by name from the UI assembly and invokes
 * a static finder on the data and value. It then flattens each finding into "Category Floor
 * Position" so that whole result lists can be compared.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DalviZo.Data;
using DalviZo.UI;
using Xunit;

namespace DalviZo.Tests.UI
{
    public class LayoutReferenceScannerTests
    {
        /// <summary>Calls the (internal) scanner as the editors do and reads its findings as "Category Floor Position".</summary>
        static string[] Scan(string method, BuildingData data, string value)
        {
            var scanner = typeof(LayoutEditorForm).Assembly.GetType("DalviZo.UI.LayoutReferenceScanner");
            // The null target makes this a static call, and the cast requires the finder to return
            // an enumerable.
            var refs = (IEnumerable)scanner.GetMethod(method).Invoke(null, new object[] { data, value });
            string Get(object r, string name) => (string)r.GetType().GetProperty(name).GetValue(r);
            return refs.Cast<object>().Select(r => $"{Get(r, "Category")} {Get(r, "Floor")} {Get(r, "Position")}").ToArray();
        }

        [Fact]
        public void FindsTypeGridAndLevelUsages()
        {
            var data = new BuildingData
            {
                Layout_Column = new List<LayoutColumn>
                {
                    new LayoutColumn { Floor = "1F", Grid_Intersection = "X1-Y2", Type_ID = "C1/C2" },
                    new LayoutColumn { Floor = "1f", Grid_Intersection = "X2-Y1", Type_ID = "C2" },
                    new LayoutColumn { Floor = "1F", Grid_Intersection = "X12-Y1", Type_ID = "C22" },
                },
                Layout_SecondaryBeam = new List<LayoutSecondaryBeam>
                {
                    new LayoutSecondaryBeam { Floor = "2F", Area_Code = "X1Y1-X2Y2", Spans = new List<SpanEntry> { new SpanEntry { Type_ID = "B1", Slab_Type_ID = "C2" } } },
                },
                Grid_Nodes = new List<GridNode> { new GridNode { X_Label = "X1", Y_Label = "Y3", Offset_X = 250 } },
            };

            // C2 matches as one part of "C1/C2" and also on floor "1f", but not inside C22; a slab
            // type match is tagged with its field name.
            Assert.Equal(new[] { "Column 1F X1-Y2", "Column 1f X2-Y1", "SecondaryBeam 2F X1Y1-X2Y2 [Slab_Type_ID]" },
                Scan("FindUsages", data, "C2"));
            Assert.Equal(new[] { "Column 1F X1-Y2", "SecondaryBeam 2F X1Y1-X2Y2", "GridNode  X1-Y3 (+250, 0)" },
                Scan("FindGridUsages", data, "X1"));
            // Level matching here is exact, so the "1f" column and the 2F beam are left out.
            Assert.Equal(new[] { "Column 1F X1-Y2", "Column 1F X12-Y1" }, Scan("FindLevelUsages", data, "1F"));
        }
    }
}
