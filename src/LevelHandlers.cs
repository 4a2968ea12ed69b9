/*
 * Lists the levels of an open document, giving each level's elevation in feet and in metres, its
 * building-story flag, its type name and all its parameters as text. GetLevels collects them on
 * Revit's main thread through MainThreadDispatcher.GetResult and then sorts them by elevation.
 * GetString reads the optional document title from the request, and Fail builds the reply for a
 * missing document.
 */
using System;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    public static class LevelHandlers
    {
        // Params: target_document (optional). Returns levels sorted by elevation (feet).
        public static CommandResponse GetLevels(CommandRequest request)
        {
            var p = request.Params;
            // GetString returns null for a missing, non-string or blank value, and a null target
            // makes the loop below take the first open document.
            string target = GetString(p, "target_document");
            try
            {
                var result = MainThreadDispatcher.GetResult(app =>
                {
                    Document doc = null;
                    foreach (Document d in app.Application.Documents)
                    {
                        // Titles are compared exactly and case-sensitively, and the first match
                        // wins.
                        if (target == null || d.Title == target) { doc = d; break; }
                    }
                    // The failure travels as data, so the response still has Success = true, with
                    // ok = false inside Data.
                    if (doc == null) return Fail("no matching open document");
                    var levels = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                    foreach (Level lvl in new FilteredElementCollector(doc).OfClass(typeof(Level)))
                    {
                        bool? bs = null;
                        // building_story stays null when the parameter is absent or cannot be
                        // read; otherwise a stored integer of 1 means true and any other value
                        // false.
                        try { Parameter bsp = lvl.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY); if (bsp != null) bs = bsp.AsInteger() == 1; } catch { }
                        string typeName = null;
                        try { typeName = doc.GetElement(lvl.GetTypeId())?.Name; } catch { }
                        // Alle instance-parameters van dit niveau (naam + weergegeven waarde).
                        var prms = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                        try
                        {
                            foreach (Parameter par in lvl.GetOrderedParameters())
                            {
                                if (par?.Definition == null) continue;
                                string val = null;
                                try
                                {
                                    // The formatted value with units comes first, then the stored
                                    // string; an integer with neither falls back to its number,
                                    // and any other value stays null.
                                    val = par.AsValueString() ?? par.AsString();
                                    if (val == null && par.StorageType == StorageType.Integer)
                                        val = par.AsInteger().ToString();
                                }
                                catch { }
                                prms.Add(new System.Collections.Generic.Dictionary<string, object>
                                {
                                    ["name"] = par.Definition.Name,
                                    ["value"] = val
                                });
                            }
                        }
                        catch { }

                        // elevation_m converts feet to metres and rounds to four places, so 10 ft
                        // gives 3.048.
                        levels.Add(new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["element_id"] = RevitIdUtil.Fid(lvl.Id),
                            ["name"] = lvl.Name,
                            ["elevation"] = lvl.Elevation,         // feet
                            ["elevation_m"] = Math.Round(lvl.Elevation * 0.3048, 4),
                            ["building_story"] = bs,
                            ["type_name"] = typeName,
                            ["params"] = prms
                        });
                    }
                    // The sort unboxes the elevation entry as a double, so that entry must keep
                    // holding a double for the cast to succeed.
                    levels.Sort((a, b) => ((double)a["elevation"]).CompareTo((double)b["elevation"]));
                    return new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["document"] = doc.Title,
                        ["level_count"] = levels.Count,
                        ["levels"] = levels
                    };
                }, 120000);
                return new CommandResponse { Success = true, Data = result };
            }
            catch (System.Exception ex)
            {
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        private static System.Collections.Generic.Dictionary<string, object> Fail(string msg)
            => new System.Collections.Generic.Dictionary<string, object> { ["error"] = msg, ["ok"] = false };

        private static string GetString(System.Collections.Generic.Dictionary<string, JsonElement> p, string key)
        {
            if (p != null && p.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            return null;
        }
    }
}
