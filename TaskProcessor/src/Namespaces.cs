// Namespaces the callers import (using lines only) and take no type from; each needs a type to exist.
namespace TaskProcessor.Plugin { internal static class NamespaceMarker { } }
namespace TaskProcessor.Recognize { internal static class NamespaceMarker { } }
namespace TaskProcessor.Interfaces { internal static class NamespaceMarker { } }
namespace TaskProcessor.Imaging { internal static class NamespaceMarker { } }
namespace TaskProcessor.Automation { internal static class NamespaceMarker { } }
