// Stand-in for Revit's API, written from the add-in's calls: element bounding boxes, hiding
// elements and categories in a view, copying view elements between views (and documents) and
// rotating elements.
namespace Autodesk.Revit.DB;

public partial class Element
{
    public BoundingBoxXYZ get_BoundingBox(View view) => Box();
    /// <summary>The box around the element's location point or curve (elements have no other geometry here).</summary>
    internal virtual BoundingBoxXYZ Box()
    {
        var pts = location switch { LocationPoint lp => new[] { lp.point }, LocationCurve lc => lc.curve.Tessellate().ToArray(), _ => null };
        if (pts == null) return null;
        return new BoundingBoxXYZ
        {
            Min = new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
            Max = new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)),
        };
    }

    /// <summary>Elements of a category that stand in the model or in this view; no types, no views.</summary>
    public bool CanBeHidden(View view) => this is not ElementType and not View && Category != null && (ownerViewId == -1 || ownerViewId == view.id);

    /// <summary>A copy in a document, owned by a view, of a type, moved by a transform (stand-in helper).</summary>
    internal Element CopyTo(Document dst, long ownerView, long type, Transform t)
    {
        var c = DocumentStore.Clone(this);
        c.ownerViewId = ownerView;
        c.typeId = type;
        if (c.location is LocationPoint lp) lp.point = t.OfPoint(lp.point);
        if (c.location is LocationCurve lc) lc.curve = lc.curve.CreateTransformed(t);
        return dst.Add(c);
    }
}

public partial class View
{
    internal List<long> hiddenIds = new();
    internal List<long> hiddenCategoryIds = new();
    internal bool Hides(Element e) => hiddenIds.Contains(e.id) || hiddenCategoryIds.Contains(e.cat);

    public bool CanCategoryBeHidden(ElementId categoryId)
        => Category.GetCategory(doc, categoryId) is { CategoryType: CategoryType.Model or CategoryType.Annotation };
    public void SetCategoryHidden(ElementId categoryId, bool hide)
    {
        doc.AssertModifiable();
        if (!CanCategoryBeHidden(categoryId)) throw new Autodesk.Revit.Exceptions.ArgumentException($"The category {categoryId} cannot be hidden in this view.");
        var vg = Category.GetCategory(doc, categoryId).CategoryType == CategoryType.Model ? BuiltInParameter.VIS_GRAPHICS_MODEL : BuiltInParameter.VIS_GRAPHICS_ANNOTATION;
        if (Controlled(vg)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Categories cannot be modified: the view template controls their visibility.");
        hiddenCategoryIds.Remove(categoryId.Value);
        if (hide) hiddenCategoryIds.Add(categoryId.Value);
    }
    public void HideElements(ICollection<ElementId> elementIdSet)
    {
        doc.AssertModifiable();
        foreach (var i in elementIdSet)
        {
            if (doc.GetElement(i)?.CanBeHidden(this) != true) throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {i} cannot be hidden in this view.");
            if (!hiddenIds.Contains(i.Value)) hiddenIds.Add(i.Value);
        }
    }
}

public enum DuplicateTypeAction { Abort = 0, UseDestinationTypes = 1 }

public interface IDuplicateTypeNamesHandler
{
    DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
}

public partial class DuplicateTypeNamesHandlerArgs
{
    internal DuplicateTypeNamesHandlerArgs() { }
}

public partial class CopyPasteOptions
{
    internal IDuplicateTypeNamesHandler handler;
    public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) => this.handler = handler;
}

public static partial class ElementTransformUtils
{
    /// <summary>Copies elements the source view owns into the destination view; a type that the
    /// destination has under the same name is used (unless the handler aborts), else it is copied too.</summary>
    public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView, Transform additionalTransform, CopyPasteOptions options)
    {
        Document src = sourceView.Document, dst = destinationView.Document;
        dst.AssertModifiable();
        var copies = new List<ElementId>();
        foreach (var i in elementsToCopy)
        {
            var e = src.GetElement(i);
            if (e == null || e.ownerViewId != sourceView.id)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {i} is not owned by the source view.");
            var type = src == dst ? e.typeId : TypeIn(dst, src.GetElement(e.GetTypeId()) as ElementType, options);
            copies.Add(e.CopyTo(dst, destinationView.id, type, additionalTransform ?? Transform.Identity).Id);
        }
        return copies;
    }

    private static long TypeIn(Document dst, ElementType type, CopyPasteOptions options)
    {
        if (type == null) return -1;
        var same = dst.elements.Values.FirstOrDefault(x => x.GetType() == type.GetType() && x.name == type.name);
        if (same == null) return type.CopyTo(dst, -1, -1, Transform.Identity).id;
        if (options?.handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) == DuplicateTypeAction.Abort)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"Copying was cancelled: the destination has a type named '{type.name}'.");
        return same.id;
    }

    public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
    {
        document.AssertModifiable();
        var e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The element {elementId} does not exist.");
        var t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
        switch (e.Location)
        {
            case LocationPoint lp:
                // Turning about a vertical axis turns the element itself too.
                if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) < 1e-9) lp.rotation += angle * Math.Sign(axis.Direction.Z);
                lp.Point = t.OfPoint(lp.point);
                break;
            case LocationCurve lc:
                lc.Curve = lc.curve.CreateTransformed(t);
                break;
            default:
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The element {elementId} cannot be rotated.");
        }
    }
}
