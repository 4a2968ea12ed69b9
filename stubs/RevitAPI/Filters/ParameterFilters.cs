// Stand-in for Revit's API, written from the add-in's calls: view filters (ParameterFilterElement),
// shared parameters as elements, the parameters a category can be filtered on, and labels.
namespace Autodesk.Revit.DB;

public partial class ParameterFilterElement
{
    internal List<long> categories = new();
    /// <summary>The rules as an element filter; null for a filter of categories only.</summary>
    internal ElementFilter filter;
    internal ParameterFilterElement() { }

    public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories)
        => Create(document, name, categories, null);
    public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
    {
        document.AssertModifiable();
        if (document.elements.Values.OfType<ParameterFilterElement>().Any(f => f.name == name))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{name}' is already in use by another filter.");
        return document.Add(new ParameterFilterElement { name = name, categories = categories.Select(c => c.Value).ToList(), filter = elementFilter });
    }
    public ICollection<ElementId> GetCategories() => categories.Select(c => new ElementId(c)).ToList();
    public ElementFilter GetElementFilter() => filter;
    public bool SetElementFilter(ElementFilter elementFilter)
    {
        doc.AssertModifiable();
        filter = elementFilter;
        return true;
    }
}

public partial class ParameterElement
{
    internal ForgeTypeId spec = SpecTypeId.String.Text;
    [NonSerialized] private InternalDefinition def;
    internal ParameterElement() { }
    public InternalDefinition GetDefinition()
    {
        def ??= new InternalDefinition(name, spec) { elementId = id, guid = (this as SharedParameterElement)?.guid, element = this };
        def.Name = name;
        def.group = group;
        return def;
    }
}

public partial class SharedParameterElement
{
    internal Guid guid;
    internal SharedParameterElement() { }
}

public partial class Document
{
    /// <summary>A model file's parameter key that names a shared parameter of this document, by GUID or name.</summary>
    partial void ResolveMore(string key, ref Definition def)
    {
        def ??= elements.Values.OfType<SharedParameterElement>()
            .FirstOrDefault(p => (Guid.TryParse(key, out var g) && p.guid == g) || p.name == key)?.GetDefinition();
    }
}

public static partial class ParameterFilterUtilities
{
    /// <summary>The parameters that the elements (and types) of every given category carry: their
    /// built-in parameters and the shared parameters bound to the category.</summary>
    public static ICollection<ElementId> GetFilterableParametersInCommon(Document aDoc, ICollection<ElementId> categories)
    {
        HashSet<long> common = null;
        foreach (var cat in categories)
        {
            var ids = aDoc.elements.Values.Where(e => e.cat == cat.Value).SelectMany(e => e.prms)
                .Select(p => p.def).OfType<InternalDefinition>().Select(d => d.Id.Value).Where(v => v != -1).ToHashSet();
            if (common == null) common = ids;
            else common.IntersectWith(ids);
        }
        return (common ?? new()).Select(v => new ElementId(v)).ToList();
    }
}

public static partial class LabelUtils
{
    public static string GetLabelFor(BuiltInParameter parameterId)
        => BipInfo.Get(parameterId)?.Label ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{parameterId} is not a built-in parameter with a label.");
}
