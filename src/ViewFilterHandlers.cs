using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>
/// Bulk-assigns parameter filters (already defined in the project, e.g. the
/// supplier's "Z10_…" filters) to views WITHOUT per-view swap/verify. A filter
/// does not exist in a native model until it is assigned to a view, which is
/// why these are normally defined centrally in the supplier file and propagated
/// with a View Template. This handler covers the init bulk's remainder: custom
/// modelling templates whose filter set was overwritten by another source, and
/// views on which the supplier assigned no filters at all.
///
/// Operates on an OPEN document named by target_document. params:
///   target_document : "Native_BIM_Model_v0.01.rvt"
///   assignments     : [ { view_id?, view_name?, filter_name,
///                         visible?, overrides? { surface_fg_pattern,
///                           surface_fg_color, cut_fg_color, line_color,
///                           line_weight, halftone, surface_transparency } } ]
///   dry_run : default true (report only, no transaction)
///   save_first, save_as
/// </summary>
public static class ViewFilterHandlers
{
    /// <summary>
    /// Assignments are processed in order, and each one gets its own result row. A failing
    /// assignment is recorded and never stops the rest of the batch.
    /// </summary>
    public static CommandResponse AssignViewFilter(CommandRequest request)
    {
        var p = request.Params;
        var target = HandlerUtil.Str(p, "target_document");
        var dryRun = HandlerUtil.Bool(p, "dry_run", dflt: true);
        var saveFirst = HandlerUtil.Bool(p, "save_first", dflt: false);

        if (target is null)
            return new CommandResponse { Success = false, Error = "Parameter 'target_document' is required" };
        var items = HandlerUtil.Arr(p, "assignments");

        try
        {
            // All Revit API access happens inside this callback. The 180 s timeout covers the
            // optional save as well as the whole transaction.
            var data = MainThreadDispatcher.GetResult(app =>
            {
                var doc = HandlerUtil.FindDoc(app, target)
                          ?? throw new Exception($"target_document '{target}' is not open");

                // ParameterElement is the shared base of ParameterFilterElement
                // AND SharedParameterElement — filter explicitly, otherwise a
                // shared parameter named like a filter clobbers the dictionary.
                var filtersByName = new FilteredElementCollector(doc)
                    .OfClass(typeof(ParameterFilterElement))
                    .Cast<ParameterFilterElement>()
                    .GroupBy(f => f.Name)
                    .ToDictionary(g => g.Key, g => g.First().Id);

                var results = new List<Dictionary<string, object?>>();
                int applied = 0;
                string? savedAs = null;

                // Dry run and real run share this loop, so both report the same skip reasons. In a
                // dry run, "would_assign" does not check whether the filter is already on the view
                // or whether the overrides would be accepted.
                void Apply(bool commit)
                {
                    foreach (var item in items)
                    {
                        var filterName = HandlerUtil.Str(item, "filter_name");
                        var view = HandlerUtil.FindView(doc,
                            HandlerUtil.Str(item, "view_id"),
                            HandlerUtil.Str(item, "view_name"));
                        if (view is null)
                        {
                            // Matching a view template by name is a common habit.
                            var vn0 = HandlerUtil.Str(item, "view_name");
                            // This fallback applies only to view_name. It matches templates
                            // case-insensitively, and the first match wins.
                            if (vn0 is not null)
                                view = new FilteredElementCollector(doc).OfClass(typeof(View))
                                    .Cast<View>()
                                    .FirstOrDefault(v => v.IsTemplate &&
                                        v.Name.Equals(vn0, StringComparison.OrdinalIgnoreCase));
                        }
                        // The label prefers view_name over view_id and is used only on skip rows.
                        // Once a view is found, its actual Name is reported.
                        var label = HandlerUtil.Str(item, "view_name") ?? HandlerUtil.Str(item, "view_id") ?? "(view?)";
                        if (view is null)
                        {
                            results.Add(Row(label, filterName, "skipped", "view niet gevonden"));
                            continue;
                        }
                        // Filter names match case-sensitively, since the dictionary uses the
                        // default comparer. When several filters share a name, GroupBy keeps the
                        // first collected one instead of throwing.
                        if (filterName is null || !filtersByName.TryGetValue(filterName, out var filterId))
                        {
                            results.Add(Row(label, filterName, "skipped", "filter niet gevonden in target"));
                            continue;
                        }
                        if (!commit)
                        {
                            results.Add(Row(view.Name, filterName, "would_assign", null));
                            continue;
                        }
                        // A failing item stays inside the shared transaction. If AddFilter
                        // succeeded but a later call threw, the added filter still commits while
                        // the row says "error".
                        try
                        {
                            // The Contains check lets the same request run again without calling
                            // AddFilter for a filter the view already has.
                            if (!view.GetFilters().Contains(filterId))
                                view.AddFilter(filterId);

                            // Visibility is changed only when "visible" is given; otherwise the
                            // view keeps its current setting.
                            var vis = HandlerUtil.Bool(item, "visible");
                            if (vis.HasValue)
                                view.SetFilterVisibility(filterId, vis.Value);

                            if (item.TryGetProperty("overrides", out var ov)
                                && ov.ValueKind == JsonValueKind.Object)
                            {
                                // The new settings replace the filter's whole override set. Keys
                                // that are not given revert to OverrideGraphicSettings defaults
                                // rather than keeping the view's earlier values.
                                view.SetFilterOverrides(filterId, BuildOverrides(doc, ov));
                            }
                            // This counts only items where every step succeeded.
                            applied++;
                            results.Add(Row(view.Name, filterName, "assigned", null));
                        }
                        catch (Exception ex)
                        {
                            results.Add(Row(view.Name, filterName, "error", ex.Message));
                        }
                    }
                }

                if (dryRun)
                {
                    Apply(commit: false);
                }
                else
                {
                    // The save runs before the transaction opens and outside it. If it fails, the
                    // command aborts before any change.
                    if (saveFirst)
                    {
                        try { doc.Save(); savedAs = doc.Title; }
                        catch (Exception ex) { throw new Exception($"save_first failed: {ex.Message}"); }
                    }
                    using var t = new Transaction(doc, "assign view filters");
                    t.Start();
                    Apply(commit: true);
                    // Every item shares one transaction. If an exception escapes Apply, t is
                    // disposed without Commit and all edits roll back.
                    t.Commit();
                }

                return (object?)new Dictionary<string, object?>
                {
                    ["dry_run"] = dryRun,
                    ["target_document"] = doc.Title,
                    ["saved_document"] = savedAs,
                    ["assigned"] = applied,
                    ["results"] = results,
                };
            }, timeoutMs: 180_000);
            return new CommandResponse { Success = true, Data = data };
        }
        catch (Exception ex)
        {
            return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    /// <summary>A filter's pattern colours must come from the SAME document;
    /// overrides are built per target doc and patterns are looked up by name.</summary>
    private static OverrideGraphicSettings BuildOverrides(Document doc, JsonElement ov)
    {
        // Failures here are silent: unknown pattern names, line_weight outside 1–16 and
        // transparency outside 0–100 are dropped, not clamped, and produce no error row.
        var ogs = new OverrideGraphicSettings();
        // Pattern ids BEFORE colours.
        void AddPattern(string key, Action<ElementId> setId)
        {
            var name = HandlerUtil.Str(ov, key);
            if (name is not null)
            {
                var pid = HandlerUtil.FillPatternIdByName(doc, name);
                if (pid != ElementId.InvalidElementId) setId(pid);
            }
        }
        AddPattern("surface_fg_pattern", id => ogs.SetSurfaceForegroundPatternId(id));
        AddPattern("surface_bg_pattern", id => ogs.SetSurfaceBackgroundPatternId(id));
        AddPattern("cut_fg_pattern", id => ogs.SetCutForegroundPatternId(id));
        AddPattern("cut_bg_pattern", id => ogs.SetCutBackgroundPatternId(id));

        var fg = HandlerUtil.Colour(ov, "surface_fg_color");
        if (fg is not null) ogs.SetSurfaceForegroundPatternColor(fg);
        var cutFg = HandlerUtil.Colour(ov, "cut_fg_color");
        if (cutFg is not null) ogs.SetCutForegroundPatternColor(cutFg);
        var line = HandlerUtil.Colour(ov, "line_color");
        if (line is not null) ogs.SetProjectionLineColor(line);
        var weight = HandlerUtil.Int(ov, "line_weight");
        if (weight is >= 1 and <= 16) ogs.SetProjectionLineWeight(weight.Value);
        var ht = HandlerUtil.Bool(ov, "halftone");
        if (ht.HasValue) ogs.SetHalftone(ht.Value);
        var tr = HandlerUtil.Int(ov, "surface_transparency");
        if (tr is >= 0 and <= 100) ogs.SetSurfaceTransparency(tr.Value);
        return ogs;
    }

    /// <summary>
    /// For rows that succeed or would succeed, reason is null.
    /// </summary>
    private static Dictionary<string, object?> Row(string view, string? filter, string status, string? reason) =>
        new() { ["view"] = view, ["filter"] = filter, ["status"] = status, ["reason"] = reason };
}
