using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>
/// enum_nested_families — scan families in the open document and list which OTHER families each one
/// contains (the Family elements inside the opened family document).
///
/// Optional "family_ids" (int array) narrows the scan to specific family element Ids — used only when
/// no "families" names are given — and avoids opening every editable family in a large project.
///
/// Optional "max_depth" (default 5) recursively also scans the nested families themselves. The
/// top-level families are depth 0; each editable nested family not yet visited (by name) is opened
/// and scanned in turn as long as its depth does not exceed max_depth.
///
/// Each family is opened with EditFamily under a DialogSwallowScope, since opening a family can pop
/// transient blocker dialogs; the nested Family elements are recorded and the family is closed without
/// saving. No transactions are opened.
///
/// Params JSON: { "target_document": "&lt;title&gt;", "scan_all": false,
///                "families": ["CUSTOM.GenericModel", ...], "family_ids": [123456, ...],
///                "max_depth": 5 }
/// </summary>
public static class EnumNestedFamiliesHandlers
{
    public static CommandResponse EnumNestedFamilies(CommandRequest request)
    {
        var p = request.Params;
        string? target = GetString(p, "target_document");
        bool scanAll = GetBool(p, "scan_all", false);
        var famWhitelist = GetStringList(p, "families");
        var famIds = GetIntList(p, "family_ids");
        int maxDepth = GetInt(p, "max_depth", 5);
        if ((famWhitelist == null || famWhitelist.Count == 0)
            && (famIds == null || famIds.Count == 0)
            && !scanAll)
            return Err("provide 'families' (names), 'family_ids', or set scan_all=true");

        try
        {
            var data = MainThreadDispatcher.GetResult<object?>(app =>
            {
                Document? doc = null;
                foreach (Document d in app.Application.Documents)
                {
                    if (target != null && d.Title != target) continue;
                    doc = d; break;
                }
                if (doc == null)
                    return Fail("no matching open document");

                var famIter = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .Where(f => f.IsValidObject && !f.IsInPlace && f.IsEditable);
                if (famWhitelist != null && famWhitelist.Count > 0)
                {
                    var want = famWhitelist.Select(n => n.Trim().ToLowerInvariant()).ToHashSet();
                    famIter = famIter.Where(f => want.Contains(f.Name.ToLowerInvariant()));
                }
                else if (famIds != null && famIds.Count > 0)
                {
                    var wantIds = famIds.ToHashSet();
                    famIter = famIter.Where(f => wantIds.Contains(RevitIdUtil.Fid(f.Id)));
                }

                var relations = new List<Dictionary<string, object?>>();
                var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int opened = 0, failed = 0;
                using var swallow = new DialogSwallowScope(app);

                // Depth-first recursion into each nested family too, so a caller doesn't have to
                // re-invoke for every intermediate family; the dialog scope covers every family opened.
                void ScanFamily(Document parentDoc, Family fam, int depth)
                {
                    // Checked before opening, so with the default of 5 families at depths 0 to 5
                    // are opened and relation rows reach depth 6; a negative max_depth opens
                    // nothing.
                    if (depth > maxDepth) return;
                    MainThreadDispatcher.Log($"enum_nested_families: editing '{fam.Name}' (depth={depth})");
                    swallow.Context = fam.Name;
                    Document? famDoc = null;
                    try
                    {
                        // A nested family is opened from the family document that contains it, not
                        // from the project.
                        famDoc = parentDoc.EditFamily(fam);
                        // Counts successful opens only; a family that opens and then fails later
                        // is counted both here and in failed.
                        opened++;
                        // Materialised before recursing, since recursion opens further documents;
                        // entries named like the family being scanned are skipped so it is never
                        // listed inside itself.
                        foreach (Family nested in new FilteredElementCollector(famDoc).OfClass(typeof(Family)).Cast<Family>()
                            .Where(f => f.IsValidObject && !string.IsNullOrWhiteSpace(f.Name)
                                && !f.Name.Equals(fam.Name, StringComparison.OrdinalIgnoreCase))
                            .ToList())
                        {
                            // In-place families are never opened, even when they are editable.
                            bool editable = nested.IsEditable && !nested.IsInPlace;
                            relations.Add(new Dictionary<string, object?>
                            {
                                ["parent"] = fam.Name,
                                ["parent_category"] = fam.FamilyCategory?.Name ?? "",
                                ["depth"] = depth + 1,
                                ["nested"] = nested.Name,
                                ["nested_category"] = nested.FamilyCategory?.Name ?? "",
                                ["nested_id_in_parent"] = RevitIdUtil.Fid(nested.Id),
                                ["editable"] = editable,
                            });
                            // The name is marked visited before recursing, ignoring case, so a
                            // family nested in several parents is opened only once and a cycle
                            // cannot recurse forever; every parent still gets its own relation
                            // row.
                            if (editable && visited.Add(nested.Name))
                                ScanFamily(famDoc, nested, depth + 1);
                        }
                        // The parent document is closed only after the recursion, because the
                        // nested Family elements passed down belong to famDoc.
                        famDoc.Close(saveModified: false);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        // Error rows use "family" instead of "parent" and carry the depth of the
                        // family that failed.
                        relations.Add(new Dictionary<string, object?> { ["family"] = fam.Name, ["depth"] = depth, ["error"] = ex.Message });
                        try { famDoc?.Close(saveModified: false); } catch { }
                    }
                }

                foreach (Family fam in famIter.ToList())
                {
                    // Marked before scanning so that a later parent nesting this family does not
                    // open it again.
                    visited.Add(fam.Name);
                    ScanFamily(doc, fam, 0);
                }

                var result = new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["families_opened"] = opened,
                    ["families_failed"] = failed,
                    ["max_depth"] = maxDepth,
                    ["relation_count"] = relations.Count,
                    ["relations"] = relations,
                };
                swallow.WriteTo(result);
                return result;
            }, timeoutMs: 590_000);

            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex)
        {
            return new CommandResponse
            {
                Success = false,
                Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}"
            };
        }
    }

    // ---------- small in-file helpers ----------

    private static Dictionary<string, object?> Fail(string msg) => new() { ["error"] = msg, ["ok"] = false };

    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    private static bool GetBool(Dictionary<string, JsonElement> p, string key, bool dflt)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
        }
        return dflt;
    }

    private static int GetInt(Dictionary<string, JsonElement> p, string key, int dflt)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i))
            return i;
        return dflt;
    }

    private static string? GetString(Dictionary<string, JsonElement> p, string key)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.String)
        {
            string? sv = v.GetString();
            if (!string.IsNullOrWhiteSpace(sv)) return sv;
        }
        return null;
    }

    private static List<string>? GetStringList(Dictionary<string, JsonElement> p, string key)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.Array)
            return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())
                .Where(s => !string.IsNullOrWhiteSpace(s)).ToList()!;
        return null;
    }

    private static List<int>? GetIntList(Dictionary<string, JsonElement> p, string key)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.Array)
            return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _))
                .Select(x => x.GetInt32()).ToList();
        return null;
    }
}
