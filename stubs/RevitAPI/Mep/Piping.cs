// Stand-in for Revit's API, written from the add-in's calls: the connector and fitting surface of
// the piping handlers (connect_to_pipe, create_mep_runs, cap_open_ends, insert_pipe_accessory,
// get_connectors, duplicate_mep_type). Declared here so those handlers compile; what the host
// computes for them (connectors of pipes and fittings, fittings from routing preferences, splitting
// a pipe) is not written yet, and every such member says so when it is called.
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3 }
    public enum ConnectorType { End = 1 }
    public enum PartType { Elbow, Tee, Cap, Tap, Union, Wye, LateralTee }
    public enum FlowDirectionType { Bidirectional = 0, In = 1, Out = 2 }

    internal static class PipingStandIn
    {
        internal static NotSupportedException NotWritten(string member)
            => new($"stand-in: {member} is not written yet (the piping part brings connectors and fittings)");
    }

    public partial class Connector
    {
        public int Id => throw PipingStandIn.NotWritten("Connector.Id");
        public XYZ Origin => throw PipingStandIn.NotWritten("Connector.Origin");
        public Transform CoordinateSystem => throw PipingStandIn.NotWritten("Connector.CoordinateSystem");
        public Element Owner => throw PipingStandIn.NotWritten("Connector.Owner");
        public bool IsConnected => throw PipingStandIn.NotWritten("Connector.IsConnected");
        public ConnectorSet AllRefs => throw PipingStandIn.NotWritten("Connector.AllRefs");
        public Domain Domain => throw PipingStandIn.NotWritten("Connector.Domain");
        public ConnectorType ConnectorType => throw PipingStandIn.NotWritten("Connector.ConnectorType");
        public ConnectorProfileType Shape => throw PipingStandIn.NotWritten("Connector.Shape");
        public double Radius { get => throw PipingStandIn.NotWritten("Connector.Radius"); set => throw PipingStandIn.NotWritten("Connector.Radius"); }
        public double Width => throw PipingStandIn.NotWritten("Connector.Width");
        public double Height => throw PipingStandIn.NotWritten("Connector.Height");
        public PipeSystemType PipeSystemType => throw PipingStandIn.NotWritten("Connector.PipeSystemType");
        public DuctSystemType DuctSystemType => throw PipingStandIn.NotWritten("Connector.DuctSystemType");
        public ElectricalSystemType ElectricalSystemType => throw PipingStandIn.NotWritten("Connector.ElectricalSystemType");
        public FlowDirectionType Direction => throw PipingStandIn.NotWritten("Connector.Direction");
        public MEPSystem MEPSystem => throw PipingStandIn.NotWritten("Connector.MEPSystem");
        public string Description => throw PipingStandIn.NotWritten("Connector.Description");
        public void ConnectTo(Connector connector) => throw PipingStandIn.NotWritten("Connector.ConnectTo");
        public void DisconnectFrom(Connector connector) => throw PipingStandIn.NotWritten("Connector.DisconnectFrom");
    }

    public partial class ConnectorSet : System.Collections.IEnumerable
    {
        public System.Collections.IEnumerator GetEnumerator() => throw PipingStandIn.NotWritten("ConnectorSet");
    }

    public partial class ConnectorManager
    {
        public ConnectorSet Connectors => throw PipingStandIn.NotWritten("ConnectorManager.Connectors");
    }

    public partial class MEPModel
    {
        public ConnectorManager ConnectorManager => throw PipingStandIn.NotWritten("MEPModel.ConnectorManager");
    }

    public partial class FamilyInstance
    {
        public MEPModel MEPModel => throw PipingStandIn.NotWritten("FamilyInstance.MEPModel");
    }

    public partial class MEPCurve
    {
        public ConnectorManager ConnectorManager => throw PipingStandIn.NotWritten("MEPCurve.ConnectorManager");
        public Level ReferenceLevel => throw PipingStandIn.NotWritten("MEPCurve.ReferenceLevel");
        public double Diameter => throw PipingStandIn.NotWritten("MEPCurve.Diameter");
        public MEPSystem MEPSystem => throw PipingStandIn.NotWritten("MEPCurve.MEPSystem");
    }

    public partial class FabricationPart : Element { }

    public partial class ElementType
    {
        public ElementType Duplicate(string name) => CopyAs(name);
    }

    public partial class Line
    {
        public double Distance(XYZ point) => throw PipingStandIn.NotWritten("Line.Distance");
    }

    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        public BoundingBoxIntersectsFilter(Outline outline) => throw PipingStandIn.NotWritten("BoundingBoxIntersectsFilter");
        internal override bool Passes(Element e) => throw PipingStandIn.NotWritten("BoundingBoxIntersectsFilter");
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType { UndefinedSystemType = 0 }

    public partial class Pipe
    {
        public bool IsPlaceholder => throw PipingStandIn.NotWritten("Pipe.IsPlaceholder");
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            => throw PipingStandIn.NotWritten("Pipe.Create");
        public static Pipe Create(Document document, ElementId pipeTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
            => throw PipingStandIn.NotWritten("Pipe.Create");
    }

    public static partial class PlumbingUtils
    {
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak) => throw PipingStandIn.NotWritten("PlumbingUtils.BreakCurve");
        public static bool HasOpenConnector(Document document, ElementId elemId) => throw PipingStandIn.NotWritten("PlumbingUtils.HasOpenConnector");
        public static void PlaceCapOnOpenEnds(Document document, ElementId elemId, ElementId typeId) => throw PipingStandIn.NotWritten("PlumbingUtils.PlaceCapOnOpenEnds");
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType = 0 }

    public partial class Duct
    {
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
            => throw PipingStandIn.NotWritten("Duct.Create");
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { UndefinedSystemType = 0 }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => throw PipingStandIn.NotWritten("NewElbowFitting");
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) => throw PipingStandIn.NotWritten("NewTeeFitting");
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => throw PipingStandIn.NotWritten("NewTransitionFitting");
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve) => throw PipingStandIn.NotWritten("NewTakeoffFitting");
    }
}
