/*
 * Places family instances and MEP curve runs in a Revit document and reports every outcome as
 * nested dictionaries and lists for a JSON reply. Plaatsing places one instance in a transaction,
 * hosted on a reference plane or on a level, then sets the requested instance parameters in a
 * second transaction and reads them back after commit. CreateMepRunsCall handles each requested
 * run in turn: ResolveRun turns it into a RunSpec, the end connections and transition positions
 * are planned, and unless dry_run is set RunItem.Bouw builds it inside RunGroup through a RunState
 * that uses RunsContext lookups as filters. After the build, segments and fittings are fetched
 * again from the document to fill lengths, diameters and status counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    public static partial class MepModelHandlers
    {
        // ============================================================
        // Familie-instantie plaatsen, daarna parameters zetten en
        // teruglezen na de commit.
        // ============================================================
        private sealed partial class Plaatsing
        {
            /// <summary>
            /// Returns false only when the placement itself fails or the new element cannot be
            /// found; parameter problems are recorded in fouten and paramRows but still return
            /// true.
            /// </summary>
            internal bool PlaatsMetParams()
            {
                // PlaatsInstantie runs inside its own transaction, so a thrown exception there
                // comes back here as ok == false with the reason in melding.
                var (ok, melding) = RunTx(handler.doc, "Plaats " + fam.Name + " : " + sym.Name, PlaatsInstantie, handler.meldingen);
                if (!ok)
                {
                    fouten.Add("plaatsen teruggerold: " + melding);
                    return false;
                }
                // Read-back after commit: newId was set inside PlaatsInstantie, and this confirms
                // it still resolves to a FamilyInstance in the committed document.
                if (!(handler.doc.GetElement(newId) is FamilyInstance))
                {
                    fouten.Add("read-back: element niet gevonden na commit");
                    return false;
                }
                // A successful transaction can still return a message (such as a warning), which
                // is kept as a note rather than an error.
                if (melding != null)
                    groupNotes.Add(melding);

                // Parameters are set in a second transaction, so a failure here never undoes the
                // placement that was already committed.
                if (instParams.Count > 0)
                {
                    // Holds only parameters whose Set succeeded, keyed by name, with storage type
                    // and converted value so they can be compared after commit.
                    var desired = new Dictionary<string, (string Naam, StorageType Opslag, object Waarde, string Soort)>();
                    var (paramsOk, paramsMelding) = RunTx(handler.doc, "Parameters na plaatsing", () =>
                    {
                        Element inst = handler.doc.GetElement(newId);
                        foreach (var (naam, value) in instParams)
                        {
                            // Every row starts as "fout" and is only upgraded on success, so any
                            // early exit from the checks below leaves an error status with a
                            // reason.
                            var row = new Dictionary<string, object>
                            {
                                ["gevraagd"] = Raw(value),
                                ["status"] = "fout",
                            };
                            // Rows are stored by name, so a parameter name given twice keeps only
                            // the last row.
                            paramRows[naam] = row;
                            Parameter p = inst.LookupParameter(naam);
                            if (p == null)
                            {
                                row["reden"] = "parameter ontbreekt op de instantie";
                                fouten.Add("param '" + naam + "': ontbreekt");
                            }
                            else if (p.IsReadOnly)
                            {
                                row["reden"] = "read-only";
                                fouten.Add("param '" + naam + "': read-only");
                            }
                            else
                            {
                                // ConvertValue reports problems through reden instead of throwing;
                                // a non-null reden means nothing is written.
                                var (waarde, soort, reden) = ConvertValue(handler.doc, p, value);
                                if (reden != null)
                                {
                                    row["reden"] = reden;
                                    fouten.Add("param '" + naam + "': " + reden);
                                }
                                else
                                {
                                    bool gezet;
                                    try
                                    {
                                        gezet = WriteValue(p, waarde, soort);
                                    }
                                    catch (Exception ex)
                                    {
                                        row["reden"] = "exception bij Set: " + ex.Message;
                                        fouten.Add("param '" + naam + "': " + ex.Message);
                                        // The row already holds the exception reason; continue
                                        // skips the "Set gaf false" check, which would otherwise
                                        // read an unassigned result.
                                        continue;
                                    }
                                    if (!gezet)
                                    {
                                        row["reden"] = "Set gaf false";
                                        fouten.Add("param '" + naam + "': Set gaf false");
                                    }
                                    else
                                    {
                                        desired[naam] = (naam, p.StorageType, waarde, soort);
                                        // "gezet_voor_commit" means the value was accepted inside
                                        // the transaction but is not confirmed until the read-back
                                        // after commit.
                                        row["status"] = "gezet_voor_commit";
                                    }
                                }
                            }
                        }
                    }, handler.meldingen);

                    // When the parameter transaction rolls back, rows that looked successful are
                    // demoted, since none of their values survived.
                    if (!paramsOk)
                    {
                        fouten.Add("parameters teruggerold: " + paramsMelding);
                        foreach (var kv in paramRows)
                        {
                            if (kv.Value is Dictionary<string, object> row && (string)row["status"] == "gezet_voor_commit")
                            {
                                row["status"] = "fout";
                                row["reden"] = "transactie teruggerold";
                            }
                        }
                    }
                    else
                    {
                        // The instance is fetched again after commit; inst can be null here, and
                        // then every desired parameter fails the read-back.
                        Element inst = handler.doc.GetElement(newId);
                        foreach (var (naam, wens) in desired)
                        {
                            var row = (Dictionary<string, object>)paramRows[naam];
                            Parameter p = inst?.LookupParameter(naam);
                            // gelezen records the display value after commit even when it does not
                            // match, so the caller can see what Revit kept.
                            row["gelezen"] = p == null ? null : (object)DisplayValue(p);
                            // Equal compares by the storage type captured at Set time, catching
                            // values that Revit changed or rounded on commit.
                            if (p != null && Equal(p, wens.Opslag, wens.Waarde))
                            {
                                row["status"] = "gezet";
                            }
                            else
                            {
                                row["status"] = "fout";
                                row["reden"] = "read-back wijkt af";
                                fouten.Add("param '" + naam + "': read-back wijkt af");
                            }
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Must run inside an open transaction; it sets newId, which PlaatsMetParams relies on
            /// after commit.
            /// </summary>
            internal void PlaatsInstantie()
            {
                var symbol = (FamilySymbol)handler.doc.GetElement(sym.Id);
                // Revit needs an active symbol before it can place instances; Regenerate makes the
                // activation take effect before NewFamilyInstance.
                if (!symbol.IsActive)
                {
                    symbol.Activate();
                    handler.doc.Regenerate();
                }
                // With a host id the instance is placed on a reference plane; otherwise it is
                // placed on the level with z as its offset.
                if (hostId != null)
                {
                    var plane = handler.doc.GetElement(hostId) as ReferencePlane
                        ?? throw new InvalidOperationException($"referentievlak {hostId.Value} niet gevonden");
                    // rot is in degrees; for example rot = 90 gives rad = π/2 and dir = (0, 1, 0),
                    // the reference direction in the XY plane.
                    double rad = rot * Math.PI / 180.0;
                    var dir = new XYZ(Math.Cos(rad), Math.Sin(rad), 0.0);
                    FamilyInstance inst = handler.doc.Create.NewFamilyInstance(plane.GetReference(), ptXyz, dir, symbol)
                        ?? throw new InvalidOperationException("NewFamilyInstance (referentievlak) gaf null");
                    newId = inst.Id;
                    // After Regenerate, the host is checked again; if Revit has lost it or
                    // attached another element, the exception makes the whole placement
                    // transaction fail.
                    handler.doc.Regenerate();
                    Element host = (handler.doc.GetElement(newId) as FamilyInstance)?.Host;
                    if (host == null || host.Id.Value != hostId.Value)
                        throw new InvalidOperationException("host na Regenerate " +
                            (host == null ? "verloren" : $"is {host.Id.Value}, niet het referentievlak"));
                    // The schedule level of a plane-hosted instance is aligned with the requested
                    // level; a failure here is only noted and does not fail the placement.
                    Parameter schedLevel = handler.doc.GetElement(newId).get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
                    if (schedLevel != null && !schedLevel.IsReadOnly && schedLevel.AsElementId().Value != level.Id.Value)
                    {
                        try
                        {
                            if (!schedLevel.Set(level.Id))
                                groupNotes.Add("Schedule Level zetten gaf false");
                        }
                        catch (Exception ex)
                        {
                            groupNotes.Add("Schedule Level niet gezet: " + ex.Message);
                        }
                    }
                }
                else
                {
                    FamilyInstance inst = handler.doc.Create.NewFamilyInstance(ptXyz, symbol, level, StructuralType.NonStructural)
                        ?? throw new InvalidOperationException("NewFamilyInstance gaf null");
                    newId = inst.Id;
                    // Level-based instances get rotation about a vertical axis through the
                    // insertion point; rotations of 1e-9 degrees or less are skipped.
                    if (Math.Abs(rot) > 1e-9)
                        ElementTransformUtils.RotateElement(handler.doc, newId,
                            Line.CreateBound(ptXyz, ptXyz + XYZ.BasisZ), rot * Math.PI / 180.0);
                    Parameter elev = ElevationParam(handler.doc.GetElement(newId));
                    // z is in mm, and dividing by MM converts it to internal units, since
                    // multiplying by MM yields mm elsewhere in this code. The value is written
                    // only when it differs by more than EvenwijdigTol, and a failed write throws.
                    if (elev != null && !elev.IsReadOnly && Math.Abs(elev.AsDouble() - z / MM) > EvenwijdigTol && !elev.Set(z / MM))
                        throw new InvalidOperationException("hoogte boven level zetten mislukt (" + elev.Definition?.Name + ")");
                }
            }
        }

        // ============================================================
        // MEP-runs plaatsen: punten in mm, interne coördinaten; z boven
        // het level. Per uiteinde een verbindingsplan, bij dry_run alleen
        // het plan.
        // ============================================================
        private sealed class CreateMepRunsCall
        {
            /// <summary>
            /// target names the open document and is resolved through HandlerUtil.FindDoc.
            /// </summary>
            public string target;
            /// <summary>
            /// With dryRun the whole plan is computed but no transaction is started.
            /// </summary>
            public bool dryRun;
            public List<JsonElement> runsIn;

            /// <summary>
            /// Returns a Fail result for document-level problems; problems in a single run go only
            /// into that run's row, so one bad run does not stop the others.
            /// </summary>
            internal object Run(UIApplication app)
            {
                var ctx = new RunsContext();
                ctx.doc = HandlerUtil.FindDoc(app, target);
                if (ctx.doc == null)
                    return Fail("target_document '" + target + "' is niet open");
                if (ctx.doc.IsFamilyDocument)
                    return Fail("target_document is een familiedocument");
                // A read-only document and an already open transaction (IsModifiable) block only a
                // real run; a dry run only reads.
                if (!dryRun && ctx.doc.IsReadOnly)
                    return Fail("target_document is alleen-lezen");
                if (!dryRun && ctx.doc.IsModifiable)
                    return Fail("er staat al een transactie open in target_document");

                // The application's short-curve tolerance is passed to ResolveRun for point
                // handling.
                double tol = app.Application.ShortCurveTolerance;
                var notes = new List<string>();
                ctx.meldingen = new List<string>();
                var results = new List<Dictionary<string, object>>();
                // Levels are collected once and shared by every run.
                List<Level> levels = Collect<Level>(ctx.doc).ToList();

                // The loop index lives in a shared RunLoop object so that objects created per run can
                // read the current index.
                var loop = new RunLoop { ctx = ctx };
                for (loop.i = 0; loop.i < runsIn.Count; loop.i++)
                {
                    var run = new RunItem { loop = loop };
                    JsonElement runIn = runsIn[loop.i];
                    run.fouten = new List<string>();
                    run.rnotes = new List<string>();
                    // The row holds the same fouten and notes lists as the run, so messages added
                    // later still show up in the result.
                    var row = new Dictionary<string, object>
                    {
                        ["index"] = loop.i,
                        ["status"] = "fout",
                        ["segment_ids"] = new List<long>(),
                        ["fitting_ids"] = new List<long>(),
                        ["fouten"] = run.fouten,
                        ["notes"] = run.rnotes,
                    };
                    results.Add(row);
                    try
                    {
                        run.spec = ResolveRun(ctx.doc, runIn, levels, tol, run.fouten, run.rnotes);
                        // A null spec means ResolveRun has already logged why; the row stays
                        // "fout".
                        if (run.spec == null)
                            continue;
                        row["kind"] = run.spec.Kind;
                        row["segment_type"] = run.spec.CurveType.Name;
                        row["system_type"] = run.spec.SystemType.Name;
                        row["level"] = run.spec.Level.Name;
                        row["punten_na_samenvoegen"] = run.spec.Points.Select(run.PuntMm).ToList();
                        // For n points there are n − 1 segments, for example 4 points give 3
                        // segments and 2 joints.
                        run.nSeg = run.spec.Points.Count - 1;

                        double lengte = 0.0;
                        for (int k = 0; k < run.nSeg; k++)
                            lengte += run.spec.Points[k].DistanceTo(run.spec.Points[k + 1]);

                        run.conns = new Dictionary<string, object>();
                        row["verbindingen"] = run.conns;
                        run.hasElbow = HasElbowRule(run.spec.CurveType);
                        var uiteinden = new (string Kant, long? HostId, bool IsStart)[]
                        {
                            ("start", run.spec.ConnectStart, true),
                            ("end", run.spec.ConnectEnd, false),
                        };
                        foreach (var (kant, connId, isStart) in uiteinden)
                        {
                            if (!connId.HasValue)
                                continue;
                            var pts = run.spec.Points;
                            // The direction at each end points outward: with points (0,0,0),
                            // (1,0,0), … the start gets (0,0,0) − (1,0,0) = (−1,0,0).
                            XYZ eind = isStart ? pts[0] : pts[pts.Count - 1];
                            XYZ buur = isStart ? pts[1] : pts[pts.Count - 2];
                            ConnectPlan plan = PlanConnect(ctx.doc, eind, (eind - buur).Normalize(),
                                new ElementId(connId.Value), run.spec.Domain, run.hasElbow);
                            run.conns[kant] = plan.ToRow(connId.Value);
                            // An impossible connection is an error for the run but does not stop
                            // it from being planned or built.
                            if (plan.Method == null)
                                run.fouten.Add("verbinding " + kant + " niet mogelijk: " + plan.Reason);
                        }

                        // verloopBij collects joints k whose two segments run the same way (dot of
                        // unit directions > 0.99999); these get a transition instead of an elbow.
                        run.verloopBij = new HashSet<int>();
                        for (int k = 0; k < run.nSeg - 1; k++)
                        {
                            var pts = run.spec.Points;
                            if ((pts[k + 1] - pts[k]).Normalize().DotProduct((pts[k + 2] - pts[k + 1]).Normalize()) > 0.99999)
                                run.verloopBij.Add(k);
                        }
                        if (run.spec.SegDiam.Count > 0)
                            row["segment_diameters_mm"] = run.spec.SegDiam.Select(x => R(x * MM)).ToList();

                        if (dryRun)
                        {
                            row["status"] = "zou_maken";
                            row["segmenten_gepland"] = run.nSeg;
                            // Each joint is either a bend or a transition: 3 segments with one
                            // straight joint give 3 − 1 − 1 = 1 bend and 1 transition.
                            row["bochten_gepland"] = run.nSeg - 1 - run.verloopBij.Count;
                            row["verlopen_gepland"] = run.verloopBij.Count;
                            row["lengte_gepland_mm"] = R(lengte * MM);
                            continue;
                        }

                        run.segIds = new List<ElementId>();
                        run.fitIds = new List<ElementId>();
                        var groepFouten = new List<string>();
                        // RunGroup runs Bouw as one group; its errors are copied into the run's
                        // own list before the result is checked.
                        bool ok = RunGroup(ctx.doc, $"MEP-run {loop.i} ({run.spec.Kind})", groepFouten, run.Bouw);
                        foreach (string melding in groepFouten)
                            run.fouten.Add(melding);
                        if (!ok)
                        {
                            row["status"] = "fout";
                            continue;
                        }

                        // The ids are resolved again after commit; only ids that are still
                        // MEPCurve segments or existing elements are reported.
                        List<MEPCurve> segs = run.segIds.Select(ctx.AlsSegment).Where(m => m != null).ToList();
                        List<ElementId> fits = run.fitIds.Where(ctx.Bestaat).ToList();
                        ((List<long>)row["segment_ids"]).AddRange(segs.Select(c => c.Id.Value));
                        ((List<long>)row["fitting_ids"]).AddRange(fits.Select(id => id.Value));
                        // Total length is the sum of the segment curves only, so fittings do not
                        // count.
                        double totaal = segs.Sum(m => ((LocationCurve)m.Location).Curve.Length);
                        row["lengte_totaal_mm"] = R(totaal * MM);
                        if (segs.Count > 0)
                            row["maat"] = ReadSize(segs[0], run.spec);

                        if (run.spec.SegDiam.Count > 0)
                        {
                            // Only the first nSeg segment ids are checked, in order, against
                            // SegDiam; a missing or non-pipe segment reads as null and counts as a
                            // mismatch.
                            List<double?> gelezen = run.segIds.Take(run.nSeg).Select(ctx.DiameterMm).ToList();
                            row["segment_diameters_gelezen_mm"] = gelezen;
                            for (int k = 0; k < gelezen.Count; k++)
                            {
                                // The tolerance is 0.5 mm against the rounded requested diameter.
                                if (gelezen[k] == null || Math.Abs(gelezen[k].Value - R(run.spec.SegDiam[k] * MM)) > 0.5)
                                    run.fouten.Add($"read-back: segment {k} heeft diameter {gelezen[k]?.ToString() ?? "?"} mm, gevraagd {R(run.spec.SegDiam[k] * MM)}");
                            }
                            // Transition fitting ids are listed in ascending joint order through
                            // RunState.FitId.
                            row["verloop_ids"] = run.verloopBij.OrderBy(v => v).Select(run.FitId).ToList();
                        }

                        // Any id that can no longer be resolved turns the run into
                        // "gemaakt_met_fouten", even though it was committed.
                        if (segs.Count != run.segIds.Count || fits.Count != run.fitIds.Count)
                            run.fouten.Add("read-back: niet alle elementen zijn er na commit");
                        row["verbonden_segmentuiteinden"] = CountConnectedEnds(segs);
                        row["status"] = run.fouten.Count == 0 ? "gemaakt" : "gemaakt_met_fouten";
                    }
                    catch (Exception ex)
                    {
                        // An exception leaves the status as it was, which is "fout" unless a later
                        // step had already changed it.
                        run.fouten.Add(ex.Message);
                    }
                }

                if (dryRun)
                    notes.Add("dry_run: niets gewijzigd; zou_maken is het plan (verbindingen: methode en afstand)");
                notes.Add("punten in mm, interne coördinaten; z boven het level. Lengte = som van de segmentlengtes, zonder fittings");
                // tellers counts rows per status, and failure_meldingen is capped at the first 100
                // messages.
                return new Dictionary<string, object>
                {
                    ["document"] = ctx.doc.Title,
                    ["dry_run"] = dryRun,
                    ["gevraagd"] = runsIn.Count,
                    ["tellers"] = results.GroupBy(r => (string)r["status"] ?? "?").ToDictionary(g => g.Key, g => g.Count()),
                    ["results"] = results,
                    ["failure_meldingen"] = ctx.meldingen.Take(100).ToList(),
                    ["notes"] = notes,
                };
            }
        }

        /// <summary>
        /// Shares the document and the failure messages across all runs and provides the lookups
        /// that RunState receives as delegates.
        /// </summary>
        private sealed class RunsContext
        {
            public Document doc;
            public List<string> meldingen;

            /// <summary>
            /// True when the id is missing or resolves to something other than an MEPCurve.
            /// </summary>
            internal bool SegOntbreekt(ElementId id)
            {
                return !(doc.GetElement(id) is MEPCurve);
            }

            internal bool FitOntbreekt(ElementId id)
            {
                return doc.GetElement(id) == null;
            }

            /// <summary>
            /// SegBehouden, FitBehouden and Bestaat all only test that the id still resolves to an
            /// element.
            /// </summary>
            internal bool SegBehouden(ElementId id)
            {
                return doc.GetElement(id) != null;
            }

            internal bool FitBehouden(ElementId id)
            {
                return doc.GetElement(id) != null;
            }

            internal MEPCurve AlsSegment(ElementId id)
            {
                return doc.GetElement(id) as MEPCurve;
            }

            internal bool Bestaat(ElementId id)
            {
                return doc.GetElement(id) != null;
            }

            /// <summary>
            /// Only Pipe elements have a diameter here; any other element returns null, in mm
            /// rounded by R.
            /// </summary>
            internal double? DiameterMm(ElementId id)
            {
                var pipe = doc.GetElement(id) as Pipe;
                if (pipe == null)
                    return null;
                return R(pipe.Diameter * MM);
            }
        }

        /// <summary>
        /// Holds the loop index and context that the loop in Run and every RunItem share, so
        /// RunItem.Bouw reads the current run number from it.
        /// </summary>
        private sealed class RunLoop
        {
            public int i;
            public RunsContext ctx;
        }

        private sealed partial class RunItem
        {
            public List<string> fouten;
            public List<string> rnotes;
            public RunSpec spec;
            public List<ElementId> segIds;
            public List<ElementId> fitIds;
            public int nSeg;
            public HashSet<int> verloopBij;
            public Dictionary<string, object> conns;
            public bool hasElbow;
            public RunLoop loop;

            /// <summary>
            /// Created in Bouw; FitId depends on it, so it may only be used after Bouw has run.
            /// </summary>
            public RunState state;

            /// <summary>Bouwt de run via RunState.Bouw met de filters van RunsContext; de ids komen terug in segIds/fitIds.</summary>
            internal bool Bouw()
            {
                // The error, note and connection collections are handed over by reference, so
                // whatever RunState adds to them shows up in this run's result row.
                var b = loop.ctx;
                state = new RunState
                {
                    doc = b.doc, meldingen = b.meldingen, runNr = loop.i, spec = spec, nSeg = nSeg, hasElbow = hasElbow,
                    verloopBij = verloopBij, conns = conns, fouten = fouten, rnotes = rnotes,
                    segOntbreekt = b.SegOntbreekt, fitOntbreekt = b.FitOntbreekt, segBehouden = b.SegBehouden, fitBehouden = b.FitBehouden,
                };
                bool ok = state.Bouw();
                // segIds and fitIds are taken from the state even when Bouw fails.
                segIds = state.segIds;
                fitIds = state.fitIds;
                return ok;
            }

            internal long? FitId(int k) => state.FitId(k);

            internal double[] PuntMm(XYZ q)
            {
                // X and Y are converted to mm, while Z becomes the height above the run's level,
                // matching how the points are given in the request.
                return new[] { R(q.X * MM), R(q.Y * MM), R((q.Z - spec.Level.Elevation) * MM) };
            }
        }
    }
}
