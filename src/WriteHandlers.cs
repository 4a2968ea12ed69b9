/*
 * Implements two Revit write commands, renaming and deleting elements by id. Each turns JSON
 * parameters into a list of specs, then runs one closure through MainThreadDispatcher that walks
 * the open documents. A document is skipped unless its title matches target_document when one is
 * given. Every spec yields exactly one result row, and specs are matched against documents in the
 * order the documents are enumerated. Per document, the closure either reports what would happen
 * (the default dry run) or optionally saves the document first. It then applies the changes inside
 * a single transaction and returns a summary dictionary with per-status counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Write-commands: hernoemen en verwijderen van elementen via de main-thread dispatcher.
/// </summary>
public static class WriteHandlers
{
    /// Eén rename: element_id + new_name, optioneel expected_name
    /// (concurrency-guard: ongelijk → status stale_id, geen wijziging).
    public record RenameSpec(int ElementId, string NewName, string? ExpectedName = null);

    /// <summary>
    /// Handles a rename request and returns a failure response when no usable spec was parsed.
    /// Otherwise it returns a success response carrying the summary dictionary built on the main
    /// thread.
    /// </summary>
    public static CommandResponse RenameElements(CommandRequest request)
    {
        var p = request.Params;
        // Only a JSON true or false overrides these defaults, so omitting dry_run, or passing
        // "false" as a string, leaves the call read-only.
        var dryRun = GetBool(p, "dry_run", dflt: true);
        var saveFirst = GetBool(p, "save_first", dflt: false);
        // A missing or blank target_document becomes null, which makes every open document
        // eligible.
        var target = GetString(p, "target_document");

        // Parse specs: renames:[] (batch) | element_id+new_name (single)
        var specs = new List<RenameSpec>();
        // A renames array takes precedence and any single element_id/new_name alongside it is
        // ignored. Entries without both keys (a whole-number element_id, a string new_name) or
        // with a blank new name are skipped without a row.
        if (p != null && p.TryGetValue("renames", out var renames) && renames.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in renames.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object ||
                    !r.TryGetProperty("element_id", out var rid) || rid.ValueKind != JsonValueKind.Number || !rid.TryGetInt32(out var ridv) ||
                    !r.TryGetProperty("new_name", out var rnm) || rnm.ValueKind != JsonValueKind.String) continue;
                var nn = rnm.GetString();
                if (string.IsNullOrWhiteSpace(nn)) continue;
                // A JSON null expected_name also yields null, which disables the name guard for
                // that entry.
                string? exp = r.TryGetProperty("expected_name", out var re) ? re.GetString() : null;
                specs.Add(new RenameSpec(ridv, nn, exp));
            }
        }
        else if (p != null && p.TryGetValue("element_id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var idv)
                 && p.TryGetValue("new_name", out var nmEl) && nmEl.ValueKind == JsonValueKind.String)
        {
            var nn = nmEl.GetString();
            string? exp = p.TryGetValue("expected_name", out var ee) ? ee.GetString() : null;
            if (!string.IsNullOrWhiteSpace(nn))
                specs.Add(new RenameSpec(idv, nn, exp));
        }

        // Validation happens before anything is queued to the main thread, so a bad request never
        // touches Revit.
        if (specs.Count == 0)
            return new CommandResponse
            {
                Success = false,
                Error = "No valid renames (need 'renames':[{element_id,new_name[,expected_name]}] "
                      + "or element_id+new_name)"
            };

        try
        {
            // The closure runs on Revit's main thread, and 180000 is passed to the dispatcher as
            // the last argument; any exception escaping it lands in the catch below.
            var result = MainThreadDispatcher.GetResult<object>(app =>
            {
                var results = new List<Dictionary<string, object?>>();
                var savedDocs = new List<string>();
                // Element ids already given a row, so that an id found in one document is not
                // processed again in a later document and is not reported as not_found.
                var handled = new HashSet<int>();

                foreach (Document doc in app.Application.Documents)
                {
                    if (target != null && doc.Title != target) continue;

                    // Elementen die in dit document voorkomen
                    var hits = new List<(RenameSpec spec, Element el)>();
                    // Duplicate ids within one request all enter the same document's hits, because
                    // handled is only filled further down.
                    foreach (var s in specs)
                    {
                        if (handled.Contains(s.ElementId)) continue;
                        // The int id from the request is widened to long for the ElementId
                        // constructor.
                        var el = doc.GetElement(new ElementId((long)s.ElementId));
                        if (el != null && el.IsValidObject)
                            hits.Add((s, el));
                    }
                    if (hits.Count == 0) continue;

                    // True when at least one hit passes its expected_name guard and does not
                    // already carry the new name. Example: if every hit is stale or already named
                    // correctly, this is false, so neither a pre-save nor a transaction happens.
                    bool mutating = hits.Any(h => !(h.spec.ExpectedName != null && h.el.Name != h.spec.ExpectedName)
                                                  && h.el.Name != h.spec.NewName);
                    bool needPreSave = saveFirst && mutating;

                    // Dry run marks the hits as handled so they get a real status instead of
                    // not_found, and it skips both the save and the transaction.
                    if (dryRun)
                    {
                        foreach (var h in hits)
                        {
                            handled.Add(h.spec.ElementId);
                            var current = h.el.Name;
                            string status, error = null;
                            if (h.spec.ExpectedName != null && current != h.spec.ExpectedName)
                            { status = "stale_id"; error = $"current '{current}' != expected '{h.spec.ExpectedName}'"; }
                            else status = current == h.spec.NewName ? "unchanged" : "would_rename";
                            results.Add(Row(h.spec, current, status, error, doc.Title));
                        }
                        continue;
                    }

                    // If the save throws, every hit in this document gets a save_failed row and
                    // the document is left untouched.
                    if (needPreSave)
                    {
                        try { doc.Save(); savedDocs.Add(doc.Title); }
                        catch (Exception ex)
                        {
                            foreach (var h in hits)
                                { handled.Add(h.spec.ElementId); results.Add(Row(h.spec, h.el.Name, "save_failed", ex.Message, doc.Title)); }
                            continue;
                        }
                    }

                    // Revit only allows model changes inside an open transaction; when nothing
                    // will change, t stays null and the null-conditional calls do nothing.
                    var t = mutating ? new Transaction(doc, "IXTELIX rename") : null;
                    t?.Start();
                    // The guard is checked again per hit, giving the same status split the dry run
                    // reports.
                    foreach (var h in hits)
                    {
                        handled.Add(h.spec.ElementId);
                        var current = h.el.Name;
                        if (h.spec.ExpectedName != null && current != h.spec.ExpectedName)
                        {
                            results.Add(Row(h.spec, current, "stale_id",
                                $"current '{current}' != expected '{h.spec.ExpectedName}'", doc.Title));
                            continue;
                        }
                        if (current == h.spec.NewName)
                        { results.Add(Row(h.spec, current, "unchanged", null, doc.Title)); continue; }
                        // Each rename has its own try, so one rejected name becomes an error row
                        // while the other renames still commit with the transaction.
                        try
                        {
                            // Assembly-instance: rename het onderliggende type;
                            // anders het element zelf.
                            if (h.el is AssemblyInstance ai && doc.GetElement(ai.GetTypeId()) is Element at)
                                at.Name = h.spec.NewName;
                            else
                                h.el.Name = h.spec.NewName;
                            // The comparison is ordinal, so a case-only change that Revit ignores
                            // produces a noop row rather than renamed.
                            var after = h.el.Name;   // re-query: Revit keert stil terug
                            if (after == h.spec.NewName)
                                results.Add(Row(h.spec, current, "renamed", null, doc.Title));
                            else
                                results.Add(Row(h.spec, current, "noop",
                                    $"naam onveranderd na rename (Revit weigerde stil — bv case-only): nog '{after}'",
                                    doc.Title));
                        }
                        catch (Exception ex)
                        { results.Add(Row(h.spec, current, "error", ex.Message, doc.Title)); }
                    }
                    // All successful renames in this document are applied together by this single
                    // commit.
                    t?.Commit();
                }

                // Specs that matched no valid element in any eligible document get a row with null
                // old_name and null document.
                foreach (var s in specs)
                    if (!handled.Contains(s.ElementId))
                        results.Add(Row(s, null, "not_found", null, null));

                // count includes every row, not_found included; errors combines error and
                // save_failed, while unchanged, noop, would_rename and not_found are only visible
                // in results.
                return new Dictionary<string, object?>
                {
                    ["dry_run"] = dryRun,
                    ["save_first"] = saveFirst,
                    ["target_document"] = target,
                    ["saved_documents"] = savedDocs,
                    ["count"] = results.Count,
                    ["renamed"] = results.Count(r => (string)r["status"]! == "renamed"),
                    ["stale"] = results.Count(r => (string)r["status"]! == "stale_id"),
                    ["errors"] = results.Count(r => (string)r["status"]! is "error" or "save_failed"),
                    ["results"] = results
                };
            }, 180000);

            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred, so a failure wrapped by the dispatcher
            // reports its underlying cause.
            return new CommandResponse { Success = false,
                Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    /// <summary>
    /// Builds one rename result row. old_name is the name read before any change, or null for
    /// not_found.
    /// </summary>
    private static Dictionary<string, object?> Row(RenameSpec s, string? oldName, string status,
        string? error, string? doc) => new()
    {
        ["element_id"] = s.ElementId,
        ["old_name"] = oldName,
        ["new_name"] = s.NewName,
        ["status"] = status,
        ["error"] = error,
        ["document"] = doc
    };

    // ---- delete_elements ----

    /// Eén delete: element_id, optioneel expected_name (concurrency-guard).
    public record DeleteSpec(int ElementId, string? ExpectedName = null);

    /// <summary>
    /// Handles a delete request with the same document walk, dry-run default, pre-save and
    /// transaction pattern as the rename command. Each row also records what Revit removed along
    /// with the element.
    /// </summary>
    public static CommandResponse DeleteElements(CommandRequest request)
    {
        var p = request.Params;
        var dryRun = GetBool(p, "dry_run", dflt: true);
        var saveFirst = GetBool(p, "save_first", dflt: false);
        var target = GetString(p, "target_document");

        // Parse specs: deletes:[{element_id,expected_name}] | element_ids:[int] | element_id
        var specs = new List<DeleteSpec>();
        // Three input shapes, checked in order: deletes takes precedence over element_ids, which
        // takes precedence over element_id. Only deletes entries can carry an expected_name guard.
        if (p != null && p.TryGetValue("deletes", out var deletes) && deletes.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in deletes.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object ||
                    !e.TryGetProperty("element_id", out var eid) ||
                    eid.ValueKind != JsonValueKind.Number) continue;
                string? exp = e.TryGetProperty("expected_name", out var ee) ? ee.GetString() : null;
                specs.Add(new DeleteSpec(eid.GetInt32(), exp));
            }
        }
        else if (p != null && p.TryGetValue("element_ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
        {
            foreach (var x in ids.EnumerateArray())
                if (x.ValueKind == JsonValueKind.Number)
                    specs.Add(new DeleteSpec(x.GetInt32()));
        }
        else if (p != null && p.TryGetValue("element_id", out var single) && single.ValueKind == JsonValueKind.Number)
            specs.Add(new DeleteSpec(single.GetInt32()));

        if (specs.Count == 0)
            return new CommandResponse
            {
                Success = false,
                Error = "No valid deletes (need 'deletes':[{element_id[,expected_name]}], "
                      + "'element_ids':[int], or element_id)"
            };

        try
        {
            var result = MainThreadDispatcher.GetResult<object>(app =>
            {
                var results = new List<Dictionary<string, object?>>();
                var savedDocs = new List<string>();
                var handled = new HashSet<int>();

                foreach (Document doc in app.Application.Documents)
                {
                    if (target != null && doc.Title != target) continue;

                    var hits = new List<(DeleteSpec spec, Element el)>();
                    foreach (var s in specs)
                    {
                        if (handled.Contains(s.ElementId)) continue;
                        var el = doc.GetElement(new ElementId((long)s.ElementId));
                        if (el != null && el.IsValidObject)
                            hits.Add((s, el));
                    }
                    if (hits.Count == 0) continue;

                    // True when at least one hit either has no guard or has a guard that matches
                    // the current name. Only then is a pre-save or a transaction needed.
                    bool mutating = hits.Any(h => h.spec.ExpectedName == null
                                                  || h.el.Name == h.spec.ExpectedName);
                    bool needPreSave = saveFirst && mutating;

                    // The dry run reports would_delete or stale_id only. It cannot foresee which
                    // other elements a real delete would take with it.
                    if (dryRun)
                    {
                        foreach (var h in hits)
                        {
                            handled.Add(h.spec.ElementId);
                            var current = h.el.Name;
                            string status, error = null;
                            if (h.spec.ExpectedName != null && current != h.spec.ExpectedName)
                            { status = "stale_id"; error = $"current '{current}' != expected '{h.spec.ExpectedName}'"; }
                            else status = "would_delete";
                            results.Add(DRow(h.spec.ElementId, current, status, error, doc.Title));
                        }
                        continue;
                    }

                    if (needPreSave)
                    {
                        // On a failed save every hit becomes save_failed and nothing in this
                        // document is deleted.
                        try { doc.Save(); savedDocs.Add(doc.Title); }
                        catch (Exception ex)
                        {
                            foreach (var h in hits)
                                { handled.Add(h.spec.ElementId); results.Add(DRow(h.spec.ElementId, h.el.Name, "save_failed", ex.Message, doc.Title)); }
                            continue;
                        }
                    }

                    // One transaction per document, so every delete that succeeded here is
                    // committed together at the end of the loop.
                    var t = mutating ? new Transaction(doc, "IXTELIX delete") : null;
                    t?.Start();
                    foreach (var h in hits)
                    {
                        // Marked as handled before any check, so elements that vanished through
                        // cascade are not reported as not_found later.
                        handled.Add(h.spec.ElementId);
                        // An element an earlier id of this request already removed (cascade) is
                        // gone: its name can no longer be read, so its row says so.
                        if (!h.el.IsValidObject)
                        { results.Add(DRow(h.spec.ElementId, null, "already_deleted", "removed by the cascade of an earlier delete", doc.Title)); continue; }
                        // The name is read only after the validity check, because a deleted
                        // element's name can no longer be read.
                        var current = h.el.Name;
                        if (h.spec.ExpectedName != null && current != h.spec.ExpectedName)
                        {
                            results.Add(DRow(h.spec.ElementId, current, "stale_id",
                                $"current '{current}' != expected '{h.spec.ExpectedName}'", doc.Title));
                            continue;
                        }
                        try
                        {
                            // Document.Delete returns the ids of every element it removed, the
                            // requested one included.
                            var deleted = doc.Delete(new ElementId((long)h.spec.ElementId));
                            // Example: if deleting id 500 returns ids 500, 501 and 502, cascade is
                            // 3. The dependent list then holds the two other ids, each passed
                            // through RevitIdUtil.Fid.
                            int cascade = deleted?.Count ?? 0;
                            var dependentIds = deleted == null ? new List<int>()
                                : deleted.Where(id => id.Value != h.spec.ElementId)
                                         .Select(id => RevitIdUtil.Fid(id)).ToList();
                            // An empty returned collection is reported as not_deleted with an
                            // explanatory error instead of counting as a success.
                            var row = DRow(h.spec.ElementId, current,
                                cascade > 0 ? "deleted" : "not_deleted",
                                cascade > 0 ? null : "Revit removed 0 elements", doc.Title);
                            row["cascade_count"] = cascade;
                            row["dependent_count"] = dependentIds.Count;
                            row["dependent_ids"] = dependentIds;
                            results.Add(row);
                        }
                        catch (Exception ex)
                        { results.Add(DRow(h.spec.ElementId, current, "error", ex.Message, doc.Title)); }
                    }
                    // Committing here makes every delete in this document take effect at once.
                    t?.Commit();
                }

                foreach (var s in specs)
                    if (!handled.Contains(s.ElementId))
                        results.Add(DRow(s.ElementId, null, "not_found", null, null));

                // total_cascade sums cascade_count over the rows that have one, which are only
                // deleted and not_deleted rows. It therefore includes the requested elements
                // themselves, not just their dependents.
                return new Dictionary<string, object?>
                {
                    ["dry_run"] = dryRun,
                    ["save_first"] = saveFirst,
                    ["target_document"] = target,
                    ["saved_documents"] = savedDocs,
                    ["count"] = results.Count,
                    ["deleted"] = results.Count(r => (string)r["status"]! == "deleted"),
                    ["stale"] = results.Count(r => (string)r["status"]! == "stale_id"),
                    ["errors"] = results.Count(r => (string)r["status"]! is "error" or "save_failed"),
                    ["total_cascade"] = results.Where(r => r.ContainsKey("cascade_count"))
                        .Sum(r => (int)(r["cascade_count"] ?? 0)),
                    ["results"] = results
                };
            }, 180000);

            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            return new CommandResponse { Success = false,
                Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    /// <summary>
    /// Builds one delete result row. Unlike rename rows it has a single name field, which holds the
    /// name before deletion, or null when the name was unreadable or the id was not found.
    /// </summary>
    private static Dictionary<string, object?> DRow(int id, string? name, string status,
        string? error, string? doc) => new()
    {
        ["element_id"] = id,
        ["name"] = name,
        ["status"] = status,
        ["error"] = error,
        ["document"] = doc
    };

    /// <summary>
    /// Returns the flag only for a JSON true or false value; any other kind, or a missing key or
    /// dictionary, yields dflt.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool dflt)
    {
        if (p != null && p.TryGetValue(key, out var el))
        {
            if (el.ValueKind == JsonValueKind.True) return true;
            if (el.ValueKind == JsonValueKind.False) return false;
        }
        return dflt;
    }

    /// <summary>
    /// Returns the string value of key, treating a missing key, a non-string value, or empty or
    /// whitespace text as null.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement>? p, string key)
    {
        if (p != null && p.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        return null;
    }
}
