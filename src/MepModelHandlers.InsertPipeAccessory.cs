/*
 * Places pipe accessories into straight pipes for a list of JSON items, each handled on its own
 * and reported as one result row with a status, errors and warnings. Each item is validated and
 * its family type resolved to exactly one symbol. End placements go to OpEinde; otherwise the
 * requested point is projected onto the pipe centerline and checked against offset, pipe ends and
 * nearby fittings. An accessory already found at that spot is reported instead of placed, and a
 * dry run stops at the plan. A real run breaks the pipe, places and connects the accessory, reads
 * the connections back and sets parameters inside one group, and every row goes into the returned
 * envelope.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public static partial class MepModelHandlers
{
    /// <summary>insert_pipe_accessory: appendage(s) in een leiding plaatsen (leiding knippen, appendage aansluiten); dry_run geeft eerst het plan.</summary>
    public static object InsertPipeAccessoryInDocument(UIApplication app, string target, bool dryRun, List<JsonElement> items, double minFit)
    {
        // An empty list is rejected by throwing, before any document lookup, rather than by
        // returning a Fail result.
        if (items.Count == 0)
        {
            throw new HandlerException("missing_argument", "items is verplicht (een niet-lege lijst)");
        }

        var doc = HandlerUtil.FindDoc(app, target);
        // DocCheck also receives dryRun; any non-null message ends the whole call through Fail,
        // with no rows.
        var fout = DocCheck(doc, target, dryRun);
        if (fout != null)
        {
            return Fail(fout);
        }

        // The scope lives until the method returns; its Context is renamed per item so captured
        // dialogs can be traced to an item index.
        using var scope = new DialogSwallowScope(app) { Context = "insert_pipe_accessory" };
        var notes = new List<string>();
        var meldingen = new List<string>();
        var resultaten = new List<Dictionary<string, object?>>();
        // Family symbols are collected once and reused for every item's type lookup.
        var typesAll = Collect<FamilySymbol>(doc).ToList();

        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var fouten = new List<string>();
            var waarsch = new List<string>();
            // The row is added before any validation, so every item yields exactly one row even
            // when it fails or throws. Status starts as "fout" and changes only on success paths.
            // The row holds the error and warning lists themselves, so later additions still
            // appear in the output.
            var rij = new Dictionary<string, object?>
            {
                ["index"] = i,
                ["status"] = "fout",
                ["element_id"] = null,
                ["fouten"] = fouten,
                ["waarschuwingen"] = waarsch,
            };
            resultaten.Add(rij);
            scope.Context = $"insert_pipe_accessory #{i}";
            try
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    fouten.Add("item is geen object");
                    continue;
                }
                var leidingId = LongProp(item, "pipe_id");
                var famName = HandlerUtil.Str(item, "family");
                var typeName = HandlerUtil.Str(item, "type");
                var reverse = HandlerUtil.Bool(item, "reverse") ?? false;
                // The offset defaults to 50 mm and is divided by MM, like every mm input here, to
                // get internal units.
                var maxAfstand = (Num(item, "max_offset_mm") ?? 50d) / MM;
                rij["pipe_id"] = leidingId;
                rij["family"] = famName;
                rij["type"] = typeName;
                // These checks only collect errors, so one item can report several missing or bad
                // fields at once.
                if (!leidingId.HasValue)
                {
                    fouten.Add("pipe_id ontbreekt");
                }
                if (typeName == null)
                {
                    fouten.Add("type ontbreekt");
                }
                var atEnd = HandlerUtil.Str(item, "at_end")?.Trim().ToLowerInvariant();
                if (atEnd != null && atEnd != "start" && atEnd != "end" && atEnd != "open")
                {
                    fouten.Add($"at_end '{atEnd}' onbekend (start|end|open)");
                }
                // point_mm is used when present or when punt_mm is absent; punt_mm is read only
                // when it alone is given. With both keys present, point_mm wins.
                var puntKey = item.TryGetProperty("point_mm", out _) || !item.TryGetProperty("punt_mm", out _) ? "point_mm" : "punt_mm";
                // For an end placement without a point key the point is simply null and no error
                // is added.
                var punt = atEnd != null && !item.TryGetProperty(puntKey, out _) ? null : Xy(item, puntKey, fouten, false);
                var prms = ItemParams(item, fouten);
                if (fouten.Count > 0)
                {
                    continue;
                }

                // The forced value holds because a missing pipe_id already added an error and
                // skipped the item above.
                var pipe = doc.GetElement(new ElementId(leidingId!.Value)) as Pipe;
                if (pipe == null)
                {
                    fouten.Add($"element {leidingId} is geen Pipe");
                    continue;
                }
                if (pipe.IsPlaceholder)
                {
                    fouten.Add("placeholder-leiding");
                    continue;
                }
                // Only a straight pipe with a Line location passes, because the projection below
                // relies on a line direction and start point.
                var lijn = (pipe.Location as LocationCurve)?.Curve as Line;
                if (lijn == null)
                {
                    fouten.Add("leiding is niet recht");
                    continue;
                }
                // The type name must match; family narrows the search only when it is given.
                // Matches in several families are reported with at most ten family names.
                var matches = typesAll.Where(s => s.Name == typeName
                    && (famName == null || s.Family.Name == famName)).ToList();
                if (matches.Count != 1)
                {
                    fouten.Add(matches.Count == 0
                        ? $"type '{typeName}'{(famName != null ? $" van family '{famName}'" : "")} niet gevonden (niet geladen?)"
                        : $"type '{typeName}' bestaat in meerdere families ({string.Join(", ", matches.Select(c => c.Family.Name).Distinct().Take(10))}); geef family op");
                    continue;
                }
                var sym = matches[0];
                rij["family"] = sym.Family.Name;
                rij["type_id"] = sym.Id.Value;
                rij["category"] = sym.Category?.Name;
                // A category other than Pipe Accessories is only a warning, and placement goes on.
                if (sym.Category?.Id.Value != (long)BuiltInCategory.OST_PipeAccessory)
                {
                    waarsch.Add($"categorie is {sym.Category?.Name}, geen Pipe Accessories");
                }
                var tip = PlacementType(sym.Family);
                // A null placement type is also rejected and reported as "onbekend".
                if (tip != FamilyPlacementType.OneLevelBased)
                {
                    fouten.Add($"placement_type {tip?.ToString() ?? "onbekend"}; alleen OneLevelBased appendages");
                    continue;
                }

                // End placement is delegated entirely; OpEinde fills the same row and lists, so no
                // further checks apply here.
                if (atEnd != null)
                {
                    OpEinde(doc, pipe, lijn, sym, atEnd, punt, reverse, prms, dryRun, rij, fouten, waarsch, meldingen);
                    continue;
                }

                // het punt wordt op de hartlijn van de leiding geprojecteerd
                var gewenst = new XYZ(punt![0] / MM, punt[1] / MM, punt[2] / MM);
                // langs is the signed distance along the pipe from its start to the foot of the
                // perpendicular, and q is that foot. Example: start (0,0,0) along X and a
                // requested point at (1000,30,0) mm give langs 1000 mm, q (1000,0,0) and an offset
                // of 30 mm, within the 50 mm default.
                var d = lijn.Direction.Normalize();
                var start = lijn.GetEndPoint(0);
                var langs = (gewenst - start).DotProduct(d);
                var q = start + d * langs;
                rij["projectiepunt_mm"] = Mm3(q);
                rij["afstand_tot_hartlijn_mm"] = R(q.DistanceTo(gewenst) * MM);
                if (q.DistanceTo(gewenst) > maxAfstand)
                {
                    fouten.Add($"punt ligt {R(q.DistanceTo(gewenst) * MM)} mm van de hartlijn (max {R(maxAfstand * MM)})");
                    continue;
                }
                // A point past either end gives a langs below zero or above the length, so it
                // fails here too. Example: a 2000 mm pipe, minFit 100 mm and langs 50 mm report
                // min(50,1950) = 50 mm.
                if (langs < minFit || langs > lijn.Length - minFit)
                {
                    fouten.Add($"punt ligt {R(Math.Min(langs, lijn.Length - langs) * MM)} mm van een einde van de leiding (minimaal {R(minFit * MM)})");
                    continue;
                }
                // Every fitting closer than minFit is reported, and the item is skipped only after
                // the loop.
                foreach (var (fitId, pos) in FittingsOpHoofdleiding(doc, pipe, lijn, OuterDiameter(pipe)))
                {
                    if (Math.Abs(pos - langs) < minFit)
                    {
                        fouten.Add($"punt ligt {R(Math.Abs(pos - langs) * MM)} mm van fitting/appendage {fitId} (minimaal {R(minFit * MM)})");
                    }
                }
                if (fouten.Count > 0)
                {
                    continue;
                }

                rij["diameter_leiding_mm"] = R(pipe.Diameter * MM);
                // A reference level is required because the accessory is placed on it.
                var lvlId = pipe.ReferenceLevel?.Id ?? ElementId.InvalidElementId;
                if (lvlId == ElementId.InvalidElementId)
                {
                    fouten.Add("leiding heeft geen level");
                    continue;
                }

                // bestond: op Comments als die gevraagd zijn, anders op type + plek (binnen 10 mm)
                List<FamilyInstance> zelfde;
                // With Comments requested, any FamilyInstance carrying them counts as the existing
                // accessory. Otherwise a match is any instance of the same symbol whose point lies
                // within 10 mm of q, anywhere in the document.
                var comments = CommentsWanted(prms);
                if (comments != null)
                {
                    zelfde = ByComments(doc, comments, true, new ElementClassFilter(typeof(FamilyInstance))).Cast<FamilyInstance>().ToList();
                    rij["herkend_op"] = "comments";
                }
                else
                {
                    zelfde = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                        .Where(f => f.Symbol?.Id == sym.Id
                            && f.Location is LocationPoint lp
                            && lp.Point.DistanceTo(q) <= 10d / MM).ToList();
                    rij["herkend_op"] = "geometrie";
                }

                // Several candidates are treated as ambiguous and reported, rather than picking
                // one.
                if (zelfde.Count > 1)
                {
                    fouten.Add($"{zelfde.Count} bestaande appendages passen ({string.Join(", ", zelfde.Select(f => f.Id.Value).Take(10))})");
                    continue;
                }
                // A single match is reported as existing without changes, in a dry run as well.
                if (zelfde.Count == 1)
                {
                    var bestond = zelfde[0];
                    rij["status"] = "bestond";
                    rij["element_id"] = bestond.Id.Value;
                    rij["connectors"] = AllConnectors(bestond).Select(c => ConnectorRow(doc, c)).ToList();
                    continue;
                }
                // herkend_op is kept only on rows that matched an existing accessory.
                rij.Remove("herkend_op");

                if (dryRun)
                {
                    rij["status"] = "zou_plaatsen";
                    continue;
                }

                // The ids are declared outside the group so the lambdas can assign them and the
                // code after the group can read them.
                var accId = ElementId.InvalidElementId;
                var nieuwId = ElementId.InvalidElementId;
                var pipeId = pipe.Id;
                var paramRows = new Dictionary<string, object?>();
                if (prms.Count > 0)
                {
                    rij["params"] = paramRows;
                }
                var groepFouten = new List<string>();
                // The cut comes first so both halves exist to connect to. Each step runs in its
                // own transaction, and returning false after a committed cut is reported as
                // rolling back the whole group.
                var gelukt = RunGroup(doc, $"Appendage {sym.Family.Name} in {pipeId.Value}", groepFouten, () =>
                {
                    var (geknipt, knipFout) = RunTx(doc, $"Appendage: leiding {pipeId.Value} knippen", () =>
                    {
                        // One half keeps the original id and BreakCurve returns the new half's id;
                        // an invalid id is thrown so the transaction fails.
                        nieuwId = PlumbingUtils.BreakCurve(doc, pipeId, q);
                        if (nieuwId == ElementId.InvalidElementId)
                        {
                            throw new InvalidOperationException("BreakCurve gaf geen nieuw element");
                        }
                    }, meldingen);
                    if (!geknipt)
                    {
                        fouten.Add("knippen teruggerold: " + knipFout);
                        return false;
                    }
                    // Both halves are read back as Pipe before anything is placed between them.
                    if (!(doc.GetElement(nieuwId) is Pipe) || !(doc.GetElement(pipeId) is Pipe))
                    {
                        fouten.Add("read-back: helften ontbreken na het knippen");
                        return false;
                    }

                    var (geplaatst, plaatsFout) = RunTx(doc, "Appendage " + sym.Family.Name + " plaatsen", () =>
                    {
                        accId = PlaatsAppendage(doc, sym.Id, lvlId, q, d, reverse, pipeId, nieuwId, pipe.Diameter, waarsch);
                    }, meldingen);
                    if (!geplaatst)
                    {
                        fouten.Add("plaatsen/aansluiten teruggerold (knip ook): " + plaatsFout);
                        return false;
                    }
                    var acc = doc.GetElement(accId) as FamilyInstance;
                    if (acc == null)
                    {
                        fouten.Add("read-back: appendage niet gevonden na commit");
                        return false;
                    }
                    // This counts piping-domain end connectors whose references include either
                    // half. A connector whose Domain throws counts as not piping, and fewer than
                    // two connections fails the group.
                    var verbonden = EndConnectors(acc).Where(c =>
                    {
                        try
                        {
                            return c.Domain == Domain.DomainPiping;
                        }
                        catch
                        {
                            return false;
                        }
                    }).ToList().Count(c => RefOwners(c).Any(o => o == pipeId.Value || o == nieuwId.Value));
                    if (verbonden < 2)
                    {
                        fouten.Add($"read-back: appendage met {verbonden} van 2 connectors aan de leiding verbonden; alles teruggerold");
                        return false;
                    }

                    // parameters van het ding
                    ZetParams(doc, accId, prms, paramRows, fouten, meldingen, "Appendage: parameters");
                    return true;
                });
                // Messages from the group itself are appended after the errors added inside the
                // lambdas.
                foreach (var m in groepFouten)
                {
                    fouten.Add(m);
                }

                // A placement counts only when the group succeeded and the accessory can still be
                // read from the document.
                var nieuw = gelukt ? doc.GetElement(accId) as FamilyInstance : null;
                if (nieuw == null)
                {
                    rij["status"] = "fout";
                    continue;
                }
                rij["element_id"] = accId.Value;
                // Lists the original pipe id and the id of the new half made by the cut.
                rij["pipe_ids_na"] = new[] { pipeId.Value, nieuwId.Value };
                rij["connectors"] = AllConnectors(nieuw).Select(c => ConnectorRow(doc, c)).ToList();
                if (nieuw.Location is LocationPoint locatie)
                {
                    rij["locatie_mm"] = Mm3(locatie.Point);
                }
                // Errors from ZetParams do not undo the placement; they only turn the status into
                // geplaatst_met_fouten.
                rij["status"] = fouten.Count == 0 ? "geplaatst" : "geplaatst_met_fouten";
            }
            catch (Exception ex)
            {
                // An exception ends only this item; it is recorded as an error and the loop moves
                // on with the status it had reached.
                fouten.Add(ex.Message);
            }
        }

        if (dryRun)
        {
            notes.Add("dry_run: niets gewijzigd; zou_plaatsen is het plan (projectiepunt, afstanden getoetst)");
        }
        notes.Add("point_mm in mm, interne coördinaten, z absoluut; het punt wordt op de hartlijn van de leiding geprojecteerd");
        notes.Add("de leiding wordt geknipt: het tweede deel krijgt een nieuw id (pipe_ids_na); toets of Comments/markers van de leiding op beide delen staan");
        // The envelope is built first, and then the dialog scope writes what it captured into it.
        var env = Envelope(doc, dryRun, items.Count, resultaten, meldingen, notes);
        scope.WriteTo(env);
        return env;
    }
}
