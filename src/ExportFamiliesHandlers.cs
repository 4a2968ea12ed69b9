/*
 * Exports editable families of one open project to separate .rfa files by opening each in the
 * family editor and saving a copy. Request parameters are read first, then all Revit work runs
 * inside one MainThreadDispatcher.GetResult callback. That callback picks the document, filters
 * and sorts the families, and builds one result row per family plus a row for each requested name
 * that matched nothing. A DialogSwallowScope stays active for the whole loop, and its Context is
 * set to each family's name. A missing document comes back as an error dictionary inside a
 * successful response, while exceptions escaping the dispatcher become a failed response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    /// <summary>
    /// Bulk-export the editable families loaded in a project to individual .rfa
    /// files, via EditFamily + SaveAs. Handles in-place families by skipping them,
    /// and preserves-or-replaces existing files at will.
    ///
    /// target_document: exact title. dry_run=true (default) reports what would
    /// be exported without touching the filesystem beyond the folder existing check —
    /// overwrite=false skips targets that already exist.
    /// </summary>
    public static class ExportFamiliesHandlers
    {
        /// <summary>
        /// Families are chosen by the optional families list, matched case-insensitively after
        /// trimming, and then by the optional prefix. Both filters apply together, and an empty
        /// families list means no name filter.
        /// </summary>
        public static CommandResponse ExportFamiliesToFolder(CommandRequest request)
        {
            var p = request.Params;
            string? target = GetString(p, "target_document");
            string? folder = GetString(p, "folder");
            string? prefix = GetString(p, "prefix");
            bool dryRun = GetBool(p, "dry_run", defaultValue: true);
            // dialog_ok and dialog_result only configure the dialog scope; dialog_result falls
            // back to 1 when it is missing or not a 32-bit integer.
            bool dialogOk = GetBool(p, "dialog_ok", false);
            int dialogResult = GetInt(p, "dialog_result", 1);
            bool overwrite = GetBool(p, "overwrite", defaultValue: false);
            List<string>? names = GetStringList(p, "families");
            // optional per-family subfolder under `folder` and file-name override
            var subfolders = GetStringMap(p, "subfolders");
            // Keys in both maps match family names case-insensitively, because GetStringMap builds
            // them with OrdinalIgnoreCase.
            var fileNames = GetStringMap(p, "file_names");

            // Checked before dispatching, so a missing folder never reaches Revit; whether the
            // folder exists is not checked here.
            if (string.IsNullOrWhiteSpace(folder))
                return Err("'folder' is required");

            try
            {
                // Everything touching the Revit API runs inside this callback, and its returned
                // object becomes the Data of the response.
                var result = MainThreadDispatcher.GetResult<object>(app =>
                {
                    Document? doc = null;
                    foreach (Document candidate in app.Application.Documents)
                    {
                        // With no target_document the first document in the Documents collection
                        // is taken; otherwise the title must match exactly, case included.
                        if (target is null || candidate.Title == target)
                        {
                            doc = candidate;
                            break;
                        }
                    }

                    if (doc is null)
                        return Fail("no matching open document");

                    // Requested names are trimmed and lowercased, but family names are only
                    // lowercased, so a family whose real name has surrounding spaces is not
                    // matched by name.
                    var want = names?.Select(n => n.Trim().ToLowerInvariant()).ToHashSet();

                    // In-place and non-editable families are dropped here, so they never get an
                    // exported or skipped row; sorting by name gives a stable row order.
                    var families = new FilteredElementCollector(doc)
                        .OfClass(typeof(Family))
                        .Cast<Family>()
                        .Where(f => f.IsValidObject && !f.IsInPlace && f.IsEditable)
                        .Where(f => want is null || want.Count == 0
                            || want.Contains(f.Name.ToLowerInvariant()))
                        .Where(f => prefix is null || f.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(f => f.Name)
                        .ToList();

                    var rows = new List<Dictionary<string, object?>>();
                    int exported = 0, failed = 0;

                    // The root folder is created only for a real export; a dry run creates no
                    // directories.
                    if (!dryRun)
                        Directory.CreateDirectory(folder);

                    // The scope is disposed when the callback returns, so it covers every
                    // EditFamily, SaveAs and Close below.
                    using var dialogs = new DialogSwallowScope(app)
                    {
                        BlindOkForTextless = dialogOk,
                        BlindResult = dialogResult
                    };

                    foreach (var family in families)
                    {
                        dialogs.Context = family.Name;
                        string? subfolder = subfolders.TryGetValue(family.Name, out var sv) ? sv : "";
                        string rawName = fileNames.TryGetValue(family.Name, out var fv) ? fv : family.Name;
                        // Invalid file-name characters are replaced with underscores in the file
                        // name only, not in the subfolder; for example, on Windows a family named
                        // Door:A/B becomes Door_A_B.rfa.
                        foreach (char c in Path.GetInvalidFileNameChars())
                            rawName = rawName.Replace(c, '_');
                        // A blank subfolder entry falls back to the root folder.
                        string targetFolder = string.IsNullOrWhiteSpace(subfolder)
                            ? folder!
                            : Path.Combine(folder!, subfolder!);
                        string path = Path.Combine(targetFolder, rawName + ".rfa");

                        var row = new Dictionary<string, object?>
                        {
                            ["family"] = family.Name,
                            ["category"] = family.FamilyCategory?.Name,
                            ["path"] = path
                        };

                        // The existence check runs in dry runs too, so a dry run reports
                        // exists_skipped wherever a real run would skip.
                        if (File.Exists(path) && !overwrite)
                        {
                            row["status"] = "exists_skipped";
                            rows.Add(row);
                            continue;
                        }

                        if (dryRun)
                        {
                            row["status"] = "would_export";
                            rows.Add(row);
                            continue;
                        }

                        // famDoc is declared outside the try so that the catch can close a family
                        // document that opened but then failed to save.
                        Document? famDoc = null;
                        try
                        {
                            Directory.CreateDirectory(targetFolder);
                            MainThreadDispatcher.Log($"export_families_to_folder: '{family.Name}' -> {path}");
                            famDoc = doc.EditFamily(family);
                            // Overwriting is always allowed at this point because the decision to
                            // skip existing files was already made above.
                            var saveAs = new SaveAsOptions
                            {
                                OverwriteExistingFile = true,
                                Compact = true
                            };
                            famDoc.SaveAs(path, saveAs);
                            // Closing without saving ends the family editor session; the .rfa copy
                            // was already written by SaveAs.
                            famDoc.Close(saveModified: false);
                            row["status"] = "exported";
                            // The size is read back from disk after saving.
                            row["bytes"] = new FileInfo(path).Length;
                            exported++;
                        }
                        catch (Exception ex)
                        {
                            row["status"] = "error";
                            row["error"] = ex.Message;
                            failed++;
                            // Errors from Close are swallowed so that one family's failure does
                            // not stop the loop; the row keeps the first error.
                            try { famDoc?.Close(saveModified: false); } catch { }
                        }

                        rows.Add(row);
                    }

                    // Each requested name that matched none of the filtered families gets its own
                    // row, in lowercase as normalized above. This includes names of in-place or
                    // non-editable families and names excluded by the prefix.
                    if (want is not null)
                    {
                        foreach (string missing in want)
                        {
                            if (!families.Any(f => f.Name.ToLowerInvariant() == missing))
                                rows.Add(new Dictionary<string, object?>
                                {
                                    ["family"] = missing,
                                    ["status"] = "family_not_found"
                                });
                        }
                    }

                    // count is the number of families after all filters, including those skipped
                    // or reported as would_export, so exported plus failed can be less than count.
                    return new Dictionary<string, object?>
                    {
                        ["document"] = doc.Title,
                        ["dry_run"] = dryRun,
                        ["folder"] = folder,
                        ["count"] = families.Count,
                        ["exported"] = exported,
                        ["failed"] = failed,
                        ["notable_dialogs"] = dialogs.NotableReport(),
                        ["results"] = rows
                    };
                }, 590000);

                return new CommandResponse
                {
                    Success = true,
                    Data = result
                };
            }
            catch (System.Exception ex)
            {
                // The inner exception's message is used when there is one, otherwise the outer
                // message.
                return new CommandResponse
                {
                    Success = false,
                    Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}"
                };
            }
        }

        /// <summary>
        /// Fail builds a payload that is returned as successful Data, while Err builds a failed
        /// CommandResponse before any Revit work.
        /// </summary>
        private static Dictionary<string, object?> Fail(string msg)
            => new Dictionary<string, object?> { ["error"] = msg, ["ok"] = false };

        private static CommandResponse Err(string msg) => new CommandResponse { Success = false, Error = msg };

        /// <summary>
        /// Only JSON true or false are read; a string such as "true", a number or a missing key
        /// yields the default.
        /// </summary>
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
        /// Non-string values, including numbers, give null, so the caller treats them as absent.
        /// </summary>
        private static string? GetString(Dictionary<string, JsonElement>? p, string key)
            => p != null && p.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String
                ? el.GetString()
                : null;

        /// <summary>
        /// Non-string array items are dropped silently; a non-array value yields null, the same as
        /// a missing key.
        /// </summary>
        private static List<string>? GetStringList(Dictionary<string, JsonElement>? p, string key)
        {
            if (p == null || !p.TryGetValue(key, out var el)) return null;
            if (el.ValueKind != JsonValueKind.Array) return null;

            return el.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()!)
                .ToList();
        }

        /// <summary>
        /// Always returns a map, empty when the key is missing or not an object; of two keys
        /// differing only by case, the later one overwrites the earlier.
        /// </summary>
        private static Dictionary<string, string> GetStringMap(Dictionary<string, JsonElement>? p, string key)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (p != null && p.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in el.EnumerateObject())
                    if (prop.Value.ValueKind == JsonValueKind.String)
                        map[prop.Name] = prop.Value.GetString() ?? "";
            }
            return map;
        }

        /// <summary>
        /// Numbers outside the Int32 range or with a fraction fall back to the default.
        /// </summary>
        private static int GetInt(Dictionary<string, JsonElement>? p, string key, int dflt)
            => p != null && p.TryGetValue(key, out var el)
               && el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v) ? v : dflt;
    }
}
