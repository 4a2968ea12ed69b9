/*
 * Applies line weight, color and pattern edits to the live subcategories of the Revit Lines
 * category in an open document. SetLineStyleGraphics reads the request parameters and parses the
 * edit list. It then runs the rest on the main thread through MainThreadDispatcher: it picks the
 * document, indexes the Lines subcategories by id, optionally saves, and passes each edit to
 * ApplyOne. ApplyOne checks the id and the expected name, records current and new values, and
 * writes them only outside dry run, inside the single transaction opened by its caller.
 */
namespace RevitAgent.Addin;

using Autodesk.Revit.DB;
using System.Text.Json;

/// <summary>
/// Appliceert de voorgestelde OST_Lines-graphics (dikte + kleur + lijnpatroon)
/// op de ECHTE LIVE Subcategory, nooit een duplicaat. Naam blijft bewust staan.
/// Live-write via de main-thread-dispatcher, in EEN transaction.
/// </summary>
public static class SetLineStyleHandlers
{
    public static CommandResponse SetLineStyleGraphics(CommandRequest request)
    {
        var p = request.Params;
        string? target = GetString(p, "target_document");
        // dry_run defaults to true, so a request that omits it only reports what would change.
        // Only a JSON true or false replaces a default; a string such as "false" is ignored.
        bool dryRun = GetBool(p, "dry_run", true);
        bool saveFirst = GetBool(p, "save_first", false);
        var edits = ParseEdits(p);

        // Edits that lack a usable category_id, or that change no field, are already dropped by
        // ParseEdits, so this also rejects lists made only of such items.
        if (edits.Count == 0)
            return new CommandResponse
            { Success = false, Error = "edits required: [{category_id, line_weight|line_color|line_pattern}]" };

        try
        {
            // Read-path + eventuele set: alles op de main thread.
            var result = MainThreadDispatcher.GetResult<object?>(app =>
            {
                // 1. doel-document (exact title, zonder target het eerste open document).
                Document? doc = null;
                // Titles must match exactly and the first match wins. A missing or blank
                // target_document selects the first document the collection yields.
                foreach (Document d in app.Application.Documents)
                    if (target == null || d.Title == target) { doc = d; break; }
                if (doc == null)
                    return new Dictionary<string, object?> { ["error"] = "no matching open document", ["ok"] = false };

                // 2. live OST_Lines-subcategorie-index (Id.Value -> Category).
                var byId = new Dictionary<long, Category>();
                // If the document has no Lines category, the index stays empty and every edit
                // comes back not_found.
                var lines = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                if (lines != null)
                    foreach (Category sub in lines.SubCategories)
                        byId[sub.Id.Value] = sub;

                // 3. veiligheid: optioneel een backup van dit document eerst.
                bool saved = false;
                // The save runs only when something will actually be written. A failed save
                // returns an error before any transaction is opened.
                if (!dryRun && saveFirst)
                {
                    try { doc.Save(); saved = true; }
                    catch (Exception se) { return new Dictionary<string, object?> { ["error"] = "save-first backup failed, set aborted: " + se.Message, ["ok"] = false }; }
                }

                // 4. per edit: live invoeren (dry) of transactioneel zetten.
                var results = new List<Dictionary<string, object?>>();
                Transaction? trans = null;
                // In dry run no transaction is opened, since ApplyOne then only reads.
                if (!dryRun)
                {
                    trans = new Transaction(doc, "NLRS set line style graphics");
                    trans.Start();
                }
                try
                {
                    foreach (Edit e in edits)
                        results.Add(ApplyOne(doc, byId, e, dryRun));
                    // Per-field errors are caught inside ApplyOne and do not stop the commit, so
                    // the other edits still land. Only an exception that escapes ApplyOne skips
                    // the commit and reaches the rollback. A commit that is rolled back leaves
                    // nothing set.
                    if (trans != null && trans.Commit() != TransactionStatus.Committed)
                        foreach (var r in results.Where(x => (string?)x["status"] == "set")) { r["status"] = "failed"; r["error"] = "transactie teruggedraaid"; }
                }
                catch
                {
                    // Errors from the rollback itself are swallowed, so the exception that is
                    // rethrown is the one that escaped the edit loop.
                    try { trans?.RollBack(); } catch { }
                    throw;
                }

                // For example, two edits that end as "set" and one that ends as "failed" give set
                // = 2 and failed = 1. Statuses such as would_set, not_found and stale add to
                // neither count.
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["dry_run"] = dryRun,
                    ["saved_backup"] = saved,
                    ["set"] = results.Count(r => (string?)r.GetValueOrDefault("status") == "set"),
                    ["failed"] = results.Count(r => ((string?)r.GetValueOrDefault("status") ?? "").Contains("fail") || (string?)r.GetValueOrDefault("status") == "error"),
                    ["results"] = results,
                };
            }, 300000);

            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            // When there is an inner exception, its message is reported instead of the outer one.
            return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    private static Dictionary<string, object?> ApplyOne(Document doc, Dictionary<long, Category> byId, Edit e, bool dryRun)
    {
        // Ids are matched against Id.Value of the live subcategories, so an id that belongs to
        // another category also gives not_found.
        if (!byId.TryGetValue(e.CategoryId, out var cat))
            return Res(e, null, "not_found", "geen OST_Lines-subcategorie met dit category_id");
        // The name check is ordinal and case-sensitive, and runs only when expected_name is given.
        // A mismatch skips every field of the edit.
        if (!string.IsNullOrWhiteSpace(e.ExpectedName) && !string.Equals(cat.Name, e.ExpectedName, StringComparison.Ordinal))
            return Res(e, cat.Name, "stale", $"live naam '{cat.Name}' != verwacht '{e.ExpectedName}'");

        var planned = new Dictionary<string, object?>();
        var failures = new List<string>();

        if (e.LineWeight != null)
        {
            // The current value is read only for the report. If the read throws, current stays
            // null and the write is still attempted.
            int? cur = null; try { cur = cat.GetLineWeight(GraphicsStyleType.Projection); } catch { }
            planned["line_weight"] = new Dictionary<string, object?> { ["current"] = cur, ["new"] = e.LineWeight.Value };
            if (!dryRun) { try { cat.SetLineWeight(e.LineWeight.Value, GraphicsStyleType.Projection); } catch (Exception ex) { failures.Add("line_weight: " + ex.Message); } }
        }
        if (!string.IsNullOrWhiteSpace(e.LineColor))
        {
            var rgb = ParseRgb(e.LineColor);
            string? curC = null; try { var c = cat.LineColor; if (c != null && c.IsValid) curC = $"{c.Red},{c.Green},{c.Blue}"; } catch { }
            planned["line_color"] = new Dictionary<string, object?> { ["current"] = curC, ["new"] = e.LineColor };
            // A malformed color is recorded as a failure even in dry run, because it is parsed
            // before the dry-run check.
            if (rgb == null) failures.Add("line_color: '" + e.LineColor + "' is geen 'R,G,B' (bv 0,0,0)");
            else if (!dryRun) { try { cat.LineColor = new Color(rgb[0], rgb[1], rgb[2]); } catch (Exception ex) { failures.Add("line_color: " + ex.Message); } }
        }
        if (!string.IsNullOrWhiteSpace(e.LinePattern))
        {
            // An invalid pattern id is reported as "Solid"; any other id is reported by the name
            // of its element.
            string? curP = null; try { var pid = cat.GetLinePatternId(GraphicsStyleType.Projection); curP = pid == ElementId.InvalidElementId ? "Solid" : doc.GetElement(pid)?.Name; } catch { }
            planned["line_pattern"] = new Dictionary<string, object?> { ["current"] = curP, ["new"] = e.LinePattern };
            ElementId? pid2 = null;
            // "Solid" in any case, with surrounding spaces trimmed, maps to the built-in solid
            // pattern id and not to a lookup by name.
            if (string.Equals(e.LinePattern.Trim(), "Solid", StringComparison.OrdinalIgnoreCase))
                pid2 = LinePatternElement.GetSolidPatternId();
            else
                pid2 = new FilteredElementCollector(doc).OfClass(typeof(LinePatternElement)).Cast<LinePatternElement>()
                       .FirstOrDefault(lp => lp.Name.Equals(e.LinePattern.Trim(), StringComparison.OrdinalIgnoreCase))?.Id;
            // A name that matches no LinePatternElement, compared case-insensitively, leaves pid2
            // null and fails this field.
            if (pid2 == null) failures.Add("line_pattern: geen LinePatternElement met naam '" + e.LinePattern + "'");
            else if (!dryRun) { try { cat.SetLinePatternId(pid2, GraphicsStyleType.Projection); } catch (Exception ex) { failures.Add("line_pattern: " + ex.Message); } }
        }

        // A failure in any one field marks the whole edit failed, even though the edit's other
        // fields may already have been written in the open transaction.
        string st = failures.Count > 0 ? "failed" : (dryRun ? "would_set" : "set");
        return Res(e, cat.Name, st, failures.Count > 0 ? string.Join("; ", failures) : null, planned);
    }

    /// <summary>
    /// For example, "0, 128,255" gives {0,128,255}, while "256,0,0" and "1,2" give null: a part
    /// outside 0–255 fails byte.TryParse, and the count of parts must be exactly three.
    /// </summary>
    private static byte[]? ParseRgb(string s)
    {
        var parts = s.Split(',');
        if (parts.Length != 3) return null;
        var b = new byte[3];
        for (int i = 0; i < 3; i++) { if (!byte.TryParse(parts[i].Trim(), out b[i])) return null; }
        return b;
    }

    /// <summary>
    /// A null error becomes an empty string, so every result carries the same keys.
    /// </summary>
    private static Dictionary<string, object?> Res(Edit e, string? name, string status, string? err, Dictionary<string, object?>? planned = null)
        => new()
        {
            ["category_id"] = e.CategoryId,
            ["name"] = name,
            ["status"] = status,
            ["error"] = err ?? "",
            ["planned"] = planned,
        };

    /// <summary>
    /// Returns an empty list when params is null, when there is no "edits" key, or when "edits" is
    /// not an array. Items that are not objects are skipped without an error.
    /// </summary>
    private static List<Edit> ParseEdits(Dictionary<string, JsonElement>? p)
    {
        var list = new List<Edit>();
        if (p == null || !p.TryGetValue("edits", out var el) || el.ValueKind != JsonValueKind.Array) return list;
        foreach (var it in el.EnumerateArray())
        {
            if (it.ValueKind != JsonValueKind.Object) continue;
            long? cid = null;
            if (it.TryGetProperty("category_id", out var c))
            {
                // category_id may be a JSON number or a numeric string: 12345 and "12345" both
                // give 12345. Anything else drops the item.
                if (c.ValueKind == JsonValueKind.Number && c.TryGetInt64(out var n)) cid = n;
                else if (c.ValueKind == JsonValueKind.String && long.TryParse(c.GetString(), out var l)) cid = l;
            }
            if (cid == null) continue;
            string? expected = it.TryGetProperty("expected_name", out var en) && en.ValueKind == JsonValueKind.String ? en.GetString() : null;
            int? w = null;
            if (it.TryGetProperty("line_weight", out var wv))
            {
                // Like category_id, line_weight may be a JSON integer or a numeric string. A value
                // that does not parse leaves w null, and the weight is then not changed.
                if (wv.ValueKind == JsonValueKind.Number && wv.TryGetInt32(out var n)) w = n;
                else if (wv.ValueKind == JsonValueKind.String && int.TryParse(wv.GetString(), out var i)) w = i;
            }
            string? col = it.TryGetProperty("line_color", out var cv) && cv.ValueKind == JsonValueKind.String ? cv.GetString() : null;
            string? pat = it.TryGetProperty("line_pattern", out var pv) && pv.ValueKind == JsonValueKind.String ? pv.GetString() : null;
            // An item that sets none of weight, color or pattern is dropped, because it would
            // change nothing.
            if (w == null && string.IsNullOrWhiteSpace(col) && string.IsNullOrWhiteSpace(pat)) continue;
            list.Add(new Edit(cid.Value, expected, w, col, pat));
        }
        return list;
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
    /// <summary>
    /// A blank or whitespace-only string becomes null. This lets an empty target_document fall back
    /// to the first open document.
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

    // CategoryId = live Subcategory.Id.Value; null-waarde = geen wijziging.
    private record Edit(long CategoryId, string? ExpectedName, int? LineWeight, string? LineColor, string? LinePattern);
}
