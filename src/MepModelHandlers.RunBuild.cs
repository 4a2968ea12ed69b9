/*
 * Builds one pipe or duct run inside Revit transactions and verifies the result. RunState.Bouw
 * first creates every segment plus a fitting at each interior point in one transaction, then
 * checks that those elements still exist. After that it tries, in a separate transaction per end,
 * to connect the first or last segment to a target element. VerbindPoging carries one such attempt
 * and reports back the method and reason. NiveauPunt and VerbindStap are small helpers for
 * level-relative points and for connection steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

public static partial class MepModelHandlers
{
    /// <summary>
    /// Per-run state shared by Bouw, the segment/fitting builder and every VerbindPoging, which
    /// reads doc and spec through its run reference.
    /// </summary>
    sealed class RunState
    {
        public Document doc { get; set; } = null!;
        public List<string> meldingen { get; set; } = null!;
        public int runNr { get; set; }
        public RunSpec spec { get; set; } = null!;
        public int nSeg { get; set; }
        public bool hasElbow { get; set; }
        /// <summary>
        /// Indices k of interior points where segments k and k+1 get a transition fitting instead
        /// of an elbow.
        /// </summary>
        public HashSet<int> verloopBij { get; set; } = null!;
        /// <summary>
        /// Keyed by "start" and "end"; each value is a dictionary whose "methode", "gelukt" and
        /// "reden" entries Bouw overwrites.
        /// </summary>
        public Dictionary<string, object?> conns { get; set; } = null!;
        public List<string> fouten { get; set; } = null!;
        public List<string> rnotes { get; set; } = null!;
        public List<ElementId> segIds { get; } = new();
        public List<ElementId> fitIds { get; } = new();

        // Filters van de aanroeper voor de read-back na commit.
        public Func<ElementId, bool> segOntbreekt { get; set; } = null!;
        public Func<ElementId, bool> fitOntbreekt { get; set; } = null!;
        public Func<ElementId, bool> segBehouden { get; set; } = null!;
        public Func<ElementId, bool> fitBehouden { get; set; } = null!;

        /// <summary>
        /// Returns false only when the build transaction fails or the read-back finds elements
        /// missing; a failed end connection is only recorded in conns and fouten, and the run still
        /// returns true.
        /// </summary>
        internal bool Bouw()
        {
            var (ok, melding) = RunTx(doc, $"MEP-run {runNr}: segmenten en bochten", MaakSegmentenEnBochten, meldingen);
            if (!ok)
            {
                fouten.Add("run teruggerold: " + melding);
                return false;
            }
            if (melding != null)
                rnotes.Add(melding);

            // Committing can still leave created elements gone, so the caller's filters re-check
            // every id before connecting anything.
            if (segIds.Any(segOntbreekt) || fitIds.Any(fitOntbreekt))
            {
                fouten.Add("read-back: segmenten of bochten ontbreken na commit");
                return false;
            }

            var einden = new (string kant, long? tid, bool aanBegin)[]
            {
                ("start", spec.ConnectStart, true),
                ("end", spec.ConnectEnd, false),
            };
            foreach (var (kant, tid, aanBegin) in einden)
            {
                if (!tid.HasValue) continue;
                var info = (Dictionary<string, object?>)conns[kant]!;
                // Set to false up front so an end that is skipped or fails never keeps an earlier
                // true.
                info["gelukt"] = false;
                if (info["methode"] == null) continue;

                var poging = new VerbindPoging
                {
                    run = this,
                    tid = tid,
                    extraSeg = new List<ElementId>(),
                    extraFit = new List<ElementId>(),
                    segId = aanBegin ? segIds[0] : segIds[segIds.Count - 1],
                    refPt = aanBegin ? spec.Points[0] : spec.Points[spec.Points.Count - 1],
                };
                var (gelukt, txFout) = RunTx(doc, $"MEP-run {runNr}: verbinding {kant}", poging.VoerUit, meldingen);
                info["methode"] = poging.methode;
                if (!gelukt)
                {
                    info["reden"] = poging.reden ?? txFout;
                    fouten.Add("verbinding " + kant + " niet gemaakt: " + (poging.reden ?? txFout));
                    continue;
                }

                // Segments added by the connection attempt count as part of the run when checking
                // what the target is attached to.
                var runIds = new HashSet<long>(segIds.Concat(poging.extraSeg).Select(id => id.Value));
                bool verbonden = TargetConnectedTo(doc, new ElementId(tid.Value), runIds);
                info["gelukt"] = verbonden;
                if (!verbonden)
                {
                    info["reden"] = "read-back: doelconnector niet verbonden met de run";
                    fouten.Add("verbinding " + kant + ": read-back niet verbonden");
                }
                // Extra elements are appended only after the check and only where the caller's
                // filter keeps them.
                segIds.AddRange(poging.extraSeg.Where(segBehouden));
                fitIds.AddRange(poging.extraFit.Where(fitBehouden));
            }
            return true;
        }

        /// <summary>
        /// Needs nSeg + 1 points; SegDiam is either empty (no per-segment diameter) or indexed per
        /// segment.
        /// </summary>
        void MaakSegmentenEnBochten()
        {
            // Clearing makes the id lists hold only what this pass created.
            segIds.Clear();
            fitIds.Clear();
            for (int k = 0; k < nSeg; k++)
            {
                double? diam = spec.SegDiam.Count > 0 ? spec.SegDiam[k] : null;
                segIds.Add(CreateSegment(doc, spec, spec.Points[k], spec.Points[k + 1], diam).Id);
            }
            // Regenerating makes the new segments' connectors available before ConnectorAt looks
            // them up.
            doc.Regenerate();

            // Fitting k joins segments k and k+1 at point k+1: with 3 segments, fittings 0 and 1
            // sit at points 1 and 2, so fitIds index matches the bend index.
            for (int k = 0; k < nSeg - 1; k++)
            {
                var knik = spec.Points[k + 1];
                var c1 = ConnectorAt(doc.GetElement(segIds[k]), knik)
                    ?? throw new InvalidOperationException($"geen connector op segment {k} bij knik {k + 1}");
                var c2 = ConnectorAt(doc.GetElement(segIds[k + 1]), knik)
                    ?? throw new InvalidOperationException($"geen connector op segment {k + 1} bij knik {k + 1}");
                bool verloop = verloopBij.Contains(k);
                string soort = verloop ? "verloop" : "bocht";
                FamilyInstance fit;
                try
                {
                    fit = verloop ? doc.Create.NewTransitionFitting(c1, c2) : doc.Create.NewElbowFitting(c1, c2);
                }
                catch (Exception ex)
                {
                    // Rewraps the error with the fitting kind and point number so the failure
                    // message shows which bend broke.
                    throw new InvalidOperationException($"{soort} bij punt {k + 1} mislukt: {ex.Message}");
                }
                if (fit == null)
                    throw new InvalidOperationException($"{soort} bij punt {k + 1}: {(verloop ? "NewTransitionFitting" : "NewElbowFitting")} gaf null");
                fitIds.Add(fit.Id);
            }
        }

        /// <summary>
        /// Returns null for a bend index that has no fitting in fitIds.
        /// </summary>
        internal long? FitId(int k) => k < fitIds.Count ? fitIds[k].Value : null;
    }

    sealed class VerbindPoging
    {
        public RunState run { get; set; } = null!;
        public long? tid { get; set; }
        public ElementId segId { get; set; } = null!;
        public XYZ refPt { get; set; } = null!;
        public List<ElementId> extraSeg { get; set; } = null!;
        public List<ElementId> extraFit { get; set; } = null!;
        public string? methode { get; set; }
        public string? reden { get; set; }

        /// <summary>
        /// Stores the chosen method and reason before throwing, so Bouw can still read them after
        /// the transaction fails.
        /// </summary>
        internal void VoerUit()
        {
            var (gekozen, waarom) = ExecuteConnect(run.doc, run.spec, segId, refPt, new ElementId(tid!.Value), run.hasElbow, extraSeg, extraFit);
            methode = gekozen;
            reden = waarom;
            if (gekozen == null)
                throw new InvalidOperationException(waarom ?? "verbinden niet mogelijk");
        }
    }

    sealed class NiveauPunt
    {
        public Level lvl { get; set; } = null!;

        /// <summary>
        /// Input is in millimetres; x and y are absolute, z is offset from the level's elevation.
        /// </summary>
        internal XYZ Punt(double[] r) => new XYZ(r[0] / MM, r[1] / MM, lvl.Elevation + r[2] / MM);
    }

    sealed class VerbindStap
    {
        public Document doc { get; set; } = null!;
        public ElementId targetId { get; set; } = null!;
        public ConnectPlan plan { get; set; } = null!;
        public ElementId segId { get; set; } = null!;
        public bool atStart { get; set; }
        public XYZ other { get; set; } = null!;

        /// <summary>
        /// Finds the target's end connector again by the connector id stored in the plan, since
        /// connector objects are fetched fresh from the element.
        /// </summary>
        internal Connector DoelConnector() =>
            EndConnectors(doc.GetElement(targetId)).FirstOrDefault(c => c.Id == plan.ConnectorId)
            ?? throw new InvalidOperationException("doelconnector niet meer te vinden");

        internal Connector SegmentConnector(ElementId id, XYZ pt) =>
            ConnectorAt(doc.GetElement(id), pt)
            ?? throw new InvalidOperationException("segmentconnector niet gevonden");

        /// <summary>
        /// Moves one end of the segment while keeping the other at other; atStart keeps the line's
        /// original start-to-end direction.
        /// </summary>
        internal void ZetEindpunt(XYZ to)
        {
            ((LocationCurve)doc.GetElement(segId).Location).Curve =
                atStart ? Line.CreateBound(to, other) : Line.CreateBound(other, to);
        }

        internal FamilyInstance Bocht(Connector c1, Connector c2, string waar)
        {
            FamilyInstance bocht;
            try
            {
                bocht = doc.Create.NewElbowFitting(c1, c2);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("bocht " + waar + " mislukt: " + ex.Message);
            }
            // A null from NewElbowFitting is treated as a failure, like an exception.
            return bocht ?? throw new InvalidOperationException("bocht " + waar + ": NewElbowFitting gaf null");
        }
    }
}
