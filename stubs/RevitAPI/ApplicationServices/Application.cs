// Stand-in for Revit's API, written from the add-in's calls: the session's application with
// its open documents and version strings.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices;

public partial class Application
{
    internal readonly List<Document> documents = new();
    private int newProjects;

    public string VersionNumber => "2026";
    public string SubVersionNumber => "2026.0";
    public string VersionBuild => "26.0.0.0-standin";
    /// <summary>Shortest curve Revit accepts, in feet (about 0.8 mm).</summary>
    public double ShortCurveTolerance => 0.00256026455729167;
    public DocumentSet Documents => new(documents);

    /// <summary>Path of the stand-in's project template (template.json beside this assembly).</summary>
    internal static string TemplatePath => Path.Combine(Path.GetDirectoryName(typeof(Application).Assembly.Location)!, "template.json");

    public Document NewProjectDocument(UnitSystem unitSystem)
    {
        var doc = DocumentStore.Read(this, TemplatePath);
        doc.pathName = "";
        doc.title = "Project" + (++newProjects);
        documents.Add(doc);
        return doc;
    }

    public Document OpenDocumentFile(string fileName)
    {
        if (!File.Exists(fileName)) throw new Autodesk.Revit.Exceptions.FileNotFoundException($"The file '{fileName}' does not exist.");
        var full = Path.GetFullPath(fileName);
        var open = OpenModel(full);
        if (open != null) return open;
        var doc = DocumentStore.Read(this, full);
        documents.Add(doc);
        OnOpened(doc);
        return doc;
    }
    /// <summary>The model (not a linked copy) open from this file, if any.</summary>
    internal Document OpenModel(string fullPath)
        => documents.FirstOrDefault(d => !d.isLinked && string.Equals(d.pathName, fullPath, StringComparison.OrdinalIgnoreCase));
    /// <summary>Hook for parts of the stand-in that do more when a model is opened (its links).</summary>
    partial void OnOpened(Document doc);
}

public partial class ControlledApplication
{
    // Revit keeps the application in this non-public field; the add-in reads it by reflection.
    private readonly Application m_application;
    internal ControlledApplication(Application application) { m_application = application; }
    public string VersionNumber => m_application.VersionNumber;
    public string SubVersionNumber => m_application.SubVersionNumber;
    public string VersionBuild => m_application.VersionBuild;
}

/// <summary>The open documents, in the order they were opened.</summary>
public partial class DocumentSet : IEnumerable<Document>
{
    private readonly List<Document> items;
    internal DocumentSet(IEnumerable<Document> items) { this.items = items.ToList(); }
    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public IEnumerator<Document> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
