// Stand-in for Revit's API, written from the add-in's calls: walls (Wall.Create with their WALL_*
// parameters, width, flip, location line), their side faces as references, and shaft openings.
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    public enum WallLocationLine { WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5 }
    /// <summary>
    /// Only Basic and Curtain exist in this stub; Revit's WallKind also has Stacked and Unknown.
    /// </summary>
    public enum WallKind { Basic = 0, Curtain = 1 }
    public enum ShellLayerType { Exterior = 0, Interior = 1 }

    public partial class WallType
    {
        /// <summary>
        /// A fixed 200 mm, in feet, in this stub; in Revit a wall type's width follows from its
        /// compound structure layers.
        /// </summary>
        internal double width = 200 / 304.8;
        internal WallKind kind = WallKind.Basic;
        public double Width => width;
        public WallKind Kind => kind;
        public override string FamilyName => kind == WallKind.Curtain ? "Curtain Wall" : "Basic Wall";
    }

    public partial class Wall
    {
        internal bool flipped;
        internal StructuralWallUsage usage;
        /// <summary>The location line the location curve stands for (the last applied WALL_KEY_REF_PARAM).</summary>
        internal int keyRef;

        internal Wall()
        {
            cat = (long)BuiltInCategory.OST_Walls;
            AddParam(BuiltInParameter.WALL_BASE_OFFSET, 0.0);
            AddParam(BuiltInParameter.WALL_HEIGHT_TYPE, -1L);
            AddParam(BuiltInParameter.WALL_TOP_OFFSET, 0.0);
            AddParam(BuiltInParameter.WALL_USER_HEIGHT_PARAM, 10.0);
            AddParam(BuiltInParameter.WALL_KEY_REF_PARAM, 0);
            AddParam(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1);
            AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            AddParam(BuiltInParameter.ALL_MODEL_MARK);
        }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId,
            double height, double offset, bool flip, bool structural)
        {
            document.AssertModifiable();
            if (document.GetElement(wallTypeId) is not Autodesk.Revit.DB.WallType)
                throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not the id of a wall type.");
            if (document.GetElement(levelId) is not Level)
                throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not the id of a level.");
            if (curve == null || curve.Length <= (document.Application?.ShortCurveTolerance ?? 0.00256))
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The curve is too short for a wall.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The height must be positive.");
            var w = new Wall
            {
                typeId = wallTypeId.Value, levelId = levelId.Value, flipped = flip,
                usage = structural ? StructuralWallUsage.Bearing : StructuralWallUsage.NonBearing,
                location = new LocationCurve { curve = curve },
            };
            w.AddParam(BuiltInParameter.WALL_BASE_OFFSET, offset);
            w.AddParam(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            return document.Add(w);
        }

        public WallType WallType => doc?.GetElement(GetTypeId()) as WallType;
        /// <summary>A wall is named after its type.</summary>
        public override string Name { get => WallType?.Name ?? name; set => base.Name = value; }
        public double Width => WallType?.Width ?? 0;
        public bool Flipped => flipped;
        public StructuralWallUsage StructuralUsage => usage;

        /// <summary>Normal of the exterior side: left of the wall's direction, the other side when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var d = ((location as LocationCurve)?.curve as Line)?.Direction ?? XYZ.BasisX;
                var left = new XYZ(-d.Y, d.X, 0).Normalize();
                return flipped ? -left : left;
            }
        }

        /// <summary>How far a location line lies from the wall's centre, towards the exterior.</summary>
        private double KeyOffset(int key) => key switch
        {
            (int)WallLocationLine.FinishFaceExterior or (int)WallLocationLine.CoreExterior => Width / 2,
            (int)WallLocationLine.FinishFaceInterior or (int)WallLocationLine.CoreInterior => -Width / 2,
            _ => 0,
        };

        /// <summary>The wall's centre line (stand-in helper), from the location line it stands for.</summary>
        internal Line Centerline()
        {
            if ((location as LocationCurve)?.curve is not Line l) return null;
            var shift = Orientation * -KeyOffset(keyRef);
            return Line.CreateBound(l.GetEndPoint(0) + shift, l.GetEndPoint(1) + shift);
        }

        internal override void OnParameterChanged(Parameter p)
        {
            var bip = (p.def as InternalDefinition)?.BuiltInParameter;
            // With no layers here, core faces count as finish faces at half the width, unlike
            // Revit, where the core lies inside the finish layers.
            if (bip == BuiltInParameter.WALL_KEY_REF_PARAM)
            {
                // The wall stays where it is; its location curve moves to the chosen line.
                int key = p.AsInteger();
                if ((location as LocationCurve)?.curve is Curve c)
                    location = new LocationCurve { curve = c.CreateTransformed(new Transform { Origin = Orientation * (KeyOffset(key) - KeyOffset(keyRef)) }) };
                keyRef = key;
            }
            if (bip is BuiltInParameter.WALL_HEIGHT_TYPE or BuiltInParameter.WALL_TOP_OFFSET or BuiltInParameter.WALL_BASE_OFFSET
                && doc?.GetElement(new ElementId(Get<long>(BuiltInParameter.WALL_HEIGHT_TYPE, -1))) is Level top
                && doc.GetElement(LevelId) is Level bottom)
            {
                // With a top constraint the height follows from the two levels and offsets.
                get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).val = top.Elevation + Get<double>(BuiltInParameter.WALL_TOP_OFFSET)
                    - bottom.Elevation - Get<double>(BuiltInParameter.WALL_BASE_OFFSET);
            }
        }

        internal override IEnumerable<long> DependsOn() => base.DependsOn().Append(Get<long>(BuiltInParameter.WALL_HEIGHT_TYPE, -1));

        /// <summary>The flat side faces, half the width either side of the centre line.</summary>
        internal override GeometryObject GeometryOf(Reference reference)
        {
            var c = Centerline();
            if (c == null || reference.elementId != id || (reference.kind != "exterior" && reference.kind != "interior")) return null;
            var n = reference.kind == "exterior" ? Orientation : -Orientation;
            var z = (doc?.GetElement(LevelId) as Level)?.Elevation ?? 0;
            var o = c.GetEndPoint(0) + n * (Width / 2);
            // The face is only an origin and a normal, with no edges or extent, unlike a Revit
            // PlanarFace.
            return new PlanarFace { Origin = new XYZ(o.X, o.Y, z + Get<double>(BuiltInParameter.WALL_BASE_OFFSET)), FaceNormal = n };
        }
    }

    public static partial class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType sideType)
        {
            // Curved walls throw here, whereas Revit also gives side faces for them.
            if (hostObject is not Wall w || w.Centerline() == null)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host object has no side faces.");
            return new List<Reference> { new(w.id, sideType == ShellLayerType.Exterior ? "exterior" : "interior") };
        }
    }

    /// <summary>A reference to an element or to one of its faces or planes.</summary>
    public partial class Reference
    {
        internal long elementId;
        internal string kind;
        internal Reference(long elementId, string kind) { this.elementId = elementId; this.kind = kind; }
        public ElementId ElementId => new(elementId);
    }

    public abstract partial class Face : GeometryObject { }

    public partial class PlanarFace : Face
    {
        public XYZ Origin { get; internal set; }
        public XYZ FaceNormal { get; internal set; }
    }

    public partial class Element
    {
        /// <summary>
        /// Elements other than walls give null for every reference in this stub, unlike Revit,
        /// which returns the referenced geometry.
        /// </summary>
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => GeometryOf(reference);
        internal virtual GeometryObject GeometryOf(Reference reference) => null;
    }

    public partial class CurveArray : IEnumerable<Curve>
    {
        private readonly List<Curve> items;
        public CurveArray() { items = new(); }
        internal CurveArray(IEnumerable<Curve> curves) { items = curves.ToList(); }
        public int Size => items.Count;
        public void Append(Curve item) => items.Add(item);
        public IEnumerator<Curve> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>A shaft opening between two levels; its boundary is kept as it was given.</summary>
    public partial class Opening
    {
        internal List<Curve> boundary = new();

        internal Opening()
        {
            cat = (long)BuiltInCategory.OST_ShaftOpening;
            AddParam(BuiltInParameter.WALL_BASE_CONSTRAINT, -1L);
            AddParam(BuiltInParameter.WALL_HEIGHT_TYPE, -1L);
            AddParam(BuiltInParameter.WALL_BASE_OFFSET, 0.0);
            AddParam(BuiltInParameter.WALL_TOP_OFFSET, 0.0);
            AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            AddParam(BuiltInParameter.ALL_MODEL_MARK);
        }

        public CurveArray BoundaryCurves => new(boundary);

        internal override IEnumerable<long> DependsOn() => base.DependsOn()
            .Append(Get<long>(BuiltInParameter.WALL_BASE_CONSTRAINT, -1)).Append(Get<long>(BuiltInParameter.WALL_HEIGHT_TYPE, -1));
    }
}

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Only NonStructural here; Revit's StructuralType also has Beam, Brace, Column, Footing and
    /// UnknownFraming.
    /// </summary>
    public enum StructuralType { NonStructural = 0 }
    public enum StructuralWallUsage { NonBearing = 0, Bearing = 1 }
}
