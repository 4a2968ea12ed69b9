// Stand-in for Revit's API, written from the add-in's calls: phases, rooms and the plan topology.
// The closed areas (plan circuits) of a level are computed from its room-bounding walls: their
// centre lines are split where they meet, loose ends are dropped, and every bounded face of that
// plan graph is a circuit. A placed room's boundary is the circuit around its location point, at
// the wall finish (half a wall width inwards) or at the centre lines.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum SpatialElementBoundaryLocation { Finish = 0, Center = 1 }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    public partial class BoundarySegment
    {
        internal Curve curve;
        internal long elementId = -1;
        public Curve GetCurve() => curve;
        public ElementId ElementId => new(elementId);
    }

    public partial class UV
    {
        public double U { get; }
        public double V { get; }
        public UV(double u, double v) { U = u; V = v; }
    }

    public partial class Document
    {
        public PlanTopology get_PlanTopology(Level level, Phase phase) => new(this, level, phase);
    }

    public partial class PlanTopology
    {
        private readonly Document doc;
        private readonly Level level;
        private readonly Phase phase;
        internal PlanTopology(Document doc, Level level, Phase phase) { this.doc = doc; this.level = level; this.phase = phase; }
        public PlanCircuitSet Circuits => new(RoomLoops.Find(doc, level.id).Select(l => new PlanCircuit(doc, level, phase, l)));
    }

    public partial class PlanCircuitSet : IEnumerable<PlanCircuit>
    {
        private readonly List<PlanCircuit> items;
        internal PlanCircuitSet(IEnumerable<PlanCircuit> items) { this.items = items.ToList(); }
        public int Size => items.Count;
        public IEnumerator<PlanCircuit> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>One closed area of a level's plan.</summary>
    public partial class PlanCircuit
    {
        private readonly Document doc;
        internal readonly Level level;
        private readonly Phase phase;
        internal readonly RoomLoops.Loop loop;
        internal PlanCircuit(Document doc, Level level, Phase phase, RoomLoops.Loop loop) { this.doc = doc; this.level = level; this.phase = phase; this.loop = loop; }

        public double Area => Math.Abs(RoomLoops.Area(loop.Finish()));
        /// <summary>Whether a placed room of the same phase stands in this area.</summary>
        public bool IsRoomLocated => doc.elements.Values.OfType<Room>().Any(r => r.levelId == level.id
            && r.Get<long>(BuiltInParameter.ROOM_PHASE, -1) == phase.id && r.location is LocationPoint lp && RoomLoops.Inside(loop.Points, lp.point));
        public UV GetPointInside()
        {
            var p = RoomLoops.PointInside(loop.Finish());
            return new UV(p.X, p.Y);
        }
    }

    public partial class Element
    {
    }

    /// <summary>Closed areas of a level from its room-bounding walls (stand-in helper).</summary>
    internal static class RoomLoops
    {
        private const double Eps = 1e-4;

        /// <summary>A closed area: its corners in counter-clockwise order, and per side (from corner i
        /// to i+1) the wall and half its width.</summary>
        internal sealed class Loop
        {
            public List<XYZ> Points = new();
            public List<long> Walls = new();
            public List<double> Halves = new();

            /// <summary>Corners at the wall finish: each side moved inwards by half its wall's width.</summary>
            public List<XYZ> Finish() => Offset().Select(x => x.p).ToList();

            /// <summary>The finish corners, each with the wall of the side that starts there.</summary>
            public List<(XYZ p, long wall)> Offset()
            {
                int n = Points.Count;
                var res = new List<(XYZ, long)>();
                for (int k = 0; k < n; k++)
                {
                    int j = (k + n - 1) % n;
                    XYZ a0 = Points[j], a1 = Points[k], b1 = Points[(k + 1) % n];
                    var da = (a1 - a0).Normalize(); var db = (b1 - a1).Normalize();
                    var pa = a0 + Left(da) * Halves[j];
                    var pb = a1 + Left(db) * Halves[k];
                    double cross = da.X * db.Y - da.Y * db.X;
                    if (Math.Abs(cross) < 1e-9)
                    {
                        // Sides in line: a step where the widths differ.
                        var q = a1 + Left(da) * Halves[j];
                        if (q.DistanceTo(pb) > Eps) res.Add((q, Walls[j]));
                        res.Add((pb, Walls[k]));
                        continue;
                    }
                    var w = pb - pa;
                    double t = (w.X * db.Y - w.Y * db.X) / cross;
                    res.Add((pa + da * t, Walls[k]));
                }
                return res;
            }
        }

        private static XYZ Left(XYZ d) => new(-d.Y, d.X, 0);

        public static double Area(List<XYZ> pts)
        {
            double s = 0;
            for (int i = 0; i < pts.Count; i++) { var p = pts[i]; var q = pts[(i + 1) % pts.Count]; s += p.X * q.Y - q.X * p.Y; }
            return s / 2;
        }

        /// <summary>Point in polygon, in plan (ray casting).</summary>
        public static bool Inside(List<XYZ> pts, XYZ p)
        {
            bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y)
                    && p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>A point well inside the polygon: the middle of the widest span on a few horizontal lines.</summary>
        public static XYZ PointInside(List<XYZ> pts)
        {
            double y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            XYZ best = null; double width = -1;
            foreach (var f in new[] { 0.5, 0.25, 0.75, 0.125, 0.375, 0.625, 0.875 })
            {
                double y = y0 + (y1 - y0) * f;
                var xs = new List<double>();
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                    if ((pts[i].Y > y) != (pts[j].Y > y))
                        xs.Add((pts[j].X - pts[i].X) * (y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X);
                xs.Sort();
                for (int k = 0; k + 1 < xs.Count; k += 2)
                    if (xs[k + 1] - xs[k] > width) { width = xs[k + 1] - xs[k]; best = new XYZ((xs[k] + xs[k + 1]) / 2, y, 0); }
            }
            return best ?? pts[0];
        }

        /// <summary>The closed areas on a level, from the centre lines of its room-bounding straight walls.</summary>
        public static List<Loop> Find(Document doc, long levelId)
        {
            var segs = new List<(XYZ a, XYZ b, long wall, double half)>();
            foreach (var w in doc.elements.Values.OfType<Wall>())
                if (w.levelId == levelId && w.Get<int>(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING) == 1 && w.Centerline() is Line c)
                    segs.Add((Flat(c.GetEndPoint(0)), Flat(c.GetEndPoint(1)), w.id, w.Width / 2));

            // Split every centre line where another one meets it.
            var verts = new List<XYZ>();
            int Vertex(XYZ p)
            {
                for (int i = 0; i < verts.Count; i++) if (verts[i].DistanceTo(p) < Eps) return i;
                verts.Add(p);
                return verts.Count - 1;
            }
            var edges = new Dictionary<(int, int), (long wall, double half)>();
            foreach (var s in segs)
            {
                var d = s.b - s.a; double len = d.GetLength();
                var ts = new List<double> { 0, 1 };
                foreach (var o in segs)
                {
                    if (o.wall == s.wall) continue;
                    foreach (var p in new[] { o.a, o.b })
                    {
                        double t = (p - s.a).DotProduct(d) / (len * len);
                        if (t > 0 && t < 1 && (s.a + d * t).DistanceTo(p) < Eps) ts.Add(t);
                    }
                    var e = o.b - o.a;
                    double den = d.X * e.Y - d.Y * e.X;
                    if (Math.Abs(den) < 1e-12) continue;
                    var w0 = o.a - s.a;
                    double ti = (w0.X * e.Y - w0.Y * e.X) / den, ui = (w0.X * d.Y - w0.Y * d.X) / den;
                    if (ti > 0 && ti < 1 && ui >= -Eps / e.GetLength() && ui <= 1 + Eps / e.GetLength()) ts.Add(ti);
                }
                ts.Sort();
                for (int k = 0; k + 1 < ts.Count; k++)
                {
                    int u = Vertex(s.a + d * ts[k]), v = Vertex(s.a + d * ts[k + 1]);
                    if (u != v && !edges.ContainsKey((Math.Min(u, v), Math.Max(u, v)))) edges[(Math.Min(u, v), Math.Max(u, v))] = (s.wall, s.half);
                }
            }

            // Drop loose ends until every corner has two sides or more.
            bool dropped = true;
            while (dropped)
            {
                dropped = false;
                var degree = new Dictionary<int, int>();
                foreach (var (u, v) in edges.Keys) { degree[u] = degree.GetValueOrDefault(u) + 1; degree[v] = degree.GetValueOrDefault(v) + 1; }
                foreach (var key in edges.Keys.ToList())
                    if (degree[key.Item1] < 2 || degree[key.Item2] < 2) { edges.Remove(key); dropped = true; }
            }

            // Walk the faces: from each directed side, turn to the next side clockwise from the way back.
            var outgoing = new Dictionary<int, List<int>>();
            foreach (var (u, v) in edges.Keys)
            {
                (outgoing.TryGetValue(u, out var lu) ? lu : outgoing[u] = new()).Add(v);
                (outgoing.TryGetValue(v, out var lv) ? lv : outgoing[v] = new()).Add(u);
            }
            foreach (var (u, list) in outgoing) list.Sort((x, y) => Angle(verts[u], verts[x]).CompareTo(Angle(verts[u], verts[y])));
            var seen = new HashSet<(int, int)>();
            var loops = new List<Loop>();
            foreach (var (u0, v0) in edges.Keys.SelectMany(k => new[] { k, (k.Item2, k.Item1) }))
            {
                if (seen.Contains((u0, v0))) continue;
                var loop = new Loop();
                int u = u0, v = v0;
                while (seen.Add((u, v)))
                {
                    var info = edges[(Math.Min(u, v), Math.Max(u, v))];
                    loop.Points.Add(verts[u]); loop.Walls.Add(info.wall); loop.Halves.Add(info.half);
                    var list = outgoing[v];
                    int back = list.IndexOf(u);
                    int next = list[(back + list.Count - 1) % list.Count];
                    u = v; v = next;
                }
                if (Area(loop.Points) > Eps) loops.Add(Simplify(loop));
            }
            return loops;
        }

        /// <summary>Corners where the same wall goes straight on are not corners.</summary>
        private static Loop Simplify(Loop l)
        {
            var r = new Loop();
            int n = l.Points.Count;
            for (int k = 0; k < n; k++)
            {
                int j = (k + n - 1) % n;
                var da = (l.Points[k] - l.Points[j]).Normalize(); var db = (l.Points[(k + 1) % n] - l.Points[k]).Normalize();
                if (l.Walls[j] == l.Walls[k] && da.DotProduct(db) > 1 - 1e-9) continue;
                r.Points.Add(l.Points[k]); r.Walls.Add(l.Walls[k]); r.Halves.Add(l.Halves[k]);
            }
            return r;
        }

        private static double Angle(XYZ from, XYZ to) => Math.Atan2(to.Y - from.Y, to.X - from.X);
        private static XYZ Flat(XYZ p) => new(p.X, p.Y, 0);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>A room: unplaced until it stands in a circuit; its boundary is computed from the walls around it.</summary>
    public partial class Room
    {
        internal Room()
        {
            cat = (long)BuiltInCategory.OST_Rooms;
            name = "Room";
            AddParam(BuiltInParameter.ROOM_NAME, "Room");
            AddParam(BuiltInParameter.ROOM_NUMBER, "");
            AddParam(BuiltInParameter.ROOM_PHASE, -1L);
            AddParam(BuiltInParameter.ROOM_UPPER_LEVEL, -1L);
            AddParam(BuiltInParameter.ROOM_UPPER_OFFSET, 8.0);
            AddParam(BuiltInParameter.ROOM_LOWER_OFFSET, 0.0);
            AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        }

        public string Number
        {
            get => Get<string>(BuiltInParameter.ROOM_NUMBER);
            set => Put(BuiltInParameter.ROOM_NUMBER, value);
        }

        internal override void SetName(string value) { name = value; AddParam(BuiltInParameter.ROOM_NAME).val = value; }

        internal override void OnParameterChanged(Parameter p)
        {
            if ((p.def as InternalDefinition)?.BuiltInParameter == BuiltInParameter.ROOM_NAME) name = p.AsString() ?? "";
        }

        public Level Level => location == null ? null : doc?.GetElement(LevelId) as Level;

        /// <summary>The circuit this room stands in, or null when it is unplaced or not enclosed.</summary>
        internal RoomLoops.Loop Circuit() => location is LocationPoint lp && doc != null
            ? RoomLoops.Find(doc, levelId).FirstOrDefault(l => RoomLoops.Inside(l.Points, lp.point)) : null;

        public double Area => Circuit() is { } l ? Math.Abs(RoomLoops.Area(l.Finish())) : 0;

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var l = Circuit();
            if (l == null) return new List<IList<BoundarySegment>>();
            var z = Level?.Elevation ?? 0;
            var corners = options?.SpatialElementBoundaryLocation == SpatialElementBoundaryLocation.Center
                ? l.Points.Select((p, i) => (p, l.Walls[i])).ToList() : l.Offset();
            var loop = new List<BoundarySegment>();
            for (int i = 0; i < corners.Count; i++)
            {
                var a = corners[i].Item1; var b = corners[(i + 1) % corners.Count].Item1;
                if (a.DistanceTo(b) < 1e-6) continue;
                loop.Add(new BoundarySegment { curve = Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z)), elementId = corners[i].Item2 });
            }
            return new List<IList<BoundarySegment>> { loop };
        }

        private (double bottom, double top) Heights()
        {
            var lvl = Level;
            var upper = doc?.GetElement(new ElementId(Get<long>(BuiltInParameter.ROOM_UPPER_LEVEL, -1))) as Level ?? lvl;
            return ((lvl?.Elevation ?? 0) + Get<double>(BuiltInParameter.ROOM_LOWER_OFFSET),
                    (upper?.Elevation ?? 0) + Get<double>(BuiltInParameter.ROOM_UPPER_OFFSET));
        }

        /// <summary>Inside the finish boundary in plan, and between the room's bottom and top.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            var l = Circuit();
            if (l == null) return false;
            var (bottom, top) = Heights();
            return point.Z >= bottom && point.Z <= top && RoomLoops.Inside(l.Finish(), point);
        }

        internal override BoundingBoxXYZ Box()
        {
            var l = Circuit();
            if (l == null) return null;
            var f = l.Finish();
            var (bottom, top) = Heights();
            return new BoundingBoxXYZ { Min = new XYZ(f.Min(p => p.X), f.Min(p => p.Y), bottom), Max = new XYZ(f.Max(p => p.X), f.Max(p => p.Y), top) };
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>An unplaced room in the phase, with the next free number.</summary>
        public Room NewRoom(Phase phase)
        {
            doc.AssertModifiable();
            var numbers = doc.elements.Values.OfType<Room>().Select(r => int.TryParse(r.Number, out var n) ? n : 0);
            var room = new Room();
            room.AddParam(BuiltInParameter.ROOM_PHASE, phase.id);
            room.AddParam(BuiltInParameter.ROOM_NUMBER, (numbers.DefaultIfEmpty(0).Max() + 1).ToString());
            return doc.Add(room);
        }

        /// <summary>Places an unplaced room in a circuit, at a point inside it.</summary>
        public Room NewRoom(Room room, PlanCircuit circuit)
        {
            doc.AssertModifiable();
            if (room.location != null) throw new Autodesk.Revit.Exceptions.ArgumentException("The room is already placed.");
            if (circuit.IsRoomLocated) throw new Autodesk.Revit.Exceptions.ArgumentException("The circuit already has a room.");
            var uv = circuit.GetPointInside();
            room.levelId = circuit.level.id;
            room.location = new LocationPoint { point = new XYZ(uv.U, uv.V, circuit.level.Elevation) };
            return room;
        }
    }
}
