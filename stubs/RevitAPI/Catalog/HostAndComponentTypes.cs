// Stand-in for Revit's API, written from the add-in's calls: the element classes the type
// catalog's patterns D, E and G list (host, MEP, stairs and railing types, compound structures,
// assemblies, parts, electrical systems).
namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None = 0, Structure = 1, Substrate = 2, Insulation = 3, Finish1 = 4, Finish2 = 5, Membrane = 100, StructuralDeck = 200 }

    public partial class CompoundStructureLayer
    {
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Unique within its structure; not always the layer's index.</summary>
        public int LayerId { get; internal set; }
    }

    public partial class CompoundStructure
    {
        internal List<CompoundStructureLayer> layers = new();
        public IList<CompoundStructureLayer> GetLayers() => layers.ToList();
    }

    public partial class HostObjAttributes
    {
        /// <summary>Null for a type without layers.</summary>
        internal CompoundStructure structure;
        /// <summary>A copy: changes reach the type through SetCompoundStructure.</summary>
        public CompoundStructure GetCompoundStructure() => structure?.Copy();
    }

    public partial class CurtainSystemType : HostObjAttributes { }
    public partial class MullionType : FamilySymbol { }
    public partial class SlabEdgeType : HostObjAttributes { }
    public partial class BeamSystemType : ElementType { }
    public partial class ToposolidType : HostObjAttributes { }
    public partial class BuildingPadType : HostObjAttributes { }
    public partial class AssemblyInstance : Element { }
    public partial class Part : Element { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class StairsType : ElementType { }
    public partial class RailingType : ElementType { }
    public partial class FasciaType : HostObjAttributes { }
    public partial class GutterType : HostObjAttributes { }
    public partial class StairsRunType : ElementType { }
    public partial class StairsLandingType : ElementType { }
    public partial class CutMarkType : ElementType { }
    public partial class HandRailType : ElementType { }
    public partial class TopRailType : ElementType { }
}

namespace Autodesk.Revit.DB.Structure
{
    public partial class StructuralConnectionType : ElementType { }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class DuctInsulationType : ElementType { }
    public partial class DuctLiningType : ElementType { }
    public partial class FlexDuctType : MEPCurveType { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipeInsulationType : ElementType { }
    public partial class FlexPipeType : MEPCurveType { }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ConduitType : MEPCurveType { }
    public partial class CableTrayType : MEPCurveType { }
    public partial class WireType : ElementType { }
    public partial class ElectricalSystem : MEPSystem { }
}
