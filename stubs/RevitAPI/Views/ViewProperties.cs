// Stand-in for Revit's API, written from the add-in's calls: view properties (scale, detail level,
// discipline, crop, display model, view direction), view templates and what they control, names
// unique per view type, default templates of view family types, area schemes.
namespace Autodesk.Revit.DB;

public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }

public partial class ViewDisplayModel
{
    public int Transparency { get; set; }
}

public partial class View
{
    internal int scale = 100;
    internal ViewDetailLevel detailLevel = ViewDetailLevel.Coarse;
    internal int transparency;
    internal bool cropActive, cropVisible;
    internal BoundingBoxXYZ cropBox;
    /// <summary>Toward the viewer; sections take their box's Z axis, elevations their marker's slot.</summary>
    internal XYZ viewDirection = XYZ.BasisZ;

    /// <summary>The parameters a template has; it controls those it doesn't leave to its views.</summary>
    internal static readonly BuiltInParameter[] TemplateParameters =
    {
        BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC, BuiltInParameter.VIEW_DETAIL_LEVEL, BuiltInParameter.VIEW_DISCIPLINE,
        BuiltInParameter.VIEW_PHASE_FILTER, BuiltInParameter.VIS_GRAPHICS_MODEL, BuiltInParameter.VIS_GRAPHICS_ANNOTATION,
        BuiltInParameter.VIS_GRAPHICS_IMPORT, BuiltInParameter.VIS_GRAPHICS_FILTERS, BuiltInParameter.MODEL_GRAPHICS_STYLE,
        BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING,
    };

    private View Template => doc?.GetElement(new ElementId(templateId)) is View { isTemplate: true } t ? t : null;
    /// <summary>Whether the view's template controls the parameter (stand-in helper).</summary>
    internal bool Controlled(BuiltInParameter bip)
        => Template is { } t && TemplateParameters.Contains(bip) && !t.nonControlledIds.Contains((long)bip);
    private void Unlocked(BuiltInParameter bip)
    {
        doc?.AssertModifiable();
        if (Controlled(bip))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException($"{BipInfo.Get(bip).Label} of '{name}' is controlled by its view template.");
    }

    public int Scale
    {
        get => scale;
        set
        {
            Unlocked(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC);
            if (value < 1 || value > 24000) throw new Autodesk.Revit.Exceptions.ArgumentException("The scale must be between 1 and 24000.");
            scale = value;
        }
    }
    public ViewDetailLevel DetailLevel
    {
        get => detailLevel;
        set { Unlocked(BuiltInParameter.VIEW_DETAIL_LEVEL); detailLevel = value; }
    }
    public ViewDiscipline Discipline
    {
        get => (ViewDiscipline)Get(BuiltInParameter.VIEW_DISCIPLINE, 1);
        set => (get_Parameter(BuiltInParameter.VIEW_DISCIPLINE)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view has no discipline.")).Set((int)value);
    }

    /// <summary>Graphic display options; drafting views have none.</summary>
    public ViewDisplayModel GetViewDisplayModel() => this is ViewDrafting ? null : new ViewDisplayModel { Transparency = transparency };
    public void SetViewDisplayModel(ViewDisplayModel viewDisplayModel)
    {
        Unlocked(BuiltInParameter.MODEL_GRAPHICS_STYLE);
        if (this is ViewDrafting) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view has no graphic display options.");
        if (viewDisplayModel.Transparency is < 0 or > 100) throw new Autodesk.Revit.Exceptions.ArgumentException("Transparency must be between 0 and 100.");
        transparency = viewDisplayModel.Transparency;
    }

    public BoundingBoxXYZ CropBox => cropBox;
    public bool CropBoxActive { get => cropActive; set { Cropped(); cropActive = value; } }
    public bool CropBoxVisible { get => cropVisible; set { Cropped(); cropVisible = value; } }
    private void Cropped()
    {
        doc?.AssertModifiable();
        if (this is ViewDrafting) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view has no crop region.");
    }
    public XYZ ViewDirection => Direction();
    internal virtual XYZ Direction() => viewDirection;

    public void SetNonControlledTemplateParameterIds(ICollection<ElementId> newSet)
    {
        doc?.AssertModifiable();
        // Ids that are no template parameter are ignored, as Revit does.
        nonControlledIds = newSet.Select(i => i.Value).Where(v => TemplateParameters.Contains((BuiltInParameter)(int)v)).Distinct().ToList();
        foreach (var v in doc.elements.Values.OfType<View>().Where(v => v.templateId == id)) v.ApplyTemplate(true);
    }

    partial void CheckTemplate(long template)
    {
        if (template != -1 && (isTemplate || doc?.GetElement(new ElementId(template)) is not View { isTemplate: true } t || t.viewType != viewType))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{template} is not valid as a view template id for the view '{name}'.");
    }
    partial void TemplateSet() => ApplyTemplate(true);

    /// <summary>Takes the template's values of what it controls (copyValues) and locks those
    /// parameters; unlocks what it doesn't control (stand-in helper).</summary>
    internal void ApplyTemplate(bool copyValues)
    {
        var t = Template;
        foreach (var p in prms)
            if (p.def is InternalDefinition { BuiltInParameter: var b } && TemplateParameters.Contains(b))
            {
                if (Controlled(b) && copyValues && t.get_Parameter(b) is { } tp) p.val = tp.val;
                p.readOnly = Controlled(b) || BipInfo.Get(b).ReadOnly;
            }
        if (!copyValues || t == null) return;
        if (Controlled(BuiltInParameter.VIEW_SCALE_PULLDOWN_METRIC)) scale = t.scale;
        if (Controlled(BuiltInParameter.VIEW_DETAIL_LEVEL)) detailLevel = t.detailLevel;
        if (Controlled(BuiltInParameter.MODEL_GRAPHICS_STYLE)) transparency = t.transparency;
    }
    internal override void AfterLoad() { base.AfterLoad(); ApplyTemplate(false); }

    /// <summary>Names are unique among the templates, and among the views of one view type (area plans: of one scheme).</summary>
    private bool SameNames(View o) => o.isTemplate == isTemplate
        && (isTemplate || (o.viewType == viewType && (o as ViewPlan)?.areaSchemeId == (this as ViewPlan)?.areaSchemeId));
    private bool Taken(Document d, string candidate) => d.elements.Values.OfType<View>().Any(v => v != this && v.name == candidate && v.SameNames(this));
    internal override void SetName(string value)
    {
        if (doc != null && Taken(doc, value))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The name '{value}' is already in use by another view of this type.");
        base.SetName(value);
    }
    /// <summary>The first free name: "stem", "stem (1)", ... or "stem 1", "stem 2", ... (stand-in helper).</summary>
    internal string FreeName(Document d, string stem, bool bareFirst)
    {
        for (int n = bareFirst ? 0 : 1; ; n++)
        {
            var candidate = n == 0 ? stem : bareFirst ? $"{stem} ({n})" : $"{stem} {n}";
            if (!Taken(d, candidate)) return candidate;
        }
    }

    /// <summary>The view type of the views of a view family (stand-in helper).</summary>
    internal static ViewType TypeOf(ViewFamily family) => family switch
    {
        ViewFamily.FloorPlan => ViewType.FloorPlan,
        ViewFamily.CeilingPlan => ViewType.CeilingPlan,
        ViewFamily.StructuralPlan => ViewType.EngineeringPlan,
        ViewFamily.AreaPlan => ViewType.AreaPlan,
        ViewFamily.ThreeDimensional => ViewType.ThreeD,
        ViewFamily.Section => ViewType.Section,
        ViewFamily.Elevation => ViewType.Elevation,
        ViewFamily.Detail => ViewType.Detail,
        ViewFamily.Drafting => ViewType.DraftingView,
        ViewFamily.Legend => ViewType.Legend,
        ViewFamily.Schedule => ViewType.Schedule,
        ViewFamily.Sheet => ViewType.DrawingSheet,
        ViewFamily.Walkthrough => ViewType.Walkthrough,
        _ => ViewType.Undefined,
    };
}

public partial class ViewFamilyType
{
    internal long defaultTemplateId = -1;
    /// <summary>The template that new views of this type get.</summary>
    public ElementId DefaultTemplateId
    {
        get => new(defaultTemplateId);
        set
        {
            doc?.AssertModifiable();
            if (!IsValidDefaultTemplate(value))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"{value} is not valid as the default template of the view family type '{name}'.");
            defaultTemplateId = value.Value;
        }
    }
    /// <summary>No template, or a template of this family's view type.</summary>
    public bool IsValidDefaultTemplate(ElementId templateId)
        => templateId == ElementId.InvalidElementId
        || (doc?.GetElement(templateId) is View { isTemplate: true } t && t.viewType == View.TypeOf(viewFamily));
}

public partial class AreaScheme : Element { }

