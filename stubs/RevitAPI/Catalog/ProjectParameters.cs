// Stand-in for Revit's API, written from the add-in's calls: what the type catalog's pattern F
// reads (project information, shared parameter elements, the document's parameter bindings).
namespace Autodesk.Revit.DB;

public partial class ProjectInfo : Element
{
    internal ProjectInfo() { cat = (long)BuiltInCategory.OST_ProjectInformation; }
}

public partial class ParameterElement
{
    /// <summary>Categories the parameter is bound to; none: not bound.</summary>
    internal List<long> boundCategoryIds = new();
}

public partial class SharedParameterElement
{
    public Guid GuidValue => guid;
}

public partial class Document
{
    public BindingMap ParameterBindings => new(this);
}

/// <summary>The document's bound project and shared parameters.</summary>
public partial class BindingMap
{
    private readonly Document doc;
    internal BindingMap(Document doc) { this.doc = doc; }
    public DefinitionBindingMapIterator ForwardIterator()
        => new(doc.elements.Values.OfType<ParameterElement>().Where(p => p.boundCategoryIds.Count > 0)
            .Select(p => (Definition)new InternalDefinition(p.Name, new ForgeTypeId()) { elementId = p.id, guid = (p as SharedParameterElement)?.guid }).ToList());
}

public partial class DefinitionBindingMapIterator
{
    private readonly List<Definition> keys;
    private int at = -1;
    internal DefinitionBindingMapIterator(List<Definition> keys) { this.keys = keys; }
    public void Reset() => at = -1;
    public bool MoveNext() => ++at < keys.Count;
    public Definition Key => at >= 0 && at < keys.Count ? keys[at] : null;
}
