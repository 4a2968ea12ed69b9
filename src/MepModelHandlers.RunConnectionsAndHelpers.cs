/*
 * Joins the end of a run to a free connector on a target element, choosing among a direct
 * connection, extending the end segment, or adding stub and intermediate segments joined by
 * elbows. PlanConnect works out only geometry and a method name. ExecuteConnect finds the end
 * segment's terminal, calls PlanConnect, and then makes the model edits, so it needs an open
 * transaction. Two command handlers pass room-geometry and link-instance queries to the main
 * thread. The rest are helpers: boundary loops, transaction wrappers that collect failure text
 * through StilleFailures, JSON number parsing, millimetre rounding, and the data classes shared
 * between these steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace RevitAgent.Addin
{
    public static partial class MepModelHandlers
    {
        /// <summary>Plan voor het verbinden van het run-uiteinde <paramref name="terminal"/> aan de
        /// dichtstbijzijnde vrije connector (in <paramref name="domain"/>) van het doelelement.
        /// <paramref name="u"/> is de richting van het eindsegment, naar het uiteinde toe.
        /// Methodes: direct | verlengen | stub | stub_verlengen | stub_tussenstuk; zonder methode staat de
        /// reden in Reason.</summary>
        static ConnectPlan PlanConnect(Document doc, XYZ terminal, XYZ u,
            ElementId targetId, Domain domain, bool hasElbow)
        {
            // Method starts as null, and a null Method is what callers treat as failure, with the
            // explanation in Reason.
            var plan = new ConnectPlan();
            var t = doc.GetElement(targetId);
            if (t == null) { plan.Reason = $"element {targetId.Value} niet gevonden"; return plan; }
            var cand = new List<Connector>();
            int totaal = 0;
            // Every connector is counted, including ones whose domain cannot be read, so the
            // message can tell "no connectors" apart from "none free".
            foreach (var c in EndConnectors(t))
            {
                totaal++;
                // Reading Domain can throw; such a connector is skipped but still counted in
                // totaal.
                try { if (c.Domain == domain && !c.IsConnected) cand.Add(c); }
                catch { /* connector zonder geldig domein: overslaan */ }
            }
            if (cand.Count == 0)
            {
                plan.Reason = totaal == 0
                    ? $"element {targetId.Value} heeft geen connectors"
                    : $"element {targetId.Value} heeft geen vrije {domain}-connector ({totaal} connector(s))";
                return plan;
            }
            // The nearest free connector by straight-line distance wins; OrderBy is stable, so on
            // a tie the first one enumerated is used.
            var conn = cand.OrderBy(c => c.Origin.DistanceTo(terminal)).First();
            plan.ConnectorId = conn.Id;
            plan.Origin = conn.Origin;
            plan.Distance = conn.Origin.DistanceTo(terminal);
            XYZ axis = null;
            // If the coordinate system cannot be read, axis stays null; a direct connection still
            // works because the distance test comes before the axis test.
            try { axis = conn.CoordinateSystem.BasisZ.Normalize(); } catch { }
            plan.Axis = axis;
            if (plan.Distance <= Tol) { plan.Method = "direct"; return plan; }
            if (axis == null) { plan.Reason = "richting van de connector onbekend"; return plan; }
            // cosZ compares the terminal-to-connector direction with the run direction u. If the
            // connector lies straight ahead and faces back along the run, lengthening the segment
            // reaches it. Example: u=(1,0,0), terminal (0,0,0), origin (5,0,0), axis (-1,0,0)
            // gives cosZ=1 and axis·u=-1, so the method is "verlengen".
            double cosZ = (conn.Origin - terminal).Normalize().DotProduct(u);
            if (cosZ > 0.99999 && axis.DotProduct(u) < -0.99999) { plan.Method = "verlengen"; return plan; }
            // d is the terminal's signed distance along the connector axis from its origin; only a
            // terminal in front of the connector face (d > Tol) can be reached by a stub leaving
            // along the axis. Example: origin (0,0,0), axis (0,0,1), terminal (3,0,2) gives d=2.
            double d = (terminal - conn.Origin).DotProduct(axis);
            if (d <= Tol)
            {
                plan.Reason = "connector kijkt van het run-uiteinde af; korte verbinding zou terug moeten lopen";
                return plan;
            }
            // Every method left after this point places at least one elbow, so the type must
            // support elbows.
            if (!hasElbow) { plan.Reason = "korte verbinding vraagt een bocht; geen Elbows-regel op het type"; return plan; }
            // P is the foot of the perpendicular from the terminal onto the connector axis; with
            // the example above, P=(0,0,2).
            XYZ P = conn.Origin + axis * d;
            plan.P = P;
            if ((terminal - P).GetLength() <= Tol)
            {
                // Het run-uiteinde ligt op de connectoras.
                if (axis.DotProduct(u) < -0.99999) { plan.Method = "verlengen"; return plan; }
                // With the terminal on the axis, a run parallel to the axis cannot turn into it
                // with one elbow. Any other angle gets a stub from the connector origin straight
                // to the terminal.
                if (Math.Abs(axis.DotProduct(u)) > 0.99999)
                {
                    plan.Reason = "connectoras valt samen met de run maar kijkt dezelfde kant op";
                    return plan;
                }
                plan.Method = "stub";
                return plan;
            }
            // cosP is measured between the terminal-to-P direction and u. At 1, P lies straight
            // ahead, so the run is extended to P. At -1, P lies back along the run's own line.
            // Otherwise an intermediate piece is needed. Example: origin (0,0,0), axis (0,0,1),
            // terminal (-3,0,2), u=(1,0,0) gives P=(0,0,2), cosP=1 and "stub_verlengen".
            double cosP = (P - terminal).Normalize().DotProduct(u);
            if (cosP > 0.99999) { plan.Method = "stub_verlengen"; return plan; }
            if (cosP < -0.99999)
            {
                plan.Reason = "connectoras kruist het run-segment; een T-stuk ondersteunt dit commando niet";
                return plan;
            }
            plan.Method = "stub_tussenstuk";
            return plan;
        }

        /// <summary>Voert het verbindingsplan uit; aangemaakte hulpsegmenten en fittingen komen in
        /// <paramref name="extraSeg"/> en <paramref name="extraFit"/>. Geeft de gebruikte methode of
        /// een foutmelding terug.</summary>
        static (string methode, string fout) ExecuteConnect(Document doc, RunSpec s, ElementId segId,
            XYZ refPt, ElementId targetId, bool hasElbow,
            List<ElementId> extraSeg, List<ElementId> extraFit)
        {
            // The planning math assumes a straight segment, so curved or missing segments are
            // rejected before any change is made.
            if (!(doc.GetElement(segId) is MEPCurve seg) || !(seg.Location is LocationCurve lc)
                || !(lc.Curve is Line line))
                return (null, "eindsegment niet gevonden of niet recht");
            XYZ a = line.GetEndPoint(0), b = line.GetEndPoint(1);
            // The endpoint nearer refPt becomes the terminal; on a tie the start point is used.
            bool atStart = a.DistanceTo(refPt) <= b.DistanceTo(refPt);
            XYZ terminal = atStart ? a : b, other = atStart ? b : a;
            // u points from the far end toward the terminal, outward along the run, which is the
            // direction PlanConnect expects.
            XYZ u = (terminal - other).Normalize();
            var plan = PlanConnect(doc, terminal, u, targetId, s.Domain, hasElbow);
            if (plan.Method == null) return (null, plan.Reason);
            var stap = new VerbindStap { doc = doc, targetId = targetId, plan = plan, segId = segId, atStart = atStart, other = other };
            // A diameter is only taken from pipes; for any other kind null is passed to
            // CreateSegment.
            double? diam = (s.Kind == "pipe" && seg is Pipe pp) ? (double?)pp.Diameter : null;
            switch (plan.Method)
            {
                case "direct":
                    stap.SegmentConnector(segId, terminal).ConnectTo(stap.DoelConnector());
                    break;
                case "verlengen":
                    stap.ZetEindpunt(plan.Origin);
                    // Regenerate after moving the endpoint so the segment's connector geometry
                    // matches the new end before the connector at plan.Origin is looked up.
                    doc.Regenerate();
                    stap.SegmentConnector(segId, plan.Origin).ConnectTo(stap.DoelConnector());
                    break;
                case "stub":
                {
                    // The stub runs from the connector origin to the current terminal; its id goes
                    // into extraSeg so the caller can account for the added segment.
                    var stub = CreateSegment(doc, s, plan.Origin, terminal, diam);
                    extraSeg.Add(stub.Id);
                    // New segments need regeneration before their connectors can be found and
                    // connected.
                    doc.Regenerate();
                    stap.SegmentConnector(stub.Id, plan.Origin).ConnectTo(stap.DoelConnector());
                    extraFit.Add(stap.Bocht(stap.SegmentConnector(stub.Id, terminal),
                        stap.SegmentConnector(segId, terminal), "stub-run").Id);
                    break;
                }
                case "stub_verlengen":
                {
                    // The run end moves to P first, then a stub runs from the connector origin to
                    // P, and one elbow joins them at P.
                    stap.ZetEindpunt(plan.P);
                    var stub = CreateSegment(doc, s, plan.Origin, plan.P, diam);
                    extraSeg.Add(stub.Id);
                    doc.Regenerate();
                    stap.SegmentConnector(stub.Id, plan.Origin).ConnectTo(stap.DoelConnector());
                    extraFit.Add(stap.Bocht(stap.SegmentConnector(stub.Id, plan.P),
                        stap.SegmentConnector(segId, plan.P), "stub-run").Id);
                    break;
                }
                case "stub_tussenstuk":
                {
                    // Two new segments are made: a stub along the connector axis to P, and an
                    // intermediate piece from P back to the untouched run end. Each of the two
                    // joints gets an elbow.
                    var stub = CreateSegment(doc, s, plan.Origin, plan.P, diam);
                    var tas = CreateSegment(doc, s, plan.P, terminal, diam);
                    extraSeg.Add(stub.Id); extraSeg.Add(tas.Id);
                    doc.Regenerate();
                    stap.SegmentConnector(stub.Id, plan.Origin).ConnectTo(stap.DoelConnector());
                    extraFit.Add(stap.Bocht(stap.SegmentConnector(stub.Id, plan.P),
                        stap.SegmentConnector(tas.Id, plan.P), "stub-tussenstuk").Id);
                    extraFit.Add(stap.Bocht(stap.SegmentConnector(tas.Id, terminal),
                        stap.SegmentConnector(segId, terminal), "tussenstuk-run").Id);
                    break;
                }
                default:
                    return (null, "methode " + plan.Method + " onbekend");
            }
            return (plan.Method, null);
        }

        /// <summary>Ruimtegeometrie van het doeldocument, optioneel beperkt tot de niveaus in
        /// "levels"; uitgevoerd op het Revit-hoofdthread.</summary>
        public static CommandResponse GetRoomGeometry(CommandRequest request)
        {
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            if (target == null) return Err("target_document is verplicht");
            // Entries of "levels" that are not JSON strings, or that are blank, are dropped before
            // the filter is passed on.
            var levelFilter = HandlerUtil.Arr(p, "levels").Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            try
            {
                // Room extraction is marshalled to the Revit main thread. The inner exception's
                // message is preferred in the error below, falling back to the outer one.
                var room = MainThreadDispatcher.GetResult<object>(app => RoomGeometry(app, target, levelFilter), 300000);
                return new CommandResponse { Success = true, Data = room };
            }
            catch (Exception ex)
            { return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) }; }
        }

        /// <summary>Gekoppelde modellen (RevitLinkInstances) van het doeldocument; uitgevoerd op het
        /// Revit-hoofdthread.</summary>
        public static CommandResponse ListLinkInstances(CommandRequest request)
        {
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            if (target == null) return Err("target_document is verplicht");
            try
            {
                // Same main-thread pattern as GetRoomGeometry, with 60000 passed to GetResult
                // instead of 300000.
                var result = MainThreadDispatcher.GetResult<object>(app => LinkInstanceRows(app, target), 60000);
                return new CommandResponse { Success = true, Data = result };
            }
            catch (Exception ex)
            { return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) }; }
        }

        /// <summary>
        /// Any exception from f yields null instead of propagating.
        /// </summary>
        static string SafeStr(Func<string> f) { try { return f(); } catch { return null; } }

        /// <summary>
        /// Each coordinate is multiplied by MM and rounded to one decimal through R.
        /// </summary>
        static double[] Mm3(XYZ q) => new[] { R(q.X * MM), R(q.Y * MM), R(q.Z * MM) };

        /// <summary>Een grenslus als puntenreeks: een lijn levert haar beginpunt, een andere curve haar
        /// Tessellate()-punten zonder het laatste. Punten binnen Tol van hun voorganger vervallen, net als
        /// een slotpunt dat op het eerste punt valt.</summary>
        static List<XYZ> LoopPoints(IList<BoundarySegment> loop)
        {
            var pts = new List<XYZ>();
            foreach (var seg in loop)
            {
                Curve c = null;
                try { c = seg.GetCurve(); } catch { }
                if (c == null) continue;
                // A line adds only its start point; its end is the next segment's start, so adding
                // it would double every corner.
                if (c is Line ln0) { pts.Add(ln0.GetEndPoint(0)); continue; }
                IList<XYZ> tess;
                // If tessellation fails, the curve falls back to its start point alone.
                try { tess = c.Tessellate(); } catch { tess = new List<XYZ> { c.GetEndPoint(0) }; }
                // The last tessellated point is dropped for the same reason lines skip their end;
                // a single-point result is kept as is.
                for (int i = 0; i < tess.Count - 1; i++) pts.Add(tess[i]);
                if (tess.Count == 1) pts.Add(tess[0]);
            }
            var o = new List<XYZ>();
            foreach (var pt in pts)
                if (o.Count == 0 || o[o.Count - 1].DistanceTo(pt) > Tol) o.Add(pt);
            if (o.Count > 1 && o[0].DistanceTo(o[o.Count - 1]) <= Tol) o.RemoveAt(o.Count - 1);
            return o;
        }

        /// <summary>
        /// Shoelace formula in plan (X, Y only, Z ignored). Positive means counter-clockwise, and
        /// an empty list gives 0. Example: unit square (0,0),(1,0),(1,1),(0,1) sums 0+1+1+0=2, so
        /// the area is 1.
        /// </summary>
        static double SignedArea(List<XYZ> pts)
        {
            double s = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                s += p.X * q.Y - q.X * p.Y;
            }
            return s / 2;
        }

        #region Helpers

        /// <summary>
        /// Runs body in one transaction with StilleFailures attached; returns whether it committed,
        /// plus error text.
        /// </summary>
        static (bool ok, string fout) RunTx(Document doc, string name, Action body,
            List<string> meldingenOut = null)
        {
            var fa = new StilleFailures();
            using (var tx = new Transaction(doc, name))
            {
                string fout = null;
                bool ok = false;
                try
                {
                    var opts = tx.GetFailureHandlingOptions();
                    opts.SetFailuresPreprocessor(fa);
                    // Clearing failures after rollback and turning off forced modal handling keep
                    // Revit from showing dialogs for this transaction.
                    opts.SetClearAfterRollback(true);
                    opts.SetForcedModalHandling(false);
                    tx.SetFailureHandlingOptions(opts);
                    // The early return still disposes tx through using; failure messages are not
                    // gathered in that case.
                    if (tx.Start() != TransactionStatus.Started) return (false, "transactie kon niet starten");
                    body();
                    var status = tx.Commit();
                    ok = status == TransactionStatus.Committed;
                    if (!ok) fout = $"commit-status {status}";
                }
                catch (Exception e) { fout = e.Message; }
                finally { try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { } }
                if (fa.Meldingen.Count > 0)
                {
                    meldingenOut?.AddRange(fa.Meldingen);
                    // Messages always reach meldingenOut, but only a failed run adds up to five of
                    // them to fout. Example: body throws "x" with two messages gives "x; warning:
                    // … | error: …".
                    if (!ok) fout = (fout ?? "teruggerold") + "; " + string.Join(" | ", fa.Meldingen.Take(5));
                }
                return (ok, fout);
            }
        }

        /// <summary>Voert <paramref name="body"/> uit in een TransactionGroup. Alleen als body true geeft,
        /// wordt de groep geassimileerd; anders rolt ze terug. Problemen gaan naar
        /// <paramref name="notes"/>; het resultaat zegt of de groep is vastgelegd.</summary>
        static bool RunGroup(Document doc, string name, List<string> notes, Func<bool> body)
        {
            using (var tg = new TransactionGroup(doc, name))
            {
                bool committed = false;
                try
                {
                    if (tg.Start() != TransactionStatus.Started)
                    {
                        notes.Add("transactiegroep kon niet starten");
                        return false;
                    }
                    // If body returns false, nothing is assimilated and the finally block rolls
                    // the group back, undoing every transaction committed inside it.
                    if (body())
                    {
                        var status = tg.Assimilate();
                        committed = status == TransactionStatus.Committed;
                        if (!committed) notes.Add($"transactiegroep-status {status}");
                    }
                }
                catch (Exception e)
                {
                    notes.Add(e.Message);
                    committed = false;
                }
                finally { try { if (tg.HasStarted() && !tg.HasEnded()) tg.RollBack(); } catch { } }
                return committed;
            }
        }

        /// <summary>
        /// Accepts JSON numbers and numeric strings parsed with invariant culture. "1.5" gives 1.5,
        /// while "1,5" gives null because NumberStyles.Float does not allow a thousands separator.
        /// </summary>
        static double? NumEl(JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.Number) return el.GetDouble();
            double v;
            if (el.ValueKind == JsonValueKind.String
                && double.TryParse(el.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return null;
        }

        static double? Num(JsonElement o, string key)
        {
            // Null when o is not an object or the key is absent, so callers can pass any element.
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var el)) return null;
            return NumEl(el);
        }

        static long? LongProp(JsonElement o, string key)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(key, out var el)) return null;
            long v;
            // TryGetInt64 fails on fractional or out-of-range numbers such as 2.5, which then
            // yield null instead of being truncated.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out v)) return v;
            if (el.ValueKind == JsonValueKind.String
                && long.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return v;
            return null;
        }

        /// <summary>
        /// Strings come back unquoted (null string as ""); every other kind comes back as raw JSON
        /// text, for example 12 gives "12" and true gives "true".
        /// </summary>
        static string Raw(JsonElement v) => v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText();

        /// <summary>
        /// Math.Round defaults to rounding halves to even, so 0.25 becomes 0.2.
        /// </summary>
        static double R(double v) => Math.Round(v, 1);

        /// <summary>
        /// A per-row failure object, unlike Err, which fails the whole command response.
        /// </summary>
        static Dictionary<string, object> Fail(string msg) =>
            new Dictionary<string, object> { ["error"] = msg, ["ok"] = false };

        static CommandResponse Err(string msg) => new CommandResponse { Success = false, Error = msg };

        static void SetLevelParam(BuiltInParameter bip, Action<Parameter> set, string label, ref RunSpec s)
        {
            // Throws when the level lacks the parameter or it is read-only, so a caller inside
            // RunTx gets a rolled-back transaction with this message.
            var p = s.Level.get_Parameter(bip)
                ?? throw new InvalidOperationException(label + "-parameter ontbreekt");
            if (p.IsReadOnly) throw new InvalidOperationException(label + "-parameter is read-only");
            set(p);
        }

        static double? ParamMm(BuiltInParameter bip, Element host)
        {
            try
            {
                var prop = host.get_Parameter(bip);
                // Null when the parameter is missing, has no value, or reading it throws;
                // otherwise MM-scaled and rounded to one decimal.
                return prop != null && prop.HasValue ? (double?)R(prop.AsDouble() * MM) : (double?)null;
            }
            catch { return null; }
        }

        static double? ParamMmOrNamed(BuiltInParameter bip, string naam, Element host)
        {
            try
            {
                var prop = host.get_Parameter(bip);
                // Falls back to a lookup by name when the built-in parameter is absent or not
                // stored as a double.
                if (prop == null || prop.StorageType != StorageType.Double)
                    prop = host.LookupParameter(naam);
                return prop != null && prop.HasValue ? (double?)R(prop.AsDouble() * MM) : (double?)null;
            }
            catch { return null; }
        }

        /// <summary>Pad zonder de extensie .rvt (hoofdletterongevoelig).</summary>
        internal static string WithoutRvt(string s) =>
            s.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) ? s.Substring(0, s.Length - 4) : s;

        /// <summary>Roept <paramref name="f"/> aan; geeft default terug als dat een uitzondering gooit.</summary>
        internal static T SafeGet<T>(Func<T> f) { try { return f(); } catch { return default(T); } }

        /// <summary>Sorteerrang van een planaanzicht: plattegrond 0, plafondplan 1, constructieplan 2,
        /// overig 9.</summary>
        internal static int ViewRank(ViewPlan v)
        {
            switch (v.ViewType)
            {
                case ViewType.FloorPlan: return 0;
                case ViewType.CeilingPlan: return 1;
                case ViewType.EngineeringPlan: return 2;
                default: return 9;
            }
        }

        /// <summary>Id van het niveau van het aanzicht; null zonder niveau of bij een fout.</summary>
        internal static long? GenLevelId(ViewPlan v)
        {
            try { var g = v.GenLevel; return g == null ? (long?)null : g.Id.Value; }
            catch { return null; }
        }

        static double? RefParamMm(BuiltInParameter b, Element host)
        {
            try
            {
                var p = host.get_Parameter(b);
                // Same conversion as ParamMm: null on a missing or empty parameter or any
                // exception.
                return p != null && p.HasValue ? (double?)R(p.AsDouble() * MM) : (double?)null;
            }
            catch { return null; }
        }
        #endregion

        /// <summary>
        /// ElementId fields default to InvalidElementId and BranchConnId to -1 to mark "not set";
        /// Mode starts as "tee".
        /// </summary>
        sealed class AftakPlan
        {
            public long BranchId, MainGevraagd;
            public bool BranchIsPipe;
            public XYZ E, A, Q, P, D, M0;
            public bool TeeFallback;
            public double BranchDiam, MainOuter;
            public int BranchConnId = -1;
            public ElementId MainId = ElementId.InvalidElementId;
            public string Method = "";
            public string Mode = "tee";

            public ElementId PipeTypeId = ElementId.InvalidElementId;
            public ElementId SystemTypeId = ElementId.InvalidElementId;
            public ElementId LevelId = ElementId.InvalidElementId;
        }

        sealed class HostPlane
        {
            public ElementId Id;
            public string Name = "";
            /// <summary>
            /// Status starts as "fout" and stays that way unless code sets it otherwise.
            /// </summary>
            public string Status = "fout";
            public string Err, View, Note;
        }

        sealed class RunSpec
        {
            /// <summary>
            /// Defaults describe a pipe in the piping domain. Domain is the filter PlanConnect
            /// applies to target connectors, and Points and SegDiam start empty.
            /// </summary>
            public string Kind = "pipe";
            public MEPCurveType CurveType;
            public MEPSystemType SystemType;
            public Level Level;
            public List<XYZ> Points = new List<XYZ>();
            public List<double> SegDiam = new List<double>();
            public ConnectorProfileType Shape;
            public double? Diameter, Width, Height;
            public long? ConnectStart, ConnectEnd;
            public Domain Domain = Domain.DomainPiping;
        }

        sealed class ConnectPlan
        {
            public string Method, Reason;
            public XYZ Origin, Axis, P;
            public double Distance;
            public int ConnectorId = -1;
            /// <summary>
            /// When Origin is null, no connector was chosen, so distance and connector are reported
            /// as null. Lengths are MM-scaled to one decimal, and axis components are rounded to
            /// three decimals.
            /// </summary>
            public Dictionary<string, object> ToRow(long target) =>
                new Dictionary<string, object>
                {
                    ["element_id"] = target,
                    ["methode"] = Method,
                    ["reden"] = Reason,
                    ["afstand_mm"] = Origin == null ? null : (object)R(Distance * MM),
                    ["connector"] = Origin == null ? null : new Dictionary<string, object>
                    {
                        ["id"] = ConnectorId,
                        ["origin_mm"] = new[] { R(Origin.X * MM), R(Origin.Y * MM), R(Origin.Z * MM) },
                        ["richting"] = Axis == null ? null : new[] { Math.Round(Axis.X, 3), Math.Round(Axis.Y, 3), Math.Round(Axis.Z, 3) },
                    },
                };
        }

        sealed class StilleFailures : IFailuresPreprocessor
        {
            public readonly List<string> Meldingen = new List<string>();

            /// <summary>
            /// Warnings are recorded and deleted so the transaction can go on; anything else is
            /// recorded and forces rollback.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                bool err = false;
                foreach (var f in fa.GetFailureMessages())
                {
                    string txt;
                    // Unreadable texts become "?", and at most 20 failing ids are listed per
                    // message.
                    try { txt = f.GetDescriptionText(); } catch { txt = "?"; }
                    string ids = "";
                    try
                    {
                        var idsSet = f.GetFailingElementIds();
                        if (idsSet.Count > 0)
                            ids = " [ids " + string.Join(",", idsSet.Take(20).Select(x => x.Value)) + "]";
                    }
                    catch { }
                    FailureSeverity sev;
                    // An unreadable severity is treated as an error, so the transaction rolls
                    // back.
                    try { sev = f.GetSeverity(); } catch { sev = FailureSeverity.Error; }
                    if (sev == FailureSeverity.Warning)
                    {
                        Meldingen.Add("warning: " + txt + ids);
                        try { fa.DeleteWarning(f); } catch { }
                    }
                    else { Meldingen.Add("error: " + txt + ids); err = true; }
                }
                // ProceedWithRollBack makes Commit return a non-committed status, which RunTx
                // reports as failure together with these messages.
                return err ? FailureProcessingResult.ProceedWithRollBack
                           : FailureProcessingResult.Continue;
            }
        }
    }
}
