/*
 * Moves parameter data in and out of a Revit document through four command handlers: binding
 * shared parameters to categories, bulk-writing parameter values, reading values page by page, and
 * listing every binding. Each handler checks its JSON params on the calling thread. It then does
 * all Revit work inside MainThreadDispatcher.GetResult with a timeout and wraps the returned
 * dictionary, or the exception text, in a CommandResponse. Both writers default to dry_run and
 * change the model only through RunTx, which runs one body per transaction with StilleFailures as
 * its failure preprocessor; after each commit they re-read the model to confirm the change. The
 * only state kept between calls is the lazily built group-name map.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

/// <summary>Informatie-stroom in/uit Revit.
/// Schrijft shared-parameter-bindingen en parameterwaarden (bulk, dry_run-eerst,
/// read-back-controle); leest die data uit (gefilterde parametertabel met grenzen)
/// en levert het binding-overzicht.</summary>
public static class ModelDataHandlers
{
    /// <summary>
    /// Filled by ParseGroup on its first non-blank group name and reused after that. Maps every
    /// public static ForgeTypeId property name of GroupTypeId, case-insensitively, to its value.
    /// </summary>
    private static Dictionary<string, ForgeTypeId>? _groupsByName;

    // ──────────────────────────────── schrijf-handlers ────────────────────────────────

    /// <summary>bind-shared-parameters — koppelt shared parameters aan categorieën
    /// (instantie of type) via document.ParameterBindings, met ReInsert om een bestaande
    /// binding uit te breiden i.p.v. te falen. Idempotent: een al bestaande binding zonder
    /// alle gevraagde categorieën wordt uitgebreid (per parameter 1 transactie); een al gelijke
    /// binding blijft onaangetast. dry_run rapporteert de geplande uitkomst zonder transactie.</summary>
    public static CommandResponse BindSharedParameters(CommandRequest request)
    {
        var p = request.Params;
        var target = Str(p, "target_document");
        var spf = Str(p, "shared_param_file");
        // dry_run defaults to true, so a caller must pass false explicitly before any binding is
        // written.
        var dryRun = Bool(p, "dry_run", true);
        if (target is null) return Err("target_document is verplicht");
        if (spf is null) return Err("shared_param_file is verplicht");
        // The file is checked here, before dispatch, so a wrong path fails without touching Revit
        // or the application-wide shared parameter setting.
        if (!File.Exists(spf)) return Err("shared_param_file bestaat niet: " + spf);

        var specs = new List<BindSpec>();
        // Entries that are not objects are skipped silently. Category names that are not strings
        // or are blank are dropped, and the rest are trimmed.
        foreach (var b in Arr(p, "bindings"))
        {
            if (b.ValueKind != JsonValueKind.Object) continue;
            var cats = new List<string>();
            if (b.TryGetProperty("categories", out var ca) && ca.ValueKind == JsonValueKind.Array)
                foreach (var c in ca.EnumerateArray())
                    if (c.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(c.GetString()))
                        cats.Add(c.GetString()!.Trim());
            // instance defaults to true when absent. Name and guid may both be null; FindExternal
            // then finds nothing and the row reports niet_in_bestand.
            specs.Add(new BindSpec(PStr(b, "name"), PStr(b, "guid"), cats,
                PBool(b, "instance") ?? true, PStr(b, "group")));
        }
        // Also reached when every bindings entry was a non-object, because those were skipped
        // above.
        if (specs.Count == 0) return Err("bindings:[{name|guid, categories:[...], instance?, group?}] is verplicht");

        try
        {
            // Everything below runs through the dispatcher with a 300-second timeout. Failures
            // detected inside come back as a Fail dictionary rather than an exception.
            var result = MainThreadDispatcher.GetResult(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc is null) return Fail("target_document '" + target + "' is niet open");
                // Family documents are rejected up front, because bindings exist only in projects.
                if (doc.IsFamilyDocument) return Fail("target_document is een familiedocument; bindingen bestaan alleen in projecten");
                var meldingen = new List<string>();
                var resultaten = new List<Dictionary<string, object?>>();
                // SharedParametersFilename is a setting of the whole application, not of this
                // document. oldFile and fileSet let the finally block put it back. fileSet turns
                // true only after the assignment succeeded, so a failed assignment leaves nothing
                // to restore.
                string? oldFile = null;
                var fileSet = false;
                try
                {
                    string? fout;
                    DefinitionFile defFile;
                    try
                    {
                        oldFile = app.Application.SharedParametersFilename;
                        app.Application.SharedParametersFilename = spf;
                        fileSet = true;
                        defFile = app.Application.OpenSharedParameterFile();
                    }
                    catch (Exception ex)
                    {
                        // Returning here still runs the outer finally, so the previous shared
                        // parameter file path is restored.
                        return Fail("shared_param_file kon niet geopend worden: " + ex.Message);
                    }
                    if (defFile is null) return Fail("shared_param_file kon niet geopend worden: " + spf);

                    var creApp = app.Application.Create;
                    var bindings = doc.ParameterBindings;
                    var catsByName = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
                    // Case-insensitive display-name index used by ResolveCategory. When two
                    // categories share a name, the later one wins.
                    foreach (Category c in doc.Settings.Categories) catsByName[c.Name] = c;

                    foreach (var spec in specs)
                    {
                        // Each spec adds exactly one row before any work is done, even when it
                        // fails. That keeps resultaten[i] paired with specs[i], which the
                        // group-variance loop below relies on.
                        var row = new Dictionary<string, object?>
                        {
                            ["name"] = spec.Name, ["guid"] = spec.Guid, ["status"] = null,
                            ["categorieen_toegevoegd"] = new List<string>(),
                            ["categorieen_onbekend"] = new List<string>(),
                            ["notes"] = new List<string>()
                        };
                        resultaten.Add(row);
                        // These typed references point at the lists stored in the row, so whatever
                        // is added to them shows up in the output.
                        var notes = (List<string>)row["notes"]!;
                        var toegevoegd = (List<string>)row["categorieen_toegevoegd"]!;
                        var onbekend = (List<string>)row["categorieen_onbekend"]!;
                        try
                        {
                            // GUID takes precedence. When a guid is given but not found, the name
                            // is not tried.
                            var ed = FindExternal(defFile, spec.Guid, spec.Name);
                            if (ed is null) { row["status"] = "niet_in_bestand"; continue; }
                            // The row reports the name and GUID as they appear in the file, not as
                            // they were requested.
                            row["name"] = ed.Name;
                            row["guid"] = ed.GUID.ToString();
                            if (spec.Name is not null && !spec.Name.Equals(ed.Name, StringComparison.Ordinal))
                                notes.Add($"opgegeven naam '{spec.Name}' wijkt af van de naam in het bestand '{ed.Name}' (gevonden op GUID)");

                            // Harde grenzen vóór iedere bewerking: bestaande naam
                            // met andere GUID, of een niet-shared projectparameter met die naam.
                            var conflict = FindNameConflict(doc, ed);
                            // A conflict stops only this spec. The loop moves on to the next one
                            // without a transaction.
                            if (conflict is not null) { row["status"] = "conflict"; notes.Add(conflict); continue; }

                            var catList = new List<Category>();
                            foreach (var cn in spec.Categories)
                            {
                                var cat = ResolveCategory(doc, catsByName, cn);
                                // Unresolved categories, and categories that do not accept bound
                                // parameters, are reported rather than failing the spec.
                                // Duplicates are removed by Id, so "Walls" and "OST_Walls"
                                // resolving to the same category give one entry.
                                if (cat is null || !cat.AllowsBoundParameters) { onbekend.Add(cn); continue; }
                                if (!catList.Any(x => x.Id == cat.Id)) catList.Add(cat);
                            }

                            var spe = FindSpe(doc, ed.GUID);
                            // An existing binding is found through the document's
                            // SharedParameterElement for the file's GUID, not by name.
                            var existing = spe is not null && bindings.get_Item(spe.GetDefinition()) is ElementBinding eb ? eb : null;
                            // Parsed for both paths. An unknown group name adds a note here even
                            // when the existing binding keeps its own group.
                            var group = ParseGroup(spec.Group, notes);

                            if (existing is not null)
                            {
                                // existingIsType == spec.Instance means the kinds differ. For
                                // example, an existing TypeBinding (true) with instance requested
                                // (true) adds a note, and the binding keeps its type kind.
                                var existingIsType = existing is TypeBinding;
                                if (existingIsType == spec.Instance)
                                    notes.Add($"bestaande binding is {(existingIsType ? "type" : "instance")}, gevraagd {(spec.Instance ? "instance" : "type")}: soort niet omgezet");
                                var existingGroup = spe!.GetDefinition().GetGroupTypeId();
                                // A differing group is only noted. The existing group is passed to
                                // ReInsert, so it is kept.
                                if (spec.Group is not null && existingGroup is not null && existingGroup.TypeId != group.TypeId)
                                    notes.Add($"bestaande groep '{GroupLabel(existingGroup)}' behouden (gevraagd '{GroupLabel(group)}')");
                                // Only the requested categories that are missing from the current
                                // binding are added. If none are missing, nothing is written and
                                // the status is al_gebonden.
                                var add = catList.Where(c => !existing.Categories.Contains(c)).ToList();
                                if (add.Count == 0) { row["status"] = "al_gebonden"; continue; }
                                // In dry_run the categories that would be added are reported as if
                                // they had been, and no transaction is started.
                                if (dryRun) { row["status"] = "uitgebreid"; toegevoegd.AddRange(add.Select(CatLabel)); continue; }
                                // ReInsert replaces the whole binding. The new set therefore has
                                // to hold every current category plus the additions, built with
                                // the same kind as the existing binding.
                                var set = creApp.NewCategorySet();
                                foreach (Category c in existing.Categories) set.Insert(c);
                                foreach (var c in add) set.Insert(c);
                                Binding nb = existingIsType ? creApp.NewTypeBinding(set) : creApp.NewInstanceBinding(set);
                                var def = spe.GetDefinition();
                                var (ok, fail) = RunTx(doc, "Bind " + ed.Name + " (uitbreiden)", () =>
                                {
                                    // A false result is turned into an exception so RunTx rolls
                                    // the transaction back and returns the message. The existing
                                    // group is reused, with Data as the fallback.
                                    if (!bindings.ReInsert(def, nb, existingGroup ?? GroupTypeId.Data))
                                        throw new InvalidOperationException("ReInsert gaf false");
                                });
                                if (fail is not null) notes.Add(fail);
                                // Success is judged by re-reading the binding after the commit,
                                // not by the return value. For example, with three categories to
                                // add and two present afterwards, the row gets status fout and the
                                // note "read-back: 2/3".
                                var rb = ReadBackBinding(doc, ed.GUID);
                                var confirmed = add.Where(c => rb is not null && rb.Categories.Contains(c)).ToList();
                                toegevoegd.AddRange(confirmed.Select(CatLabel));
                                // A commit failure also gives fout, even if some categories happen
                                // to read back.
                                if (!ok || confirmed.Count != add.Count)
                                { row["status"] = "fout"; notes.Add($"read-back: {confirmed.Count}/{add.Count} categorieën toegevoegd"); }
                                else row["status"] = "uitgebreid";
                            }
                            else
                            {
                                // A new binding needs at least one valid category. Unknown
                                // categories alone end the spec as fout.
                                if (catList.Count == 0) { row["status"] = "fout"; notes.Add("geen geldige categorieën om aan te binden"); continue; }
                                if (dryRun) { row["status"] = "nieuw"; toegevoegd.AddRange(catList.Select(CatLabel)); continue; }
                                var set = creApp.NewCategorySet();
                                foreach (var c in catList) set.Insert(c);
                                // Here the kind comes from the request, because there is no
                                // existing binding to follow.
                                Binding nb = spec.Instance ? creApp.NewInstanceBinding(set) : creApp.NewTypeBinding(set);
                                var (ok, fail) = RunTx(doc, "Bind " + ed.Name, () =>
                                {
                                    // Inserting the ExternalDefinition is what creates the
                                    // SharedParameterElement that ReadBackBinding looks up
                                    // afterwards.
                                    if (!bindings.Insert(ed, nb, group)) throw new InvalidOperationException("Insert gaf false");
                                });
                                if (fail is not null) notes.Add(fail);
                                var rb = ReadBackBinding(doc, ed.GUID);
                                var confirmed = catList.Where(c => rb is not null && rb.Categories.Contains(c)).ToList();
                                toegevoegd.AddRange(confirmed.Select(CatLabel));
                                // A missing binding after commit counts as a failure, as does any
                                // requested category that did not stick.
                                if (!ok || rb is null || confirmed.Count != catList.Count)
                                { row["status"] = "fout"; notes.Add($"read-back: binding {(rb is not null ? $"{confirmed.Count}/{catList.Count} categorieën" : "niet gevonden")}"); }
                                else
                                {
                                    row["status"] = "nieuw";
                                    // The status stays nieuw when only the binding kind differs.
                                    // The mismatch is reported as a note.
                                    if ((rb is TypeBinding) == spec.Instance) notes.Add("read-back: soort van de binding wijkt af van gevraagd");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception in one spec is recorded on its row, and the remaining
                            // specs are still processed.
                            row["status"] = "fout";
                            notes.Add(ex.Message);
                        }
                    }

                    // Instantie-bindingen laten variëren per groepslid.
                    for (int i = 0; i < specs.Count && i < resultaten.Count; i++)
                    {
                        // Runs after all bindings are done so it acts only on parameters that are
                        // now bound. It uses a separate transaction per parameter.
                        var spec = specs[i];
                        var row = resultaten[i];
                        var notes = (List<string>)row["notes"]!;
                        try
                        {
                            // Skipped in dry_run and for type bindings; only requested instance
                            // bindings are made group-variable.
                            if (dryRun || !spec.Instance) continue;
                            var statusStr = row["status"] as string;
                            // al_gebonden is included, so an instance binding that already existed
                            // is switched as well.
                            if (statusStr is not "nieuw" and not "uitgebreid" and not "al_gebonden") continue;
                            var guidStr = row["guid"] as string;
                            // The row's guid was replaced by the file's GUID earlier, so this
                            // looks up the parameter that was actually bound.
                            if (guidStr is null || !Guid.TryParse(guidStr, out var guid)) continue;
                            var spe = FindSpe(doc, guid);
                            if (spe?.GetDefinition() is not InternalDefinition idef) continue;
                            // When the flag is already on, no transaction is started and no note
                            // is added.
                            if (idef.VariesAcrossGroups) continue;  // al actief, geen actie
                            var (varyOk, varyFail) = RunTx(doc, "Vary " + idef.Name, () =>
                            {
                                idef.SetAllowVaryBetweenGroups(doc, true);
                            });
                            notes.Add(varyOk ? "varieert nu per groepslid" : "varieren per groep aanzetten mislukt: " + varyFail);
                        }
                        catch (Exception ex) { notes.Add("varieren per groep: " + ex.Message); }
                    }
                }
                finally
                {
                    // Restores the application's previous shared parameter file; a previously null
                    // path is written back as an empty string. A failure here becomes a top-level
                    // note instead of an error.
                    if (fileSet)
                    {
                        try { app.Application.SharedParametersFilename = oldFile ?? ""; }
                        catch (Exception ex) { meldingen.Add("SharedParametersFilename terugzetten mislukt (" + oldFile + "): " + ex.Message); }
                    }
                }
                // In dry_run every status is a prediction made without writing.
                if (dryRun) meldingen.Add("dry_run: niets gewijzigd; status is de geplande uitkomst");
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title, ["dry_run"] = dryRun, ["shared_param_file"] = spf,
                    ["tellers"] = resultaten.GroupBy(r => (string?)r["status"] ?? "?").ToDictionary(g => g.Key, g => g.Count()),
                    ["results"] = resultaten,
                    ["notes"] = meldingen
                };
            }, timeoutMs: 300_000);
            // Success is true even when the lambda returned a Fail dictionary; the caller must
            // look for "error" in the data.
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) }; }
    }

    /// <summary>
    /// Walks every group of the shared parameter file. A GUID match returns immediately. The GUID
    /// is compared after stripping whitespace and braces, case-insensitively, against
    /// Guid.ToString(), so "{ABC…}" and "abc…" both match. The name match is case-sensitive and
    /// keeps the first hit.
    /// </summary>
    private static ExternalDefinition? FindExternal(DefinitionFile df, string? guid, string? name)
    {
        ExternalDefinition? byName = null;
        foreach (DefinitionGroup group in df.Groups)
            foreach (Definition def in group.Definitions)
            {
                if (def is not ExternalDefinition ex) continue;
                if (guid is not null && ex.GUID.ToString().Equals(guid.Trim().Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                    return ex;
                if (byName is null && name is not null && ex.Name!.Equals(name, StringComparison.Ordinal))
                    byName = ex;
            }
        // The name result is used only when no guid was given. A given guid that is not found
        // yields null even if a definition with that name exists.
        return guid is null ? byName : null;
    }

    /// <summary>
    /// Lookup exceptions are treated the same as "not in this document".
    /// </summary>
    private static SharedParameterElement? FindSpe(Document doc, Guid guid)
    {
        try { return SharedParameterElement.Lookup(doc, guid); }
        catch { return null; }
    }

    /// <summary>
    /// Looks the element up again instead of reusing an earlier one, so it reflects the state after
    /// a commit or rollback.
    /// </summary>
    private static ElementBinding? ReadBackBinding(Document doc, Guid guid)
    {
        var spe = FindSpe(doc, guid);
        return spe is not null && doc.ParameterBindings.get_Item(spe.GetDefinition()) is ElementBinding eb ? eb : null;
    }

    /// <summary>
    /// Returns a message for the first conflict found, or null. Two cases are checked: a shared
    /// parameter with the same name (case-insensitive) but a different GUID, and a bound definition
    /// with that name that is not backed by a SharedParameterElement. A same-named shared parameter
    /// with the same GUID is not a conflict.
    /// </summary>
    private static string? FindNameConflict(Document doc, ExternalDefinition ed)
    {
        // Elements whose GuidValue throws are skipped rather than reported.
        foreach (SharedParameterElement spe in new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
        {
            if (!spe.Name.Equals(ed.Name, StringComparison.OrdinalIgnoreCase)) continue;
            Guid g;
            try { g = spe.GuidValue; } catch { continue; }
            if (g != ed.GUID) return $"shared parameter '{spe.Name}' bestaat al met GUID {g} (bestand: {ed.GUID})";
        }
        // This second pass looks at bound definitions, so an unbound project parameter with the
        // same name is not detected here.
        var it = doc.ParameterBindings.ForwardIterator();
        it.Reset();
        while (it.MoveNext())
        {
            var d = it.Key;
            if (d is null || !d.Name.Equals(ed.Name, StringComparison.OrdinalIgnoreCase)) continue;
            // A definition that is not internal, or whose element is not a SharedParameterElement,
            // is treated as a plain project parameter.
            if (d is not InternalDefinition id || doc.GetElement(id.Id) is not SharedParameterElement)
                return "projectparameter (niet shared) '" + d.Name + "' is al gebonden";
        }
        return null;
    }

    /// <summary>
    /// Names starting with OST_ are parsed as a BuiltInCategory, ignoring case, so "ost_walls"
    /// works. Anything that does not parse, or that has no category in this document, falls back to
    /// the display-name index.
    /// </summary>
    private static Category? ResolveCategory(Document doc, Dictionary<string, Category> byName, string name)
    {
        Category? cat = null;
        if (name.StartsWith("OST_", StringComparison.OrdinalIgnoreCase) && Enum.TryParse(name, true, out BuiltInCategory bic))
        {
            try { cat = Category.GetCategory(doc, bic); } catch { cat = null; }
        }
        // The fallback also runs for an OST_ name that failed, so a category literally displayed
        // with that text can still match.
        if (cat is null) byName.TryGetValue(name, out cat);
        return cat;
    }

    /// <summary>
    /// Prefers the BuiltInCategory enum name so labels compare the same across languages. Custom
    /// categories, or a property that throws, fall back to the display name.
    /// </summary>
    private static string CatLabel(Category c)
    {
        try { var b = c.BuiltInCategory; if (b != BuiltInCategory.INVALID) return b.ToString(); }
        catch { }
        return c.Name;
    }

    /// <summary>
    /// Blank input silently means Data. Other names are normalized before lookup. For example,
    /// "PG_IDENTITY_DATA" becomes "IDENTITY_DATA" and then "IDENTITYDATA", which matches
    /// IdentityData case-insensitively. "IFC Parameters" becomes "IFCParameters" and is then mapped
    /// to "Ifc".
    /// </summary>
    private static ForgeTypeId ParseGroup(string? name, List<string> notes)
    {
        if (string.IsNullOrWhiteSpace(name)) return GroupTypeId.Data;
        // Built through reflection, so every public static ForgeTypeId on GroupTypeId is accepted
        // by its property name. Properties that throw when read are left out.
        if (_groupsByName is null)
        {
            var map = new Dictionary<string, ForgeTypeId>(StringComparer.OrdinalIgnoreCase);
            foreach (var pi in typeof(GroupTypeId).GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                if (pi.PropertyType != typeof(ForgeTypeId)) continue;
                try { if (pi.GetValue(null) is ForgeTypeId fid) map[pi.Name] = fid; }
                catch { }
            }
            _groupsByName = map;
        }
        var key = name.Trim();
        if (key.StartsWith("PG_", StringComparison.OrdinalIgnoreCase)) key = key[3..];
        key = key.Replace("_", "").Replace(" ", "");
        if (key.Equals("IfcParameters", StringComparison.OrdinalIgnoreCase)) key = "Ifc";
        if (_groupsByName.TryGetValue(key, out var g)) return g;
        // An unknown name is not an error. The binding goes to Data and the row records that.
        notes.Add("groep '" + name + "' onbekend; Data gebruikt");
        return GroupTypeId.Data;
    }

    /// <summary>
    /// Falls back to the raw TypeId when no label is available.
    /// </summary>
    private static string GroupLabel(ForgeTypeId g)
    {
        try { return LabelUtils.GetLabelForGroup(g); }
        catch { return g.TypeId; }
    }

    /// <summary>set-parameter-values-bulk — zet waarden op instance of type per element.
    /// Schrijf-matrix: storage string (tekst), integer (incl. ja/nee, bool-waarden),
    /// double (unit-bewust: field_value zoals in de UI). Harde grenzen per edit: element
    /// bestaat, parameter bestaat, niet read-only, niet aan een modelgroeplid zonder
    /// VariesAcrossGroups. Type-edits op hetzelfde type en dezelfde parameter met dezelfde
    /// waarde worden samengevoegd; tegenstrijdige waarden zijn een fout.
    /// Schrijft per batch één transactie met failure-preprocessor die waarschuwingen
    /// stilhoudt; na elk commit read-back per parameter.</summary>
    public static CommandResponse SetParameterValuesBulk(CommandRequest request)
    {
        // The edits are validated into BulkEdit records on the calling thread. The Revit work then
        // runs in four phases: resolve and convert each edit, merge duplicate type edits, compare
        // against current values, and write in batches with read-back.
        var p = request.Params;
        var target = Str(p, "target_document");
        var dryRun = Bool(p, "dry_run", true);
        var onlyIfEmpty = Bool(p, "only_if_empty", false);
        // batch_size is forced to at least 1, so 0 or a negative value gives one edit per
        // transaction; it defaults to 500.
        var batchSize = Math.Max(1, Int(p, "batch_size") ?? 500);
        if (target is null) return Err("target_document is verplicht");

        var edits = new List<BulkEdit>();
        // i is the 1-based position in the request. Instance edits are grouped by it later, which
        // keeps each instance edit separate.
        var i = 0;
        foreach (var e in Arr(p, "edits"))
        {
            i++;
            // Malformed edits are kept with their error instead of dropped, so they appear in
            // fouten and count toward gevraagd.
            if (e.ValueKind != JsonValueKind.Object) { edits.Add(new BulkEdit(i, null, null, null, default, false, "edit is geen object")); continue; }
            var elementId = PLong(e, "element_id");
            var par = PStr(e, "param");
            var guid = PStr(e, "guid");
            // target defaults to instance and is matched case-insensitively.
            var target2 = (PStr(e, "target") ?? "instance").ToLowerInvariant();
            // Only strings, numbers and booleans count as a value; null, objects and arrays make
            // the edit invalid.
            var hasValue = e.TryGetProperty("value", out var v) && (v.ValueKind == JsonValueKind.String || v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False);
            string? sErr = null;
            // Only the first failing check is reported for an edit.
            if (elementId is null) sErr = "element_id ontbreekt";
            else if (par is null && guid is null) sErr = "param of guid ontbreekt";
            else if (!hasValue) sErr = "value ontbreekt of is geen string/getal/bool";
            else if (target2 is not ("instance" or "type")) sErr = "target '" + target2 + "' onbekend (instance|type)";
            // Clone detaches the value from the request's JsonDocument so it can be read later,
            // inside the dispatcher.
            edits.Add(new BulkEdit(i, elementId, par, guid, hasValue ? v.Clone() : default, target2 == "type", sErr));
        }
        if (edits.Count == 0) return Err("edits:[{element_id, param|guid, value, target?}] is verplicht");

        try
        {
            // Runs with a 590-second timeout. Errors per edit go into fouten; the lambda returns
            // Fail only when the document is not open.
            var result = MainThreadDispatcher.GetResult(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc is null) return Fail("target_document '" + target + "' is niet open");
                var meldingen = new List<string>();
                var fouten = new List<Dictionary<string, object?>>();
                var perParam = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
                // perParam is keyed by the parameter label and counts geschreven and fout per
                // parameter. Fout both records the error and bumps that counter.
                void Tel(string param, string key) { if (!perParam.TryGetValue(param, out var d)) perParam[param] = d = new Dictionary<string, int> { ["geschreven"] = 0, ["fout"] = 0 }; d[key]++; }
                void Fout(long? elId, string param, string reden) { fouten.Add(new Dictionary<string, object?> { ["element_id"] = elId, ["param"] = param, ["reden"] = reden }); Tel(param, "fout"); }

                // 1) validatie + conversie
                var cands = new List<Candidate>();
                foreach (var e in edits)
                {
                    var pLabel = e.Param ?? e.Guid ?? "?";
                    if (e.Error != null) { Fout(e.ElementId, pLabel, e.Error); continue; }
                    // ElementId is non-null here because a missing element_id was already an
                    // error.
                    var el = doc.GetElement(new ElementId(e.ElementId!.Value));
                    if (el is null || !el.IsValidObject) { Fout(e.ElementId, pLabel, "element niet gevonden"); continue; }
                    Element host = el;
                    if (e.IsType)
                    {
                        var typeId = el.GetTypeId();
                        // A type edit writes to the element's type. Edits on several instances of
                        // one type therefore hit the same host, which the merge step relies on.
                        host = typeId != ElementId.InvalidElementId ? doc.GetElement(typeId) as ElementType : null;
                        if (host is null) { Fout(e.ElementId, pLabel, "element heeft geen type"); continue; }
                    }
                    var par = FindParam(host, e.Param, e.Guid);
                    // When an instance edit misses the parameter but the element's type has it,
                    // the error suggests using target "type".
                    if (par is null) { var hint = (!e.IsType && el.GetTypeId() != ElementId.InvalidElementId && doc.GetElement(el.GetTypeId()) is { } ety && FindParam(ety, e.Param, e.Guid) is not null) ? " (staat wel op het type: gebruik target \"type\")" : ""; Fout(e.ElementId, pLabel, "parameter ontbreekt op " + (e.IsType ? "type" : "instance") + hint); continue; }
                    pLabel = par.Definition?.Name ?? pLabel;
                    if (par.IsReadOnly) { Fout(e.ElementId, pLabel, "parameter is read-only"); continue; }
                    // Instance edits on members of a model group are refused unless the parameter
                    // is an InternalDefinition that varies across groups. Type edits skip this
                    // check.
                    if (!e.IsType && el.GroupId != ElementId.InvalidElementId && (par.Definition as InternalDefinition) is not { VariesAcrossGroups: true })
                    { Fout(e.ElementId, pLabel, "group_member: element zit in een modelgroep en de parameter mag niet per groep variëren"); continue; }
                    var (desired, setStr, convErr) = ConvertValue(doc, par, e.Value);
                    if (convErr is not null) { Fout(e.ElementId, pLabel, convErr); continue; }
                    // The parameter is stored as a key, not as a Parameter object, and re-resolved
                    // in each later phase and after each commit.
                    cands.Add(new Candidate(e, host.Id, ParamKey(par), pLabel, par.StorageType, desired!, setStr));
                }

                // 2) type-edits op hetzelfde type en dezelfde parameter samenvoegen;
                //    tegenstrijdige waarden zijn een fout
                var planned = new List<Candidate>();
                var mergedDouble = 0;
                // Type edits are grouped by host type and parameter key; instance edits get a key
                // of their own. For example, three edits setting one shared parameter on instances
                // of type 42 share the key "T|42|g:…". If their values match, they become one
                // planned write and mergedDouble grows by 2.
                foreach (var g in cands.GroupBy(c => c.Edit.IsType ? $"T|{c.HostId.Value}|{c.ParamKey}" : $"I|{c.Edit.Index}"))
                {
                    var list = g.ToList();
                    if (list.Count == 1) { planned.Add(list[0]); continue; }
                    // The first candidate of a merged group is kept, so its element_id is the one
                    // reported in later errors and previews.
                    if (list.All(c => SameValue(c.StorageType, c.Desired, list[0].Desired))) { planned.Add(list[0]); mergedDouble += list.Count - 1; continue; }
                    var tName = doc.GetElement(list[0].HostId)?.Name;
                    var vals = string.Join(" / ", list.Select(FormatDesired).Distinct());
                    // On a conflict every edit in the group is reported and none is written.
                    foreach (var c in list) Fout(c.Edit.ElementId, c.ParamLabel, $"conflict: tegenstrijdige waarden voor type '{tName}' (id {list[0].HostId.Value}): {vals}");
                }

                // 3) only_if_empty + vergelijking tegen de huidige waarde
                var skipped = 0; var same = 0;
                var toWrite = new List<Candidate>();
                var previews = new List<Dictionary<string, object?>>();
                foreach (var c in planned)
                {
                    // Re-resolving here catches a parameter that disappeared since validation.
                    var par = FindParamByKey(doc.GetElement(c.HostId), c.ParamKey);
                    if (par is null) { Fout(c.Edit.ElementId, c.ParamLabel, "parameter verdwenen tijdens plan"); continue; }
                    // only_if_empty is checked before equality, so a non-empty parameter is
                    // counted as skipped even when it already holds the desired value.
                    if (onlyIfEmpty && !IsEmpty(par)) { skipped++; continue; }
                    // Values that already match, within the DblEq tolerance for doubles, are
                    // counted and not written. They do not count toward geschreven.
                    if (Equal(par, c.StorageType, c.Desired)) { same++; continue; }
                    toWrite.Add(c);
                    // The preview is only built in dry_run and stops at 50 entries. zou_schrijven
                    // still counts every planned write.
                    if (dryRun && previews.Count < 50)
                        previews.Add(new Dictionary<string, object?> { ["element_id"] = c.Edit.ElementId, ["host_id"] = c.HostId.Value, ["target"] = c.Edit.IsType ? "type" : "instance", ["param"] = c.ParamLabel, ["huidig"] = DisplayValue(par), ["nieuw"] = FormatDesired(c) });
                }

                // 4) schrijven in batches, read-back als controle
                var written = 0; var batches = 0;
                var failureMeldingen = new List<string>();
                if (!dryRun)
                {
                    // Each batch is its own transaction. For example, 1200 writes with batch_size
                    // 500 give three transactions of 500, 500 and 200. A rollback loses only its
                    // own batch.
                    for (var off = 0; off < toWrite.Count; off += batchSize)
                    {
                        var batch = toWrite.Skip(off).Take(batchSize).ToList();
                        batches++;
                        // Tracks candidates that already failed inside the transaction so the
                        // read-back loop does not report them a second time.
                        var setFailed = new HashSet<Candidate>();
                        var (batchCommitted, batchErr) = RunTx(doc, $"Bulk parameterwaarden {batches}", () =>
                        {
                            foreach (var c in batch)
                            {
                                try
                                {
                                    var par = FindParamByKey(doc.GetElement(c.HostId), c.ParamKey);
                                    // A failing edit does not abort the batch; the transaction
                                    // still commits the other edits.
                                    if (par is null) { setFailed.Add(c); Fout(c.Edit.ElementId, c.ParamLabel, "parameter niet gevonden bij schrijven"); continue; }
                                    if (!WriteValue(par, c)) { setFailed.Add(c); Fout(c.Edit.ElementId, c.ParamLabel, "Set gaf false"); }
                                }
                                catch (Exception ex) { setFailed.Add(c); Fout(c.Edit.ElementId, c.ParamLabel, "exception bij Set: " + ex.Message); }
                            }
                        }, failureMeldingen);
                        // The batch error, including up to five failure messages from RunTx, goes
                        // to the notes. The full messages go to failureMeldingen.
                        if (batchErr is not null) meldingen.Add($"batch {batches}: {batchErr}");
                        foreach (var c in batch)
                        {
                            if (setFailed.Contains(c)) continue;
                            // When the batch rolled back, every edit in it that had not already
                            // failed is reported with the batch error.
                            if (!batchCommitted) { Fout(c.Edit.ElementId, c.ParamLabel, $"batch {batches} niet gecommit: {batchErr}"); continue; }
                            var par = FindParamByKey(doc.GetElement(c.HostId), c.ParamKey);
                            if (par is null) { Fout(c.Edit.ElementId, c.ParamLabel, "read-back: parameter niet gevonden"); continue; }
                            // Read-back uses the same comparison as planning, so a value that
                            // Revit rounds or rejects shows up as a difference.
                            if (!Equal(par, c.StorageType, c.Desired)) { Fout(c.Edit.ElementId, c.ParamLabel, $"read-back wijkt af: huidig '{DisplayValue(par)}', gewenst '{FormatDesired(c)}'"); continue; }
                            // geschreven counts only edits confirmed by read-back, not Set calls
                            // that returned true.
                            written++;
                            Tel(c.ParamLabel, "geschreven");
                        }
                    }
                }
                else meldingen.Add("dry_run: niets gewijzigd; zou_schrijven is het plan");
                // Tells the caller why geschreven can be lower than the number of requested type
                // edits.
                if (mergedDouble > 0) meldingen.Add($"{mergedDouble} edits op hetzelfde type met dezelfde waarde samengevoegd");
                // fouten is cut to 200 entries while fouten_totaal keeps the full count, and
                // failure_meldingen is cut to 100. voorbeeld is null outside dry_run.
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title, ["dry_run"] = dryRun, ["only_if_empty"] = onlyIfEmpty,
                    ["gevraagd"] = edits.Count, ["zou_schrijven"] = toWrite.Count, ["geschreven"] = written,
                    ["overgeslagen_niet_leeg"] = skipped, ["ongewijzigd_al_gelijk"] = same,
                    ["type_dubbel_samengevoegd"] = mergedDouble, ["batches"] = batches,
                    ["fouten"] = fouten.Take(200).ToList(), ["fouten_totaal"] = fouten.Count,
                    ["per_param"] = perParam, ["voorbeeld"] = dryRun ? previews : null,
                    ["failure_meldingen"] = failureMeldingen.Take(100).ToList(), ["notes"] = meldingen
                };
            }, timeoutMs: 590_000);
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) }; }
    }

    /// <summary>
    /// A guid that parses takes priority. If it finds nothing the result is null, and the name is
    /// not tried. An unparseable guid falls back to the name. LookupParameter returns one match
    /// even when several parameters share the name.
    /// </summary>
    private static Parameter? FindParam(Element host, string? name, string? guid)
    {
        if (guid is not null && Guid.TryParse(guid.Trim().Trim('{', '}'), out var g))
        {
            try { var pg = host.get_Parameter(g); if (pg is not null) return pg; }
            catch { }
            return null;
        }
        return name is null ? null : host.LookupParameter(name);
    }

    /// <summary>
    /// Builds a key that identifies the parameter on any element. It tries, in order: "g:" plus the
    /// GUID for shared parameters, "b:" plus the numeric BuiltInParameter, "d:" plus the parameter
    /// element id, and "n:" plus the name as a last resort. FindParamByKey reverses this.
    /// </summary>
    private static string ParamKey(Parameter par)
    {
        // IsShared or GUID can throw; the key then falls through to the other forms.
        try { if (par.IsShared) return "g:" + par.GUID.ToString(); } catch { }
        if (par.Definition is InternalDefinition id)
        {
            if (id.BuiltInParameter != BuiltInParameter.INVALID) return "b:" + ((long)id.BuiltInParameter).ToString();
            if (id.Id != ElementId.InvalidElementId) return "d:" + id.Id.Value.ToString();
        }
        return "n:" + par.Definition?.Name;
    }

    /// <summary>
    /// Parses the one-letter prefix and looks the parameter up the same way ParamKey built it. A
    /// deleted or invalid host gives null.
    /// </summary>
    private static Parameter? FindParamByKey(Element? host, string key)
    {
        if (host is null || !host.IsValidObject) return null;
        // key[2..] drops the letter and colon; keys always come from ParamKey, so the prefix is
        // there.
        var rest = key[2..];
        switch (key[0])
        {
            case 'b':
                if (!long.TryParse(rest, out var lb)) return null;
                return host.get_Parameter((BuiltInParameter)lb);
            case 'd':
                if (!long.TryParse(rest, out var lid)) return null;
                // Parameter element ids have no direct getter, so all parameters of the host are
                // scanned.
                foreach (Parameter q in host.Parameters)
                    if (q.Definition is InternalDefinition qid && qid.Id.Value == lid) return q;
                return null;
            case 'g':
                if (!Guid.TryParse(rest, out var g)) return null;
                return host.get_Parameter(g);
            default:
                return host.LookupParameter(rest);
        }
    }

    /// <summary>
    /// Recognizes Yes/No parameters by their data type, which are stored as integers. A definition
    /// whose type cannot be read counts as not Yes/No.
    /// </summary>
    private static bool IsYesNo(Parameter par)
    {
        try { return par.Definition?.GetDataType()?.TypeId == SpecTypeId.Boolean.YesNo.TypeId; }
        catch { return false; }
    }

    /// <summary>Schrijf-matrix: storage string (tekst), integer (incl. ja/nee als 0/1/ja/nee),
    /// double (measurable → interne eenheden via unit-bewuste parser, anders getal als is).
    /// Retourneert (gewenst, set-string voor double, fout-reden).</summary>
    private static (object? Desired, string? SetString, string? Error) ConvertValue(Document doc, Parameter par, JsonElement v)
    {
        // Chooses the conversion by the parameter's storage type. Desired always comes out as a
        // string, int or double to match, which is what the casts in WriteValue, SameValue and
        // Equal rely on.
        switch (par.StorageType)
        {
            case StorageType.String:
                // Numbers keep their JSON text, so 2.50 is written as "2.50". Booleans become
                // "true" or "false".
                return v.ValueKind switch
                {
                    JsonValueKind.String => (v.GetString() ?? "", null, null),
                    JsonValueKind.Number => (v.GetRawText(), null, null),
                    JsonValueKind.True => ("true", null, null),
                    JsonValueKind.False => ("false", null, null),
                    _ => (null, null, "waarde niet bruikbaar voor tekstparameter")
                };
            case StorageType.Integer:
                // Yes/No accepts JSON booleans, the numbers 0 and 1, and Dutch or English words
                // after trimming and lowercasing. For example, " Ja" gives 1, while 2 or "maybe"
                // is an error.
                if (IsYesNo(par))
                {
                    int? yn = v.ValueKind switch
                    {
                        JsonValueKind.True => 1,
                        JsonValueKind.False => 0,
                        JsonValueKind.Number when v.TryGetInt32(out var n) && (n == 0 || n == 1) => n,
                        JsonValueKind.String => (v.GetString() ?? "").Trim().ToLowerInvariant() switch
                        {
                            "ja" or "yes" or "true" or "waar" or "1" => 1,
                            "nee" or "no" or "false" or "onwaar" or "0" => 0,
                            _ => null
                        },
                        _ => null
                    };
                    return yn is int i ? (i, null, null) : (null, null, "'" + Raw(v) + "' is geen ja/nee-waarde");
                }
                // Fractions and numbers outside Int32 fail TryGetInt32 and end as an error.
                // Strings are parsed with the invariant culture.
                if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var iv)) return (iv, null, null);
                if (v.ValueKind == JsonValueKind.String && int.TryParse((v.GetString() ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var iv2)) return (iv2, null, null);
                if (v.ValueKind == JsonValueKind.True) return (1, null, null);
                if (v.ValueKind == JsonValueKind.False) return (0, null, null);
                return (null, null, "'" + Raw(v) + "' is geen geheel getal");
            case StorageType.Double:
            {
                ForgeTypeId? spec = null;
                try { spec = par.Definition?.GetDataType(); } catch { }
                // A JSON number is read in the parameter's display unit. For a length shown in
                // millimetres, 1000 is converted with ConvertToInternalUnits to about 3.2808
                // internal feet. Non-measurable specs keep the number unchanged.
                if (v.ValueKind == JsonValueKind.Number)
                {
                    var dv = v.GetDouble();
                    if (spec is not null && UnitUtils.IsMeasurableSpec(spec))
                    {
                        try { return (UnitUtils.ConvertToInternalUnits(dv, par.GetUnitTypeId()), null, null); }
                        catch (Exception ex) { return (null, null, "eenheidsconversie mislukt: " + ex.Message); }
                    }
                    return (dv, null, null);
                }
                if (v.ValueKind == JsonValueKind.String)
                {
                    var s = (v.GetString() ?? "").Trim();
                    if (s.Length == 0) return (null, null, "lege waarde voor een getalparameter");
                    // Strings are parsed with the document's unit settings, so "2500 mm" or "2.5
                    // m" work. The original text is kept as SetString so WriteValue can write it
                    // through SetValueString.
                    if (spec is not null)
                    {
                        try { if (UnitFormatUtils.TryParse(doc.GetUnits(), spec, s, out var num)) return (num, s, null); }
                        catch { }
                    }
                    return (null, null, "'" + s + "' niet te parsen als waarde met eenheid");
                }
                return (null, null, "'" + Raw(v) + "' is geen getal");
            }
            case StorageType.ElementId:
                return (null, null, "ElementId-parameter: niet ondersteund in bulk-schrijven");
            default:
                return (null, null, $"StorageType {par.StorageType} niet ondersteund");
        }
    }

    /// <summary>
    /// Writes Desired with the Set overload that matches the storage type; any other type returns
    /// false.
    /// </summary>
    private static bool WriteValue(Parameter par, Candidate c)
    {
        switch (c.StorageType)
        {
            case StorageType.String:
                return par.Set((string)c.Desired);
            case StorageType.Integer:
                return par.Set((int)c.Desired);
            case StorageType.Double:
                // For doubles given as text, SetValueString is tried first and its exceptions are
                // ignored. On failure the internal value already parsed by ConvertValue is written
                // with Set.
                if (c.SetString is not null)
                {
                    try { if (par.SetValueString(c.SetString)) return true; }
                    catch { }
                }
                return par.Set((double)c.Desired);
            default:
                return false;
        }
    }

    /// <summary>
    /// Used only to decide whether duplicate type edits agree. Doubles are compared with the DblEq
    /// tolerance, other types exactly.
    /// </summary>
    private static bool SameValue(StorageType st, object a, object b)
        => st switch
        {
            StorageType.String => string.Equals((string)a, (string)b, StringComparison.Ordinal),
            StorageType.Integer => (int)a == (int)b,
            StorageType.Double => DblEq((double)a, (double)b),
            _ => false
        };

    /// <summary>
    /// Compares the parameter's current value with the desired one. A null string counts as "",
    /// integers and doubles need HasValue, and any exception counts as not equal, which in
    /// read-back means a failed write.
    /// </summary>
    private static bool Equal(Parameter par, StorageType st, object desired)
    {
        try
        {
            return st switch
            {
                StorageType.String => string.Equals(par.AsString() ?? "", (string)desired, StringComparison.Ordinal),
                StorageType.Integer => par.HasValue && par.AsInteger() == (int)desired,
                StorageType.Double => par.HasValue && DblEq(par.AsDouble(), (double)desired),
                _ => false
            };
        }
        catch { return false; }
    }

    /// <summary>
    /// Relative tolerance of one millionth of |b|, never smaller than one millionth absolute. For
    /// example, b = 1000 allows 0.001 difference, while b = 0.5 allows 0.000001.
    /// </summary>
    private static bool DblEq(double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(1.0, Math.Abs(b));

    /// <summary>
    /// Only a missing value or an empty string is empty. A number set to 0 is not empty, so
    /// only_if_empty leaves it alone.
    /// </summary>
    private static bool IsEmpty(Parameter par)
    {
        if (!par.HasValue) return true;
        return par.StorageType == StorageType.String && string.IsNullOrEmpty(par.AsString());
    }

    /// <summary>
    /// Text given by the caller is shown as is. Doubles without text are shown in internal units
    /// with "(intern)" so they are not mistaken for display values.
    /// </summary>
    private static string FormatDesired(Candidate c)
        => c.SetString ?? (c.Desired is double d ? d.ToString("G10", CultureInfo.InvariantCulture) + " (intern)" : Convert.ToString(c.Desired, CultureInfo.InvariantCulture) ?? "");

    /// <summary>
    /// Prefers the formatted value with units and falls back to the raw string.
    /// </summary>
    private static string? DisplayValue(Parameter par)
    {
        try { return par.AsValueString() ?? par.AsString(); }
        catch { return null; }
    }

    /// <summary>
    /// Strings without JSON quotes; other kinds as their raw JSON text.
    /// </summary>
    private static string Raw(JsonElement v) => v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : v.GetRawText();

    // ──────────────────────────────── lees-handlers ────────────────────────────────

    /// <summary>read-parameter-values — read-only: leest waarden van instantie óf type
    /// binnen grenzen (categories of element_ids, limit default 5000; include_all gecapt op 500),
    /// per waarde een object met bron instance of type. Type-lookups binnen één aanroep
    /// gecachet per type. De summary telt per parameter over de hele selectie
    /// (`met_waarde`/`zonder_waarde`/`ontbreekt`).</summary>
    public static CommandResponse ReadParameterValues(CommandRequest request)
    {
        // Read-only. Selects elements by id or category, counts per requested parameter over the
        // whole selection, and returns one page of rows with each value's source.
        var p = request.Params;
        var target = Str(p, "target_document");
        if (target is null) return Err("target_document is verplicht");
        var categories = Arr(p, "categories").Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).Where(s => s.Length > 0).ToList();
        var ids = Arr(p, "element_ids").Select(JLong).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        // Requested names are de-duplicated exactly, so names differing only in case are both
        // kept.
        var pnames = Arr(p, "params").Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        var includeAll = Bool(p, "include_all", false);
        // limit defaults to 5000 and is at least 1; offset is at least 0.
        var limit = Math.Max(1, Int(p, "limit") ?? 5000);
        var offset = Math.Max(0, Int(p, "offset") ?? 0);
        if (categories.Count == 0 && ids.Count == 0) return Err("categories:[...] of element_ids:[...] is verplicht");
        if (pnames.Count == 0 && !includeAll) return Err("params:[namen] is verplicht (of include_all: true)");

        try
        {
            var result = MainThreadDispatcher.GetResult(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc is null) return Fail("target_document '" + target + "' is niet open");
                var notes = new List<string>();
                List<Element> insts;
                // element_ids take precedence; when both are given, categories are ignored.
                // Missing ids become notes instead of errors, and an id may point at any element,
                // including a type.
                if (ids.Count > 0)
                {
                    insts = new List<Element>();
                    foreach (var id in ids.Distinct())
                    {
                        if (doc.GetElement(new ElementId(id)) is { } el) insts.Add(el);
                        else notes.Add($"element {id} niet gevonden");
                    }
                }
                else
                {
                    var byName = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
                    foreach (Category c in doc.Settings.Categories) byName[c.Name] = c;
                    var bics = new List<BuiltInCategory>();
                    foreach (var catName in categories)
                    {
                        var cat = ResolveCategory(doc, byName, catName);
                        var bic = BuiltInCategory.INVALID;
                        // Only categories with a BuiltInCategory can be used in the multicategory
                        // filter; custom categories count as unknown.
                        try { if (cat is not null) bic = cat.BuiltInCategory; } catch { }
                        if (bic == BuiltInCategory.INVALID) notes.Add("categorie '" + catName + "' onbekend");
                        else if (!bics.Contains(bic)) bics.Add(bic);
                    }
                    if (bics.Count == 0) return Fail("geen bekende categorieën");
                    // Category selection returns instances only, so element types are never
                    // included this way.
                    insts = new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(new ElementMulticategoryFilter(bics)).ToElements().ToList();
                }
                // Sorting by id gives a stable order, so offset paging works across calls as long
                // as the selection does not change.
                insts = insts.OrderBy(e => e.Id.Value).ToList();
                var limit2 = limit;
                // The cap applies only with include_all and only when the limit is above 500. The
                // reported limit is the capped one.
                if (includeAll && limit2 > 500) { limit2 = 500; notes.Add("include_all: limit gecapt op 500"); }

                // Samenvatting over de hele selectie; 'zonder waarde' en 'parameter ontbreekt' apart
                var summary = pnames.ToDictionary(n => n, _ => new Dictionary<string, int> { ["met_waarde"] = 0, ["zonder_waarde"] = 0, ["ontbreekt"] = 0 });
                // Type-lookups per type gecachet
                var typeCache = new Dictionary<long, Element?>();
                // Caches by type id, including a null when the type element is missing, so each
                // type is fetched at most once per call.
                Element? TypeOf(Element el)
                {
                    var tid = el.GetTypeId();
                    if (tid == ElementId.InvalidElementId) return null;
                    if (!typeCache.TryGetValue(tid.Value, out var ty)) typeCache[tid.Value] = ty = doc.GetElement(tid);
                    return ty;
                }
                // The summary covers every selected element, not only the returned page.
                foreach (var el in insts)
                {
                    var ty = TypeOf(el);
                    foreach (var n in pnames)
                    {
                        // An instance parameter wins over a type parameter with the same name. A
                        // parameter with no real value counts as zonder_waarde, and a missing one
                        // as ontbreekt.
                        var par = el.LookupParameter(n) ?? ty?.LookupParameter(n);
                        if (par is null) summary[n]["ontbreekt"]++;
                        else if (HasRealValue(par)) summary[n]["met_waarde"]++;
                        else summary[n]["zonder_waarde"]++;
                    }
                }

                var rows = new List<Dictionary<string, object?>>();
                // The page is cut after sorting and after the summary, using the possibly capped
                // limit.
                foreach (var el in insts.Skip(offset).Take(limit2))
                {
                    var ty = TypeOf(el);
                    var values = new Dictionary<string, object?>(StringComparer.Ordinal);
                    foreach (var n in pnames)
                    {
                        var par = el.LookupParameter(n) ?? ty?.LookupParameter(n);
                        // bron is "type" only when the instance lacks the parameter and the value
                        // came from the type.
                        var onInstance = el.LookupParameter(n) is not null;
                        values[n] = par is null ? null : ValueObj(doc, par, onInstance ? "instance" : "type");
                    }
                    // include_all adds every other parameter with a real value. Requested names
                    // and instance parameters come first, so a type parameter never replaces a
                    // same-named instance value.
                    if (includeAll)
                    {
                        foreach (Parameter q in el.Parameters)
                        {
                            var nm = q.Definition?.Name;
                            if (nm is not null && !values.ContainsKey(nm) && HasRealValue(q)) values[nm] = ValueObj(doc, q, "instance");
                        }
                        if (ty is not null) foreach (Parameter q in ty.Parameters)
                        {
                            var nm = q.Definition?.Name;
                            if (nm is not null && !values.ContainsKey(nm) && HasRealValue(q)) values[nm] = ValueObj(doc, q, "type");
                        }
                    }
                    rows.Add(new Dictionary<string, object?>
                    {
                        ["element_id"] = el.Id.Value, ["unique_id"] = el.UniqueId,
                        ["category"] = el.Category?.Name, ["family"] = FamilyName(el, ty),
                        ["type"] = ty?.Name, ["level"] = LevelName(doc, el), ["ifc_guid"] = IfcGuid(el),
                        ["values"] = values
                    });
                }
                // volgende_offset is null on the last page. For example, totaal 12000 with offset
                // 5000 returning 5000 rows gives 10000. The next call returns 2000 rows and 12000
                // is not less than 12000, so it gives null.
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title, ["totaal"] = insts.Count, ["offset"] = offset, ["limit"] = limit2,
                    ["teruggegeven"] = rows.Count, ["volgende_offset"] = offset + rows.Count < insts.Count ? offset + rows.Count : null,
                    ["summary"] = summary, ["summary_scope"] = "hele selectie",
                    ["rows"] = rows, ["notes"] = notes
                };
            }, timeoutMs: 590_000);
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) }; }
    }

    /// <summary>
    /// Strings must be non-empty and element ids must be valid. Numbers count whenever HasValue is
    /// set, so 0 is a real value. Exceptions count as no value.
    /// </summary>
    private static bool HasRealValue(Parameter par)
    {
        try
        {
            if (!par.HasValue) return false;
            return par.StorageType switch
            {
                StorageType.String => !string.IsNullOrEmpty(par.AsString()),
                StorageType.ElementId => par.AsElementId() != ElementId.InvalidElementId,
                _ => true
            };
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the formatted value, the raw stored value (doubles in internal units, ids as
    /// numbers) and the source. An exception keeps whatever was read before it and leaves the rest
    /// null.
    /// </summary>
    private static Dictionary<string, object?> ValueObj(Document doc, Parameter par, string bron)
    {
        object? raw = null;
        string? display = null;
        try
        {
            raw = par.StorageType switch
            {
                StorageType.String => par.AsString(),
                StorageType.Integer => par.HasValue ? par.AsInteger() : null,
                StorageType.Double => par.HasValue ? par.AsDouble() : null,
                StorageType.ElementId => par.AsElementId()?.Value,
                _ => null
            };
            // Element-id parameters without a formatted value fall back to the referenced
            // element's name.
            display = par.AsValueString() ?? par.AsString();
            if (display is null && par.StorageType == StorageType.ElementId)
            {
                var id = par.AsElementId();
                if (id is not null && id != ElementId.InvalidElementId) display = doc.GetElement(id)?.Name;
            }
        }
        catch { }
        return new Dictionary<string, object?> { ["value"] = display, ["raw"] = raw, ["bron"] = bron };
    }

    /// <summary>
    /// Family instances take the name from their symbol; other elements from their ElementType.
    /// </summary>
    private static string? FamilyName(Element el, Element? ty)
    {
        if (el is FamilyInstance fi) { try { return fi.Symbol?.FamilyName; } catch { } }
        return (ty as ElementType)?.FamilyName;
    }

    private static string? LevelName(Document doc, Element el)
    {
        try { return el.LevelId != ElementId.InvalidElementId ? (doc.GetElement(el.LevelId) as Level)?.Name : null; }
        catch { return null; }
    }

    /// <summary>
    /// Tries the built-in IFC GUID parameter first, then parameters named "IfcGUID" and "IFC GUID".
    /// An empty string counts as missing.
    /// </summary>
    private static string? IfcGuid(Element el)
    {
        try
        {
            var s = el.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString();
            if (!string.IsNullOrEmpty(s)) return s;
            s = el.LookupParameter("IfcGUID")?.AsString();
            if (!string.IsNullOrEmpty(s)) return s;
            s = el.LookupParameter("IFC GUID")?.AsString();
            return string.IsNullOrEmpty(s) ? null : s;
        }
        catch { return null; }
    }

    /// <summary>read-binding-overview — alle bindingen van een document: shared (met GUID)
    /// of projectparameter, categorieen (met BuiltInCategory), instance/type, groep en
    /// varies-across-groups. Read-only.</summary>
    public static CommandResponse ListParameterBindings(CommandRequest request)
    {
        // Read-only. Returns one row per binding in the document's binding map. Each row says
        // whether the parameter is shared, its kind, group, data type, varies flag and categories.
        var target = Str(request.Params, "target_document");
        if (target is null) return Err("target_document is verplicht");
        try
        {
            var result = MainThreadDispatcher.GetResult(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target);
                if (doc is null) return Fail("target_document '" + target + "' is niet open");
                var rows = new List<Dictionary<string, object?>>();
                // The forward iterator visits each bound definition once, with the binding as
                // Current.
                var it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    var def = it.Key;
                    if (def is null) continue;
                    // A binding that is not an ElementBinding gets no categories and the kind
                    // "onbekend".
                    var binding = it.Current as ElementBinding;
                    string? guid = null;
                    bool? varies = null;
                    // A parameter counts as shared only when its definition's element is a
                    // SharedParameterElement with a readable GUID. varies is left null for
                    // non-internal definitions.
                    if (def is InternalDefinition internalDef)
                    {
                        try { varies = internalDef.VariesAcrossGroups; } catch { }
                        if (doc.GetElement(internalDef.Id) is SharedParameterElement spe)
                        {
                            try { guid = spe.GuidValue.ToString(); } catch { }
                        }
                    }
                    ForgeTypeId? group = null;
                    try { group = def.GetGroupTypeId(); } catch { }
                    string? spec = null;
                    try { spec = def.GetDataType()?.TypeId; } catch { }
                    var cats = new List<string>();
                    if (binding is not null)
                    {
                        try
                        {
                            // A null or unreadable category becomes "(null)". An error in the
                            // iteration itself is added as a single text entry, so the row is
                            // still returned.
                            var catIt = binding.Categories.ForwardIterator();
                            while (catIt.MoveNext())
                            {
                                try
                                {
                                    if (catIt.Current is Category c) cats.Add(CatLabel(c));
                                    else cats.Add("(null)");
                                }
                                catch { cats.Add("(null)"); }
                            }
                        }
                        catch (Exception ex) { cats.Add("(fout: " + ex.Message + ")"); }
                    }
                    // Category labels are sorted so output for the same binding stays the same
                    // between calls.
                    cats.Sort(StringComparer.Ordinal);
                    rows.Add(new Dictionary<string, object?>
                    {
                        ["name"] = def.Name, ["guid"] = guid, ["shared"] = guid is not null,
                        ["instance_or_type"] = binding is TypeBinding ? "type" : binding is InstanceBinding ? "instance" : "onbekend",
                        ["group"] = group is not null ? GroupLabel(group) : null,
                        ["group_id"] = group?.TypeId, ["data_type"] = spec,
                        ["varies_across_groups"] = varies,
                        ["categories"] = cats
                    });
                }
                // Rows are sorted by name, ignoring case, after collection.
                rows = rows.OrderBy(r => (string)r["name"]!, StringComparer.OrdinalIgnoreCase).ToList();
                return new Dictionary<string, object?>
                {
                    ["document"] = doc.Title, ["aantal"] = rows.Count,
                    ["aantal_shared"] = rows.Count(r => (bool?)r["shared"] == true),
                    ["bindings"] = rows
                };
            }, timeoutMs: 120_000);
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex) { return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) }; }
    }

    // ──────────────────────────────── transactie + param-helpers ────────────────────────────────

    private sealed class StilleFailures : IFailuresPreprocessor
    {
        /// <summary>
        /// Collects one line per failure message, warnings and errors alike, during one
        /// transaction; RunTx reads it afterwards.
        /// </summary>
        public readonly List<string> Meldingen = new();
        /// <summary>
        /// Warnings are recorded and deleted so the commit continues without a dialog. Any other
        /// severity, and a severity that cannot be read, is recorded as an error and makes the
        /// whole transaction roll back. At most 20 failing element ids are listed per message.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            var hasErr = false;
            foreach (FailureMessageAccessor f in fa.GetFailureMessages())
            {
                string text;
                try { text = f.GetDescriptionText(); } catch { text = "?"; }
                var idsPart = "";
                try
                {
                    var ids = f.GetFailingElementIds();
                    if (ids.Count > 0) idsPart = " [ids " + string.Join(",", ids.Take(20).Select(x => x.Value)) + "]";
                }
                catch { }
                FailureSeverity sev;
                try { sev = f.GetSeverity(); } catch { sev = FailureSeverity.Error; }
                if (sev == FailureSeverity.Warning)
                {
                    Meldingen.Add("warning: " + text + idsPart);
                    try { fa.DeleteWarning(f); } catch { }
                }
                else
                {
                    Meldingen.Add("error: " + text + idsPart);
                    hasErr = true;
                }
            }
            // A single error is enough to roll back, even when other messages were warnings.
            return hasErr ? FailureProcessingResult.ProceedWithRollBack : FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Runs body in one named transaction and returns whether it committed plus an error text.
    /// Failure messages are copied to meldingenOut when given. On failure the first five are
    /// appended to the error. For example, an error failure leads to a rolled-back commit and an
    /// error text like "commit-status RolledBack; error: …".
    /// </summary>
    private static (bool Committed, string? ErrorMsg) RunTx(Document doc, string name, Action body, List<string>? meldingenOut = null)
    {
        var sink = new StilleFailures();
        using var t = new Transaction(doc, name);
        string? err = null;
        var committed = false;
        try
        {
            // Installs the preprocessor, clears failures after rollback and turns off modal
            // handling, so failures are handled without user dialogs.
            var opts = t.GetFailureHandlingOptions();
            opts.SetFailuresPreprocessor(sink);
            opts.SetClearAfterRollback(true);
            opts.SetForcedModalHandling(false);
            t.SetFailureHandlingOptions(opts);
            if (t.Start() != TransactionStatus.Started) return (false, "transactie kon niet starten");
            body();
            var status = t.Commit();
            committed = status == TransactionStatus.Committed;
            if (!committed) err = $"commit-status {status}";
        }
        catch (Exception ex)
        {
            err = ex.Message;
        }
        finally
        {
            // A body exception leaves the transaction started; rolling it back here keeps the
            // document from staying in an open transaction.
            try { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
        }
        // Messages are passed on even after a successful commit, so deleted warnings still reach
        // the caller.
        if (sink.Meldingen.Count > 0)
        {
            meldingenOut?.AddRange(sink.Meldingen);
            if (!committed) err = (err ?? "teruggerold") + "; " + string.Join(" | ", sink.Meldingen.Take(5));
        }
        return (committed, err);
    }

    /// <summary>
    /// One requested binding: Categories are trimmed names, Instance defaults to true and Group may
    /// be null, which means Data.
    /// </summary>
    private record BindSpec(string? Name, string? Guid, List<string> Categories, bool Instance, string? Group);
    /// <summary>
    /// Index is the 1-based request position. Value is default when absent, and Error is set during
    /// parsing for edits that cannot be used.
    /// </summary>
    private record BulkEdit(int Index, long? ElementId, string? Param, string? Guid, JsonElement Value, bool IsType, string? Error);
    /// <summary>
    /// An edit that passed validation and conversion. HostId is the instance or its type, and
    /// Desired matches StorageType. Record equality lets it serve as a HashSet key in the batch
    /// loop.
    /// </summary>
    private sealed record Candidate(BulkEdit Edit, ElementId HostId, string ParamKey, string ParamLabel, StorageType StorageType, object Desired, string? SetString);

    private static string? Str(Dictionary<string, JsonElement>? p, string key) => HandlerUtil.Str(p, key);
    private static bool Bool(Dictionary<string, JsonElement>? p, string key, bool dflt) => HandlerUtil.Bool(p, key, dflt);
    private static List<JsonElement> Arr(Dictionary<string, JsonElement>? p, string key) => HandlerUtil.Arr(p, key);

    /// <summary>
    /// Accepts JSON integers and integer strings in the invariant culture. Anything else, such as
    /// 2.5 or "abc", gives null, so the caller's default applies.
    /// </summary>
    private static int? Int(Dictionary<string, JsonElement>? p, string key)
    {
        if (p is null || !p.TryGetValue(key, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)) return n;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)) return m;
        return null;
    }

    /// <summary>
    /// Like Int but 64-bit, for element ids given as numbers or strings.
    /// </summary>
    private static long? JLong(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n)) return n;
        if (el.ValueKind == JsonValueKind.String && long.TryParse(el.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)) return m;
        return null;
    }

    private static long? PLong(JsonElement o, string key) => o.TryGetProperty(key, out var v) ? JLong(v) : null;
    private static string? PStr(JsonElement o, string key) => HandlerUtil.Str(o, key);
    private static bool? PBool(JsonElement o, string key) => HandlerUtil.Bool(o, key);

    /// <summary>
    /// Used inside dispatcher lambdas. The result becomes the Data of a response whose Success is
    /// still true.
    /// </summary>
    private static Dictionary<string, object?> Fail(string msg) => new() { ["error"] = msg, ["ok"] = false };
    /// <summary>
    /// Used before dispatch, for invalid input; gives Success false with the message.
    /// </summary>
    private static CommandResponse Err(string msg) => new() { Success = false, Error = msg };
}
