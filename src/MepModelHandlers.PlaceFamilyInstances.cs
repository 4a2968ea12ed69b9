/*
 * Validates and places Revit family instances from a list of JSON item specs, returning one result
 * row per item together with per-status counters, the new element ids, notes and failure messages.
 * Run resolves the target document and collects all family symbols and levels once. Then, for each
 * item, it checks the inputs, picks exactly one FamilySymbol by type name, applies the
 * placement-type and host rules, resolves the level, optionally gets a reference plane through
 * EnsureHostPlane, and splits parameters into instance and type ones. In dry-run mode it stops
 * before any change. Otherwise a Plaatsing object carries the item's state into the group run by
 * RunGroup, and afterwards the placed instance's host and location are compared with the plan.
 * Each item's errors and exceptions land in that item's fouten list, so one bad item does not stop
 * the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    /// <summary>
    /// Elementen PLAATSEN: de eerste schrijfbeweging naar een model. Eén handler,
    /// <c>place_family_instances</c>.
    /// </summary>
    public static partial class MepModelHandlers
    {
        /// <summary>
        /// place_family_instances — plaats per item een FamilyInstance. Elk
        /// OK-resultaat bevat <c>element_id</c>.
        ///
        /// Per item:
        ///   1. family + type zoeken in het document op type-naam (ordinal). Bestaat de
        ///      type-naam in meerdere families, dan moet family worden opgegeven.
        ///      In-place families geweigerd.
        ///   2. punt: x_mm/y_mm verplicht (mm); z_mm optioneel (0), boven het level.
        ///   3. level verplicht, opgezocht met FindLevel.
        ///   4. params (optioneel): {"naam": waarde} op INSTANCE-niveau. Type-parameters
        ///      worden hier niet gezet (set_parameter_values_bulk met target "type").
        ///      Lukt de conversie of het zetten niet, dan wordt dat per parameter gemeld.
        ///   5. host (optioneel): {height_mm, face_down?} => plaats op een
        ///      referentievlak op de opgegeven hoogte boven het level. Alleen
        ///      WorkPlaneBased families en OneLevelBased families met werkvlak-vlag.
        ///      Zonder host worden alleen OneLevelBased families geplaatst.
        ///
        /// dry_run=true (standaard) muteert niets: families, types, levels,
        /// geometrie en host-lookup worden getoetst, maar er wordt niets geplaatst.
        /// Referentievlakken die nog zouden worden aangemaakt krijgen
        /// <c>refplane_status: "zou_aanmaken"</c>.
        ///
        /// Commit-strategie: per item één groep met instantie, rotatie en
        /// instance-parameters, daarna read-back (id, host, locatie). Een
        /// aangemaakt referentievlak blijft staan, ook als de plaatsing daarna mislukt.
        /// </summary>
        private sealed class PlaceFamilyInstancesHandler
        {
            /// <summary>
            /// The constructor only stores these four values; nothing is looked up until Run is
            /// called.
            /// </summary>
            private readonly UIApplication app;
            /// <summary>
            /// Name of the document to use, resolved by HandlerUtil.FindDoc at the start of Run; if
            /// no document is found, the whole call fails before any item is read.
            /// </summary>
            private readonly string target;
            private readonly bool dryRun;
            /// <summary>
            /// One JSON element per requested item; its position becomes the "index" of the
            /// matching result row.
            /// </summary>
            private readonly List<JsonElement> specs;
            /// <summary>
            /// Assigned at the start of Run and null until then, so Run must be called before
            /// anything reads it.
            /// </summary>
            internal Document doc = null!;
            /// <summary>
            /// Passed to each EnsureHostPlane call and returned, capped at the first 100 entries,
            /// as failure_meldingen; it is internal, so it can be reached through a Plaatsing's
            /// handler field.
            /// </summary>
            internal List<string> meldingen = new();

            internal PlaceFamilyInstancesHandler(UIApplication app, string target, bool dryRun, List<JsonElement> specs)
            {
                this.app = app; this.target = target; this.dryRun = dryRun; this.specs = specs;
            }

            internal object Run()
            {
                doc = HandlerUtil.FindDoc(app, target);
                if (doc is null) return Fail($"target_document '{target}' is niet open");
                if (doc.IsFamilyDocument) return Fail("target_document is een familiedocument");
                if (!dryRun && doc.IsReadOnly) return Fail("target_document is alleen-lezen");
                // IsModifiable means a transaction is already open in the document, so a new group
                // for this handler could not be started; dry runs skip this check because they
                // change nothing.
                if (!dryRun && doc.IsModifiable)
                    return Fail("er staat al een transactie open in target_document");

                List<string> notes = new();
                List<Dictionary<string, object?>> results = new();

                // Symbols and levels are collected once and reused for every item. The hosts map,
                // keyed ordinally, lives for the whole call and is passed to each EnsureHostPlane
                // call; if it is non-empty at the end, the host note is added.
                var syms = Collect<FamilySymbol>(doc).ToList();
                var levels = Collect<Level>(doc).ToList();
                var hosts = new Dictionary<string, HostPlane>(StringComparer.Ordinal);

                for (int i = 0; i < specs.Count; i++)
                {
                    JsonElement item = specs[i];
                    var fouten = new List<string>();
                    var rij = new Dictionary<string, object?>
                    {
                        ["index"] = i,
                        ["status"] = "fout",
                        ["element_id"] = null,
                        ["fouten"] = fouten,
                    };
                    // The row is added before any validation, so every input index gets a row with
                    // status "fout" even when the item is skipped by continue or throws.
                    results.Add(rij);

                    try
                    {
                        if (item.ValueKind != JsonValueKind.Object)
                        {
                            fouten.Add("item is geen object");
                            continue;
                        }
                        string? famName = HandlerUtil.Str(item, "family");
                        string? typeName = HandlerUtil.Str(item, "type");
                        string? levelName = HandlerUtil.Str(item, "level");
                        double? xMm = Num(item, "x_mm");
                        double? yMm = Num(item, "y_mm");
                        // A missing z_mm means 0 mm above the level, and a missing rotation_deg
                        // means no rotation.
                        double z = Num(item, "z_mm") ?? 0.0;
                        double rot = Num(item, "rotation_deg") ?? 0.0;

                        // The requested names are echoed first so rejected rows still show what
                        // was asked; family and level are overwritten later with the resolved
                        // element names.
                        rij["family"] = famName;
                        rij["type"] = typeName;
                        rij["level"] = levelName;

                        if (typeName is null) fouten.Add("type ontbreekt");
                        if (levelName is null) fouten.Add("level ontbreekt");
                        if (xMm is null || yMm is null)
                            fouten.Add("x_mm en y_mm zijn verplicht (getal)");

                        var prms = new List<(string Naam, JsonElement Waarde)>();
                        if (item.TryGetProperty("params", out JsonElement prEl))
                        {
                            if (prEl.ValueKind == JsonValueKind.Object)
                                foreach (JsonProperty p in prEl.EnumerateObject())
                                    prms.Add((p.Name, p.Value.Clone()));
                            else if (prEl.ValueKind != JsonValueKind.Null)
                                fouten.Add("params is geen object {naam: waarde}");
                        }

                        double? hostHoogte = null;
                        // face_down defaults to true, which the host row reports as normal "-Z".
                        bool faceDown = true;
                        if (item.TryGetProperty("host", out JsonElement hostEl)
                            && hostEl.ValueKind != JsonValueKind.Null)
                        {
                            if (hostEl.ValueKind != JsonValueKind.Object)
                                fouten.Add("host is geen object {height_mm, face_down?}");
                            else
                            {
                                hostHoogte = Num(hostEl, "height_mm");
                                if (hostHoogte is null)
                                    fouten.Add("host.height_mm (getal, mm boven het level) is verplicht");
                                if (hostEl.TryGetProperty("face_down", out JsonElement fdEl)
                                    && fdEl.ValueKind != JsonValueKind.Null)
                                {
                                    if (fdEl.ValueKind is JsonValueKind.True or JsonValueKind.False)
                                        faceDown = fdEl.ValueKind == JsonValueKind.True;
                                    else
                                        fouten.Add("host.face_down is geen true/false");
                                }
                                // Any presence of a "kind" key is rejected, whatever its value.
                                if (hostEl.TryGetProperty("kind", out _))
                                    fouten.Add("host.kind wordt niet ondersteund; alleen {height_mm, face_down}");
                                if (hostHoogte is not null)
                                {
                                    // Hele mm vastleggen en z aan de host-hoogte
                                    // koppelen; een afwijkend z weigeren we.
                                    double afgerond = Math.Round(hostHoogte.Value);
                                    if (Math.Abs(afgerond - hostHoogte.Value) > 0.01)
                                        rij["host_notitie"] = $"host.height_mm {hostHoogte.Value} afgerond op {afgerond} mm";
                                    hostHoogte = afgerond;
                                    // z_mm is compared only if the key is present: z_mm 2499.8
                                    // against 2500 passes (within 0.5 mm), while z_mm 0 is
                                    // rejected. In every case z then takes the host height.
                                    if (item.TryGetProperty("z_mm", out _)
                                        && Math.Abs(z - hostHoogte.Value) > 0.5)
                                        fouten.Add($"z_mm ({R(z)}) wijkt af van host.height_mm ({hostHoogte.Value}); laat z_mm weg bij host");
                                    z = hostHoogte.Value;
                                }
                            }
                        }

                        // All input errors are gathered before any lookup, so a row reports every
                        // input problem at once instead of only the first.
                        if (fouten.Count > 0) continue;

                        // --- familie en type (FamilySymbol)
                        var kandidaten = syms
                            .Where(s => s.Name == typeName
                                        && (famName is null || s.Family.Name == famName))
                            .ToList();

                        // Type names are matched with ordinal equality, and the family name filter
                        // applies only when family was given.
                        if (kandidaten.Count == 0)
                        {
                            // When a family was given but none of its types match, up to 15 of its
                            // type names are listed; with no family, or a family that has no
                            // symbols, the shorter "niet gevonden" message is used.
                            var famNamen = famName is null ? null
                                : syms.Where(s => s.Family.Name == famName)
                                      .Select(s => s.Name).Distinct().Take(15).ToList();
                            fouten.Add(famNamen is { Count: > 0 }
                                ? $"type '{typeName}' niet gevonden in family '{famName}' (wel: {string.Join(", ", famNamen)})"
                                : $"type '{typeName}'{(famName is not null ? $" van family '{famName}'" : "")} niet gevonden (niet geladen?)");
                            continue;
                        }
                        // The same type name in several families cannot be resolved without
                        // family, so up to 10 family names are listed and the item is skipped.
                        if (kandidaten.Count > 1)
                        {
                            fouten.Add($"type '{typeName}' bestaat in meerdere families ({
                                string.Join(", ", kandidaten.Select(c => c.Family.Name).Distinct().Take(10))}); geef family op");
                            continue;
                        }
                        FamilySymbol sym = kandidaten[0];
                        Family fam = sym.Family;
                        rij["family"] = fam.Name;
                        rij["type_id"] = sym.Id.Value;
                        rij["category"] = sym.Category?.Name;

                        // PlacementType may return null; it is then shown as "onbekend" and fails
                        // every check below.
                        var pt = PlacementType(fam);
                        rij["placement_type"] = pt?.ToString();
                        // The in-place check comes after placement_type is recorded, so a rejected
                        // row still shows it.
                        if (fam.IsInPlace)
                        {
                            fouten.Add("geweigerd: in-place family");
                            continue;
                        }
                        // Without a host, only OneLevelBased passes. A WorkPlaneBased family gets
                        // a message asking for a host, and every other type gets the general
                        // refusal.
                        if (hostHoogte is null && pt != FamilyPlacementType.OneLevelBased)
                        {
                            fouten.Add(pt != FamilyPlacementType.WorkPlaneBased
                                ? $"geweigerd: placement_type {pt?.ToString() ?? "onbekend"}; " +
                                  "dit commando plaatst alleen OneLevelBased (zonder host) en " +
                                  "WorkPlaneBased/werkvlakgebonden (met host)"
                                : "geweigerd: placement_type WorkPlaneBased (vlakgebonden) zonder host; geef host:{height_mm, face_down}");
                            continue;
                        }
                        if (hostHoogte is not null && pt != FamilyPlacementType.WorkPlaneBased
                                                   && pt != FamilyPlacementType.OneLevelBased)
                        {
                            fouten.Add($"geweigerd met host: placement_type {pt?.ToString() ?? "onbekend"}; " +
                                       "een referentievlak host alleen WorkPlaneBased (vlakgebonden) " +
                                       "en werkvlakgebonden OneLevelBased families");
                            continue;
                        }
                        // With a host, a OneLevelBased family is rejected only when its flag is
                        // explicitly false; a null (unknown) flag lets placement go ahead.
                        if (hostHoogte is not null && pt is FamilyPlacementType.OneLevelBased)
                        {
                            bool? vlag = WorkPlaneFlag(fam);
                            rij["werkvlak_vlag"] = vlag;
                            if (vlag == false)
                            {
                                fouten.Add("geweigerd met host: OneLevelBased family zonder werkvlak-vlag " +
                                           "(Work Plane-Based uit); plaats zonder host");
                                continue;
                            }
                        }

                        // --- level
                        string levelCode;
                        // On failure FindLevel returns null and puts the error text in levelCode,
                        // which becomes the item's error.
                        Level? level = FindLevel(levels, levelName, out levelCode);
                        if (level is null)
                        {
                            fouten.Add(levelCode);
                            continue;
                        }
                        rij["level"] = level.Name;

                        // Dividing by MM converts millimetres to model units; Z is the level
                        // elevation plus z, which equals the host height when a host is given. The
                        // same MM factor converts back in the read-back.
                        XYZ ptXyz = new(xMm!.Value / MM,
                                        yMm!.Value / MM,
                                        level.Elevation + z / MM);
                        rij["gepland"] = new Dictionary<string, object?>
                        {
                            ["x_mm"] = R(xMm.Value),
                            ["y_mm"] = R(yMm.Value),
                            ["z_mm"] = R(z),
                            ["rotation_deg"] = R(rot),
                        };

                        // --- host (optioneel)
                        ElementId? hostId = null;
                        if (hostHoogte is not null)
                        {
                            // dryRun is passed along so EnsureHostPlane can report a plane's
                            // status without creating it, as the handler's summary describes.
                            HostPlane hp = EnsureHostPlane(doc, level, hostHoogte.Value,
                                faceDown, ptXyz, dryRun, hosts, meldingen);
                            rij["host"] = new Dictionary<string, object?>
                            {
                                ["refplane"] = hp.Name,
                                ["refplane_id"] = hp.Id?.Value,
                                ["refplane_status"] = hp.Status,
                                ["height_mm"] = hostHoogte.Value,
                                ["face_down"] = faceDown,
                                ["normaal"] = faceDown ? "-Z" : "+Z",
                                ["aangemaakt_in_view"] = hp.View,
                            };
                            // Plane notes are collected once per distinct text, even when many
                            // items share a plane.
                            if (hp.Note is not null && !notes.Contains(hp.Note))
                                notes.Add(hp.Note);
                            // A host error stops only this item; the row keeps the host details
                            // already written.
                            if (hp.Err is not null)
                            {
                                fouten.Add(hp.Err);
                                continue;
                            }
                            hostId = hp.Id;
                        }

                        // --- instance-parameters: type-niveau hoort hier niet
                        // (set_parameter_values_bulk target "type").
                        var paramRows = new Dictionary<string, object?>();
                        rij["params"] = paramRows;
                        var instParams = new List<(string Naam, JsonElement Waarde)>();
                        foreach (var (pNaam, pWaarde) in prms)
                        {
                            // A name that resolves on the FamilySymbol counts as a type parameter.
                            // It is not set and adds an item error, but the loop goes on, so a dry
                            // run still ends with status "zou_plaatsen" and the error listed.
                            if (sym.LookupParameter(pNaam) is not null)
                            {
                                paramRows[pNaam] = new Dictionary<string, object?>
                                {
                                    ["gevraagd"] = Raw(pWaarde),
                                    ["status"] = "fout",
                                    ["reden"] = "type-parameter; niet gezet (gebruik set_parameter_values_bulk met target \"type\")",
                                };
                                fouten.Add($"param '{pNaam}': type-parameter, niet gezet");
                                continue;
                            }
                            instParams.Add((pNaam, pWaarde));
                            // Only a dry run writes a row for instance parameters here, since
                            // their conversion can be checked only on a placed instance.
                            if (dryRun)
                                paramRows[pNaam] = new Dictionary<string, object?>
                                {
                                    ["gevraagd"] = Raw(pWaarde),
                                    ["status"] = "pas_na_plaatsing_te_toetsen",
                                };
                        }

                        // The dry run ends each item here, after every lookup but before any
                        // transaction.
                        if (dryRun)
                        {
                            rij["status"] = "zou_plaatsen";
                            continue;
                        }

                        // --- commit per item: instantie + params, daarna read-back
                        var groupNotes = new List<string>();
                        // Plaatsing places the instance in its own transaction and reads it back; a failed
                        // placement or read-back rolls the group back. A parameter that fails to
                        // convert or set is reported in its row and notes but keeps the instance.
                        var plaatsing = new Plaatsing
                        {
                            handler = this, fam = fam, sym = sym, level = level, ptXyz = ptXyz, z = z, rot = rot,
                            hostId = hostId, instParams = instParams, paramRows = paramRows, fouten = fouten, groupNotes = groupNotes,
                        };
                        // RunGroup runs PlaatsMetParams under a group named after family and type.
                        // The new id is read from the Plaatsing afterwards, and any group note is
                        // copied into fouten, which makes a successful placement end as
                        // "geplaatst_met_fouten".
                        bool ok = RunGroup(doc, $"Plaats {fam.Name} : {sym.Name}", groupNotes, plaatsing.PlaatsMetParams);
                        ElementId newId = plaatsing.newId;
                        foreach (string nt in groupNotes) fouten.Add(nt);
                        // If the group failed, newId may still be InvalidElementId; the element
                        // then does not resolve to a FamilyInstance and the row stays "fout"
                        // without an element_id.
                        if (!ok || doc.GetElement(newId) is not FamilyInstance instantie)
                        {
                            rij["status"] = "fout";
                            continue;
                        }
                        rij["element_id"] = newId.Value;
                        // The requested level is passed only for hosted instances, whose z is
                        // measured from that level rather than from the instance's own level.
                        rij["locatie"] = ReadLocation(doc, instantie,
                            hostId != null ? level : null);

                        // read-back van de host-koppeling
                        if (hostId != null)
                        {
                            long? gelezen = null;
                            // Reading Host can throw; gelezen then stays null, does not equal the
                            // plane id, and is reported as "leeg".
                            try { gelezen = instantie.Host?.Id.Value; } catch { /* geen host-prop */ }
                            if (rij["host"] is Dictionary<string, object?> hostRij)
                                hostRij["host_id_gelezen"] = gelezen;
                            if (gelezen != hostId.Value)
                                fouten.Add($"read-back: host is {gelezen?.ToString() ?? "leeg"}, niet referentievlak {hostId.Value}");
                        }

                        if (instantie.Location is LocationPoint lp)
                        {
                            // An unhosted instance is measured against its own LevelId, falling
                            // back to the requested level if that id is not a Level; a hosted one
                            // always uses the requested level.
                            Level lvl = hostId == null
                                ? doc.GetElement(instantie.LevelId) as Level ?? level
                                : level;
                            double dx = (lp.Point.X - ptXyz.X) * MM;
                            double dy = (lp.Point.Y - ptXyz.Y) * MM;
                            // Example: level elevation 3000 mm, placed point at 5500 mm, z 2500
                            // gives dz 0. Any deviation over 1 mm in x, y or height is reported.
                            double dz = (lp.Point.Z - lvl.Elevation) * MM - z;
                            if (Math.Abs(dx) > 1.0 || Math.Abs(dy) > 1.0)
                                fouten.Add($"read-back: locatie wijkt af (dx {R(dx)} mm, dy {R(dy)} mm)");
                            if (Math.Abs(dz) > 1.0)
                                fouten.Add($"read-back: hoogte boven level wijkt {R(dz)} mm af");
                        }
                        // Read-back errors and group notes both count, so an instance that exists
                        // but deviates gets "geplaatst_met_fouten".
                        rij["status"] = fouten.Count == 0 ? "geplaatst" : "geplaatst_met_fouten";
                    }
                    catch (Exception ex)
                    {
                        // The exception message becomes an item error; the status keeps whatever
                        // value it had, and an element_id already recorded stays in the row.
                        fouten.Add(ex.Message);
                    }
                }

                if (dryRun)
                {
                    notes.Add("dry_run: niets gewijzigd; status zou_plaatsen is het plan. Instance-parameters worden pas na plaatsing getoetst; referentievlakken met refplane_status zou_aanmaken worden pas bij dry_run=false gemaakt");
                }
                notes.Add("x_mm/y_mm in interne coördinaten van het model; z_mm boven het level");
                // The host note is added only when at least one plane entered the shared hosts
                // map.
                if (hosts.Count > 0)
                    notes.Add("met host: family-X volgt refDir (rotation_deg), family-Z volgt de vlaknormaal (face_down: omlaag). rotation_deg in de read-back is bij gehoste instanties niet betrouwbaar; toets hand_orientation/facing_orientation. Een referentievlak dat eenmaal is aangemaakt blijft staan, ook als de plaatsing daarna mislukt");

                // tellers counts rows per status value, and element_ids lists only rows that
                // received an id.
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title,
                    ["dry_run"] = dryRun,
                    ["gevraagd"] = specs.Count,
                    ["tellers"] = results
                        .GroupBy(r => (string?)r["status"] ?? "?")
                        .ToDictionary(g => g.Key, g => g.Count()),
                    ["element_ids"] = results.Where(r => r["element_id"] != null)
                        .Select(r => r["element_id"]).ToList(),
                    ["results"] = results,
                    ["failure_meldingen"] = meldingen.Take(100).ToList(),
                    ["notes"] = notes,
                };
            }
        }

        /// <summary>De velden van één plaatsing (Plaatsing in MepModelHandlers.Runs.cs).</summary>
        private sealed partial class Plaatsing
        {
            /// <summary>
            /// Back-reference that gives the placement code access to the handler's internal doc
            /// and meldingen.
            /// </summary>
            internal PlaceFamilyInstancesHandler handler = null!;
            internal Family fam = null!;
            internal FamilySymbol sym = null!;
            internal Level level = null!;
            internal XYZ ptXyz = null!;
            /// <summary>
            /// z is in millimetres above the level, already replaced by the host height when
            /// hosted; rot is the requested rotation in degrees.
            /// </summary>
            internal double z, rot;
            internal ElementId? hostId;
            /// <summary>
            /// Starts as InvalidElementId and is read by Run after RunGroup returns, so it stays
            /// invalid when no instance was created.
            /// </summary>
            internal ElementId newId = ElementId.InvalidElementId;
            /// <summary>
            /// The lists and dictionary below are the same objects held by the result row, so
            /// anything the placement adds to them appears directly in the returned output.
            /// </summary>
            internal List<(string Naam, JsonElement Waarde)> instParams = null!;
            internal Dictionary<string, object?> paramRows = null!;
            internal List<string> fouten = null!;
            internal List<string> groupNotes = null!;
        }
    }
}
