// Stand-in for Revit's API, written from the add-in's calls: fittings (elbows, tees, taps, transitions,
// caps) made from the curve type's routing-preference rules and connected to the connectors they join,
// and duplicating a type with its routing preferences.
namespace Autodesk.Revit.DB
{
    /// <summary>Choosing and making fittings (stand-in helper).</summary>
    internal static class Fittings
    {
        private const double Tol = 1 / 304.8;

        internal static PartType? PartOf(Family f)
            => f?.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE) is { } p ? (PartType)p.AsInteger() : null;

        /// <summary>The curve type a connector's element has, if it is a curve.</summary>
        internal static MEPCurveType TypeOf(Connector c) => c.owner.doc?.GetElement(c.owner.GetTypeId()) as MEPCurveType;

        /// <summary>The family type of the first rule of the group that takes the size (and, when given,
        /// whose family is one of the part types).</summary>
        internal static FamilySymbol Pick(Document doc, MEPCurveType type, RoutingPreferenceRuleGroupType group, double size, string what, params PartType[] parts)
        {
            if (type == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException($"No curve type to take the {what} from.");
            foreach (var r in type.rules.TryGetValue(group, out var l) ? l : new())
            {
                if (doc.GetElement(new ElementId(r.partId)) is not FamilySymbol s) continue;
                if (parts.Length > 0 && !(PartOf(s.Family) is { } pt && parts.Contains(pt))) continue;
                if (r.sizes.Count > 0 && !r.sizes.Any(z => size >= z[0] - 1e-9 && size <= z[1] + 1e-9)) continue;
                return s;
            }
            throw new Autodesk.Revit.Exceptions.InvalidOperationException(
                $"The routing preferences of '{type.Name}' have no {what} for size {size * 304.8:0.#} mm in their {group} rules.");
        }

        /// <summary>Refuses connected connectors and connectors that are not at one point.</summary>
        internal static void CheckOpenTogether(params Connector[] cs)
        {
            if (cs.Any(c => c.IsConnected)) throw new Autodesk.Revit.Exceptions.ArgumentException("A connector is already connected.");
            if (cs.Any(c => c.Origin.DistanceTo(cs[0].Origin) > Tol)) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors are not at the same point.");
        }

        /// <summary>Whether two connectors face each other's opposite (a straight run through their point).</summary>
        internal static bool InLine(Connector a, Connector b) => a.D.dir.DotProduct(b.D.dir) < -0.9999;

        /// <summary>A fitting of the family type at the point, with one connector facing each given connector
        /// (same size and system), connected to it.</summary>
        internal static FamilyInstance Make(Document doc, FamilySymbol sym, XYZ point, params Connector[] to)
        {
            var fi = new FamilyInstance
            {
                typeId = sym.id, cat = sym.cat, levelId = to[0].owner.levelId,
                location = new LocationPoint { point = point },
                conns = to.Select((c, i) => c.D.With(i + 1, c.Origin - point, -c.D.dir)).ToList(),
            };
            fi.AddParam(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            fi.AddParam(BuiltInParameter.ALL_MODEL_MARK);
            doc.Add(fi);
            for (int i = 0; i < to.Length; i++) new Connector(fi, i + 1).ConnectTo(to[i]);
            return fi;
        }
    }

    public partial class ElementType
    {
        /// <summary>A copy of the type (parameters and routing preferences included) under a new name.</summary>
        public ElementType Duplicate(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty.");
            return CopyAs(name);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>An elbow where two curve ends of one size meet at an angle.</summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            doc.AssertModifiable();
            Fittings.CheckOpenTogether(connector1, connector2);
            var cos = connector1.D.dir.DotProduct(connector2.D.dir);
            if (cos < -0.9999) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors are in line; no elbow fits between them.");
            if (cos > 0.9999) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors face the same way; an elbow cannot turn back on itself.");
            if (Math.Abs(connector1.D.Size - connector2.D.Size) > 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors differ in size; an elbow joins one size.");
            var t = Fittings.TypeOf(connector1) ?? Fittings.TypeOf(connector2);
            return Fittings.Make(doc, Fittings.Pick(doc, t, RoutingPreferenceRuleGroupType.Elbows, connector1.D.Size, "elbow"), connector1.Origin, connector1, connector2);
        }

        /// <summary>A tee (or wye) from the Junctions rules of the run's type: connectors 1 and 2 the run in line, 3 the branch.</summary>
        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3)
        {
            doc.AssertModifiable();
            Fittings.CheckOpenTogether(connector1, connector2, connector3);
            if (!Fittings.InLine(connector1, connector2)) throw new Autodesk.Revit.Exceptions.ArgumentException("The run connectors are not in line.");
            if (Math.Abs(connector3.D.dir.DotProduct(connector1.D.dir)) > 0.9999) throw new Autodesk.Revit.Exceptions.ArgumentException("The branch is in line with the run.");
            var t = Fittings.TypeOf(connector1) ?? Fittings.TypeOf(connector2);
            var sym = Fittings.Pick(doc, t, RoutingPreferenceRuleGroupType.Junctions, connector1.D.Size, "tee", PartType.Tee, PartType.Wye, PartType.LateralTee);
            return Fittings.Make(doc, sym, connector1.Origin, connector1, connector2, connector3);
        }

        /// <summary>A tap from the Junctions rules of the branch's type, where the branch end meets the curve.</summary>
        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve)
        {
            doc.AssertModifiable();
            Fittings.CheckOpenTogether(connector);
            if ((curve.Location as LocationCurve)?.Curve is not Line l) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not straight.");
            var (q, dist) = l.Closest(connector.Origin);
            if (dist > curve.Diameter / 2 + 1 / 304.8 || q.IsAlmostEqualTo(l.GetEndPoint(0)) || q.IsAlmostEqualTo(l.GetEndPoint(1)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The connector does not lie on the curve.");
            if (Math.Abs(connector.D.dir.DotProduct(l.Direction)) > 0.9999) throw new Autodesk.Revit.Exceptions.ArgumentException("The connector is in line with the curve.");
            if (connector.D.Size > curve.Diameter + 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The branch is larger than the curve.");
            var t = Fittings.TypeOf(connector) ?? doc.GetElement(curve.GetTypeId()) as MEPCurveType;
            return Fittings.Make(doc, Fittings.Pick(doc, t, RoutingPreferenceRuleGroupType.Junctions, connector.D.Size, "tap", PartType.Tap), connector.Origin, connector);
        }

        /// <summary>A transition between two curve ends of different sizes in line.</summary>
        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2)
        {
            doc.AssertModifiable();
            Fittings.CheckOpenTogether(connector1, connector2);
            if (!Fittings.InLine(connector1, connector2)) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors are not in line.");
            var size = Math.Max(connector1.D.Size, connector2.D.Size);
            if (Math.Abs(connector1.D.Size - connector2.D.Size) <= 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors have the same size; no transition is needed.");
            var t = Fittings.TypeOf(connector1) ?? Fittings.TypeOf(connector2);
            return Fittings.Make(doc, Fittings.Pick(doc, t, RoutingPreferenceRuleGroupType.Transitions, size, "transition"), connector1.Origin, connector1, connector2);
        }
    }
}
