/*
 * Builds a read-only report of the rooms in a host or linked Revit document, with each room's
 * placement, area, bounding box, outer boundary loop and the doors attached to it. The target is
 * checked and resolved first, and family documents are rejected. Level names are then turned into
 * a set of level ids, and names that cannot be resolved become notes instead of errors. All doors
 * are indexed by room id before the rooms are walked, so every room record can pick up its doors
 * by id. The result ends with counters and explanatory notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public static partial class MepModelHandlers
{
    /// <summary>
    /// Kamergrenzen + deuren van een (gelinkt) document.
    /// <para>
    /// Per ruimte: naam, nummer, niveau, fase, oppervlak, of de ruimte geplaatst en omsloten is, de buitenste grenslus
    /// (Finish-afwerking, grootste oppervlak) en de deuren die via <c>FromRoom</c>/<c>ToRoom</c> aan de ruimte hangen.
    /// </para>
    /// <para>
    /// <c>levels</c> filtert optioneel op niveaus. Coördinaten in millimeters in het <em>interne</em> stelsel van het
    /// betreffende document (zonder link-transformatie). Alleen lezen.
    /// </para>
    /// </summary>
    public static object RoomGeometry(UIApplication app, string target, List<string> levelFilter)
    {
        if (string.IsNullOrWhiteSpace(target))
            return Fail("parameter 'target_document' ontbreekt (bestandsnaam/-pad van een gelinkt model of het host-document)");
        // Finding the document by file name or path is left to HandlerUtil.FindDoc. A null result
        // means no open document matches, so a linked model must be loaded.
        Document doc = HandlerUtil.FindDoc(app, target);
        if (doc == null)
            return Fail($"target_document '{target}' is niet open (een gelinkt model moet geladen zijn)");
        if (doc.IsFamilyDocument)
            return Fail("target_document is een familiedocument");

        var notes = new List<string>();
        // The set stays null when no filter is given, and the room loop then keeps every level. If
        // every requested name fails to match, the set is empty and every room is filtered out.
        HashSet<long>? levelIds = null;
        if (levelFilter.Count > 0)
        {
            var lvls = Collect<Level>(doc).ToList();
            levelIds = [];
            foreach (var want in levelFilter)
            {
                // A name that cannot be resolved only adds its error text to notes, so a partly
                // valid filter still returns the rooms on the levels that did match.
                var match = FindLevel(lvls, want, out string err);
                if (match == null)
                    notes.Add(err);
                else
                    levelIds.Add(match.Id.Value);
            }
        }

        // Deuren per ruimte via FromRoom/ToRoom.
        var doorPerRoom = new Dictionary<long, List<Dictionary<string, object?>>>();
        int doorWithRooms = 0;
        foreach (var inst in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors)
                     .WhereElementIsNotElementType().OfType<FamilyInstance>())
        {
            // FromRoom and ToRoom can throw. Each exception is swallowed and read as "no room", so
            // one bad door cannot abort the whole scan.
            Room? from = null, to = null;
            try { from = inst.FromRoom; } catch { }
            try { to = inst.ToRoom; } catch { }
            // Doors with neither room are skipped and are not counted in deuren_met_room.
            if (from == null && to == null) continue;
            doorWithRooms++;
            string? mark = null;
            try { mark = inst.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString(); } catch { }
            var doorRec = new Dictionary<string, object?>
            {
                ["element_id"] = inst.Id.Value,
                ["mark"] = mark,
                ["family"] = inst.Symbol?.Family?.Name,
                ["type"] = inst.Symbol?.Name,
                ["from_room_number"] = from?.Number,
                ["to_room_number"] = to?.Number,
            };
            // Distinct stops a door whose FromRoom and ToRoom are the same room from being listed
            // twice under it. The same doorRec object is shared by both rooms' lists.
            foreach (var rid in new[] { from, to }.Where(r => r != null).Select(r => r!.Id.Value).Distinct())
            {
                if (!doorPerRoom.TryGetValue(rid, out var list)) doorPerRoom[rid] = list = [];
                list.Add(doorRec);
            }
        }

        // Ruimten, gesorteerd op nummer.
        var spatialOpts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
        var rooms = new List<Dictionary<string, object?>>();
        int placed = 0, enclosed = 0;
        // Rooms are sorted as strings, ordinal and case-insensitive, so "10" comes before "2". A
        // null number sorts as an empty string, which puts those rooms first.
        foreach (var room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms)
                     .WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.Architecture.Room>()
                     .OrderBy(r => r.Number ?? "", StringComparer.OrdinalIgnoreCase))
        {
            if (levelIds != null && !levelIds.Contains(room.LevelId.Value)) continue;
            var rec = new Dictionary<string, object?>
            {
                ["id"] = room.Id.Value,
                ["unique_id"] = room.UniqueId,
                ["name"] = SafeStr(() => room.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString()),
                ["number"] = room.Number,
                ["level"] = SafeStr(() => room.Level?.Name),
                ["phase"] = SafeStr(() => doc.GetElement(room.get_Parameter(BuiltInParameter.ROOM_PHASE)?.AsElementId() ?? ElementId.InvalidElementId)?.Name),
            };
            double areaSf = 0;
            try { areaSf = room.Area; } catch { }
            bool isPlaced = room.Location is LocationPoint;
            // A placed room with zero area, for example an unbounded one, counts as placed but not
            // enclosed. That case is what the niet_omsloten counter (placed minus enclosed)
            // reports.
            bool isEnclosed = isPlaced && areaSf > 1e-9;
            if (isPlaced) placed++;
            if (isEnclosed) enclosed++;
            // Room.Area is in square feet, so 100 sf × 0.09290304 = 9.290304, which rounds to 9.29
            // m².
            rec["area_m2"] = Math.Round(areaSf * 0.09290304, 2);
            rec["geplaatst"] = isPlaced;
            rec["omsloten"] = isEnclosed;
            // Unplaced rooms have no LocationPoint, so they get null here.
            rec["location_point_mm"] = (room.Location as LocationPoint) is { } lp ? Mm3(lp.Point) : null;
            try
            {
                var bb = room.get_BoundingBox(null);
                rec["bbox_mm"] = bb == null ? null : new Dictionary<string, object?> { ["min"] = Mm3(bb.Min), ["max"] = Mm3(bb.Max) };
            }
            catch { rec["bbox_mm"] = null; }

            // Grens. IList<IList<BoundarySegment>> — per grenslus één. De lus met het grootste oppervlak is de buitenste.
            rec["boundary_mm"] = null;
            rec["boundary_z_mm"] = null;
            rec["lussen"] = 0;
            if (isEnclosed)
                try
                {
                    var loops = room.GetBoundarySegments(spatialOpts);
                    if (loops != null && loops.Count > 0)
                    {
                        rec["lussen"] = loops.Count;
                        // Starting bestArea at -1 means the first loop is picked even if its area
                        // is zero, so best is set whenever at least one loop exists.
                        List<XYZ>? best = null; double bestArea = -1;
                        foreach (var loop in loops)
                        {
                            var pts = LoopPoints(loop);
                            double a = Math.Abs(SignedArea(pts));
                            if (a > bestArea) { bestArea = a; best = pts; }
                        }
                        if (best != null && best.Count > 0)
                        {
                            rec["boundary_mm"] = best.Select(q => new[] { R(q.X * MM), R(q.Y * MM) }).ToList();
                            // The height is taken from the first point of the chosen loop only.
                            rec["boundary_z_mm"] = R(best[0].Z * MM);
                        }
                    }
                }
                catch (Exception ex) { rec["boundary_fout"] = ex.Message; }

            // Rooms without doors get an empty list instead of null.
            rec["deuren"] = doorPerRoom.TryGetValue(room.Id.Value, out var ds) ? ds : new List<Dictionary<string, object?>>();
            rooms.Add(rec);
        }

        // These notes are added after any level-filter errors, so the errors come first in the
        // list.
        bool gelinkt = doc.IsLinked;
        notes.Add("coördinaten in mm in het interne stelsel van dit document; bij een gelinkt model omrekenen met de totale transformatie uit list_link_instances");
        notes.Add("boundary: Finish-afwerking, buitenste lus (grootste oppervlak), [x,y] in volgorde, gesloten (laatste punt verbindt met het eerste)");
        notes.Add("deuren: FromRoom/ToRoom in de laatste projectfase, alleen deuren in hetzelfde document");
        // The room counters cover only the rooms that passed the level filter, while
        // deuren_met_room counts matching doors across the whole document.
        return new Dictionary<string, object?>
        {
            ["document"] = doc.Title,
            ["is_link"] = gelinkt,
            ["tellers"] = new Dictionary<string, object?>
            {
                ["rooms"] = rooms.Count,
                ["geplaatst"] = placed,
                ["omsloten"] = enclosed,
                ["niet_geplaatst"] = rooms.Count - placed,
                ["niet_omsloten"] = placed - enclosed,
                ["deuren_met_room"] = doorWithRooms,
            },
            ["rooms"] = rooms,
            ["notes"] = notes,
        };

        // SafeStr turns any exception thrown by the getter into null, so one unreadable parameter
        // does not drop the room.
        object? SafeStr(Func<string?> f) { try { return f(); } catch { return null; } }
    }
}
