/*
 * Connects branch elements to existing mains in an open Revit project, handling a batch of
 * requested connections in one call. ConnectToPipe checks the parameters and then works on Revit's
 * main thread. For each connection it builds a plan with PlanAftakking and warns when two
 * connections in the same call sit close together on the same main family. Unless dry_run is off,
 * it carries the plan out with ExecuteAftakking. The familie map is shared with both helpers and
 * links element ids to set instances, which Familie creates on demand. WallFace projects a point
 * onto the nearest planar side face of a wall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// Aansluiten op een bestaand hoofd — model (aftakken, T-stukken).
/// </summary>
public static partial class MepModelHandlers
{
    public static CommandResponse ConnectToPipe(CommandRequest request)
    {
        var p = request.Params;
        string? target = HandlerUtil.Str(p, "target_document");
        // dry_run defaults to true, so the model only changes when the caller explicitly passes
        // false.
        bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
        if (target == null) return Err("target_document is verplicht");

        // Each element is cloned so it stays usable after the request's JsonDocument is gone,
        // because it is read later inside the main-thread delegate.
        var conIn = HandlerUtil.Arr(p, "connections").Select(r => r.Clone()).ToList();
        if (conIn.Count == 0)
            return Err("connections:[{branch_id, main_id, branch_end?, mode?, extend?}] is verplicht");
        // Falls back to 150 mm when the key is absent or NumEl yields null.
        double minFitMm = p != null && p.TryGetValue("min_fitting_distance_mm", out var minFitEl)
            ? NumEl(minFitEl) ?? 150d : 150d;
        if (minFitMm < 0) return Err("min_fitting_distance_mm moet >= 0 zijn");

        try
        {
            object result = MainThreadDispatcher.GetResult<object>(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc == null) return Fail("target_document '" + target + "' is niet open");
                if (doc.IsFamilyDocument) return Fail("target_document is een familiedocument");
                if (!dryRun && doc.IsReadOnly) return Fail("target_document is alleen-lezen");
                // IsModifiable is true while a transaction is already open, and the execution path
                // needs to run its own.
                if (!dryRun && doc.IsModifiable) return Fail("er staat al een transactie open in target_document");

                using var dialog = new DialogSwallowScope(app);
                dialog.Context = "connect_to_pipe";
                var global = new List<string>();
                var allMsgs = new List<string>();
                var results = new List<Dictionary<string, object?>>();
                var familie = new Dictionary<long, HashSet<long>>();
                // Holds the family set, connection point Q and index of every planned connection,
                // for the spacing check against later entries.
                var eerdere = new List<(HashSet<long> fam, XYZ Q, int i)>();

                int nTap = 0, nTee = 0, nWye = 0;
                for (int i = 0; i < conIn.Count; i++)
                {
                    var c = conIn[i];
                    var fouten = new List<string>();
                    var waarschuwingen = new List<string>();
                    var meldingen = new List<string>();

                    // Status starts as geweigerd, so every early continue leaves the entry marked
                    // as rejected unless it is overwritten later.
                    var r = new Dictionary<string, object?>
                    {
                        ["index"] = i,
                        ["status"] = "geweigerd",
                        ["fouten"] = fouten,
                        ["waarschuwingen"] = waarschuwingen,
                        ["meldingen"] = meldingen,
                    };
                    results.Add(r);
                    // Tags the dialog scope with the current index, so swallowed dialogs can be
                    // traced to the connection that caused them.
                    dialog.Context = "connect_to_pipe #" + i;

                    try
                    {
                        var plan = PlanAftakking(doc, c, familie, minFitMm / MM, r, fouten, waarschuwingen);
                        if (plan == null) { r["status"] = "geweigerd"; continue; }


                        var fam = Familie(familie, plan.MainId!.Value);
                        foreach (var eerder in eerdere)
                        {
                            if (!ReferenceEquals(eerder.fam, fam)) continue;
                            // Skips earlier points whose distance along the main's direction D is
                            // at least the minimum. For example, with a 150 mm minimum, points 100
                            // mm apart along D go on to the next test.
                            if (Math.Abs((eerder.Q - plan.Q).DotProduct(plan.D)) >= minFitMm / MM) continue;
                            // Warns only when the points are also within 1.0 internal unit (one
                            // foot) in straight-line distance.
                            if (eerder.Q.DistanceTo(plan.Q) < 1.0)
                                waarschuwingen.Add($"ligt {R(Math.Abs((eerder.Q - plan.Q).DotProduct(plan.D)) * MM)} mm van het aansluitpunt van verbinding #{eerder.i} in deze aanroep" + (dryRun ? " (bij uitvoeren wordt deze geweigerd)" : ""));
                        }
                        // The plan is recorded even after a warning, so later connections are
                        // checked against it too.
                        eerdere.Add((fam, plan.Q, i));

                        if (dryRun)
                        {
                            r["status"] = "plan";
                            continue;
                        }

                        bool ok = ExecuteAftakking(doc, plan, i, r, fouten, meldingen, familie);
                        r["status"] = ok ? "verbonden" : "mislukt";
                        // mode_gebruikt is written into r by ExecuteAftakking; only successful
                        // connections are counted.
                        if (ok && (string?)r["mode_gebruikt"] == "tap") nTap++;
                        if (ok && (string?)r["mode_gebruikt"] == "tee") nTee++;
                        if (ok && (string?)r["mode_gebruikt"] == "wye") nWye++;
                    }
                    catch (Exception e)
                    {
                        fouten.Add(e.Message);
                        // An exception counts as a rejection in a dry run and as a failure during
                        // execution.
                        r["status"] = dryRun ? "geweigerd" : "mislukt";
                    }
                    finally
                    {
                        // Runs on every path, including continue and exceptions, so no
                        // connection's messages are lost.
                        allMsgs.AddRange(meldingen);
                    }
                }

                if (dryRun)
                    global.Add("dry_run: niets gewijzigd; status plan = wat er zou gebeuren (methode, mode, projectiepunt, verlenging)");
                global.Add("mm, interne coördinaten, z absoluut. afstand_mm = open einde tot de hartlijn van de hoofdleiding");
                global.Add("auto: tap als een van beide leidingtypes een tap-regel heeft en de aftakking kleiner is; anders, of als Revit de tap weigert, een T-stuk");
                var data = new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["dry_run"] = dryRun,
                    ["gevraagd"] = conIn.Count,
                    ["tellers"] = results.GroupBy(r => (string?)r["status"] ?? "?").ToDictionary(g => g.Key, g => g.Count()),
                    ["fittings"] = new Dictionary<string, int> { ["tap"] = nTap, ["tee"] = nTee, ["wye"] = nWye },
                    ["results"] = results,
                    ["failure_meldingen"] = allMsgs.Take(100).ToList(),
                    ["notes"] = global,
                };
                dialog.WriteTo(data);
                return data;
            }, 590_000);
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception e)
        {
            // Prefers the inner exception's message, since a dispatcher exception may wrap the
            // real cause.
            return new CommandResponse { Success = false,
                Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
        }
    }

    /// <summary>
    /// Gathers the planar exterior and interior side faces. With "auto" every face is a candidate;
    /// otherwise only faces with the matching side name are. Picks the face whose plane is nearest
    /// to raw and drops raw perpendicularly onto it. Example: planes 0.3 and 0.5 away give the
    /// first face, and q = raw − 0.3·normal.
    /// </summary>
    static (Reference Ref, XYZ Q, string Kant, string? Fout) WallFace(Wall wall, XYZ raw, string keuze)
    {
        var faces = new List<(Reference Ref, PlanarFace P, string Kant)>();
        foreach (var (soort, kant) in new[] { (ShellLayerType.Exterior, "exterior"), (ShellLayerType.Interior, "interior") })
        {
            IList<Reference> refs;
            // If one side cannot be read, that side is skipped and the other is still tried.
            try { refs = HostObjectUtils.GetSideFaces(wall, soort); }
            catch { continue; }

            foreach (var r in refs)
            {
                try
                {
                    if (wall.GetGeometryObjectFromReference(r) is PlanarFace f)
                        faces.Add((r, f, kant));
                }
                catch { }
            }
        }
        if (faces.Count == 0)
            return (null, null, null, "geen vlak zijvlak van de wand gevonden (HostObjectUtils.GetSideFaces)");

        var kandidaten = keuze == "auto" ? faces : faces.Where(k => k.Kant == keuze).ToList();
        if (kandidaten.Count == 0)
            return (null, null, null, "geen " + keuze + "-zijvlak gevonden");

        var beste = kandidaten.OrderBy(k => Math.Abs((raw - k.P.Origin).DotProduct(k.P.FaceNormal))).First();
        var normaal = beste.P.FaceNormal;
        var q = raw - normaal * ((raw - beste.P.Origin).DotProduct(normaal));
        return (beste.Ref, q, beste.Kant, null);
    }

    static HashSet<long> Familie(Dictionary<long, HashSet<long>> familie, long id)
    {
        if (!familie.TryGetValue(id, out var fam)) { fam = new HashSet<long> { id }; familie[id] = fam; }
        return fam;
    }
}
