/*
 * Duplicates a Revit pipe type or piping system type inside a named document and can set type
 * parameters on the new or existing type. Request values are read and checked first. The Revit
 * work then runs in a MainThreadDispatcher callback, which finds the source by exact name, detects
 * an existing target, and runs duplication and parameter writes inside one RunGroup. KopieerRp
 * rebuilds routing preference groups whose rule counts differ after Duplicate, and RpCounts
 * reports those counts for read-back. ZetTypeParams writes parameters in its own transaction and
 * re-reads them after commit. Every outcome goes into a result dictionary with status, errors,
 * notes and captured dialogs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using System.Text.Json;

namespace RevitAgent.Addin;

/// <summary>
/// MEP-modelgereedschap: dupliceren van leidingtypen en leidingsysteemtypen.
/// </summary>
public static partial class MepModelHandlers
{
    /// <summary>
    /// duplicate_mep_type — PipeType of PipingSystemType dupliceren + typeparameters zetten.
    ///  - Bestaat het doeltype al, dan worden params alleen gezet met apply_params_if_exists.
    ///  - Routingvoorkeuren worden handmatig gekopieerd waar het aantal regels afwijkt.
    ///  - Onbekende of read-only parameters worden per param gemeld; de overige params gaan door.
    ///  - Dialogen worden tijdens de aanroep onderschept en in het resultaat gemeld.
    /// Timeout 300 s.
    /// </summary>
    public static CommandResponse DuplicateMepType(CommandRequest request)
    {
        var p = request.Params;
        var target = HandlerUtil.Str(p, "target_document");
        // dry_run defaults to true, so a request that leaves it out only reports what would
        // happen; apply_params_if_exists defaults to false.
        var dryRun = HandlerUtil.Bool(p, "dry_run", true);
        var applyIfExists = HandlerUtil.Bool(p, "apply_params_if_exists", false);
        // Each required name takes an English key or a Dutch alias, and the English key wins when
        // both are present.
        var src = HandlerUtil.Str(p, "source_type") ?? HandlerUtil.Str(p, "bron");
        var nieuw = HandlerUtil.Str(p, "new_name") ?? HandlerUtil.Str(p, "nieuwe_naam");
        // Lowercasing lets "Pipe_Type" match, and a null kind means both type classes are
        // searched.
        var kind = HandlerUtil.Str(p, "kind")?.ToLowerInvariant();
        if (target is null)
        {
            return Err("target_document is verplicht");
        }

        if (src is null || nieuw is null)
        {
            return Err("source_type en new_name zijn verplicht");
        }

        if (kind is not null && kind is not ("pipe_type" or "piping_system_type"))
        {
            return Err("kind is pipe_type of piping_system_type");
        }

        if (SafeRevitName(nieuw) != nieuw.Trim())
        {
            // Vooraf weigeren wat Revit als typenaam niet accepteert.
            return Err("new_name '" + nieuw + "' bevat een teken dat Revit weigert (\\ : { } [ ] | ; < > ? ` ~)");
        }

        // Params are copied before dispatch, and Clone detaches each JsonElement from the
        // request's JsonDocument so the value stays usable inside the callback. A params value
        // that is not a JSON object is ignored without an error.
        var prmsIn = new List<(string Name, JsonElement Value)>();
        if (p is not null && p.TryGetValue("params", out var pe) && pe.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in pe.EnumerateObject())
            {
                prmsIn.Add((prop.Name, prop.Value.Clone()));
            }
        }

        try
        {
            // All Revit API access happens in this callback, which returns either a Fail value or
            // the result dictionary; an exception escaping it becomes a failed CommandResponse in
            // the catch below.
            var result = MainThreadDispatcher.GetResult<object>(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                var fail = DocCheck(doc, target, dryRun);
                if (fail is not null)
                {
                    return Fail(fail);
                }

                // The scope is disposed when the callback ends, and each return path calls WriteTo
                // first so that captured dialogs reach the result.
                using var dialogs = new DialogSwallowScope(app) { Context = "duplicate_mep_type" };
                var fouten = new List<string>();
                var meldingen = new List<string>();
                var notes = new List<string>();
                // The fouten and notes lists are stored by reference, so later Adds appear in the
                // result without reassignment; status stays "fout" unless a later branch changes
                // it.
                var resultaat = new Dictionary<string, object?> {
                    ["document"] = doc.Title,
                    ["dry_run"] = dryRun,
                    ["status"] = "fout",
                    ["fouten"] = fouten,
                    ["notes"] = notes,
                };
                var all = new List<ElementType>();
                // With no kind both classes are collected, so one name can match twice.
                if (kind is null or "pipe_type")
                {
                    all.AddRange(Collect<PipeType>(doc));
                }

                if (kind is null or "piping_system_type")
                {
                    all.AddRange(Collect<PipingSystemType>(doc));
                }

                // Matching is exact and case-sensitive on Name.
                var bron = all.Where(t => t.Name == src).ToList();
                // Both zero matches and more than one match abort. For example, "Standard"
                // existing as both a PipeType and a PipingSystemType gives Count 2 and the caller
                // is asked for kind.
                if (bron.Count != 1)
                {
                    fouten.Add(bron.Count == 0
                        ? "bron '" + src + "' niet gevonden als " + (kind ?? "PipeType of PipingSystemType")
                        : "bron '" + src + "' bestaat als PipeType én PipingSystemType; geef kind");
                    // When nothing is found, up to 60 candidates are listed alphabetically as
                    // "ClassName: Name"; when the name is ambiguous, the value is null.
                    resultaat["beschikbaar"] = bron.Count == 0
                        ? all.Select(t => t.GetType().Name + ": " + t.Name).OrderBy(x => x).Take(60).ToList()
                        : null;
                    dialogs.WriteTo(resultaat);
                    return resultaat;
                }

                var srcType = bron[0];
                resultaat["kind"] = srcType is PipeType ? "pipe_type" : "piping_system_type";
                resultaat["bron_id"] = srcType.Id.Value;
                // The target name is looked up only in the source's own class, so the same name in
                // the other class does not count as existing.
                var bestaand = (srcType is PipeType
                        ? Collect<PipeType>(doc).Cast<ElementType>().ToList()
                        : Collect<PipingSystemType>(doc).Cast<ElementType>().ToList())
                    .FirstOrDefault(t => t.Name == nieuw);
                var paramRows = new Dictionary<string, object?>();
                // The params key is added only when params were supplied; ZetTypeParams fills the
                // same dictionary later.
                if (prmsIn.Count > 0)
                {
                    resultaat["params"] = paramRows;
                }

                // When the target already exists nothing is duplicated, and only its id and the
                // rule counts of source versus target are reported.
                if (bestaand is not null)
                {
                    resultaat["status"] = "bestond";
                    resultaat["element_id"] = bestaand.Id.Value;
                    if (srcType is PipeType oudePt && bestaand is PipeType nieuwePt)
                    {
                        resultaat["routing_regels"] = RpCounts(oudePt, nieuwePt);
                    }

                    // Typeparameters zijn type-niveau: doorvoeren raakt alle elementen van het bestaande
                    // type, dus alleen op expliciete instructie en niet bij dry_run.
                    if (prmsIn.Count > 0 && applyIfExists && !dryRun)
                    {
                        ZetTypeParams(doc, bestaand.Id, prmsIn, paramRows, fouten, meldingen);
                    }
                    else if (prmsIn.Count > 0)
                    {
                        notes.Add(applyIfExists
                            ? "dry_run: params niet gezet"
                            : "type bestond: params niet gezet (apply_params_if_exists: true om ze toch te zetten; raakt alle elementen van dit type)");
                    }

                    resultaat["failure_meldingen"] = meldingen;
                    dialogs.WriteTo(resultaat);
                    return resultaat;
                }

                // A dry run stops before any transaction and reports only the source's nonzero
                // rule counts.
                if (dryRun)
                {
                    resultaat["status"] = "zou_maken";
                    if (srcType is PipeType pt)
                    {
                        resultaat["routing_regels_bron"] = RpCounts(pt, null);
                    }

                    notes.Add("dry_run: niets gewijzigd");
                    dialogs.WriteTo(resultaat);
                    return resultaat;
                }

                // newId is assigned inside the transaction lambda and read after RunTx and
                // RunGroup return.
                var newId = ElementId.InvalidElementId;
                var groupNotes = new List<string>();
                // The lambda's boolean return becomes dupOk, and notes produced inside it are
                // sorted after RunGroup returns.
                var dupOk = RunGroup(doc, "Dupliceer " + srcType.Name + " → " + nieuw, groupNotes, () =>
                {
                    var (ok, reason) = RunTx(doc, "Dupliceer " + srcType.Name, () =>
                    {
                        // The source is fetched again by id inside the transaction, and a null
                        // from Duplicate is turned into an exception so RunTx reports it as a
                        // failure.
                        var newType = ((ElementType)doc.GetElement(srcType.Id)).Duplicate(nieuw)
                            ?? throw new InvalidOperationException("Duplicate gaf null");
                        newId = newType.Id;
                        // Routing rules are repaired in the same transaction as the duplicate.
                        if (srcType is PipeType srcPt && newType is PipeType newPt)
                        {
                            var note = KopieerRp(srcPt, newPt);
                            if (note is not null)
                            {
                                groupNotes.Add(note);
                            }
                        }
                    }, meldingen);
                    if (!ok)
                    {
                        fouten.Add("dupliceren teruggerold: " + reason);
                        return false;
                    }

                    // Read-back after commit requires the element to exist and to carry exactly
                    // the requested name.
                    if (!(doc.GetElement(newId) is ElementType created) || created.Name != nieuw)
                    {
                        fouten.Add("read-back: nieuw type niet gevonden na commit");
                        return false;
                    }

                    // Parameters are written in a separate transaction after the duplicate has
                    // committed; their failures are added to fouten, but the lambda still returns
                    // true.
                    if (prmsIn.Count > 0)
                    {
                        ZetTypeParams(doc, newId, prmsIn, paramRows, fouten, meldingen);
                    }

                    return true;
                });
                // Both messages KopieerRp can return start with "routing" and so go to notes; any
                // other entry in groupNotes goes to fouten.
                foreach (var note in groupNotes)
                {
                    (note.StartsWith("routing") ? notes : fouten).Add(note);
                }

                if (!dupOk)
                {
                    resultaat["status"] = "fout";
                    resultaat["failure_meldingen"] = meldingen;
                    dialogs.WriteTo(resultaat);
                    return resultaat;
                }

                resultaat["element_id"] = newId.Value;
                // This second read-back compares the copy with the source after the group has
                // finished.
                if (srcType is PipeType src2 && (doc.GetElement(newId) as PipeType) is { } nieuwePt2)
                {
                    var rpc = RpCounts(src2, nieuwePt2);
                    resultaat["routing_regels"] = rpc;
                    // Pairs are int arrays only because RpCounts got a non-null second type; a
                    // pair such as [3,2] means the copy lost a rule in that group.
                    if (rpc.Values.OfType<int[]>().Any(x => x[0] != x[1]))
                    {
                        fouten.Add("read-back: aantal routing-regels wijkt af van de bron");
                    }

                    // A failure while reading either junction type is ignored rather than
                    // reported.
                    try
                    {
                        if (src2.RoutingPreferenceManager.PreferredJunctionType != nieuwePt2.RoutingPreferenceManager.PreferredJunctionType)
                        {
                            fouten.Add("read-back: preferred junction type wijkt af");
                        }
                    }
                    catch
                    {
                    }
                }

                // "gemaakt" requires an empty fouten list, so parameter failures and read-back
                // mismatches both give "gemaakt_met_fouten".
                resultaat["status"] = fouten.Count == 0 ? "gemaakt" : "gemaakt_met_fouten";
                resultaat["failure_meldingen"] = meldingen;
                dialogs.WriteTo(resultaat);
                return resultaat;
            }, 300000);
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception e)
        {
            // The inner exception's message is used when there is one, and otherwise the
            // exception's own message.
            return new CommandResponse { Success = false, Error = "Failed: " + (e.InnerException?.Message ?? e.Message) };
        }
    }

    /// <summary>Routingvoorkeurregels per groep (getal); bij kopie: (bron, kopie).</summary>
    private static Dictionary<string, object?> RpCounts(PipeType a, PipeType? b)
    {
        // For a single type, only groups with a count above zero appear, as plain ints. With two
        // types, any group nonzero in either appears as [source, copy], e.g. source 2 and copy 0
        // give [2, 0]. An empty dictionary means no rules at all.
        var d = new Dictionary<string, object?>();
        foreach (var g in RpGroups)
        {
            var ca = RuleCount(a, g);
            if (b is null)
            {
                if (ca > 0)
                {
                    d[g.ToString()] = ca;
                }
            }
            else
            {
                var cb = RuleCount(b, g);
                if (ca > 0 || cb > 0)
                {
                    d[g.ToString()] = new[] { ca, cb };
                }
            }
        }
        return d;
    }

    /// <summary>
    /// Kopieert de routing preferences van bron naar kopie voor elke groep waarvan het aantal regels
    /// afwijkt; alleen primaire maatcriteria gaan mee. Null als er niets gekopieerd is, anders een note.
    /// </summary>
    private static string? KopieerRp(PipeType src, PipeType dst)
    {
        var mb = src.RoutingPreferenceManager;
        var mn = dst.RoutingPreferenceManager;
        // Without both managers nothing is copied, and this note is returned instead of null.
        if (mb is null || mn is null)
        {
            return "routing preferences: manager ontbreekt";
        }

        var onvolledig = new List<string>();
        foreach (var g in RpGroups)
        {
            var aantalBron = RuleCount(src, g);
            var aantalKopie = RuleCount(dst, g);
            // Groups with equal counts are skipped even when their rule contents differ.
            if (aantalBron == aantalKopie)
            {
                continue;
            }

            // Rules are removed from the highest index down so that lower indices stay valid while
            // removing.
            for (var i = aantalKopie - 1; i >= 0; i--)
            {
                mn.RemoveRule(g, i);
            }

            // Rules are rebuilt in source order. Only PrimarySizeCriterion criteria are carried
            // over, and criteria of any other kind are dropped.
            for (var i = 0; i < aantalBron; i++)
            {
                var r = mb.GetRule(g, i);
                var nr = new RoutingPreferenceRule(r.MEPPartId, r.Description);
                for (var c = 0; c < r.NumberOfCriteria; c++)
                {
                    if (r.GetCriterion(c) is PrimarySizeCriterion psc)
                    {
                        nr.AddCriterion(new PrimarySizeCriterion(psc.MinimumSize, psc.MaximumSize));
                    }
                }

                mn.AddRule(g, nr);
            }

            // Each rebuilt group is recorded with the source count, e.g. "Elbows (3)".
            onvolledig.Add(g + " (" + aantalBron + ")");
        }

        // The junction type copy is tried even when no group was rebuilt, and any failure is
        // ignored.
        try
        {
            mn.PreferredJunctionType = mb.PreferredJunctionType;
        }
        catch
        {
            // optioneel
        }

        return onvolledig.Count == 0
            ? null
            : "routing preferences handmatig gekopieerd: " + string.Join(", ", onvolledig);
    }

    /// <summary>
    /// Typeparameters zetten, per param een eigen rij met status: gezet | fout, met read-back na commit.
    /// Een mislukte param wordt gemeld; de overige params worden gewoon geprobeerd.
    /// </summary>
    private static void ZetTypeParams(
        Document doc,
        ElementId typeId,
        List<(string Name, JsonElement Value)> prms,
        Dictionary<string, object?> paramRows,
        List<string> fouten,
        List<string> meldingen)
    {
        // Per param eerst de gewenste waarde onthouden, dan na de transactie read-back.
        var desired = new Dictionary<string, (StorageType ST, object? Want)>();
        // All parameters are written in one transaction, so a rollback undoes every write
        // together.
        var (ok, reason) = RunTx(doc, "Typeparameters", () =>
        {
            // The type is expected to exist; callers pass the id of an element they have just
            // confirmed or created.
            var elem = doc.GetElement(typeId)!;
            foreach (var (naam, jv) in prms)
            {
                // The row is registered before lookup, so every requested name gets a row even
                // when it is skipped.
                var row = new Dictionary<string, object?> { ["gevraagd"] = Raw(jv), ["status"] = "fout" };
                paramRows[naam] = row;
                // Lookup goes by name first, then through fallbacks: "Assembly Code" tries
                // "Assemblagecode", "Description" and "Beschrijving" try the built-in description,
                // and "Type Comments" tries the built-in type comments.
                var par = elem.LookupParameter(naam) ??
                          (naam == "Assembly Code" ? elem.LookupParameter("Assemblagecode") : null) ??
                          ((naam is "Description" or "Beschrijving")
                              ? elem.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)
                              : null) ??
                          (naam == "Type Comments"
                              ? elem.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS)
                              : null);
                if (par is null)
                {
                    row["reden"] = "parameter ontbreekt op het type";
                    fouten.Add("param '" + naam + "': ontbreekt");
                    continue;
                }

                if (par.IsReadOnly)
                {
                    row["reden"] = "read-only";
                    fouten.Add("param '" + naam + "': read-only");
                    continue;
                }

                // ConvertValue returns a converted value and a path for WriteValue, or an error
                // text that skips this parameter.
                var (wv, pad, fout) = ConvertValue(doc, par, jv);
                if (fout is not null)
                {
                    row["reden"] = fout;
                    fouten.Add("param '" + naam + "': " + fout);
                    continue;
                }

                try
                {
                    if (!WriteValue(par, wv!, pad))
                    {
                        row["reden"] = "Set gaf false";
                        fouten.Add("param '" + naam + "': Set gaf false");
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    row["reden"] = ex.Message;
                    fouten.Add("param '" + naam + "': " + ex.Message);
                    continue;
                }

                // Only successful writes are remembered for read-back, and their status is
                // provisional until the commit is confirmed.
                desired[naam] = (par.StorageType, wv);
                row["status"] = "gezet_voor_commit";
            }
        }, meldingen);
        // After a rollback, rows already marked "gezet_voor_commit" keep that status, and only
        // this one message goes to fouten.
        if (!ok)
        {
            // Een transactieterugrol raakt alle params tegelijk.
            fouten.Add("typeparameters teruggerold: " + reason);
            return;
        }

        // Read-back uit het element ná commit.
        var typeElement = doc.GetElement(typeId)!;
        // Only parameters that were written are checked; skipped ones already carry their reason.
        foreach (var kv in desired)
        {
            var naam = kv.Key;
            var (st, wv) = kv.Value;
            var rj = (Dictionary<string, object?>)paramRows[naam]!;
            // This fallback chain repeats the one used for writing and has to stay identical to
            // it, or a written parameter would read back as missing.
            var post = typeElement.LookupParameter(naam) ??
                       (naam == "Assembly Code" ? typeElement.LookupParameter("Assemblagecode") : null) ??
                       ((naam is "Description" or "Beschrijving")
                           ? typeElement.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)
                           : null) ??
                       (naam == "Type Comments" ? typeElement.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS) : null);
            rj["gelezen"] = post is null ? (object?)null : DisplayValue(post);
            // Equal compares using the stored StorageType; a missing parameter or a different
            // value marks the row "fout".
            if (post is not null && Equal(post, st, wv))
            {
                rj["status"] = "gezet";
            }
            else
            {
                rj["status"] = "fout";
                rj["reden"] = "read-back wijkt af";
                fouten.Add("param '" + naam + "': read-back wijkt af");
            }
        }
    }
}
