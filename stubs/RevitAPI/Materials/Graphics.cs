// Stand-in for Revit's API, written from the add-in's calls: filled region types and the line
// graphics of categories and line styles (OST_Lines subcategories).
namespace Autodesk.Revit.DB;

public partial class FilledRegionType : ElementType
{
    internal long foregroundPatternId = -1, backgroundPatternId = -1;
    internal Color foregroundPatternColor = new();
    internal bool isMasking;

    internal FilledRegionType() { cat = (long)BuiltInCategory.OST_DetailComponents; }

    public ElementId ForegroundPatternId { get => new(foregroundPatternId); set => foregroundPatternId = PatternId(value); }
    public ElementId BackgroundPatternId { get => new(backgroundPatternId); set => backgroundPatternId = PatternId(value); }
    public Color ForegroundPatternColor { get => foregroundPatternColor; set { doc.AssertModifiable(); foregroundPatternColor = value; } }
    public bool IsMasking { get => isMasking; set { doc.AssertModifiable(); isMasking = value; } }

    private long PatternId(ElementId value)
    {
        doc.AssertModifiable();
        if (value != ElementId.InvalidElementId && doc.GetElement(value) is not FillPatternElement)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The id {value} is not a fill pattern.");
        return value.Value;
    }
}

public partial class LinePatternElement
{
    /// <summary>The stand-in's solid pattern is no element: InvalidElementId, as a category without a pattern has.</summary>
    public static ElementId GetSolidPatternId() => ElementId.InvalidElementId;
}

public partial class Category
{
    /// <summary>Pen weights 1 to 16.</summary>
    public void SetLineWeight(int lineWeight, GraphicsStyleType graphicsStyleType)
    {
        if (lineWeight < 1 || lineWeight > 16) throw new Autodesk.Revit.Exceptions.ArgumentException("The line weight must be between 1 and 16.");
        doc.AssertModifiable();
        if (graphicsStyleType == GraphicsStyleType.Cut) data.lineWeightCut = lineWeight;
        else data.lineWeightProjection = lineWeight;
    }

    public void SetLinePatternId(ElementId linePatternId, GraphicsStyleType graphicsStyleType)
    {
        if (linePatternId != LinePatternElement.GetSolidPatternId() && doc.GetElement(linePatternId) is not LinePatternElement)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The id {linePatternId} is not a line pattern.");
        doc.AssertModifiable();
        data.linePatternId = linePatternId.Value;
    }
}
