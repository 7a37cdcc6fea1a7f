// Stand-in for Aspose.Note (paid, not available here). GetObjectData.cs has a using directive on
// Aspose.Note.Saving but uses nothing in it; a namespace only exists in an assembly through a
// type, so it gets one internal, empty marker class.
namespace Aspose.Note.Saving { internal static class NamespaceMarker { } }
