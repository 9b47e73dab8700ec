// Stand-in for Speckle.Sdk: namespaces the DalviZo sources import (`using`) but take nothing from.
// Each holds one internal marker so that the namespace exists.
namespace Speckle.Sdk.Common
{
    internal static class NamespaceMarker { }
}

namespace Speckle.Sdk.Models.GraphTraversal
{
    internal static class NamespaceMarker { }
}

namespace Speckle.Sdk.Models.Proxies
{
    internal static class NamespaceMarker { }
}
