// Stand-in for Revit's API, written from the add-in's calls: the filters applied to a view, with
// their visibility and graphic overrides kept per view.
namespace Autodesk.Revit.DB;

public partial class View
{
    internal List<AppliedFilter> appliedFilters = new();

    /// <summary>One filter on a view (stand-in state).</summary>
    internal sealed class AppliedFilter
    {
        public long filterId;
        public bool visible = true;
        public OverrideGraphicSettings overrides = new();
    }

    private AppliedFilter Applied(ElementId filterElementId)
        => appliedFilters.FirstOrDefault(a => a.filterId == filterElementId.Value)
           ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"The filter {filterElementId} is not applied to the view.");

    public ICollection<ElementId> GetFilters()
        => appliedFilters.Where(a => doc?.GetElement(new ElementId(a.filterId)) is FilterElement).Select(a => new ElementId(a.filterId)).ToList();
    public void AddFilter(ElementId filterElementId)
    {
        doc.AssertModifiable();
        if (doc.GetElement(filterElementId) is not FilterElement)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"{filterElementId} is not a filter element.");
        if (GetFilters().Contains(filterElementId))
            throw new Autodesk.Revit.Exceptions.ArgumentException($"The filter {filterElementId} is already applied to the view.");
        appliedFilters.Add(new AppliedFilter { filterId = filterElementId.Value });
    }
    public bool GetFilterVisibility(ElementId filterElementId) => Applied(filterElementId).visible;
    public void SetFilterVisibility(ElementId filterElementId, bool visibility)
    {
        doc.AssertModifiable();
        Applied(filterElementId).visible = visibility;
    }
    public void SetFilterOverrides(ElementId filterElementId, OverrideGraphicSettings overrideGraphicSettings)
    {
        doc.AssertModifiable();
        Applied(filterElementId).overrides = overrideGraphicSettings;
    }
}

/// <summary>Graphic overrides; -1 ids and null colours mean "no override".</summary>
public partial class OverrideGraphicSettings
{
    internal long surfaceForegroundPatternId = -1, surfaceBackgroundPatternId = -1, cutForegroundPatternId = -1, cutBackgroundPatternId = -1;
    internal Color surfaceForegroundPatternColor, cutForegroundPatternColor, projectionLineColor;
    internal int projectionLineWeight = -1;
    internal bool halftone;
    internal int surfaceTransparency;

    public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { surfaceForegroundPatternId = fillPatternId.Value; return this; }
    public OverrideGraphicSettings SetSurfaceBackgroundPatternId(ElementId fillPatternId) { surfaceBackgroundPatternId = fillPatternId.Value; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternId(ElementId fillPatternId) { cutForegroundPatternId = fillPatternId.Value; return this; }
    public OverrideGraphicSettings SetCutBackgroundPatternId(ElementId fillPatternId) { cutBackgroundPatternId = fillPatternId.Value; return this; }
    public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { surfaceForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { cutForegroundPatternColor = color; return this; }
    public OverrideGraphicSettings SetProjectionLineColor(Color color) { projectionLineColor = color; return this; }
    /// <summary>
    /// This stub stores any weight unchecked, whereas Revit throws ArgumentOutOfRangeException
    /// unless the weight is a pen number from 1 to 16 or the invalid pen number that means no
    /// override.
    /// </summary>
    public OverrideGraphicSettings SetProjectionLineWeight(int weight) { projectionLineWeight = weight; return this; }
    public OverrideGraphicSettings SetHalftone(bool halftone) { this.halftone = halftone; return this; }
    /// <summary>
    /// This stub stores any value unchecked, whereas Revit throws ArgumentOutOfRangeException for a
    /// transparency outside 0 to 100.
    /// </summary>
    public OverrideGraphicSettings SetSurfaceTransparency(int transparency) { surfaceTransparency = transparency; return this; }
}
