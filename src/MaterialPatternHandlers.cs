/*
 * Writes fill-pattern ids and pattern colours onto Material elements from a list of edits, either
 * as a dry run that only reports or inside one Revit transaction. The handler resolves the
 * document and then runs the local Edit routine once. For a dry run it passes commit=false.
 * Otherwise it passes commit=true between the transaction's Start and Commit, optionally after
 * saving the document. Edit, SetP and SetC share the results list and changed counter captured
 * from the enclosing lambda, and each field of an edit is resolved on its own, so one bad field is
 * reported without blocking the rest.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Schrijven van de fill-pattern-eigenschappen op Material: per materiaal
/// vastzetten welk patroon getekend wordt voor oppervlak en doorsnede
/// (voor- en achtergrond) en welke tint.
/// </summary>
public static class MaterialPatternHandlers
{
    /// <summary>
    /// Zet de fill-pattern-eigenschappen op een of meer Material-elementen,
    /// in een open document. Patroonnamen worden opgezocht in het document.
    /// Params: target_document (verplicht), edits (verplicht,
    /// array { material_name, surface_fg_pattern?, surface_bg_pattern?,
    ///        cut_fg_pattern?, cut_bg_pattern?,
    ///        surface_fg_color?, surface_bg_color?, cut_fg_color?, cut_bg_color? }
    /// — kleuren als "#RRGGBB"; een veld weglaten laat het ongewijzigd),
    /// dry_run (default true), save_first (default false).
    /// </summary>
    public static CommandResponse SetMaterialFillPattern(CommandRequest request)
    {
        var p = request.Params;
        var target = HandlerUtil.Str(p, "target_document");
        // dry_run defaults to true, so a request must pass false explicitly to change anything.
        var dryRun = HandlerUtil.Bool(p, "dry_run", true);
        var saveFirst = HandlerUtil.Bool(p, "save_first", false);
        if (target == null)
            return new CommandResponse { Success = false, Error = "Parameter 'target_document' is required" };
        var edits = HandlerUtil.Arr(p, "edits");
        try
        {
            var data = MainThreadDispatcher.GetResult<object>(app =>
            {
                // Here a missing document throws, unlike in the parameter readers, so it ends as
                // Success=false through the outer catch.
                var doc = HandlerUtil.FindDoc(app, target)
                    ?? throw new Exception($"target_document '{target}' is not open");
                var results = new List<Dictionary<string, object?>>();
                int changed = 0;
                string? savedTitle = null;

                // Per edit de patronen en kleuren op het materiaal zetten (alleen bij commit).
                void Edit(bool commit)
                {
                    // Each edit yields exactly one result row, including skipped ones.
                    foreach (var e in edits)
                    {
                        var matName = HandlerUtil.Str(e, "material_name");
                        var mat = matName != null ? HandlerUtil.MaterialByName(doc, matName) : null;
                        if (mat == null)
                        { results.Add(new Dictionary<string, object?>
                            { ["material"] = matName, ["status"] = "skipped", ["reason"] = "materiaal niet gevonden" });
                          continue; }
                        // done and fail are fresh for each edit, and SetP and SetC append to them.
                        var done = new List<string>(); var fail = new List<string>();
                        // (json-key, eigenschap)
                        void SetP(string key, Action<ElementId> set)
                        {
                            // An omitted key leaves that property untouched. The pattern lookup
                            // runs before the commit check, so an unknown name is reported in fail
                            // even during a dry run.
                            var pat = HandlerUtil.Str(e, key);
                            if (pat == null) return;
                            var pid = HandlerUtil.FillPatternIdByName(doc, pat);
                            if (pid == ElementId.InvalidElementId)
                            { fail.Add($"{key}: patroon '{pat}' niet gevonden"); return; }
                            // The setter runs only on commit, but done is filled in either mode. A
                            // setter exception is recorded for that key alone and the remaining
                            // keys still run.
                            try { if (commit) set(pid); done.Add($"{key}={pat}"); }
                            catch (Exception ex) { fail.Add($"{key}: {ex.Message}"); }
                        }
                        void SetC(string key, Action<Color> set)
                        {
                            var col = HandlerUtil.Colour(e, key);
                            // When HandlerUtil.Colour returns null, the key is skipped with no
                            // entry in done or fail.
                            if (col == null) return;
                            try { if (commit) set(col); done.Add(key); }
                            catch (Exception ex) { fail.Add($"{key}: {ex.Message}"); }
                        }
                        SetP("surface_fg_pattern", id => mat.SurfaceForegroundPatternId = id);
                        SetP("surface_bg_pattern", id => mat.SurfaceBackgroundPatternId = id);
                        SetP("cut_fg_pattern", id => mat.CutForegroundPatternId = id);
                        SetP("cut_bg_pattern", id => mat.CutBackgroundPatternId = id);
                        SetC("surface_fg_color", c => mat.SurfaceForegroundPatternColor = c);
                        SetC("surface_bg_color", c => mat.SurfaceBackgroundPatternColor = c);
                        SetC("cut_fg_color", c => mat.CutForegroundPatternColor = c);
                        SetC("cut_bg_color", c => mat.CutBackgroundPatternColor = c);
                        // changed counts materials with at least one applied field and only in
                        // commit mode, so "updated" is 0 for every dry run.
                        if (commit && done.Count > 0) changed++;
                        // The status is "error" only when something failed and nothing applied. A
                        // mixed outcome, or an edit with no fields at all, reports would_update or
                        // updated.
                        results.Add(new Dictionary<string, object?>
                        {
                            ["material"] = mat.Name,
                            ["status"] = fail.Count > 0 && done.Count == 0 ? "error"
                                       : (dryRun ? "would_update" : "updated"),
                            ["applied"] = done,
                            ["failed"] = fail
                        });
                    }
                }
                // The dry run needs no transaction because no setter is called.
                if (dryRun) { Edit(false); }
                else
                {
                    // Saving happens before the transaction starts, so the saved file holds the
                    // state before the edits. A save failure aborts with Success=false before any
                    // change is made.
                    if (saveFirst)
                    {
                        try { doc.Save(); savedTitle = doc.Title; }
                        catch (Exception ex) { throw new Exception($"save_first failed: {ex.Message}"); }
                    }
                    // All edits share one transaction. If an exception escapes Edit, Commit is
                    // never reached and disposing the started transaction rolls it back.
                    using var tx = new Transaction(doc, "set material fill patterns");
                    tx.Start();
                    Edit(true);
                    tx.Commit();
                }
                // saved_document holds a title only when save_first ran in a non-dry run, and is
                // null otherwise.
                return new Dictionary<string, object?>
                {
                    ["dry_run"] = dryRun,
                    ["target_document"] = doc.Title,
                    ["saved_document"] = savedTitle,
                    ["updated"] = changed,
                    ["results"] = results
                };
            }, 180000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex)
        { return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" }; }
    }
}
