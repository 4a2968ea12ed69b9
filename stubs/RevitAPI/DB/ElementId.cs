// Stand-in for Revit's API, written from the add-in's calls: ElementId with value equality.
namespace Autodesk.Revit.DB;

public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);
    public long Value { get; }
    public ElementId(long id) { Value = id; }
    public ElementId(int id) { Value = id; }
    public ElementId(BuiltInCategory category) { Value = (long)category; }
    public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

    public bool Equals(ElementId other) => other is not null && other.Value == Value;
    public override bool Equals(object obj) => obj is ElementId e && Equals(e);
    public override int GetHashCode() => Value.GetHashCode();
    public int CompareTo(ElementId other) => Value.CompareTo(other?.Value ?? long.MinValue);
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
    public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
}
