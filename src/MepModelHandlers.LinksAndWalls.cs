/*
 * Reads the Revit link instances of an open project document and creates basic walls from JSON
 * items, with all coordinates and lengths exchanged in millimetres. LinkInstanceRows returns one
 * row per link with its type, load status, path and total transform. CreateWallsOnMain checks each
 * item, resolves wall type and levels by name, and looks for an existing matching wall. If none is
 * found it creates the wall inside a group and transaction, sets its parameters, then reads the
 * wall back and records any deviation. Each item gets its own result row, so one bad item does not
 * stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>
/// De <c>mep.*</c>-handlers: het uitlezen van <b>gelinkte documenten</b> en het
/// maken van wanden. Alle geometrie naar/van de toolkit gaat in <b>mm</b>.
/// </summary>
public static partial class MepModelHandlers
{
    /// <summary>
    /// <c>mep.linked_documents</c> — de link-instanties van het doc. Retourneert
    /// per link naam, type, status, geladen/pinned, pad en de transformatie
    /// <c>GetTotalTransform()</c> (origin in mm, basisvectoren en xy-rotatie in graden).
    /// </summary>
    public static object LinkInstanceRows(UIApplication app, string target)
    {
        {
            // The document is looked up by the caller's target string, and a missing match is
            // reported rather than thrown, so the caller gets a readable failure message.
            var doc = HandlerUtil.FindDoc(app, target);
            if (doc is null)
            {
                return Fail($"target_document '{target}' is niet open");
            }

            // Family documents are rejected here, before any link instances are collected.
            if (doc.IsFamilyDocument)
            {
                return Fail("target_document is een familiedocument");
            }

            var meldingen = new List<string>();
            var links = new List<Dictionary<string, object?>>();
            // Ordering by element id gives the same link order on every call, regardless of
            // collector order.
            foreach (var li in Collect<RevitLinkInstance>(doc).OrderBy(l => l.Id.Value))
            {
                // The row is added to the list before the guarded block runs, so a link whose type
                // or transform throws still appears with its id, name and a "fout" entry.
                var rij = new Dictionary<string, object?> { ["element_id"] = li.Id.Value, ["name"] = SafeStr(() => li.Name) };
                links.Add(rij);
                try
                {
                    // A non-link element or an unresolved type id gives null here; every later
                    // type property then goes through ?. and ends up null instead of throwing.
                    var type = doc.GetElement(li.GetTypeId()) as RevitLinkType;
                    rij["type_name"] = type?.Name;
                    rij["type_id"] = type?.Id.Value;
                    // Load state stays null, meaning unknown, when there is no type or when
                    // IsLoaded throws. That keeps it separate from an explicit false.
                    bool? geladen = null;
                    try
                    {
                        if (type is not null)
                        {
                            geladen = RevitLinkType.IsLoaded(doc, type.Id);
                        }
                    }
                    catch
                    {
                    }

                    rij["geladen"] = geladen;
                    // Each property read sits in its own try block, so one failing API call blanks
                    // only that field and the rest of the row is still filled.
                    try
                    {
                        rij["status"] = type?.GetLinkedFileStatus().ToString();
                    }
                    catch
                    {
                        rij["status"] = null;
                    }

                    try
                    {
                        rij["attachment"] = type?.AttachmentType.ToString();
                    }
                    catch
                    {
                    }

                    try
                    {
                        rij["genest"] = type?.IsNestedLink;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The external reference's absolute model path is turned into a
                        // user-visible path string; any failure along the way leaves "pad" null.
                        var extRef = type?.GetExternalFileReference();
                        rij["pad"] = extRef is null
                            ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(extRef.GetAbsolutePath());
                    }
                    catch
                    {
                        rij["pad"] = null;
                    }

                    try
                    {
                        rij["pinned"] = li.Pinned;
                    }
                    catch
                    {
                    }

                    // An unloaded link can have no link document, so the title may be null. This
                    // does not affect the transform below, which comes from the instance.
                    Document? linkDoc = null;
                    try
                    {
                        linkDoc = li.GetLinkDocument();
                    }
                    catch
                    {
                    }

                    rij["linked_document"] = linkDoc?.Title;
                    // De peiler: GetTotalTransform = complete transformatie van
                    // het gelinkte model naar het host.
                    var t = li.GetTotalTransform();
                    // A transform counts as identity only when the origin length is within Tol and
                    // all three basis vectors almost equal the unit axes. A rotated or mirrored
                    // link, or one with an offset origin, therefore gives false.
                    var identiteit = t.Origin.GetLength() <= Tol
                                     && t.BasisX.IsAlmostEqualTo(XYZ.BasisX)
                                     && t.BasisY.IsAlmostEqualTo(XYZ.BasisY)
                                     && t.BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
                    // rotatie_xy_deg is the angle of BasisX in plan, computed with atan2. For
                    // example, BasisX (0.7071, 0.7071, 0) gives atan2(0.7071, 0.7071) = π/4, which
                    // is 45°. BasisX (0, 1, 0) gives 90°. Mirroring is reported separately through
                    // HasReflection.
                    rij["transform"] = new Dictionary<string, object?>
                    {
                        ["origin_mm"] = Mm3(t.Origin),
                        ["basis_x"] = Vec(t.BasisX),
                        ["basis_y"] = Vec(t.BasisY),
                        ["basis_z"] = Vec(t.BasisZ),
                        ["rotatie_xy_deg"] = Math.Round((Math.Atan2(t.BasisX.Y, t.BasisX.X) * 180d) / Math.PI, 4),
                        ["gespiegeld"] = t.HasReflection
                    };
                    rij["origin_op_origin"] = identiteit;
                }
                catch (Exception ex)
                {
                    // Only the exception message is kept. Fields written before the failure stay
                    // in the row.
                    rij["fout"] = ex.Message;
                }
            }

            // These notes go back with every call, even with zero links. They tell the caller how
            // to map a point from link coordinates to host coordinates and what origin_op_origin
            // means.
            meldingen.Add("transform = GetTotalTransform: punt_hier = transform.OfPoint(punt_in_link); origin in mm, basisvectoren eenheidsloos");
            meldingen.Add("origin_op_origin: origin ≤ 1 mm en basisvectoren gelijk aan de eenheidsassen (geen rotatie, geen spiegeling)");
            return new Dictionary<string, object?>
            {
                ["document"] = doc.Title,
                ["aantal"] = links.Count,
                ["links"] = links,
                ["notes"] = meldingen
            };
        }
    }

    /// <summary>
    /// <c>mep.create_walls</c> — basiswanden maken in het target_document.
    ///
    /// <para><b>Item-contract:</b> <c>wall_type</c> en <c>level</c> op naam;
    /// <c>start_mm</c>/<c>end_mm</c> in mm met x,y; <c>z</c> wordt genegeerd,
    /// want een wand leeft op z = level.Elevation + base_offset. Eén van
    /// <c>height_mm</c> of <c>top_level</c> is verplicht. Optioneel:
    /// <c>base_offset_mm</c>, <c>top_offset_mm</c>, <c>flip</c>,
    /// <c>structural</c>, <c>room_bounding</c>, <c>location_line</c> en
    /// parameters.</para>
    ///
    /// <para>Een bestaande wand (op Opmerkingen, anders op type + level + lijn)
    /// wordt niet opnieuw gemaakt. Na het maken volgt een read-back van de
    /// wandlijn, base offset, top constraint en top offset.</para></summary>
    public static object CreateWallsOnMain(UIApplication app, string target, bool dryRun, List<JsonElement> items)
    {
        {
            // DocCheck takes the dry-run flag as well. When it returns a non-null message, the
            // whole call fails before any item is read.
            var doc = HandlerUtil.FindDoc(app, target);
            var docCheck = DocCheck(doc, target, dryRun);
            if (docCheck is not null)
            {
                return Fail(docCheck);
            }

            // The dialog scope lives for the whole call through using. Its Context label is
            // changed per item, and at the end it writes what it collected into the envelope.
            using var dialogs = new DialogSwallowScope(app) { Context = "create_walls" };
            // The application's short-curve tolerance is read once. It is used later to reject
            // start and end points too close together for Line.CreateBound.
            var shortCurveTol = app.Application.ShortCurveTolerance;
            var warnings = new List<string>();
            var meldingen = new List<string>();
            var rijen = new List<Dictionary<string, object?>>();
            // Wall types and levels are collected once for all items, so name lookups inside the
            // loop do not scan the document again.
            var wallTypes = Collect<WallType>(doc).ToList();
            var levels = Collect<Level>(doc).ToList();

            for (var i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var fouten = new List<string>();
                // Each row starts with status "fout" and no element id. Any early continue or
                // caught exception therefore leaves an error row unless a later step sets a
                // success status.
                var rij = new Dictionary<string, object?> { ["index"] = i, ["status"] = "fout", ["element_id"] = null, ["fouten"] = fouten };
                rijen.Add(rij);
                dialogs.Context = $"create_walls #{i}";
                try
                {
                    // Every continue inside this try only skips to the next item. The shared row
                    // and error list already hold the reason.
                    if (it.ValueKind != JsonValueKind.Object)
                    {
                        fouten.Add("wand is geen object");
                        continue;
                    }

                    var wtRef = HandlerUtil.Str(it, "wall_type");
                    var lvlRef = HandlerUtil.Str(it, "level");
                    var topRef = HandlerUtil.Str(it, "top_level");
                    // Missing offsets default to 0, and flip and structural default to false.
                    // room_bounding stays nullable, so the wall's own value is left alone when the
                    // item does not give one.
                    var baseOff = Num(it, "base_offset_mm") ?? 0;
                    var topOff = Num(it, "top_offset_mm") ?? 0;
                    var hMm = Num(it, "height_mm");
                    var flip = HandlerUtil.Bool(it, "flip") == true;
                    var structural = HandlerUtil.Bool(it, "structural") == true;
                    var roomBounding = HandlerUtil.Bool(it, "room_bounding");
                    // location_line defaults to the centerline name and is later parsed
                    // case-insensitively against the WallLocationLine enum names.
                    var locRaw = HandlerUtil.Str(it, "location_line") ?? nameof(WallLocationLine.WallCenterline);
                    rij["wall_type"] = wtRef;
                    rij["level"] = lvlRef;
                    rij["top_level"] = topRef;
                    // Validation errors are gathered before stopping, so one response lists every
                    // missing or conflicting field of the item.
                    if (wtRef is null)
                    {
                        fouten.Add("wall_type ontbreekt");
                    }

                    if (lvlRef is null)
                    {
                        fouten.Add("level ontbreekt");
                    }

                    var a2 = Xy(it, "start_mm", fouten);
                    var b2 = Xy(it, "end_mm", fouten);
                    // Exactly one of height_mm and top_level must be given. A top level alone is
                    // accepted, a height alone must be greater than 0, and giving both is an
                    // error.
                    if (topRef is null && (hMm is null || hMm <= 0))
                    {
                        fouten.Add("zonder top_level is height_mm (> 0) verplicht");
                    }

                    if (topRef is not null && hMm is not null)
                    {
                        fouten.Add("top_level en height_mm allebei opgegeven; kies één");
                    }

                    if (!Enum.TryParse<WallLocationLine>(locRaw, true, out var loc))
                    {
                        fouten.Add($"location_line '{locRaw}' onbekend ({string.Join(", ", Enum.GetNames(typeof(WallLocationLine)))})");
                    }

                    var prms = ItemParams(it, fouten);
                    if (fouten.Count > 0)
                    {
                        continue;
                    }

                    // A three-value point is accepted, but its z is dropped. Both points are later
                    // placed at the base level's elevation.
                    if (a2.Length == 3 || b2.Length == 3)
                    {
                        rij["noot_z"] = "z in start_mm/end_mm genegeerd; de hoogte volgt uit level en base_offset_mm";
                    }

                    // Name resolution runs only after the field checks pass, which is why wtRef
                    // and lvlRef can be dereferenced with ! here.
                    var wt = ByName(wallTypes, wtRef!, "WallType", fouten);
                    var lvl = FindLevel(levels, lvlRef!, out var lviMsg);
                    if (lvl is null)
                    {
                        fouten.Add(lviMsg);
                    }

                    Level? top = null;
                    if (topRef is not null)
                    {
                        top = FindLevel(levels, topRef, out var topMsg);
                        if (top is null)
                        {
                            fouten.Add(topMsg);
                        }
                    }

                    // A top level that was requested but not found blocks the item, just as a
                    // missing wall type or base level does.
                    if (wt is null || lvl is null || (topRef is not null && top is null))
                    {
                        continue;
                    }

                    rij["wall_type"] = wt.Name;
                    rij["level"] = lvl.Name;
                    rij["top_level"] = top?.Name;
                    // Curtain types are still created. The row only gets a warning that the result
                    // has no grid layout.
                    if (wt.Kind == WallKind.Curtain)
                    {
                        rij["waarschuwing_type"] = "vliesgevel-type: Wall.Create maakt een vliesgevel zonder indeling";
                    }

                    // z0 is the wall base in internal units: the level elevation plus the base
                    // offset converted from mm through MM.
                    var z0 = lvl.Elevation + (baseOff / MM);
                    // A top level must end above the base by more than Tol. For example, base
                    // level at 3000 mm with offset 0 and top level at 3000 mm with offset 0 is
                    // rejected, because the top does not lie above z0.
                    if (top is not null && top.Elevation + (topOff / MM) <= z0 + Tol)
                    {
                        fouten.Add($"bovenkant ({top.Name} {topOff}) ligt niet boven de onderkant ({lvl.Name} {baseOff})");
                        continue;
                    }

                    // Both endpoints lie on the level's elevation, not on z0. The base offset is
                    // applied through the wall parameter instead.
                    var pa = new XYZ(a2[0] / MM, a2[1] / MM, lvl.Elevation);
                    var pb = new XYZ(b2[0] / MM, b2[1] / MM, lvl.Elevation);
                    if (pa.DistanceTo(pb) <= shortCurveTol)
                    {
                        fouten.Add("start en eind vallen samen (korter dan de korte-lijntolerantie)");
                        continue;
                    }

                    // The "gepland" block records the normalised request, including the computed
                    // length in mm. It is filled for dry runs and for walls that already exist
                    // too.
                    rij["gepland"] = new Dictionary<string, object?>
                    {
                        ["start_mm"] = new[] { R(a2[0]), R(a2[1]) },
                        ["end_mm"] = new[] { R(b2[0]), R(b2[1]) },
                        ["lengte_mm"] = R(pa.DistanceTo(pb) * MM),
                        ["base_offset_mm"] = R(baseOff),
                        ["top_offset_mm"] = top is null ? null : R(topOff),
                        ["height_mm"] = hMm,
                        ["location_line"] = loc.ToString(),
                        ["flip"] = flip,
                        ["structural"] = structural,
                        ["room_bounding"] = roomBounding
                    };

                    // Herkennen: op Opmerkingen als die meegegeven zijn,
                    // anders op type + level + lijn.
                    var comments = CommentsWanted(prms);
                    // When the item's parameters carry comments, matching uses only those
                    // comments. Otherwise an existing wall must have the same type, base level and
                    // a straight line whose plan endpoints match within Tol, in either direction.
                    List<Wall> vond;
                    if (comments is not null)
                    {
                        vond = ByComments(doc, comments, true, new ElementClassFilter(typeof(Wall))).Cast<Wall>().ToList();
                        rij["herkend_op"] = "comments";
                    }
                    else
                    {
                        vond = Collect<Wall>(doc)
                               .Where(w =>
                               {
                                   var cv = w.Location as LocationCurve;
                                   if (w.GetTypeId() != wt.Id || w.LevelId != lvl.Id || cv?.Curve is not Line l)
                                   {
                                       return false;
                                   }

                                   return (DistXy(l.GetEndPoint(0), pa) <= Tol && DistXy(l.GetEndPoint(1), pb) <= Tol)
                                          || (DistXy(l.GetEndPoint(0), pb) <= Tol && DistXy(l.GetEndPoint(1), pa) <= Tol);
                               })
                               .ToList();
                        rij["herkend_op"] = "geometrie";
                    }

                    // Several matches make the item ambiguous, so nothing is created. The message
                    // lists at most the first ten ids.
                    if (vond.Count > 1)
                    {
                        fouten.Add($"{vond.Count} bestaande wanden passen ({string.Join(", ", vond.Select(w => w.Id.Value).Take(10))}); niet uniek");
                        continue;
                    }

                    // A single match is reported as "bestond" with a read-back of that wall, and
                    // no parameters are written to it.
                    if (vond.Count == 1)
                    {
                        rij["status"] = "bestond";
                        rij["element_id"] = vond[0].Id.Value;
                        rij["wand"] = ReadWall(doc, vond[0]);
                        continue;
                    }

                    // The match method is kept only for walls that were found, so rows for planned
                    // or new walls have no herkend_op key.
                    rij.Remove("herkend_op");
                    // In dry-run mode the item stops here, after every validation and lookup has
                    // run but before any transaction.
                    if (dryRun)
                    {
                        rij["status"] = "zou_maken";
                        continue;
                    }

                    // newId is assigned inside the transaction callback. If that transaction rolls
                    // back, the id no longer resolves to a Wall, and the read-back checks below
                    // catch this.
                    var newId = ElementId.InvalidElementId;
                    var paramRows = new Dictionary<string, object?>();
                    if (prms.Count > 0)
                    {
                        rij["params"] = paramRows;
                    }

                    var groupNotes = new List<string>();
                    // The group wraps the wall transaction and the later parameter writes.
                    // Returning false marks the group as failed, and then the wall is not read
                    // back.
                    var ok = RunGroup(doc, $"Wand {wt.Name}", groupNotes, () =>
                    {
                        var line = Line.CreateBound(pa, pb);
                        var (gelukt, melding) = RunTx(doc, $"Wand {wt.Name}", () =>
                        {
                            // Zonder opgegeven hoogte minimaal 10 mm.
                            var hoogte = hMm.HasValue ? hMm.Value / MM : Math.Max(top!.Elevation + (topOff / MM) - z0, 10 / MM);
                            // When height_mm is given it is used directly. Otherwise the height
                            // spans from z0 to the top level plus its offset. For example, base
                            // level at 0, base offset 0, top level at 3000 mm and top offset -200
                            // gives 2800 mm in internal units.
                            var w = Wall.Create(doc, line, wt.Id, lvl.Id, hoogte, baseOff / MM, flip, structural)
                                    ?? throw new InvalidOperationException("Wall.Create gaf null");
                            newId = w.Id;
                            // Each parameter write goes through Zet, which throws if the parameter
                            // is missing. Set itself returns false, so that is turned into an
                            // exception too, and either one rolls back the whole wall transaction.
                            Zet(BuiltInParameter.WALL_BASE_OFFSET, par =>
                            {
                                if (!par.Set(baseOff / MM))
                                {
                                    throw new InvalidOperationException("base offset zetten gaf false");
                                }
                            }, "base offset");
                            // The top constraint and top offset are only written for walls tied to
                            // a top level. Height-only walls keep the unconnected height given to
                            // Wall.Create.
                            if (top is not null)
                            {
                                Zet(BuiltInParameter.WALL_HEIGHT_TYPE, par =>
                                {
                                    if (!par.Set(top.Id))
                                    {
                                        throw new InvalidOperationException("top constraint zetten gaf false");
                                    }
                                }, "top constraint");
                                Zet(BuiltInParameter.WALL_TOP_OFFSET, par =>
                                {
                                    if (!par.Set(topOff / MM))
                                    {
                                        throw new InvalidOperationException("top offset zetten gaf false");
                                    }
                                }, "top offset");
                            }

                            if (roomBounding.HasValue)
                            {
                                Zet(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, par =>
                                {
                                    if (!par.Set(roomBounding.Value ? 1 : 0))
                                    {
                                        throw new InvalidOperationException("room bounding zetten gaf false");
                                    }
                                }, "room bounding");
                            }

                            // For the default centerline, the line passed to Wall.Create is
                            // already the wall's location line, so this reset step is skipped.
                            if (loc != WallLocationLine.WallCenterline)
                            {
                                // Locatielijn ná Create, dan regeneren en de
                                // lijn opnieuw zetten zodat de gekozen
                                // locatielijn op start/eind ligt.
                                Zet(BuiltInParameter.WALL_KEY_REF_PARAM, par =>
                                {
                                    if (!par.Set((int)loc))
                                    {
                                        throw new InvalidOperationException("location line zetten gaf false");
                                    }
                                }, "location line");
                                doc.Regenerate();
                                ((LocationCurve)w.Location).Curve = line;
                            }

                            void Zet(BuiltInParameter bip, Action<Parameter> zet, string wat)
                            {
                                var p = w.get_Parameter(bip) ?? throw new InvalidOperationException($"{wat}: parameter ontbreekt");
                                zet(p);
                            }
                        }, meldingen);
                        // When the transaction fails, its message goes into the item's errors and
                        // the group returns false, so the group is not kept.
                        if (!gelukt)
                        {
                            fouten.Add("wand teruggerold: " + melding);
                            return false;
                        }

                        if (doc.GetElement(newId) is not Wall)
                        {
                            fouten.Add("read-back: wand niet gevonden na commit");
                            return false;
                        }

                        // A non-null message from a transaction that succeeded is kept as a note.
                        // It is later copied into the errors, which gives the status
                        // "gemaakt_met_fouten".
                        if (melding is not null)
                        {
                            groupNotes.Add(melding);
                        }

                        // Custom parameters are written by ZetParams after the wall transaction
                        // has committed and been read back. Their results go into paramRows, which
                        // is in the row only when parameters were given.
                        ZetParams(doc, newId, prms, paramRows, fouten, meldingen, "Wand: parameters");
                        return true;
                    });
                    foreach (var noot in groupNotes)
                    {
                        fouten.Add(noot);
                    }

                    // A failed group, or an id that no longer resolves to a Wall, leaves the
                    // status at "fout" with no element id.
                    var wall = ok ? doc.GetElement(newId) as Wall : null;
                    if (wall is null)
                    {
                        rij["status"] = "fout";
                        continue;
                    }

                    rij["element_id"] = newId.Value;
                    rij["wand"] = ReadWall(doc, wall);
                    // The read-back compares only plan positions, because both endpoints are moved
                    // to pa's elevation. A line in either direction counts as matching.
                    if (wall.Location is LocationCurve lc && lc.Curve is Line gl)
                    {
                        var e0 = new XYZ(gl.GetEndPoint(0).X, gl.GetEndPoint(0).Y, pa.Z);
                        var e1 = new XYZ(gl.GetEndPoint(1).X, gl.GetEndPoint(1).Y, pa.Z);
                        if (!(e0.DistanceTo(pa) <= Tol && e1.DistanceTo(pb) <= Tol)
                            && !(e0.DistanceTo(pb) <= Tol && e1.DistanceTo(pa) <= Tol))
                        {
                            fouten.Add($"read-back: wandlijn wijkt af ({string.Join(",", Mm3(e0).Take(2))} → {string.Join(",", Mm3(e1).Take(2))})");
                        }
                    }

                    // LeesMm turns a length parameter into mm. It returns null when the parameter
                    // is missing, has no value or throws.
                    double? LeesMm(BuiltInParameter bip)
                    {
                        try
                        {
                            var p = wall.get_Parameter(bip);
                            return p is null || !p.HasValue ? null : p.AsDouble() * MM;
                        }
                        catch
                        {
                            return null;
                        }
                    }

                    // A missing base offset is replaced by 1e9, so it always counts as a
                    // deviation. Otherwise the read value may differ from the request by at most
                    // 0.5 mm.
                    if (Math.Abs((LeesMm(BuiltInParameter.WALL_BASE_OFFSET) ?? 1e9) - baseOff) > 0.5)
                    {
                        fouten.Add("read-back: base offset wijkt af");
                    }

                    if (top is not null)
                    {
                        long? topId = null;
                        try
                        {
                            topId = wall.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId().Value;
                        }
                        catch
                        {
                        }

                        // The constraint id is null when the parameter cannot be read, and that
                        // also counts as a deviation from the requested top level.
                        if (topId != top.Id.Value)
                        {
                            fouten.Add("read-back: top constraint wijkt af");
                        }

                        if (Math.Abs((LeesMm(BuiltInParameter.WALL_TOP_OFFSET) ?? 1e9) - topOff) > 0.5)
                        {
                            fouten.Add("read-back: top offset wijkt af");
                        }
                    }

                    // A wall that exists but failed any read-back or parameter check is still
                    // reported with its id, marked "gemaakt_met_fouten" rather than "fout".
                    rij["status"] = fouten.Count == 0 ? "gemaakt" : "gemaakt_met_fouten";
                }
                catch (Exception ex)
                {
                    // An unexpected exception inside one item is recorded on that item's row, and
                    // the loop moves on to the next item.
                    fouten.Add(ex.Message);
                }
            }

            if (dryRun)
            {
                warnings.Add("dry_run: niets gewijzigd; zou_maken is het plan, bestond = al aanwezig (herkend_op)");
            }

            // These general warnings are added on every call, after the dry-run note when there is
            // one.
            warnings.Add("start_mm/end_mm in mm, interne coördinaten; de lijn is de gekozen location_line");
            warnings.Add("overlap met een bestaande wand geeft een Revit-warning (in failure_meldingen), geen fout");
            // The envelope combines the per-item rows, the transaction messages and the warnings.
            // The dialog scope then adds what it collected before the envelope is returned.
            var envelope = Envelope(doc, dryRun, items.Count, rijen, meldingen, warnings);
            dialogs.WriteTo(envelope);
            return envelope;
        }
    }
}
