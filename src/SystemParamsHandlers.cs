/*
 * Lists the parameters of every system-family type in one open Revit document as JSON-ready
 * dictionaries, skipping loadable family symbols and non-model categories. Request arguments are
 * read first on the calling thread. The Revit work runs inside a lambda passed to
 * MainThreadDispatcher.GetResult. Errors on single parameters are swallowed so one bad value does
 * not lose the rest. Any exception that escapes the dispatcher becomes a failed CommandResponse.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    public static class SystemParamsHandlers
    {
        public static CommandResponse EnumSystemFamilyParameters(CommandRequest request)
        {
            var args = request.Params;
            // A missing or blank "target_document" gives null, which makes the search below take
            // the first open document.
            var target = GetString(args, "target_document");
            // Names are trimmed and compared case-insensitively, and non-string or blank items are
            // dropped. For example, ["  Mark ", 3, ""] becomes {"Mark"}, which also filters a
            // parameter named "mark".
            var ignoreParams = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            if (args != null && args.TryGetValue("ignore_params", out var ip) && ip.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var x in ip.EnumerateArray()) if (x.ValueKind == System.Text.Json.JsonValueKind.String && !string.IsNullOrWhiteSpace(x.GetString())) ignoreParams.Add(x.GetString().Trim());

            try
            {
                var data = MainThreadDispatcher.GetResult(app =>
                {
                    Document doc = null;
                    // The title must match exactly, and the first match wins.
                    foreach (Document d in app.Application.Documents)
                        if (target == null || d.Title == target) { doc = d; break; }
                    // A missing document is returned as data carrying "ok" = false, so the outer
                    // response still reports Success = true.
                    if (doc == null) return (object)Fail("no matching open document");

                    var types = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                    foreach (var e in new FilteredElementCollector(doc).WhereElementIsElementType())
                    {
                        if (e is FamilySymbol) continue; // system family types only — skip loadable family symbols
                        if (!(e is ElementType et)) continue;
                        var cat = et.Category;
                        if (cat == null || cat.CategoryType != CategoryType.Model) continue; // model categories only

                        var entries = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                        try
                        {
                            foreach (Parameter par in et.GetOrderedParameters())
                            {
                                if (par?.Definition == null) continue;
                                var pname = par.Definition.Name;
                                if (ignoreParams.Contains(pname)) continue;
                                bool isShared = false; string guid = null;
                                // If reading IsShared or GUID throws, the entry keeps is_shared =
                                // false and guid = null.
                                try { isShared = par.IsShared; if (isShared) guid = par.GUID.ToString(); } catch { }
                                string value = null;
                                try
                                {
                                    // ElementId parameters show the referenced element's name, or
                                    // null if the id is invalid or the element is gone. Other
                                    // parameters prefer the formatted value string, then the raw
                                    // string. An Integer parameter with neither falls back to its
                                    // number, e.g. "1".
                                    if (par.StorageType == StorageType.ElementId)
                                    {
                                        var eid = par.AsElementId();
                                        value = eid != null && eid != ElementId.InvalidElementId ? doc.GetElement(eid)?.Name : null;
                                    }
                                    else { value = par.AsValueString() ?? par.AsString(); if (value == null && par.StorageType == StorageType.Integer) value = par.AsInteger().ToString(); }
                                }
                                catch { }
                                // IsReadOnly and SafeSpec are read outside the inner try. A throw
                                // here jumps to the outer catch, ending this type's list at the
                                // entries already added.
                                entries.Add(new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["name"] = pname, ["is_shared"] = isShared, ["guid"] = guid,
                                    ["spec"] = SafeSpec(par), ["is_instance"] = false, ["value"] = value,
                                    ["read_only"] = par.IsReadOnly,
                                });
                            }
                        }
                        catch { /* keep whatever params were read */ }
                        // This also drops types whose every parameter was in the ignore list.
                        if (entries.Count == 0) continue; // skip types exposing no params
                        types.Add(new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["element_id"] = RevitIdUtil.Fid(e.Id), ["type_name"] = e.Name, ["category"] = cat.Name,
                            ["params"] = entries,
                        });
                    }
                    return (object)new System.Collections.Generic.Dictionary<string, object?>
                    {
                        ["document"] = doc.Title, ["type_count"] = types.Count, ["types"] = types,
                    };
                }, 590_000);

                // Data may be the Fail dictionary from the lambda, not the type listing.
                return new CommandResponse { Success = true, Data = data };
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when present, so a wrapped failure
                // reports its cause.
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        private static string SafeSpec(Parameter par)
        {
            // Returns null instead of throwing when the definition has no readable data type.
            try { return par.Definition.GetDataType().TypeId; } catch { return null; }
        }
        private static System.Collections.Generic.Dictionary<string, object?> Fail(string msg) =>
            new System.Collections.Generic.Dictionary<string, object?> { ["error"] = msg, ["ok"] = false };

        /// <summary>
        /// Returns the string as stored, without trimming, or null when the key is absent, not a
        /// JSON string, or blank.
        /// </summary>
        private static string GetString(System.Collections.Generic.Dictionary<string, System.Text.Json.JsonElement> p, string key)
        {
            if (p != null && p.TryGetValue(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                var s = v.GetString(); return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            return null;
        }
    }
}
