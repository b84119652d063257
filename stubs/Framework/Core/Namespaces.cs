// Stand-in for the missing in-house framework: namespaces that the code imports but from which it uses
// nothing in the parts built here. A namespace exists in an assembly only through a type, hence the markers.
namespace Torrozo.Core.Runtime
{
    internal static class NamespaceMarker { }
}
