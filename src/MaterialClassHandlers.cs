/*
 * Lists the materials of one open Revit document with their class and category and, when edits are
 * given, changes those two values per material. The request is parsed into a list of edits on the
 * calling thread. Everything that touches the document runs in the callback passed to
 * MainThreadDispatcher.GetResult. Inside it the document is picked, the listing is built, and all
 * edits run in one transaction, which is rolled back on a dry run and committed otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>Materiaal-klasse van een materiaal zetten — die is read-only in de UI.</summary>
public static class MaterialClassHandlers
{
    /// <summary>
    /// Zet de materiaal-klasse (<c>MaterialClass</c>) en/of materiaal-categorie van een materiaal.
    /// params: target_document (str), edits: list[{name?, element_id?, material_class,
    /// material_category?}], filter (str, optioneel contains-filter voor de listing),
    /// dry_run (bool, standaard True). Zonder edits: alleen lijst met huidige waarden.
    /// </summary>
    public static CommandResponse SetMaterialClass(CommandRequest request)
    {
        var p = request.Params;
        var target = GetString(p, "target_document");
        var filter = GetString(p, "filter");
        // Only a JSON true or false is read, so a missing or non-boolean dry_run keeps the default
        // true and nothing is changed.
        var dryRun = GetBool(p, "dry_run", defaultValue: true);

        // A missing class is stored as an empty string, which later means "leave the class alone";
        // a null Category likewise means "leave the category alone".
        var edits = new List<(string? Name, long? ElementId, string MaterialClass, string? Category)>();
        if (p != null && p.TryGetValue("edits", out var to) && to.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var el in to.EnumerateArray())
            {
                if (el.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                var name = el.TryGetProperty("name", out var n) && n.ValueKind == System.Text.Json.JsonValueKind.String
                    ? n.GetString() : null;
                // element_id must be a JSON number; a numeric string is treated as absent.
                var id = el.TryGetProperty("element_id", out var i) && i.ValueKind == System.Text.Json.JsonValueKind.Number
                    ? i.GetInt64() : (long?)null;
                var mc = el.TryGetProperty("material_class", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.String
                    ? c.GetString() : null;
                var cat = el.TryGetProperty("material_category", out var ca) && ca.ValueKind == System.Text.Json.JsonValueKind.String
                    ? ca.GetString() : null;
                // An entry is kept only if it identifies a material (name or element_id) and asks
                // for at least one change. Other entries are dropped without a row in results.
                if ((name != null || id != null) && (mc != null || cat != null))
                    edits.Add((name, id, mc ?? "", cat));
            }

        try
        {
            var result = MainThreadDispatcher.GetResult<object>(app =>
            {
                Document? doc = null;
                // Title is compared with ==, so the match is exact and case-sensitive; with no
                // target the first open document is taken.
                foreach (Document d in app.Application.Documents)
                    if (target == null || d.Title == target) { doc = d; break; }
                // The failure dictionary becomes the result, so the response still has Success
                // true and carries error and ok in its Data.
                if (doc == null) return Fail("no matching open document");

                var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                // The listing is built before any edit runs, so it shows the old values; new
                // values appear only in the results rows.
                var listing = materials.Where(m => filter == null ||
                        m.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .Select(m => (object)new Dictionary<string, object?>
                    {
                        ["element_id"] = m.Id.Value, ["name"] = m.Name,
                        ["material_class"] = m.MaterialClass, ["material_category"] = m.MaterialCategory
                    }).ToList();

                var results = new List<Dictionary<string, object?>>();
                if (edits.Count > 0)
                {
                    using var t = new Transaction(doc, "Revit Agent: set material class");
                    t.Start();
                    foreach (var (name, id, mc, cat) in edits)
                    {
                        // element_id wins over name when both are given. A name match is the first
                        // case-insensitive hit in the collected list. An id of an element that is
                        // not a Material yields null and a not_found row.
                        var m = id != null
                            ? doc.GetElement(new ElementId(id.Value)) as Material
                            : materials.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                        var row = new Dictionary<string, object?>
                        {
                            ["name"] = name ?? m?.Name, ["element_id"] = id ?? m?.Id.Value,
                            ["material_class"] = mc, ["material_category"] = cat
                        };
                        if (m == null) { row["status"] = "not_found"; results.Add(row); continue; }
                        row["current_class"] = m.MaterialClass;
                        row["current_category"] = m.MaterialCategory;
                        // Example: current class "Concrete", mc "Concrete", cat null gives neither
                        // differing, so the row is unchanged. An empty category string is a real
                        // value and is compared like any other.
                        var classDiffers = !string.IsNullOrEmpty(mc) && m.MaterialClass != mc;
                        var catDiffers = cat != null && m.MaterialCategory != cat;
                        if (!classDiffers && !catDiffers) { row["status"] = "unchanged"; results.Add(row); continue; }
                        if (dryRun) { row["status"] = "would_set"; results.Add(row); continue; }
                        // Each edit has its own try, so a failing assignment becomes an error row
                        // while the remaining edits still run and are committed together.
                        try
                        {
                            if (classDiffers) m.MaterialClass = mc;
                            if (catDiffers) m.MaterialCategory = cat!;
                            row["status"] = "set";
                        }
                        catch (Exception ex)
                        {
                            row["status"] = "error";
                            row["error"] = ex.Message;
                        }
                        results.Add(row);
                    }

                    if (dryRun) t.RollBack();
                    else t.Commit();
                }

                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["dry_run"] = dryRun,
                    ["materials"] = listing,
                    ["results"] = results
                };
            }, 120000);

            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    private static Dictionary<string, object?> Fail(string message) => new()
    {
        ["error"] = message, ["ok"] = false
    };

    private static bool GetBool(Dictionary<string, System.Text.Json.JsonElement>? p, string key, bool defaultValue)
    {
        if (p != null && p.TryGetValue(key, out var el))
        {
            if (el.ValueKind == System.Text.Json.JsonValueKind.True) return true;
            if (el.ValueKind == System.Text.Json.JsonValueKind.False) return false;
        }
        return defaultValue;
    }

    /// <summary>
    /// Non-string values and whitespace-only strings both give null, the same as a missing key.
    /// </summary>
    private static string? GetString(Dictionary<string, System.Text.Json.JsonElement>? p, string key)
    {
        if (p != null && p.TryGetValue(key, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var s = el.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        return null;
    }
}
