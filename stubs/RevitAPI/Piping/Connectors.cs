// Stand-in for Revit's API, written from the add-in's calls: connectors of MEP curves and MEP family
// instances (computed from the curve, or from the family's connectors turned with the instance), and
// the connections between them, kept on both elements.
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3 }
    public enum ConnectorType { End = 1 }
    public enum PartType { Elbow, Tee, Cap, Tap, Union, Wye, LateralTee }
    public enum FlowDirectionType { Bidirectional = 0, In = 1, Out = 2 }

    /// <summary>One connector: where it is, which way it faces (outward), its size and system (stand-in data).
    /// On a family and a fitting the origin and direction are in the instance's own frame.</summary>
    internal partial class ConnectorData
    {
        public int id;
        public XYZ origin = XYZ.Zero;
        public XYZ dir = XYZ.BasisX;
        public Domain domain = Domain.DomainPiping;
        public ConnectorProfileType shape = ConnectorProfileType.Round;
        public double radius, width, height;
        public long sysTypeId = -1;
        public FlowDirectionType flow;
        public string description = "";

        internal ConnectorData With(int newId, XYZ o, XYZ d)
        {
            var c = (ConnectorData)MemberwiseClone();
            c.id = newId; c.origin = o; c.dir = d;
            return c;
        }
        /// <summary>The size routing rules go by: the diameter, or the larger side.</summary>
        internal double Size => shape == ConnectorProfileType.Round ? 2 * radius : Math.Max(width, height);
    }

    /// <summary>A connection from one of the element's connectors to a connector of another element.</summary>
    internal partial class ConnectorLink
    {
        public int conn;
        public long other;
        public int otherConn;
    }

    public partial class Element
    {
        /// <summary>The element's connectors in model coordinates (stand-in helper).</summary>
        internal virtual List<ConnectorData> WorldConnectors() => new();
        /// <summary>The element's connections, or null where it has no connectors (stand-in helper).</summary>
        internal virtual List<ConnectorLink> Links => null;
        internal virtual void SetConnectorRadius(int id, double radius)
            => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connector's size cannot be set.");
    }

    public partial class Connector
    {
        internal readonly Element owner;
        internal readonly int id;
        internal Connector(Element owner, int id) { this.owner = owner; this.id = id; }

        internal ConnectorData D => owner.WorldConnectors().FirstOrDefault(c => c.id == id)
            ?? throw new Autodesk.Revit.Exceptions.InvalidObjectException("The connector no longer exists.");

        public int Id => id;
        public XYZ Origin => D.origin;
        /// <summary>BasisZ faces out of the element; BasisX is level where it can be.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                var d = D;
                var x = (Math.Abs(d.dir.Z) > 0.999999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(d.dir)).Normalize();
                return new Transform { Origin = d.origin, BasisX = x, BasisY = d.dir.CrossProduct(x), BasisZ = d.dir };
            }
        }
        public Element Owner => owner;
        public bool IsConnected => Refs().Any();
        public ConnectorSet AllRefs => new(Refs());
        public Domain Domain => D.domain;
        public ConnectorType ConnectorType => ConnectorType.End;
        public ConnectorProfileType Shape => D.shape;
        public double Radius
        {
            get => D.radius;
            set { owner.doc?.AssertModifiable(); owner.SetConnectorRadius(id, value); }
        }
        public double Width => D.width;
        public double Height => D.height;
        public PipeSystemType PipeSystemType => Classified<PipeSystemType>();
        public DuctSystemType DuctSystemType => Classified<DuctSystemType>();
        public ElectricalSystemType ElectricalSystemType => Classified<ElectricalSystemType>();
        public FlowDirectionType Direction => D.flow;
        /// <summary>No system elements are made by the stand-in.</summary>
        public MEPSystem MEPSystem => null;
        public string Description => D.description;

        /// <summary>The classification of the connector's system type, as the domain's enum.</summary>
        private T Classified<T>() where T : struct, Enum
            => owner.doc?.GetElement(new ElementId(D.sysTypeId)) is MEPSystemType t && Enum.TryParse<T>(t.SystemClassification.ToString(), out var v) ? v : default;

        /// <summary>The connectors this one is connected to, on elements that still exist.</summary>
        internal IEnumerable<Connector> Refs()
        {
            foreach (var l in (owner.Links ?? new()).Where(l => l.conn == id).ToList())
                if (owner.doc?.GetElement(new ElementId(l.other)) is { } o && o.WorldConnectors().Any(c => c.id == l.otherConn))
                    yield return new Connector(o, l.otherConn);
        }

        public void ConnectTo(Connector connector)
        {
            owner.doc?.AssertModifiable();
            if (connector.owner.id == owner.id) throw new Autodesk.Revit.Exceptions.ArgumentException("A connector cannot be connected to a connector of its own element.");
            if (connector.Domain != Domain) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors belong to different domains.");
            if (Refs().Any(r => r.owner.id == connector.owner.id && r.id == connector.id))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are already connected.");
            owner.Links.Add(new ConnectorLink { conn = id, other = connector.owner.id, otherConn = connector.id });
            connector.owner.Links.Add(new ConnectorLink { conn = connector.id, other = owner.id, otherConn = id });
        }

        public void DisconnectFrom(Connector connector)
        {
            owner.doc?.AssertModifiable();
            int n = owner.Links?.RemoveAll(l => l.conn == id && l.other == connector.owner.id && l.otherConn == connector.id) ?? 0;
            connector.owner.Links?.RemoveAll(l => l.conn == connector.id && l.other == owner.id && l.otherConn == id);
            if (n == 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The connectors are not connected.");
        }
    }

    public partial class ConnectorSet : System.Collections.IEnumerable
    {
        private readonly List<Connector> items;
        internal ConnectorSet(IEnumerable<Connector> items) { this.items = items.ToList(); }
        public System.Collections.IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly Element owner;
        internal ConnectorManager(Element owner) { this.owner = owner; }
        public ConnectorSet Connectors => new(owner.WorldConnectors().Select(c => new Connector(owner, c.id)));
    }

    public partial class MEPModel
    {
        private readonly FamilyInstance owner;
        internal MEPModel(FamilyInstance owner) { this.owner = owner; }
        public ConnectorManager ConnectorManager => new(owner);
    }

    public partial class Family
    {
        /// <summary>The family's connectors, in the frame of an unturned instance at the origin.</summary>
        internal List<ConnectorData> connectors;
    }

    public partial class FamilyInstance
    {
        /// <summary>This instance's connectors (copied from its family, or made with a fitting), in its own frame.</summary>
        internal List<ConnectorData> conns;
        internal List<ConnectorLink> links = new();

        private List<ConnectorData> Local => conns ??= Symbol?.Family?.connectors?.Select(c => c.With(c.id, c.origin, c.dir)).ToList();

        public MEPModel MEPModel => Local is { Count: > 0 } ? new MEPModel(this) : null;
        internal override List<ConnectorLink> Links => links;

        /// <summary>The family's connectors moved to the instance's point and turned with its rotation.</summary>
        internal override List<ConnectorData> WorldConnectors()
        {
            if (Local == null) return new();
            var lp = location as LocationPoint;
            double a = lp?.rotation ?? 0, cos = Math.Cos(a), sin = Math.Sin(a);
            XYZ Turn(XYZ v) => new(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos, v.Z);
            return Local.Select(c => c.With(c.id, (lp?.point ?? XYZ.Zero) + Turn(c.origin), Turn(c.dir))).ToList();
        }

        internal override void SetConnectorRadius(int id, double radius) => Local.First(c => c.id == id).radius = radius;

        /// <summary>An MEP instance's box: around its connectors.</summary>
        internal override BoundingBoxXYZ Box()
        {
            var cs = WorldConnectors();
            if (cs.Count == 0) return base.Box();
            var r = cs.Max(c => c.Size / 2);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(cs.Min(c => c.origin.X) - r, cs.Min(c => c.origin.Y) - r, cs.Min(c => c.origin.Z) - r),
                Max = new XYZ(cs.Max(c => c.origin.X) + r, cs.Max(c => c.origin.Y) + r, cs.Max(c => c.origin.Z) + r),
            };
        }
    }

    public partial class FabricationPart : Element { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public enum PipeSystemType
    {
        UndefinedSystemType = 0, SupplyHydronic, ReturnHydronic, DomesticHotWater, DomesticColdWater, Sanitary, Vent, OtherPipe,
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public enum DuctSystemType { UndefinedSystemType = 0, SupplyAir, ReturnAir, ExhaustAir }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType { UndefinedSystemType = 0 }
}
