// Stand-in for Revit's API, written from the add-in's calls: placing family instances (on a level,
// in a wall, on a face or reference plane), their flips and orientation, reference planes,
// rotating and moving elements, and the document's creation object.
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// This stub has only three placement types, while Revit's FamilyPlacementType also has others,
    /// such as TwoLevelsBased, ViewBased and CurveBased.
    /// </summary>
    public enum FamilyPlacementType { OneLevelBased = 0, OneLevelBasedHosted = 1, WorkPlaneBased = 4 }

    public partial class Family
    {
        internal FamilyPlacementType placement;
        internal bool canFlipFacing, canFlipHand;
        public FamilyPlacementType FamilyPlacementType => placement;
    }

    public partial class FamilyInstance
    {
        internal bool facingFlipped, handFlipped;

        public bool CanFlipFacing => Symbol?.Family?.canFlipFacing ?? false;
        public bool CanFlipHand => Symbol?.Family?.canFlipHand ?? false;
        public bool FacingFlipped => facingFlipped;
        public bool HandFlipped => handFlipped;

        public bool flipFacing()
        {
            doc?.AssertModifiable();
            if (!CanFlipFacing) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family instance cannot be flipped.");
            facingFlipped = !facingFlipped;
            return true;
        }

        public bool flipHand()
        {
            doc?.AssertModifiable();
            if (!CanFlipHand) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The family instance cannot be flipped.");
            handFlipped = !handFlipped;
            return true;
        }

        /// <summary>In a wall: the wall's exterior normal; otherwise turned with the instance's rotation.</summary>
        public XYZ FacingOrientation
        {
            get
            {
                var a = (location as LocationPoint)?.rotation ?? 0;
                var f = Host is Wall w ? w.Orientation : new XYZ(-Math.Sin(a), Math.Cos(a), 0);
                return facingFlipped ? -f : f;
            }
        }

        public XYZ HandOrientation
        {
            get
            {
                var a = (location as LocationPoint)?.rotation ?? 0;
                var h = Host is Wall w ? w.Orientation.CrossProduct(XYZ.BasisZ) : new XYZ(Math.Cos(a), Math.Sin(a), 0);
                return handFlipped ? -h : h;
            }
        }

        /// <summary>The room on the facing side (ToRoom) or behind it (FromRoom), in the last phase.</summary>
        public Room ToRoom => RoomAtSide(1);
        public Room FromRoom => RoomAtSide(-1);

        private Room RoomAtSide(int side)
        {
            if (doc == null || location is not LocationPoint lp) return null;
            var step = (Host as Wall)?.Width / 2 + 100 / 304.8 ?? 100 / 304.8;
            var p = lp.point + FacingOrientation * (side * step) + new XYZ(0, 0, 1);
            var last = doc.Phases.Cast<Phase>().LastOrDefault();
            return doc.elements.Values.OfType<Room>()
                .Where(r => last == null || r.Get<long>(BuiltInParameter.ROOM_PHASE, -1) == last.id)
                .FirstOrDefault(r => r.IsPointInRoom(p));
        }
    }

    /// <summary>A plane through BubbleEnd and FreeEnd with its normal; a face that instances can be hosted on.</summary>
    public partial class ReferencePlane
    {
        internal XYZ bubble, free, normal;
        internal ReferencePlane() { cat = (long)BuiltInCategory.OST_CLines; }
        public XYZ BubbleEnd => bubble;
        public XYZ FreeEnd => free;
        public XYZ Normal => normal;
        public Reference GetReference() => new(id, "plane");
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            document.AssertModifiable();
            var e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist.");
            switch (e.Location)
            {
                case LocationPoint lp: lp.Point = lp.point + translation; break;
                case LocationCurve lc: lc.Curve = lc.curve.CreateTransformed(new Transform { Origin = translation }); break;
                default: throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element cannot be moved.");
            }
        }
    }

    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create => new(this);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The document's creation methods (Document.Create).</summary>
    public partial class Document
    {
        internal readonly Autodesk.Revit.DB.Document doc;
        internal Document(Autodesk.Revit.DB.Document doc) { this.doc = doc; }

        /// <summary>A level-based instance at the point.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            // The structuralType argument is ignored in this stub, whereas Revit uses it to set
            // the structural type of the new instance.
            CheckSymbol(symbol, FamilyPlacementType.OneLevelBased);
            return Place(symbol, location, level.id, -1, 0);
        }

        /// <summary>An instance in a host; in a wall the point goes onto the wall's location line.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            // Here too structuralType is ignored, unlike in Revit, where it sets the new
            // instance's structural type.
            CheckSymbol(symbol, FamilyPlacementType.OneLevelBasedHosted);
            if (host is not HostObject) throw new Autodesk.Revit.Exceptions.ArgumentException("The host cannot host the family instance.");
            double rotation = 0;
            if (host is Wall w && (w.Location as LocationCurve)?.Curve is Line c)
            {
                var d = c.Direction;
                var a = new XYZ(c.GetEndPoint(0).X, c.GetEndPoint(0).Y, location.Z);
                var s = (location - a).DotProduct(d);
                if (s < -1e-6 || s > c.Length + 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The point does not lie on the host wall.");
                location = a + d * s;
                var h = w.Orientation.CrossProduct(XYZ.BasisZ);
                rotation = Math.Atan2(h.Y, h.X);
            }
            return Place(symbol, location, level.id, host.id, rotation);
        }

        /// <summary>An instance on a face (a wall side) or a reference plane; the point is projected onto it.</summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            CheckSymbol(symbol, FamilyPlacementType.WorkPlaneBased);
            var host = doc.GetElement(reference.ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The reference does not point to an element.");
            XYZ origin, n;
            if (host is ReferencePlane rp) { origin = rp.bubble; n = rp.normal; }
            else if (host.GetGeometryObjectFromReference(reference) is PlanarFace f) { origin = f.Origin; n = f.FaceNormal; }
            else throw new Autodesk.Revit.Exceptions.ArgumentException("The reference is not a planar face.");
            var p = location - n * (location - origin).DotProduct(n);
            var hand = (referenceDirection - n * referenceDirection.DotProduct(n)).Normalize();
            if (hand.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("The reference direction is perpendicular to the face.");
            return Place(symbol, p, host.levelId, host.id, Math.Atan2(hand.Y, hand.X));
        }

        private static void CheckSymbol(FamilySymbol symbol, FamilyPlacementType wanted)
        {
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The symbol is not active.");
            var has = symbol.Family?.FamilyPlacementType;
            // A level-based family may also be put on a work plane.
            if (has != wanted && !(wanted == FamilyPlacementType.WorkPlaneBased && has == FamilyPlacementType.OneLevelBased))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"The family's placement type {has} does not fit this placement ({wanted}).");
        }

        private FamilyInstance Place(FamilySymbol symbol, XYZ point, long levelId, long hostId, double rotation)
        {
            var fi = new FamilyInstance
            {
                typeId = symbol.id, cat = symbol.cat, levelId = levelId, hostId = hostId,
                location = new LocationPoint { point = point, rotation = rotation },
            };
            fi.AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            fi.AddParam(BuiltInParameter.ALL_MODEL_MARK);
            fi.AddParam(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM, levelId);
            fi.prms.AddRange(symbol.Family?.InstanceParameters(symbol.name) ?? []);
            return doc.Add(fi);
        }

        /// <summary>A reference plane through the two ends; its normal is cutVec × (freeEnd − bubbleEnd).</summary>
        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView)
        {
            // The pView argument is ignored in this stub, whereas Revit uses the view in which the
            // reference plane is to be visible.
            doc.AssertModifiable();
            var n = cutVec.CrossProduct(freeEnd - bubbleEnd).Normalize();
            if (n.IsZeroLength()) throw new Autodesk.Revit.Exceptions.ArgumentException("cutVec is parallel to the plane's line.");
            return doc.Add(new ReferencePlane { bubble = bubbleEnd, free = freeEnd, normal = n });
        }

        /// <summary>A shaft opening from the bottom level to the top level; the profile must be a closed loop.</summary>
        public Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray curveArray)
        {
            doc.AssertModifiable();
            var cs = curveArray.ToList();
            for (int i = 0; i < cs.Count; i++)
                if (cs.Count < 3 || cs[i].GetEndPoint(1).DistanceTo(cs[(i + 1) % cs.Count].GetEndPoint(0)) > 1e-6)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The curves do not form a closed loop.");
            var o = new Opening { levelId = bottomLevel.id, boundary = cs };
            o.AddParam(BuiltInParameter.WALL_BASE_CONSTRAINT, bottomLevel.id);
            o.AddParam(BuiltInParameter.WALL_HEIGHT_TYPE, topLevel.id);
            return doc.Add(o);
        }
    }
}
