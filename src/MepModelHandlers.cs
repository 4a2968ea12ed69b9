/*
 * Handles three bulk model-write commands (walls, shaft openings, and door/window families), plus
 * the shared helpers they rely on. Each public entry point checks for `target_document` and a
 * non-empty item array. It then runs its `*OnMain` worker on Revit's main thread through
 * `MainThreadDispatcher` and wraps the returned object, or the exception message, in a
 * `CommandResponse`. The shared helpers collect each item's requested parameters from `params` and
 * `comments`, write them in a single transaction and read them back after commit. Other helpers
 * find elements by a Comments marker, parse point arrays, gate on document state and build the
 * result envelope with per-status counts. The read helpers convert a `Wall` or `Opening` from feet
 * into millimetre dictionaries using `MM`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitAgent.Addin;

namespace RevitAgent.Addin
{
    // Wanden, schachtopeningen en gehoste families (deuren/ramen) plaatsen — model-writes.
    // Waardeconversie via LookupParameter → AsDouble/Set/AsString; params[naam] EXACT
    // als Revit-parameternaam, comments/opmerkingen → parameter Comments.
    public static partial class MepModelHandlers
    {
        private const double LoodTol = 0.001;
        private const double EvenwijdigTol = 1e-6;

        private static readonly PartType[] TapParts = { PartType.Tap, PartType.Tee, PartType.Elbow, PartType.Union };
        private static readonly RoutingPreferenceRuleGroupType[] RpGroups =
        {
            RoutingPreferenceRuleGroupType.Segments,
            RoutingPreferenceRuleGroupType.Junctions,
            RoutingPreferenceRuleGroupType.Crossings,
        };

        /// <summary>
        /// Millimetres per foot: multiplying a Revit internal length in feet by this gives
        /// millimetres, so 2 ft becomes 609.6 mm.
        /// </summary>
        private const double MM = 304.8;
        /// <summary>
        /// Point-matching tolerance used by `SameCorners`: two corners within 1 mm of each other in
        /// plan count as the same corner.
        /// </summary>
        private const double Tol = 0.0032808398950131233;   // 1 mm in ft
        private const double ParTol = 1e-5;

        // BuiltInCategory + ontbrekend-code voor een gehoste-family-soort.
        private static readonly (BuiltInCategory, string)[] FamilyCats =
        {
            (BuiltInCategory.OST_Doors,   "door_family_or_type_missing"),
            (BuiltInCategory.OST_Windows, "window_family_or_type_missing"),
        };

        // ---------------------------------------------- gedeelde parameterhulpen

        private static List<(string, JsonElement)> ItemParams(JsonElement it, List<string> fouten)
        {
            // Builds the ordered list of (name, value) pairs to write; each value is cloned so it
            // stays usable after the request's `JsonDocument` is gone.
            var prms = new List<(string, JsonElement)>();
            if (it.TryGetProperty("params", out var p))
            {
                if (p.ValueKind == JsonValueKind.Object)
                {
                    foreach (var kv in p.EnumerateObject())
                        prms.Add((kv.Name, kv.Value.Clone()));
                }
                else if (p.ValueKind != JsonValueKind.Null)
                    fouten.Add("params is geen object {naam: waarde}");
            }
            // The top-level `comments` shortcut becomes a `Comments` entry; if `params` already
            // contains the exact key `Comments`, an error is recorded and the shortcut value is
            // dropped rather than overriding it.
            string comments = HandlerUtil.Str(it, "comments");
            if (comments != null)
            {
                if (prms.Any(x => x.Item1 == "Comments"))
                    fouten.Add("comments en params.Comments zijn allebei opgegeven");
                else
                    prms.Add(("Comments", JsonSerializer.SerializeToElement(comments)));
            }
            return prms;
        }

        /// <summary>De Comments-waarde die het item gevraagd heeft (Comments of het
        /// NL-alias Opmerkingen uit `params`) — leeg als er geen is.</summary>
        private static string CommentsWanted(List<(string, JsonElement)> prms) =>
            prms.Where(x => (x.Item1 == "Comments" || x.Item1 == "Opmerkingen")
                     && x.Item2.ValueKind == JsonValueKind.String)
                .Select(x => x.Item2.GetString())
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));

        /// <summary>Parameter op een element: exacte naam; voor
        /// "Comments"/"Opmerkingen" de BuiltInParameter voor element-Comments,
        /// voor "Mark"/"Merk" de BuiltInParameter ALL_MODEL_MARK.</summary>
        private static Parameter LookupParam(Element el, string name)
        {
            // The exact name wins: the aliases only apply when the element has no parameter of
            // that name. So on an element with a real "Opmerkingen" parameter, that parameter is
            // used instead of the built-in instance Comments.
            Parameter p = el.LookupParameter(name);
            if (p != null) return p;
            if (name == "Comments" || name == "Opmerkingen")
                return el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (name == "Mark" || name == "Merk")
                return el.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
            return null;
        }

        private static string CommentsOf(Element el)
        {
            // Any failure reading the built-in Comments parameter, or its absence, yields null, so
            // callers treat it as "no comment".
            try { return el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString(); }
            catch { return null; }
        }

        /// <summary>Elementen waarvan Comments op de gezochte marker eindigt: exact
        /// of (niet-exact) op " {marker}".</summary>
        private static List<Element> ByComments(
            Document doc, string sleutel, bool exact, ElementFilter filter = null)
        {
            // Walks every non-type element in the document, or only those passing `filter`, and
            // reads Comments on each, so the cost grows with model size.
            FilteredElementCollector c = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType();
            if (filter != null) c = c.WherePasses(filter);
            var hits = new List<Element>();
            foreach (Element el in c)
            {
                string cm = CommentsOf(el);
                if (string.IsNullOrEmpty(cm)) continue;
                // Ordinal match, where the non-exact form needs a space before the key. With key
                // "K1": "K1" and "wand K1" match, but "wandK1" and "K1 wand" do not.
                if (cm == sleutel ||
                    (!exact && cm.EndsWith(" " + sleutel, StringComparison.Ordinal)))
                    hits.Add(el);
            }
            return hits;
        }

        /// <summary>Zet de gevraagde parameters in één transactie en controleert na de
        /// commit elke waarde door terug te lezen.</summary>
        private static void ZetParams(Document doc, ElementId id, List<(string, JsonElement)> prms,
            Dictionary<string, object> paramRows, List<string> fouten, List<string> meldingen, string txNaam)
        {
            // With nothing to write, no transaction is started and `paramRows` stays untouched.
            if (prms.Count == 0) return;
            // Holds only the parameters whose `Set` succeeded, with their storage type and
            // converted value, for comparison after commit.
            var desired = new Dictionary<string, (StorageType, object)>();
            // All writes happen in one transaction. A failing parameter is recorded in its row and
            // `fouten`, and the loop moves on so the others are still written. Only a missing
            // element throws and so aborts the whole callback.
            var (ok, reden) = RunTx(doc, txNaam, () =>
            {
                Element el = doc.GetElement(id)
                    ?? throw new InvalidOperationException($"element {id.Value} niet gevonden");
                foreach (var (naam, val) in prms)
                {
                    // Each row starts as "fout" and is only promoted once the value is written, so
                    // any early exit leaves an accurate status.
                    var row = new Dictionary<string, object>
                    {
                        ["gevraagd"] = Raw(val),
                        ["status"] = "fout",
                    };
                    // Rows are keyed by parameter name, so a repeated name in `prms` replaces the
                    // earlier row.
                    paramRows[naam] = row;
                    Parameter pa = LookupParam(el, naam);
                    if (pa == null)
                    {
                        // A missing instance parameter is checked on the element's type only to
                        // give a sharper reason; type parameters are never written here.
                        bool opType = doc.GetElement(el.GetTypeId())?.LookupParameter(naam) != null;
                        row["reden"] = opType
                            ? "type-parameter; niet gezet (gebruik set_parameter_values_bulk met target \"type\")"
                            : "parameter ontbreekt op de instantie";
                        fouten.Add($"param '{naam}': {row["reden"]}");
                    }
                    else if (pa.IsReadOnly)
                    {
                        row["reden"] = "read-only";
                        fouten.Add("param '" + naam + "': read-only");
                    }
                    else
                    {
                        // Conversion failures are reported per parameter and skip the write
                        // instead of aborting the transaction.
                        var (waarde, soort, fout) = ConvertValue(doc, pa, val);
                        if (fout != null)
                        {
                            row["reden"] = fout;
                            fouten.Add("param '" + naam + "': " + fout);
                            continue;
                        }
                        bool gezet;
                        try { gezet = WriteValue(pa, waarde, soort); }
                        catch (Exception e)
                        {
                            row["reden"] = "exception bij Set: " + e.Message;
                            fouten.Add("param '" + naam + "': " + e.Message);
                            continue;
                        }
                        if (!gezet)
                        {
                            row["reden"] = "Set gaf false";
                            fouten.Add("param '" + naam + "': Set gaf false");
                        }
                        else
                        {
                            // The storage type is captured now because the read-back compares
                            // against it after the transaction is closed.
                            desired[naam] = (pa.StorageType, waarde);
                            row["status"] = "gezet_voor_commit";
                        }
                    }
                }
            }, meldingen);
            // On rollback, rows marked as set before commit are downgraded to "fout". Rows that
            // already failed keep their own reason, and entries that are not row dictionaries are
            // skipped.
            if (!ok)
            {
                fouten.Add("parameters teruggerold: " + reden);
                foreach (var kv in paramRows)
                {
                    if (kv.Value is Dictionary<string, object> r && (string)r["status"] == "gezet_voor_commit")
                    {
                        r["status"] = "fout";
                        r["reden"] = "transactie teruggerold";
                    }
                }
                return;
            }
            // Values are re-read from the committed document, so any change applied during commit
            // shows up as "read-back wijkt af" rather than being reported as set.
            Element na = doc.GetElement(id);
            foreach (var (naam, gewenst) in desired)
            {
                var row = (Dictionary<string, object>)paramRows[naam];
                Parameter pa = na == null ? null : LookupParam(na, naam);
                // The read value is stored even on mismatch, so the caller can see what Revit
                // actually holds.
                row["gelezen"] = pa == null ? null : DisplayValue(pa);
                if (pa != null && Equal(pa, gewenst.Item1, gewenst.Item2))
                    row["status"] = "gezet";
                else
                {
                    row["status"] = "fout";
                    row["reden"] = "read-back wijkt af";
                    fouten.Add("param '" + naam + "': read-back wijkt af");
                }
            }
        }

        /// <summary>
        /// Distance in plan only, ignoring Z. For example, (0,0,5) and (3,4,0) are 5 apart.
        /// </summary>
        private static double DistXy(XYZ a, XYZ b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

        /// <summary>
        /// Returns 2 or 3 numbers as given, still in the request's units, or null after recording
        /// an error. With `zOptional` false, exactly three are required, so [100,200] is rejected
        /// while [100,200,0] passes.
        /// </summary>
        private static double[] Xy(JsonElement it, string key, List<string> fouten, bool zOptional = true)
        {
            if (!it.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                fouten.Add(key + " ontbreekt ([x,y] in mm)");
                return null;
            }
            List<double?> vals = arr.EnumerateArray().Select(x => NumEl(x)).ToList();
            // Any entry for which `NumEl` yields no value, such as a string, rejects the whole
            // point.
            if (vals.Count < 2 || vals.Count > 3
                || vals.Any(x => !x.HasValue) || (!zOptional && vals.Count != 3))
            {
                fouten.Add(key + " is geen [x,y]" + (zOptional ? " of [x,y,z]" : ""));
                return null;
            }
            return vals.Select(x => x.Value).ToArray();
        }

        /// <summary>
        /// Every result must carry a "status" key: a null status is counted under "?", and the
        /// indexer throws if the key is missing. Only non-null `element_id` values are listed, and
        /// the failure messages are capped at 100.
        /// </summary>
        private static Dictionary<string, object> Envelope(Document doc, bool dryRun, int gevraagd,
            List<Dictionary<string, object>> results, List<string> meldingen, List<string> notes) =>
            new Dictionary<string, object>
            {
                ["document"] = doc.Title,
                ["dry_run"] = dryRun,
                ["gevraagd"] = gevraagd,
                ["tellers"] = results.GroupBy(r => (string)r["status"] ?? "?")
                    .ToDictionary(g => g.Key, g => g.Count()),
                ["element_ids"] = results
                    .Where(r => { return r.TryGetValue("element_id", out var e) && e != null; })
                    .Select(r => r["element_id"]).ToList(),
                ["results"] = results,
                ["failure_meldingen"] = meldingen.Take(100).ToList(),
                ["notes"] = notes,
            };

        /// <summary>Document moet open, geen familiedocument en (buiten dry_run)
        /// schrijfbaar zijn zonder openstaande transactie.</summary>
        private static string DocCheck(Document doc, string target, bool dryRun)
        {
            // Checks run in order and the first failure is returned; null means the document is
            // usable. A dry run skips the read-only and open-transaction checks.
            if (doc == null) return "target_document '" + target + "' is niet open";
            if (doc.IsFamilyDocument) return "target_document is een familiedocument";
            if (!dryRun && doc.IsReadOnly) return "target_document is alleen-lezen";
            // `IsModifiable` is true while a transaction is open, and starting another one then
            // would fail.
            if (!dryRun && doc.IsModifiable) return "er staat al een transactie open in target_document";
            return null;
        }

        // ---------------------------------------------------------------- create_walls_bulk

        public static CommandResponse CreateWalls(CommandRequest request)
        {
            var p = request.Params;
            string target = HandlerUtil.Str(p, "target_document");
            // `dry_run` defaults to true, so the model is only changed when the caller explicitly
            // passes false.
            bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
            if (target == null)
                return Err("target_document is verplicht");
            // Items are cloned because they are consumed later on the main thread, outside this
            // request's call.
            var items = HandlerUtil.Arr(p, "walls").Select(x => x.Clone()).ToList();
            if (items.Count == 0)
                return Err("walls:[{wall_type, level, start_mm, end_mm, base_offset_mm?, top_level?|height_mm, top_offset_mm?, location_line?, room_bounding?, structural?, flip?, params?, comments?}] is verplicht");
            try
            {
                // The worker runs on Revit's main thread; whatever object it returns becomes
                // `Data` unchanged.
                object data = MainThreadDispatcher.GetResult<object>(
                    app => CreateWallsOnMain(app, target, dryRun, items), 590000);
                return new CommandResponse { Success = true, Data = data };
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred, so an error raised inside the
                // main-thread worker is reported rather than its wrapper.
                return new CommandResponse { Success = false,
                    Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
            }
        }

        /// <summary>Instantie-view van een wand.</summary>
        private static Dictionary<string, object> ReadWall(Document doc, Wall w)
        {
            // Reads a length parameter in mm; it returns null when the parameter is absent, has no
            // value, or throws.
            double? Rd(BuiltInParameter bip)
            {
                try
                {
                    Parameter p = w.get_Parameter(bip);
                    return p == null || !p.HasValue
                        ? (double?)null : R(p.AsDouble() * MM);
                }
                catch { return null; }
            }
            var inst = new Dictionary<string, object>
            {
                ["id"] = w.Id.Value,
            };
            // Each field is read in its own try, so one failing property leaves the others in the
            // view.
            try { inst["type"] = w.WallType?.Name; } catch { }
            try { inst["level"] = (doc.GetElement(w.LevelId) as Level)?.Name; }
            catch { }
            inst["base_offset_mm"] = Rd(BuiltInParameter.WALL_BASE_OFFSET);
            try
            {
                // The top constraint is stored as a level id; an invalid id means no top level,
                // reported as null.
                ElementId topId =
                    w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId();
                inst["top_level"] = topId == null || topId == ElementId.InvalidElementId
                    ? null : (doc.GetElement(topId) as Level)?.Name;
            }
            catch { }
            inst["top_offset_mm"] = Rd(BuiltInParameter.WALL_TOP_OFFSET);
            inst["hoogte_mm"] = Rd(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            try
            {
                // The stored integer is cast to `WallLocationLine` and reported by its enum name.
                inst["location_line"] = ((WallLocationLine)w
                    .get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).AsInteger()).ToString();
            }
            catch { }
            // An integer 1 means the wall is room-bounding; a missing parameter gives false.
            try { inst["room_bounding"] = w
                .get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)?.AsInteger() == 1; }
            catch { }
            try { inst["structural"] = w.StructuralUsage.ToString(); } catch { }
            try { inst["flipped"] = w.Flipped; } catch { }
            try { inst["dikte_mm"] = R(w.Width * MM); } catch { }
            // Endpoints and length are only reported for straight walls; a wall on an arc or other
            // curve omits these keys.
            if (w.Location is LocationCurve lc && lc.Curve is Line line)
            {
                inst["start_mm"] = Mm3(line.GetEndPoint(0));
                inst["end_mm"] = Mm3(line.GetEndPoint(1));
                inst["lengte_mm"] = R(line.Length * MM);
            }
            inst["comments"] = CommentsOf(w);
            return inst;
        }

        // --------------------------------------------- create_shaft_opening_bulk

        public static CommandResponse CreateShaftOpening(CommandRequest request)
        {
            var p = request.Params;
            string target = HandlerUtil.Str(p, "target_document");
            bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
            if (target == null)
                return Err("target_document is verplicht");
            // Same flow as `CreateWalls`, but the items come from `openings` and carry the
            // boundary as a polygon of [x,y] points.
            var items = HandlerUtil.Arr(p, "openings").Select(x => x.Clone()).ToList();
            if (items.Count == 0)
                return Err("openings:[{base_level, base_offset_mm?, top_level, top_offset_mm?, boundary_mm:[[x,y],...], params?, comments?}] is verplicht");
            try
            {
                object data = MainThreadDispatcher.GetResult<object>(
                    app => CreateShaftOpeningOnMain(app, target, dryRun, items), 590000);
                return new CommandResponse { Success = true, Data = data };
            }
            catch (Exception e)
            {
                return new CommandResponse { Success = false,
                    Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
            }
        }

        /// <summary>Zet een lengte op de sparing: via de BuiltInParameter of anders de
        /// parameternaam; een read-only parameter mag alleen al de gevraagde waarde hebben.</summary>
        private static void SetLen(Element el, BuiltInParameter bip, string naam, double v)
        {
            // Prefers the built-in parameter and falls back to the named one when it is absent or
            // not a double, since some openings expose these lengths differently.
            Parameter p = el.get_Parameter(bip);
            if (p == null || p.StorageType != StorageType.Double)
                p = el.LookupParameter(naam);
            if (p == null)
                throw new InvalidOperationException(naam + " ontbreekt op de sparing");
            // A read-only parameter is accepted only if it already holds the requested value
            // within 1e-9 ft; otherwise the caller's transaction is aborted by the exception.
            if (p.IsReadOnly)
            {
                if (Math.Abs(p.AsDouble() - v) > 1e-9)
                    throw new InvalidOperationException(naam + " is read-only");
                return;
            }
            // A false return from `Set` is turned into an exception so the enclosing transaction
            // fails instead of silently keeping the old value.
            if (!p.Set(v)) throw new InvalidOperationException(naam + " zetten gaf false");
        }

        /// <summary>
        /// Takes the start point of each boundary curve, flattened to Z 0; for a closed loop these
        /// are the polygon's corners. If enumeration throws, the points gathered so far are
        /// returned.
        /// </summary>
        private static List<XYZ> OpeningCorners(Opening o)
        {
            var cs = new List<XYZ>();
            try
            {
                foreach (Curve c in o.BoundaryCurves)
                {
                    XYZ pt = c.GetEndPoint(0);
                    cs.Add(new XYZ(pt.X, pt.Y, 0));
                }
            }
            catch { }
            return cs;
        }

        /// <summary>
        /// The comparison is order-independent: counts must match and each point of `a` must lie
        /// within 1 mm of some point of `b`. Matching is not one-to-one.
        /// </summary>
        private static bool SameCorners(List<XYZ> a, List<XYZ> b)
        {
            return a.Count == b.Count && a.All(q => b.Any(r =>
                new XYZ(r.X, r.Y, 0).DistanceTo(q) <= Tol));
        }

        /// <summary>Instantie-view van één Opening-sparing: basis/top-level +
        /// offsets + grondvlak-hoekpunten + comments.</summary>
        private static Dictionary<string, object> ReadShaft(Document doc, Opening o)
        {
            // Uses the same built-in-then-name lookup as `SetLen`, so reads and writes resolve the
            // same parameter.
            double? Len(BuiltInParameter bip, string naam)
            {
                try
                {
                    Parameter p = o.get_Parameter(bip);
                    if (p == null || p.StorageType != StorageType.Double)
                        p = o.LookupParameter(naam);
                    return p == null || !p.HasValue
                        ? (double?)null : R(p.AsDouble() * MM);
                }
                catch { return null; }
            }
            // Levels are resolved to names, and corners are converted from feet to mm per axis.
            return new Dictionary<string, object>
            {
                ["id"] = o.Id.Value,
                ["base_level"] = NameOf(doc, ParamId(o, BuiltInParameter.WALL_BASE_CONSTRAINT)),
                ["top_level"] = NameOf(doc, ParamId(o, BuiltInParameter.WALL_HEIGHT_TYPE)),
                ["base_offset_mm"] = Len(BuiltInParameter.WALL_BASE_OFFSET, "Base Offset"),
                ["top_offset_mm"] = Len(BuiltInParameter.WALL_TOP_OFFSET, "Top Offset"),
                ["hoekpunten_mm"] = OpeningCorners(o)
                    .Select(q => new double[] { R(q.X * MM), R(q.Y * MM) }).ToList(),
                ["comments"] = CommentsOf(o),
            };
        }

        // ---------------------------------------------------------------- create_doors_windows_openings_bulk

        public static CommandResponse PlaceHostedFamily(CommandRequest request)
        {
            var p = request.Params;
            string target = HandlerUtil.Str(p, "target_document");
            bool dryRun = HandlerUtil.Bool(p, "dry_run", true);
            if (target == null)
                return Err("target_document is verplicht");
            // Same flow as the other entry points, but the items come from `items` and each names
            // a host, type, level and insertion point.
            var items = HandlerUtil.Arr(p, "items").Select(x => x.Clone()).ToList();
            if (items.Count == 0)
                return Err("items:[{host_id|host, family?, type, level, point_mm, flip_facing?, flip_hand?, face?, params?, comments?}] is verplicht");
            try
            {
                object data = MainThreadDispatcher.GetResult<object>(
                    app => PlaceHostedFamilyOnMain(app, target, dryRun, items), 590000);
                return new CommandResponse { Success = true, Data = data };
            }
            catch (Exception e)
            {
                return new CommandResponse { Success = false,
                    Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
            }
        }
    }
}
