// Stand-in for Revit's API, written from the add-in's calls: what the type catalog's pattern F
// reads (project information).
namespace Autodesk.Revit.DB;

public partial class ProjectInfo : Element
{
    internal ProjectInfo() { cat = (long)BuiltInCategory.OST_ProjectInformation; }
}
