// Stand-in for Revit's API, written from the add-in's calls: the basic element classes.
namespace Autodesk.Revit.DB;

public partial class Level : Element
{
    internal Level()
    {
        cat = (long)BuiltInCategory.OST_Levels;
        AddParam(BuiltInParameter.LEVEL_ELEV, 0.0);
        AddParam(BuiltInParameter.LEVEL_IS_BUILDING_STORY, 1);
    }
    public double Elevation => Get<double>(BuiltInParameter.LEVEL_ELEV);
}

public partial class LevelType : ElementType
{
    internal LevelType() { cat = (long)BuiltInCategory.OST_Levels; }
}

public partial class View : Element
{
    internal bool isTemplate;
    internal View() { cat = (long)BuiltInCategory.OST_Views; }
    public bool IsTemplate => isTemplate;

    /// <summary>Whether a view-scoped collector of this view sees the element: what the view
    /// owns, and the model elements it doesn't hide.</summary>
    internal virtual bool Shows(Element e)
    {
        if (Hides(e)) return false;
        if (e.ownerViewId == id) return true;
        if (e.ownerViewId != -1 || e is ElementType || isTemplate) return false;
        return e.Category?.CategoryType == CategoryType.Model;
    }
}

public partial class Material : Element
{
    internal Material()
    {
        cat = (long)BuiltInCategory.OST_Materials;
        foreach (var bip in new[] { BuiltInParameter.ALL_MODEL_DESCRIPTION, BuiltInParameter.ALL_MODEL_MANUFACTURER, BuiltInParameter.ALL_MODEL_MODEL,
                     BuiltInParameter.ALL_MODEL_COST, BuiltInParameter.ALL_MODEL_URL, BuiltInParameter.ALL_MODEL_MARK }) AddParam(bip);
    }
}

public partial class FillPatternElement : Element
{
}
