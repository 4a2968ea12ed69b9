/*
 * Renames the nested families inside one family (.rfa) file, either from an explicit old-to-new
 * name list or by a regex replacement, and reports what happened to each family. The request is
 * parsed and validated on the calling thread. The Revit work runs in a lambda passed to
 * MainThreadDispatcher.GetResult: it opens the file, plans every rename against a set of taken
 * names, and only outside dry-run mode applies the renames in one transaction and saves. The
 * opened document is closed without saving on every path, so a dry run leaves the file as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Hernoemt geneste families in één .rfa.
/// </summary>
public static class NestedFamilyHandlers
{
    /// <summary>
    /// Both dry_run and dialog_ok default to true when absent or not a JSON boolean, so a caller
    /// must send dry_run false explicitly before the file is changed.
    /// </summary>
    public static CommandResponse RenameNestedFamilies(CommandRequest request)
    {
        var p = request.Params;
        string rfaPath = GetString(p, "rfa_path");
        bool dryRun = GetBool(p, "dry_run", true);
        bool dialogOk = GetBool(p, "dialog_ok", true);
        string? rxFrom = GetString(p, "regex_from");
        string? rxTo = GetString(p, "regex_to");

        // GetString turns a blank path into null, so this one check covers a path that is missing,
        // blank or nonexistent.
        if (string.IsNullOrWhiteSpace(rfaPath) || !File.Exists(rfaPath))
            return Err($"rfa_path ontbreekt of bestaat niet: {rfaPath}");

        // Keys are trimmed and compared ignoring case, so an old_name of ' door ' matches a family
        // named 'Door'. If two entries share an old name, the later one wins, and entries whose
        // old_name or new_name is missing, not a string or blank are skipped.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (p != null && p.TryGetValue("renames", out var ren) && ren.ValueKind == JsonValueKind.Array)
        {
            foreach (var it in ren.EnumerateArray())
            {
                if (it.ValueKind != JsonValueKind.Object) continue;
                var a = GetProp(it, "old_name");
                var b = GetProp(it, "new_name");
                if (a != null && b != null)
                    map[a.Trim()] = b.Trim();
            }
        }

        // The pattern is compiled before any document is opened, so an invalid regex fails the
        // request early. Without regex_from there is no regex renaming, even if regex_to is given.
        Regex? rx = null;
        if (rxFrom != null)
        {
            try { rx = new Regex(rxFrom); }
            catch (Exception ex) { return Err($"regex_from ongeldig: {ex.Message}"); }
        }

        try
        {
            // The whole Revit session runs inside this lambda with a 590,000 ms timeout. Any
            // exception that escapes is caught below and reported with the inner exception's
            // message when there is one.
            var data = MainThreadDispatcher.GetResult(app =>
            {
                var results = new List<Dictionary<string, object?>>();
                int renamed = 0, unchanged = 0, failed = 0;

                using var scope = new DialogSwallowScope(app)
                {
                    BlindOkForTextless = dialogOk,
                    Context = Path.GetFileNameWithoutExtension(rfaPath),
                };

                Document? famDoc = null;
                try
                {
                    MainThreadDispatcher.Log($"rename_nested_families_rfa: opening '{rfaPath}'");
                    famDoc = app.Application.OpenDocumentFile(rfaPath);
                    // For a file that is not a family document, the lambda returns only the small
                    // dictionary from Fail as data, with no counters or dialog report. The finally
                    // block still closes the document.
                    if (!famDoc.IsFamilyDocument)
                        return Fail("rfa_path is geen family document");

                    var families = new FilteredElementCollector(famDoc)
                        .OfClass(typeof(Family))
                        .Cast<Family>()
                        .ToList();

                    // Holds the names as they are before any rename, and each target already
                    // queued. A target that differs from its own old name only in case is free.
                    var existingNames = new HashSet<string>(
                        families.Select(f => f.Name),
                        StringComparer.OrdinalIgnoreCase);

                    var pending = new List<(Family fam, string old, string nw)>();
                    foreach (var fam in families)
                    {
                        string old = fam.Name;
                        string nw = old;
                        // An explicit mapping takes precedence, and the regex is tried only for
                        // names without one. A null regex_to replaces matches with nothing, so
                        // regex_from '_old$' turns 'Door_old' into 'Door'.
                        if (map.TryGetValue(old, out string? m)) nw = m;
                        else if (rx != null) nw = rx.Replace(old, rxTo ?? "");

                        bool shared = false;
                        try
                        {
                            // A missing parameter or a failed read leaves shared at false; the
                            // value only feeds the report.
                            shared = fam.get_Parameter(BuiltInParameter.FAMILY_SHARED)?.AsInteger() == 1;
                        }
                        catch { /* ignore */ }

                        var row = new Dictionary<string, object?>
                        {
                            ["old_name"] = old,
                            ["new_name"] = nw,
                            ["shared"] = shared,
                            ["category"] = fam.FamilyCategory?.Name,
                        };

                        // This comparison is ordinal, so a case-only change such as 'door' to
                        // 'Door' counts as a rename, not as unchanged.
                        if (nw == old)
                        {
                            row["status"] = "unchanged";
                            unchanged++;
                            results.Add(row);
                            continue;
                        }
                        // Example: with families 'Door' and 'Window', mapping 'Door' to 'window'
                        // is rejected because 'Window' is taken. Mapping 'door' to 'Door' passes
                        // because the target equals its own old name when case is ignored.
                        if (existingNames.Contains(nw) && !nw.Equals(old, StringComparison.OrdinalIgnoreCase))
                        {
                            row["status"] = "error";
                            row["error"] = "doelnaam bestaat al in de rfa";
                            failed++;
                            results.Add(row);
                            continue;
                        }

                        row["status"] = dryRun ? "would_rename" : "pending";
                        results.Add(row);
                        pending.Add((fam, old, nw));
                        // Reserving the target here means a later family that maps to the same new
                        // name fails with the same error.
                        existingNames.Add(nw);
                    }

                    // All renames share one transaction. A failing Name assignment marks only its
                    // own row as error, the rest still commit, and the document is then saved to
                    // its own path.
                    if (!dryRun && pending.Count > 0)
                    {
                        using var tx = new Transaction(famDoc, "Revit Agent: rename nested families");
                        tx.Start();
                        foreach (var (fam, old, nw) in pending)
                        {
                            // Rows are found again by their old name, which each pending tuple
                            // carries from when its row was created.
                            var row = results.First(r => (string?)r["old_name"] == old);
                            try
                            {
                                fam.Name = nw;
                                row["status"] = "renamed";
                                renamed++;
                            }
                            catch (Exception ex)
                            {
                                row["status"] = "error";
                                row["error"] = ex.Message;
                                failed++;
                            }
                        }
                        tx.Commit();
                        famDoc.Save();
                    }
                    else if (dryRun)
                    {
                        // In dry-run mode, renamed counts the planned renames, that is, the rows
                        // marked would_rename.
                        renamed = pending.Count;
                    }
                }
                finally
                {
                    // Closing with false discards unsaved changes. Errors while closing are
                    // swallowed so they don't hide the result or the exception that is already
                    // propagating.
                    try { famDoc?.Close(false); } catch { /* ignore */ }
                }

                return new Dictionary<string, object?>
                {
                    ["rfa_path"] = rfaPath,
                    ["dry_run"] = dryRun,
                    ["renamed"] = renamed,
                    ["unchanged"] = unchanged,
                    ["failed"] = failed,
                    ["results"] = results,
                    ["notable_dialogs"] = scope.NotableReport(),
                };
            }, timeoutMs: 590_000);

            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex)
        {
            return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    private static Dictionary<string, object?> Fail(string msg) =>
        new() { ["error"] = msg, ["ok"] = false };

    private static CommandResponse Err(string msg) =>
        new() { Success = false, Error = msg };

    /// <summary>
    /// Returns null for a missing key, a non-string value or a blank string, so all of these count
    /// as absent.
    /// </summary>
    private static string? GetProp(JsonElement obj, string key)
    {
        if (obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
        {
            var s = v.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        return null;
    }

    private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool dflt)
    {
        if (p != null && p.TryGetValue(key, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
        }
        return dflt;
    }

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
