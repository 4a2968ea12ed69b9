// Stand-in for Revit's API, written from the add-in's calls: filter rules, their factory and the
// parameter filter that evaluates them against an element's (or its type's) parameters.
namespace Autodesk.Revit.DB;

public abstract partial class FilterRule
{
    /// <summary>Id of the rule's parameter: a BuiltInParameter value or a ParameterElement id.</summary>
    internal long param;
    public virtual ElementId GetRuleParameter() => new(param);
    internal abstract bool Matches(Element e);

    /// <summary>The element's parameter the rule reads, else its type's; null if neither has it.</summary>
    protected Parameter Find(Element e)
    {
        Parameter Of(Element x) => x?.prms.FirstOrDefault(p => p.def is InternalDefinition d && d.Id.Value == param);
        return Of(e) ?? Of(e.doc?.GetElement(e.GetTypeId()));
    }
}

public abstract partial class FilterStringRuleEvaluator
{
    internal abstract bool Evaluate(string value, string ruleString);
}
public partial class FilterStringEquals : FilterStringRuleEvaluator
{
    internal override bool Evaluate(string v, string s) => string.Equals(v, s, StringComparison.OrdinalIgnoreCase);
}
public partial class FilterStringContains : FilterStringRuleEvaluator
{
    internal override bool Evaluate(string v, string s) => v.Contains(s, StringComparison.OrdinalIgnoreCase);
}
public partial class FilterStringBeginsWith : FilterStringRuleEvaluator
{
    internal override bool Evaluate(string v, string s) => v.StartsWith(s, StringComparison.OrdinalIgnoreCase);
}
public partial class FilterStringEndsWith : FilterStringRuleEvaluator
{
    internal override bool Evaluate(string v, string s) => v.EndsWith(s, StringComparison.OrdinalIgnoreCase);
}

public partial class FilterStringRule : FilterRule
{
    internal string ruleString;
    internal FilterStringRuleEvaluator evaluator;
    internal FilterStringRule() { }
    public string RuleString => ruleString;
    public FilterStringRuleEvaluator GetEvaluator() => evaluator;
    internal override bool Matches(Element e) => Find(e) is { } p && evaluator.Evaluate(p.AsString() ?? p.AsValueString() ?? "", ruleString);
}

/// <summary>Numeric evaluators test the sign of (document value - rule value).</summary>
public abstract partial class FilterNumericRuleEvaluator
{
    internal abstract bool Holds(int comparison);
}
public partial class FilterNumericEquals : FilterNumericRuleEvaluator { internal override bool Holds(int c) => c == 0; }
public partial class FilterNumericGreater : FilterNumericRuleEvaluator { internal override bool Holds(int c) => c > 0; }
public partial class FilterNumericGreaterOrEqual : FilterNumericRuleEvaluator { internal override bool Holds(int c) => c >= 0; }
public partial class FilterNumericLess : FilterNumericRuleEvaluator { internal override bool Holds(int c) => c < 0; }
public partial class FilterNumericLessOrEqual : FilterNumericRuleEvaluator { internal override bool Holds(int c) => c <= 0; }

public abstract partial class FilterableValueProvider
{
    internal long param;
}
public partial class ParameterValueProvider : FilterableValueProvider
{
    /// <summary>
    /// A null id gives NullReferenceException in this stub, where Revit throws
    /// Autodesk.Revit.Exceptions.ArgumentNullException.
    /// </summary>
    public ParameterValueProvider(ElementId parameter) { param = parameter.Value; }
}

/// <summary>Numeric rules (integer, double, id); a rule without an evaluator of its own (the
/// factory's, older model files) tests equality.</summary>
public abstract partial class FilterNumericValueRule : FilterRule
{
    internal FilterNumericRuleEvaluator evaluator = new FilterNumericEquals();
    public FilterNumericRuleEvaluator GetEvaluator() => evaluator;
}

public partial class FilterIntegerRule : FilterNumericValueRule
{
    internal int ruleValue;
    internal FilterIntegerRule() { }
    /// <summary>
    /// A null provider gives NullReferenceException, and a null evaluator is stored as is and only
    /// fails when the rule is evaluated. Revit throws
    /// Autodesk.Revit.Exceptions.ArgumentNullException for either. The double and id rule
    /// constructors behave the same way.
    /// </summary>
    public FilterIntegerRule(FilterableValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, int ruleValue)
    { param = valueProvider.param; this.evaluator = evaluator; this.ruleValue = ruleValue; }
    public int RuleValue => ruleValue;
    internal override bool Matches(Element e) => Find(e) is { StorageType: StorageType.Integer } p && evaluator.Holds(p.AsInteger().CompareTo(ruleValue));
}

public partial class FilterDoubleRule : FilterNumericValueRule
{
    internal double ruleValue;
    internal double epsilon;
    internal FilterDoubleRule() { }
    public FilterDoubleRule(FilterableValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, double ruleValue, double epsilon)
    { param = valueProvider.param; this.evaluator = evaluator; this.ruleValue = ruleValue; this.epsilon = epsilon; }
    public double RuleValue => ruleValue;
    public double Epsilon => epsilon;
    internal override bool Matches(Element e) => Find(e) is { StorageType: StorageType.Double } p
        && evaluator.Holds(Math.Abs(p.AsDouble() - ruleValue) <= epsilon ? 0 : p.AsDouble().CompareTo(ruleValue));
}

public partial class FilterElementIdRule : FilterNumericValueRule
{
    internal long ruleValue;
    internal FilterElementIdRule() { }
    public FilterElementIdRule(FilterableValueProvider valueProvider, FilterNumericRuleEvaluator evaluator, ElementId ruleValue)
    { param = valueProvider.param; this.evaluator = evaluator; this.ruleValue = ruleValue.Value; }
    public ElementId RuleValue => new(ruleValue);
    internal override bool Matches(Element e) => Find(e) is { StorageType: StorageType.ElementId } p && evaluator.Holds(p.AsElementId().Value.CompareTo(ruleValue));
}

public partial class FilterInverseRule : FilterRule
{
    internal FilterRule inner;
    /// <summary>
    /// A null inner rule is stored without a check and fails only at evaluation, unlike Revit,
    /// which throws ArgumentNullException.
    /// </summary>
    public FilterInverseRule(FilterRule innerRule) { inner = innerRule; }
    private FilterInverseRule() { }
    public FilterRule GetInnerRule() => inner;
    public override ElementId GetRuleParameter() => inner.GetRuleParameter();
    internal override bool Matches(Element e) => !inner.Matches(e);
}

public static partial class ParameterFilterRuleFactory
{
    /// <summary>
    /// A null string throws System.ArgumentNullException here, and a null parameter id (or null
    /// value id for the ElementId overload) throws NullReferenceException; Revit throws
    /// Autodesk.Revit.Exceptions.ArgumentNullException for a null argument.
    /// </summary>
    private static FilterStringRule Str(ElementId parameter, string value, FilterStringRuleEvaluator ev)
        => new() { param = parameter.Value, ruleString = value ?? throw new ArgumentNullException(nameof(value)), evaluator = ev };
    public static FilterRule CreateEqualsRule(ElementId parameter, string value) => Str(parameter, value, new FilterStringEquals());
    public static FilterRule CreateContainsRule(ElementId parameter, string value) => Str(parameter, value, new FilterStringContains());
    public static FilterRule CreateBeginsWithRule(ElementId parameter, string value) => Str(parameter, value, new FilterStringBeginsWith());
    public static FilterRule CreateEndsWithRule(ElementId parameter, string value) => Str(parameter, value, new FilterStringEndsWith());
    public static FilterRule CreateEqualsRule(ElementId parameter, int value) => new FilterIntegerRule { param = parameter.Value, ruleValue = value };
    public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon)
        => new FilterDoubleRule { param = parameter.Value, ruleValue = value, epsilon = epsilon };
    public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) => new FilterElementIdRule { param = parameter.Value, ruleValue = value.Value };
}

/// <summary>Passes an element when every rule matches it.</summary>
public partial class ElementParameterFilter : ElementFilter
{
    internal List<FilterRule> rules = new();
    /// <summary>
    /// A null rule is added to the list without a check, whereas Revit rejects a null argument with
    /// ArgumentNullException.
    /// </summary>
    public ElementParameterFilter(FilterRule rule) { rules.Add(rule); }
    public ElementParameterFilter(IList<FilterRule> rules) { this.rules = rules.ToList(); }
    private ElementParameterFilter() { }
    public IList<FilterRule> GetRules() => rules.ToList();
    internal override bool Passes(Element e) => rules.All(r => r.Matches(e));
}
