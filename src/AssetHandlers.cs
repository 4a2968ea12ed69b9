/*
 * Handles two commands for Revit material assets: renaming asset elements, and pointing materials
 * at a different appearance, thermal or structural asset. Each command reads an "edits" array from
 * the request, skips malformed entries, then runs the work on the main thread through
 * MainThreadDispatcher. Both default to a dry run that only reports a status for each edit. A real
 * run can save the document first, then applies every edit inside one transaction committed after
 * the loop. FindAsset and ResolveDoc are lookups shared by both commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public static class AssetHandlers
{
    /// <summary>
    /// One parsed rename entry; Kind picks the asset family by prefix, the same way FindAsset reads
    /// it.
    /// </summary>
    private record RenameEdit(string Kind, string Current, string New, string? Expected);

    public static CommandResponse AssetRename(CommandRequest request)
    {
        var p = request.Params;
        string? target = GetString(p, "target_document");
        // Defaults to true, so a request that omits dry_run changes nothing in the model.
        bool dryRun = GetBool(p, "dry_run", true);
        bool saveFirst = GetBool(p, "save_first", false);

        var edits = new List<RenameEdit>();
        if (p != null && p.TryGetValue("edits", out var ea) && ea.ValueKind == JsonValueKind.Array)
            foreach (var el in ea.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                string? kind = GetProp(el, "kind"), cur = GetProp(el, "current_name"), nw = GetProp(el, "new_name");
                // GetProp already turns blank or non-string values into null, so an entry missing
                // any of the three fields is dropped without a result row.
                if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(cur) || string.IsNullOrWhiteSpace(nw)) continue;
                edits.Add(new RenameEdit(kind!.Trim(), cur!.Trim(), nw!.Trim(), GetProp(el, "expected")));
            }
        // Rejected before reaching Revit when every entry was dropped or the array was absent.
        if (edits.Count == 0) return Err("edits:[{kind, current_name, new_name}] is required");

        try
        {
            var result = MainThreadDispatcher.GetResult<object?>(app =>
            {
                var doc = ResolveDoc(app, target);
                if (doc == null) return Fail("no matching open document");
                bool saved = false;
                // The save happens only on a real run, and a failed save aborts before any rename
                // is attempted.
                if (!dryRun && saveFirst)
                {
                    try { doc.Save(); saved = true; }
                    catch (Exception ex) { return Fail("save-first failed, aborted: " + ex.Message); }
                }

                var results = new List<Dictionary<string, object?>>();
                var seen = new HashSet<string>();
                Transaction? tx = null;
                // A single transaction covers all edits; per-edit exceptions are caught below, so
                // one failure does not stop the others from being committed.
                if (!dryRun) { tx = new Transaction(doc, "NLRS asset rename"); tx.Start(); }

                foreach (var e in edits)
                {
                    // For example, "Appearance|Oak" and "appearance|OAK" lower-case to the same
                    // key, so the second entry is skipped and gets no result row.
                    string key = e.Kind + "|" + e.Current;
                    if (!seen.Add(key.ToLowerInvariant()))   // case-insensitive dedupe
                        continue;
                    var row = new Dictionary<string, object?> { ["kind"] = e.Kind, ["current"] = e.Current, ["new"] = e.New };
                    // A not_found status is reported in dry runs as well, so a dry run shows which
                    // names would miss.
                    var el = FindAsset(doc, e.Kind, e.Current);
                    if (el == null) { row["status"] = "not_found"; results.Add(row); continue; }
                    if (dryRun) { row["status"] = "would_rename"; results.Add(row); continue; }
                    try { el.Name = e.New; row["status"] = "renamed"; }
                    catch (Exception ex) { row["status"] = "error"; row["error"] = ex.Message; }
                    results.Add(row);
                }
                // tx is null on a dry run, so nothing is committed and the document stays
                // unchanged.
                tx?.Commit();
                return (object?)new Dictionary<string, object?>
                {
                    ["document"] = doc.Title, ["dry_run"] = dryRun, ["saved_backup"] = saved, ["results"] = results,
                };
            }, 300000);
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) }; }
    }

    /// <summary>
    /// When both MaterialId and MaterialName are set, the id wins in the lookup below.
    /// </summary>
    private record SwapEdit(long? MaterialId, string? MaterialName, string Kind, string TargetAsset);

    public static CommandResponse AssetSwap(CommandRequest request)
    {
        var p = request.Params;
        string? target = GetString(p, "target_document");
        bool dryRun = GetBool(p, "dry_run", true);
        bool saveFirst = GetBool(p, "save_first", false);

        var edits = new List<SwapEdit>();
        if (p != null && p.TryGetValue("edits", out var ea) && ea.ValueKind == JsonValueKind.Array)
            foreach (var el in ea.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                // Only a JSON number is accepted as material_id; a quoted id is ignored, and the
                // entry then needs a material_name.
                long? mid = el.TryGetProperty("material_id", out var mi) && mi.ValueKind == JsonValueKind.Number ? mi.GetInt64() : (long?)null;
                string? mname = GetProp(el, "material_name");
                string? kind = GetProp(el, "kind"), target2 = GetProp(el, "target_asset");
                if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(target2)) continue;
                // An entry must name its material by id or by name.
                if (mid == null && string.IsNullOrWhiteSpace(mname)) continue;
                edits.Add(new SwapEdit(mid, mname, kind!.Trim(), target2!.Trim()));
            }
        if (edits.Count == 0) return Err("edits:[{material_id|material_name, kind, target_asset}] is required");

        try
        {
            var result = MainThreadDispatcher.GetResult<object?>(app =>
            {
                var doc = ResolveDoc(app, target);
                if (doc == null) return Fail("no matching open document");
                // Materials are collected once, before any edit, and every edit searches this same
                // list.
                var materials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                bool saved = false;
                if (!dryRun && saveFirst)
                {
                    try { doc.Save(); saved = true; }
                    catch (Exception ex) { return Fail("save-first failed, aborted: " + ex.Message); }
                }
                var results = new List<Dictionary<string, object?>>();
                Transaction? tx = null;
                if (!dryRun) { tx = new Transaction(doc, "NLRS asset swap"); tx.Start(); }
                foreach (var e in edits)
                {
                    // The row labels the material by name when one was given, otherwise by id.
                    var row = new Dictionary<string, object?> { ["material"] = e.MaterialName ?? (object?)e.MaterialId, ["kind"] = e.Kind, ["target"] = e.TargetAsset };
                    // An id must match exactly, while a name match ignores case and takes the
                    // first material found.
                    var m = e.MaterialId.HasValue
                        ? materials.FirstOrDefault(mm => mm.Id.Value == e.MaterialId!.Value)
                        : materials.FirstOrDefault(mm => mm.Name.Equals(e.MaterialName, StringComparison.OrdinalIgnoreCase));
                    if (m == null) { row["status"] = "material_not_found"; results.Add(row); continue; }
                    var asset = FindAsset(doc, e.Kind, e.TargetAsset);
                    if (asset == null) { row["status"] = "target_asset_not_found"; results.Add(row); continue; }
                    if (dryRun) { row["status"] = "would_swap"; results.Add(row); continue; }
                    try
                    {
                        // Uses the same prefix rule as FindAsset: "app..." sets the appearance
                        // slot, "therm..." the thermal slot, and any other kind, such as "struct",
                        // sets the structural slot.
                        string k = e.Kind.ToLowerInvariant();
                        if (k.StartsWith("app")) m.AppearanceAssetId = asset.Id;
                        else if (k.StartsWith("therm")) m.ThermalAssetId = asset.Id;
                        else m.StructuralAssetId = asset.Id;
                        row["status"] = "swapped";
                    }
                    catch (Exception ex) { row["status"] = "error"; row["error"] = ex.Message; }
                    results.Add(row);
                }
                tx?.Commit();
                return (object?)new Dictionary<string, object?>
                {
                    ["document"] = doc.Title, ["dry_run"] = dryRun, ["saved_backup"] = saved, ["results"] = results,
                };
            }, 300000);
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) }; }
    }

    /// <summary>Find an AppearanceAssetElement (app/appearance) or PropertySetElement by kind + name.</summary>
    private static Element? FindAsset(Document doc, string kind, string name)
    {
        // Kind is lower-cased and tested by prefix, and names are compared ignoring case, so the
        // first element of the right class with a matching name is returned.
        string k = kind.ToLowerInvariant();
        if (k.StartsWith("app"))
        {
            foreach (AppearanceAssetElement a in new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement)))
                if (a.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return a;
        }
        else  // thermal/structural -- both are PropertySetElements
        {
            // Thermal and structural assets share the PropertySetElement class, so a name match is
            // returned only if the element holds the requested asset kind; a same-named set of the
            // other kind is passed over.
            bool wantThermal = k.StartsWith("therm");
            foreach (PropertySetElement ps in new FilteredElementCollector(doc).OfClass(typeof(PropertySetElement)))
            {
                if (!ps.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    bool has = wantThermal ? ps.GetThermalAsset() != null : ps.GetStructuralAsset() != null;
                    if (has) return ps;
                }
                catch { return ps; }   // can't verify -> accept by name
            }
        }
        return null;
    }

    /// <summary>
    /// A null target returns the first document in the application's collection; otherwise the
    /// title must match exactly, including case.
    /// </summary>
    private static Document? ResolveDoc(UIApplication app, string? target)
    {
        foreach (Document d in app.Application.Documents)
            if (target is null || d.Title == target) return d;
        return null;
    }

    /// <summary>
    /// The result becomes the Data of a response marked Success, so callers must read "ok" and
    /// "error" to see that the command failed.
    /// </summary>
    private static Dictionary<string, object?> Fail(string msg) =>
        new() { ["error"] = msg, ["ok"] = false };

    /// <summary>
    /// Unlike Fail, this marks the whole response as failed and is used before Revit is reached.
    /// </summary>
    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    /// <summary>
    /// Whitespace-only or non-string values yield null, so callers treat them the same as a missing
    /// key.
    /// </summary>
    private static string? GetProp(JsonElement obj, string key) =>
        obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? (string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString()) : null;

    /// <summary>
    /// Only JSON true or false count; a string "true" or the number 1 falls back to the default.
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
    /// Applies GetProp's rule to the top-level parameter dictionary, which may itself be null.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement>? p, string key) =>
        p != null && p.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String
            ? (string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString()) : null;
}
