/*
 * Applies per-view property edits to an open document, either as a report-only pass or inside one
 * Revit transaction. SetViewProperty resolves the document and hands a closure to
 * MainThreadDispatcher. Inside it, the local Run walks the edits list once, resolves each view and
 * routes every requested setting through Do, so one failing setter is recorded without stopping
 * the others. The same Run serves both modes, and the commit flag only decides whether setters
 * execute. One result row is collected per edit and returned with a count of views that took at
 * least one change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>
/// Sets scalar view properties (scale, detail level, discipline, transparency,
/// crop toggles, far-clip, phase, phase filter) on the views of an OPEN native
/// model. Per-view edits, partial failures reported per edit; a
/// view-template-controlled value fails per-view and is recorded, never aborts
/// the batch.
/// </summary>
public static class ViewPropertyHandlers
{
    public static CommandResponse SetViewProperty(CommandRequest request)
    {
        var p = request.Params;
        var target = HandlerUtil.Str(p, "target_document");
        // When dry_run is omitted nothing is written, so callers must pass false explicitly to
        // modify the model.
        var dryRun = HandlerUtil.Bool(p, "dry_run", dflt: true);
        var saveFirst = HandlerUtil.Bool(p, "save_first", dflt: false);
        // Checked before touching Revit, so a missing target fails without a main-thread round
        // trip.
        if (target is null)
            return new CommandResponse { Success = false, Error = "Parameter 'target_document' is required" };
        var edits = HandlerUtil.Arr(p, "edits");
        try
        {
            // The closure runs through MainThreadDispatcher with a 180-second timeout. An
            // exception thrown inside it, such as the document-not-open case, lands in the outer
            // catch instead of returning data.
            var data = MainThreadDispatcher.GetResult(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target)
                          ?? throw new Exception($"target_document '{target}' is not open");
                var results = new List<Dictionary<string, object?>>();
                int changed = 0;

                // Phase and phase-filter lookups ignore case and take the first match, so
                // "existing" finds a phase named "Existing". Null means no match.
                ElementId? PhaseId(string name) =>
                    doc.Phases.Cast<Phase>().FirstOrDefault(ph => ph.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id;
                ElementId? PhaseFilterId(string name) =>
                    new FilteredElementCollector(doc).OfClass(typeof(PhaseFilter)).Cast<PhaseFilter>()
                        .FirstOrDefault(pf => pf.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Id;

                void Run(bool commit)
                {
                    foreach (var e in edits)
                    {
                        var view = HandlerUtil.FindView(doc, HandlerUtil.Str(e, "view_id"),
                            HandlerUtil.Str(e, "view_name"));
                        var label = HandlerUtil.Str(e, "view_name") ?? HandlerUtil.Str(e, "view_id") ?? "(view?)";
                        if (view is null)
                        {
                            results.Add(new Dictionary<string, object?> { ["view"] = label, ["status"] = "skipped", ["reason"] = "view niet gevonden" });
                            continue;
                        }
                        // done and fail are created per edit, so each result row lists only the
                        // settings of its own view.
                        var done = new List<string>();
                        var fail = new List<string>();
                        void Do(string label, Action act)
                        {
                            // In a dry run act is never invoked, so every requested setting lands
                            // in done. A dry run therefore cannot report setter failures such as
                            // template-locked values.
                            try { if (commit) act(); done.Add(label); }
                            catch (Exception ex) { fail.Add($"{label}: {ex.Message}"); }
                        }

                        var sc = HandlerUtil.Int(e, "scale");
                        if (sc.HasValue) Do($"scale={sc}", () => view.Scale = sc.Value);

                        var det = HandlerUtil.Str(e, "detail_level");
                        if (det != null)
                        {
                            // An unrecognised detail_level or discipline string parses to null and
                            // is skipped, appearing in neither applied nor failed.
                            var dv = ParseDetail(det);
                            if (dv.HasValue) Do($"detail={det}", () => view.DetailLevel = dv.Value);
                        }
                        var disc = HandlerUtil.Str(e, "discipline");
                        if (disc != null)
                        {
                            var dv = ParseDiscipline(disc);
                            if (dv.HasValue) Do($"discipline={disc}", () => view.Discipline = dv.Value);
                        }
                        var tp = HandlerUtil.Int(e, "transparency");
                        if (tp.HasValue)
                            Do($"transparency={tp}", () =>
                            {
                                // Views without graphic display options return null here. Throwing
                                // turns that into a recorded failure for this setting only.
                                var dm = view.GetViewDisplayModel() ??
                                         throw new Exception("graphic display options niet ondersteund voor dit view-type");
                                // Out-of-range input is clamped rather than rejected: 150 becomes
                                // 100 and -5 becomes 0, while the label still shows the requested
                                // value.
                                dm.Transparency = Math.Clamp(tp.Value, 0, 100);
                                view.SetViewDisplayModel(dm);
                            });

                        var ca = HandlerUtil.Bool(e, "crop_active");
                        if (ca.HasValue) Do($"crop_active={ca}", () => view.CropBoxActive = ca.Value);
                        var cv = HandlerUtil.Bool(e, "crop_visible");
                        if (cv.HasValue) Do($"crop_visible={cv}", () => view.CropBoxVisible = cv.Value);
                        var fc = HandlerUtil.Bool(e, "far_clip_active");
                        if (fc.HasValue)
                            Do($"far_clip_active={fc}", () =>
                            {
                                var pm = view.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING)
                                         ?? throw new Exception("far-clip niet ondersteund");
                                // The far-clip parameter is set as an integer, 1 for true and 0
                                // for false.
                                pm.Set(fc.Value ? 1 : 0);
                            });

                        // phase/phase_filter: true native views only; set-raises otherwise.
                        var phName = HandlerUtil.Str(e, "phase");
                        if (phName != null)
                            Do("phase=" + phName, () =>
                            {
                                // The phase name is resolved before the parameter is read, so an
                                // unknown phase is reported even on view types that lack
                                // VIEW_PHASE.
                                var id = PhaseId(phName) ?? throw new Exception($"phase '{phName}' niet gevonden");
                                var pm = view.get_Parameter(BuiltInParameter.VIEW_PHASE)
                                         ?? throw new Exception("phase niet ondersteund voor dit view-type");
                                pm.Set(id);
                            });
                        var pfName = HandlerUtil.Str(e, "phase_filter");
                        if (pfName != null)
                            Do("phase_filter=" + pfName, () =>
                            {
                                var pm = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER)
                                         ?? throw new Exception("phase filter niet ondersteund voor dit view-type");
                                // Phase filter is controlled by the view's template -> unlock it.
                                if (pm.IsReadOnly && view.ViewTemplateId != ElementId.InvalidElementId)
                                {
                                    // When the view's template controls the phase filter, the
                                    // parameter is read-only. Adding its id to the non-controlled
                                    // list is what lets the following Set succeed.
                                    var nonCtrl = view.GetNonControlledTemplateParameterIds().ToList();
                                    var fid = new ElementId(BuiltInParameter.VIEW_PHASE_FILTER);
                                    if (!nonCtrl.Contains(fid)) { nonCtrl.Add(fid); view.SetNonControlledTemplateParameterIds(nonCtrl); }
                                    // The parameter is fetched again after unlocking; if that
                                    // returns null, the earlier reference is kept.
                                    pm = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER) ?? pm;
                                }
                                // The literal "none", in any case, clears the phase filter by
                                // setting an invalid id instead of looking up a filter.
                                if (pfName.Equals("none", StringComparison.OrdinalIgnoreCase))
                                    pm.Set(ElementId.InvalidElementId);
                                else
                                {
                                    var id = PhaseFilterId(pfName) ?? throw new Exception($"phase filter '{pfName}' niet gevonden");
                                    pm.Set(id);
                                }
                            });

                        // A view counts as updated when at least one setting succeeded, even if
                        // others failed. Dry runs never count.
                        if (commit && done.Count > 0) changed++;
                        // Status is "error" only when every attempted setting failed. A mix of
                        // successes and failures is still reported as updated or would_update.
                        results.Add(new Dictionary<string, object?>
                        {
                            ["view"] = view.Name,
                            ["status"] = fail.Count > 0 && done.Count == 0 ? "error" : (dryRun ? "would_update" : "updated"),
                            ["applied"] = done,
                            ["failed"] = fail,
                        });
                    }
                }

                if (dryRun)
                {
                    Run(commit: false);
                }
                else
                {
                    // Saving happens before the transaction opens, and a save failure aborts the
                    // whole command before any edit is applied.
                    if (saveFirst)
                    {
                        try { doc.Save(); }
                        catch (Exception ex) { throw new Exception($"save_first failed: {ex.Message}"); }
                    }
                    // All edits share one transaction. Because Do catches each setter's exception,
                    // the transaction still commits the successful changes when some fail.
                    using var t = new Transaction(doc, "set view properties");
                    t.Start();
                    Run(commit: true);
                    t.Commit();
                }
                return (object?)new Dictionary<string, object?>
                {
                    ["dry_run"] = dryRun,
                    ["target_document"] = doc.Title,
                    ["saved_document"] = !dryRun && saveFirst ? doc.Title : null,
                    ["updated"] = changed,
                    ["results"] = results,
                };
            }, timeoutMs: 180_000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when present, otherwise the outer message
            // is used.
            return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    /// <summary>
    /// The input is lowercased before matching, so "Fine" and "FINE" both map to Fine; any other
    /// text yields null.
    /// </summary>
    private static ViewDetailLevel? ParseDetail(string s) => s.ToLowerInvariant() switch
    {
        "coarse" => ViewDetailLevel.Coarse,
        "medium" => ViewDetailLevel.Medium,
        "fine" => ViewDetailLevel.Fine,
        _ => null,
    };

    /// <summary>
    /// Same case-insensitive mapping for disciplines. Values outside the six names yield null, and
    /// that setting is skipped.
    /// </summary>
    private static ViewDiscipline? ParseDiscipline(string s) => s.ToLowerInvariant() switch
    {
        "architectural" => ViewDiscipline.Architectural,
        "structural" => ViewDiscipline.Structural,
        "mechanical" => ViewDiscipline.Mechanical,
        "electrical" => ViewDiscipline.Electrical,
        "plumbing" => ViewDiscipline.Plumbing,
        "coordination" => ViewDiscipline.Coordination,
        _ => null,
    };
}
