// Stand-in for Revit's API, written from the add-in's calls: what the type catalog's pattern B
// reads (line and fill patterns, text note and dimension types, view family types, the filters
// of a view, a filter's categories, material graphics).
namespace Autodesk.Revit.DB;

// ---- line and fill patterns ----
public enum LinePatternSegmentType { Dash = 0, Space = 1, Dot = 2 }

public partial class LinePatternSegment
{
    public LinePatternSegmentType Type { get; set; }
    /// <summary>In feet.</summary>
    public double Length { get; set; }
}

public partial class LinePattern
{
    internal List<LinePatternSegment> segments = new();
    public IList<LinePatternSegment> GetSegments() => segments.ToList();
}

public partial class LinePatternElement
{
    internal LinePattern pattern = new();
    public LinePattern GetLinePattern() => pattern;
}

public partial class FillPattern
{
    internal bool solid;
    public bool IsSolidFill => solid;
}

public partial class FillPatternElement
{
    internal FillPattern pattern = new();
    public FillPattern GetFillPattern() => pattern;
}

// ---- text note and dimension types ----
public partial class TextNoteType
{
    internal TextNoteType()
    {
        cat = (long)BuiltInCategory.OST_TextNotes;
        AddParam(BuiltInParameter.TEXT_FONT, "Arial");
        AddParam(BuiltInParameter.TEXT_SIZE, 2.5 / 304.8);
        AddParam(BuiltInParameter.TEXT_WIDTH_SCALE, 1.0);
        AddParam(BuiltInParameter.TEXT_STYLE_BOLD, 0);
        AddParam(BuiltInParameter.TEXT_STYLE_ITALIC, 0);
        AddParam(BuiltInParameter.TEXT_STYLE_UNDERLINE, 0);
        AddParam(BuiltInParameter.LINE_COLOR, 0);
    }
}

public enum DimensionStyleType { Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, SpotSlope = 6, Diameter = 7, LinearFixed = 8 }

public partial class DimensionType
{
    internal DimensionStyleType styleType;
    internal DimensionType()
    {
        cat = (long)BuiltInCategory.OST_Dimensions;
        AddParam(BuiltInParameter.DIM_LEADER_ARROWHEAD);
        AddParam(BuiltInParameter.LINE_PEN, 1);
        AddParam(BuiltInParameter.LINE_COLOR, 0);
        AddParam(BuiltInParameter.TEXT_SIZE, 2.5 / 304.8);
        AddParam(BuiltInParameter.TEXT_FONT, "Arial");
    }
    public DimensionStyleType StyleType => styleType;
}

// ---- views and filters ----
public enum ViewFamily
{
    Invalid = 0, ThreeDimensional = 1, Walkthrough = 2, ImageView = 3, Schedule = 4, CostReport = 5,
    Sheet = 6, Legend = 7, FloorPlan = 8, CeilingPlan = 9, AreaPlan = 10, StructuralPlan = 11,
    Section = 12, Elevation = 13, Detail = 14, Drafting = 15,
}

public partial class ViewFamilyType
{
    internal ViewFamily viewFamily;
    public ViewFamily ViewFamily => viewFamily;
}

public partial class View
{
    /// <summary>Parameters a template leaves to the views that use it.</summary>
    internal List<long> nonControlledIds = new();
    public ICollection<ElementId> GetNonControlledTemplateParameterIds() => nonControlledIds.Select(i => new ElementId(i)).ToList();
}

// ---- material graphics ----
public partial class Material
{
    internal Color color = new(127, 127, 127);
    internal int transparency;
    internal int shininess = 64;
    internal int smoothness = 50;
    internal string materialClass = "";
    internal string materialCategory = "";
    internal long surfaceForegroundPatternId = -1, surfaceBackgroundPatternId = -1, cutForegroundPatternId = -1, cutBackgroundPatternId = -1;
    public Color Color { get => color; set { Changing(); color = value; } }
    /// <summary>0 to 100.</summary>
    public int Transparency
    {
        get => transparency;
        set { if (value < 0 || value > 100) throw new Autodesk.Revit.Exceptions.ArgumentException("The transparency must be between 0 and 100."); Changing(); transparency = value; }
    }
    /// <summary>
    /// Shininess and Smoothness are read-only in this stub, unlike Revit, where both can also be
    /// set.
    /// </summary>
    public int Shininess => shininess;
    public int Smoothness => smoothness;
    public string MaterialClass { get => materialClass; set { Changing(); materialClass = value; } }
    public string MaterialCategory { get => materialCategory; set { Changing(); materialCategory = value; } }
    public ElementId SurfaceForegroundPatternId { get => new(surfaceForegroundPatternId); set => surfaceForegroundPatternId = PatternId(value); }
    public ElementId SurfaceBackgroundPatternId { get => new(surfaceBackgroundPatternId); set => surfaceBackgroundPatternId = PatternId(value); }
    public ElementId CutForegroundPatternId { get => new(cutForegroundPatternId); set => cutForegroundPatternId = PatternId(value); }
    public ElementId CutBackgroundPatternId { get => new(cutBackgroundPatternId); set => cutBackgroundPatternId = PatternId(value); }
}
