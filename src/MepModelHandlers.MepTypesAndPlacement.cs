/*
 * Serves two agent commands against an open Revit project. ListMepTypes does a single dispatcher
 * call that reads pipe, duct, system, cable-tray, level and loaded-family types and flattens them
 * into nested dictionaries. Its helpers turn each risky Revit read into a null, a default value or
 * a note, so one unreadable property does not fail the whole listing. PlaceFamilyInstances only
 * validates the request and hands copies of its items to PlaceFamilyInstancesHandler, with dry run
 * as the default. The remaining helpers look up levels, read back a placed instance's location and
 * build names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    /// <summary>
    /// MEP-modelatuur voor het tekenmodel: MEP-typen opvragen en onderdelen (FamilyInstance) plaatsen.
    /// Dry-run als default bij alles dat iets plaatst.
    /// </summary>
    public static partial class MepModelHandlers
    {
        // ------- mep.list_types — wat kan hier geplaatst worden -------

        public static CommandResponse ListMepTypes(CommandRequest request)
        {
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            // Validation happens before dispatching, so a missing target never reaches the
            // dispatcher.
            if (target == null) return Err("target_document is verplicht");

            try
            {
                // The lambda receives app, and whatever it returns, including a Fail result,
                // becomes Data of a successful response. Only exceptions reach the catch below.
                var data = MainThreadDispatcher.GetResult<object>(app =>
                {
                    var doc = HandlerUtil.FindDoc(app, target);
                    if (doc == null) return Fail($"target_document '{target}' is niet open");
                    if (doc.IsFamilyDocument) return Fail("target_document is een familiedocument");

                    var notes = new List<string>();

                    var pipes = Collect<PipeType>(doc).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(t => CurveTypeRow(doc, t)).ToList();

                    var rond = new List<Dictionary<string, object>>();
                    var rechthoekig = new List<Dictionary<string, object>>();
                    var ovaal = new List<Dictionary<string, object>>();
                    // A duct type has exactly one profile, so each row lands in one of the three
                    // lists. Any shape other than round, rectangular or oval, including Invalid
                    // from DuctShape, goes to the default branch.
                    foreach (var t in Collect<DuctType>(doc).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        var row = CurveTypeRow(doc, t);
                        switch (DuctShape(t))
                        {
                            case ConnectorProfileType.Round: rond.Add(row); break;
                            case ConnectorProfileType.Rectangular: rechthoekig.Add(row); break;
                            case ConnectorProfileType.Oval: ovaal.Add(row); break;
                            default:
                                // This overwrites the shape text that CurveTypeRow already set
                                // from DuctShape. The type is filed under rectangular and
                                // explained in notes, so it still appears in the output.
                                row["shape"] = "onbekend";
                                rechthoekig.Add(row);
                                notes.Add($"DuctType '{t.Name}': vorm onbekend, bij rechthoekig gezet");
                                break;
                        }
                    }

                    var pipingSystems = Collect<PipingSystemType>(doc).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(t => SystemTypeRow(t, t.SystemClassification)).ToList();
                    var mechSystems = Collect<MechanicalSystemType>(doc).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(t => SystemTypeRow(t, t.SystemClassification)).ToList();
                    var cableTrays = Collect<CableTrayType>(doc).OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(t => (object)new Dictionary<string, object>
                        {
                            ["id"] = t.Id.Value, ["name"] = t.Name, ["family_name"] = SafeFamilyName(t),
                        }).ToList();

                    // Levels are sorted by elevation, lowest first, not by name.
                    var levels = Collect<Level>(doc).OrderBy(l => l.Elevation)
                        .Select(l => (object)new Dictionary<string, object>
                        {
                            ["id"] = l.Id.Value, ["name"] = l.Name,
                            ["elevation_mm"] = R(l.Elevation * MM),
                            ["project_elevation_mm"] = R(l.ProjectElevation * MM),
                        }).ToList();

                    // Plaatsbare families per categorie: alleen families die in dit model
                    // geladen zijn (FamilySymbol in het model).
                    var families = new Dictionary<string, object>();
                    foreach (var (catId, catName) in FamilyCats)
                    {
                        var list = new List<Dictionary<string, object>>();
                        try
                        {
                            // Grouping symbols by family id gives one row per family, with that
                            // family's types nested under it. Families are sorted by name taken
                            // from the group's first symbol.
                            foreach (var g in new FilteredElementCollector(doc).OfCategory(catId)
                                         .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                                         .GroupBy(s => s.Family.Id.Value)
                                         .OrderBy(g => g.First().Family.Name, StringComparer.OrdinalIgnoreCase))
                            {
                                var fam = g.First().Family;
                                // PlacementType returns null when the property cannot be read.
                                // Null then makes both plaatsbaar flags false.
                                var pt = PlacementType(fam);
                                list.Add(new Dictionary<string, object>
                                {
                                    ["family"] = fam.Name, ["family_id"] = fam.Id.Value,
                                    ["placement_type"] = pt?.ToString(),
                                    ["plaatsbaar"] = pt == FamilyPlacementType.OneLevelBased && !fam.IsInPlace,
                                    ["plaatsbaar_met_host"] = fam.IsInPlace ? false
                                        : (pt == FamilyPlacementType.WorkPlaneBased ? true
                                           : (pt == FamilyPlacementType.OneLevelBased ? WorkPlaneFlag(fam) : false)),
                                    ["types"] = g.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                                        .Select(s => (object)new Dictionary<string, object>
                                        {
                                            ["id"] = s.Id.Value, ["name"] = s.Name, ["active"] = s.IsActive,
                                        }).ToList(),
                                });
                            }
                        }
                        catch (Exception ex) { notes.Add($"{catName}: {ex.Message}"); }
                        // Every category in FamilyCats gets a key, even when its list is empty.
                        families[catName] = list;
                    }
                    notes.Add("plaatsbaar = placement_type OneLevelBased (zonder host). plaatsbaar_met_host "
                        + "= WorkPlaneBased (vlakgebonden) of OneLevelBased met werkvlak-vlag (null = vlag "
                        + "niet leesbaar; de read-back toetst de host); te plaatsen met "
                        + "place_family_instances en host:{height_mm, face_down}. Wand- en "
                        + "plafondgebonden (OneLevelBasedHosted) en curve-families: niet");

                    return new Dictionary<string, object>
                    {
                        ["document"] = doc.Title,
                        ["pipe_types"] = pipes,
                        ["duct_types"] = new Dictionary<string, object>
                        { ["rond"] = rond, ["rechthoekig"] = rechthoekig, ["ovaal"] = ovaal },
                        ["piping_system_types"] = pipingSystems,
                        ["mechanical_system_types"] = mechSystems,
                        ["cable_tray_types"] = cableTrays,
                        ["levels"] = levels,
                        ["families"] = families,
                        ["notes"] = notes,
                    };
                }, timeoutMs: 120_000);

                return new CommandResponse { Success = true, Data = data };
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred when present, since it usually
                // carries the real cause from inside the dispatched call.
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        private static IEnumerable<T> Collect<T>(Document doc) where T : Element =>
            new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>();

        /// <summary>
        /// Returns null instead of throwing, so a type whose family name cannot be read still gets
        /// a row.
        /// </summary>
        private static string? SafeFamilyName(ElementType t)
        {
            try { return t.FamilyName; } catch { return null; }
        }

        private static FamilyPlacementType? PlacementType(Family fam)
        {
            try { return fam.FamilyPlacementType; } catch { return null; }
        }

        /// <summary>
        /// Taalvrije werkvlak-detectie via de parameter met BIP-id -1012833.
        /// Null = niet te bepalen; de read-back toetst de daadwerkelijke host.
        /// </summary>
        private static bool? WorkPlaneFlag(Family fam)
        {
            try
            {
                // The result is tri-state. Integer 1 gives true and any other integer gives false.
                // A missing parameter, no value, a non-integer storage type or an exception gives
                // null.
                var p = fam.get_Parameter((BuiltInParameter)(-1012833L));
                return p != null && p.HasValue && p.StorageType == StorageType.Integer
                    ? (bool?)(p.AsInteger() == 1)
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Vorm van het kanaaltype; Invalid = onbekend.
        /// </summary>
        private static ConnectorProfileType DuctShape(DuctType dt)
        {
            // Invalid doubles as the marker for an unreadable shape, which ListMepTypes treats as
            // unknown.
            try { return dt.Shape; } catch { return ConnectorProfileType.Invalid; }
        }

        private static Dictionary<string, object> SystemTypeRow(MEPSystemType t, MEPSystemClassification cls)
        {
            string? abbr = null;
            // The abbreviation stays null when the parameter is missing or its read throws.
            try { abbr = t.get_Parameter((BuiltInParameter)(-1140332L))?.AsString(); }
            catch { }
            return new Dictionary<string, object>
            {
                ["id"] = t.Id.Value, ["name"] = t.Name,
                ["system_classification"] = cls.ToString(), ["abbreviation"] = abbr,
            };
        }

        private static Dictionary<string, object> CurveTypeRow(Document doc, MEPCurveType t)
        {
            var rp = new Dictionary<string, object>();
            try
            {
                var mgr = t.RoutingPreferenceManager;
                if (mgr != null)
                {
                    // Walks every rule group the enum defines except Undefined. Groups whose count
                    // cannot be read, or that have no rules, get no key in the output.
                    foreach (RoutingPreferenceRuleGroupType group in Enum.GetValues(typeof(RoutingPreferenceRuleGroupType)))
                    {
                        if (group == RoutingPreferenceRuleGroupType.Undefined) continue;
                        int n;
                        try { n = mgr.GetNumberOfRules(group); } catch { continue; }
                        if (n == 0) continue;

                        var members = new List<string>();
                        for (int i = 0; i < n; i++)
                        {
                            try
                            {
                                var eltId = mgr.GetRule(group, i).MEPPartId;
                                var el = doc.GetElement(eltId);
                                // A family symbol is shown as "Family : Type". Any other element
                                // shows its own name. "(leeg)" means the id resolved to no
                                // element, and "(?)" means reading the rule failed.
                                members.Add(el is FamilySymbol fs ? $"{fs.Family.Name} : {fs.Name}" : (el?.Name ?? "(leeg)"));
                            }
                            catch { members.Add("(?)"); }
                        }
                        rp[group.ToString()] = members;
                    }
                    try { rp["preferred_junction_type"] = mgr.PreferredJunctionType.ToString(); }
                    catch { }
                }
            }
            catch (Exception ex) { rp["fout"] = ex.Message; }
            var row = new Dictionary<string, object>
            {
                ["id"] = t.Id.Value, ["name"] = t.Name, ["family_name"] = SafeFamilyName(t), ["routing_preferences"] = rp,
                ["bocht_mogelijk"] = HasElbowRule(t),
            };
            // Only duct types carry a shape key; pipe rows leave it out.
            if (t is DuctType dt)
                row["shape"] = DuctShape(dt).ToString();
            return row;
        }

        /// <summary>
        /// Heeft dit type een bocht-routeringsregel?
        /// </summary>
        private static bool HasElbowRule(MEPCurveType t)
        {
            try
            {
                // A null manager makes the lifted comparison false, so control falls through to
                // the parameter check instead of throwing.
                if (t.RoutingPreferenceManager?.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows) > 0)
                    return true;
            }
            catch { }
            try
            {
                var p = t.get_Parameter((BuiltInParameter)(-1114110L));
                // Counts as an elbow only when the parameter stores an element id that is not
                // InvalidElementId.
                if (p != null && p.StorageType == StorageType.ElementId && p.AsElementId() != ElementId.InvalidElementId)
                    return true;
            }
            catch { }
            return false;
        }

        private static int RuleCount(MEPCurveType t, RoutingPreferenceRuleGroupType g)
        {
            // A missing manager and a read failure both count as zero rules.
            try { return t.RoutingPreferenceManager?.GetNumberOfRules(g) ?? 0; } catch { return 0; }
        }

        // ------- mep.place_family_instances -------

        public static CommandResponse PlaceFamilyInstances(CommandRequest request)
        {
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            // Dry run is the default, so nothing is placed unless dry_run is explicitly false.
            var dryRun = HandlerUtil.Bool(p, "dry_run", true);
            if (target == null) return Err("target_document is verplicht");

            var items = HandlerUtil.Arr(p, "items");
            if (items.Count == 0)
                return Err("items:[{family?, type, level, x_mm, y_mm, z_mm?, rotation_deg?, params?}] is verplicht");
            // Each item is cloned before being passed to the handler, so the handler works on its
            // own copies rather than on the request's parameters.
            var specs = items.Select(it => it.Clone()).ToList();

            try
            {
                var data = MainThreadDispatcher.GetResult(
                    app => new PlaceFamilyInstancesHandler(app, target, dryRun, specs).Run(),
                    timeoutMs: 590_000);
                return new CommandResponse { Success = true, Data = data };
            }
            catch (Exception ex)
            {
                return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
            }
        }

        private static Level? FindLevel(List<Level> levels, string name, out string? err)
        {
            err = null;
            // An exact, case-sensitive match always wins. A case-insensitive match is used only
            // when it is unique. With levels "Level 1" and "level 1", the name "LEVEL 1" matches
            // both and fails.
            var exact = levels.FirstOrDefault(l => l.Name == name);
            if (exact != null) return exact;
            var matches = levels.Where(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1) return matches[0];
            // The error message lists at most 20 level names, lowest elevation first, to help the
            // caller correct the name.
            err = $"level '{name}' niet gevonden (wel: {string.Join(", ", levels.OrderBy(l => l.Elevation).Select(l => l.Name).Take(20))})";
            return null;
        }

        private static Parameter? ElevationParam(Element el)
        {
            // Prefers the first of two parameters that is writable. If neither is writable, it
            // returns whichever exists, preferring the first. It returns null only when both are
            // absent.
            var first = el.get_Parameter((BuiltInParameter)(-1001360L));
            if (first != null && !first.IsReadOnly) return first;
            var second = el.get_Parameter((BuiltInParameter)(-1001364L));
            if (second != null && !second.IsReadOnly) return second;
            return first ?? second;
        }

        private static Dictionary<string, object?> ReadLocation(Document doc, FamilyInstance fi, Level? refLevel = null)
        {
            var loc = new Dictionary<string, object?>();
            // An explicit reference level overrides the instance's own LevelId. This changes both
            // the reported level name and the base for z_mm.
            var level = refLevel ?? doc.GetElement(fi.LevelId) as Level;
            loc["level"] = level?.Name;
            // The extra fields below, such as the element's own level, schedule level and host,
            // are read only when a reference level is given. Each read is guarded so that one
            // failure does not drop the rest.
            if (refLevel != null)
            {
                try { loc["level_id_element"] = (doc.GetElement(fi.LevelId) as Level)?.Name; }
                catch { }
                try
                {
                    var scheduleLevel = fi.get_Parameter((BuiltInParameter)(-1001365L));
                    if (scheduleLevel != null)
                        loc["schedule_level"] = (doc.GetElement(scheduleLevel.AsElementId()) as Level)?.Name;
                }
                catch { }
                try
                {
                    loc["host_id"] = fi.Host?.Id.Value;
                    loc["host_naam"] = fi.Host?.Name;
                }
                catch { }
            }
            if (fi.Location is LocationPoint lp)
            {
                loc["x_mm"] = R(lp.Point.X * MM);
                loc["y_mm"] = R(lp.Point.Y * MM);
                // z_mm is the point's Z minus the level elevation, so a point at Z 10 on a level
                // at elevation 3 reports the converted value of 7. Without a level, z_mm is null
                // while z_absoluut_mm is still filled.
                loc["z_mm"] = level != null ? (object?)R((lp.Point.Z - level.Elevation) * MM) : null;
                loc["z_absoluut_mm"] = R(lp.Point.Z * MM);
                // Rotation is converted from radians to degrees, so a rotation of π/2 gives 90.
                try { loc["rotation_deg"] = R(lp.Rotation * 180.0 / Math.PI); }
                catch { }
            }
            try { loc["hand_orientation"] = Vec(fi.HandOrientation); }
            catch { }
            try { loc["facing_orientation"] = Vec(fi.FacingOrientation); }
            catch { }
            var hp = ElevationParam(fi);
            if (hp != null)
            {
                loc["hoogte_param"] = hp.Definition?.Name;
                loc["hoogte_param_mm"] = R(hp.AsDouble() * MM);
            }
            return loc;
        }

        /// <summary>
        /// Components are rounded to four decimals, so (0.70710678, 0.70710678, 0) becomes [0.7071,
        /// 0.7071, 0].
        /// </summary>
        private static double[] Vec(XYZ v) =>
            new[] { Math.Round(v.X, 4), Math.Round(v.Y, 4), Math.Round(v.Z, 4) };

        private static string SafeRevitName(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var ch in s)
                sb.Append("\\:{}[]|;<>?`~".IndexOf(ch) >= 0 ? '-' : ch);
            return sb.ToString().Trim();
        }

        private static string HostPlaneName(Level level, double hMm, bool down) =>
            $"BF_host_{SafeRevitName(level.Name)}_{((long)Math.Round(hMm)).ToString(CultureInfo.InvariantCulture)}_{(down ? "down" : "up")}";
    }
}
