/*
 * Exposes three commands that work on Revit views across the documents open in the session:
 * copying view-type default templates from a source document to a target by matching names,
 * assigning templates to views either by mirroring same-named source views or from an explicit
 * list, and reporting the template, type, area-scheme and view structure of one or all documents.
 * Each command reads its settings from the request's JSON parameters through the shared GetString
 * and GetBool helpers. It then runs all Revit work inside a lambda handed to
 * MainThreadDispatcher.GetResult and wraps the returned dictionary in a CommandResponse. The two
 * writing commands build a per-item report and a change list that share the same row dictionaries,
 * so errors raised while applying changes inside one transaction are written back onto the rows
 * already reported. Exceptions that surface from the dispatcher call are turned into failed
 * responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin
{
    /// <summary>
    /// View templates <-> view types, as library-grade discovery primitives
    /// (no Dynamo), based on ViewFamilyType.DefaultTemplateId.
    /// </summary>
    public static class ViewTypeHandlers
    {
        /// <summary>relink_type_templates: for every ViewFamilyType in target,
        /// match the template by SAME NAME in a source document and set
        /// ViewFamilyType.DefaultTemplateId. Dry-run by default.</summary>
        public static CommandResponse RelinkTypeTemplates(CommandRequest request)
        {
            // Params may be null; the helpers below treat a null dictionary as all keys absent, so
            // a request without parameters fails the required-name check instead of throwing.
            var p = request.Params;
            string sourceTitle = GetString(p, "source_document");
            string targetTitle = GetString(p, "target_document");
            // dry_run only becomes false when the JSON value is the literal false; a string
            // "false" or the number 0 leaves it at the default true, so nothing is written.
            bool dryRun = GetBool(p, "dry_run", true);
            // There is no undo and no backup, so a modifying run can opt into
            // saving the target first (save_first) - then the pre-change state
            // exists on disk and can simply be reopened.
            bool saveFirst = GetBool(p, "save_first", false);

            // GetString maps missing, non-string, empty and whitespace-only values to null, so a
            // blank title is rejected here before any Revit call is made.
            if (sourceTitle == null || targetTitle == null)
                return new CommandResponse { Success = false, Error = "Parameters 'source_document' and 'target_document' are required" };

            try
            {
                // Everything touching the Revit API runs inside this lambda, and the dictionary it
                // returns becomes the response Data; throwing inside it is how a document that is
                // not open gets reported, through the catch below.
                var r = MainThreadDispatcher.GetResult((UIApplication app) =>
                {
                    Document? source = null, target = null;
                    // Documents are matched by exact, case-sensitive Title; if two open documents
                    // share a title, the one enumerated last is used, and source and target
                    // resolve to the same document when the two titles are equal.
                    foreach (Document doc in app.Application.Documents)
                    {
                        if (doc.Title == sourceTitle) source = doc;
                        if (doc.Title == targetTitle) target = doc;
                    }
                    if (source == null) throw new Exception($"source_document '{sourceTitle}' is not open");
                    if (target == null) throw new Exception($"target_document '{targetTitle}' is not open");

                    // 1) source map: type name -> template name
                    var sourceMap = new Dictionary<string, string>();
                    // Keys are type names, so if two source types share a name the later one in
                    // collector order overwrites the earlier. Types whose default template id is
                    // null, invalid or non-positive, or points to something that is not a template
                    // view, never enter the map.
                    foreach (ViewFamilyType vft in new FilteredElementCollector(source).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
                    {
                        var id = vft.DefaultTemplateId;
                        if (id == null || id == ElementId.InvalidElementId || id.Value <= 0) continue;
                        if (source.GetElement(id) is View t && t.IsTemplate)
                            sourceMap[vft.Name] = t.Name;
                    }

                    // 2) target template name -> id
                    var targetTemplates = new Dictionary<string, ElementId>();
                    // Template names are the keys, so with duplicate template names in the target
                    // the last one collected is the one that gets linked.
                    foreach (View v in new FilteredElementCollector(target).OfClass(typeof(View)).Cast<View>())
                        if (v.IsTemplate) targetTemplates[v.Name] = v.Id;

                    // 3) walk target types
                    var changes = new List<(ViewFamilyType vft, ElementId tplId, string tplName, Dictionary<string, object?> row)>();
                    // Rows are only created for target types whose name exists in sourceMap;
                    // target types without a same-named source type are left out of results and
                    // out of every count.
                    var report = new List<Dictionary<string, object?>>();
                    foreach (ViewFamilyType vft in new FilteredElementCollector(target).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
                    {
                        if (!sourceMap.TryGetValue(vft.Name, out string? templateName)) continue;
                        var row = new Dictionary<string, object?> { ["type"] = vft.Name, ["template"] = templateName };
                        // The checks run in a fixed order: template missing in target, then
                        // already set to that id, then rejected by IsValidDefaultTemplate. A type
                        // already pointing at the template therefore reports already_linked
                        // without the validity test being run.
                        if (!targetTemplates.TryGetValue(templateName, out ElementId? tplId))
                        {
                            row["status"] = "skipped";
                            row["reason"] = "template not found in target";
                            report.Add(row);
                            continue;
                        }
                        if (vft.DefaultTemplateId == tplId)
                        {
                            row["status"] = "already_linked";
                            report.Add(row);
                            continue;
                        }
                        if (!vft.IsValidDefaultTemplate(tplId))
                        {
                            row["status"] = "skipped";
                            row["reason"] = "template not valid for this type";
                            report.Add(row);
                            continue;
                        }
                        // The same row object goes into both lists; changes drives the write step
                        // while report is returned, so a status change made during the write shows
                        // up in results.
                        row["status"] = dryRun ? "would_link" : "linked";
                        changes.Add((vft, tplId, templateName, row));
                        report.Add(row);
                    }

                    string? savedDoc = null;
                    // Nothing is saved or written on a dry run, or when every row was skipped or
                    // already linked, so saved_document stays null in those cases.
                    if (!dryRun && changes.Count > 0)
                    {
                        // No backups and no undo - offer to save the
                        // target first so the pre-change state is on disk.
                        if (saveFirst)
                        {
                            // The save happens before the transaction opens; if it throws, the
                            // wrapped exception ends the whole command before any type is touched.
                            try { target.Save(); savedDoc = target.Title; }
                            catch (Exception ex) { throw new Exception($"save_first failed (no backup, aborted): {ex.Message}"); }
                        }
                        // One transaction covers all changes. The using declaration disposes it at
                        // the end of this block, so if an exception escapes before Commit the
                        // uncommitted transaction is rolled back by Revit.
                        using var tx = new Transaction(target, "relink type templates");
                        tx.Start();
                        foreach (var (vft, tplId, tplName, row) in changes)
                        {
                            // Each assignment is caught on its own, so one rejected type marks
                            // only its row as error and the remaining types are still set before
                            // the single commit.
                            try { vft.DefaultTemplateId = tplId; }
                            catch (Exception ex)
                            {
                                // per-item error, on this type's own row
                                row["status"] = "error";
                                row["error"] = ex.Message;
                            }
                        }
                        // Commit runs even when some rows ended in error, keeping every assignment
                        // that succeeded.
                        tx.Commit();
                    }
                    // Counts are derived from row statuses: with three rows would_link,
                    // already_linked and skipped, linked, already_linked and skipped are each 1.
                    // Rows switched to error during the write match none of the three counts but
                    // stay in results with their message.
                    return new Dictionary<string, object?>
                    {
                        ["dry_run"] = dryRun,
                        ["source_document"] = source.Title,
                        ["target_document"] = target.Title,
                        ["saved_document"] = savedDoc,
                        ["source_types_with_template"] = sourceMap.Count,
                        ["target_templates"] = targetTemplates.Count,
                        ["linked"] = report.Count(r => (string)r["status"]! is "would_link" or "linked"),
                        ["already_linked"] = report.Count(r => (string)r["status"]! == "already_linked"),
                        ["skipped"] = report.Count(r => (string)r["status"]! == "skipped"),
                        ["results"] = report
                    };
                }, 180000);
                return new CommandResponse { Success = true, Data = r };
            }
            catch (Exception ex)
            {
                // When the caught exception wraps another, the inner exception's message is
                // reported; otherwise its own message is used.
                return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" };
            }
        }

        /// <summary>assign_view_template: assign named templates to views.
        /// Two modes: (a) mirror_from_source — same-named view in source
        /// document, same-named template in target; (b) explicit assignments
        /// by view_id/view_name. Dry-run by default.</summary>
        public static CommandResponse AssignViewTemplate(CommandRequest request)
        {
            var p = request.Params;
            string? targetTitle = GetString(p, "target_document");
            // Any mode string other than mirror_from_source, including a misspelling of it,
            // selects the explicit-assignments path below.
            string mode = GetString(p, "mode") ?? "mirror_from_source";
            string? sourceTitle = GetString(p, "source_document");
            bool dryRun = GetBool(p, "dry_run", true);
            bool saveFirst = GetBool(p, "save_first", false);
            // only_unset defaults to true, so by default views that already carry any template are
            // left alone.
            bool onlyUnset = GetBool(p, "only_unset", true);

            // Only target_document is required up front; whether source_document or assignments is
            // needed depends on mode and is checked after parsing.
            if (targetTitle == null) return new CommandResponse { Success = false, Error = "Parameter 'target_document' is required" };

            // manual parsing of the array parameters
            var viewTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The filter set ignores case and non-string entries; its values are compared with the
            // ViewType enum name, such as FloorPlan. An empty or absent array means no filtering.
            if (p != null && p.TryGetValue("view_types", out var vtEl) && vtEl.ValueKind == JsonValueKind.Array)
                foreach (var e in vtEl.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.String) { var s = e.GetString(); if (s != null) viewTypes.Add(s); }

            var explicitAssign = new List<(string? viewName, int? viewId, string templateName)>();
            // Entries without a string template_name are dropped without a report row. view_id is
            // kept only if it is a JSON number that fits in a 32-bit int, and view_name only if it
            // is a string; an entry with neither is still added and later reports view not found.
            if (p != null && p.TryGetValue("assignments", out var asEl) && asEl.ValueKind == JsonValueKind.Array)
                foreach (var e in asEl.EnumerateArray())
                    if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("template_name", out var tn) && tn.ValueKind == JsonValueKind.String)
                    {
                        string? vn = e.TryGetProperty("view_name", out var vn2) && vn2.ValueKind == JsonValueKind.String ? vn2.GetString() : null;
                        int? vid = e.TryGetProperty("view_id", out var vi) && vi.ValueKind == JsonValueKind.Number && vi.TryGetInt32(out var vin) ? vin : (int?)null;
                        explicitAssign.Add((vn, vid, tn.GetString()!));
                    }

            bool mirror = mode == "mirror_from_source";
            if (mirror && sourceTitle == null) return new CommandResponse { Success = false, Error = "mode mirror_from_source requires 'source_document'" };
            // In explicit mode, an assignments array that produced no usable entries is rejected
            // here, before the dispatcher is called.
            if (!mirror && explicitAssign.Count == 0) return new CommandResponse { Success = false, Error = "mode explicit requires 'assignments':[{view_name|view_id, template_name}]" };

            try
            {
                var r = MainThreadDispatcher.GetResult((UIApplication app) =>
                {
                    Document? target = null, source = null;
                    foreach (Document doc in app.Application.Documents)
                    {
                        if (doc.Title == targetTitle) target = doc;
                        // The source is looked up whenever a title is given, even in explicit
                        // mode, where it is only echoed in the output.
                        if (sourceTitle != null && doc.Title == sourceTitle) source = doc;
                    }
                    if (target == null) throw new Exception($"target_document '{targetTitle}' is not open");
                    if (mirror && source == null) throw new Exception($"source_document '{sourceTitle}' is not open");

                    // Duplicate template names resolve to the last template collected.
                    var targetTemplates = new Dictionary<string, ElementId>();
                    foreach (View v in new FilteredElementCollector(target).OfClass(typeof(View)).Cast<View>())
                        if (v.IsTemplate) targetTemplates[v.Name] = v.Id;

                    var assignPlan = new List<(View view, ElementId tid, Dictionary<string, object?> row)>();
                    var report = new List<Dictionary<string, object?>>();

                    if (mirror)
                    {
                        var srcTplOf = new Dictionary<string, string>(); // src view name -> src template name
                        // Maps each non-template source view name to its template's name; a later
                        // view with the same name replaces an earlier one's entry.
                        foreach (View v in new FilteredElementCollector(source!).OfClass(typeof(View)).Cast<View>())
                        {
                            if (v.IsTemplate) continue;
                            var tid = v.ViewTemplateId;
                            if (tid == null || tid == ElementId.InvalidElementId || tid.Value <= 0) continue;
                            if (source!.GetElement(tid) is View tpl) srcTplOf[v.Name] = tpl.Name;
                        }
                        foreach (View v in new FilteredElementCollector(target).OfClass(typeof(View)).Cast<View>())
                        {
                            if (v.IsTemplate) continue;
                            string vt = v.ViewType.ToString();
                            // The type is compared as its enum name string here, so these four
                            // names exclude internal and browser views before the optional
                            // view_types filter applies.
                            if (vt is "Internal" or "ProjectBrowser" or "SystemBrowser" or "Undefined") continue;
                            if (viewTypes.Count > 0 && !viewTypes.Contains(vt)) continue;
                            var row = new Dictionary<string, object?> { ["view"] = v.Name, ["view_type"] = vt, ["element_id"] = RevitIdUtil.Fid(v.Id) };
                            // Checks run in order: no matching source view, then only_unset, then
                            // template absent in target, then already equal. Because only_unset
                            // skips every view that has a template, the already status can only
                            // appear when only_unset is false.
                            if (!srcTplOf.TryGetValue(v.Name, out string? srcTpl)) { row["status"] = "skipped"; row["reason"] = "no same-named source view with a template"; report.Add(row); continue; }
                            row["template"] = srcTpl;
                            if (onlyUnset && ViewTypeHandlers.Assigned(v)) { row["status"] = "skipped"; row["reason"] = "view already has a template (only_unset)"; report.Add(row); continue; }
                            if (!targetTemplates.TryGetValue(srcTpl, out ElementId? tid)) { row["status"] = "skipped"; row["reason"] = "source template not found in target"; report.Add(row); continue; }
                            if (v.ViewTemplateId == tid) { row["status"] = "already"; report.Add(row); continue; }
                            row["status"] = dryRun ? "would_assign" : "assigned";
                            assignPlan.Add((v, tid, row));
                            report.Add(row);
                        }
                    }
                    else
                    {
                        // Assignments are handled in request order; the same view may be listed
                        // more than once, and each entry becomes its own plan item, so the last
                        // one written wins.
                        foreach (var (name, vidNum, tplName) in explicitAssign)
                        {
                            // A view_id takes precedence over view_name when both are given, and a
                            // name lookup takes the first non-template view with exactly that
                            // name. An id that resolves to a non-View element yields null through
                            // the as cast.
                            View? v = vidNum != null
                                ? target!.GetElement(new ElementId((long)vidNum.Value)) as View
                                : new FilteredElementCollector(target!).OfClass(typeof(View)).Cast<View>().FirstOrDefault(x => !x.IsTemplate && x.Name == name);
                            // The view column shows the name when one was given, otherwise the
                            // numeric id.
                            var row = new Dictionary<string, object?> { ["view"] = name ?? (object?)vidNum, ["template"] = tplName };
                            if (v == null) { row["status"] = "skipped"; row["reason"] = "view not found"; report.Add(row); continue; }
                            row["element_id"] = RevitIdUtil.Fid(v.Id);
                            row["view_type"] = v.ViewType.ToString();
                            // Unlike mirror mode, a missing template is reported here before the
                            // only_unset check.
                            if (!targetTemplates.TryGetValue(tplName, out ElementId? tid)) { row["status"] = "skipped"; row["reason"] = "template not found in target"; report.Add(row); continue; }
                            if (onlyUnset && ViewTypeHandlers.Assigned(v)) { row["status"] = "skipped"; row["reason"] = "view already has a template (only_unset)"; report.Add(row); continue; }
                            if (v.ViewTemplateId == tid) { row["status"] = "already"; report.Add(row); continue; }
                            row["status"] = dryRun ? "would_assign" : "assigned";
                            assignPlan.Add((v, tid, row));
                            report.Add(row);
                        }
                    }

                    string? savedDoc = null;
                    // The same write pattern as RelinkTypeTemplates applies: an optional save,
                    // then one transaction whose per-view failures are recorded on the shared
                    // rows.
                    if (!dryRun && assignPlan.Count > 0)
                    {
                        // no backups and no undo - optionally save first
                        if (saveFirst)
                        {
                            try { target.Save(); savedDoc = target.Title; }
                            catch (Exception ex) { throw new Exception($"save_first failed (no backup, aborted): {ex.Message}"); }
                        }
                        using var tx = new Transaction(target, "assign view templates");
                        tx.Start();
                        foreach (var (view, tid, row) in assignPlan)
                        {
                            try { view.ViewTemplateId = tid; }
                            catch (Exception ex) { row["status"] = "error"; row["error"] = ex.Message; }
                        }
                        tx.Commit();
                    }

                    // errors counts rows whose assignment threw; would_assign and assigned are
                    // combined into assigned, since only one of them can appear in a given run.
                    return new Dictionary<string, object?>
                    {
                        ["dry_run"] = dryRun,
                        ["mode"] = mode,
                        ["target_document"] = target.Title,
                        ["source_document"] = source?.Title,
                        ["saved_document"] = savedDoc,
                        ["view_types_filter"] = viewTypes.Count > 0 ? viewTypes.ToList() : null,
                        ["only_unset"] = onlyUnset,
                        ["assigned"] = report.Count(r => (string)r["status"]! is "would_assign" or "assigned"),
                        ["already"] = report.Count(r => (string)r["status"]! == "already"),
                        ["skipped"] = report.Count(r => (string)r["status"]! == "skipped"),
                        ["errors"] = report.Count(r => (string)r["status"]! == "error"),
                        ["results"] = report
                    };
                }, 180000);
                return new CommandResponse { Success = true, Data = r };
            }
            catch (Exception ex)
            {
                return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" };
            }
        }

        /// <summary>
        /// Live view / view-type / view-template structure of a document:
        /// templates with their applied filters, view types with their
        /// default template, area schemes, and all non-
        /// template views with their template + applied filters. Read-only.
        /// </summary>
        public static CommandResponse GetViewStructure(CommandRequest request)
        {
            var p = request.Params;
            // A null target means every open document is scanned and its entries are merged into
            // the same four lists, each entry tagged with its document title.
            string? target = GetString(p, "target_document");
            // include_views defaults to true; when it is false, only templates, types and area
            // schemes are collected and view_count is 0.
            bool includeViews = GetBool(p, "include_views", true);
            try
            {
                var r = MainThreadDispatcher.GetResult((UIApplication app) =>
                {
                    var templates = new List<Dictionary<string, object?>>();
                    var types = new List<Dictionary<string, object?>>();
                    var schemes = new List<Dictionary<string, object?>>();
                    var views = new List<Dictionary<string, object?>>();

                    foreach (Document doc in app.Application.Documents)
                    {
                        if (target != null && doc.Title != target) continue;

                        foreach (View t in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                        {
                            if (!t.IsTemplate) continue;
                            var filterNames = new List<string?>();
                            // Each property is read in its own try with an empty catch, so a
                            // property that throws for this template leaves that field null or the
                            // list partial instead of dropping the template. Filter ids whose
                            // element is missing give null names, which are removed below.
                            try { foreach (var fid in t.GetFilters()) filterNames.Add(doc.GetElement(fid)?.Name); } catch { }
                            int? scale = null; try { scale = t.Scale; } catch { }
                            string? detail = null; try { detail = t.DetailLevel.ToString(); } catch { }
                            bool? mdl = BasePatternHandlers.TemplateEnforces(t, BuiltInParameter.VIS_GRAPHICS_MODEL);
                            bool? ann = BasePatternHandlers.TemplateEnforces(t, BuiltInParameter.VIS_GRAPHICS_ANNOTATION);
                            bool? imp = BasePatternHandlers.TemplateEnforces(t, BuiltInParameter.VIS_GRAPHICS_IMPORT);
                            bool? flt = BasePatternHandlers.TemplateEnforces(t, BuiltInParameter.VIS_GRAPHICS_FILTERS);
                            bool? ms = BasePatternHandlers.TemplateEnforces(t, BuiltInParameter.MODEL_GRAPHICS_STYLE);
                            templates.Add(new Dictionary<string, object?>
                            {
                                ["element_id"] = RevitIdUtil.Fid(t.Id),
                                ["name"] = t.Name,
                                ["view_type"] = t.ViewType.ToString(),
                                ["document"] = doc.Title,
                                ["applied_filters"] = filterNames.Where(n => n != null).ToList(),
                                ["scale"] = scale,
                                ["detail_level"] = detail,
                                ["discipline"] = BasePatternHandlers.SafeParamValue(t, "Discipline"),
                                ["phase_filter"] = BasePatternHandlers.PhaseFilterName(t),
                                ["show_hidden_lines"] = BasePatternHandlers.SafeParamValue(t, "Show Hidden Lines"),
                                ["hoofd_map"] = BasePatternHandlers.SafeParamValue(t, "hoofd_map"),
                                ["sub_map"] = BasePatternHandlers.SafeParamValue(t, "sub_map"),
                                // own visibility settings (VG)
                                ["vg_model"] = mdl,
                                ["vg_annotation"] = ann,
                                ["vg_import"] = imp,
                                ["vg_filters"] = flt,
                                ["model_display"] = ms,
                            });
                        }

                        foreach (ViewFamilyType vft in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>())
                        {
                            string? dt = null;
                            // default_template stays null when the id is unset, invalid or
                            // non-positive, when its element cannot be found, or when reading it
                            // throws.
                            try { var id = vft.DefaultTemplateId; if (id != null && id != ElementId.InvalidElementId && id.Value > 0) dt = doc.GetElement(id)?.Name; } catch { }
                            types.Add(new Dictionary<string, object?>
                            {
                                ["element_id"] = RevitIdUtil.Fid(vft.Id),
                                ["name"] = vft.Name,
                                ["view_family"] = vft.ViewFamily.ToString(),
                                ["document"] = doc.Title,
                                ["default_template"] = dt
                            });
                        }

                        try
                        {
                            // The whole area-scheme loop sits inside one try, so a failure stops
                            // adding schemes for this document at that point while keeping those
                            // already added.
                            foreach (AreaScheme a in new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>())
                                schemes.Add(new Dictionary<string, object?>
                                {
                                    ["element_id"] = RevitIdUtil.Fid(a.Id),
                                    ["name"] = a.Name,
                                    ["document"] = doc.Title
                                });
                        }
                        catch { }

                        if (includeViews)
                        {
                            // set of view ids that are on at least one sheet
                            var onSheet = new HashSet<long>();
                            // Only Viewport elements are collected, so on_sheet is true just for
                            // views placed through a viewport; a failure here leaves the set empty
                            // and marks every view of this document as not on a sheet.
                            try { foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()) onSheet.Add(vp.ViewId.Value); } catch { }

                            foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                            {
                                if (v.IsTemplate) continue;
                                // Unlike AssignViewTemplate, this exclusion compares ViewType enum
                                // values directly rather than their names.
                                var vt = v.ViewType;
                                // skip internal and browser views
                                if (vt is ViewType.Undefined or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal)
                                    continue;

                                string? tn = null; try { var tid = v.ViewTemplateId; if (tid != null && tid != ElementId.InvalidElementId && tid.Value > 0) tn = doc.GetElement(tid)?.Name; } catch { }
                                var filterNames = new List<string?>();
                                try { foreach (var fid in v.GetFilters()) filterNames.Add(doc.GetElement(fid)?.Name); } catch { }
                                string? level = null;
                                try { if (v is ViewPlan vp) level = vp.GenLevel?.Name; } catch { }
                                string? scheme = null;
                                // area_scheme is filled only for area plans with a scheme; other
                                // plan types leave it null.
                                try { if (v is ViewPlan ap && ap.ViewType == ViewType.AreaPlan && ap.AreaScheme != null) scheme = ap.AreaScheme.Name; } catch { }
                                string? disc = null;
                                try { disc = v.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE)?.AsValueString(); } catch { }
                                int? scale = null; try { scale = v.Scale; } catch { }
                                string? detail = null; try { detail = v.DetailLevel.ToString(); } catch { }
                                string? typeName = null; try { typeName = doc.GetElement(v.GetTypeId())?.Name; } catch { }
                                // crop box / annotation crop / section box state
                                bool? cropOn = null; try { cropOn = v.CropBoxActive; } catch { }
                                // If the parameter is absent, the null-conditional yields null and
                                // null == 1 is false, so annotation_crop becomes false rather than
                                // null; it is null only when the read throws.
                                bool? annotationCrop = null; try { annotationCrop = v.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE)?.AsInteger() == 1; } catch { }
                                // section_box stays null for any view that is not a View3D.
                                bool? sectionBox = null; try { if (v is View3D v3) sectionBox = v3.IsSectionBoxActive; } catch { }

                                views.Add(new Dictionary<string, object?>
                                {
                                    ["element_id"] = RevitIdUtil.Fid(v.Id),
                                    ["name"] = v.Name,
                                    ["view_type"] = vt.ToString(),
                                    ["view_type_name"] = typeName,
                                    ["document"] = doc.Title,
                                    ["view_template"] = tn,
                                    ["applied_filters"] = filterNames.Where(n => n != null).ToList(),
                                    ["associated_level"] = level,
                                    ["area_scheme"] = scheme,
                                    ["discipline"] = disc,
                                    ["scale"] = scale,
                                    ["detail_level"] = detail,
                                    ["on_sheet"] = onSheet.Contains(v.Id.Value),
                                    // view parameters and whether the template controls them
                                    ["phase"] = BasePatternHandlers.SafeParamValue(v, "Phase"),
                                    ["phase_controlled"] = BasePatternHandlers.IsControlledByTemplate(v, "Phase"),
                                    ["phase_filter"] = BasePatternHandlers.PhaseFilterName(v),
                                    ["phase_filter_controlled"] = BasePatternHandlers.IsControlledByTemplate(v, "Phase Filter"),
                                    ["title_on_sheet"] = BasePatternHandlers.SafeParamValue(v, "Title on Sheet"),
                                    ["title_on_sheet_controlled"] = BasePatternHandlers.IsControlledByTemplate(v, "Title on Sheet"),
                                    ["color_scheme"] = BasePatternHandlers.SafeParamValue(v, "Color Scheme"),
                                    ["color_scheme_controlled"] = BasePatternHandlers.IsControlledByTemplate(v, "Color Scheme"),
                                    ["crop_view"] = cropOn,
                                    ["annotation_crop"] = annotationCrop,
                                    ["scope_box"] = BasePatternHandlers.SafeParamValue(v, "Scope Box"),
                                    ["scope_box_controlled"] = BasePatternHandlers.IsControlledByTemplate(v, "Scope Box"),
                                    ["section_box"] = sectionBox,
                                    ["hoofd_map"] = BasePatternHandlers.SafeParamValue(v, "hoofd_map"),
                                    ["sub_map"] = BasePatternHandlers.SafeParamValue(v, "sub_map"),
                                    ["referencing_sheet"] = BasePatternHandlers.SafeParamValue(v, "Referencing Sheet"),
                                    ["referencing_detail"] = BasePatternHandlers.SafeParamValue(v, "Referencing Detail"),
                                    ["saved_position"] = BasePatternHandlers.SafeParamValue(v, "Saved Position"),
                                    ["view_anchor"] = BasePatternHandlers.SafeParamValue(v, "View Anchor"),
                                    ["view_position_x"] = BasePatternHandlers.SafeParamValue(v, "View Position X"),
                                    ["view_position_y"] = BasePatternHandlers.SafeParamValue(v, "View Position Y"),
                                });
                            }
                        }
                    }
                    // The counts are the list sizes after all selected documents have been
                    // processed.
                    return new Dictionary<string, object?>
                    {
                        ["template_count"] = templates.Count,
                        ["type_count"] = types.Count,
                        ["scheme_count"] = schemes.Count,
                        ["view_count"] = views.Count,
                        ["templates"] = templates,
                        ["types"] = types,
                        ["area_schemes"] = schemes,
                        ["views"] = views
                    };
                }, 120000);
                return new CommandResponse { Success = true, Data = r };
            }
            catch (Exception ex)
            {
                return new CommandResponse { Success = false, Error = $"Failed: {ex.InnerException?.Message ?? ex.Message}" };
            }
        }

        // ---- shared helpers ----

        private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool dflt)
        {
            // Only JSON true and false literals are accepted; for example "yes", 1 or null leave
            // the default in place.
            if (p != null && p.TryGetValue(key, out var el))
            {
                if (el.ValueKind == JsonValueKind.True) return true;
                if (el.ValueKind == JsonValueKind.False) return false;
            }
            return dflt;
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key, any non-string JSON value, or a
        /// string that is empty or only whitespace; otherwise the string is returned as given,
        /// without trimming.
        /// </summary>
        private static string? GetString(Dictionary<string, JsonElement>? p, string key)
        {
            if (p != null && p.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String)
                return string.IsNullOrWhiteSpace(el.GetString()) ? null : el.GetString();
            return null;
        }

        /// <summary>
        /// Treats a view as having a template only when ViewTemplateId is non-null, not
        /// InvalidElementId and positive; only_unset relies on this test, and being internal it is
        /// also callable elsewhere in the assembly.
        /// </summary>
        internal static bool Assigned(View v)
        {
            var tid = v.ViewTemplateId;
            return tid != null && tid != ElementId.InvalidElementId && tid.Value > 0;
        }
    }
}
