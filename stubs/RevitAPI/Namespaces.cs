// Stand-in for Revit's API: namespaces the add-in names in its usings that hold none of the
// types it calls yet.
namespace Autodesk.Revit.Attributes { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Analysis { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Electrical { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Events { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Lighting { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Structure { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Visual { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.MEP { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.ExtensibleStorage { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.Creation { internal static class NamespaceMarker { } }
