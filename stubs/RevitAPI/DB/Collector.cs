// Stand-in for Revit's API, written from the add-in's calls: FilteredElementCollector and the
// element filters, which filter the document's elements for real.
namespace Autodesk.Revit.DB;

public abstract partial class ElementFilter
{
    internal abstract bool Passes(Element e);
}

public partial class ElementClassFilter : ElementFilter
{
    private readonly Type type;
    private readonly bool inverted;
    public ElementClassFilter(Type type) : this(type, false) { }
    public ElementClassFilter(Type type, bool inverted) { this.type = type; this.inverted = inverted; }
    internal override bool Passes(Element e) => type.IsInstanceOfType(e) != inverted;
}

public partial class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<long> ids;
    private readonly bool inverted;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) { ids = categories.Select(c => (long)c).ToHashSet(); this.inverted = inverted; }
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
    public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) { ids = categoryIds.Select(c => c.Value).ToHashSet(); this.inverted = inverted; }
    internal override bool Passes(Element e) => ids.Contains(e.cat) != inverted;
}

public partial class LogicalOrFilter : ElementFilter
{
    private readonly List<ElementFilter> filters;
    public LogicalOrFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
    public LogicalOrFilter(ElementFilter filter1, ElementFilter filter2) { filters = new() { filter1, filter2 }; }
    public IList<ElementFilter> GetFilters() => filters.ToList();
    internal override bool Passes(Element e) => filters.Any(f => f.Passes(e));
}

public partial class LogicalAndFilter : ElementFilter
{
    private readonly List<ElementFilter> filters;
    public LogicalAndFilter(IList<ElementFilter> filters) { this.filters = filters.ToList(); }
    public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { filters = new() { filter1, filter2 }; }
    public IList<ElementFilter> GetFilters() => filters.ToList();
    internal override bool Passes(Element e) => filters.All(f => f.Passes(e));
}

/// <summary>Filters the document's live elements; each step narrows the set.</summary>
public partial class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document doc;
    private readonly List<Func<Element, bool>> steps = new();

    public FilteredElementCollector(Document document) { doc = document; }
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        doc = document;
        var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
        steps.Add(view.Shows);
    }
    public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
    {
        doc = document;
        var set = elementIds.Select(i => i.Value).ToHashSet();
        steps.Add(e => set.Contains(e.id));
    }

    private FilteredElementCollector Where(Func<Element, bool> f) { steps.Add(f); return this; }
    /// <summary>
    /// Any type is accepted here, unlike Revit, which rejects some classes such as Room. Those must
    /// be collected through a base class like SpatialElement or by category.
    /// </summary>
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.cat == (long)category);
    public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
    public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);

    /// <summary>
    /// Filtering is run again on each call and reflects the elements at that moment. A collector
    /// with no step returns every element here, while Revit throws when elements are taken from a
    /// collector without a filter.
    /// </summary>
    private List<Element> Run() => doc.elements.Values.Where(e => steps.All(s => s(e))).ToList();
    public IList<Element> ToElements() => Run();
    public ICollection<ElementId> ToElementIds() => Run().Select(e => e.Id).ToList();
    public IEnumerator<Element> GetEnumerator() => Run().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
