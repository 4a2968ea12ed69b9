// Stand-in for Revit's API, written from the add-in's calls: a document's worksets (saved with
// it; none unless the model is workshared) and the workset collector.
namespace Autodesk.Revit.DB;

public enum WorksetKind { OtherWorkset = 0, UserWorkset = 1, FamilyWorkset = 2, StandardWorkset = 3, ViewWorkset = 4 }

public partial class Workset
{
    internal int id;
    internal string name = "";
    internal WorksetKind kind = WorksetKind.UserWorkset;
}

public partial class FilteredWorksetCollector : IEnumerable<Workset>
{
    private IEnumerable<Workset> items;
    public FilteredWorksetCollector(Document document) { items = document.worksets; }
    public FilteredWorksetCollector OfKind(WorksetKind worksetKind) { items = items.Where(w => w.kind == worksetKind); return this; }
    public IEnumerator<Workset> GetEnumerator() => items.ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Document
{
    internal List<Workset> worksets = new();
}
