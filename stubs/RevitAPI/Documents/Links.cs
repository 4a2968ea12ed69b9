// Stand-in for Revit's API, written from the add-in's calls: Revit links. A link type names the
// linked model's file (absolute, or relative to the host model's folder); loading reads that file
// as a linked (read-only) document of the session. A RevitLinkInstance places the type with a
// transform.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

public enum ImportPlacement { Centered = 0, Origin = 1, Shared = 2 }
public enum LinkLoadResultType { LinkLoaded = 1, LinkNotFound = 2, LinkNotOpenable = 3, LinkOpenAsHost = 4 }
public enum LinkedFileStatus { Loaded = 1, NotFound = 2, Unloaded = 3 }
public enum AttachmentType { Attachment = 0, Overlay = 1 }

public partial class RevitLinkOptions
{
    internal readonly bool relative;
    public RevitLinkOptions(bool isRelative) { relative = isRelative; }
}

public partial class LinkLoadResult
{
    internal LinkLoadResult(ElementId id, LinkLoadResultType result) { ElementId = id; LoadResult = result; }
    public ElementId ElementId { get; }
    public LinkLoadResultType LoadResult { get; }
}

public partial class ExternalFileReference
{
    private readonly string path;
    internal ExternalFileReference(string path) { this.path = path; }
    public ModelPath GetAbsolutePath() => new(path);
}

public partial class RevitLinkType
{
    /// <summary>The linked file: absolute, or relative to the host model's folder.</summary>
    internal string path = "";
    internal bool relative;
    internal AttachmentType attachment;
    internal long parentLinkId = -1;
    /// <summary>The linked document while the link is loaded.</summary>
    [NonSerialized] internal Document linkDoc;

    internal RevitLinkType() { cat = (long)BuiltInCategory.OST_RvtLinks; }

    internal string FullPath => Path.IsPathRooted(path) ? path
        : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(doc?.PathName ?? "") ?? "", path));
    internal bool Loaded => linkDoc != null && doc?.app?.documents.Contains(linkDoc) == true;

    public static bool IsLoaded(Document document, ElementId typeId)
        => (document.GetElement(typeId) as RevitLinkType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a RevitLinkType.")).Loaded;
    public LinkedFileStatus GetLinkedFileStatus()
        => Loaded ? LinkedFileStatus.Loaded : File.Exists(FullPath) ? LinkedFileStatus.Unloaded : LinkedFileStatus.NotFound;
    public AttachmentType AttachmentType => attachment;
    public bool IsNestedLink => parentLinkId != -1;
    public ExternalFileReference GetExternalFileReference() => new(FullPath);

    public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
    {
        document.AssertModifiable();
        if (document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("document is not a project document.");
        var full = Path.GetFullPath(path.path);
        if (!File.Exists(full)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The path to be linked in doesn't exist: {full}");
        if (document.elements.Values.OfType<RevitLinkType>().Any(t => string.Equals(t.FullPath, full, StringComparison.OrdinalIgnoreCase)))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The document already contains a linked model at path {full}.");
        var linked = ReadLinked(document.app, full) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The input path {full} does not represent a Revit model.");
        var lt = document.Add(new RevitLinkType { name = Path.GetFileName(full), path = full, relative = options.relative, linkDoc = linked });
        return new LinkLoadResult(lt.Id, LinkLoadResultType.LinkLoaded);
    }

    /// <summary>Reads the linked file; a file that is open as a model of its own is refused.</summary>
    public LinkLoadResult Load()
    {
        if (doc.frames.Count > 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Links cannot be loaded while a transaction is open.");
        var full = FullPath;
        if (!File.Exists(full)) return new LinkLoadResult(Id, LinkLoadResultType.LinkNotFound);
        if (doc.app.OpenModel(full) != null)
            return new LinkLoadResult(Id, LinkLoadResultType.LinkOpenAsHost);
        linkDoc = ReadLinked(doc.app, full);
        return new LinkLoadResult(Id, linkDoc == null ? LinkLoadResultType.LinkNotOpenable : LinkLoadResultType.LinkLoaded);
    }

    public LinkLoadResult Reload()
    {
        if (linkDoc != null) doc.app.documents.Remove(linkDoc);
        linkDoc = null;
        return Load();
    }

    /// <summary>The linked document of a file (read once per session); null when the file is
    /// missing or not a model.</summary>
    internal static Document ReadLinked(Application app, string full)
    {
        var doc = app.documents.FirstOrDefault(d => d.isLinked && string.Equals(d.pathName, full, StringComparison.OrdinalIgnoreCase));
        if (doc != null || !File.Exists(full)) return doc;
        try { doc = DocumentStore.Read(app, full); }
        catch (InvalidOperationException) { return null; }
        doc.isLinked = true;
        app.documents.Add(doc);
        return doc;
    }
}

public partial class RevitLinkInstance
{
    internal Transform transform = new();
    internal bool pinned;

    internal RevitLinkInstance() { cat = (long)BuiltInCategory.OST_RvtLinks; }

    public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId, ImportPlacement placement)
    {
        var lt = document.GetElement(revitLinkTypeId) as RevitLinkType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("revitLinkTypeId is not a RevitLinkType.");
        // The placement argument is ignored here; Revit positions the new instance by it.
        return document.Add(new RevitLinkInstance { typeId = lt.id, name = lt.Name });
    }

    public bool Pinned { get => pinned; set { doc?.AssertModifiable(); pinned = value; } }
    public Document GetLinkDocument() => doc?.GetElement(GetTypeId()) is RevitLinkType { Loaded: true } t ? t.linkDoc : null;
    public Transform GetTotalTransform() => new() { Origin = transform.Origin, BasisX = transform.BasisX, BasisY = transform.BasisY, BasisZ = transform.BasisZ };
}

public partial class Transform
{
    public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;
}

public static partial class ModelPathUtils
{
    /// <summary>
    /// A null path gives an empty string here; Revit throws for a null argument.
    /// </summary>
    public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.path ?? "";
}
