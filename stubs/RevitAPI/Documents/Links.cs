// Stand-in for Revit's API, written from the add-in's calls: Revit links. A link type names the
// linked model's file; loading reads that file as a linked (read-only) document of the session.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

public enum ImportPlacement { Centered = 0, Origin = 1, Shared = 2 }
public enum LinkLoadResultType { LinkLoaded = 0 }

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

public partial class RevitLinkType
{
    /// <summary>Full path of the linked model.</summary>
    internal string path;
    internal bool relative;
    /// <summary>The linked document while the link is loaded.</summary>
    [NonSerialized] internal Document linkDoc;

    internal RevitLinkType() { cat = (long)BuiltInCategory.OST_RvtLinks; }

    public static bool IsLoaded(Document document, ElementId typeId)
        => (document.GetElement(typeId) as RevitLinkType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a RevitLinkType.")).linkDoc != null;

    public static LinkLoadResult Create(Document document, ModelPath path, RevitLinkOptions options)
    {
        document.AssertModifiable();
        if (document.IsFamilyDocument) throw new Autodesk.Revit.Exceptions.ArgumentException("document is not a project document.");
        var full = Path.GetFullPath(path.path);
        if (!File.Exists(full)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The path to be linked in doesn't exist: {full}");
        if (document.elements.Values.OfType<RevitLinkType>().Any(t => string.Equals(t.path, full, StringComparison.OrdinalIgnoreCase)))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The document already contains a linked model at path {full}.");
        var linked = ReadLinked(document.app, full) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The input path {full} does not represent a Revit model.");
        var lt = document.Add(new RevitLinkType { name = Path.GetFileName(full), path = full, relative = options.relative, linkDoc = linked });
        return new LinkLoadResult(lt.Id, LinkLoadResultType.LinkLoaded);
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
    internal RevitLinkInstance() { cat = (long)BuiltInCategory.OST_RvtLinks; }

    public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId, ImportPlacement placement)
    {
        var lt = document.GetElement(revitLinkTypeId) as RevitLinkType ?? throw new Autodesk.Revit.Exceptions.ArgumentException("revitLinkTypeId is not a RevitLinkType.");
        return document.Add(new RevitLinkInstance { typeId = lt.id, name = lt.Name });
    }
}
