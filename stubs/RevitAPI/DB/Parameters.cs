// Stand-in for Revit's API, written from the add-in's calls: typed parameters, found by
// BuiltInParameter, by GUID and by name, with read-only flags.
using System.Globalization;
using System.Reflection;

namespace Autodesk.Revit.DB;

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

/// <summary>Label and kind of a built-in parameter (stand-in metadata). Kinds: text, int,
/// yesno, length, area, volume, angle, number, id.</summary>
[AttributeUsage(AttributeTargets.Field)]
internal sealed class PAttribute : Attribute
{
    public string Label { get; }
    public string Kind { get; }
    public bool ReadOnly { get; }
    public PAttribute(string label, string kind, bool readOnly = false) { Label = label; Kind = kind; ReadOnly = readOnly; }
}

/// <summary>Built-in parameters. Numbers the add-in casts are kept; the rest count up from
/// -1200000, each part of the stand-in in a block of its own.</summary>
public enum BuiltInParameter
{
    INVALID = -1,
    [P("Comments", "text")] ALL_MODEL_INSTANCE_COMMENTS = -1010106,
    [P("Schedule Level", "id")] INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1001365,

    [P("Elevation", "length")] LEVEL_ELEV = -1200000,
    [P("Building Story", "yesno")] LEVEL_IS_BUILDING_STORY,
    [P("Name", "text")] DATUM_TEXT,
    [P("Type", "id")] ELEM_TYPE_PARAM,
    [P("Type Name", "text", true)] ALL_MODEL_TYPE_NAME,
    [P("Type Name", "text")] SYMBOL_NAME_PARAM,
    [P("Family Name", "text", true)] ALL_MODEL_FAMILY_NAME,
    [P("Mark", "text")] ALL_MODEL_MARK,
    [P("Type Comments", "text")] ALL_MODEL_TYPE_COMMENTS,
    [P("Description", "text")] ALL_MODEL_DESCRIPTION,
    [P("Manufacturer", "text")] ALL_MODEL_MANUFACTURER,
    [P("Model", "text")] ALL_MODEL_MODEL,
    [P("Cost", "number")] ALL_MODEL_COST,
    [P("URL", "text")] ALL_MODEL_URL,
    [P("View Name", "text")] VIEW_NAME,
    [P("Level", "id", true)] LEVEL_PARAM,

    // ---- documents: its first member is -1210000, the rest count up
    [P("Sheet Number", "text")] SHEET_NUMBER = -1210000,

    // ---- type catalog: its first member is -1220000, the rest count up
    [P("Elev", "length")] BASEPOINT_ELEVATION_PARAM = -1220000,
    [P("E/W", "length")] BASEPOINT_EASTWEST_PARAM,
    [P("N/S", "length")] BASEPOINT_NORTHSOUTH_PARAM,
    [P("Angle to True North", "angle")] BASEPOINT_ANGLETON_PARAM,
    [P("Phase Created", "id")] PHASE_CREATED,
    [P("Phase Demolished", "id")] PHASE_DEMOLISHED,
    [P("Phase", "id")] VIEW_PHASE,
    [P("Phase Filter", "id")] VIEW_PHASE_FILTER,
    [P("Discipline", "int")] VIEW_DISCIPLINE,
    [P("Family", "text", true)] VIEW_FAMILY,
    [P("Text Font", "text")] TEXT_FONT,
    [P("Text Size", "length")] TEXT_SIZE,
    [P("Width Factor", "number")] TEXT_WIDTH_SCALE,
    [P("Bold", "yesno")] TEXT_STYLE_BOLD,
    [P("Italic", "yesno")] TEXT_STYLE_ITALIC,
    [P("Underline", "yesno")] TEXT_STYLE_UNDERLINE,
    [P("Color", "int")] LINE_COLOR,
    [P("Line Weight", "int")] LINE_PEN,
    [P("Tick Mark", "id")] DIM_LEADER_ARROWHEAD,

    // ---- view filters: its first member is -1230000, the rest count up

    // ---- shared parameters: its first member is -1240000, the rest count up
    [P("IfcGUID", "text")] IFC_GUID = -1240000,

    // ---- views: its first member is -1250000, the rest count up
    [P("View Scale", "int")] VIEW_SCALE_PULLDOWN_METRIC = -1250000,
    [P("Detail Level", "int")] VIEW_DETAIL_LEVEL,
    [P("V/G Overrides Model", "int")] VIS_GRAPHICS_MODEL,
    [P("V/G Overrides Annotation", "int")] VIS_GRAPHICS_ANNOTATION,
    [P("V/G Overrides Import", "int")] VIS_GRAPHICS_IMPORT,
    [P("V/G Overrides Filters", "int")] VIS_GRAPHICS_FILTERS,
    [P("Model Display", "int")] MODEL_GRAPHICS_STYLE,
    [P("Annotation Crop", "yesno")] VIEWER_ANNOTATION_CROP_ACTIVE,
    [P("Far Clipping", "int")] VIEWER_BOUND_FAR_CLIPPING,

    // ---- materials and graphics: its first member is -1260000, the rest count up
    [P("Material", "id")] MATERIAL_ID_PARAM = -1260000,

    // ---- families and IFC: its first member is -1270000, the rest count up
    [P("Shared", "yesno")] FAMILY_SHARED = -1270000,

    // ---- MEP model: its first member is -1280000, the rest count up
    [P("Base Offset", "length")] WALL_BASE_OFFSET = -1280000,
    [P("Top Constraint", "id")] WALL_HEIGHT_TYPE,
    [P("Top Offset", "length")] WALL_TOP_OFFSET,
    [P("Unconnected Height", "length")] WALL_USER_HEIGHT_PARAM,
    [P("Location Line", "int")] WALL_KEY_REF_PARAM,
    [P("Room Bounding", "yesno")] WALL_ATTR_ROOM_BOUNDING,
    [P("Base Constraint", "id")] WALL_BASE_CONSTRAINT,
    [P("Name", "text")] ROOM_NAME,
    [P("Number", "text")] ROOM_NUMBER,
    [P("Phase", "id", true)] ROOM_PHASE,
    [P("Upper Limit", "id")] ROOM_UPPER_LEVEL,
    [P("Limit Offset", "length")] ROOM_UPPER_OFFSET,
    [P("Base Offset", "length")] ROOM_LOWER_OFFSET,
    [P("Part Type", "int", true)] FAMILY_CONTENT_PART_TYPE,
    [P("System Type", "id")] RBS_PIPING_SYSTEM_TYPE_PARAM,
    [P("Outside Diameter", "length", true)] RBS_PIPE_OUTER_DIAMETER,
    [P("Diameter", "length")] RBS_PIPE_DIAMETER_PARAM,
    [P("Diameter", "length")] RBS_CURVE_DIAMETER_PARAM,
    [P("Width", "length")] RBS_CURVE_WIDTH_PARAM,
    [P("Height", "length")] RBS_CURVE_HEIGHT_PARAM,

    // ---- piping: its first member is -1290000, the rest count up
}

internal static class BipInfo
{
    private static readonly Dictionary<BuiltInParameter, PAttribute> info =
        typeof(BuiltInParameter).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.GetCustomAttribute<PAttribute>() != null)
            .ToDictionary(f => (BuiltInParameter)f.GetValue(null), f => f.GetCustomAttribute<PAttribute>());
    private static readonly Dictionary<BuiltInParameter, InternalDefinition> defs = new();

    public static PAttribute Get(BuiltInParameter bip) => info.TryGetValue(bip, out var a) ? a : null;

    public static InternalDefinition Definition(BuiltInParameter bip)
    {
        lock (defs)
        {
            if (defs.TryGetValue(bip, out var d)) return d;
            // Only members carrying a P attribute get a definition; any other member, INVALID
            // included, throws ArgumentException here instead of yielding a definition.
            var a = Get(bip) ?? throw new ArgumentException($"built-in parameter {bip} has no stand-in metadata");
            d = new InternalDefinition(a.Label, Spec(a.Kind)) { BuiltInParameter = bip };
            return defs[bip] = d;
        }
    }

    public static ForgeTypeId Spec(string kind) => kind switch
    {
        "text" => SpecTypeId.String.Text,
        "int" => SpecTypeId.Int.Integer,
        "yesno" => SpecTypeId.Boolean.YesNo,
        "length" => SpecTypeId.Length,
        "area" => SpecTypeId.Area,
        "volume" => SpecTypeId.Volume,
        "angle" => SpecTypeId.Angle,
        "number" => SpecTypeId.Number,
        _ => new ForgeTypeId(),
    };

    public static StorageType Storage(ForgeTypeId spec)
    {
        if (spec == null || spec.Empty()) return StorageType.ElementId;
        if (spec == SpecTypeId.String.Text) return StorageType.String;
        if (spec == SpecTypeId.Boolean.YesNo || spec == SpecTypeId.Int.Integer) return StorageType.Integer;
        return StorageType.Double;
    }
}

public abstract partial class Definition
{
    public string Name { get; internal set; }
    internal ForgeTypeId spec;
    internal ForgeTypeId group = new("autodesk.parameter.group:data-1.0.0");
    public ForgeTypeId GetDataType() => spec;
    public ForgeTypeId GetGroupTypeId() => group;
    internal StorageType Storage => BipInfo.Storage(spec);
    /// <summary>Key under which a value of this definition is stored in a model file.</summary>
    internal abstract string Key { get; }
}

public partial class InternalDefinition : Definition
{
    internal InternalDefinition(string name, ForgeTypeId spec) { Name = name; this.spec = spec; }
    public BuiltInParameter BuiltInParameter { get; internal set; } = BuiltInParameter.INVALID;
    /// <summary>Element id of the ParameterElement behind a project or shared parameter.</summary>
    internal long elementId = -1;
    internal Guid? guid;
    public ElementId Id => BuiltInParameter != BuiltInParameter.INVALID ? new ElementId(BuiltInParameter) : new ElementId(elementId);
    internal override string Key => BuiltInParameter != BuiltInParameter.INVALID ? BuiltInParameter.ToString()
        : guid != null ? guid.Value.ToString() : Name;
}

public partial class Parameter
{
    internal Element owner;
    internal Definition def;
    internal object val;
    internal bool readOnly;

    internal Parameter(Element owner, Definition def, object value, bool readOnly)
    {
        this.owner = owner; this.def = def; this.readOnly = readOnly;
        val = value ?? Default(def.Storage);
    }

    internal static object Default(StorageType st) => st switch
    {
        StorageType.Integer => 0,
        StorageType.Double => 0.0,
        StorageType.ElementId => -1L,
        _ => null,
    };

    public Definition Definition => def;
    public Element Element => owner;
    public StorageType StorageType => def.Storage;
    public bool IsReadOnly => readOnly;
    public bool HasValue => val != null;
    public bool IsShared => def is InternalDefinition { guid: not null };
    /// <summary>
    /// This throws System.InvalidOperationException, whereas Revit throws
    /// Autodesk.Revit.Exceptions.InvalidOperationException, so a catch written for the Revit type
    /// won't see it.
    /// </summary>
    public Guid GUID => def is InternalDefinition { guid: { } g } ? g : throw new InvalidOperationException("The parameter is not a shared parameter.");
    public ElementId Id => def is InternalDefinition d ? d.Id : ElementId.InvalidElementId;
    public ForgeTypeId GetUnitTypeId()
        => UnitUtils.IsMeasurableSpec(def.spec) ? (owner?.Document?.GetUnits() ?? new Units()).GetFormatOptions(def.spec).GetUnitTypeId()
           : throw new InvalidOperationException("The parameter has no unit.");

    public string AsString() => StorageType == StorageType.String ? (string)val : null;
    public int AsInteger() => StorageType == StorageType.Integer ? Convert.ToInt32(val) : 0;
    public double AsDouble() => StorageType == StorageType.Double ? Convert.ToDouble(val) : 0;
    public ElementId AsElementId() => StorageType == StorageType.ElementId ? new ElementId(Convert.ToInt64(val)) : ElementId.InvalidElementId;

    public string AsValueString()
    {
        if (val == null) return null;
        switch (StorageType)
        {
            case StorageType.String: return (string)val;
            case StorageType.Integer:
                return def.spec == SpecTypeId.Boolean.YesNo ? (AsInteger() == 1 ? "Yes" : "No") : AsInteger().ToString(CultureInfo.InvariantCulture);
            case StorageType.Double:
                return def.spec == SpecTypeId.Number || !UnitUtils.IsMeasurableSpec(def.spec)
                    ? AsDouble().ToString(CultureInfo.InvariantCulture)
                    : (owner?.Document?.GetUnits() ?? new Units()).Format(def.spec, AsDouble());
            case StorageType.ElementId:
                var id = AsElementId();
                if (id == ElementId.InvalidElementId) return "<None>";
                return owner?.Document?.GetElement(id)?.Name ?? owner?.Document?.Settings.Categories.FindById(id.Value)?.Name ?? id.ToString();
        }
        return null;
    }

    private bool SetRaw(StorageType st, object v)
    {
        // This is System.InvalidOperationException, while Revit's Set throws
        // Autodesk.Revit.Exceptions.InvalidOperationException for a read-only parameter, so a
        // catch for the Revit type misses it.
        if (readOnly) throw new InvalidOperationException("The parameter is read-only.");
        if (StorageType != st) return false;
        owner?.Document?.AssertModifiable();
        val = v;
        owner?.OnParameterChanged(this);
        return true;
    }
    public bool Set(string value) => SetRaw(StorageType.String, value);
    public bool Set(int value) => SetRaw(StorageType.Integer, value);
    public bool Set(double value) => SetRaw(StorageType.Double, value);
    public bool Set(ElementId value) => SetRaw(StorageType.ElementId, value?.Value ?? -1L);

    public bool SetValueString(string text)
    {
        if (StorageType != StorageType.Double) return false;
        var units = owner?.Document?.GetUnits() ?? new Units();
        return UnitFormatUtils.TryParse(units, def.spec, text, out var v) && Set(v);
    }
}

public partial class ParameterSet : IEnumerable<Parameter>
{
    private readonly List<Parameter> items;
    internal ParameterSet(IEnumerable<Parameter> items) { this.items = items.ToList(); }
    public int Size => items.Count;
    public bool IsEmpty => items.Count == 0;
    public IEnumerator<Parameter> GetEnumerator() => items.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
}

public static partial class UnitFormatUtils
{
    /// <summary>Reads a number in the project's display unit (an explicit mm, m, cm, ft or °
    /// suffix wins) and gives it in internal units.</summary>
    public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(stringToParse)) return false;
        var s = stringToParse.Trim().Replace(',', '.');
        var unit = units.GetFormatOptions(specTypeId).GetUnitTypeId();
        // Only these five suffixes are read, "mm" being tried before "m" so that "5mm" is not cut
        // to "5m". Feet-and-inch text such as 3' 6", which Revit parses, falls through to the
        // plain number parse and fails here.
        foreach (var (suffix, factor) in new[] { ("mm", 1 / 304.8), ("cm", 10 / 304.8), ("m", 1000 / 304.8), ("ft", 1.0), ("°", Math.PI / 180) })
            if (s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && double.TryParse(s[..^suffix.Length].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
            {
                value = n * factor;
                return true;
            }
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var num)) return false;
        value = UnitUtils.ConvertToInternalUnits(num, unit);
        return true;
    }
}
