// Stand-in for Speckle's Grasshopper connector (Speckle.Connectors.GrasshopperShared.Parameters):
// the goo that carries a root collection or a property group between components. The wrapped
// value is Value, and ScriptVariable() returns it, so a host or test can walk the tree.
using System.Collections.Generic;
using Grasshopper.Kernel.Types;

namespace Speckle.Connectors.GrasshopperShared.Parameters
{
    public class SpeckleRootCollectionWrapperGoo : GH_Goo<SpeckleRootCollectionWrapper>
    {
        public SpeckleRootCollectionWrapperGoo(SpeckleRootCollectionWrapper value) : base(value)
        {
        }
    }

    /// <summary>Named properties, kept as a dictionary from name to value.</summary>
    public class SpecklePropertyGroupGoo : GH_Goo<Dictionary<string, object>>
    {
        public SpecklePropertyGroupGoo(Dictionary<string, object> value) : base(value)
        {
        }
    }
}
