// Stand-in for Revit's API, written from the add-in's calls: creating views (plans, area plans,
// 3D views with their section box, sections, details, drafting views, elevations on markers).
// A new view gets a free name, the last phase and its type's default template.
namespace Autodesk.Revit.DB;

public partial class View
{
    /// <summary>The parameters of views that show the model.</summary>
    internal void AddModelViewParams()
    {
        AddParam(BuiltInParameter.VIEW_DISCIPLINE, (int)ViewDiscipline.Architectural);
        AddParam(BuiltInParameter.VIEW_PHASE);
        AddParam(BuiltInParameter.VIEW_PHASE_FILTER);
        AddParam(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, 0);
    }

    /// <summary>Adds a new view of a view family type of one of the families (stand-in helper).</summary>
    internal static T NewView<T>(Document doc, ElementId typeId, T v, string stem, bool bareFirst, params ViewFamily[] families) where T : View
    {
        doc.AssertModifiable();
        if (doc.GetElement(typeId) is not ViewFamilyType vft || !families.Contains(vft.viewFamily))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{typeId} is not a view family type of {string.Join(" or ", families)}.");
        v.typeId = vft.id;
        v.viewType = TypeOf(vft.viewFamily);
        v.name = v.FreeName(doc, stem, bareFirst);
        if (doc.Phases.LastOrDefault() is { } phase && v.get_Parameter(BuiltInParameter.VIEW_PHASE) is { } p) p.val = phase.id;
        doc.Add(v);
        if (vft.IsValidDefaultTemplate(vft.DefaultTemplateId)) { v.templateId = vft.defaultTemplateId; v.ApplyTemplate(true); }
        return v;
    }
}

public partial class ViewPlan
{
    internal long areaSchemeId = -1;
    internal ViewPlan() { AddModelViewParams(); }
    public AreaScheme AreaScheme => doc?.GetElement(new ElementId(areaSchemeId)) as AreaScheme;
    internal override IEnumerable<long> DependsOn() => base.DependsOn().Append(areaSchemeId);

    private static Level LevelOf(Document document, ElementId levelId)
        => document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{levelId} is not a level.");

    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        var level = LevelOf(document, levelId);
        return NewView(document, viewFamilyTypeId, new ViewPlan { levelId = level.id }, level.Name, true,
            ViewFamily.FloorPlan, ViewFamily.CeilingPlan, ViewFamily.StructuralPlan);
    }

    /// <summary>An area plan of the scheme on the level, of the document's first area plan type.</summary>
    public static ViewPlan CreateAreaPlan(Document document, ElementId areaSchemeId, ElementId levelId)
    {
        var level = LevelOf(document, levelId);
        if (document.GetElement(areaSchemeId) is not Autodesk.Revit.DB.AreaScheme)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{areaSchemeId} is not an area scheme.");
        var type = document.elements.Values.OfType<ViewFamilyType>().FirstOrDefault(t => t.viewFamily == ViewFamily.AreaPlan)
                   ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document has no area plan view family type.");
        return NewView(document, type.Id, new ViewPlan { levelId = level.id, areaSchemeId = areaSchemeId.Value }, level.Name, true, ViewFamily.AreaPlan);
    }
}

public partial class View3D
{
    internal BoundingBoxXYZ sectionBox;
    internal bool sectionBoxActive;
    internal View3D() { AddModelViewParams(); }
    public bool IsSectionBoxActive => sectionBoxActive;
    public void SetSectionBox(BoundingBoxXYZ boundingBox)
    {
        doc.AssertModifiable();
        sectionBox = boundingBox;
        sectionBoxActive = true;
    }
    public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        => NewView(document, viewFamilyTypeId, new View3D(), "3D View", false, ViewFamily.ThreeDimensional);

    /// <summary>With an active section box, only what reaches into the box.</summary>
    internal override bool Shows(Element e) => base.Shows(e) && (!sectionBoxActive || InSectionBox(e.get_BoundingBox(this)));
    /// <summary>
    /// Overlap test used by this stub, where Revit clips the element's actual geometry: the eight
    /// corners of the element's axis-aligned box are expressed in section-box coordinates by dot
    /// products with the box transform's axes, and the element counts as inside when, on each axis,
    /// their range meets the box's Min to Max. An element with no box (no location point or curve)
    /// always counts as inside. Example with an identity transform and a box from 0 to 10: an
    /// element spanning X 8 to 12 meets it, while one spanning X 11 to 12 does not.
    /// </summary>
    private bool InSectionBox(BoundingBoxXYZ b)
    {
        if (b == null) return true;
        var t = sectionBox.Transform;
        var corners = (from x in new[] { b.Min.X, b.Max.X } from y in new[] { b.Min.Y, b.Max.Y } from z in new[] { b.Min.Z, b.Max.Z }
                       let d = new XYZ(x, y, z) - t.Origin
                       select new[] { d.DotProduct(t.BasisX), d.DotProduct(t.BasisY), d.DotProduct(t.BasisZ) }).ToList();
        var min = new[] { sectionBox.Min.X, sectionBox.Min.Y, sectionBox.Min.Z };
        var max = new[] { sectionBox.Max.X, sectionBox.Max.Y, sectionBox.Max.Z };
        return Enumerable.Range(0, 3).All(i => corners.Max(c => c[i]) >= min[i] && corners.Min(c => c[i]) <= max[i]);
    }
}

public partial class ViewSection
{
    /// <summary>The elevation marker that holds this view, and its slot there.</summary>
    internal long markerId = -1;
    internal int slot;
    internal ViewSection()
    {
        AddModelViewParams();
        AddParam(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING, 1);
    }
    internal override IEnumerable<long> DependsOn() => base.DependsOn().Append(markerId);
    internal override XYZ Direction() => doc?.GetElement(new ElementId(markerId)) is ElevationMarker m ? m.Facing(slot) : base.Direction();

    public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        => Cut(document, viewFamilyTypeId, sectionBox, "Section", ViewFamily.Section);
    public static ViewSection CreateDetail(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
        => Cut(document, viewFamilyTypeId, sectionBox, "Detail", ViewFamily.Detail);
    private static ViewSection Cut(Document document, ElementId typeId, BoundingBoxXYZ box, string stem, ViewFamily family)
        => NewView(document, typeId, new ViewSection { cropBox = box, cropActive = true, cropVisible = true, viewDirection = box.Transform.BasisZ },
            stem, false, family);
}

public partial class ViewDrafting
{
    public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        => NewView(document, viewFamilyTypeId, new ViewDrafting(), "Drafting View", false, ViewFamily.Drafting);
    /// <summary>A drafting view shows only what it owns, never the model.</summary>
    internal override bool Shows(Element e) => e.ownerViewId == id && !Hides(e);
}

/// <summary>A marker with four slots for elevations; it turns with its location's rotation.</summary>
public partial class ElevationMarker : Element
{
    internal int scale = 100;

    public static ElevationMarker CreateElevationMarker(Document document, ElementId viewFamilyTypeId, XYZ origin, int initialViewScale)
    {
        document.AssertModifiable();
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { viewFamily: ViewFamily.Elevation })
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{viewFamilyTypeId} is not an elevation view family type.");
        return document.Add(new ElevationMarker { typeId = viewFamilyTypeId.Value, scale = initialViewScale, location = new LocationPoint { point = origin } });
    }

    public ViewSection CreateElevation(Document document, ElementId viewPlanId, int index)
    {
        if (document.GetElement(viewPlanId) is not ViewPlan { IsTemplate: false })
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{viewPlanId} is not a plan view.");
        if (index is < 0 or > 3 || document.elements.Values.OfType<ViewSection>().Any(v => v.markerId == id && v.slot == index))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The slot {index} of the elevation marker is not free.");
        return View.NewView(document, GetTypeId(), new ViewSection { markerId = id, slot = index, scale = scale }, "Elevation", false, ViewFamily.Elevation);
    }

    /// <summary>Toward the viewer of a slot's elevation: slot 0 looks north, each next slot a quarter turn on.</summary>
    internal XYZ Facing(int index)
    {
        var a = ((LocationPoint)location).rotation + index * Math.PI / 2;
        return new XYZ(Math.Sin(a), -Math.Cos(a), 0);
    }
}
