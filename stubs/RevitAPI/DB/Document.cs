// Stand-in for Revit's API, written from the add-in's calls: an in-memory document of
// elements keyed by ElementId, saved to and read from the stand-in's JSON model format.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

public partial class Document
{
    [NonSerialized] internal Application app;
    /// <summary>Live elements by id.</summary>
    [NonSerialized] internal SortedDictionary<long, Element> elements = new();
    /// <summary>Every element object this document ever held, so a rollback restores the same objects.</summary>
    [NonSerialized] internal Dictionary<long, Element> ever = new();
    [NonSerialized] internal string pathName = "";
    [NonSerialized] internal string title = "";
    [NonSerialized] internal bool isLinked;
    [NonSerialized] internal bool modified;
    [NonSerialized] internal readonly List<TransactionFrame> frames = new();
    [NonSerialized] internal readonly List<FailureMessageAccessor> posted = new();
    internal bool isFamily;
    internal long nextId = 1000;
    internal Dictionary<long, CategoryData> categoryData = new();

    internal Document(Application app)
    {
        this.app = app;
        foreach (var c in Categories.BuiltIn()) categoryData[c.id] = c;
    }
    private Document() : this(null) { }

    public Application Application => app;
    public string Title => title;
    public string PathName => pathName;
    public bool IsFamilyDocument => isFamily;
    public bool IsLinked => isLinked;
    public bool IsReadOnly => isLinked;
    public bool IsModifiable => frames.Any(f => f.modifies);
    public Settings Settings => new(this);
    public Units GetUnits() => new();

    public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var e) ? e : null;
    public Element GetElement(string uniqueId) => elements.Values.FirstOrDefault(e => e.uniqueId == uniqueId);

    internal void AssertModifiable()
    {
        if (isLinked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is a linked document and cannot be modified.");
        if (!IsModifiable) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
    }

    /// <summary>Adds a new element (or one read from a file, keeping its id).</summary>
    internal T Add<T>(T e, bool keepId = false) where T : Element
    {
        if (!keepId) { AssertModifiable(); e.id = nextId++; }
        else nextId = Math.Max(nextId, e.id + 1);
        e.doc = this;
        e.deleted = false;
        e.uniqueId ??= Guid.NewGuid().ToString() + "-" + e.id.ToString("x8");
        foreach (var p in e.prms) p.owner = e;
        elements[e.id] = e;
        ever[e.id] = e;
        if (!keepId) OnElementAdded(e);
        return e;
    }
    /// <summary>Hook for parts of the stand-in that give new elements more (bound parameters).</summary>
    partial void OnElementAdded(Element e);
    /// <summary>Hook for parts of the stand-in that clean up after deleted elements (their parameters).</summary>
    partial void OnElementsDeleted(HashSet<long> gone);

    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new[] { elementId });
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        AssertModifiable();
        var gone = new HashSet<long>();
        foreach (var id in elementIds)
        {
            if (!elements.ContainsKey(id.Value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {id} does not exist in the document.");
            gone.Add(id.Value);
        }
        // Dependents go too: instances of a deleted type, elements on a deleted level or view, hosted elements.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (var e in elements.Values)
                if (!gone.Contains(e.id) && e.DependsOn().Any(gone.Contains)) { gone.Add(e.id); grew = true; }
        }
        foreach (var id in gone) { elements[id].deleted = true; elements.Remove(id); }
        OnElementsDeleted(gone);
        return gone.OrderBy(x => x).Select(x => new ElementId(x)).ToList();
    }

    /// <summary>The definition a model file's parameter key names: a BuiltInParameter name, or
    /// (through ResolveMore) a shared or project parameter of this document.</summary>
    internal Definition ResolveDefinition(string key)
    {
        if (Enum.TryParse<BuiltInParameter>(key, out var bip) && BipInfo.Get(bip) != null) return BipInfo.Definition(bip);
        Definition def = null;
        ResolveMore(key, ref def);
        return def;
    }
    partial void ResolveMore(string key, ref Definition def);

    public void Regenerate() => AssertModifiable();

    /// <summary>Posts a failure to the running transaction; Commit hands it to the failures preprocessor.</summary>
    internal void PostFailure(FailureSeverity severity, string text, params long[] ids)
        => posted.Add(new FailureMessageAccessor(severity, text, ids));

    // ---- files ----
    public void Save()
    {
        if (string.IsNullOrEmpty(pathName)) throw new InvalidOperationException("The document has never been saved; use SaveAs.");
        if (frames.Count > 0) throw new Autodesk.Revit.Exceptions.ModificationForbiddenException("The document cannot be saved while a transaction is open.");
        DocumentStore.Write(this, pathName);
        modified = false;
    }
    public void SaveAs(string filepath) => SaveAs(filepath, new SaveAsOptions());
    public void SaveAs(string filepath, SaveAsOptions options)
    {
        if (frames.Count > 0) throw new Autodesk.Revit.Exceptions.ModificationForbiddenException("The document cannot be saved while a transaction is open.");
        var full = Path.GetFullPath(filepath);
        if (File.Exists(full) && !options.OverwriteExistingFile)
            throw new Autodesk.Revit.Exceptions.FileArgumentAlreadyExistsException($"The file '{full}' already exists.");
        DocumentStore.Write(this, full);
        pathName = full;
        title = TitleOf(full);
        modified = false;
    }
    public bool Close() => Close(true);
    public bool Close(bool saveModified)
    {
        if (frames.Count > 0) throw new InvalidOperationException("The document cannot be closed while a transaction is open.");
        if (saveModified && modified && !string.IsNullOrEmpty(pathName)) Save();
        app?.documents.Remove(this);
        return true;
    }

    internal static string TitleOf(string path) => Path.GetFileNameWithoutExtension(path);
}

public partial class SaveAsOptions
{
    public bool OverwriteExistingFile { get; set; }
}

public enum UnitSystem { Imperial = 0, Metric = 1 }
