// create_room: plaatst een room op een level in een fase. Het punt geeft de omsluiting
// — de engine plaatst de room waar wanden dat punt omringen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public static class RoomHandlers
{
    /// <summary>
    /// Revit stores lengths in feet, so millimetre input is divided by 304.8 and internal values
    /// are multiplied by it. For example, 3048 mm becomes 10 ft.
    /// </summary>
    private const double MM = 304.8;

    /// <summary>
    /// Validates the request on the calling thread, then runs all Revit work through
    /// MainThreadDispatcher. Problems found inside Revit come back as payloads with ok=false. Only
    /// missing input and thrown exceptions give Success=false.
    /// </summary>
    public static CommandResponse CreateRoom(CommandRequest request)
    {
        var p = request.Params;
        var target = HandlerUtil.Str(p, "target_document");
        var levelName = HandlerUtil.Str(p, "level");
        var number = HandlerUtil.Str(p, "number");
        var name = HandlerUtil.Str(p, "name");
        var phaseName = HandlerUtil.Str(p, "phase");
        var upperName = HandlerUtil.Str(p, "upper_limit");
        // dry_run defaults to true, so nothing is kept unless the caller passes false explicitly.
        var dryRun = HandlerUtil.Bool(p, "dry_run", true);

        if (target == null || levelName == null || number == null || name == null)
            return Err("target_document, level, number en name zijn verplicht");
        // Only the first two entries are used as x and y. Each may be a JSON number or a numeric
        // string, so ["1500", 2000] gives 1500 and 2000.
        var pt = HandlerUtil.Arr(p, "point_mm").Select(NumEl).ToList();
        if (pt.Count < 2 || !pt[0].HasValue || !pt[1].HasValue)
            return Err("point_mm [x, y] is verplicht");
        double? limitOffset = TopNum(p, "limit_offset_mm");
        double? baseOffset = TopNum(p, "base_offset_mm");
        var extra = new List<(string, JsonElement)>();
        // Extra parameters are kept as raw JSON pairs. They are applied to the new room later and
        // read back by Lees under the same names.
        if (p != null && p.TryGetValue("parameters", out var pe) && pe.ValueKind == JsonValueKind.Object)
            foreach (var prop in pe.EnumerateObject()) extra.Add((prop.Name, prop.Value));

        try
        {
            var payload = MainThreadDispatcher.GetResult<object>(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc == null) return Fail($"target_document '{target}' is niet open");
                if (doc.IsFamilyDocument) return Fail("target_document is een familiedocument");
                if (!dryRun && doc.IsReadOnly) return Fail("target_document is alleen-lezen");
                // A modifiable document already has an open transaction, and a new Transaction
                // could not start on top of it.
                if (doc.IsModifiable)
                    return Fail("er staat al een transactie open in target_document");
                var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
                var level = FindLevel(levels, levelName, out var lerr);
                if (level == null) return Fail(lerr!);
                Level? upper = null;
                if (upperName != null)
                {
                    upper = FindLevel(levels, upperName, out var uerr);
                    if (upper == null) return Fail(uerr!);
                }
                var phases = doc.Phases.Cast<Phase>().ToList();
                // With no phase given, the last phase in doc.Phases is used. A named phase is
                // matched case-insensitively. If nothing matches, the error lists the phases that
                // exist.
                var phase = phaseName == null
                    ? phases.LastOrDefault()
                    : phases.FirstOrDefault(f => f.Name.Equals(phaseName, StringComparison.OrdinalIgnoreCase));
                if (phase == null)
                    return Fail($"fase '{phaseName}' niet gevonden (wel: {string.Join(", ", phases.Select(f => f.Name))})");

                // idempotentie op de natuurlijke sleutel (fase + nummer)
                var bestaat = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                    .OfType<Room>().Where(r => r.Number == number
                        && r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() == phase.Id)
                    .ToList();
                // An existing room with the same number in the same phase counts as already
                // created. It is returned unchanged with status bestaat_al. Because no point is
                // passed to Lees, punt_in_room is null here.
                if (bestaat.Count > 0)
                    return new Dictionary<string, object?>
                    {
                        ["document"] = doc.Title, ["dry_run"] = dryRun,
                        ["status"] = "bestaat_al", ["room"] = Lees(doc, bestaat[0], null, extra),
                        ["notes"] = new List<string> { $"in fase {phase.Name} bestaat al een room met nummer {number}; niets gewijzigd" },
                    };

                // The test point is placed one foot above the level elevation, so the height check
                // in IsPointInRoom falls inside the room. For example, [3048, 6096] on a level at
                // elevation 0 becomes (10, 20, 1).
                var punt = new XYZ(pt[0]!.Value / MM, pt[1]!.Value / MM, level.Elevation + 1.0);
                var meldingen = new List<string>();
                var notities = new List<string>();
                // The preprocessor writes warnings and errors into meldingen, which is returned to
                // the caller.
                var preprocessor = new StilleFailures(meldingen);

                Dictionary<string, object?>? gemaakt = null;
                var vrije = new List<Dictionary<string, object>>();
                string result;
                using (var tx = new Transaction(doc, $"create_room {number}"))
                {
                    // Failures are handled without a modal dialog. After a rollback they are
                    // cleared, so hard errors roll the transaction back quietly.
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(preprocessor);
                    opts.SetClearAfterRollback(true);
                    opts.SetForcedModalHandling(false);
                    tx.SetFailureHandlingOptions(opts);
                    if (tx.Start() != TransactionStatus.Started)
                        return Fail("transactie kon niet starten");
                    try
                    {
                        // Creates an unplaced room first. It is placed into a circuit later with
                        // NewRoom(inv, pc). Regenerating before the topology is read makes the
                        // plan topology reflect the current model.
                        var inv = doc.Create.NewRoom(phase);
                        doc.Regenerate();
                        var topo = doc.get_PlanTopology(level, phase);
                        // elk vrij (nog onbewoond) gebied op dit level waarvan een punt
                        // erbínnen valt — dat is wat het datacontract bedoelt met "punt binnen"
                        var geplaatst = false;
                        foreach (PlanCircuit pc in topo.Circuits)
                        {
                            // Circuits that already hold a room are skipped, so an occupied area
                            // can never be the target.
                            if (pc.IsRoomLocated) continue;
                            XYZ? binnen = null;
                            // GetPointInside can throw; punt_binnen_mm is then null. Coordinates
                            // are converted from feet to mm, so U = 10 becomes 3048.
                            try { var uv = pc.GetPointInside(); binnen = new XYZ(uv.U, uv.V, 0); } catch { }
                            // The list stops at the matching circuit. It is complete only when no
                            // circuit matches, which is the one case where it is returned.
                            vrije.Add(new Dictionary<string, object>
                            {
                                ["oppervlak_m2"] = Math.Round(pc.Area * 0.09290304, 2),
                                ["punt_binnen_mm"] = binnen == null
                                    ? null : new[] { Math.Round(binnen.X * MM), Math.Round(binnen.Y * MM) },
                            });
                            // de room in een subtransactie in dit gebied plaatsen en kijken of het
                            // punt erin valt; zo niet, dan wordt de poging teruggedraaid
                            using var sandbox = new SubTransaction(doc);
                            // Each try runs in its own SubTransaction. A placement that misses the
                            // point is rolled back, so the next circuit starts from the unplaced
                            // room again.
                            sandbox.Start();
                            Room? probeer = null;
                            try { probeer = doc.Create.NewRoom(inv, pc); doc.Regenerate(); } catch { }
                            if (probeer != null && probeer.IsPointInRoom(punt))
                            {
                                sandbox.Commit();
                                // From here on inv refers to the placed room returned by NewRoom.
                                inv = probeer;
                                geplaatst = true;
                                break;
                            }
                            sandbox.RollBack();
                        }
                        if (!geplaatst)
                        {
                            // zeg het, en laat zien wat er wél vrij is
                            tx.RollBack();
                            return new Dictionary<string, object?>
                            {
                                ["ok"] = false, ["document"] = doc.Title, ["dry_run"] = dryRun,
                                ["error"] = $"geen vrij omsloten gebied op level {level.Name} (fase {phase.Name}) dat punt [{pt[0]}, {pt[1]}] bevat",
                                ["vrije_gebieden"] = vrije,
                                ["notes"] = new List<string>
                                {
                                    "een gebied met al een room telt niet als vrij; controleer de room bounding van wanden en links",
                                },
                            };
                        }
                        inv.Number = number;
                        inv.Name = name;
                        if (upper != null)
                            inv.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL)?.Set(upper.Id);
                        if (limitOffset.HasValue)
                            inv.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.Set(limitOffset.Value / MM);
                        if (baseOffset.HasValue)
                            inv.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.Set(baseOffset.Value / MM);
                        foreach (var (pname, pval) in extra)
                        {
                            var param = inv.LookupParameter(pname);
                            if (param == null) { notities.Add($"parameter '{pname}' bestaat niet op de room"); continue; }
                            if (param.IsReadOnly) { notities.Add($"parameter '{pname}' is alleen-lezen"); continue; }
                            // String parameters receive the raw text. Other storage types go
                            // through SetValueString, which parses the text as a display value. A
                            // JSON 12.5 arrives as "12.5".
                            var ok = param.StorageType == StorageType.String
                                ? param.Set(Raw(pval))
                                : param.SetValueString(Raw(pval));
                            // A failed parameter only adds a note and does not stop the room from
                            // being created.
                            if (!ok) notities.Add($"parameter '{pname}': Set gaf false voor '{Raw(pval)}'");
                        }
                        // Regenerating makes area and derived values reflect the parameters just
                        // set before Lees reads them.
                        doc.Regenerate();
                        gemaakt = Lees(doc, inv, punt, extra);
                        if (dryRun)
                        {
                            // The room is read before the rollback, so the dry-run result
                            // describes a room that no longer exists afterwards.
                            tx.RollBack();
                            result = "zou_plaatsen";
                        }
                        else
                        {
                            // The preprocessor can turn hard errors into a rollback during Commit.
                            // The status is then not Committed and the result reads niet_gecommit.
                            var status = tx.Commit();
                            result = status == TransactionStatus.Committed ? "geplaatst" : $"niet_gecommit ({status})";
                            if (status == TransactionStatus.Committed)
                            {
                                // The room is looked up again after the commit, using the id Lees
                                // stored as a boxed long, so the result reflects the committed
                                // state.
                                var opgeslagen = doc.GetElement(new ElementId((long)gemaakt!["id"]!)) as Room;
                                gemaakt = opgeslagen == null ? null : Lees(doc, opgeslagen, punt, extra);
                                if (opgeslagen == null) result = "na commit niet gevonden";
                            }
                        }
                    }
                    finally
                    {
                        // Any path that leaves the transaction open, such as an exception, is
                        // rolled back here. Errors raised by that rollback are swallowed.
                        try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                    }
                }
                if (dryRun)
                    notities.Add("dry_run: teruggedraaid; room is wat er zou ontstaan (id is dan niet blijvend)");
                // ok is true only for geplaatst and zou_plaatsen. A failed commit or a room
                // missing after the commit gives false.
                return new Dictionary<string, object?>
                {
                    ["ok"] = result == "geplaatst" || result == "zou_plaatsen",
                    ["document"] = doc.Title, ["dry_run"] = dryRun,
                    ["status"] = result, ["room"] = gemaakt,
                    ["meldingen"] = meldingen, ["notes"] = notities,
                };
            }, 300000);
            // Success only means the dispatch finished; the payload's ok field carries the
            // outcome.
            return new CommandResponse { Success = true, Data = payload };
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when there is one, since the dispatched
            // call can wrap the real error.
            return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" };
        }
    }

    /// <summary>
    /// Builds a snapshot of a room with lengths in mm and area in m², rounded. An area that cannot
    /// be read counts as 0. Every extra parameter name is echoed back, with null when the room
    /// lacks it.
    /// </summary>
    private static Dictionary<string, object?> Lees(Document doc, Room r, XYZ? punt, List<(string, JsonElement)> extra)
    {
        double area = 0;
        try { area = r.Area; } catch { }
        var par = new Dictionary<string, object?>();
        foreach (var (pname, _) in extra)
        {
            var param = r.LookupParameter(pname);
            par[pname] = param == null ? null
                : (param.StorageType == StorageType.String ? param.AsString() : param.AsValueString());
        }
        return new Dictionary<string, object?>
        {
            ["id"] = r.Id.Value, ["unique_id"] = r.UniqueId,
            ["number"] = r.Number, ["name"] = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
            ["level"] = r.Level?.Name,
            ["phase"] = doc.GetElement(r.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() ?? ElementId.InvalidElementId)?.Name,
            ["upper_limit"] = doc.GetElement(r.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL)?.AsElementId() ?? ElementId.InvalidElementId)?.Name,
            ["limit_offset_mm"] = Math.Round((r.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET)?.AsDouble() ?? 0) * MM, 1),
            ["base_offset_mm"] = Math.Round((r.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET)?.AsDouble() ?? 0) * MM, 1),
            ["area_m2"] = Math.Round(area * 0.09290304, 2),
            ["omsloten"] = r.Location is LocationPoint && area > 1e-9,
            ["punt_in_room"] = punt == null ? null : r.IsPointInRoom(punt),
            ["location_point_mm"] = r.Location is LocationPoint lp
                ? new[] { Math.Round(lp.Point.X * MM, 1), Math.Round(lp.Point.Y * MM, 1), Math.Round(lp.Point.Z * MM, 1) } : null,
            ["parameters"] = par,
        };
    }

    /// <summary>
    /// An exact, case-sensitive match wins first. A case-insensitive match is used only when
    /// exactly one exists, so "level 1" against "Level 1" and "LEVEL 1" is an error. The error
    /// lists up to 20 levels by elevation.
    /// </summary>
    private static Level? FindLevel(List<Level> levels, string name, out string? err)
    {
        err = null;
        var exact = levels.FirstOrDefault(l => l.Name == name);
        if (exact != null) return exact;
        var folded = levels.Where(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (folded.Count == 1) return folded[0];
        err = $"level '{name}' niet gevonden (wel: {string.Join(", ", levels.OrderBy(l => l.Elevation).Select(l => l.Name).Take(20))})";
        return null;
    }

    private static double? NumEl(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number) return el.GetDouble();
        // Parsing uses the invariant culture, so "1.5" gives 1.5. The Float style does not allow
        // thousands separators, so "1,5" gives null, as does any other JSON kind.
        if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        return null;
    }
    private static double? TopNum(Dictionary<string, JsonElement>? p, string key)
    {
        // A missing dictionary or key gives null, which callers read as "leave unchanged".
        if (p == null || !p.TryGetValue(key, out var el)) return null;
        return NumEl(el);
    }
    /// <summary>
    /// Strings are unquoted and anything else keeps its JSON text, so true becomes "true".
    /// </summary>
    private static string Raw(JsonElement v) => v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();
    private static Dictionary<string, object?> Fail(string msg) =>
        new() { ["error"] = msg, ["ok"] = false };
    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };

    /// <summary>
    /// Records every failure message in the caller's list. Warnings are deleted so they do not
    /// block the transaction. Any other severity, including one that cannot be read, forces
    /// ProceedWithRollBack. Otherwise processing continues.
    /// </summary>
    private sealed class StilleFailures : IFailuresPreprocessor
    {
        private readonly List<string> _m;
        public StilleFailures(List<string> m) { _m = m; }
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            bool hard = false;
            foreach (var msg in fa.GetFailureMessages())
            {
                string d; try { d = msg.GetDescriptionText(); } catch { d = "?"; }
                FailureSeverity sev; try { sev = msg.GetSeverity(); } catch { sev = FailureSeverity.Error; }
                if (sev == FailureSeverity.Warning)
                {
                    _m.Add("warning: " + d);
                    try { fa.DeleteWarning(msg); } catch { }
                    continue;
                }
                _m.Add("error: " + d);
                hard = true;
            }
            return hard ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }
}
