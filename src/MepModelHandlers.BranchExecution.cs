using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace RevitAgent.Addin;

/// <summary>
/// Aftakkingen op een bestaande leiding (connect_to_pipe): verlengstuk, val met
/// bocht, tap of T-/Y-stuk op de geknipte hoofdleiding, met read-back-controle
/// na elke transactie.
/// </summary>
public static partial class MepModelHandlers
{
    private static bool ExecuteAftakking(
        Document doc, AftakPlan pl, int i,
        Dictionary<string, object?> row, List<string> fouten, List<string> meld,
        Dictionary<long, HashSet<long>> familie)
    {
        List<ElementId> nieuweSeg = new(), nieuweFit = new();
        var tapPogingen = new List<string>();
        ElementId finalSeg = ElementId.InvalidElementId;
        ElementId fitting = ElementId.InvalidElementId;
        var knipNieuw = ElementId.InvalidElementId;
        string? modeGebruikt = null, tapEind = null;
        var buren = new List<long>();
        var groepFouten = new List<string>();
        bool geslaagd = RunGroup(doc, $"connect_to_pipe #{i}", groepFouten, () =>
        {
            if (pl.Method == "direct")
                finalSeg = new ElementId(pl.BranchId);
            else
            {
                var (ok, err) = RunTx(doc, $"connect_to_pipe #{i}: {pl.Method}", () =>
                {
                    // Clearing keeps the lists limited to ids created by this build.
                    nieuweSeg.Clear(); nieuweFit.Clear();
                    finalSeg = BouwAftakGeometrie(doc, pl, nieuweSeg, nieuweFit);
                }, meld);
                if (!ok) { fouten.Add($"{pl.Method} teruggerold: {err}"); return false; }
                // Read-back: the final segment must be a pipe and every created segment and elbow
                // must still exist after commit.
                if (doc.GetElement(finalSeg) is not Pipe
                    || nieuweSeg.Any(x => doc.GetElement(x) == null)
                    || nieuweFit.Any(x => doc.GetElement(x) == null))
                { fouten.Add("read-back: verlengstuk of bocht ontbreekt na commit"); return false; }
            }
            if (pl.Mode == "tap")
            {
                // Eerst tegen de hartlijn, dan tegen de buiswand (Q minus de
                // halve buitendiameter van de hoofdleiding).
                foreach (bool buiswand in new[] { false, true })
                {
                    string v = buiswand ? "buiswand" : "hartlijn";
                    ElementId fid = ElementId.InvalidElementId;
                    var (ok, err) = RunTx(doc, $"connect_to_pipe #{i}: tap ({v})", () =>
                        fid = MaakTap(doc, pl, finalSeg, buiswand), meld);
                    if (ok && fid != ElementId.InvalidElementId && doc.GetElement(fid) != null)
                    { fitting = fid; modeGebruikt = "tap"; tapEind = v; break; }
                    tapPogingen.Add($"tap ({v}): {err ?? "geen fitting na commit"}");
                }
                // Without TeeFallback a failed tap ends the connection here. With it, fitting
                // stays invalid and the tee route below takes over.
                if (fitting == ElementId.InvalidElementId && !pl.TeeFallback)
                {
                    fouten.AddRange(tapPogingen);
                    return false;
                }
            }
            if (fitting == ElementId.InvalidElementId)
            {
                ElementId nieuw = ElementId.InvalidElementId;
                var (ok, err) = RunTx(doc, $"connect_to_pipe #{i}: hoofdleiding knippen", () =>
                {
                    // BreakCurve splits the main at Q: pl.MainId keeps one part and the returned
                    // id is the other. Throwing here makes RunTx report failure instead of leaving
                    // a half-split main.
                    nieuw = PlumbingUtils.BreakCurve(doc, pl.MainId, pl.Q);
                    if (nieuw == ElementId.InvalidElementId)
                        throw new InvalidOperationException("BreakCurve gaf geen nieuw element");
                }, meld);
                if (!ok) { fouten.Add($"knippen hoofdleiding teruggerold: {err}"); return false; }
                if (doc.GetElement(nieuw) is not Pipe || doc.GetElement(pl.MainId) is not Pipe)
                { fouten.Add("read-back: deelstukken van de hoofdleiding ontbreken na het knippen"); return false; }
                knipNieuw = nieuw;
                ElementId fid = ElementId.InvalidElementId;
                string fittingNaam = pl.Mode == "wye" ? "Y-stuk" : "T-stuk";
                var (fok, ferr) = RunTx(doc, $"connect_to_pipe #{i}: {fittingNaam}", () =>
                {
                    fid = MaakTee(doc, pl, nieuw, finalSeg);
                    // Controle: Revit kiest het onderdeel via de Junctions-regels;
                    // dat kan een ander stuk zijn dan het gevraagde Y-stuk.
                    if (pl.Mode == "wye"
                        && doc.GetElement(fid) is FamilyInstance glFi
                        && (glFi.Symbol?.Family is { } glFam ? PartTypeOf(glFam) : null) is var gpt
                        && gpt != PartType.Wye && gpt != PartType.LateralTee)
                        throw new InvalidOperationException(
                            $"Revit plaatste {glFi.Symbol?.FamilyName} (PartType {gpt?.ToString() ?? "?"}) in plaats van een Y-stuk; "
                            + "de volgorde van de Junctions-regels bepaalt het onderdeel");
                }, meld);
                if (!fok || fid == ElementId.InvalidElementId || doc.GetElement(fid) == null)
                { fouten.Add($"{fittingNaam} teruggerold: {ferr ?? "geen fitting na commit"}"); return false; }
                fitting = fid;
                modeGebruikt = pl.Mode == "wye" ? "wye" : "tee";
            }
            // Read-back: de aftakking moet aan een fitting zitten.
            var nc = ConnectorAt(doc.GetElement(finalSeg), pl.Q);
            buren = nc != null && nc.IsConnected ? RefOwners(nc).ToList() : new List<long>();
            // At least one neighbour at Q must be a family instance; a branch ending on bare pipe
            // counts as failed.
            if (!buren.Any(b => doc.GetElement(new ElementId(b)) is FamilyInstance))
            {
                fouten.Add($"read-back: aftakking {finalSeg.Value} is na commit niet verbonden met een fitting (buren: {string.Join(", ", buren)}); alles teruggerold");
                return false;
            }
            return true;
        });
        foreach (var f in groepFouten) fouten.Add(f);
        // Tap attempts are recorded even when the group fails, so the row shows why each tap
        // failed.
        if (tapPogingen.Count > 0) row["tap_pogingen"] = tapPogingen;
        if (!geslaagd) return false;
        row["mode_gebruikt"] = modeGebruikt;
        if (modeGebruikt == "tap" && pl.Mode == "tap") row["tap_eindpunt"] = tapEind;
        // A tee fallback still succeeds, but it is reported so the caller sees the tap was not
        // used.
        if (modeGebruikt == "tee" && pl.Mode == "tap")
            fouten.Add("tap mislukt, terugval op T-stuk (zie tap_pogingen)");
        row["fitting_id"] = fitting.Value;
        if (doc.GetElement(fitting) is FamilyInstance fi)
        {
            row["fitting_type"] = $"{fi.Symbol?.FamilyName} : {fi.Symbol?.Name}";
            row["fitting_part_type"] = fi.Symbol?.Family is { } fam
                ? PartTypeOf(fam)?.ToString() : null;
            var conns = AllConnectors(fi).ToList();
            row["fitting_connectors"] = new Dictionary<string, int>
            {
                ["totaal"] = conns.Count,
                ["verbonden"] = conns.Count(x => x.IsConnected),
            };
        }
        row["aftakking_verbonden_met"] = buren;
        // The branch may reach the fitting through another instance; this is only a warning, and
        // the method still returns true.
        if (!buren.Contains(fitting.Value))
            fouten.Add($"aftakking zit niet direct aan fitting {fitting.Value} maar aan {string.Join(", ", buren)} (verloop?)");
        row["laatste_stuk_id"] = finalSeg.Value;
        row["verlengstukken"] = nieuweSeg.Where(x => doc.GetElement(x) != null).Select(x => x.Value).ToList();
        row["bochten"] = nieuweFit.Where(x => doc.GetElement(x) != null).Select(x => x.Value).ToList();
        if (knipNieuw != ElementId.InvalidElementId)
        {
            // Het knipstuk komt in dezelfde familie als het oorspronkelijke hoofd-id.
            row["hoofdleiding_na_knip"] = new long[] { pl.MainId.Value, knipNieuw.Value };
            // Both ids are pointed at the same HashSet, so a later lookup by either half of the
            // split main finds the whole family.
            var fam = Familie(familie, pl.MainGevraagd);
            fam.Add(knipNieuw.Value); fam.Add(pl.MainId.Value);
            familie[knipNieuw.Value] = fam; familie[pl.MainId.Value] = fam;
        }
        // The pattern binds first, so this reads as (Method is one of the four) && BranchIsPipe;
        // only then is the original branch pipe's length reported.
        if (pl.Method is "direct" or "verlengen" or "verlengen_en_val" or "wye_verlengen" && pl.BranchIsPipe
            && doc.GetElement(new ElementId(pl.BranchId)) is Pipe bp
            && bp.Location is LocationCurve blc && blc.Curve is Line bln)
            row["aftakking_lengte_mm"] = R(bln.Length * MM);
        return true;
    }

    /// <summary>Bouwt het verlengstuk plus (voor de val-methoden) de bocht; de
    /// fitting op de hoofdleiding komt later via de tap- of de T-route.</summary>
    private static ElementId BouwAftakGeometrie(Document doc, AftakPlan pl,
        List<ElementId> nieuweSeg, List<ElementId> nieuweFit)
    {
        var branchId = new ElementId(pl.BranchId);
        var bouw = new BranchBuildScope { doc = doc, bid = branchId, pl = pl };
        ElementId verlengEnd;
        switch (pl.Method)
        {
            case "verlengen" or "wye_verlengen":
                // An existing pipe is stretched to Q and stays the final segment. Only a non-pipe
                // branch gets a new straight piece; the block below runs only then.
                if (pl.BranchIsPipe) { ZetEinde(doc, branchId, pl.E, pl.Q); return branchId; }
                {
                    var rechtStuk = bouw.PipeFromBranch(pl.Q);
                    nieuweSeg.Add(rechtStuk.Id);
                    return rechtStuk.Id;
                }
            // P is the knee point. The branch is brought to P here, and the piece P→Q plus the
            // elbow at P are built after the switch.
            case "verlengen_en_val":   // bestaande pijp wordt verlengd en geknikt
                if (pl.BranchIsPipe)
                {
                    ZetEinde(doc, branchId, pl.E, pl.P);
                    verlengEnd = branchId;
                }
                else
                {
                    var recht = bouw.PipeFromBranch(pl.P);
                    nieuweSeg.Add(recht.Id);
                    verlengEnd = recht.Id;
                }
                break;
            case "val" or "haaks_stuk" or "wye_stuk":
            {
                // Nieuw stuk van E naar Q met de diameter van de aftakking, met een bocht op E.
                var tak = (Pipe)doc.GetElement(branchId);
                var valRecht = bouw.NewPipe(pl.E, pl.Q, pl.SystemTypeId, tak.Diameter);
                nieuweSeg.Add(valRecht.Id);
                // Regenerate so the new pipe's connectors exist at E before they are looked up for
                // the elbow.
                doc.Regenerate();
                nieuweFit.Add(bouw.Elbow(bouw.ConnectorOf(branchId, pl.E), bouw.ConnectorOf(valRecht.Id, pl.E)).Id);
                return valRecht.Id;
            }
            default:
                throw new InvalidOperationException($"methode {pl.Method} onbekend");
        }
        // verlengen_en_val: stuk van P naar Q + bocht op P
        doc.Regenerate();
        var rechtP = (Pipe)doc.GetElement(verlengEnd);
        // The plan's system type wins, and the extended pipe's own system type is used only when
        // none was given.
        var systeemType = pl.SystemTypeId != ElementId.InvalidElementId
            ? pl.SystemTypeId : ParamId(rechtP, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
        var bochtStuk = bouw.NewPipe(pl.P, pl.Q, systeemType, rechtP.Diameter);
        nieuweSeg.Add(bochtStuk.Id);
        doc.Regenerate();
        nieuweFit.Add(bouw.Elbow(bouw.ConnectorOf(verlengEnd, pl.P), bouw.ConnectorOf(bochtStuk.Id, pl.P)).Id);
        return bochtStuk.Id;
    }

    /// <summary>Verplaatst het einde van een rechte leiding dat het dichtst bij
    /// <paramref name="van"/> ligt naar <paramref name="naar"/>.</summary>
    private static void ZetEinde(Document doc, ElementId pipeId, XYZ van, XYZ naar)
    {
        if (doc.GetElement(pipeId).Location is not LocationCurve lc)
            throw new InvalidOperationException($"leiding {pipeId.Value} heeft geen LocationCurve");
        if (lc.Curve is not Line line)
            throw new InvalidOperationException($"leiding {pipeId.Value} is niet recht");
        var a = line.GetEndPoint(0);
        var b = line.GetEndPoint(1);
        // The end closer to van is replaced, and a tie replaces the start point. Example:
        // a=(0,0,0), b=(10,0,0), van=(9,0,0) gives a→naar.
        lc.Curve = a.DistanceTo(van) <= b.DistanceTo(van) ? Line.CreateBound(naar, b) : Line.CreateBound(a, naar);
    }

    /// <summary>Zet een tap (Takeoff) van het laatste stuk op de hoofdleiding.
    /// <paramref name="buiswand"/> = true: het stuk eerst inkorten tot de halve
    /// buitendiameter van de hoofdleiding vóór Q.</summary>
    private static ElementId MaakTap(Document doc, AftakPlan pl, ElementId segId, bool buiswand)
    {
        var pipe = doc.GetElement(segId);
        if (buiswand)
        {
            // Laatste stuk inkorten tot de buiswand van de hoofdleiding.
            var line = (((pipe.Location as LocationCurve)?.Curve) as Line)
                ?? throw new InvalidOperationException("laatste stuk is niet recht");
            var p0 = line.GetEndPoint(0); var p1 = line.GetEndPoint(1);
            var end = p0.DistanceTo(pl.Q) <= p1.DistanceTo(pl.Q) ? p0 : p1;          // einde bij Q
            var other = end == p0 ? p1 : p0;                                          // blijft staan
            var outDir = (end - other).Normalize();                                   // van het andere einde naar Q
            // Example: MainOuter = 0.5 ft puts q 0.25 ft before Q, back along the segment's own
            // direction.
            var q = pl.Q - outDir * (pl.MainOuter / 2.0);                             // Q terug tot de buiswand
            // The kept segment must stay longer than 5 mm, or CreateBound would get a degenerate
            // line.
            if (q.DistanceTo(other) <= 0.016404199475065617)                          // 5 mm
                throw new InvalidOperationException("laatste stuk te kort om tot de buiswand in te korten");
            ZetEinde(doc, segId, end, q);
            doc.Regenerate();
        }
        var endCon = ConnectorAt(doc.GetElement(segId), pl.Q)
            ?? throw new InvalidOperationException("connector van het laatste stuk niet gevonden");
        // A connected end means something already sits there, so no tap is stacked on it.
        if (endCon.IsConnected)
            throw new InvalidOperationException("connector van het laatste stuk is al verbonden");
        var mainPipe = doc.GetElement(pl.MainId) as MEPCurve
            ?? throw new InvalidOperationException("hoofdleiding niet meer te vinden");
        FamilyInstance fi;
        try { fi = doc.Create.NewTakeoffFitting(endCon, mainPipe); }
        catch (Exception ex) { throw new InvalidOperationException("NewTakeoffFitting: " + ex.Message); }
        return (fi ?? throw new InvalidOperationException("NewTakeoffFitting gaf null")).Id;
    }

    /// <summary>T-stuk (of Y-stuk) op het knippunt van de hoofdleiding via NewTeeFitting.</summary>
    private static ElementId MaakTee(Document doc, AftakPlan pl, ElementId nieuwId, ElementId segId)
    {
        var main = ConnectorAt(doc.GetElement(pl.MainId), pl.Q);
        var nieuw = ConnectorAt(doc.GetElement(nieuwId), pl.Q);
        // Both run connectors must be open ends within 5 mm of the split point.
        if (main == null || nieuw == null
            || main.Origin.DistanceTo(pl.Q) > 0.016404199475065617 || nieuw.Origin.DistanceTo(pl.Q) > 0.016404199475065617)
            throw new InvalidOperationException("open connectors van de hoofdleiding op het knippunt niet gevonden");
        // After the split the two halves may still be joined at Q; only that link to nieuwId is
        // removed, because NewTeeFitting needs open run connectors.
        if (main.IsConnected)
        {
            // De twee deelstukken kunnen na het knippen aan elkaar gekoppeld zijn;
            // die koppeling moet los voor het T-stuk.
            foreach (Connector r in main.AllRefs)
                if (r.Owner?.Id == nieuwId) { main.DisconnectFrom(r); break; }
        }
        var segConn = ConnectorAt(doc.GetElement(segId), pl.Q)
            ?? throw new InvalidOperationException("connector van de aftakking niet gevonden");
        if (segConn.IsConnected)
            throw new InvalidOperationException("connector van de aftakking is al verbonden");
        FamilyInstance fi;
        try { fi = doc.Create.NewTeeFitting(main, nieuw, segConn); }
        catch (Exception ex) { throw new InvalidOperationException("NewTeeFitting: " + ex.Message); }
        return (fi ?? throw new InvalidOperationException("NewTeeFitting gaf null")).Id;
    }

    /// <summary>Fitting-instanties op de hoofdleiding, als station (afstand
    /// langs de hartlijn vanaf het begin). Twee routes: de connectors van de
    /// hoofdleiding, en fittings/appendages met een LocationPoint dicht bij de
    /// leiding.</summary>
    private static List<(long Id, double X)> FittingsOpHoofdleiding(
        Document doc, Pipe main, Line ml, double outer)
    {
        var result = new Dictionary<long, double>();
        var d = ml.Direction.Normalize();
        var m0 = ml.GetEndPoint(0);
        var as_ = new MainAxisScope { m0 = m0, d = d, main = main };
        foreach (Connector conn in AllConnectors(main))
        {
            if (!conn.IsConnected) continue;
            foreach (Connector r in conn.AllRefs)
            {
                // Refs whose owner or origin cannot be read are skipped.
                try { if (r.Owner is FamilyInstance fi && fi.Id != main.Id) result[fi.Id.Value] = as_.Along(r.Origin); }
                catch { }
            }
        }
        var bb = main.get_BoundingBox(null);
        if (bb != null)
        {
            // Example: outer 0.5 ft gives a margin of 0.25 + 0.656 = 0.906 ft on every side of the
            // box.
            var rand = outer / 2.0 + 0.6561679790026247;   // straal + 200 mm
            var lijn = new Outline(bb.Min - new XYZ(rand, rand, rand), bb.Max + new XYZ(rand, rand, rand));
            // Alleen fittings en appendages, als instanties.
            var cats = new ElementMulticategoryFilter(new List<BuiltInCategory>
            { BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeAccessory });
            foreach (var fi in new FilteredElementCollector(doc)
                .WherePasses(cats).WherePasses(new BoundingBoxIntersectsFilter(lijn))
                .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                // The connector route runs first, so its station at the connector origin wins over
                // the LocationPoint station.
                if (result.ContainsKey(fi.Id.Value)) continue;
                if (fi.Location is not LocationPoint lp) continue;
                var px = as_.Along(lp.Point);
                // Filters on position along the axis, not the bbox. Example: Length 10 ft and
                // outer 0.5 ft accept px from -0.5 to 10.5.
                if (px < -outer || px > ml.Length + outer) continue;   // langs de pijp, niet de bbox
                var q = m0 + d * px;
                var dist = (lp.Point - q).GetLength();
                // Instances off the axis by more than radius + 50 mm still count if a connector is
                // linked to this main.
                var ok = dist <= outer / 2.0 + 0.16404199475065617;   // straal + 50 mm
                if (!ok)
                {
                    // Of één van zijn connectors is verbonden met de hoofdleiding.
                    foreach (Connector c in AllConnectors(fi))
                    {
                        try
                        {
                            if (c.IsConnected && c.AllRefs.Cast<Connector>().Any(n =>
                                n.Owner is MEPCurve mc && mc.Id == main.Id))
                            { ok = true; break; }
                        }
                        catch { }
                    }
                }
                if (ok) result[fi.Id.Value] = px;
            }
        }
        return result.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>Afstand van een punt tot het EINDIGE segment van een lijn -
    /// GEEN oneindige lijn. Een fitting ver voorbij het begin van de leiding
    /// zit op de oneindige lijn maar niet op de leiding.</summary>
    private static double DistToSegment(XYZ x, Line l)
    {
        var a = l.GetEndPoint(0);
        var d = l.Direction.Normalize();
        // The projection is clamped to [0, Length]. A point 3 ft before the start is measured to
        // the start point, not to the extended line.
        var t = Math.Clamp((x - a).DotProduct(d), 0.0, l.Length);
        return x.DistanceTo(a + d * t);
    }

    /// <summary>Ids van de leidingstukken en fittings aan de andere kant van een
    /// connector.</summary>
    private static IEnumerable<long> RefOwners(Connector c)
    {
        var ids = new List<long>();
        try
        {
            foreach (Connector r in c.AllRefs)
            {
                try
                {
                    // The connector's own element is excluded, so a pipe never lists itself.
                    if ((r.Owner is MEPCurve || r.Owner is FamilyInstance) && r.Owner.Id != c.Owner.Id)
                        ids.Add(r.Owner.Id.Value);
                }
                catch { }
            }
        }
        catch { }
        return ids;
    }

    /// <summary>Buitendiameter (parameter, zonder isolatie).</summary>
    private static double OuterDiameter(Pipe p)
    {
        try
        {
            var pm = p.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
            if (pm != null && pm.HasValue && pm.AsDouble() > 0)
                return pm.AsDouble();
        }
        catch { }
        // Falls back to the nominal Diameter when the outer-diameter parameter is missing,
        // unreadable or zero.
        return p.Diameter;
    }

    /// <summary>ElementId uit een element-parameter; InvalidElementId als die ontbreekt.</summary>
    private static ElementId ParamId(Element e, BuiltInParameter bip)
    {
        try
        {
            var p = e.get_Parameter(bip);
            if (p != null && p.StorageType == StorageType.ElementId) return p.AsElementId();
        }
        catch { }
        return ElementId.InvalidElementId;
    }

    /// <summary>Naam van een element via zijn Id; null bij een ongeldig id of
    /// een verwijderd element.</summary>
    private static string? NameOf(Document doc, ElementId id)
        => id == ElementId.InvalidElementId ? null : doc.GetElement(id)?.Name;

    /// <summary>Type-id van de eerste leiding die aan een fitting hangt; null als
    /// er geen Pipe-buur is.</summary>
    private static ElementId NeighbourPipeType(Document doc, Element fitting)
    {
        foreach (Connector c in EndConnectors(fitting))
        {
            if (!c.IsConnected) continue;
            foreach (Connector n in c.AllRefs)
                if (n.Owner is Pipe p) return p.GetTypeId();
        }
        // Callers get null, not InvalidElementId, when no pipe neighbour exists.
        return null!;
    }
}
