/*
 * Creates Revit shaft openings from a JSON list of items and returns one result row per item
 * inside a shared envelope. Each item is validated in turn: levels, offsets, a millimetre boundary
 * polygon that is cleaned and checked for edge length and area, and any parameters. Existing shaft
 * openings are matched either on comments or on base level plus corners, so repeated calls report
 * "bestond" instead of creating duplicates. Outside dry run, the opening is created in a
 * transaction inside a group, offsets are set after regeneration, parameters are applied, and the
 * result is read back and compared with the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public static partial class MepModelHandlers
{
    /// <summary>
    /// `create_shaft_opening`: slaande sparingen (Opening z-aligned tot een level) van
    /// een polygoon-boundary in eigen coördinaten. IDEMPOTENT bij herhaling met
    /// identieke `comments` of, zonder comments, identieke begrenzing op hetzelfde
    /// base_level; dubbel bestaan leidt tot geen schrijven maar tot "niet uniek".
    /// </summary>
    public static object CreateShaftOpeningOnMain(UIApplication uiapp, string target, bool dryRun,
        List<JsonElement> items)
    {
        var doc = HandlerUtil.FindDoc(uiapp, target);
        // A document problem returns immediately through Fail, before any item row exists.
        var docFout = DocCheck(doc, target, dryRun);
        if (docFout != null) return Fail(docFout);
        var meldingen = new List<string>();
        // The Context is relabelled per item below, so whatever the scope records can be tied to
        // an item index.
        using var dialogs = new DialogSwallowScope(uiapp) { Context = "create_shaft_opening" };
        // Korte-lijntolerantie van Revit (interne eenheden): kortere zijden worden afgewezen.
        double korteLijnTol = uiapp.Application.ShortCurveTolerance;

        var resultaat = new List<Dictionary<string, object?>>();
        // Levels are collected once and reused by every FindLevel call in the loop.
        var levels = Collect<Level>(doc).ToList();

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var fouten = new List<string>();
            // Each row starts as "fout", so any early continue or caught exception leaves it
            // marked failed; fouten is stored by reference, so later additions show up in the row.
            var rij = new Dictionary<string, object?>
                { ["index"] = i, ["status"] = "fout", ["element_id"] = null, ["fouten"] = fouten };
            resultaat.Add(rij);
            dialogs.Context = $"create_shaft_opening #{i}";
            try
            {
                if (item.ValueKind != JsonValueKind.Object)
                { fouten.Add("sparing is geen object"); continue; }
                string? laag = HandlerUtil.Str(item, "base_level");
                string? hoog = HandlerUtil.Str(item, "top_level");
                // Missing offsets default to 0 mm.
                double baseOffMm = Num(item, "base_offset_mm") ?? 0.0;
                double topOffMm = Num(item, "top_offset_mm") ?? 0.0;
                // Both checks run before any continue, so every missing field is reported at once.
                if (laag == null) fouten.Add("base_level ontbreekt");
                if (hoog == null) fouten.Add("top_level ontbreekt");

                var pts = new List<XYZ>();
                if (item.TryGetProperty("boundary_mm", out var bnd)
                    && bnd.ValueKind == JsonValueKind.Array)
                {
                    int k = 0;
                    foreach (var v in bnd.EnumerateArray())
                    {
                        // A non-array entry becomes an empty list and fails the count check; a
                        // third number is accepted but ignored, and z is forced to 0.
                        var paar = v.ValueKind == JsonValueKind.Array
                            ? v.EnumerateArray().Select(NumEl).ToList() : new List<double?>();
                        if (paar.Count is < 2 or > 3 || paar.Any(x => x == null))
                            fouten.Add($"boundary_mm[{k}] is geen [x,y]");
                        else
                            pts.Add(new XYZ(paar[0]!.Value / MM, paar[1]!.Value / MM, 0));
                        k++;
                    }
                }
                else fouten.Add("boundary_mm ontbreekt ([[x,y], ...])");

                // ItemParams adds its own parse errors, so the continue that follows fires on
                // boundary, level-name and parameter problems together.
                var prms = ItemParams(item, fouten);
                if (fouten.Count > 0) continue;

                // Sluitpunt en opeenvolgende dubbele punten weghalen.
                if (pts.Count >= 2 && pts[0].DistanceTo(pts[pts.Count - 1]) <= Tol)
                    pts.RemoveAt(pts.Count - 1);
                // Example: A,A,B,C,A loses the closing A to become A,A,B,C, then the repeated A to
                // become A,B,C.
                var schoon = new List<XYZ>();
                foreach (var p in pts)
                    if (schoon.Count == 0 || schoon[schoon.Count - 1].DistanceTo(p) > Tol) schoon.Add(p);
                pts = schoon;
                // Fewer than three distinct points cannot enclose an area.
                if (pts.Count < 3)
                { fouten.Add("boundary_mm heeft minstens drie verschillende punten nodig"); continue; }
                // Zijden die niet langer zijn dan de korte-lijntolerantie weigert Revit.
                for (int k = 0; k < pts.Count; k++)
                    if (pts[k].DistanceTo(pts[(k + 1) % pts.Count]) <= korteLijnTol)
                        fouten.Add($"zijde {k} is korter dan de korte-lijntolerantie");
                // Shoelace sum: somX2 is twice the signed area in internal units squared, and Abs
                // removes the winding direction; multiplying by MM*MM gives mm² and dividing by
                // 1e6 gives m², so a 1000 by 1000 mm square yields 1 m², while anything under
                // 0.0001 m² (100 mm²) is rejected.
                double somX2 = 0.0;
                for (int k = 0; k < pts.Count; k++)
                { var a = pts[k]; var b = pts[(k + 1) % pts.Count]; somX2 += a.X * b.Y - b.X * a.Y; }
                if (Math.Abs(somX2) / 2.0 * MM * MM / 1e6 < 0.0001)
                    fouten.Add("polygoon heeft geen oppervlak");

                // The null-forgiving operators hold because a missing name already caused a
                // continue; edge and area errors are collected together with level errors before
                // the check below.
                var bl = FindLevel(levels, laag!, out var laagFout);
                var tl = FindLevel(levels, hoog!, out var hoogFout);
                if (bl == null) fouten.Add(laagFout!);
                if (tl == null) fouten.Add(hoogFout!);
                if (fouten.Count > 0) continue;
                // Absolute bottom and top are compared in internal units; for example, base level
                // 0 and top level 3000 mm with top offset -3000 give equal heights and are
                // rejected.
                if (tl!.Elevation + topOffMm / MM <= bl!.Elevation + baseOffMm / MM + Tol)
                { fouten.Add("bovenkant ligt niet boven de onderkant"); continue; }
                rij["base_level"] = bl.Name;
                rij["top_level"] = tl!.Name;

                // The plan is reported on every path that gets this far, including dry run and
                // existing matches; the absolute heights are level elevation in mm plus offset.
                rij["gepland"] = new Dictionary<string, object?>
                {
                    ["hoekpunten_mm"] = pts.Select(q => new double[]
                        { R(q.X * MM), R(q.Y * MM) }).ToList(),
                    ["oppervlak_m2"] = Math.Round(Math.Abs(somX2) / 2.0 * MM * MM / 1e6, 4),
                    ["base_offset_mm"] = R(baseOffMm),
                    ["top_offset_mm"] = R(topOffMm),
                    ["onderkant_abs_mm"] = R(bl!.Elevation * MM + baseOffMm),
                    ["bovenkant_abs_mm"] = R(tl!.Elevation * MM + topOffMm),
                };

                // Dedupe op comments of, zonder comments, op base-level plus hoekpunten.
                string? comments = CommentsWanted(prms);
                // The query runs once per item, so an opening created for an earlier item is
                // matched by a later identical item.
                var alle = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ShaftOpening).WhereElementIsNotElementType()
                    .OfType<Opening>().ToList();
                List<Opening> reeds;
                if (comments != null)
                {
                    reeds = alle.Where(o => CommentsOf(o) == comments).ToList();
                    rij["herkend_op"] = "comments";
                }
                else
                {
                    // The geometry match compares only the base level constraint and the corners,
                    // not the top level or the offsets.
                    reeds = alle.Where(o => ParamId(o, BuiltInParameter.WALL_BASE_CONSTRAINT) == bl!.Id
                              && SameCorners(OpeningCorners(o), pts)).ToList();
                    rij["herkend_op"] = "geometrie";
                }
                // Several matches make the item ambiguous, so nothing is written.
                if (reeds.Count > 1)
                { fouten.Add($"{reeds.Count} bestaande sparingen passen ({string.Join(", ", reeds.Select(o => o.Id.Value))}); niet uniek"); continue; }
                if (reeds.Count == 1)
                {
                    rij["status"] = "bestond";
                    rij["element_id"] = reeds[0].Id.Value;
                    // An existing match is only read and reported, never modified.
                    rij["sparing"] = ReadShaft(doc, reeds[0]);
                    continue;
                }
                // herkend_op appears only on rows that matched an existing opening.
                rij.Remove("herkend_op");
                // Dry run stops here, before any group or transaction.
                if (dryRun) { rij["status"] = "zou_maken"; continue; }

                ElementId newId = ElementId.InvalidElementId;
                var paramRows = new Dictionary<string, object?>();
                // paramRows is attached by reference and filled later by ZetParams.
                if (prms.Count > 0) rij["params"] = paramRows;
                var groupNotes = new List<string>();
                // Returning false from the lambda signals failure to RunGroup; the transaction and
                // the parameter writes run inside the same group.
                bool ok = RunGroup(doc, "Schachtsparing", groupNotes, () =>
                {
                    var (txOk, txFout) = RunTx(doc, "Schachtsparing", () =>
                    {
                        // Boundary op de hoogte van het base-level; de offsets volgen na regenerate.
                        var lijnen = new CurveArray();
                        for (int k = 0; k < pts.Count; k++)
                        {
                            // Every boundary vertex lies at the base level elevation; the offsets
                            // are applied afterwards as parameters.
                            var vanaf = new XYZ(pts[k].X, pts[k].Y, bl!.Elevation);
                            var tot = new XYZ(pts[(k + 1) % pts.Count].X, pts[(k + 1) % pts.Count].Y,
                                              bl.Elevation);
                            lijnen.Append(Line.CreateBound(vanaf, tot));
                        }
                        // A null result becomes an exception, so RunTx reports the failure instead
                        // of leaving newId invalid.
                        var opening = doc.Create.NewOpening(bl!, tl!, lijnen)
                                      ?? throw new InvalidOperationException("NewOpening gaf null");
                        newId = opening.Id;
                        doc.Regenerate();
                        SetLen(opening, BuiltInParameter.WALL_BASE_OFFSET, "Base Offset", baseOffMm / MM);
                        SetLen(opening, BuiltInParameter.WALL_TOP_OFFSET, "Top Offset", topOffMm / MM);
                    }, meldingen);
                    // A failed transaction adds its message and ends the group as failed.
                    if (!txOk) { fouten.Add("sparing teruggerold: " + txFout); return false; }
                    if (doc.GetElement(newId) is not Opening)
                    { fouten.Add("read-back: sparing niet gevonden na commit"); return false; }
                    // A message from a successful transaction is kept as a note, not treated as a
                    // failure.
                    if (txFout != null) groupNotes.Add(txFout);
                    ZetParams(doc, newId, prms, paramRows, fouten, meldingen, "Schachtsparing: parameters");
                    return true;
                });
                // Group notes are copied into the row whether or not the group succeeded.
                foreach (var x in groupNotes) fouten.Add(x);
                // This also catches an opening that is gone once the group ends.
                if (!ok || doc.GetElement(newId) is not Opening sparing)
                { rij["status"] = "fout"; continue; }
                rij["element_id"] = newId.Value;
                var gelezen = ReadShaft(doc, sparing);
                rij["sparing"] = gelezen;
                // Read-back van offsets en hoekpunten.
                if (gelezen["base_offset_mm"] is double gb && Math.Abs(gb - baseOffMm) > 0.5)
                    fouten.Add("read-back: base offset wijkt af");
                if (gelezen["top_offset_mm"] is double gt && Math.Abs(gt - topOffMm) > 0.5)
                    fouten.Add("read-back: top offset wijkt af");
                if (!SameCorners(OpeningCorners(sparing), pts))
                    fouten.Add("read-back: hoekpunten wijken af");
                // Read-back differences do not remove the created element; the row status only
                // flags them.
                rij["status"] = fouten.Count == 0 ? "gemaakt" : "gemaakt_met_fouten";
            }
            catch (Exception ex) { fouten.Add(ex.Message); }
        }

        // Envelope notes: the dry-run legend is added only in dry run, and the note on linked
        // models is added on every call.
        var e = new List<string>();
        if (dryRun)
            e.Add("dry_run: niets gewijzigd; zou_maken is het plan, bestond = al aanwezig (herkend_op)");
        e.Add("een shaft opening snijdt alleen vloeren, daken en plafonds van het eigen model, niet die van links");
        var env = Envelope(doc, dryRun, items.Count, resultaat, meldingen, e);
        // Captured dialogs are written into the envelope before it is returned.
        dialogs.WriteTo(env);
        return env;
    }
}
