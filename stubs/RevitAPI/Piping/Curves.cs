// Stand-in for Revit's API, written from the add-in's calls: pipes and ducts (MEP curves with an End
// connector at each end of their curve, sized by their size parameters), splitting a pipe, open ends
// and caps, bounding boxes and the bounding-box filter.
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public partial class MEPCurve
    {
        internal List<ConnectorLink> links = new();
        internal override List<ConnectorLink> Links => links;

        private BuiltInParameter DiameterParam => this is Pipe ? BuiltInParameter.RBS_PIPE_DIAMETER_PARAM : BuiltInParameter.RBS_CURVE_DIAMETER_PARAM;

        public ConnectorManager ConnectorManager => new(this);
        public Level ReferenceLevel => doc?.GetElement(LevelId) as Level;
        public double Diameter => Get<double>(DiameterParam);
        /// <summary>No system elements are made by the stand-in.</summary>
        public MEPSystem MEPSystem => null;

        /// <summary>Connector 0 at the start of the curve, 1 at its end, each facing out along the curve.</summary>
        internal override List<ConnectorData> WorldConnectors()
        {
            if ((location as LocationCurve)?.curve is not { } c) return new();
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
            var shape = (doc?.GetElement(GetTypeId()) as DuctType)?.shape ?? ConnectorProfileType.Round;
            var d = new ConnectorData
            {
                domain = this is Pipe ? Domain.DomainPiping : Domain.DomainHvac, shape = shape, radius = Diameter / 2,
                width = Get<double>(BuiltInParameter.RBS_CURVE_WIDTH_PARAM), height = Get<double>(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM),
                sysTypeId = this is Duct dt ? dt.sysTypeId : Get<long>(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, -1),
            };
            return new() { d.With(0, a, (a - b).Normalize()), d.With(1, b, (b - a).Normalize()) };
        }

        internal override void SetConnectorRadius(int id, double radius) => Put(DiameterParam, 2 * radius);

        internal override BoundingBoxXYZ Box()
        {
            var cs = WorldConnectors();
            if (cs.Count == 0) return null;
            var r = cs[0].Size / 2;
            XYZ a = cs[0].origin, b = cs[1].origin;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(a.X, b.X) - r, Math.Min(a.Y, b.Y) - r, Math.Min(a.Z, b.Z) - r),
                Max = new XYZ(Math.Max(a.X, b.X) + r, Math.Max(a.Y, b.Y) + r, Math.Max(a.Z, b.Z) + r),
            };
        }

        /// <summary>Checks the arguments every Create shares and gives the curve type (stand-in helper).</summary>
        internal static T CheckCreate<T>(Document document, ElementId typeId, ElementId levelId, XYZ start, XYZ end) where T : MEPCurveType
        {
            document.AssertModifiable();
            if (document.GetElement(typeId) is not T t) throw new Autodesk.Revit.Exceptions.ArgumentException($"The type id is not the id of a {typeof(T).Name}.");
            if (document.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not the id of a level.");
            if (start.DistanceTo(end) <= (document.Application?.ShortCurveTolerance ?? 0.00256))
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are too close together for a curve.");
            return t;
        }

        /// <summary>The smallest size the type's Segments rules allow, else the given one.</summary>
        internal static double DefaultSize(MEPCurveType t, double otherwise)
            => t.rules.TryGetValue(RoutingPreferenceRuleGroupType.Segments, out var l) && l.SelectMany(r => r.sizes).Any()
                ? l.SelectMany(r => r.sizes).Min(s => s[0]) : otherwise;
    }

    public partial class Line
    {
        /// <summary>Distance from the point to the bound line.</summary>
        public double Distance(XYZ point) => Closest(point).distance;
    }

    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;
        public BoundingBoxIntersectsFilter(Outline outline) { this.outline = outline; }
        internal override bool Passes(Element e)
            => e.Box() is { } b && b.Min.X <= outline.MaximumPoint.X && b.Max.X >= outline.MinimumPoint.X
               && b.Min.Y <= outline.MaximumPoint.Y && b.Max.Y >= outline.MinimumPoint.Y
               && b.Min.Z <= outline.MaximumPoint.Z && b.Max.Z >= outline.MinimumPoint.Z;
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe
    {
        internal bool placeholder;

        internal Pipe()
        {
            cat = (long)BuiltInCategory.OST_PipeCurves;
            AddParam(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, -1L);
            AddParam(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            AddParam(BuiltInParameter.ALL_MODEL_MARK);
        }

        public bool IsPlaceholder => placeholder;

        /// <summary>A pipe between two points; its type must have a segment, which gives its first size.</summary>
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var t = CheckCreate<PipeType>(document, pipeTypeId, levelId, startPoint, endPoint);
            if (document.GetElement(systemTypeId) is not PipingSystemType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not the id of a piping system type.");
            return Add(document, t, levelId, startPoint, endPoint, DefaultSize(t, 50 / 304.8), systemTypeId.Value);
        }

        /// <summary>A pipe from an open piping connector, with its size and system, connected to it.</summary>
        public static Pipe Create(Document document, ElementId pipeTypeId, ElementId levelId, Connector startConnector, XYZ endPoint)
        {
            var t = CheckCreate<PipeType>(document, pipeTypeId, levelId, startConnector.Origin, endPoint);
            if (startConnector.Domain != Domain.DomainPiping || startConnector.IsConnected)
                throw new Autodesk.Revit.Exceptions.ArgumentException("startConnector is not an open piping connector.");
            var p = Add(document, t, levelId, startConnector.Origin, endPoint, startConnector.Radius * 2, startConnector.D.sysTypeId);
            new Connector(p, 0).ConnectTo(startConnector);
            return p;
        }

        private static Pipe Add(Document document, PipeType t, ElementId levelId, XYZ a, XYZ b, double diameter, long systemTypeId)
        {
            if (t.RoutingPreferenceManager.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments) == 0)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException($"The pipe type '{t.Name}' has no segment in its routing preferences.");
            var p = new Pipe { typeId = t.id, levelId = levelId.Value, location = new LocationCurve { curve = Line.CreateBound(a, b) } };
            p.AddParam(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, diameter);
            p.AddParam(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, systemTypeId);
            return document.Add(p);
        }
    }

    public static partial class PlumbingUtils
    {
        /// <summary>Splits a straight pipe at a point on it: the pipe keeps the part up to the point, the
        /// new pipe (same type, level and parameters) takes the rest with the connection at the far end.</summary>
        public static ElementId BreakCurve(Document document, ElementId pipeId, XYZ ptBreak)
        {
            document.AssertModifiable();
            if (document.GetElement(pipeId) is not Pipe p || p.location is not LocationCurve { curve: Line l })
                throw new Autodesk.Revit.Exceptions.ArgumentException("pipeId is not the id of a straight pipe.");
            var tol = document.Application?.ShortCurveTolerance ?? 0.00256;
            var (q, dist) = l.Closest(ptBreak);
            if (dist > tol) throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not on the pipe.");
            if (q.DistanceTo(l.GetEndPoint(0)) <= tol || q.DistanceTo(l.GetEndPoint(1)) <= tol)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The point is at an end of the pipe.");
            var n = new Pipe { typeId = p.typeId, levelId = p.levelId, placeholder = p.placeholder, location = new LocationCurve { curve = Line.CreateBound(q, l.GetEndPoint(1)) } };
            n.prms = p.prms.Select(x => new Parameter(n, x.def, x.val, x.readOnly)).ToList();
            p.location = new LocationCurve { curve = Line.CreateBound(l.GetEndPoint(0), q) };
            document.Add(n);
            foreach (var k in p.links.Where(k => k.conn == 1).ToList())
            {
                p.links.Remove(k);
                n.links.Add(k);
                foreach (var back in document.GetElement(new ElementId(k.other))?.Links ?? new())
                    if (back.other == p.id && back.conn == k.otherConn && back.otherConn == 1) back.other = n.id;
            }
            return n.Id;
        }

        public static bool HasOpenConnector(Document document, ElementId elemId)
            => OpenEnds(document, elemId).Any();

        /// <summary>A cap from the pipe type's Caps rules on every open piping end of the element.</summary>
        public static void PlaceCapOnOpenEnds(Document document, ElementId elemId, ElementId typeId)
        {
            document.AssertModifiable();
            if (document.GetElement(typeId) is not PipeType t) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not the id of a pipe type.");
            var open = OpenEnds(document, elemId).ToList();
            if (open.Count == 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element has no open piping connector.");
            foreach (var c in open)
                Fittings.Make(document, Fittings.Pick(document, t, RoutingPreferenceRuleGroupType.Caps, c.D.Size, "cap"), c.Origin, c);
        }

        private static IEnumerable<Connector> OpenEnds(Document document, ElementId elemId)
        {
            var e = document.GetElement(elemId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
            return new ConnectorManager(e).Connectors.Cast<Connector>().Where(c => c.Domain == Domain.DomainPiping && !c.IsConnected);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct
    {
        /// <summary>
        /// This stub stores a duct's system type in this field rather than as a parameter, so Get
        /// gives no system type for a duct; in Revit a duct carries it as its
        /// RBS_DUCT_SYSTEM_TYPE_PARAM parameter.
        /// </summary>
        internal long sysTypeId = -1;

        internal Duct()
        {
            cat = (long)BuiltInCategory.OST_DuctCurves;
            AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            AddParam(BuiltInParameter.ALL_MODEL_MARK);
        }

        /// <summary>A duct between two points, sized by its type's shape (diameter, or width and height).</summary>
        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            var t = CheckCreate<DuctType>(document, ductTypeId, levelId, startPoint, endPoint);
            if (document.GetElement(systemTypeId) is not MechanicalSystemType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("systemTypeId is not the id of a mechanical system type.");
            var d = new Duct { typeId = t.id, levelId = levelId.Value, sysTypeId = systemTypeId.Value, location = new LocationCurve { curve = Line.CreateBound(startPoint, endPoint) } };
            var size = DefaultSize(t, 300 / 304.8);
            if (t.shape == ConnectorProfileType.Round) d.AddParam(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, size);
            else { d.AddParam(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, size); d.AddParam(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, size); }
            return document.Add(d);
        }
    }
}
