// Records and init accessors need this type; the net48 profile does not have it.
namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}
