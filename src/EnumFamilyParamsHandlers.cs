/*
 * Lists every parameter of chosen editable families in an open Revit document, one row per
 * parameter. Request values are read from the JSON params, then all Revit work runs inside a
 * single MainThreadDispatcher.GetResult callback. That callback picks the document, filters
 * families, and opens each family in turn with EditFamily under one shared DialogSwallowScope. It
 * records each parameter with its formula cross-references and closes the family without saving.
 * The small Get* helpers fall back to defaults whenever a key is missing or has the wrong JSON
 * kind.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// enum_family_parameters — for each editable family in the document, open it via doc.EditFamily, dump
/// every FamilyParameter (name, shared/guid, instance/type, spec, formula, and which other parameters'
/// formulas reference it), then close without saving.
///
/// This reads the real parameter structure straight from the model without loading anything into the
/// main project.
///
/// NOTE: EditFamily can pop blocker dialogs on some families. They are swallowed with the
/// DialogSwallowScope so the enumeration keeps going; anything it still can't open is reported
/// per-family with an "error" field.
///
/// Params JSON: { "target_document": "&lt;title&gt;", "scan_all": false, "families": ["Dowel", ...],
///                "dialog_ok": false, "dialog_result": 1 }
/// </summary>
public static class EnumFamilyParamsHandlers
{
    public static CommandResponse EnumFamilyParameters(CommandRequest request)
    {
        var p = request.Params;
        string? target = GetString(p, "target_document");
        bool scanAll = GetBool(p, "scan_all", false);
        bool dialogOk = GetBool(p, "dialog_ok", false);
        // The default is the integer value of TaskDialogResult.Ok, so an absent or non-integer
        // dialog_result behaves as an OK answer.
        int dialogResult = GetInt(p, "dialog_result", (int)TaskDialogResult.Ok);
        var famWhitelist = GetStringList(p, "families");
        // Validation happens before anything touches Revit. GetStringList drops blank entries, so
        // "families": ["", " "] counts as empty and is rejected unless scan_all is true.
        if ((famWhitelist == null || famWhitelist.Count == 0) && !scanAll)
            return Err("provide 'families' (names) or set scan_all=true (opens every editable family — slow)");

        try
        {
            var data = MainThreadDispatcher.GetResult<object?>(app =>
            {
                Document? doc = null;
                foreach (Document d in app.Application.Documents)
                {
                    // With no target, the first document the application enumerates is used. Title
                    // matching is exact and case-sensitive.
                    if (target != null && d.Title != target) continue;
                    doc = d; break;
                }
                if (doc == null)
                    return Fail("no matching open document");

                var famIter = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .Where(f => f.IsValidObject && !f.IsInPlace && f.IsEditable);
                if (famWhitelist != null && famWhitelist.Count > 0)
                {
                    // Requested names are trimmed and lowercased, but family names are only
                    // lowercased. " Dowel " matches a family named "DOWEL", while a family whose
                    // own name has surrounding spaces does not match.
                    var want = famWhitelist.Select(n => n.Trim().ToLowerInvariant()).ToHashSet();
                    famIter = famIter.Where(f => want.Contains(f.Name.ToLowerInvariant()));
                }

                var list = new List<Dictionary<string, object?>>();
                int ok = 0, failed = 0;
                // One scope spans every EditFamily call in the loop and is disposed when the
                // callback returns, after WriteTo has run.
                using var swallow = new DialogSwallowScope(app);
                swallow.BlindOkForTextless = dialogOk;
                swallow.BlindResult = dialogResult;
                // ToList fixes the filtered family set before any family document is opened or
                // closed, so the collector is not enumerated during those calls.
                foreach (Family fam in famIter.ToList())
                {
                    swallow.Context = fam.Name;
                    Document? famDoc = null;
                    MainThreadDispatcher.Log($"enum_family_parameters: opening family '{fam.Name}' (category={fam.FamilyCategory?.Name})");
                    try
                    {
                        famDoc = doc.EditFamily(fam);
                        FamilyManager fm = famDoc.FamilyManager;
                        string famName = fam.Name;
                        string catName = fam.FamilyCategory?.Name ?? "";
                        // If CurrentType throws or is null, default_value stays null for every
                        // parameter of this family.
                        FamilyType? curType = null; try { curType = fm.CurrentType; } catch { }
                        // snapshot once — FamilyManager.Parameters is a live collection, so it is copied
                        // before reading values/formulas below
                        var parms = new List<FamilyParameter>();
                        foreach (FamilyParameter fp in fm.Parameters)
                            if (fp?.Definition != null) parms.Add(fp);
                        foreach (FamilyParameter fp in parms)
                        {
                            string pname = fp.Definition.Name;
                            string? formula = null;
                            try { formula = fp.Formula; } catch { }
                            bool shared = false;
                            string? guid = null;
                            // The GUID is read only for shared parameters. If either property
                            // throws, the row reports is_shared false and guid null.
                            try { shared = fp.IsShared; if (shared) guid = fp.GUID.ToString(); } catch { }
                            var refs = new List<string>();   // OTHER parameters whose formula mentions this one (textually)
                            var coupledTo = new List<string>();   // subset of refs that are SHARED
                            // Every parameter is compared with every other one, so n parameters
                            // cost n×(n−1) formula reads. The check is a case-sensitive substring
                            // test, so a parameter named "A" is listed under any formula
                            // containing "A", such as "Area / 2".
                            foreach (FamilyParameter other in parms)
                            {
                                if (ReferenceEquals(other, fp)) continue;
                                string? oFormula = null;
                                try { oFormula = other.Formula; } catch { }
                                if (string.IsNullOrEmpty(oFormula)) continue;
                                if (!oFormula.Contains(pname)) continue;
                                refs.Add(other.Definition.Name);
                                bool oShared = false; try { oShared = other.IsShared; } catch { }
                                if (oShared) coupledTo.Add(other.Definition.Name);
                            }
                            // current-type value (label form, e.g. "3'" / "24""), best effort
                            string? valueString = null;
                            // AsValueString gives the display-formatted value. AsString is the
                            // fallback when that returns null, and any exception leaves the value
                            // null.
                            if (curType != null)
                                try { valueString = curType.AsValueString(fp) ?? curType.AsString(fp); } catch { }
                            list.Add(new Dictionary<string, object?>
                            {
                                ["family"] = famName,
                                ["category"] = catName,
                                ["name"] = pname,
                                ["is_shared"] = shared,
                                ["guid"] = guid,
                                ["spec"] = fp.Definition.GetDataType().TypeId,
                                ["is_instance"] = fp.IsInstance,
                                ["has_formula"] = !string.IsNullOrEmpty(formula),
                                ["formula"] = formula,
                                ["referenced_by_formulas"] = refs,
                                ["coupled_to"] = coupledTo,
                                ["default_value"] = valueString,
                            });
                        }
                        // ok is counted before Close. If Close throws, the catch also counts the
                        // family as failed and appends an error row, while its parameter rows stay
                        // in the list.
                        ok++;
                        famDoc.Close(saveModified: false);
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        // Error rows share the list with parameter rows, so parameter_count
                        // includes them. One family with 3 parameters plus one family that fails
                        // to open gives 4.
                        list.Add(new Dictionary<string, object?> { ["family"] = fam.Name, ["error"] = ex.Message });
                        try { famDoc?.Close(saveModified: false); } catch { }
                    }
                }
                var result = new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["families_scanned"] = ok,
                    ["families_failed"] = failed,
                    ["parameter_count"] = list.Count,
                    ["parameters"] = list,
                };
                swallow.WriteTo(result);
                return result;
            }, timeoutMs: 590_000);

            // A missing document still yields Success true, because the Fail dictionary is
            // returned as data with ok=false.
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one exists, reporting the underlying
            // cause rather than the wrapper.
            return new CommandResponse
            {
                Success = false,
                Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}"
            };
        }
    }

    // ---------- small in-file helpers ----------

    private static Dictionary<string, object?> Fail(string msg) => new() { ["error"] = msg, ["ok"] = false };

    /// <summary>
    /// Err is a top-level failure used for request validation before dispatch. Fail, by contrast,
    /// is returned from inside the callback as data.
    /// </summary>
    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    /// <summary>
    /// Only JSON true and false are accepted. Strings such as "true", or numbers such as 1, fall
    /// back to dflt.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement> p, string key, bool dflt)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
        }
        return dflt;
    }

    /// <summary>
    /// Whitespace-only strings become null, so "target_document": "  " selects the first open
    /// document.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement> p, string key)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.String)
        {
            string? sv = v.GetString();
            if (!string.IsNullOrWhiteSpace(sv)) return sv;
        }
        return null;
    }

    /// <summary>
    /// Non-string and blank elements are dropped. A missing key or non-array value gives null,
    /// while an array with no usable names gives an empty list.
    /// </summary>
    private static List<string>? GetStringList(Dictionary<string, JsonElement> p, string key)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.Array)
            return v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())
                .Where(s => !string.IsNullOrWhiteSpace(s)).ToList()!;
        return null;
    }

    /// <summary>
    /// Values that are not Int32, such as 1.5 or 3000000000, return dflt.
    /// </summary>
    private static int GetInt(Dictionary<string, JsonElement> p, string key, int dflt)
    {
        if (p != null && p.TryGetValue(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i))
            return i;
        return dflt;
    }
}
