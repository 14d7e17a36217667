// Replaces Rebex (written from the engine's callers, not from the maker's code).
// POP3Helper and RebexHelper import Rebex.Mime and Rebex.Security.Certificates without using a type
// from them; these empty markers only make the namespaces exist. They hand on to nothing.
namespace Rebex.Mime
{
    internal static class NamespaceMarker { }
}

namespace Rebex.Security.Certificates
{
    internal static class NamespaceMarker { }
}
