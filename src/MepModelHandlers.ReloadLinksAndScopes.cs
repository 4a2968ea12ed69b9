/*
 * Handles the reload_links command and holds small state classes for connecting branch pipes,
 * building branch geometry and capping ends. ReloadLinks reads the parameters and hands a
 * ReloadLinksCall to MainThreadDispatcher, which runs Run and returns its dictionary as the
 * response data. Run first maps each link type to the title of a document opened through one of
 * its instances. It then walks all link types sorted by name, filters them by link name or
 * document title, and loads or reloads each one, or only reports the plan in a dry run.
 * ConnectStep runs its stages in separate RunTx transactions and stops at the first failing stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public static partial class MepModelHandlers
{
    // --- reload_links: links[] op linknaam of documenttitel; zonder links alle links
    public static CommandResponse ReloadLinks(CommandRequest request)
    {
        var p = request.Params;
        string target = HandlerUtil.Str(p, "target_document");
        // dry_run defaults to true, so a request that leaves it out changes nothing and only
        // reports what it would load.
        bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
        // The check happens before dispatch, so a missing target never reaches the main thread.
        if (target == null) return Err("target_document is verplicht");
        var wanted = HandlerUtil.StrList(p, "links");
        try
        {
            // Run executes inside the dispatcher, and its result becomes Data unchanged;
            // exceptions thrown there surface in the catch below.
            var data = MainThreadDispatcher.GetResult<object>(app =>
                new ReloadLinksCall { target = target, dryRun = dryRun, wanted = wanted }.Run(app), 590000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception e)
        {
            // The inner exception's message is used when one exists, otherwise the outer message.
            return new CommandResponse { Success = false, Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
        }
    }

    private sealed partial class ReloadLinksCall
    {
        /// <summary>
        /// These fields are filled by ReloadLinks before Run is called; the defaults are dry run on
        /// and no filter.
        /// </summary>
        public string target = "";
        public bool dryRun = true;
        public List<string> wanted = new();
    }

    private sealed partial class ReloadLinksCall
    {
        internal object Run(Autodesk.Revit.UI.UIApplication app)
        {
            var doc = HandlerUtil.FindDoc(app, target);
            // DocCheck returns an error text or null; any text aborts before anything is collected
            // or loaded.
            var fout = DocCheck(doc, target, dryRun);
            if (fout != null) return Fail(fout);
            using var swallow = new DialogSwallowScope(app) { Context = "reload_link" };
            var notes = new List<string>();
            var results = new List<Dictionary<string, object?>>();
            // A type keeps the first non-null title among its instances; a null entry stays open
            // for a later instance. Example: type 7 has an unloaded instance (null) and then one
            // whose link document is titled Model A, so the entry ends as Model A.
            var ldOpenPerType = new Dictionary<long, string?>();
            foreach (var li in Collect<RevitLinkInstance>(doc))
            {
                try
                {
                    var tid = li.GetTypeId().Value;
                    if (!ldOpenPerType.ContainsKey(tid) || ldOpenPerType[tid] == null)
                        ldOpenPerType[tid] = li.GetLinkDocument()?.Title;
                }
                catch { /* geen open ld */ }
            }
            // Sorting by name fixes the order of the results and of their index values.
            var alle = Collect<RevitLinkType>(doc).OrderBy(t => t.Name).ToList();
            var gevonden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int idx = 0;
            foreach (var t in alle)
            {
                var naam = t.Name;
                ldOpenPerType.TryGetValue(t.Id.Value, out var ldTitle);
                // Filter op linknaam EN documenttitel.
                var match = wanted.Count == 0 ? naam : wanted.FirstOrDefault(w =>
                    string.Equals(WithoutRvt(w), WithoutRvt(naam), StringComparison.OrdinalIgnoreCase) ||
                    (ldTitle != null && string.Equals(WithoutRvt(w), WithoutRvt(ldTitle), StringComparison.OrdinalIgnoreCase)));
                if (match == null) continue;
                gevonden.Add(match);
                var isNested = false;
                // If reading IsNestedLink throws, the link is treated as not nested.
                try { isNested = t.IsNestedLink; } catch { }
                var fouten = new List<string>();
                // The status starts as fout and is only overwritten on success or in a dry run, so
                // any early exit reports a failure.
                var r = new Dictionary<string, object?>
                {
                    ["index"] = idx++, ["naam"] = naam, ["type_id"] = t.Id.Value, ["status"] = "fout",
                    ["fouten"] = fouten,
                };
                results.Add(r);
                // A nested link is reported as an error only when it was requested by name; in an
                // unfiltered run it is dropped. Its index was already used, so the index values
                // can skip numbers.
                if (isNested)
                {
                    if (wanted.Count > 0) fouten.Add("geneste link: herlaad het model dat hem bevat");
                    else results.Remove(r);
                    continue;
                }
                var wasLoaded = false;
                try { wasLoaded = RevitLinkType.IsLoaded(doc, t.Id); } catch { }
                r["geladen_voor"] = wasLoaded;
                try { r["status_voor"] = t.GetLinkedFileStatus().ToString(); } catch { }
                try
                {
                    var efr = t.GetExternalFileReference();
                    r["pad"] = efr == null ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(efr.GetAbsolutePath());
                }
                catch { }
                r["linked_document"] = ldTitle;
                // A dry run stops here, before the first call that changes the document.
                if (dryRun) { r["status"] = wasLoaded ? "zou_herladen" : "zou_laden"; continue; }
                swallow.Context = "reload_link " + naam;
                try
                {
                    // Load voor een ongeladen type; Reload alleen voor een geladen link.
                    var res = wasLoaded ? t.Reload() : t.Load();
                    r["load_result"] = res?.LoadResult.ToString();
                    var isLoadedNow = false;
                    try { isLoadedNow = RevitLinkType.IsLoaded(doc, t.Id); } catch { }
                    r["geladen_na"] = isLoadedNow;
                    try { r["status_na"] = t.GetLinkedFileStatus().ToString(); } catch { }
                    // Success needs both a LinkLoaded result and a fresh IsLoaded check; either
                    // one alone adds an error instead.
                    if (res != null && res.LoadResult == LinkLoadResultType.LinkLoaded && isLoadedNow)
                        r["status"] = wasLoaded ? "herladen" : "geladen";
                    else
                        fouten.Add("laden mislukt: " + (res?.LoadResult.ToString() ?? "geen resultaat"));
                }
                catch (Exception ex)
                {
                    // An exception affects only this link type; the loop carries on with the next
                    // one.
                    fouten.Add(ex.InnerException?.Message ?? ex.Message);
                }
            }
            // Entries found under different casing still count as found, because the set ignores
            // case.
            var teVeel = wanted.Where(w => !gevonden.Contains(w)).ToList();
            if (dryRun) notes.Add("dry_run: niets geladen; zou_herladen/zou_laden is het plan");
            var result = new Dictionary<string, object?>
            {
                ["document"] = doc.Title,
                ["dry_run"] = dryRun,
                ["tellers"] = results.GroupBy(r => (string?)r["status"] ?? "?").ToDictionary(g => g.Key, g => g.Count()),
                ["results"] = results,
                ["niet_gevonden"] = teVeel,
                ["beschikbaar"] = teVeel.Count > 0 ? alle.Select(t => t.Name).ToList() : (List<string>?)null,
                ["notes"] = notes,
            };
            swallow.WriteTo(result);
            return result;
        }
    }

    /// <summary>
    /// Holds the document, reference line and plan so helper lambdas can share them.
    /// </summary>
    private sealed class BranchLineScope
    {
        public Document doc = null!;
        public Line refLine = null!;
        public AftakPlan pl = null!;

        internal Element ElementOf(long x) => doc.GetElement(new ElementId(x));

        internal double DistToRefLine(Connector c) => DistToSegment(c.Origin, refLine);

        /// <summary>
        /// Projects x onto the main axis through M0 along D; this is an orthogonal projection only
        /// if D has unit length. Example: M0 (0,0,0), D (1,0,0) and x (3,2,0) give (3,0,0).
        /// </summary>
        internal XYZ ProjectOnMain(XYZ x) => pl.M0 + pl.D * (x - pl.M0).DotProduct(pl.D);
    }

    private sealed class EndpointScope
    {
        public XYZ ep = null!;

        internal double DistToEndpoint(Connector c) => c.Origin.DistanceTo(ep);
    }

    /// <summary>
    /// Carries the state of one connection attempt; the fields collect new element ids, messages
    /// and errors for the caller, and i numbers the transaction names.
    /// </summary>
    private sealed class ConnectStep
    {
        public AftakPlan pl = null!;
        public ElementId finalSeg = ElementId.InvalidElementId;
        public Document doc = null!;
        public int i;
        public List<ElementId> nieuweSeg = new();
        public List<ElementId> nieuweFit = new();
        public List<string> meld = new();
        public List<string> fouten = new();
        public ElementId fitting = ElementId.InvalidElementId;
        public string? modeGebruikt;
        public string? tapEind;
        public List<string> tapPogingen = new();
        public ElementId knipNieuw = ElementId.InvalidElementId;
        public List<long> buren = new();

        internal bool Execute()
        {
            // The direct method builds no geometry and uses the existing branch pipe as the final
            // segment.
            if (pl.Method == "direct")
            {
                finalSeg = new ElementId(pl.BranchId);
            }
            else
            {
                var (ok, fout) = RunTx(doc, $"connect_to_pipe #{i}: {pl.Method}", BuildGeometry, meld);
                if (!ok)
                {
                    fouten.Add(pl.Method + " teruggerold: " + fout);
                    return false;
                }
                // This read-back after commit requires the final segment to be a Pipe and every
                // new segment and fitting to still exist.
                if (!(doc.GetElement(finalSeg) is Pipe)
                    || nieuweSeg.Any(x => doc.GetElement(x) == null)
                    || nieuweFit.Any(x => doc.GetElement(x) == null))
                {
                    fouten.Add("read-back: verlengstuk of bocht ontbreekt na commit");
                    return false;
                }
            }

            if (pl.Mode == "tap")
            {
                // The tap is tried at the centerline first (false), then at the pipe wall (true);
                // the first attempt that yields an existing fitting stops the loop.
                foreach (var buiswand in new[] { false, true })
                {
                    var eind = buiswand ? "buiswand" : "hartlijn";
                    var fid = ElementId.InvalidElementId;
                    var (tapOk, tapFout) = RunTx(doc, $"connect_to_pipe #{i}: tap ({eind})",
                        () => { fid = MaakTap(doc, pl, finalSeg, buiswand); }, meld);
                    if (tapOk && fid != ElementId.InvalidElementId && doc.GetElement(fid) != null)
                    {
                        fitting = fid;
                        modeGebruikt = "tap";
                        tapEind = eind;
                        break;
                    }
                    tapPogingen.Add("tap (" + eind + "): " + (tapFout ?? "geen fitting na commit"));
                }
                // Without a tee fallback the tap errors end the step. With the fallback, fitting
                // is still invalid, so the break-and-tee path below runs.
                if (fitting == ElementId.InvalidElementId && !pl.TeeFallback)
                {
                    fouten.AddRange(tapPogingen);
                    return false;
                }
            }

            // This path is also reached directly when the mode is not tap.
            if (fitting == ElementId.InvalidElementId)
            {
                var nieuw = ElementId.InvalidElementId;
                var (knipOk, knipFout) = RunTx(doc, $"connect_to_pipe #{i}: hoofdleiding knippen", () =>
                {
                    // The main pipe is split at pl.Q; an invalid new id is turned into an
                    // exception so this transaction counts as failed.
                    nieuw = PlumbingUtils.BreakCurve(doc, pl.MainId, pl.Q);
                    if (nieuw == ElementId.InvalidElementId)
                        throw new InvalidOperationException("BreakCurve gaf geen nieuw element");
                }, meld);
                if (!knipOk)
                {
                    fouten.Add("knippen hoofdleiding teruggerold: " + knipFout);
                    return false;
                }
                // Both halves of the main pipe must exist as pipes after the split before a
                // fitting is placed between them.
                if (!(doc.GetElement(nieuw) is Pipe) || !(doc.GetElement(pl.MainId) is Pipe))
                {
                    fouten.Add("read-back: deelstukken van de hoofdleiding ontbreken na het knippen");
                    return false;
                }
                knipNieuw = nieuw;
                var fid = ElementId.InvalidElementId;
                var soort = pl.Mode == "wye" ? "Y-stuk" : "T-stuk";
                var (teeOk, teeFout) = RunTx(doc, $"connect_to_pipe #{i}: {soort}", () =>
                {
                    // CheckWye runs in the same delegate, so placing a part that is not a Y-stuk
                    // fails this stage in the same way the BreakCurve check fails its stage.
                    fid = MaakTee(doc, pl, nieuw, finalSeg);
                    if (pl.Mode == "wye") CheckWye(fid);
                }, meld);
                if (!teeOk || fid == ElementId.InvalidElementId || doc.GetElement(fid) == null)
                {
                    fouten.Add(soort + " teruggerold: " + (teeFout ?? "geen fitting na commit"));
                    return false;
                }
                fitting = fid;
                modeGebruikt = pl.Mode == "wye" ? "wye" : "tee";
            }

            // Final check: the final segment's connector at Q must be connected to at least one
            // FamilyInstance, whichever fitting path was taken.
            var conn = ConnectorAt(doc.GetElement(finalSeg), pl.Q);
            buren = conn != null && conn.IsConnected ? RefOwners(conn).ToList() : new List<long>();
            if (!buren.Any(b => doc.GetElement(new ElementId(b)) is FamilyInstance))
            {
                fouten.Add($"read-back: aftakking {finalSeg.Value} is na commit niet verbonden met een fitting (buren: {string.Join(", ", buren)}); alles teruggerold");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The lists are cleared first so that a repeated call does not keep ids from an earlier
        /// run.
        /// </summary>
        internal void BuildGeometry()
        {
            nieuweSeg.Clear();
            nieuweFit.Clear();
            finalSeg = BouwAftakGeometrie(doc, pl, nieuweSeg, nieuweFit);
        }

        internal bool Exists(ElementId x) => doc.GetElement(x) != null;

        private void CheckWye(ElementId fid)
        {
            var fi = doc.GetElement(fid) as FamilyInstance;
            if (fi == null) return;
            PartType? partType = fi.Symbol?.Family == null ? null : PartTypeOf(fi.Symbol.Family);
            // Wye and LateralTee are both accepted; a missing instance returns without a check.
            if (partType is PartType.Wye or PartType.LateralTee) return;
            throw new InvalidOperationException(
                $"Revit plaatste {fi.Symbol?.FamilyName} (PartType {partType?.ToString() ?? "?"}) in plaats van een Y-stuk; de volgorde van de Junctions-regels bepaalt het onderdeel");
        }
    }

    private sealed class BranchBuildScope
    {
        public Document doc = null!;
        public ElementId bid = ElementId.InvalidElementId;
        public AftakPlan pl = null!;

        internal Connector BranchConnector()
        {
            // The branch connector is found again by its stored id among the end connectors; it
            // throws if the connector no longer exists.
            return EndConnectors(doc.GetElement(bid)).FirstOrDefault(c => c.Id == pl.BranchConnId)
                ?? throw new InvalidOperationException("connector van de fitting-aftakking niet meer te vinden");
        }

        internal Connector ConnectorOf(ElementId id, XYZ pt)
        {
            return ConnectorAt(doc.GetElement(id), pt)
                ?? throw new InvalidOperationException($"connector van {id.Value} niet gevonden");
        }

        internal FamilyInstance Elbow(Connector c1, Connector c2)
        {
            FamilyInstance elbow;
            try
            {
                // Failures are rethrown with a Dutch message, and a null result also throws, so
                // callers only ever get a real elbow.
                elbow = doc.Create.NewElbowFitting(c1, c2);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("bocht mislukt: " + ex.Message);
            }
            return elbow ?? throw new InvalidOperationException("NewElbowFitting gaf null");
        }

        internal Pipe NewPipe(XYZ a, XYZ b, ElementId sys, double diam)
        {
            // The pipe is created between two points, and the diameter is then set separately
            // through its parameter.
            var pipe = Pipe.Create(doc, sys, pl.PipeTypeId, pl.LevelId, a, b);
            if (pipe == null)
                throw new InvalidOperationException("Pipe.Create gaf null");
            SetDouble(pipe, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, diam, "diameter");
            return pipe;
        }

        internal Pipe PipeFromBranch(XYZ to)
        {
            Pipe pipe;
            try
            {
                // This overload starts the pipe at the fitting's branch connector and runs it to
                // the given point.
                pipe = Pipe.Create(doc, pl.PipeTypeId, pl.LevelId, BranchConnector(), to);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("leiding vanaf de fitting-connector mislukt: " + ex.Message);
            }
            return pipe ?? throw new InvalidOperationException("Pipe.Create vanaf de connector gaf null");
        }
    }

    private sealed class MainAxisScope
    {
        public XYZ m0 = null!;
        public XYZ d = null!;
        public Pipe main = null!;

        /// <summary>
        /// Gives the signed position of x along the main axis; it is a true distance only if d has
        /// unit length.
        /// </summary>
        internal double Along(XYZ x) => (x - m0).DotProduct(d);

        /// <summary>
        /// A connector without an owner never counts as owned by the main pipe.
        /// </summary>
        internal bool IsOwnedByMain(Connector r) => r.Owner?.Id == main.Id;
    }

    private sealed partial class CapEndsScope
    {
        public JsonElement args;
        public string? target;
        public bool dryRun;
        public string? capTypeName;
        public List<long?> ids = new();
        public bool inclFit;
        public string? sysName;
        public XYZ? bmin;
        public XYZ? bmax;

        internal double[]? NumArray(string k)
        {
            // A missing key or a value that is not an array gives null, not an empty array.
            if (!args.TryGetProperty(k, out var arr) || arr.ValueKind != JsonValueKind.Array)
                return null;
            // Elements for which NumEl yields no value are skipped, so the returned array can be
            // shorter than the JSON array.
            return arr.EnumerateArray().Select(NumEl).Where(x => x.HasValue).Select(x => x!.Value).ToArray();
        }
    }
}
