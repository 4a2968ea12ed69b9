// Stand-in for Revit's API, written from the add-in's calls: sheets with their viewports,
// schedule instances and title blocks, what the sheet detail reads of a view (its filters are
// in Filters/ViewFilters.cs), and image export
// (one blank PNG placeholder per view; nothing is rendered).
namespace Autodesk.Revit.DB;

public partial class View
{
    public bool CanBePrinted => !isTemplate && viewType is not (ViewType.Undefined or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal);
}

public partial class ViewSheet
{
    internal ViewSheet()
    {
        viewType = ViewType.DrawingSheet;
        AddParam(BuiltInParameter.SHEET_NUMBER, "");
    }
    public string SheetNumber => Get<string>(BuiltInParameter.SHEET_NUMBER, "");
    /// <summary>The viewports placed on the sheet (owned by it).</summary>
    public ISet<ElementId> GetAllViewports() => doc.elements.Values.OfType<Viewport>().Where(v => v.ownerViewId == id).Select(v => v.Id).ToHashSet();
}

public partial class Viewport
{
    internal long viewId = -1;
    internal XYZ boxCenter = XYZ.Zero;
    internal Viewport() { cat = (long)BuiltInCategory.OST_Viewports; }
    public ElementId ViewId => new(viewId);
    public XYZ GetBoxCenter() => boxCenter;
    internal override IEnumerable<long> DependsOn() => base.DependsOn().Append(viewId);
}

public partial class ScheduleSheetInstance
{
    internal long scheduleId = -1;
    internal XYZ point = XYZ.Zero;
    internal bool titleblockRevision;
    internal ScheduleSheetInstance() { cat = (long)BuiltInCategory.OST_ScheduleGraphics; }
    public ElementId ScheduleId => new(scheduleId);
    public XYZ Point => point;
    public bool IsTitleblockRevisionSchedule => titleblockRevision;
    internal override IEnumerable<long> DependsOn() => base.DependsOn().Append(scheduleId);
}

public enum ExportRange { VisibleRegionOfCurrentView = 0, CurrentView = 1, SetOfViews = 2 }
public enum ImageFileType { BMP = 0, JPEGLossless = 1, JPEGMedium = 2, JPEGSmart = 3, PNG = 4, TARGA = 5, TIFF = 6 }
public enum ImageResolution { DPI_72 = 0, DPI_150 = 1, DPI_300 = 2, DPI_600 = 3 }
public enum ZoomFitType { FitToPage = 0, Zoom = 1 }

public partial class ImageExportOptions
{
    internal List<ElementId> views = new();
    public ExportRange ExportRange { get; set; }
    public string FilePath { get; set; }
    public ImageFileType HLRandWFViewsFileType { get; set; }
    public ImageFileType ShadowViewsFileType { get; set; }
    public ImageResolution ImageResolution { get; set; }
    public ZoomFitType ZoomType { get; set; }
    public int PixelSize { get; set; }
    public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) => views = viewsAndSheets.ToList();
}

public partial class Document
{
    private static readonly byte[] BlankPng = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGP4DwABAQEAsTj2FAAAAABJRU5ErkJggg==");

    /// <summary>Writes one image per view: "FilePath - view type - view name.png" (a blank placeholder).</summary>
    public void ExportImage(ImageExportOptions options)
    {
        // Export range, image file types, resolution, zoom and pixel size are all ignored here:
        // each listed view is written as .png whatever is set, where Revit follows these options.
        foreach (var id in options.views)
        {
            var view = GetElement(id) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{id} is not a view.");
            if (!view.CanBePrinted) throw new Autodesk.Revit.Exceptions.ArgumentException($"The view '{view.Name}' cannot be exported.");
            var type = System.Text.RegularExpressions.Regex.Replace(view.ViewType.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
            var name = string.Join("_", view.Name.Split(Path.GetInvalidFileNameChars()));
            File.WriteAllBytes($"{options.FilePath} - {type} - {name}.png", BlankPng);
        }
    }
}
