/*
 * Checks the analytical structural model that MBPToSpeckleConverter builds from a generated
 * office: nodes closer than the merge tolerance are shared, and only the ETABS target adds
 * target-specific names to materials, sections and members. Each test generates BuildingData
 * through the I04 component and converts it for one AnalyticalTarget. It then reads typed elements
 * out of the named sub-collections of the "Structural Model" collection.
 */
using System.Linq;
using DalviZo.Components;
using DalviZo.Data;
using DalviZo.SpeckleIntegration;
using DalviZo.SpeckleIntegration.Structural;
using Speckle.Connectors.GrasshopperShared.Parameters;
using Speckle.Sdk.Models.Collections;
using Xunit;

namespace DalviZo.Tests.Speckle
{
    public class StructuralModelTests
    {
        [Fact]
        public void NodesWithinToleranceMerge()
        {
            // With tolerance 1.0, a point 0.4 mm off on each axis returns the first node and keeps
            // its name N_a. A point exactly 1.0 mm off in x gets a new node, so the boundary
            // itself does not merge. TryFind only looks up: 0.2 mm off matches, 2 mm off in z
            // gives null.
            var engine = new NodeMergeEngine(1.0);
            var a = engine.GetOrCreate(1000, 2000, 3950, "N_a");
            Assert.Same(a, engine.GetOrCreate(1000.4, 1999.6, 3950.2, "N_b"));
            Assert.NotSame(a, engine.GetOrCreate(1001, 2000, 3950));
            Assert.Same(a, engine.TryFind(999.8, 2000, 3950));
            Assert.Null(engine.TryFind(1000, 2000, 3952));
            Assert.Equal("N_a", a.name);

            // In the model, beam ends reuse the column nodes they meet: 12 column nodes, 2 x 6 secondary-beam ends.
            var model = Model(Generated(), AnalyticalTarget.Generic);
            var members = Elements<MbpMember1D>(model, "Members1D");
            var columnNodes = members.Where(m => m.memberType == "Column").SelectMany(m => m.topology).ToList();
            // Beams are picked by the dynamic mbp_member_category property, not memberType, so
            // only main beams must end on column nodes.
            Assert.All(members.Where(m => (string)m["mbp_member_category"] == "MainBeam"),
                b => Assert.True(columnNodes.Contains(b.end1Node) && columnNodes.Contains(b.end2Node)));
            Assert.Equal(12 + 12, Elements<MbpNode>(model, "Nodes").Length);
        }

        [Fact]
        public void EtabsAddsItsTargetNamesOtherTargetsKeepTheGenericSchema()
        {
            var data = Generated();
            var etabs = Model(data, AnalyticalTarget.ETABS);
            var material = Elements<MbpStructuralMaterial>(etabs, "Materials").Single(m => m.name == "SN490");
            Assert.Equal(new[] { "SN490", "STEEL" }, new[] { material["mbp_target_material_name"], material["mbp_target_etabs_material_type"] });
            var column = Elements<MbpProperty1D>(etabs, "Properties1D").Single(p => p.memberType == "Column");
            Assert.Equal(new[] { "350X350X16", "STEEL_FRAME" }, new[] { column["mbp_target_section_name"], column["mbp_target_etabs_design_type"] });
            Assert.All(Elements<MbpMember1D>(etabs, "Members1D"), m => Assert.Equal(m.memberType, m["mbp_target_etabs_member_type"]));

            // Every other target keeps the generic schema: the target-name properties read back as
            // null through the dynamic indexer.
            foreach (var target in new[] { AnalyticalTarget.Generic, AnalyticalTarget.GSA, AnalyticalTarget.SAP2000, AnalyticalTarget.MidasIGen })
            {
                var model = Model(data, target);
                Assert.Null(Elements<MbpStructuralMaterial>(model, "Materials").Single(m => m.name == "SN490")["mbp_target_material_name"]);
                Assert.All(Elements<MbpProperty1D>(model, "Properties1D"), p => Assert.Null(p["mbp_target_section_name"]));
                Assert.All(Elements<MbpMember1D>(model, "Members1D"), m => Assert.Null(m["mbp_target_etabs_member_type"]));
            }
        }

        /// <summary>
        /// Both tests build from one small generated building, which keeps counts such as the node
        /// total fixed.
        /// </summary>
        private static BuildingData Generated() =>
            (BuildingData)GhSolve.Out1(GhSolve.Solve<Comp_I04_GenerateBuildingInformation>(("BuildingDefinition", "Office, 2F, 1x1")), "BuildingData");

        private static Collection Model(BuildingData data, AnalyticalTarget target)
        {
            // Converts with full sanitizing in Analytical mode. Only Root is kept, and its
            // "Structural Model" wrapper is unwrapped to the Speckle Collection it holds.
            var root = new MBPToSpeckleConverter(data, SanitizeLevel.Full, new MappingReporter(), SpeckleExportMode.Analytical, target).Convert(data).Root;
            return (Collection)root.Elements.OfType<SpeckleCollectionWrapper>().Single(c => c.Name == "Structural Model").Base;
        }

        /// <summary>
        /// Single throws if the sub-collection is missing or duplicated, and Cast throws on any
        /// element that is not T, so a changed layout fails here.
        /// </summary>
        private static T[] Elements<T>(Collection model, string name) =>
            model.elements.OfType<Collection>().Single(c => c.name == name).elements.Cast<T>().ToArray();
    }
}
