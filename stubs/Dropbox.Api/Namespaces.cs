// Stand-in for the Dropbox.Api SDK (not available here). DDCDropBox has using directives on these
// namespaces but uses nothing in them; a namespace only exists in an assembly through a type, so
// each gets one internal, empty marker class.
namespace Dropbox.Api.Sharing { internal static class NamespaceMarker { } }
namespace Dropbox.Api.Users { internal static class NamespaceMarker { } }
namespace Dropbox.Api.FileProperties { internal static class NamespaceMarker { } }
namespace Dropbox.Api.Team { internal static class NamespaceMarker { } }
