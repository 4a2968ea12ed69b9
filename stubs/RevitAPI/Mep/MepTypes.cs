// Stand-in for Revit's API, written from the add-in's calls: MEP curve types with their routing
// preferences (rules per group, kept on the type), duct shapes, system classifications, cable tray
// types, and the level members the MEP listings read.
namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum PreferredJunctionType { Tee = 0, Tap = 1 }
    /// <summary>
    /// This stub lists fewer groups than Revit, whose enum also has groups such as Unions and
    /// MechanicalJoints.
    /// </summary>
    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crossings = 3, Transitions = 4, Caps = 10 }
    /// <summary>
    /// Only a few classifications exist in this stub, while Revit's MEPSystemClassification also
    /// has many others, for example power circuits and fire protection.
    /// </summary>
    public enum MEPSystemClassification
    {
        UndefinedSystemClassification, SupplyAir, ReturnAir, ExhaustAir, SupplyHydronic, ReturnHydronic,
        DomesticHotWater, DomesticColdWater, Sanitary, Vent, OtherPipe,
    }

    /// <summary>One routing rule as kept on its type (stand-in data).</summary>
    internal partial class RoutingRuleData
    {
        public long partId = -1;
        public string description = "";
        /// <summary>Primary size ranges [min, max] in feet.</summary>
        public List<double[]> sizes = new();
    }

    public partial class MEPCurveType
    {
        internal Dictionary<RoutingPreferenceRuleGroupType, List<RoutingRuleData>> rules = new();
        internal PreferredJunctionType junction;
        public RoutingPreferenceManager RoutingPreferenceManager => new(this);
    }

    public partial class RoutingPreferenceManager
    {
        private readonly MEPCurveType owner;
        internal RoutingPreferenceManager(MEPCurveType owner) { this.owner = owner; }

        private List<RoutingRuleData> Group(RoutingPreferenceRuleGroupType g)
            => owner.rules.TryGetValue(g, out var l) ? l : owner.rules[g] = new();

        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => owner.rules.TryGetValue(groupType, out var l) ? l.Count : 0;

        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            var d = Group(groupType)[index];
            var r = new RoutingPreferenceRule(new ElementId(d.partId), d.description);
            foreach (var s in d.sizes) r.AddCriterion(new PrimarySizeCriterion(s[0], s[1]));
            return r;
        }

        public void AddRule(RoutingPreferenceRuleGroupType groupType, RoutingPreferenceRule rule)
        {
            owner.doc?.AssertModifiable();
            Group(groupType).Add(new RoutingRuleData
            {
                partId = rule.MEPPartId.Value, description = rule.Description,
                sizes = rule.criteria.OfType<PrimarySizeCriterion>().Select(c => new[] { c.MinimumSize, c.MaximumSize }).ToList(),
            });
        }

        public void RemoveRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            owner.doc?.AssertModifiable();
            var l = Group(groupType);
            if (index < 0 || index >= l.Count) throw new Autodesk.Revit.Exceptions.ArgumentException("The index is out of bounds.");
            l.RemoveAt(index);
        }

        public PreferredJunctionType PreferredJunctionType
        {
            get => owner.junction;
            set { owner.doc?.AssertModifiable(); owner.junction = value; }
        }
    }

    public partial class RoutingPreferenceRule
    {
        internal readonly List<RoutingCriterionBase> criteria = new();
        public RoutingPreferenceRule(ElementId MEPPartId, string description) { this.MEPPartId = MEPPartId; Description = description; }
        public ElementId MEPPartId { get; }
        public string Description { get; }
        public int NumberOfCriteria => criteria.Count;
        public RoutingCriterionBase GetCriterion(int index) => criteria[index];
        public void AddCriterion(RoutingCriterionBase criterion) => criteria.Add(criterion);
    }

    public abstract partial class RoutingCriterionBase { }

    public partial class PrimarySizeCriterion : RoutingCriterionBase
    {
        public PrimarySizeCriterion(double minimumSize, double maximumSize) { MinimumSize = minimumSize; MaximumSize = maximumSize; }
        public double MinimumSize { get; }
        public double MaximumSize { get; }
    }

    public partial class MEPSystemType
    {
        internal MEPSystemClassification classification;
        public MEPSystemClassification SystemClassification => classification;
    }

    public partial class Level
    {
        /// <summary>The elevation from the project base point, which stands at the origin here.</summary>
        public double ProjectElevation => Elevation;
    }

    public partial class ViewPlan
    {
        public Level GenLevel => doc?.GetElement(LevelId) as Level;
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class DuctType
    {
        internal ConnectorProfileType shape = ConnectorProfileType.Round;
        public ConnectorProfileType Shape => shape;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class CableTrayType : MEPCurveType { }
}
