// Stand-in for Speckle's Grasshopper connector: namespaces the DalviZo sources import (`using`)
// but take nothing from. Each holds one internal marker so that the namespace exists.
namespace Speckle.Connectors.GrasshopperShared.HostApps.Extras
{
    internal static class NamespaceMarker { }
}

namespace Speckle.Connectors.GrasshopperShared.Registration
{
    internal static class NamespaceMarker { }
}
