/*
 * Revit document commands for opening, saving and save-as, linking models, swapping element types,
 * reading sheet contents and exporting views to PNG. Each public handler reads and checks its
 * request parameters on the calling thread, then passes a lambda to MainThreadDispatcher.GetResult
 * with a per-command timeout in milliseconds, and does all Revit API work inside that lambda. A
 * problem found inside the lambda, such as a document that is not open, is returned as a Fail
 * dictionary. That still produces a CommandResponse with Success true, whose data carries ok
 * false. Exceptions that escape the dispatcher become an Err response built from the innermost
 * message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.Json;

namespace RevitAgent.Addin
{
    public static class DocumentHandlers
    {
        /// <summary>
        /// Revit stores lengths internally in feet, so feet are multiplied by this factor to report
        /// millimetres; 1.0 ft gives 304.8, which rounds to 305.
        /// </summary>
        private const double MmPerFt = 304.8;

        // ── open_document ───────────────────────────────────────────────────────
        // Opent een .rvt op pad met expliciete worksetkeuze en optioneel loskoppelen
        // van het centrale model. Dialogen worden onderschept - timeout dus ruim.
        public static CommandResponse OpenDocument(CommandRequest request) => Open(request, false);
        // Zelfde, maar met UI: opent én toont het model in het venster.
        public static CommandResponse OpenDocumentUi(CommandRequest request) => Open(request, true);

        /// <summary>
        /// Shared body of both open commands. metVenster chooses between opening with activation in
        /// the UI and opening without a window, and sets the label given to the dialog guard.
        /// </summary>
        private static CommandResponse Open(CommandRequest request, bool metVenster)
        {
            // The path and file-existence checks run before any dispatch, so a bad path never
            // reaches the main thread.
            var p = request.Params;
            var path = HandlerUtil.Str(p, "path");
            if (path == null) return Err("Parameter 'path' is required");
            if (!File.Exists(path)) return Err($"Bestand niet gevonden: {path}");
            // worksets is compared in lower case: "geen" closes all worksets, "laatste" opens the
            // last-viewed set, and any other value, including the default "alle", opens all
            // worksets.
            var worksets = (HandlerUtil.Str(p, "worksets") ?? "alle").ToLowerInvariant();
            // Only "behoud" and "weggooien" set a detach option; the default "nee" and any other
            // value leave the model attached to central.
            var detach = (HandlerUtil.Str(p, "detach") ?? "nee").ToLowerInvariant();
            // audit is off unless the request turns it on, and it is passed straight into
            // OpenOptions.
            var audit = HandlerUtil.Bool(p, "audit", false);

            try
            {
                // The 1200000 ms timeout (20 minutes) covers slow opens of large central models.
                var data = MainThreadDispatcher.GetResult(app =>
                {
                    // The guard lives for the whole lambda; its collected data is merged into the
                    // reply by WriteTo just before returning.
                    using var guard = new DialogSwallowScope(app);
                    guard.Context = (metVenster ? "open_document_ui " : "open_document ") + Path.GetFileName(path);
                    var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
                    var openOpts = new OpenOptions { Audit = audit };

                    bool isWorkshared = false;
                    // If the header can't be read, the file is treated as non-workshared, so the
                    // workset and detach options are silently skipped and the open proceeds with
                    // defaults.
                    try { isWorkshared = BasicFileInfo.Extract(path).IsWorkshared; } catch { /* ga van niet-gedeeld uit */ }
                    if (isWorkshared)
                    {
                        // Worksets are configured only when BasicFileInfo reports a workshared
                        // file, since the configuration only has meaning for such models.
                        var config = worksets switch
                        {
                            "geen" => WorksetConfigurationOption.CloseAllWorksets,
                            "laatste" => WorksetConfigurationOption.OpenLastViewed,
                            _ => WorksetConfigurationOption.OpenAllWorksets
                        };
                        openOpts.SetOpenWorksetsConfiguration(new WorksetConfiguration(config));
                        if (detach == "behoud")
                            openOpts.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                        else if (detach == "weggooien")
                            openOpts.DetachFromCentralOption = DetachFromCentralOption.DetachAndDiscardWorksets;
                    }

                    // Met UI: OpenAndActivateDocument; weigert Revit dat ("Switching active documents..")
                    // - val dan terug op openen zonder venster: het model staat er wél, de gebruiker
                    // schakelt zelf om.
                    Document doc;
                    // getoond is set to true only when OpenAndActivateDocument succeeds. The
                    // fallback and the no-window path both report false, so a caller can tell
                    // whether the user can already see the model.
                    bool getoond = false;
                    if (metVenster)
                    {
                        try
                        {
                            // The final false argument is passed straight to
                            // OpenAndActivateDocument. The UIDocument it returns is only used to
                            // reach the Document.
                            doc = app.OpenAndActivateDocument(modelPath, openOpts, false).Document;
                            getoond = true;
                        }
                        catch (Exception ex) when (ex.Message.Contains("Switching active documents"))
                        {
                            // Only an exception whose message contains that text triggers the
                            // fallback; any other failure propagates and ends up in the Err reply.
                            doc = app.Application.OpenDocumentFile(modelPath, openOpts);
                        }
                    }
                    else doc = app.Application.OpenDocumentFile(modelPath, openOpts);

                    // These fields are read after opening, so is_workshared reflects the document
                    // as opened; after a detach with discarded worksets it can differ from the
                    // file header check above.
                    var info = new Dictionary<string, object?>
                    {
                        ["title"] = doc.Title,
                        ["path"] = doc.PathName,
                        ["is_family"] = doc.IsFamilyDocument,
                        ["is_workshared"] = doc.IsWorkshared,
                        ["getoond"] = getoond,
                        // Links die niet geladen zijn
                        ["links_niet_geladen"] = LinksNietGeladen(doc)
                    };
                    // worksets_dicht counts only user worksets that are closed. If the collector
                    // throws, the key is left out instead of failing the open.
                    if (doc.IsWorkshared)
                        try { info["worksets_dicht"] = new FilteredWorksetCollector(doc)
                                .OfKind(WorksetKind.UserWorkset).Count(w => !w.IsOpen); } catch { /* overgeslagen */ }
                    guard.WriteTo(info);
                    return info;
                }, timeoutMs: 1200000);
                // data is the info dictionary from the lambda, so a successful open always yields
                // Success true with that dictionary.
                return Ok(data);
            }
            catch (Exception ex)
            {
                // Unwrap prefers the inner exception message, so a wrapped Revit error is reported
                // by its own text.
                return Err($"Failed to open: {Unwrap(ex)}");
            }
        }

        /// <summary>
        /// Returns the names of link types whose model is not loaded in doc. A link whose status
        /// check throws is skipped. If the collector itself fails, whatever was gathered so far is
        /// returned, possibly an empty list.
        /// </summary>
        private static List<string> LinksNietGeladen(Document doc)
        {
            var result = new List<string>();
            try
            {
                foreach (var lt in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
                {
                    // The inner try isolates each link, so one faulty link type doesn't hide the
                    // others.
                    try { if (!RevitLinkType.IsLoaded(doc, lt.Id)) result.Add(lt.Name); }
                    catch { /* overgeslagen */ }
                }
            }
            catch { /* overgeslagen */ }
            return result;
        }

        // ── save_document ───────────────────────────────────────────────────────
        // Bewaart een open document in place (Save, geen dialoog). Een model dat
        // nog nooit bewaard is of een geladen link wordt geweigerd.
        public static CommandResponse SaveDocument(CommandRequest request)
        {
            // Only target_document is required; the document is located by HandlerUtil.FindDoc
            // inside the main-thread lambda.
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            if (target == null) return Err("Parameter 'target_document' is required");

            try
            {
                var data = MainThreadDispatcher.GetResult(app =>
                {
                    var doc = HandlerUtil.FindDoc(app, target);
                    if (doc == null) return Fail($"target_document '{target}' is niet open");
                    // An empty PathName marks a model that was never written to disk, so Save has
                    // no file to write to.
                    if (string.IsNullOrEmpty(doc.PathName))
                        return Fail("dit model is nog nooit bewaard; gebruik save_document_as met een pad");
                    // A loaded link is refused here and reported through Fail, without calling
                    // Save.
                    if (doc.IsLinked)
                        return Fail("dit is een geladen link; open het model zelf om het te bewaren");
                    // Save runs with no transaction of its own; any exception it raises escapes
                    // the lambda and becomes an Err reply.
                    doc.Save();
                    // The cast to object lets this branch share one lambda return type with the
                    // Fail branches, which return a dictionary.
                    return (object)new Dictionary<string, object?>
                    {
                        ["saved"] = true,
                        ["document"] = doc.Title,
                        ["path"] = doc.PathName
                    };
                }, timeoutMs: 600000);
                return Ok(data);
            }
            catch (Exception ex)
            {
                return Err($"Failed: {Unwrap(ex)}");
            }
        }

        // ── save_document_as ────────────────────────────────────────────────────
        // Bewaart een open document onder een nieuw pad (SaveAs, geen dialoog);
        // het document heet daarna naar dat bestand. Een bestaand bestand wordt
        // niet overschreven.
        public static CommandResponse SaveDocumentAs(CommandRequest request)
        {
            // Both target_document and path must be present, but the path is not checked for
            // existence or a folder here; SaveAs decides.
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            var path = HandlerUtil.Str(p, "path");
            if (target == null || path == null) return Err("Parameters 'target_document' en 'path' zijn vereist");

            try
            {
                // The 600000 ms timeout (10 minutes) matches save_document.
                var data = MainThreadDispatcher.GetResult(app =>
                {
                    var doc = HandlerUtil.FindDoc(app, target);
                    if (doc == null) return Fail($"target_document '{target}' is niet open");
                    // Title and PathName are read after SaveAs, so the reply names the new file,
                    // not the one the document came from.
                    doc.SaveAs(path);
                    return (object)new Dictionary<string, object?>
                    {
                        ["saved"] = true,
                        ["document"] = doc.Title,
                        ["path"] = doc.PathName
                    };
                }, timeoutMs: 600000);
                return Ok(data);
            }
            catch (Exception ex)
            {
                return Err($"Failed: {Unwrap(ex)}");
            }
        }

        // ── load_links ──────────────────────────────────────────────────────────
        // Voegt Revit-links toe als een .rvt-pad ontbreekt in het target:
        // RevitLinkType.Create + RevitLinkInstance.Create, eigen transactie per
        // link (een falende link blokkeert de rest niet). dry_run staat standaard aan.
        public static CommandResponse LoadLinks(CommandRequest request)
        {
            // Links are created one per transaction, so this handler needs no outer transaction.
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            if (target == null) return Err("Parameter 'target_document' is required");
            // Explicit paths win: the folder is only scanned when this list is empty.
            var paths = HandlerUtil.StrList(p, "paths");
            // Alternatief voor expliciete paden: alle .rvt-bestanden in een map,
            // optioneel gefilterd op name_contains.
            var folder = HandlerUtil.Str(p, "folder");
            // name_contains is matched case-insensitively against the file name only. For example
            // "arch" keeps "Archi_A.rvt" and drops "Constr.rvt".
            var nameContains = HandlerUtil.Str(p, "name_contains");
            // A folder that doesn't exist is ignored rather than reported, so the request then
            // fails with the combined paths-or-folder error below.
            if (paths.Count == 0 && folder != null && Directory.Exists(folder))
                paths = Directory.GetFiles(folder, "*.rvt")
                    .Where(f => nameContains == null ||
                                Path.GetFileName(f).IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            if (paths.Count == 0) return Err("Geef 'paths' (lijst) of een bestaande 'folder' met .rvt-bestanden");
            // Only "shared" maps to shared coordinates; every other value, including the default
            // "origin", places the link at the origin.
            var placement = (HandlerUtil.Str(p, "placement") ?? "origin").ToLowerInvariant();
            // dry_run defaults to true, so a caller must send false explicitly to create links.
            var dryRun = HandlerUtil.Bool(p, "dry_run", true);

            try
            {
                var data = MainThreadDispatcher.GetResult(app =>
                {
                    var doc = HandlerUtil.FindDoc(app, target);
                    if (doc == null) return Fail($"target_document '{target}' is niet open");

                    // Existing link names are reduced to a bare file name to match against
                    // candidate paths. The part before any ':' is trimmed and its extension
                    // removed, so a type named "Model.rvt : 2" counts as "Model". Matching ignores
                    // case.
                    var bestaand = new HashSet<string>(
                        new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>()
                            .Select(lt => Path.GetFileNameWithoutExtension(lt.Name.Split(':')[0].Trim())),
                        StringComparer.OrdinalIgnoreCase);

                    // Each requested path gets exactly one entry in results, in request order,
                    // including skipped and failed ones.
                    var results = new List<Dictionary<string, object?>>();
                    // One guard covers every link creation in this call, so dialogs from any link
                    // are collected under the single "load_links" context.
                    using var guard = new DialogSwallowScope(app);
                    guard.Context = "load_links";
                    foreach (var path in paths)
                    {
                        var item = new Dictionary<string, object?> { ["path"] = path };
                        results.Add(item);
                        var naam = Path.GetFileNameWithoutExtension(path);
                        // The checks run in a fixed order: missing file, already linked, then dry
                        // run. A dry run therefore still reports missing files and existing links
                        // accurately.
                        if (!File.Exists(path)) { item["status"] = "bestand ontbreekt"; continue; }
                        // Duplicates within one request also land here after a real link, because
                        // a successful link adds its name to bestaand. In a dry run every
                        // duplicate reports "zou linken".
                        if (bestaand.Contains(naam)) { item["status"] = "al gelinkt"; continue; }
                        if (dryRun) { item["status"] = "zou linken"; continue; }

                        // The using declaration scopes the transaction to one loop pass, so each
                        // link is committed or rolled back on its own.
                        using var trans = new Transaction(doc, "Revit Agent: link laden");
                        trans.Start();
                        // A failure collector is attached per transaction, so fv.Meldingen only
                        // holds messages from this one link.
                        var fv = HandlerUtil.ZetFailureVerzamelaar(trans);
                        try
                        {
                            var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
                            var linkOpties = new RevitLinkOptions(false);
                            var lt = RevitLinkType.Create(doc, modelPath, linkOpties);
                            // The instance is created from the new type's ElementId inside the
                            // same transaction, so a failed commit removes both type and instance
                            // together.
                            var inst = RevitLinkInstance.Create(doc, lt.ElementId, placement == "shared"
                                ? ImportPlacement.Shared : ImportPlacement.Origin);
                            // A commit that does not end in Committed reports "teruggedraaid", and
                            // the name is not added to bestaand.
                            if (trans.Commit() == TransactionStatus.Committed)
                            {
                                item["status"] = "gelinkt";
                                item["link_type_id"] = lt.ElementId.Value;
                                item["instance_id"] = inst.Id.Value;
                                // LoadResult is copied as text so the caller can see how the link
                                // type loaded even though the transaction committed.
                                item["load_result"] = lt.LoadResult.ToString();
                                bestaand.Add(naam);
                            }
                            else item["status"] = "teruggedraaid";
                        }
                        catch (Exception ex)
                        {
                            // The rollback is guarded so an exception thrown after the transaction
                            // has ended does not cause a second end call.
                            if (trans.HasStarted() && !trans.HasEnded()) trans.RollBack();
                            item["status"] = "fout"; item["error"] = ex.Message;
                        }
                        // Failure messages are attached for every outcome of this link, including
                        // success and rollback, whenever there are any.
                        if (fv.Meldingen.Count > 0) item["meldingen"] = fv.Meldingen;
                    }
                    var info = new Dictionary<string, object?>
                    {
                        ["document"] = doc.Title,
                        ["dry_run"] = dryRun,
                        ["placement"] = placement,
                        ["results"] = results
                    };
                    // The guard's data is written into the summary, next to the per-link results.
                    guard.WriteTo(info);
                    return info;
                }, timeoutMs: 3600000);
                return Ok(data);
            }
            catch (Exception ex)
            {
                return Err($"Failed: {Unwrap(ex)}");
            }
        }

        // ── change_element_type ─────────────────────────────────────────────────
        // Wisselt het type van de opgegeven elementen met ChangeTypeId (het type
        // moet geldig zijn voor het element); dry_run staat standaard aan en
        // draait de transactie terug.
        public static CommandResponse ChangeElementType(CommandRequest request)
        {
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            if (target == null) return Err("Parameter 'target_document' is required");
            // element_ids must yield at least one id; duplicates are not removed and each produces
            // its own result entry.
            var ids = HandlerUtil.LongList(p, "element_ids");
            if (ids.Count == 0) return Err("Parameter 'element_ids' (lijst van getallen) is required");
            // Zero means no id was given. The value is only read when the JSON token is a number,
            // so a quoted id is ignored and falls back to the name lookup.
            long newTypeId = 0;
            if (p != null && p.TryGetValue("new_type_id", out var ntEl) && ntEl.ValueKind == JsonValueKind.Number)
                newTypeId = ntEl.GetInt64();
            var newTypeName = HandlerUtil.Str(p, "new_type_name");
            var famName = HandlerUtil.Str(p, "family_name");
            // An explicit new_type_id takes precedence over new_type_name; family_name only
            // narrows the name search.
            if (newTypeId == 0 && newTypeName == null) return Err("Geef 'new_type_id' of 'new_type_name'");
            var dryRun = HandlerUtil.Bool(p, "dry_run", true);

            try
            {
                var data = MainThreadDispatcher.GetResult(app =>
                {
                    var doc = HandlerUtil.FindDoc(app, target);
                    if (doc == null) return Fail($"target_document '{target}' is niet open");

                    // Name lookup takes the first element type whose name matches exactly,
                    // case-sensitively, in collector order. Without family_name, equal type names
                    // in different families resolve to whichever comes first.
                    ElementType? newType = newTypeId != 0
                        ? doc.GetElement(new ElementId(newTypeId)) as ElementType
                        : new FilteredElementCollector(doc).WhereElementIsElementType().Cast<ElementType>()
                            .FirstOrDefault(t => t.Name == newTypeName && (famName == null || t.FamilyName == famName));
                    if (newType == null) return Fail($"type niet gevonden ({newTypeId} / {newTypeName})");

                    var results = new List<Dictionary<string, object?>>();
                    // This placeholder keeps failure non-null for the reply; it is replaced by the
                    // collector attached to the transaction once it starts.
                    var failure = new HandlerUtil.FailureVerzamelaar();
                    using (var trans = new Transaction(doc, "Revit Agent: type wisselen"))
                    {
                        trans.Start();
                        failure = HandlerUtil.ZetFailureVerzamelaar(trans);
                        // Each id gets one result entry. The checks run from cheapest to
                        // strictest: existence, same type, then type validity.
                        foreach (var id in ids)
                        {
                            var item = new Dictionary<string, object?> { ["element_id"] = id };
                            results.Add(item);
                            var el = doc.GetElement(new ElementId(id));
                            if (el == null) { item["status"] = "niet gevonden"; continue; }
                            // The old type name is recorded before any change, so even skipped
                            // elements report what they currently use.
                            item["oud_type"] = doc.GetElement(el.GetTypeId())?.Name;
                            if (el.GetTypeId() == newType.Id) { item["status"] = "al dit type"; continue; }
                            if (!el.IsValidType(newType.Id)) { item["status"] = "type past niet bij dit element"; continue; }
                            // In a dry run the change is really applied and later undone, so the
                            // status "zou wisselen" reflects an attempt that actually succeeded
                            // inside the transaction.
                            try { el.ChangeTypeId(newType.Id); item["status"] = dryRun ? "zou wisselen" : "gewisseld"; }
                            catch (Exception ex) { item["status"] = "fout"; item["error"] = ex.Message; }
                        }
                        // Rolling back the whole transaction undoes every change made in the dry
                        // run at once.
                        if (dryRun) { trans.RollBack(); }
                        else if (trans.Commit() != TransactionStatus.Committed)
                        {
                            // If the commit fails, only entries marked "gewisseld" are relabelled;
                            // skips and per-element errors keep their own status. Every entry has
                            // a string status, so the cast holds.
                            foreach (var item in results.Where(r => (string)r["status"]! == "gewisseld"))
                                item["status"] = "teruggedraaid";
                        }
                    }
                    return (object)new Dictionary<string, object?>
                    {
                        ["document"] = doc.Title,
                        ["dry_run"] = dryRun,
                        ["nieuw_type"] = newType.Name,
                        ["nieuw_type_id"] = newType.Id.Value,
                        ["results"] = results,
                        ["meldingen"] = failure.Meldingen
                    };
                }, timeoutMs: 300000);
                return Ok(data);
            }
            catch (Exception ex)
            {
                return Err($"Failed: {Unwrap(ex)}");
            }
        }

        // ── get_sheet_detail ────────────────────────────────────────────────────
        // Detail van één blad: de viewports met positie en filters, de schedules
        // en de titelblokken met hun parameters.
        public static CommandResponse GetSheetDetail(CommandRequest request)
        {
            // Both parameters are read straight from request.Params; there are no optional flags.
            var target = HandlerUtil.Str(request.Params, "target_document");
            var name = HandlerUtil.Str(request.Params, "sheet_name");
            if (target == null || name == null) return Err("Parameters 'target_document' en 'sheet_name' zijn vereist");
            try
            {
                var data = MainThreadDispatcher.GetResult(app =>
                {
                    var doc = HandlerUtil.FindDoc(app, target);
                    if (doc == null) return Fail($"target_document '{target}' is niet open");
                    var sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
                    // An exact match on sheet number or name wins. Only if none exists does a
                    // case-insensitive substring match on either field apply, taking the first
                    // sheet in collector order. For example "A1" could then match "A10" before
                    // "A1-B".
                    var sheet = sheets.FirstOrDefault(s => s.SheetNumber == name || s.Name == name)
                                ?? sheets.FirstOrDefault(s => s.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                                                              || s.SheetNumber.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (sheet == null) return Fail($"sheet '{name}' niet gevonden");

                    var vps = new List<Dictionary<string, object?>>();
                    // Viewports whose element or view can't be resolved are skipped without an
                    // entry.
                    foreach (var vpId in sheet.GetAllViewports())
                    {
                        if (doc.GetElement(vpId) is not Viewport vp) continue;
                        if (doc.GetElement(vp.ViewId) is not Autodesk.Revit.DB.View view) continue;
                        var filters = new List<Dictionary<string, object?>>();
                        // If reading filters throws for a view, the list stays empty or partial
                        // instead of dropping the viewport.
                        try
                        {
                            foreach (var fid in view.GetFilters())
                                filters.Add(new Dictionary<string, object?>
                                {
                                    ["name"] = doc.GetElement(fid)?.Name,
                                    ["visible"] = view.GetFilterVisibility(fid)
                                });
                        }
                        catch { /* views zonder toepasbare filters */ }
                        // The box centre is in sheet feet; both coordinates are rounded to whole
                        // millimetres, so X = 2.0 ft is reported as 610.
                        var c = vp.GetBoxCenter();
                        vps.Add(new Dictionary<string, object?>
                        {
                            ["viewport_id"] = vp.Id.Value,
                            ["view_id"] = view.Id.Value,
                            ["view_name"] = view.Name,
                            ["view_type"] = view.ViewType.ToString(),
                            ["scale"] = view.Scale,
                            ["detail_level"] = view.DetailLevel.ToString(),
                            ["view_template"] = (doc.GetElement(view.ViewTemplateId) as Autodesk.Revit.DB.View)?.Name,
                            ["viewport_type"] = (doc.GetElement(vp.GetTypeId()) as ElementType)?.Name,
                            ["center_mm"] = new[] { Math.Round(c.X * MmPerFt), Math.Round(c.Y * MmPerFt) },
                            ["filters"] = filters
                        });
                    }
                    var sss = new List<Dictionary<string, object?>>();
                    // Restricting the collector to the sheet's id limits it to elements owned by
                    // that sheet.
                    foreach (var ssi in new FilteredElementCollector(doc, sheet.Id)
                                 .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
                    {
                        // Title block revision schedules are left out, so only schedules placed on
                        // the sheet itself are listed.
                        if (ssi.IsTitleblockRevisionSchedule) continue;
                        sss.Add(new Dictionary<string, object?>
                        {
                            ["name"] = (doc.GetElement(ssi.ScheduleId) as Autodesk.Revit.DB.View)?.Name,
                            ["point_mm"] = new[] { Math.Round(ssi.Point.X * MmPerFt), Math.Round(ssi.Point.Y * MmPerFt) }
                        });
                    }
                    var tbs = new List<Dictionary<string, object?>>();
                    // Only title block family instances on this sheet are collected; each one's
                    // parameters are read one by one.
                    foreach (var fi in new FilteredElementCollector(doc, sheet.Id)
                                 .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                    {
                        var paramsKw = new Dictionary<string, object?>();
                        // Parameters whose display value is empty are omitted. If two parameters
                        // share a definition name, the later one overwrites the earlier.
                        foreach (Parameter par in fi.Parameters)
                        {
                            try
                            {
                                // Display text comes from the command server's shared helper, so
                                // values are formatted the same way as in other replies.
                                var v = RevitAgent.Addin.RevitAgentCommandServer.GetParamDisplayValue(par);
                                if (par.Definition != null && !string.IsNullOrEmpty(v))
                                    paramsKw[par.Definition.Name] = v;
                            }
                            catch { /* leeg/ongeldig */ }
                        }
                        tbs.Add(new Dictionary<string, object?>
                        {
                            ["element_id"] = fi.Id.Value,
                            ["family"] = fi.Symbol?.FamilyName,
                            ["type"] = fi.Symbol?.Name,
                            ["parameters"] = paramsKw
                        });
                    }
                    // The lists are always present in the reply, even when empty, so callers need
                    // not check for missing keys.
                    return (object)new Dictionary<string, object?>
                    {
                        ["document"] = doc.Title,
                        ["sheet_id"] = sheet.Id.Value,
                        ["sheet_number"] = sheet.SheetNumber,
                        ["sheet_name"] = sheet.Name,
                        ["viewports"] = vps,
                        ["schedules"] = sss,
                        ["titleblocks"] = tbs
                    };
                }, timeoutMs: 120000);
                return Ok(data);
            }
            catch (Exception ex) { return Err($"Failed: {Unwrap(ex)}"); }
        }

        // ── export_views_image ────────────────────────────────────────────────
        // Exporteert views (standaard DraftingView en FloorPlan, of op naam) naar
        // PNG met ImageExportOptions, in één uitvoermap. Geen transactie -
        // exporteren wijzigt niks.
        public static CommandResponse ExportViewsImage(CommandRequest request)
        {
            // Selection is decided in two tiers: explicit view names, if any, replace the type
            // filter entirely.
            var p = request.Params;
            var target = HandlerUtil.Str(p, "target_document");
            var outDir = HandlerUtil.Str(p, "output_dir");
            if (target == null || outDir == null)
                return Err("Parameters 'target_document' en 'output_dir' zijn vereist");
            // View names are matched case-insensitively. View type names below must match the
            // ViewType enum text exactly.
            var viewNames = new HashSet<string>(HandlerUtil.StrList(p, "view_names"), StringComparer.OrdinalIgnoreCase);
            var typeNames = new HashSet<string>(HandlerUtil.StrList(p, "view_types"));
            // When no view_types are given, the default is drafting views and floor plans.
            if (typeNames.Count == 0) typeNames = new HashSet<string> { "DraftingView", "FloorPlan" };
            var nameContains = HandlerUtil.Str(p, "name_contains");
            // pixel_size defaults to 2048 and is passed unchanged to the export options.
            var pixelSize = HandlerUtil.Int(p, "pixel_size") ?? 2048;

            try
            {
                var data = MainThreadDispatcher.GetResult(app =>
                {
                    var doc = HandlerUtil.FindDoc(app, target);
                    if (doc == null) return Fail($"target_document '{target}' is niet open");
                    // The output folder is created if missing; CreateDirectory does nothing when
                    // it already exists.
                    Directory.CreateDirectory(outDir);
                    // Templates and views that can't be printed are excluded first; then the name
                    // or type tier and the substring filter apply; results are sorted by name for
                    // a stable order.
                    var gekozen = new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.View))
                        .Cast<Autodesk.Revit.DB.View>()
                        .Where(v => !v.IsTemplate && v.CanBePrinted)
                        .Where(v => viewNames.Count > 0 ? viewNames.Contains(v.Name) : typeNames.Contains(v.ViewType.ToString()))
                        .Where(v => nameContains == null || v.Name.IndexOf(nameContains, StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderBy(v => v.Name).ToList();
                    // An empty selection is reported through Fail, so nothing is exported and the
                    // folder may stay empty.
                    if (gekozen.Count == 0) return Fail("geen views gevonden met deze keuze");
                    var items = new List<Dictionary<string, object?>>();
                    foreach (var v in gekozen)
                    {
                        var item = new Dictionary<string, object?> { ["view"] = v.Name, ["type"] = v.ViewType.ToString() };
                        try
                        {
                            // Bestandsprefix is de schone viewnaam; Revit kan daar zelf
                            // iets aan toevoegen, dus de nieuwe bestanden volgen uit het
                            // verschil in de map voor en na de export.
                            var clean = string.Join("_", v.Name.Split(Path.GetInvalidFileNameChars()));
                            // The snapshot of existing PNGs is taken per view, so each view's diff
                            // only counts files written by its own export.
                            var before = new HashSet<string>(Directory.GetFiles(outDir, "*.png"));
                            var opts = new ImageExportOptions
                            {
                                ExportRange = ExportRange.SetOfViews,
                                FilePath = Path.Combine(outDir, clean),
                                HLRandWFViewsFileType = ImageFileType.PNG,
                                ShadowViewsFileType = ImageFileType.PNG,
                                ImageResolution = ImageResolution.DPI_150,
                                ZoomType = ZoomFitType.FitToPage,
                                PixelSize = pixelSize
                            };
                            // One view per export call, so a failure in one view is caught and
                            // recorded without stopping the rest.
                            opts.SetViewsAndSheets(new List<ElementId> { v.Id });
                            doc.ExportImage(opts);
                            var nieuw = Directory.GetFiles(outDir, "*.png").Where(f => !before.Contains(f)).ToList();
                            item["files"] = nieuw.Select(Path.GetFileName).ToList();
                            // ok is set only when at least one new PNG appeared; an exception
                            // leaves ok unset and stores error instead.
                            item["ok"] = nieuw.Count > 0;
                        }
                        catch (Exception ex) { item["error"] = ex.Message; }
                        items.Add(item);
                    }
                    return (object)new Dictionary<string, object?>
                    {
                        ["document"] = doc.Title,
                        ["output_dir"] = outDir,
                        ["exported"] = items.Count(r => r.TryGetValue("ok", out var ok) && ok is true),
                        ["views"] = items
                    };
                }, timeoutMs: 1800000);
                return Ok(data);
            }
            catch (Exception ex) { return Err($"Failed: {Unwrap(ex)}"); }
        }

        /// <summary>
        /// Internal so other handlers can build the same in-lambda failure shape: an error message
        /// plus ok false.
        /// </summary>
        internal static Dictionary<string, object?> Fail(string msg) =>
            new Dictionary<string, object?> { ["error"] = msg, ["ok"] = false };

        /// <summary>
        /// Ok always reports success at the response level; any ok false lives inside data.
        /// </summary>
        private static CommandResponse Ok(object data) => new CommandResponse { Success = true, Data = data };

        private static CommandResponse Err(string msg) => new CommandResponse { Success = false, Error = msg };

        /// <summary>
        /// One level of unwrapping only: the inner exception's message if there is one, otherwise
        /// the outer message.
        /// </summary>
        private static string Unwrap(Exception ex) => ex.InnerException?.Message ?? ex.Message;
    }
}
