/*
 * Reports the shared parameters of each open Revit document: their GUID, name, data type and
 * binding, and which element types, and optionally instances, carry them. ReportParameterUsage
 * reads an optional document title, a GUID filter and scan_instances, then inside
 * MainThreadDispatcher.GetResult builds a GUID-keyed map of ParamRecord from each document's
 * SharedParameterElement entries. ScanParameters then walks every element type, and every instance
 * if asked, attaching UsageHit entries to those records or creating records for shared parameters
 * that had no such element. Each record turns itself into the per-document report through ToDict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DB = Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>
/// Scant shared parameters per project-document, rapporteert hun definities en in welke
/// types/instances ze gebruikt worden.
/// </summary>
public static class ParameterUsageHandlers
{
    /// <summary>
    /// One place where a parameter was found, identified by family, category and type name. Key
    /// joins them with '|' so that identical places collapse into one entry.
    /// </summary>
    private sealed class UsageHit
    {
        public string? Family;
        public string Category = "";
        public string TypeName = "";

        public string Key() => $"{Family}|{Category}|{TypeName}";
    }

    /// <summary>
    /// Collects what is known about one shared parameter in one document. Type and instance usage
    /// are deduplicated by UsageHit key, keeping the first hit, while _instanceHits counts every
    /// instance hit.
    /// </summary>
    private sealed class ParamRecord
    {
        public string Guid = "";
        public string Name = "";
        public int ElementId;
        public string? DataType;
        public bool Bound;
        public string? BindingKind;
        public List<string> BindingCategories = new();

        private readonly Dictionary<string, UsageHit> _typeUsage = new();
        private readonly Dictionary<string, UsageHit> _instanceUsage = new();
        private int _instanceHits;

        public void AddTypeUsage(UsageHit u) => _typeUsage.TryAdd(u.Key(), u);
        /// <summary>
        /// Example: three instances of the same type give one instance_usage entry but an
        /// instance_usage_count of 3, whereas type_usage_count is the number of distinct type
        /// entries.
        /// </summary>
        public void AddInstanceUsage(UsageHit u) { _instanceUsage.TryAdd(u.Key(), u); _instanceHits++; }

        /// <summary>
        /// Categories are deduplicated and sorted, and the usage lists are sorted by family and
        /// then type name, so the output order doesn't depend on collector order.
        /// </summary>
        public Dictionary<string, object?> ToDict() => new()
        {
            ["guid"] = Guid,
            ["name"] = Name,
            ["element_id"] = ElementId,
            ["data_type"] = DataType,
            ["binding"] = new Dictionary<string, object?>
            {
                ["bound"] = Bound,
                ["kind"] = BindingKind,
                ["categories"] = BindingCategories.Distinct().OrderBy(c => c).ToList(),
            },
            ["type_usage_count"] = _typeUsage.Count,
            ["type_usage"] = _typeUsage.Values
                .OrderBy(u => u.Family).ThenBy(u => u.TypeName)
                .Select(u => new Dictionary<string, object?>
                {
                    ["family"] = u.Family,
                    ["category"] = u.Category,
                    ["type_name"] = u.TypeName,
                })
                .ToList(),
            ["instance_usage_count"] = _instanceHits,
            ["instance_usage"] = _instanceUsage.Values
                .OrderBy(u => u.Family).ThenBy(u => u.TypeName)
                .Select(u => new Dictionary<string, object?>
                {
                    ["family"] = u.Family,
                    ["category"] = u.Category,
                    ["type_name"] = u.TypeName,
                })
                .ToList(),
        };
    }

    public static CommandResponse ReportParameterUsage(CommandRequest request)
    {
        var p = request.Params;
        string? target = GetString(p, "target_document");
        bool scanInstances = GetBool(p, "scan_instances", false);

        // Requested GUIDs are trimmed and lower-cased to match the lower-case GUID strings built
        // below. Non-string and blank entries are dropped, and an empty set means no filtering.
        var wantGuids = new HashSet<string>();
        if (p != null && p.TryGetValue("guids", out var gEl) && gEl.ValueKind == JsonValueKind.Array)
            foreach (var g in gEl.EnumerateArray())
                if (g.ValueKind == JsonValueKind.String)
                {
                    var s = g.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) wantGuids.Add(s.Trim().ToLowerInvariant());
                }
        bool filtered = wantGuids.Count > 0;

        try
        {
            var data = MainThreadDispatcher.GetResult(app =>
            {
                var docsReport = new List<Dictionary<string, object?>>();
                // Every open document is reported unless target_document is given, in which case
                // it must equal the title exactly, case included. A title that matches nothing
                // yields an empty documents list.
                foreach (Document doc in app.Application.Documents)
                {
                    if (target != null && doc.Title != target)
                        continue;

                    var byGuid = new Dictionary<string, ParamRecord>();

                    foreach (var p in new FilteredElementCollector(doc)
                        .OfClass(typeof(SharedParameterElement))
                        .Cast<SharedParameterElement>()
                        .Where(e => e.IsValidObject))
                    {
                        string guid;
                        // If an element's GUID can't be read, the element is skipped.
                        try { guid = p.GuidValue.ToString().ToLowerInvariant(); }
                        catch { continue; }
                        if (filtered && !wantGuids.Contains(guid))
                            continue;

                        InternalDefinition? def = null;
                        string? dataType = null;
                        // Definition and data type are optional: a failure leaves them null, and
                        // without a definition the binding lookup is skipped.
                        try
                        {
                            def = p.GetDefinition();
                            try { dataType = def?.GetDataType()?.TypeId; } catch { }
                        }
                        catch { }

                        var rec = new ParamRecord
                        {
                            Guid = guid,
                            Name = p.Name,
                            ElementId = RevitIdUtil.Fid(p.Id),
                            DataType = dataType,
                        };

                        if (def != null)
                        {
                            try
                            {
                                // Only ElementBinding results count as bound. The kind is instance
                                // or type according to the binding's class, otherwise element, and
                                // null categories are skipped.
                                var binding = doc.ParameterBindings[def];
                                if (binding is ElementBinding eb)
                                {
                                    rec.Bound = true;
                                    rec.BindingKind = binding is InstanceBinding ? "instance"
                                        : binding is TypeBinding ? "type" : "element";
                                    foreach (Category c in eb.Categories)
                                        if (c != null) rec.BindingCategories.Add(c.Name);
                                }
                            }
                            catch { }
                        }

                        // Indexing rather than Add means a second element with the same GUID
                        // replaces the first record.
                        byGuid[guid] = rec;
                    }

                    // Type scanning runs only after the records exist, so usage attaches to the
                    // records built above, including their binding data.
                    ScanParameters(doc, byGuid, wantGuids, filtered, isType: true);
                    if (scanInstances)
                        ScanParameters(doc, byGuid, wantGuids, filtered, isType: false);

                    // Gevraagde GUIDs die niet gevonden werden in dit doc -- handig om
                    // te zien wat er ontbreekt.
                    var notFound = filtered
                        ? wantGuids.Where(g => !byGuid.ContainsKey(g)).ToList()
                        : new List<string>();

                    // parameter_count includes records created during scanning, and the parameters
                    // are ordered by name.
                    docsReport.Add(new Dictionary<string, object?>
                    {
                        ["document"] = doc.Title,
                        ["scanned_instances"] = scanInstances,
                        ["parameter_count"] = byGuid.Count,
                        ["parameters"] = byGuid.Values.OrderBy(r => r.Name).Select(r => r.ToDict()).ToList(),
                        ["not_found_guids"] = notFound,
                    });
                }

                return new Dictionary<string, object?>
                {
                    ["target_document"] = target,
                    ["documents"] = docsReport,
                };
            }, timeoutMs: 180_000);

            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex)
        {
            return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    /// <summary>
    /// Walks either every element type or every non-type element of the document and records each
    /// shared parameter found on them. Parameters whose shared flag or GUID can't be read are
    /// skipped.
    /// </summary>
    private static void ScanParameters(Document doc, Dictionary<string, ParamRecord> byGuid, HashSet<string> wantGuids, bool filtered, bool isType)
    {
        var collector = new FilteredElementCollector(doc);
        collector = isType ? collector.WhereElementIsElementType() : collector.WhereElementIsNotElementType();

        foreach (var el in collector)
        {
            if (el == null || !el.IsValidObject) continue;

            string? category = el.Category?.Name;
            // Family is filled only for FamilySymbol elements and stays null for other types and
            // for instances; typeName is the element's own name.
            string? family = (el as FamilySymbol)?.Family?.Name;
            string typeName = el.Name;

            foreach (Parameter ep in el.Parameters)
            {
                if (ep?.Definition == null) continue;
                bool isShared;
                try { isShared = ep.IsShared; } catch { continue; }
                if (!isShared) continue;

                string guid;
                try { guid = ep.GUID.ToString().ToLowerInvariant(); }
                catch { continue; }

                if (filtered && !wantGuids.Contains(guid))
                    continue;

                // A shared parameter found on an element without a matching SharedParameterElement
                // gets a record here with ElementId 0, the definition's name, and no binding or
                // data type.
                if (!byGuid.TryGetValue(guid, out var rec))
                {
                    if (filtered && !wantGuids.Contains(guid)) continue;
                    rec = new ParamRecord { Guid = guid, Name = ep.Definition.Name, ElementId = 0 };
                    byGuid[guid] = rec;
                }

                var hit = new UsageHit { Family = family, Category = category ?? "", TypeName = typeName };
                if (isType) rec.AddTypeUsage(hit);
                else rec.AddInstanceUsage(hit);
            }
        }
    }

    /// <summary>
    /// Absent or non-boolean values fall back to dflt, so scan_instances stays false unless it is
    /// sent as true.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool dflt)
    {
        if (p != null && p.TryGetValue(key, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
        }
        return dflt;
    }

    /// <summary>
    /// Blank strings come back as null, so an empty target_document selects all documents.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement>? p, string key)
    {
        if (p != null && p.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        return null;
    }
}
