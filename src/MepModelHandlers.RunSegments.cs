/*
 * Turns one JSON run item into a validated RunSpec and provides the helpers that draw and inspect
 * the resulting pipe or duct segments. ResolveRun checks the fields and finds the level, curve
 * type and system type by name. It converts millimetre points to feet above the level, merges
 * duplicate and collinear points, and rejects geometry the type's routing preferences cannot
 * serve. It returns null with messages in fouten, or a spec with remarks in notes. CreateSegment
 * draws one segment from that spec and sets its size through SetDouble, which throws on any
 * refusal. ReadSize, CountConnectedEnds and TargetConnectedTo read back sizes and connector state
 * through AllConnectors and EndConnectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;

namespace RevitAgent.Addin;

/// <summary>
/// mep.create_run / mep.modify_run — leidingen en kanalen tekenen. Elk segment krijgt zijn eigen Create-call:
/// systeem, type, niveau en maat. Revit vult zelf bochten/verlopen volgens de routingvoorkeuren — die staan
/// op de PipeType/DuctType, niet in deze call.
/// </summary>
public static partial class MepModelHandlers
{
    /// <summary>Eén run-item uit de payload, naar begrippen die Revit kent: het type leiding/kanaal (kind), het
    /// systeem, het segmenttype → PipeType/DuctType, het niveau en de punten. Geeft null bij een fout (fouten
    /// gevuld); een geslaagd item kan notes verzamelen.</summary>
    private static RunSpec? ResolveRun(Document doc, JsonElement it, List<Level> levels, double shortTol, List<string> fouten, List<string> notes)
    {
        // A non-object item is rejected at once; every later field check only appends to fouten,
        // so one call reports all field errors together.
        if (it.ValueKind != JsonValueKind.Object) { fouten.Add("run is geen object"); return null; }
        var s = new RunSpec();

        // A missing kind becomes an empty string, so it fails the pipe/duct check below instead of
        // throwing.
        var kind = (HandlerUtil.Str(it, "kind") ?? "").Trim().ToLowerInvariant();
        var sysName = HandlerUtil.Str(it, "system_type");
        var segName = HandlerUtil.Str(it, "segment_type");
        var levelName = HandlerUtil.Str(it, "level");
        if (kind != "pipe" && kind != "duct") fouten.Add($"kind '{kind}' onbekend (pipe|duct)");
        if (sysName == null) fouten.Add("system_type ontbreekt");
        if (segName == null) fouten.Add("segment_type ontbreekt");
        if (levelName == null) fouten.Add("level ontbreekt");

        var rawPts = new List<double[]>();
        if (it.TryGetProperty("points_mm", out var pts) && pts.ValueKind == JsonValueKind.Array)
        {
            int pi = 0;
            foreach (var pt in pts.EnumerateArray())
            {
                // A point that is not an array becomes an empty list, so it fails the count check
                // and is reported with its index like any malformed point.
                var a = pt.ValueKind == JsonValueKind.Array ? pt.EnumerateArray().Select(NumEl).ToList() : new List<double?>();
                if (a.Count != 3 || a.Any(v => v is null)) { fouten.Add($"points_mm[{pi}] is geen [x,y,z]"); }
                else rawPts.Add(new[] { a[0]!.Value, a[1]!.Value, a[2]!.Value });
                pi++;
            }
        }
        // Two points are the minimum because a run of n points yields n-1 segments.
        if (rawPts.Count < 2) fouten.Add("points_mm heeft minstens twee punten [x,y,z] nodig");

        // segment_diameters_mm: één diameter per segment, alleen voor een pipe
        List<double>? segD = null;
        // An explicit JSON null counts as absent. Any other non-array value becomes an empty list
        // and fails the "> 0" check.
        if (it.TryGetProperty("segment_diameters_mm", out var sdEl) && sdEl.ValueKind != JsonValueKind.Null)
        {
            var raw = sdEl.ValueKind == JsonValueKind.Array ? sdEl.EnumerateArray().Select(NumEl).ToList() : new List<double?>();
            // The count check runs only when the points were valid. For example, 4 points need
            // exactly 3 diameters. Accepted values are divided by MM, the same conversion the
            // points get.
            if (kind != "pipe") fouten.Add("segment_diameters_mm kan alleen bij kind pipe");
            else if (raw.Count == 0 || raw.Any(x => x is null or <= 0)) fouten.Add("segment_diameters_mm is geen lijst met diameters (> 0)");
            else if (rawPts.Count >= 2 && raw.Count != rawPts.Count - 1)
                fouten.Add($"segment_diameters_mm heeft {raw.Count} waarden; verwacht {rawPts.Count - 1} (één per segment tussen opeenvolgende punten)");
            else segD = raw.Select(x => x!.Value / MM).ToList();
        }

        // Revit-native aansluiting: het id van het element waarop het begin/einde aansluit.
        s.ConnectStart = LongProp(it, "connect_start_to");
        s.ConnectEnd = LongProp(it, "connect_end_to");

        // Stops here if fouten holds any entry, so the level and type lookups below only run on
        // input that passed every check above.
        if (fouten.Count > 0) return null;

        s.Kind = kind;
        s.Domain = kind == "pipe" ? Domain.DomainPiping : Domain.DomainHvac;
        var lvl = FindLevel(levels, levelName!, out var lErr);
        if (lvl is null) { fouten.Add(lErr!); return null; }
        s.Level = lvl;

        if (kind == "pipe")
        {
            var pt = ByName(Collect<PipeType>(doc), segName!, "PipeType", fouten);
            var pst = ByName(Collect<PipingSystemType>(doc), sysName!, "PipingSystemType", fouten);
            if (pt is null || pst is null) return null;
            s.CurveType = pt; s.SystemType = pst;
            var d = Num(it, "diameter_mm");
            if (segD is not null)
            {
                // Compares in the converted unit with a tiny tolerance. On a mismatch the
                // per-segment list wins and only a note is added.
                if (d.HasValue && Math.Abs(d.Value / MM - segD[0]) > 1e-9) notes.Add("diameter_mm wijkt af van segment_diameters_mm[0]; segment_diameters_mm geldt");
                // Multiplied back by MM so the shared check and division below treat both sources
                // the same way.
                d = segD[0] * MM;
            }
            if (d is null || d <= 0) { fouten.Add("diameter_mm (> 0) of segment_diameters_mm is verplicht voor een pipe"); return null; }
            s.Diameter = d / MM;
            // Without a Segments rule Revit cannot pick a pipe segment, so the run is refused
            // before anything is drawn.
            if (RuleCount(pt, RoutingPreferenceRuleGroupType.Segments) == 0)
            { fouten.Add($"PipeType '{pt.Name}' heeft geen Segments-regel in de routing preferences; leidingen niet te maken"); return null; }
            // A Transitions rule is only demanded when the diameters actually differ. For example,
            // [50, 50, 50] passes without one, but [50, 40] does not.
            if (segD is not null && segD.Distinct().Count() > 1 && RuleCount(pt, RoutingPreferenceRuleGroupType.Transitions) == 0)
            { fouten.Add($"PipeType '{pt.Name}' heeft geen Transitions-regel in de routing preferences; verloop niet te maken"); return null; }
        }
        else
        {
            var dt = ByName(Collect<DuctType>(doc), segName!, "DuctType", fouten);
            var mst = ByName(Collect<MechanicalSystemType>(doc), sysName!, "MechanicalSystemType", fouten);
            if (dt is null || mst is null) return null;
            s.CurveType = dt; s.SystemType = mst;
            // The duct type's profile decides which size fields are required: round needs
            // diameter_mm, rectangular and oval need width_mm and height_mm.
            s.Shape = DuctShape(dt);
            if (s.Shape == ConnectorProfileType.Round)
            {
                var d = Num(it, "diameter_mm");
                if (d is null || d <= 0) { fouten.Add($"DuctType '{dt.Name}' is rond: diameter_mm (> 0) is verplicht"); return null; }
                s.Diameter = d / MM;
            }
            else if (s.Shape is ConnectorProfileType.Rectangular or ConnectorProfileType.Oval)
            {
                var w = Num(it, "width_mm"); var h = Num(it, "height_mm");
                if (w is null || w <= 0 || h is null || h <= 0) { fouten.Add($"DuctType '{dt.Name}' is {s.Shape}: width_mm en height_mm (> 0) zijn verplicht"); return null; }
                s.Width = w / MM; s.Height = h / MM;
            }
            else { fouten.Add($"DuctType '{dt.Name}': vorm onbekend"); return null; }
        }

        // punten omzetten (feet, relatief aan het niveau) en samenvoegen
        var feetPts = rawPts.Select(r => new XYZ(r[0] / MM, r[1] / MM, lvl.Elevation + r[2] / MM)).ToList();
        // feetPts[0] exists because fewer than two points already returned above. mergedD stays
        // one entry shorter than merged: entry j is the diameter of the span from merged[j] to
        // merged[j+1].
        var merged = new List<XYZ> { feetPts[0] };
        var mergedD = new List<double>();
        int dropped = 0, straightened = 0;
        for (int i = 1; i < feetPts.Count; i++)
        {
            var pnt = feetPts[i];
            // Without per-segment diameters every span carries 0, so the equal-diameter test below
            // always holds and every collinear point is merged.
            var segDiam = segD is not null ? segD[i - 1] : 0; // over span merged[-1]→punt
            // A point within Tol of the last kept point is skipped, and its span's diameter is
            // discarded with it.
            if (pnt.DistanceTo(merged[merged.Count - 1]) <= Tol) { dropped++; continue; } // dubbel punt
            if (merged.Count >= 2)
            {
                // d1 is the last kept span's direction and d2 the direction to the new point; a
                // dot near 1 means the two spans run straight on.
                var d1 = (merged[merged.Count - 1] - merged[merged.Count - 2]).Normalize();
                var d2 = (pnt - merged[merged.Count - 1]).Normalize();
                double dot = d1.DotProduct(d2);
                // Zelfde diameter op beide kanten → aansluitende spans vormen één rechte doorloop:
                // samenvoegen tot één segment.
                if (dot > 1.0 - ParTol && Math.Abs(mergedD[mergedD.Count - 1] - segDiam) < 1e-9)
                {
                    // Moves the end of the last span instead of adding a point. For example,
                    // (0,0,0), (1000,0,0), (2000,0,0) with equal diameters become one span from 0
                    // to 2000.
                    merged[merged.Count - 1] = pnt; straightened++;
                    continue;
                }
                // A dot near -1 means the run doubles back on itself, which no elbow can connect,
                // so the item is refused.
                if (dot < -1.0 + ParTol)
                { fouten.Add($"richting keert om bij punt ({R(merged[merged.Count - 1].X * MM)}, {R(merged[merged.Count - 1].Y * MM)}); dat kan niet met een bocht"); return null; }
            }
            merged.Add(pnt); mergedD.Add(segDiam);
        }
        // Happens when all points coincide, for example [0,0,0] twice.
        if (merged.Count < 2) { fouten.Add("na samenvoegen van dubbele punten blijft er geen segment over"); return null; }
        if (dropped > 0) notes.Add($"{dropped} dubbel punt/punten overgeslagen");
        if (straightened > 0) notes.Add($"{straightened} collineair tussenpunt/-punten samengevoegd (rechte doorloop als één segment)");
        if (segD is not null)
        {
            s.SegDiam = mergedD;
            // The first span's diameter becomes the run diameter, so size checks and reports that
            // use s.Diameter refer to that first span.
            s.Diameter = mergedD[0];
            // verloop only at the through-point between the two spans of a collinear diameter change;
            // a diameter change that lands in a bend is rejected
            for (int k = 0; k < merged.Count - 2; k++)
            {
                if (Math.Abs(mergedD[k] - mergedD[k + 1]) < 1e-9) continue;
                // A diameter change at merged[k+1] is only allowed when both adjacent spans are
                // collinear, because the reducer must sit on a straight through-point.
                var dot = (merged[k + 1] - merged[k]).Normalize().DotProduct((merged[k + 2] - merged[k + 1]).Normalize());
                if (dot <= 1.0 - ParTol)
                { fouten.Add($"diameter wisselt ({R(mergedD[k] * MM)} → {R(mergedD[k + 1] * MM)}) in een bocht bij punt {k + 1}; een verloop kan alleen op een recht doorgaand punt (zet een tussenpunt op het rechte stuk)"); return null; }
            }
        }

        // te-korte segmenten: korter dan de korte-lijntolerantie is een fout, korter dan 2× de maat een note
        double sizeRef = s.Diameter is double da ? da : Math.Max(s.Width ?? 0, s.Height ?? 0);
        for (int k = 0; k < merged.Count - 1; k++)
        {
            double segLen = merged[k].DistanceTo(merged[k + 1]);
            // With per-segment diameters each segment is measured against its own diameter, not
            // the first one.
            double localD = s.SegDiam.Count > 0 ? s.SegDiam[k] : sizeRef;
            if (segLen <= shortTol)
            { fouten.Add($"segment {k} is korter dan de korte-lijntolerantie van Revit"); return null; }
            if (segLen < 2.0 * localD)
                notes.Add($"segment {k} ({R(segLen * MM)} mm) is korter dan 2× de maat: bochten of verlopen passen mogelijk niet");
        }
        s.Points = merged;
        int bends = 0;
        // Collinear points left over from a diameter change are not counted, since their dot
        // product stays above 1 - ParTol.
        for (int k = 0; k < merged.Count - 2; k++)
        {
            var d1 = merged[k + 1] - merged[k];
            var d2 = merged[k + 2] - merged[k + 1];
            if (d1.Normalize().DotProduct(d2.Normalize()) <= 1.0 - ParTol) bends++;
        }
        // Any real bend needs an Elbows rule, otherwise Revit could not place the fittings between
        // the segments.
        if (bends > 0 && !HasElbowRule(s.CurveType))
        {
            fouten.Add($"{(kind == "pipe" ? "PipeType" : "DuctType")} '{s.CurveType.Name}' heeft geen Elbows-regel in de routing preferences; {bends} bocht(en) nodig. Run niet gemaakt");
            return null;
        }

        // The classification is only added as a note, so a failure to read it is swallowed and the
        // spec is still returned.
        try
        {
            // Any system type that is not a PipingSystemType is cast to MechanicalSystemType,
            // which matches the duct branch above.
            notes.Add($"systeemclassificatie: {(s.SystemType is PipingSystemType pst3 ? pst3.SystemClassification : ((MechanicalSystemType)s.SystemType).SystemClassification)}");
        }
        catch { }
        return s;
    }

    /// <summary>Vindt een type op exacte naam (anders unieke hoofdletter-ongevoelige vergelijking). Bij meerdere
    /// exacte/hoofdletter-ongevoelige overeenkomsten: foutmelding (geen stille keuze).</summary>
    private static T? ByName<T>(IEnumerable<T> all, string name, string label, List<string> fouten) where T : Element
    {
        var list = all.ToList();
        var exact = list.Where(e => e.Name == name).ToList();
        // A single exact match wins even if other names differ from it only in letter case.
        if (exact.Count == 1) return exact[0];
        var ci = list.Where(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
        // The case-insensitive match is used only when there is no exact match. For example, a
        // search for "Pvc" among "PVC" and "pvc" finds two candidates and is reported as not
        // unique.
        if (exact.Count == 0 && ci.Count == 1) return ci[0];
        if (exact.Count > 1 || ci.Count > 1) { fouten.Add($"{label} '{name}' is niet uniek"); return null; }
        // The message lists at most 20 available names, sorted alphabetically, to help pick the
        // right one.
        fouten.Add($"{label} '{name}' niet gevonden (wel: {string.Join(", ", list.Select(e => e.Name).OrderBy(n => n).Take(20))})"); return null;
    }

    /// <summary>Eén segment tekenen via Pipe.Create/Duct.Create; bij een fout gooien. Voor leidingen kan een eigen
    /// buismaat per segment worden meegegeven (segment_diameters_mm).</summary>
    private static MEPCurve CreateSegment(Document doc, RunSpec s, XYZ a, XYZ b, double? diam = null)
    {
        MEPCurve? mc = s.Kind == "pipe"
            ? (MEPCurve)Pipe.Create(doc, s.SystemType.Id, s.CurveType.Id, s.Level.Id, a, b)
            : Duct.Create(doc, s.SystemType.Id, s.CurveType.Id, s.Level.Id, a, b);
        // Failure throws instead of returning null, so the caller deals with one exception path
        // for both creation and sizing.
        if (mc is null) throw new InvalidOperationException($"{s.Kind}.Create gaf null");
        // A pipe uses the per-segment diameter if one is given, otherwise the run diameter. A duct
        // gets either a diameter or width and height, depending on which the spec holds.
        if (s.Kind == "pipe") SetDouble(mc, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, diam ?? s.Diameter!.Value, "diameter");
        else if (s.Diameter is double dd) SetDouble(mc, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, dd, "diameter");
        else { SetDouble(mc, BuiltInParameter.RBS_CURVE_WIDTH_PARAM, s.Width!.Value, "breedte"); SetDouble(mc, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, s.Height!.Value, "hoogte"); }
        return mc;
    }

    /// <summary>
    /// Raises an exception when the parameter is missing, read-only, or rejected by Set, naming the
    /// label in each case.
    /// </summary>
    private static void SetDouble(Element el, BuiltInParameter bip, double v, string label)
    {
        var p = el.get_Parameter(bip);
        if (p is null) throw new InvalidOperationException($"{label}-parameter ontbreekt");
        if (p.IsReadOnly) throw new InvalidOperationException($"{label}-parameter is read-only");
        if (!p.Set(v)) throw new InvalidOperationException($"{label} zetten gaf false");
    }

    /// <summary>Leest de feitelijke maten uit het element naast de gevraagde maat.</summary>
    private static Dictionary<string, object?> ReadSize(MEPCurve mc, RunSpec s)
    {
        var r = new Dictionary<string, object?>();
        if (s.Kind == "pipe")
        {
            r["diameter_mm"] = ParamMm(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, mc);
            // The requested value is rounded to millimetres next to the value read from the
            // element. For a pipe with per-segment diameters it is the first segment's diameter.
            r["gevraagd_mm"] = R(s.Diameter!.Value * MM);
        }
        else if (s.Diameter is not null)
        {
            r["diameter_mm"] = ParamMm(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM, mc);
            r["gevraagd_mm"] = R(s.Diameter.Value * MM);
        }
        else
        {
            r["width_mm"] = ParamMm(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, mc);
            r["height_mm"] = ParamMm(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, mc);
            // For rectangular and oval ducts the requested size is a two-element array [width,
            // height].
            r["gevraagd_mm"] = new[] { R(s.Width!.Value * MM), R(s.Height!.Value * MM) };
        }
        return r;
    }

    /// <summary>Telt de aangesloten uiteinde-connectoren van alle segmenten.</summary>
    private static int CountConnectedEnds(List<MEPCurve> segs)
    {
        // Only End connectors count, and each connected end is counted once for the segment that
        // owns it.
        int n = 0;
        foreach (var mc in segs)
            foreach (var c in EndConnectors(mc))
                if (c.IsConnected) n++;
        return n;
    }

    private static IEnumerable<Connector> AllConnectors(Element el)
    {
        // Curves expose their ConnectorManager directly and family instances expose it through
        // MEPModel. Any other element yields no connectors.
        var cm = (el as MEPCurve)?.ConnectorManager ?? (el as FamilyInstance)?.MEPModel?.ConnectorManager;
        if (cm is null) yield break;
        foreach (Connector c in cm.Connectors) yield return c;
    }

    /// <summary>Alleen de connectoren van type End.</summary>
    private static IEnumerable<Connector> EndConnectors(Element el)
    {
        foreach (var c in AllConnectors(el))
        {
            bool basis;
            // A connector whose type cannot be read is treated as not being an end.
            try { basis = c.ConnectorType == ConnectorType.End; } catch { basis = false; }
            if (basis) yield return c;
        }
    }

    /// <summary>Connector op het uiteinde van één element, dichtst bij het opgegeven punt.</summary>
    private static Connector? ConnectorAt(Element el, XYZ pt)
        => EndConnectors(el).OrderBy(c => c.Origin.DistanceTo(pt)).FirstOrDefault();

    /// <summary>Is het doelelement via een van z'n uiteindeconnectoren verbonden met een van onze
    /// segmenten?</summary>
    private static bool TargetConnectedTo(Document doc, ElementId targetId, HashSet<long> ours)
    {
        // Follows each connected end of the target through AllRefs and reports true as soon as an
        // owner's id value is in ours. Refs that throw are skipped.
        foreach (var c in EndConnectors(doc.GetElement(targetId)))
        {
            if (!c.IsConnected) continue;
            foreach (Connector r in c.AllRefs)
            {
                try { if (r.Owner != null && ours.Contains(r.Owner.Id.Value)) return true; }
                catch { }
            }
        }
        return false;
    }

}
