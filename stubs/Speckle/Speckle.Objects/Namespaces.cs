// Stand-in for Speckle.Objects: namespaces the DalviZo sources import (`using`) but take nothing from.
// Each holds one internal marker so that the namespace exists.
namespace Speckle.Objects.Other
{
    internal static class NamespaceMarker { }
}

namespace Speckle.Objects.Structural.Geometry
{
    internal static class NamespaceMarker { }
}
