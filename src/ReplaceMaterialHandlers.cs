/*
 * Reassigns materials in one open Revit document: each requested source material is replaced by a
 * target material found by name, and the source is deleted when nothing left keeps it. Parsing and
 * validation of the rows happen first, and everything touching the model then runs in a single
 * main-thread job. That job matches rows to materials and builds a source-to-target map with one
 * result row per source. A count-only pass over element types finds references that cannot be
 * reassigned. Then either a dry walk counts what would change, or one transaction rewrites layers
 * and parameters and deletes the eligible sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// replace_material — ersetzt im bezeichneten Dokument fuer jede Zeile
/// (source_id ODER source_name) das Quell-Material durch das Material mit dem Namen
/// target_name. Umgehaengt werden:
///   • Schichtmaterialien der Typ-Schichtaufbauten (HostObjAttributes.GetCompoundStructure;
///     CompoundStructure.SetMaterialId + SetCompoundStructure)
///   • beschreibbare ElementId-Parameter aller Element-Typen und Exemplare
/// Typen, die das Quell-Material nur ueber Element.GetMaterialIds oder schreibgeschuetzte
/// Parameter verwenden (weder Schicht noch beschreibbarer Parameter), gelten als unerreichbar;
/// dann bleibt das Quell-Material erhalten, ebenso wenn eine Zeile es als Ziel hat, sonst wird
/// es geloescht.
/// Ergebnis: data.results[], pro Zeile
///   status: replaced_and_deleted | replaced_kept_source | replaced_delete_failed (Apply)
///         | would_replace_and_delete | would_replace_keep_source (Dry)
///         | source_not_found | target_not_found | stale_skip | noop_same
/// plus je: reassigned_compound, reassigned_params, unreachable_types, unreachable_names.
/// Dry-Run aendert nichts; save_first speichert das Dokument vor einem Apply.
/// </summary>
public static class ReplaceMaterialHandlers
{
    public static CommandResponse ReplaceMaterial(CommandRequest request)
    {
        var p = request.Params;
        string? target = GetString(p, "target_document");
        // dry_run defaults to true, so a request without it only reports. GetBool accepts only
        // JSON true or false, so a string such as "false" also falls back to the default.
        bool dryRun = GetBool(p, "dry_run", defaultValue: true);
        bool saveFirst = GetBool(p, "save_first", defaultValue: false);

        // replacements = [{source_id?, source_name?, target_name, expected_name?}]
        var repls = new List<Repl>();
        // Rows that are not objects, lack a non-blank target_name, or have neither a numeric
        // source_id nor a non-blank source_name are dropped without any message; only target_name
        // is trimmed.
        if (p != null && p.TryGetValue("replacements", out var rEl) && rEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in rEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                long? sid = item.TryGetProperty("source_id", out var sidEl) && sidEl.ValueKind == JsonValueKind.Number
                    ? sidEl.GetInt64() : (long?)null;
                string? snam = GetProp(item, "source_name");
                string? tnam = GetProp(item, "target_name");
                string? exp = GetProp(item, "expected_name");
                if (string.IsNullOrWhiteSpace(tnam)) continue;
                if (!sid.HasValue && string.IsNullOrWhiteSpace(snam)) continue;
                repls.Add(new Repl(sid, snam, tnam!.Trim(), exp));
            }
        }
        // The request fails only when every row was dropped; a partly valid list goes ahead with
        // the remaining rows.
        if (repls.Count == 0)
            return Err("replacements:[{source_id|source_name, target_name}] is required");

        try
        {
            // The whole job runs on the main thread with a 590000 ms timeout, which is 9 minutes
            // 50 seconds.
            var result = MainThreadDispatcher.GetResult<object>(app =>
            {
                Document? doc = null;
                // Without target_document the first open document is used; with it, the title must
                // match exactly.
                foreach (Document d in app.Application.Documents)
                    if (target == null || d.Title == target) { doc = d; break; }
                if (doc == null) return Fail("no matching open document");

                var allMaterials = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
                // Name lookup ignores case, so materials whose names differ only in case collapse
                // to the last one collected. expected_name, by contrast, is compared
                // case-sensitively.
                var matByName = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
                foreach (var m in allMaterials) matByName[m.Name] = m;
                var map = new Dictionary<long, ElementId>();              // source → target
                var rowBySource = new Dictionary<long, Dictionary<string, object?>>();
                var assessed = new List<Dictionary<string, object?>>();

                foreach (var r in repls)
                {
                    var row = new Dictionary<string, object?>
                    {
                        ["source"] = (object?)r.SourceName ?? r.SourceId,
                        ["target"] = r.TargetName,
                    };
                    // source_id takes precedence over source_name when both are given, while the
                    // reported source shows the name if one was given and the id otherwise.
                    Material? srcMat = r.SourceId.HasValue
                        ? allMaterials.FirstOrDefault(m => m.Id.Value == r.SourceId.Value)
                        : (r.SourceName != null && matByName.TryGetValue(r.SourceName, out var exact) ? exact : null);
                    // Checks run in order: source missing, stale name, target missing, source
                    // equal to target. A row that stops at one of them keeps only source, target
                    // and status and never enters the map.
                    if (srcMat == null)
                    {
                        row["status"] = "source_not_found";
                        assessed.Add(row);
                        continue;
                    }
                    if (r.Expected != null && !srcMat.Name.Equals(r.Expected, StringComparison.Ordinal))
                    {
                        row["status"] = "stale_skip";
                        row["reason"] = $"bron heet nu '{srcMat.Name}' != verwacht '{r.Expected}'";
                        assessed.Add(row);
                        continue;
                    }
                    if (!matByName.TryGetValue(r.TargetName, out var tgtMat))
                    {
                        row["status"] = "target_not_found";
                        assessed.Add(row);
                        continue;
                    }
                    if (tgtMat.Id.Value == srcMat.Id.Value)
                    {
                        row["status"] = "noop_same";
                        assessed.Add(row);
                        continue;
                    }
                    // A later row with the same source overwrites the earlier mapping, and its row
                    // leaves the results.
                    if (rowBySource.TryGetValue(srcMat.Id.Value, out var earlier)) assessed.Remove(earlier);
                    // Example: rows A→B then A→C leave map[A] = C, and only the A→C row appears in
                    // results.
                    map[srcMat.Id.Value] = tgtMat.Id;
                    // The counters start at zero because both walkers cast and increment them.
                    // Only rows that reach this point are in rowBySource and later receive a final
                    // status.
                    row["reassigned_compound"] = 0;
                    row["reassigned_params"] = 0;
                    row["unreachable_types"] = 0;
                    row["unreachable_names"] = new List<string>();
                    rowBySource[srcMat.Id.Value] = row;
                    assessed.Add(row);
                }

                // With nothing to replace, the document is neither saved nor changed, and the
                // result has no saved_backup or counts.
                if (map.Count == 0)
                    return (object)new Dictionary<string, object?>
                    { ["document"] = doc.Title, ["dry_run"] = dryRun, ["results"] = assessed };

                bool backedUpInFunction = false;
                // The save happens only on an apply. A failed save returns the Fail dictionary,
                // which reaches the client as data with ok = false inside a response whose Success
                // is true.
                if (!dryRun && saveFirst)
                {
                    try { doc.Save(); backedUpInFunction = true; }
                    catch (Exception ex) { return Fail("save-first backup failed, aborted: " + ex.Message); }
                }

                // Walker: every element-type reference to a source material, and the instances'
                // material parameters.
                Action<Transaction?> reassign = tr =>
                {
                    // Walks all element types, then all instances. A null transaction makes this a
                    // count-only walk for the dry run, and the same counts then describe the
                    // apply.
                    foreach (var tEl in new FilteredElementCollector(doc).WhereElementIsElementType()
                                 .Concat(new FilteredElementCollector(doc).WhereElementIsNotElementType()))
                    {
                        // 1) compound structure (wall/floor/roof)
                        try
                        {
                            var cs = (tEl as HostObjAttributes)?.GetCompoundStructure();
                            if (cs != null)
                            {
                                bool changed = false;
                                var layers = cs.GetLayers();
                                for (int i = 0; i < layers.Count; i++)
                                {
                                    var mid = layers[i].MaterialId;
                                    if (mid != null && map.TryGetValue(mid.Value, out var tgt))
                                    {
                                        // In a dry run the layer is changed on the structure
                                        // object but not written back, because
                                        // SetCompoundStructure runs only with a transaction. The
                                        // per-layer count is therefore the same in both modes.
                                        cs.SetMaterialId(i, tgt);
                                        rowBySource[mid.Value]["reassigned_compound"] =
                                            (int)rowBySource[mid.Value]["reassigned_compound"] + 1;
                                        changed = true;
                                    }
                                }
                                if (changed && tr != null)
                                    (tEl as HostObjAttributes)!.SetCompoundStructure(cs);
                            }
                        }
                        catch { /* type without compound structure */ }

                        // 2) Material parameters (writable ElementId parameters)
                        try
                        {
                            foreach (Parameter prm in tEl.Parameters)
                            {
                                // Counts here include instance parameters as well as type
                                // parameters. In a dry run the count rises but Set is skipped.
                                if (prm.StorageType != StorageType.ElementId || prm.IsReadOnly) continue;
                                var eid = prm.AsElementId();
                                if (eid == null || !map.TryGetValue(eid.Value, out var tgt)) continue;
                                if (tr != null) prm.Set(tgt);
                                rowBySource[eid.Value]["reassigned_params"] =
                                    (int)rowBySource[eid.Value]["reassigned_params"] + 1;
                            }
                        }
                        catch { }
                    }
                };

                // Count walker: per type, which source materials it references via the
                // compound structure, via ElementId parameters, and via GetMaterialIds.
                Action<Action<long, Element>, Action<long, Element>, Action<long, Element>> countRefs =
                    (onCompound, onParam, onGeom) =>
                {
                    // Only element types are examined, so a reference held by an instance alone
                    // never makes a source unreachable.
                    foreach (var el in new FilteredElementCollector(doc).WhereElementIsElementType())
                    {
                        if (!(el is ElementType tEl)) continue;
                        // Sets make each type count at most once per source per channel, however
                        // many layers or parameters point at that source.
                        var inCompound = new HashSet<long>();
                        var inParams = new HashSet<long>();
                        var inGeom = new HashSet<long>();
                        try
                        {
                            var cs = (tEl as HostObjAttributes)?.GetCompoundStructure();
                            if (cs != null)
                            {
                                foreach (var layer in cs.GetLayers())
                                {
                                    if (layer.MaterialId != null && map.ContainsKey(layer.MaterialId.Value))
                                        inCompound.Add(layer.MaterialId.Value);
                                }
                            }
                        }
                        catch { }
                        try
                        {
                            foreach (Parameter prm in tEl.Parameters)
                            {
                                // A read-only parameter can't be reassigned, so it counts as a
                                // geometry reference.
                                if (prm.StorageType != StorageType.ElementId) continue;
                                var eid = prm.AsElementId();
                                if (eid != null && map.ContainsKey(eid.Value))
                                    (prm.IsReadOnly ? inGeom : inParams).Add(eid.Value);
                            }
                        }
                        catch { }
                        try
                        {
                            foreach (var mid in tEl.GetMaterialIds(false))
                                if (map.ContainsKey(mid.Value)) inGeom.Add(mid.Value);
                        }
                        catch { }
                        foreach (var s in inCompound) onCompound(s, tEl);
                        foreach (var s in inParams) onParam(s, tEl);
                        // Example: a type using source S in a layer and also in GetMaterialIds is
                        // reachable. A type that holds S only through GetMaterialIds or a
                        // read-only parameter adds one to S's unreachable_types.
                        foreach (var s in inGeom)
                            if (!inCompound.Contains(s) && !inParams.Contains(s)) onGeom(s, tEl);
                    }
                };

                // Pass 1: types that reference a source material neither through the compound
                // structure nor through a writable material parameter → unreachable (these keep the source alive).
                Action<long, Element> tallyCompound = (s, t) => { };
                Action<long, Element> tallyParam = (s, t) => { };
                Action<long, Element> tallyGeom = (s, t) =>
                {
                    var row = rowBySource[s];
                    var names = (List<string>)row["unreachable_names"]!;
                    // At most 15 names are listed per source, while unreachable_types keeps
                    // counting past that; family symbols are prefixed with their family name.
                    if (names.Count < 15)
                    {
                        string fam = "";
                        try { if (t is FamilySymbol fs) fam = fs.FamilyName + ": "; } catch { }
                        names.Add(fam + t.Name);
                    }
                    row["unreachable_types"] = (int)row["unreachable_types"] + 1;
                };
                // Runs before any reassignment, so the unreachable counts reflect the references
                // as they were before this command.
                countRefs(tallyCompound, tallyParam, tallyGeom);

                var deleted = new List<long>();
                // Example: with rows A→B and B→C, B is the target of the first row, so B is kept
                // even though its own references move to C.
                if (dryRun)
                {
                    reassign(null);                                     // count-only walk
                    foreach (var kv in rowBySource)
                    {
                        // A source is deletable only with zero unreachable types, and when no row
                        // has it as its target.
                        bool deletable = (int)kv.Value["unreachable_types"] == 0 && !map.ContainsValue(new ElementId(kv.Key));
                        kv.Value["status"] = deletable ? "would_replace_and_delete" : "would_replace_keep_source";
                    }
                }
                else
                {
                    // One transaction covers all rows. A failing Delete is recorded on its row and
                    // the loop continues, and everything that succeeded is committed together.
                    using var trans = new Transaction(doc, "IXTELIX replace material");
                    trans.Start();
                    reassign(trans);
                    foreach (var kv in rowBySource)
                    {
                        if ((int)kv.Value["unreachable_types"] == 0 && !map.ContainsValue(new ElementId(kv.Key)))
                        {
                            try
                            {
                                doc.Delete(new ElementId(kv.Key));
                                deleted.Add(kv.Key);
                                kv.Value["status"] = "replaced_and_deleted";
                            }
                            catch (Exception de)
                            {
                                kv.Value["status"] = "replaced_delete_failed";
                                kv.Value["error"] = de.Message;
                            }
                        }
                        else kv.Value["status"] = "replaced_kept_source";
                    }
                    trans.Commit();
                }

                // replaced counts distinct sources, not input rows, and deleted counts only
                // successful deletions.
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["dry_run"] = dryRun,
                    ["saved_backup"] = backedUpInFunction,
                    ["replaced"] = rowBySource.Count,
                    ["deleted"] = deleted.Count,
                    ["results"] = assessed,
                };
            }, timeoutMs: 590000);

            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, since a failure may
            // arrive wrapped from the main-thread call.
            return new CommandResponse { Success = false,
                Error = $"Failed: {(ex.InnerException ?? ex).Message}" };
        }
    }

    private record Repl(long? SourceId, string? SourceName, string TargetName, string? Expected);

    /// <summary>
    /// Builds an error result that travels as data with ok = false, not as a failed
    /// CommandResponse.
    /// </summary>
    private static Dictionary<string, object?> Fail(string msg)
        => new() { ["error"] = msg, ["ok"] = false };

    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    /// <summary>
    /// A value that is not a string, or is blank, becomes null; a non-blank value is returned
    /// untrimmed.
    /// </summary>
    private static string? GetProp(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.String
            ? (el.GetString() is { } s && !string.IsNullOrWhiteSpace(s) ? s : null) : null;

    private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool defaultValue)
    {
        if (p != null && p.TryGetValue(key, out var el))
        {
            if (el.ValueKind == JsonValueKind.True) return true;
            if (el.ValueKind == JsonValueKind.False) return false;
        }
        return defaultValue;
    }

    /// <summary>
    /// Same rule for top-level params; a blank target_document therefore behaves like an omitted
    /// one and picks the first open document.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement>? p, string key)
        => p != null && p.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String
            ? (el.GetString() is { } s && !string.IsNullOrWhiteSpace(s) ? s : null) : null;
}
