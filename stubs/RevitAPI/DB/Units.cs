// Stand-in for Revit's API, written from the add-in's calls: data types (specs), units and
// their conversion. Lengths are stored in feet and shown in millimetres.
using System.Globalization;

namespace Autodesk.Revit.DB;

public partial class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public string TypeId { get; }
    public ForgeTypeId() { TypeId = ""; }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
    public bool Empty() => TypeId.Length == 0;
    public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
    public override bool Equals(object obj) => obj is ForgeTypeId f && Equals(f);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    public override string ToString() => TypeId;
}

public static partial class SpecTypeId
{
    public static ForgeTypeId Length { get; } = new("autodesk.spec.aec:length-2.0.0");
    public static ForgeTypeId Area { get; } = new("autodesk.spec.aec:area-2.0.0");
    public static ForgeTypeId Volume { get; } = new("autodesk.spec.aec:volume-2.0.0");
    public static ForgeTypeId Angle { get; } = new("autodesk.spec.aec:angle-2.0.0");
    public static ForgeTypeId Number { get; } = new("autodesk.spec:number-2.0.0");
    public static partial class String { public static ForgeTypeId Text { get; } = new("autodesk.spec:spec.string-2.0.0"); }
    public static partial class Boolean { public static ForgeTypeId YesNo { get; } = new("autodesk.spec:spec.bool-1.0.0"); }
    public static partial class Int { public static ForgeTypeId Integer { get; } = new("autodesk.spec:spec.int64-2.0.0"); }
}

public static partial class UnitTypeId
{
    public static ForgeTypeId Feet { get; } = new("autodesk.unit.unit:feet-1.0.1");
    public static ForgeTypeId Millimeters { get; } = new("autodesk.unit.unit:millimeters-1.0.1");
    public static ForgeTypeId SquareMeters { get; } = new("autodesk.unit.unit:squareMeters-1.0.1");
    public static ForgeTypeId CubicMeters { get; } = new("autodesk.unit.unit:cubicMeters-1.0.1");
    public static ForgeTypeId Degrees { get; } = new("autodesk.unit.unit:degrees-1.0.1");
    public static ForgeTypeId General { get; } = new("autodesk.unit.unit:general-1.0.1");

    /// <summary>Internal value per display unit, and the symbol shown after the number.</summary>
    internal static (double perUnit, string symbol) Factor(ForgeTypeId unit) => unit?.TypeId switch
    {
        var t when t == Feet.TypeId => (1.0, ""),
        var t when t == Millimeters.TypeId => (1 / 304.8, ""),
        var t when t == SquareMeters.TypeId => (1 / (0.3048 * 0.3048), " m²"),
        var t when t == CubicMeters.TypeId => (1 / (0.3048 * 0.3048 * 0.3048), " m³"),
        var t when t == Degrees.TypeId => (Math.PI / 180, "°"),
        _ => (1.0, ""),
    };
}

public partial class FormatOptions
{
    private readonly ForgeTypeId unit;
    public FormatOptions(ForgeTypeId unitTypeId, double accuracy) { unit = unitTypeId; Accuracy = accuracy; }
    public double Accuracy { get; set; }
    public ForgeTypeId GetUnitTypeId() => unit;
}

public partial class Units
{
    /// <summary>Metric display units of a new project.</summary>
    public FormatOptions GetFormatOptions(ForgeTypeId specTypeId)
    {
        // Every Units object gives these same metric options here; Revit's Units gives the format
        // options set for its project.
        if (specTypeId == SpecTypeId.Length) return new FormatOptions(UnitTypeId.Millimeters, 1);
        if (specTypeId == SpecTypeId.Area) return new FormatOptions(UnitTypeId.SquareMeters, 0.01);
        if (specTypeId == SpecTypeId.Volume) return new FormatOptions(UnitTypeId.CubicMeters, 0.01);
        if (specTypeId == SpecTypeId.Angle) return new FormatOptions(UnitTypeId.Degrees, 0.01);
        return new FormatOptions(UnitTypeId.General, 0.01);
    }

    /// <summary>Display text of an internal value, as Parameter.AsValueString shows it.</summary>
    internal string Format(ForgeTypeId spec, double internalValue)
    {
        var fo = GetFormatOptions(spec);
        var (perUnit, symbol) = UnitTypeId.Factor(fo.GetUnitTypeId());
        var v = internalValue / perUnit;
        var decimals = Math.Max(0, (int)Math.Round(-Math.Log10(fo.Accuracy)));
        return Math.Round(v, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture) + symbol;
    }
}

public static partial class UnitUtils
{
    /// <summary>
    /// Unknown units and null convert with factor 1 here, so a valid unit not listed, such as
    /// metres, is taken as feet; Revit converts metres and throws for an identifier that is not a
    /// unit.
    /// </summary>
    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value * UnitTypeId.Factor(unitTypeId).perUnit;
    /// <summary>
    /// Only these five specs count as measurable here; Revit also counts others, such as mass or
    /// force.
    /// </summary>
    public static bool IsMeasurableSpec(ForgeTypeId specTypeId)
        => specTypeId == SpecTypeId.Length || specTypeId == SpecTypeId.Area || specTypeId == SpecTypeId.Volume
        || specTypeId == SpecTypeId.Angle || specTypeId == SpecTypeId.Number;
}
