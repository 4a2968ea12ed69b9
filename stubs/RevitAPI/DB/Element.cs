// Stand-in for Revit's API, written from the add-in's calls: elements, element types and
// their locations. An element's state lives in plain fields (saved to the model file and
// restored on rollback by DocumentStore) and in its typed parameters.
namespace Autodesk.Revit.DB;

public partial class Element
{
    [NonSerialized] internal Document doc;
    [NonSerialized] internal bool deleted;
    /// <summary>The element's parameters; saved by key under "params".</summary>
    [NonSerialized] internal List<Parameter> prms = new();
    internal long id;
    internal string name = "";
    internal long cat = -1;
    internal long typeId = -1;
    internal long levelId = -1;
    internal long ownerViewId = -1;
    internal string uniqueId;
    /// <summary>Where the element stands (a LocationPoint or LocationCurve), or null.</summary>
    internal Location location;

    public Document Document => doc;
    public ElementId Id => new(id);
    public string UniqueId => uniqueId;
    public bool IsValidObject => doc != null && !deleted;
    public virtual string Name
    {
        get => deleted ? throw new Autodesk.Revit.Exceptions.InvalidObjectException("The referenced object is not valid, possibly because it has been deleted.") : name;
        set { doc?.AssertModifiable(); SetName(value); }
    }
    /// <summary>Renames without the transaction check; subclasses refuse taken names here.</summary>
    internal virtual void SetName(string value) => name = value;

    public Category Category => cat == -1 ? null : doc?.Settings.Categories.FindById(cat);
    public ElementId LevelId => new(levelId);
    public ElementId OwnerViewId => new(ownerViewId);
    public bool ViewSpecific => ownerViewId != -1;
    public ElementId GetTypeId() => new(typeId);
    public Location Location { get { if (location != null) location.owner = this; return location; } }
    /// <summary>Called after the location's point or curve changed (stand-in hook).</summary>
    internal virtual void OnLocationChanged() { }

    // ---- parameters ----
    /// <summary>Adds a built-in parameter with its stand-in metadata (stand-in helper).</summary>
    internal Parameter AddParam(BuiltInParameter bip, object value = null, bool? readOnly = null)
    {
        var existing = prms.FirstOrDefault(p => p.def is InternalDefinition d && d.BuiltInParameter == bip);
        if (existing != null) { if (value != null) existing.val = value; return existing; }
        var p = new Parameter(this, BipInfo.Definition(bip), value, readOnly ?? BipInfo.Get(bip).ReadOnly);
        prms.Add(p);
        return p;
    }
    /// <summary>Value of one of the element's own parameters (stand-in helper).</summary>
    internal T Get<T>(BuiltInParameter bip, T dflt = default)
    {
        var p = get_Parameter(bip);
        if (p?.val == null) return dflt;
        return (T)Convert.ChangeType(p.val, typeof(T));
    }
    /// <summary>Sets a parameter value without the read-only check (stand-in helper).</summary>
    internal void Put(BuiltInParameter bip, object value)
    {
        doc?.AssertModifiable();
        AddParam(bip).val = value;
    }
    internal virtual void OnParameterChanged(Parameter p) { }
    /// <summary>A parameter of the element's own kind that a model file names by key (stand-in hook).</summary>
    internal virtual Definition OwnDefinition(string key) => null;
    /// <summary>Called after the element was read from a file or restored by a rollback.</summary>
    internal virtual void AfterLoad() { }

    public ParameterSet Parameters => new(prms);
    public IList<Parameter> GetOrderedParameters() => prms.ToList();
    public Parameter get_Parameter(BuiltInParameter parameterId)
        => prms.FirstOrDefault(p => p.def is InternalDefinition d && d.BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);
    public Parameter get_Parameter(Guid guid) => prms.FirstOrDefault(p => p.def is InternalDefinition { guid: { } g } && g == guid);
    public Parameter get_Parameter(Definition parameterDefinition)
        => prms.FirstOrDefault(p => p.def == parameterDefinition || (p.def.Key == parameterDefinition?.Key && p.def.Name == parameterDefinition?.Name));
    public Parameter LookupParameter(string name) => prms.FirstOrDefault(p => p.def.Name == name);

    /// <summary>Ids this element depends on: deleting one of them deletes this element too.</summary>
    internal virtual IEnumerable<long> DependsOn()
    {
        yield return typeId;
        yield return ownerViewId;
        yield return levelId;
    }
}

public partial class ElementType : Element
{
    public virtual string FamilyName => GetType().Name;
}

public abstract partial class Location
{
    [NonSerialized] internal Element owner;
    protected void Changing() => owner?.doc?.AssertModifiable();
    protected void Changed() => owner?.OnLocationChanged();
}

public partial class LocationPoint : Location
{
    internal XYZ point = XYZ.Zero;
    internal double rotation;
    public XYZ Point { get => point; set { Changing(); point = value; Changed(); } }
    public double Rotation => rotation;
}

public partial class LocationCurve : Location
{
    internal Curve curve;
    public Curve Curve { get => curve; set { Changing(); curve = value; Changed(); } }
}
