// Stand-in for Revit's API, written from the add-in's calls: what the type catalog's pattern A
// reads (category graphics, phases and an element's phase status, worksets, base points).
namespace Autodesk.Revit.DB;

public enum GraphicsStyleType { Projection = 1, Cut = 2 }

/// <summary>Graphics of a category or subcategory (object styles, line styles).</summary>
internal partial class CategoryData
{
    public int? lineWeightProjection = 1;
    public int? lineWeightCut;
    public Color lineColor = new();
    public long linePatternId = -1;
    public long materialId = -1;
}

public partial class Category
{
    public int? GetLineWeight(GraphicsStyleType graphicsStyleType)
        => graphicsStyleType == GraphicsStyleType.Cut ? data.lineWeightCut : data.lineWeightProjection;
    public Color LineColor { get => data.lineColor; set { doc.AssertModifiable(); data.lineColor = value; } }
    /// <summary>InvalidElementId means solid.</summary>
    public ElementId GetLinePatternId(GraphicsStyleType graphicsStyleType) => new(data.linePatternId);
    public Material Material => doc.GetElement(new ElementId(data.materialId)) as Material;
}

// ---- phases ----
public enum ElementOnPhaseStatus { None = 0, Past = 1, Existing = 2, Demolished = 3, New = 4, Temporary = 5, Future = 6 }

/// <summary>The document's phases in their order (the order they were made in).</summary>
public partial class PhaseArray : IEnumerable<Phase>
{
    private readonly List<Phase> items;
    internal PhaseArray(IEnumerable<Phase> items) { this.items = items.ToList(); }
    public IEnumerator<Phase> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public partial class Document
{
    public PhaseArray Phases => new(elements.Values.OfType<Phase>());
    /// <summary>The document's worksets (none unless the model is workshared).</summary>
    internal List<Workset> worksets = new();
}

public partial class Element
{
    /// <summary>From the element's Phase Created / Phase Demolished; None for elements without phasing.</summary>
    public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
    {
        var order = doc.Phases.Select(p => p.id).ToList();
        int at = order.IndexOf(phaseId.Value);
        if (at < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The id does not represent a valid phase.");
        var created = get_Parameter(BuiltInParameter.PHASE_CREATED);
        if (created == null) return ElementOnPhaseStatus.None;
        int c = order.IndexOf(created.AsElementId().Value);
        int d = order.IndexOf(get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId().Value ?? -1);
        if (d < 0) d = int.MaxValue;
        if (c > at) return ElementOnPhaseStatus.Future;
        if (d < at) return ElementOnPhaseStatus.Past;
        if (c == at) return d == at ? ElementOnPhaseStatus.Temporary : ElementOnPhaseStatus.New;
        return d == at ? ElementOnPhaseStatus.Demolished : ElementOnPhaseStatus.Existing;
    }
}

// ---- worksets ----
public enum WorksetKind { OtherWorkset = 0, UserWorkset = 1, FamilyWorkset = 2, StandardWorkset = 3, ViewWorkset = 4 }

public partial class WorksetId
{
    public WorksetId(int id) { IntegerValue = id; }
    public int IntegerValue { get; }
}

public partial class Workset
{
    internal int id;
    internal string name = "";
    internal WorksetKind kind = WorksetKind.UserWorkset;
    public WorksetId Id => new(id);
    public string Name => name;
}

public partial class FilteredWorksetCollector : IEnumerable<Workset>
{
    private IEnumerable<Workset> items;
    public FilteredWorksetCollector(Document document) { items = document.worksets; }
    public FilteredWorksetCollector OfKind(WorksetKind worksetKind) { items = items.Where(w => w.kind == worksetKind); return this; }
    public IEnumerator<Workset> GetEnumerator() => items.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// ---- base points ----
public partial class BasePoint
{
    /// <summary>Where the point stands in the model's internal coordinates.</summary>
    internal XYZ position = XYZ.Zero;
    internal BasePoint()
    {
        cat = (long)BuiltInCategory.OST_ProjectBasePoint;
        AddParam(BuiltInParameter.BASEPOINT_ELEVATION_PARAM, 0.0);
        AddParam(BuiltInParameter.BASEPOINT_EASTWEST_PARAM, 0.0);
        AddParam(BuiltInParameter.BASEPOINT_NORTHSOUTH_PARAM, 0.0);
        AddParam(BuiltInParameter.BASEPOINT_ANGLETON_PARAM, 0.0);
    }
    /// <summary>The survey point is the shared one.</summary>
    public bool IsShared => cat == (long)BuiltInCategory.OST_SharedBasePoint;
    public XYZ Position => position;
}
