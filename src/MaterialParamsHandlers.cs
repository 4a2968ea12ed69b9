/*
 * Reads Revit material data from one open document and returns it as nested dictionaries inside a
 * CommandResponse. Both public handlers choose the document the same way and run their Revit reads
 * inside MainThreadDispatcher.GetResult. Any exception that escapes is turned into a failed
 * response. EnumMaterialParameters lists each material's parameters with value, spec and shared
 * GUID, plus the names of its assets. EnumMaterialUsage first builds a map from material id to the
 * distinct element types that reference it, then emits a count and up to 15 type names per
 * material. The private helpers catch Revit exceptions and return null, so one unreadable value
 * does not abort the listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Materiaal-diepgang: de parameterlijst van een Material-element is niet
/// generiek uit te lezen. Twee readers.
/// </summary>
public static class MaterialParamsHandlers
{
    /// <summary>
    /// Alle parameters van één materiaal, met type (Spec), shared-GUID en
    /// waarde, plus de namen van de gekoppelde appearance / thermal /
    /// structural assets.
    /// Params: target_document (optioneel; zonder: het eerste open document).
    /// </summary>
    public static CommandResponse EnumMaterialParameters(CommandRequest request)
    {
        var p = request.Params;
        // GetString returns null for a missing, non-string or blank value, so a blank
        // target_document means "take the first open document".
        var target = GetString(p, "target_document");
        try
        {
            var data = MainThreadDispatcher.GetResult<object>(app =>
            {
                Document? doc = null;
                // Documents are scanned in collection order and the loop stops at the first hit,
                // so with duplicate titles the first match wins.
                foreach (Document d in app.Application.Documents)
                    if (target == null || d.Title == target) { doc = d; break; }
                // Fail puts ok=false and an error into the data dictionary, but the response is
                // still Success=true, so callers must check those keys.
                if (doc == null) return Fail("no matching open document");

                var rows = new List<Dictionary<string, object?>>();
                foreach (Material m in new FilteredElementCollector(doc)
                    .OfClass(typeof(Material)).Cast<Material>())
                {
                    var parms = new List<Dictionary<string, object?>>();
                    // If GetOrderedParameters throws, this catch keeps the material and adds it
                    // with whatever parameters were collected up to that point.
                    try
                    {
                        foreach (Parameter par in m.GetOrderedParameters())
                        {
                            // Parameters without a Definition are skipped because both the name
                            // and the spec are read from it.
                            if (par?.Definition == null) continue;
                            bool shared = false;
                            string? guid = null;
                            // A failure reading IsShared or GUID leaves shared=false and guid null
                            // instead of dropping the parameter.
                            try { shared = par.IsShared; if (shared) guid = par.GUID.ToString(); } catch { }
                            bool isEid = par.StorageType == StorageType.ElementId;
                            string? val = null;
                            // ElementId parameters report the referenced element's name, and an
                            // invalid or unresolved id gives null. Other values fall back from the
                            // display string to the raw string, then to the integer as text for
                            // Integer storage (5 becomes "5"). Anything else ends as null.
                            try
                            { if (isEid)
                                { var aid = par.AsElementId();
                                  val = aid != null && aid != ElementId.InvalidElementId ? doc.GetElement(aid)?.Name : null; }
                              else val = par.AsValueString() ?? par.AsString()
                                         ?? (par.StorageType == StorageType.Integer ? par.AsInteger().ToString() : null); }
                            catch { }
                            parms.Add(new Dictionary<string, object?>
                            {
                                ["name"] = par.Definition.Name,
                                ["is_shared"] = shared,
                                ["guid"] = guid,
                                ["spec"] = SafeSpec(par),
                                ["storage_type"] = par.StorageType.ToString(),
                                ["is_elementid"] = isEid,
                                ["value"] = val
                            });
                        }
                    }
                    catch { }
                    // Exactly one row is added per material, even when its parameter list is
                    // empty.
                    rows.Add(new Dictionary<string, object?>
                    {
                        ["element_id"] = RevitIdUtil.Fid(m.Id),
                        ["name"] = m.Name,
                        ["material_class"] = SafeClass(m),
                        ["appearance_asset"] = AssetName(m.AppearanceAssetId, doc),
                        ["thermal_asset"] = AssetName(m.ThermalAssetId, doc),
                        ["structural_asset"] = AssetName(m.StructuralAssetId, doc),
                        ["params"] = parms
                    });
                }
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["material_count"] = rows.Count,
                    ["materials"] = rows
                };
            }, 300000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" }; }
    }

    /// <summary>
    /// Per materiaal tellen hoeveel typen het gebruiken (via CompoundStructure,
    /// materiaal-element-parameters en geëxpliciteerde materiaal-id's).
    /// Params: target_document (optioneel; zonder: het eerste open document).
    /// </summary>
    public static CommandResponse EnumMaterialUsage(CommandRequest request)
    {
        var p = request.Params;
        var target = GetString(p, "target_document");
        try
        {
            var data = MainThreadDispatcher.GetResult<object>(app =>
            {
                Document? doc = null;
                foreach (Document d in app.Application.Documents)
                    if (target == null || d.Title == target) { doc = d; break; }
                if (doc == null) return Fail("no matching open document");

                // typeIds maps a material id's Value to the set of type ids using it. names holds
                // display names under the same keys, and Add creates both together, so names[k]
                // exists whenever typeIds has k.
                var typeIds = new Dictionary<long, HashSet<long>>();
                var names = new Dictionary<long, List<string>>();
                // Null or invalid ids are ignored. A type reached through several routes is
                // counted once because HashSet.Add returns false for a repeat, and only the first
                // 15 distinct types of a material get a name.
                void Add(ElementId matId, Element type)
                {
                    if (matId == null || matId == ElementId.InvalidElementId) return;
                    long k = matId.Value;
                    if (!typeIds.TryGetValue(k, out var set)) { set = new HashSet<long>(); typeIds[k] = set; names[k] = new List<string>(); }
                    if (set.Add(type.Id.Value) && names[k].Count < 15)
                    {
                        string fam = "";
                        // A FamilySymbol of family F and type T is listed as "F: T". If reading
                        // FamilyName throws, the plain type name is used.
                        try { if (type is FamilySymbol fs) fam = fs.FamilyName + ": "; } catch { }
                        names[k].Add(fam + type.Name);
                    }
                }
                // All element types are visited, and each of the three sources below has its own
                // try, so a failure in one source does not skip the others.
                foreach (Element el in new FilteredElementCollector(doc).WhereElementIsElementType())
                {
                    if (el is not ElementType et) continue;
                    // The false argument excludes painted materials from GetMaterialIds.
                    try { foreach (var id in et.GetMaterialIds(false)) Add(id, et); } catch { }
                    try
                    {
                        if (et is HostObjAttributes host)
                        {
                            // Host types such as walls or floors contribute the material of every
                            // compound-structure layer, and a null structure contributes nothing.
                            var cs = host.GetCompoundStructure();
                            if (cs != null)
                                foreach (var lay in cs.GetLayers())
                                    Add(lay.MaterialId, et);
                        }
                    }
                    catch { }
                    try
                    {
                        foreach (Parameter par in et.Parameters)
                        {
                            // Only ElementId parameters whose target resolves to a Material are
                            // counted, so references to other element kinds are ignored.
                            if (par.StorageType != StorageType.ElementId) continue;
                            var vid = par.AsElementId();
                            if (vid != null && vid != ElementId.InvalidElementId
                                && doc.GetElement(vid) is Material)
                                Add(vid, et);
                        }
                    }
                    catch { }
                }
                var rows = new List<Dictionary<string, object?>>();
                // The output walks the materials rather than the map, so a material no type uses
                // still appears, with type_count 0 and an empty name list.
                foreach (Material m in new FilteredElementCollector(doc)
                    .OfClass(typeof(Material)).Cast<Material>())
                {
                    long k = m.Id.Value;
                    // type_count is the full distinct count, so it can exceed the name list. For
                    // example, 20 types give type_count 20 and 15 names.
                    int cnt = typeIds.TryGetValue(k, out var s) ? s.Count : 0;
                    rows.Add(new Dictionary<string, object?>
                    {
                        ["element_id"] = RevitIdUtil.Fid(m.Id),
                        ["name"] = m.Name,
                        ["type_count"] = cnt,
                        ["type_names"] = names.TryGetValue(k, out var n) ? n : new List<string>()
                    });
                }
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["material_count"] = rows.Count,
                    ["materials"] = rows
                };
            }, 300000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" }; }
    }

    /// <summary>
    /// AssetName gives null for a null or invalid id and also when the lookup throws.
    /// </summary>
    private static string? AssetName(ElementId id, Document doc)
    { if (id == null || id == ElementId.InvalidElementId) return null;
      try { return doc.GetElement(id)?.Name; } catch { return null; } }
    /// <summary>
    /// SafeSpec returns the TypeId string of the parameter's data type, or null if GetDataType
    /// throws.
    /// </summary>
    private static string? SafeSpec(Parameter par)
    { try { return par.Definition.GetDataType().TypeId; } catch { return null; } }
    /// <summary>
    /// SafeClass prefers MaterialClass and falls back to MaterialCategory when the class is null or
    /// empty.
    /// </summary>
    private static string? SafeClass(Material mat)
    { try { return string.IsNullOrEmpty(mat.MaterialClass) ? mat.MaterialCategory : mat.MaterialClass; } catch { return null; } }
    private static Dictionary<string, object?> Fail(string msg) =>
        new() { ["error"] = msg, ["ok"] = false };

    /// <summary>
    /// Only JSON string values are read. Numbers, booleans and whitespace-only strings all yield
    /// null.
    /// </summary>
    private static string? GetString(Dictionary<string, System.Text.Json.JsonElement>? p, string key)
    {
        if (p != null && p.TryGetValue(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
        { var s = v.GetString(); return string.IsNullOrWhiteSpace(s) ? null : s; }
        return null;
    }
}
