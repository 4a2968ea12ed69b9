// Stand-in for Revit's API, written from the add-in's calls: the element classes that several
// parts of the add-in share, with their place in the class tree and their core state. Each
// part of the stand-in adds the members its calls need in files of its own (partial classes).
namespace Autodesk.Revit.DB
{
    // ---- families ----
    public partial class Family : Element
    {
        internal long familyCat = -1;
        internal bool inPlace;
        internal bool editable = true;
        public bool IsInPlace => inPlace;
        public bool IsEditable => editable && !inPlace;
        public Category FamilyCategory => familyCat == -1 ? null : doc?.Settings.Categories.FindById(familyCat);
        public ISet<ElementId> GetFamilySymbolIds()
            => doc.elements.Values.OfType<FamilySymbol>().Where(s => s.familyId == id).Select(s => s.Id).ToHashSet();
    }

    public partial class FamilySymbol : ElementType
    {
        internal long familyId = -1;
        internal bool active;
        public Family Family => doc?.GetElement(new ElementId(familyId)) as Family;
        public override string FamilyName => Family?.Name ?? "";
        public bool IsActive => active;
        public void Activate() { doc?.AssertModifiable(); active = true; }
        internal override IEnumerable<long> DependsOn() => base.DependsOn().Append(familyId);
    }

    public partial class FamilyInstance : Element
    {
        internal long hostId = -1;
        public FamilySymbol Symbol => doc?.GetElement(new ElementId(typeId)) as FamilySymbol;
        /// <summary>An instance is named after its type.</summary>
        public override string Name { get => Symbol?.Name ?? name; set => base.Name = value; }
        public Element Host => hostId == -1 ? null : doc?.GetElement(new ElementId(hostId));
        internal override IEnumerable<long> DependsOn() => base.DependsOn().Append(hostId);
    }

    // ---- host objects and their types ----
    public partial class HostObject : Element { }
    public partial class Wall : HostObject { }
    public partial class Floor : HostObject { }
    public partial class HostObjAttributes : ElementType { }
    public partial class WallType : HostObjAttributes { }
    public partial class FloorType : HostObjAttributes { }
    public partial class CeilingType : HostObjAttributes { }
    public partial class RoofType : HostObjAttributes { }

    // ---- MEP curves, their types and systems ----
    public partial class MEPCurve : Element { }
    public partial class MEPCurveType : ElementType { }
    public partial class MEPSystem : Element { }
    public partial class MEPSystemType : ElementType { }

    // ---- views ----
    public enum ViewType
    {
        /// <summary>
        /// These members take the numbers of their order of listing here, while Revit numbers them
        /// otherwise (for example, CeilingPlan is 2 and ThreeD is 4 there), so code that casts a
        /// view type to a number or stores the number sees other values in this stub than in Revit.
        /// </summary>
        Undefined = 0, FloorPlan = 1, EngineeringPlan = 2, AreaPlan = 3, CeilingPlan = 4, Elevation = 5,
        Section = 6, Detail = 7, ThreeD = 8, Schedule = 9, DraftingView = 10, DrawingSheet = 11,
        Legend = 12, Report = 13, ProjectBrowser = 14, SystemBrowser = 15, CostReport = 16,
        LoadsReport = 17, PresureLossReport = 18, ColumnSchedule = 19, PanelSchedule = 20,
        Walkthrough = 21, Rendering = 22, SystemsAnalysisReport = 23, Internal = 214,
    }

    public partial class View
    {
        internal ViewType viewType = ViewType.Undefined;
        internal long templateId = -1;
        public ViewType ViewType => viewType;
        public ElementId ViewTemplateId
        {
            get => new(templateId);
            // A null id clears the template here, just as InvalidElementId does, while Revit
            // refuses a null value with an ArgumentNullException.
            set { doc?.AssertModifiable(); CheckTemplate(value?.Value ?? -1); templateId = value?.Value ?? -1; TemplateSet(); }
        }
        /// <summary>Hooks of the views part: refuse a template that doesn't fit, take what it controls.</summary>
        partial void CheckTemplate(long template);
        partial void TemplateSet();
    }
    public partial class ViewPlan : View { }
    public partial class View3D : View { }
    public partial class ViewSection : View { }
    public partial class ViewDrafting : View { }
    public partial class ViewSheet : View { }
    public partial class ViewSchedule : View { }
    public partial class ViewFamilyType : ElementType { }
    public partial class Viewport : Element { }
    public partial class ScheduleSheetInstance : Element { }

    // ---- parameters and filters as elements ----
    public partial class ParameterElement : Element { }
    public partial class SharedParameterElement : ParameterElement { }
    public partial class FilterElement : Element { }
    public partial class ParameterFilterElement : FilterElement { }

    // ---- phases, patterns, styles, materials and assets ----
    public partial class Phase : Element { }
    public partial class PhaseFilter : Element { }
    public partial class LinePatternElement : Element { }
    public partial class GraphicsStyle : Element { }
    public partial class AppearanceAssetElement : Element { }
    public partial class PropertySetElement : Element { }
    public partial class TextNoteType : ElementType { }
    public partial class DimensionType : ElementType { }

    // ---- groups, links and the rest ----
    public partial class Group : Element { }
    public partial class GroupType : ElementType { }
    public partial class RevitLinkInstance : Element { }
    public partial class RevitLinkType : ElementType { }
    public partial class Opening : Element { }
    public partial class ReferencePlane : Element { }
    public partial class BasePoint : Element { }
    public partial class SpatialElement : Element { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve { }
    public partial class PipeType : MEPCurveType { }
    public partial class PipingSystem : MEPSystem { }
    public partial class PipingSystemType : MEPSystemType { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct : MEPCurve { }
    public partial class DuctType : MEPCurveType { }
    public partial class MechanicalSystem : MEPSystem { }
    public partial class MechanicalSystemType : MEPSystemType { }
}
