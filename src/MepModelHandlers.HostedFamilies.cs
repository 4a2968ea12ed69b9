/*
 * Places hosted family instances into existing host elements from a batch of JSON items, producing
 * one result row per item plus shared messages and notes. Each item is validated, its host is
 * resolved by id or by a single Comments match among HostObjects, and its family type is resolved
 * by name and limited to OneLevelBasedHosted or WorkPlaneBased placement. On a straight wall the
 * point is projected onto the wall axis or onto a chosen face. An existence check, by Comments or
 * by type, host and location, then decides whether an instance already exists; only outside a dry
 * run is it created, flipped, host-checked, given its parameters and read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.MEP;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    public static partial class MepModelHandlers
    {
        /// <summary>
        /// Plaats gehoste family-instanties in een host. Per item: family, type,
        /// point_mm, level, host_id of host (+ face, flip_facing/flip_hand).
        /// </summary>
        public static Dictionary<string, object?> PlaceHostedFamilyOnMain(UIApplication app, string target, bool dryRun, List<JsonElement> items)
        {
            Document? doc = HandlerUtil.FindDoc(app, target);
            string? err = DocCheck(doc, target, dryRun);
            if (err != null) return Fail(err);

            // The scope's Context is relabelled per item below, and the scope is written into the
            // returned envelope at the end.
            using var scope = new DialogSwallowScope(app) { Context = "place_hosted_family" };

            var notes = new List<string>();
            var meldingen = new List<string>();
            var rows = new List<Dictionary<string, object?>>();

            // Types and levels are collected once and shared by every item; inside the transaction
            // the symbol is re-fetched by id rather than reusing this instance.
            var syms = Collect<FamilySymbol>(doc!).ToList();
            var levels = Collect<Level>(doc!).ToList();

            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var fouten = new List<string>();
                // Each row starts as "fout" and is added before any check, so an item that stops
                // early or throws keeps that status.
                var row = new Dictionary<string, object?>
                {
                    ["index"] = i,
                    ["status"] = "fout",
                    ["element_id"] = null,
                    ["fouten"] = fouten,
                };
                rows.Add(row);
                scope.Context = $"place_hosted_family #{i}";
                try
                {
                    if (it.ValueKind != JsonValueKind.Object) { fouten.Add("item is geen object"); continue; }
                    string? famName = HandlerUtil.Str(it, "family");
                    string? typeName = HandlerUtil.Str(it, "type");
                    string? levelName = HandlerUtil.Str(it, "level");
                    bool flipF = HandlerUtil.Bool(it, "flip_facing") ?? false;
                    bool flipH = HandlerUtil.Bool(it, "flip_hand") ?? false;
                    // A missing face defaults to "auto", and lowercasing lets "Exterior" pass the
                    // check below.
                    string face = (HandlerUtil.Str(it, "face") ?? "auto").ToLowerInvariant();

                    row["family"] = famName;
                    row["type"] = typeName;
                    row["level"] = levelName;

                    // Validation errors are collected rather than returned one at a time, so one
                    // item can report several problems before the check on fouten stops it.
                    if (typeName == null) fouten.Add("type ontbreekt");
                    if (levelName == null) fouten.Add("level ontbreekt");
                    if (face != "auto" && face != "exterior" && face != "interior")
                        fouten.Add($"face '{face}' onbekend (auto|exterior|interior)");

                    // pt is only used after the fouten check further down, so the null-forgiving
                    // operator is not reached with an unchecked value.
                    double[] pt = Xy(it, "point_mm", fouten)!;
                    var prms = ItemParams(it, fouten);

                    Element? host = null;
                    // host_id wins over host. host may be a number, a numeric string such as
                    // "12345" (read as an id), or any other string such as "W-01", which becomes a
                    // Comments key.
                    long? hostId = LongProp(it, "host_id");
                    string? comments = null;
                    if (hostId == null && it.TryGetProperty("host", out var hj2))
                    {
                        if (hj2.ValueKind == JsonValueKind.Number && hj2.TryGetInt64(out long hn))
                            hostId = hn;
                        else if (hj2.ValueKind == JsonValueKind.String)
                        {
                            if (long.TryParse(hj2.GetString(), out long hs2)) hostId = hs2;
                            else comments = hj2.GetString();
                        }
                    }
                    if (hostId == null && string.IsNullOrWhiteSpace(comments))
                        fouten.Add("host_id (of host: id of Comments-sleutel) ontbreekt");
                    if (fouten.Count > 0) continue;

                    if (hostId != null)
                    {
                        host = doc!.GetElement(new ElementId(hostId.Value));
                        if (host == null)
                        {
                            fouten.Add($"host {hostId} niet gevonden");
                            row["status"] = "host_niet_gevonden";
                            continue;
                        }
                    }
                    else
                    {
                        // Only HostObject elements count as hosts, so a matching family instance
                        // carrying the same Comments is ignored.
                        var hosts = ByComments(doc!, comments!, false).Where(e => e is HostObject).ToList();
                        if (hosts.Count == 0)
                        {
                            fouten.Add($"geen host met Comments '{comments}'" +
                                (dryRun ? " (in een dry-run bestaan wanden uit dezelfde batch nog niet)" : ""));
                            row["status"] = "host_niet_gevonden";
                            continue;
                        }
                        // An ambiguous Comments key is refused, listing at most ten ids. The
                        // status stays "fout" rather than "host_niet_gevonden".
                        if (hosts.Count > 1)
                        {
                            fouten.Add($"{hosts.Count} hosts met Comments '{comments}' ({string.Join(", ", hosts.Select(h => h.Id.Value).Take(10))})");
                            continue;
                        }
                        host = hosts[0];
                        row["host_sleutel"] = comments;
                    }
                    row["host_id"] = host!.Id.Value;
                    row["host_categorie"] = host.Category?.Name;

                    // family-type opzoeken: naam (+ evt. family-naam tegen
                    // namenbotsing)
                    var cand = syms.Where(s => s.Name == typeName &&
                        (famName == null || s.Family.Name == famName)).ToList();
                    if (cand.Count != 1)
                    {
                        fouten.Add(cand.Count == 0
                            ? $"type '{typeName}'{(famName != null ? " van family '" + famName + "'" : "")} niet gevonden (niet geladen?)"
                            : $"type '{typeName}' bestaat in meerdere families ({string.Join(", ", cand.Select(c => c.Family.Name).Distinct().Take(10))}); geef family op");
                        continue;
                    }
                    FamilySymbol sym = cand[0];
                    row["family"] = sym.Family.Name;
                    row["type_id"] = sym.Id.Value;
                    row["category"] = sym.Category?.Name;

                    FamilyPlacementType? ptype = PlacementType(sym.Family);
                    row["placement_type"] = ptype?.ToString();
                    // Only level-hosted and work-plane families are accepted. Plain OneLevelBased
                    // families get a pointer to the non-hosted command.
                    if (ptype != FamilyPlacementType.OneLevelBasedHosted &&
                        ptype != FamilyPlacementType.WorkPlaneBased)
                    {
                        fouten.Add(ptype == FamilyPlacementType.OneLevelBased
                            ? "geweigerd: family is niet gehost (OneLevelBased); gebruik place_family_instances"
                            : $"geweigerd: placement_type {ptype?.ToString() ?? "onbekend"}; alleen OneLevelBasedHosted en WorkPlaneBased (vlakgebonden)");
                        continue;
                    }

                    // level
                    var level = FindLevel(levels, levelName, out string? levelErr);
                    if (level == null) { fouten.Add(levelErr!); continue; }
                    row["level"] = level.Name;

                    // z is optional and measured in millimetres above the level. For example,
                    // point_mm [1000, 2000, 900] gives an internal z of level.Elevation plus 900
                    // mm converted through MM.
                    double? zMm = pt.Length == 3 ? pt[2] : (double?)0;
                    var place = new XYZ(pt[0] / MM, pt[1] / MM, level.Elevation + zMm!.Value / MM);

                    // host als wand: punt op de wandas projecteren (wanden kunnen
                    // schuin staan), vlakkeuze optioneel. Andere hosts: punt
                    // ongewijzigd.
                    Reference? faceRef = null;
                    XYZ refDir = XYZ.BasisX;
                    // Projection applies only to walls whose location is a straight line; arcs and
                    // other hosts fall through to the branches below.
                    if (host is Wall wall && wall.Location is LocationCurve wlc && wlc.Curve is Line wl)
                    {
                        XYZ dir = new XYZ(wl.Direction.X, wl.Direction.Y, 0).Normalize();
                        XYZ a = new XYZ(wl.GetEndPoint(0).X, wl.GetEndPoint(0).Y, place.Z);
                        // s is the distance along the horizontal axis from the wall's start point.
                        // For a wall from (0,0) to (5000,0) mm and a point at (2000,150), s is
                        // 2000 mm, proj is (2000,0) and afst is 150 mm.
                        double s = (place - a).DotProduct(dir);
                        double len = wl.Length;
                        // Points before the start or past the end by more than Tol are refused,
                        // not clamped.
                        if (s < -Tol || s > len + Tol)
                        {
                            fouten.Add($"punt ligt buiten de wand ({R(s * MM)} mm langs de as, lengte {R(len * MM)} mm)");
                            continue;
                        }
                        XYZ proj = a + dir * s;
                        double afst = proj.DistanceTo(place);
                        row["projectie_afstand_mm"] = R(afst * MM);
                        double half = 0;
                        // If Width throws, half stays 0, so any offset beyond Tol produces the
                        // warning. In the example, a 200 mm wall has a half of 100 mm, so 150 mm
                        // warns.
                        try { half = wall.Width / 2; } catch { }
                        if (afst > half + Tol)
                            row["waarschuwing_punt"] = $"punt ligt {R(afst * MM)} mm van de wandas (halve dikte {R(half * MM)} mm); op de wand geprojecteerd";
                        // The wall direction becomes the reference direction for face-based
                        // creation.
                        refDir = dir;
                        // Level-hosted families are placed on the axis point. Work-plane families
                        // take the face reference and point chosen by WallFace for the requested
                        // side.
                        if (ptype == FamilyPlacementType.OneLevelBasedHosted)
                        {
                            place = proj;
                        }
                        else
                        {
                            var (fref, fpt, fside, ferr) = WallFace(wall, place, face);
                            if (ferr != null) { fouten.Add(ferr); continue; }
                            faceRef = fref;
                            place = fpt!;
                            row["vlak"] = fside;
                        }
                    }
                    else if (ptype == FamilyPlacementType.WorkPlaneBased)
                    {
                        fouten.Add("vlakgebonden plaatsing alleen in een wand met een rechte aslijn");
                        continue;
                    }
                    else
                    {
                        row["waarschuwing_punt"] = "host is geen rechte wand; punt niet geprojecteerd";
                    }
                    row["punt_gebruikt_mm"] = Mm3(place);

                    // bestaat-check: via Comments, anders op exact type + host +
                    // locatie.
                    string? wanted = CommentsWanted(prms);
                    List<FamilyInstance> bestaand;
                    if (wanted != null)
                    {
                        bestaand = ByComments(doc!, wanted, true, new ElementClassFilter(typeof(FamilyInstance)))
                            .Cast<FamilyInstance>().ToList();
                        row["herkend_op"] = "comments";
                    }
                    else
                    {
                        bestaand = new FilteredElementCollector(doc!).OfClass(typeof(FamilyInstance))
                            .Cast<FamilyInstance>()
                            .Where(f => f.Symbol?.Id == sym.Id &&
                                        f.Host?.Id == host.Id &&
                                        f.Location is LocationPoint lp2 && lp2.Point.DistanceTo(place) <= 0.03280839895013123)
                            .ToList();
                        row["herkend_op"] = "geometrie";
                    }
                    // Several matches make the item ambiguous and nothing is placed.
                    if (bestaand.Count > 1)
                    {
                        fouten.Add($"{bestaand.Count} bestaande instanties passen ({string.Join(", ", bestaand.Select(f => f.Id.Value).Take(10))}); niet uniek");
                        continue;
                    }
                    // A single match is reported as "bestond" and nothing is created, also outside
                    // a dry run.
                    if (bestaand.Count == 1)
                    {
                        row["status"] = "bestond";
                        row["element_id"] = bestaand[0].Id.Value;
                        row["locatie"] = ReadLocation(doc!, bestaand[0], level);
                        continue;
                    }
                    // herkend_op is kept only on rows that matched an existing instance.
                    row.Remove("herkend_op");

                    // A dry run stops here, so no transaction is opened.
                    if (dryRun) { row["status"] = "zou_plaatsen"; continue; }

                    ElementId newId = ElementId.InvalidElementId;
                    var paramRows = new Dictionary<string, object?>();
                    if (prms.Count > 0) row["params"] = paramRows;
                    var groupNotes = new List<string>();
                    // The host id is captured for the lambdas, which look the host up again inside
                    // the transaction.
                    var hostId2 = host.Id;
                    // Placement and parameter setting run in one group: a placement transaction, a
                    // read-back, and then ZetParams.
                    bool ok = RunGroup(doc!, "Plaats " + sym.Family.Name + " : " + sym.Name + " in host " + hostId2.Value, groupNotes, () =>
                    {
                        var (txOk, txMsg) = RunTx(doc!, "Plaats " + sym.Family.Name + " : " + sym.Name, () =>
                        {
                            var s2 = (FamilySymbol)doc!.GetElement(sym.Id);
                            // An inactive symbol is activated and the document regenerated before
                            // creation.
                            if (!s2.IsActive) { s2.Activate(); doc.Regenerate(); }
                            var h2 = doc.GetElement(hostId2) ?? throw new InvalidOperationException("host verdwenen");
                            // A face reference uses the face overload with refDir. Otherwise the
                            // host and level overload creates a non-structural instance.
                            FamilyInstance fi = faceRef != null
                                ? doc.Create.NewFamilyInstance(faceRef, place, refDir, s2)
                                : doc.Create.NewFamilyInstance(place, s2, h2, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                            if (fi == null) throw new InvalidOperationException("NewFamilyInstance gaf null");
                            newId = fi.Id;
                            // Regenerating before the flips ensures CanFlipFacing and CanFlipHand
                            // are read from a regenerated document.
                            doc.Regenerate();
                            if (flipF)
                            {
                                if (!fi.CanFlipFacing) throw new InvalidOperationException("flip_facing gevraagd maar de family kan niet omgedraaid worden (CanFlipFacing false)");
                                fi.flipFacing();
                            }
                            if (flipH)
                            {
                                if (!fi.CanFlipHand) throw new InvalidOperationException("flip_hand gevraagd maar CanFlipHand is false");
                                fi.flipHand();
                            }
                            doc.Regenerate();
                            // The host is checked again after the final regenerate. A different or
                            // empty host throws inside the transaction body, and the resulting
                            // failure is handled below as txOk being false.
                            var hb = (doc.GetElement(newId) as FamilyInstance)?.Host;
                            if (hb == null || hb.Id != hostId2)
                                throw new InvalidOperationException($"host na plaatsing {(hb == null ? "leeg" : hb.Id.Value.ToString())}, niet {hostId2.Value}");
                        }, meldingen);
                        if (!txOk)
                        {
                            fouten.Add("plaatsen teruggerold: " + txMsg);
                            return false;
                        }
                        // After commit the new id must still resolve to a FamilyInstance before
                        // parameters are written.
                        if (!(doc!.GetElement(newId) is FamilyInstance))
                        {
                            fouten.Add("read-back: element niet gevonden na commit");
                            return false;
                        }
                        // A non-null message on success is kept, so it later ends up in fouten.
                        if (txMsg != null) groupNotes.Add(txMsg);
                        ZetParams(doc, newId, prms, paramRows, fouten, meldingen, "Gehoste family: parameters");
                        return true;
                    });
                    // Any group note moves into fouten, which turns a successful placement into
                    // "geplaatst_met_fouten".
                    foreach (var m in groupNotes) fouten.Add(m);
                    if (!ok) { row["status"] = "fout"; continue; }

                    var placed = doc!.GetElement(newId) as FamilyInstance;
                    if (placed == null) { row["status"] = "fout"; continue; }
                    row["element_id"] = newId.Value;
                    row["locatie"] = ReadLocation(doc, placed, level);
                    long? hostGelezen = null;
                    // Reading Host is guarded; on an exception hostGelezen stays null and the
                    // mismatch below is reported as "leeg".
                    try { hostGelezen = placed.Host?.Id.Value; } catch { }
                    row["host_id_gelezen"] = hostGelezen;
                    // A host mismatch is only recorded; the placed element is not removed.
                    if (hostGelezen != hostId2.Value)
                        fouten.Add($"read-back: host is {hostGelezen?.ToString() ?? "leeg"}, niet {hostId2.Value}");
                    if (placed.Location is LocationPoint plp)
                    {
                        // Only the horizontal offset is measured, in mm. For example, a request at
                        // (2000,150) that lands on a face at (2000,100) gives 50 mm, which is over
                        // 1 mm and triggers the warning.
                        double verschuiving = new XYZ(plp.Point.X - place.X, plp.Point.Y - place.Y, 0).GetLength() * MM;
                        if (verschuiving > 1)
                            row["waarschuwing_locatie"] = $"locatie ligt {R(verschuiving)} mm (in plattegrond) van het gevraagde punt; Revit plaatst op het host-vlak";
                    }
                    // If reading the flip state throws, the flipped entry is simply left out of
                    // the row.
                    try { row["flipped"] = new Dictionary<string, object?> { ["facing"] = placed.FacingFlipped, ["hand"] = placed.HandFlipped }; } catch { }
                    // The row reads "geplaatst" only when no errors or notes were collected for
                    // this item.
                    row["status"] = fouten.Count == 0 ? "geplaatst" : "geplaatst_met_fouten";
                }
                catch (Exception ex) { fouten.Add(ex.Message); }
            }
            if (dryRun) notes.Add("dry_run: niets gewijzigd; zou_plaatsen is het plan, bestond = al aanwezig (herkend_op)");
            notes.Add("point_mm in mm, interne coördinaten; z boven het level (deuren: de dorpelhoogte komt uit de family, z telt dan niet)");

            // The envelope combines every row with the shared meldingen and the notes, and the
            // scope then adds its own output to it.
            var env = Envelope(doc!, dryRun, items.Count, rows, meldingen, notes);
            scope.WriteTo(env);
            return env;
        }
    }
}
