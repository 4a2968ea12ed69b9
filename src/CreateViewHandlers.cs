/*
 * Handles a create_views command by reading the request options and then, on Revit's main thread
 * through MainThreadDispatcher, finding the target document and the optional source document by
 * title. Each requested plan, area plan, 3D, section, detail, drafting and elevation entry is
 * checked and queued in its own item list, and every rejected entry gets a result row. A dry run
 * returns would_create rows for the queued items. Otherwise the method can save first, then
 * creates, names and parameter-fills the views in one transaction and applies ApplyNewViewDefaults
 * to new sections, details and elevations. Drafting elements are copied in a second transaction,
 * the document can be saved again, and Summary folds all rows into counts per status.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text.Json;

namespace RevitAgent.Addin;

/// <summary>
/// `create_views` — maakt views aan in het target-document.
/// Fase 1: FloorPlans. Fase 2: Area Plans + 3D-views. Fase 3: Sections +
/// Details (plaats via source-crop) + Drafting Views (element-copy).
/// Fase 4: Elevations (ElevationMarker in target). Fase 5: view-defaults na
/// creatie bij nieuwe sections/details/elevations: crop niet active, crop
/// onzichtbaar, annotation-crop uit, farclip uit. Altijd veilig: bestaande
/// view-namen worden NOOIT overschreven. copy_params kopieert
/// parameterwaarden van de bron-view.
/// dry_run=true (default) meldt alleen. save_first=true saved vóór creatie,
/// save_after=true saved na creatie.
/// </summary>
public static class CreateViewHandlers
{
    /// <summary>
    /// Returns Success=false without touching Revit only when target_document is missing or all
    /// seven lists are empty. Otherwise it returns Success=true with the dictionary built inside
    /// the dispatcher as Data, even when that dictionary holds only error rows or the "not open"
    /// error.
    /// </summary>
    public static CommandResponse CreateViews(CommandRequest request)
    {
        var p = request.Params;
        // Only JSON true or false override the default, so any other value (for example the string
        // "false") keeps dry_run on and nothing is created.
        bool dryRun = GetBool(p, "dry_run", true);
        bool saveFirst = GetBool(p, "save_first", false);
        bool saveAfter = GetBool(p, "save_after", false);
        // GetString turns a blank or whitespace value into null, so a blank target is rejected by
        // the same check as a missing one.
        string? target = GetString(p, "target_document");
        if (target is null)
            return new CommandResponse { Success = false, Error = "target_document is required" };
        // A missing or blank source_document leaves this null; plans and 3D views can still be
        // created, but the kinds that need a source view report errors per item.
        string? sourceDoc = GetString(p, "source_document");
        var copyParams = new List<string>();
        // Non-string and blank entries are dropped and the rest are trimmed, so [" Phase ", 3, ""]
        // becomes ["Phase"].
        if (p != null && p.TryGetValue("copy_params", out var cp) &&
            cp.ValueKind == JsonValueKind.Array)
            foreach (var it in cp.EnumerateArray())
                if (it.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(it.GetString()))
                    copyParams.Add(it.GetString()!.Trim());
        // ParseArray keeps only JSON objects, and a missing key gives an empty list, which is what
        // the emptiness check below relies on.
        var plans = ParseArray(p, "plans");
        var threed = ParseArray(p, "threed");
        var areaPlans = ParseArray(p, "area_plans");
        var sections = ParseArray(p, "sections");
        var details = ParseArray(p, "details");
        var drafting = ParseArray(p, "drafting");
        var elevations = ParseArray(p, "elevations");
        // This counts raw entries, so a request whose entries all lack source_name passes here but
        // later produces no rows at all.
        if (plans.Count == 0 && threed.Count == 0 && areaPlans.Count == 0 &&
            sections.Count == 0 && details.Count == 0 && drafting.Count == 0 && elevations.Count == 0)
            return new CommandResponse { Success = false, Error = "nothing to create (need plans/area_plans/threed/sections/details/drafting/elevations)" };

        try
        {
            // All document access happens inside this callback; its dictionary becomes the
            // response Data.
            var result = MainThreadDispatcher.GetResult<object>(app =>
            {
                Document? doc = null;
                // Documents are matched by exact Title and the first match wins.
                foreach (Document d in app.Application.Documents)
                    if (d.Title == target) { doc = d; break; }
                // This error is returned as data, not thrown, so the outer response still reports
                // Success=true.
                if (doc is null)
                    return new Dictionary<string, object?> { ["error"] = $"target_document '{target}' not open" };
                Document? srcDoc = null;
                if (sourceDoc != null)
                    foreach (Document d in app.Application.Documents)
                        if (d.Title == sourceDoc) { srcDoc = d; break; }

                // Bestaande view-namen in target: een bestaande naam wordt
                // NOOIT aangeraakt.
                var existingViews = new HashSet<string>(StringComparer.Ordinal);
                // Templates are skipped, so a template with the same name does not block creation.
                // Ordinal comparison makes "Level 1" and "level 1" different names.
                foreach (Autodesk.Revit.DB.View v in new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>())
                    if (!v.IsTemplate) existingViews.Add(v.Name);

                // Bestaande area-plan-paren (schema|naam): unique key is paar-
                // generiek — zelfde naam in ander schema is wél geldig.
                var existingAreaPlans = new HashSet<(string, string)>();
                // Area plans are keyed by the (scheme name, view name) pair, so only a clash
                // within the same scheme counts as existing.
                foreach (Autodesk.Revit.DB.View v in new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>())
                    if (v is ViewPlan ap && !ap.IsTemplate && ap.ViewType == ViewType.AreaPlan && ap.AreaScheme != null)
                        existingAreaPlans.Add((ap.AreaScheme.Name, v.Name));

                // Levels are matched by name in the target; if two levels share a name, the last
                // one collected wins.
                var levelByName = new Dictionary<string, Level>(StringComparer.Ordinal);
                foreach (Level l in new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>())
                    levelByName[l.Name] = l;

                var vftsAll = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
                // Prefers the type with the requested name within the family and otherwise falls
                // back to the first type of that family. For example, an unknown view_type_name
                // for a section gives the first Section type, and null is returned only when the
                // family has no types.
                ViewFamilyType? PickVft(ViewFamily fam, string? preferName)
                {
                    var ofFam = vftsAll.Where(v => v.ViewFamily == fam).ToList();
                    if (preferName != null)
                    {
                        var hit = ofFam.FirstOrDefault(v => v.Name == preferName);
                        if (hit != null) return hit;
                    }
                    return ofFam.FirstOrDefault();
                }

                // Schemes are looked up by name because the source scheme's element id means
                // nothing in the target document.
                var schemesByName = new Dictionary<string, AreaScheme>(StringComparer.Ordinal);
                foreach (AreaScheme s in new FilteredElementCollector(doc).OfClass(typeof(AreaScheme)).Cast<AreaScheme>())
                    schemesByName[s.Name] = s;

                // Resultaatrijen voor dry_run-preview en rapport; fragmentNames
                // zijn de sections/details/elevations die fase-5-defaults krijgen.
                var rows = new List<Dictionary<string, object?>>();
                // Set once at least one item is queued; save_first only saves when this is true.
                bool any = false;
                // Names can repeat when entries share a target name; later uses take Distinct().
                var fragmentNames = new List<string>();
                // Queued floor, ceiling and structural plans, each with the chosen type, the
                // target level and the source id used for parameter copying.
                var planItems = new List<(string SrcName, string TargetName, ViewFamilyType Vft, Level Level, int SrcId)>();
                foreach (JsonElement it in plans)
                {
                    string srcName = Str(it, "source_name");
                    string targetName = Str(it, "target_name");
                    // A blank target_name falls back to source_name, here and in the other kinds
                    // that accept one.
                    if (string.IsNullOrWhiteSpace(targetName)) targetName = srcName;
                    string viewType = Str(it, "view_type");
                    string levelName = Str(it, "target_level");
                    string? vftName = Str(it, "view_type_name");
                    // Entries without source_name are dropped silently, with no result row.
                    if (string.IsNullOrWhiteSpace(srcName)) continue;
                    // Only names that existed before this run are checked; queued names are not
                    // added to existingViews.
                    if (existingViews.Contains(targetName))
                    {
                        rows.Add(Row(srcName, "exists", null, "view-naam '" + targetName + "' bestaat al in target"));
                        continue;
                    }
                    // Maps the request's view_type to a view family; EngineeringPlan becomes
                    // StructuralPlan, and any other value (for example "AreaPlan") gets a skipped
                    // row.
                    ViewFamily? vf = viewType switch
                    {
                        "FloorPlan" => ViewFamily.FloorPlan,
                        "CeilingPlan" => ViewFamily.CeilingPlan,
                        "EngineeringPlan" => ViewFamily.StructuralPlan,
                        _ => null
                    };
                    if (vf is null) { rows.Add(Row(srcName, "skipped", null, $"view_type '{viewType}' niet in fase 1")); continue; }
                    // The level must exist by name in the target; the source view's level is not
                    // consulted.
                    if (string.IsNullOrWhiteSpace(levelName) || !levelByName.TryGetValue(levelName, out Level? lvl))
                    { rows.Add(Row(srcName, "error", null, $"target_level '{levelName}' niet gevonden")); continue; }
                    ViewFamilyType? vft = PickVft(vf.Value, vftName);
                    if (vft is null) { rows.Add(Row(srcName, "error", null, $"geen ViewFamilyType voor {vf}")); continue; }
                    // A missing source_element_id becomes 0, which makes CopyParamsTo return an
                    // empty list later.
                    planItems.Add((srcName, targetName, vft, lvl!, IntOf(it, "source_element_id")));
                    any = true;
                }

                // 3D views have no target_name and are named after source_name.
                var threedItems = new List<(string TargetName, ViewFamilyType Vft, int SrcId)>();
                foreach (JsonElement it in threed)
                {
                    string srcName = Str(it, "source_name");
                    string? vftName = Str(it, "view_type_name");
                    if (string.IsNullOrWhiteSpace(srcName)) continue;
                    if (existingViews.Contains(srcName))
                    { rows.Add(Row(srcName, "exists", null, "view-naam bestaat al in target")); continue; }
                    // 3D placement takes nothing from the source view; only the type is chosen.
                    ViewFamilyType? vft = PickVft(ViewFamily.ThreeDimensional, vftName);
                    if (vft is null) { rows.Add(Row(srcName, "error", null, "geen 3D ViewFamilyType")); continue; }
                    threedItems.Add((srcName, vft, IntOf(it, "source_element_id")));
                    any = true;
                }

                // Area plans need the scheme of the source view, so they depend on source_document
                // and source_element_id.
                var areaItems = new List<(string SrcName, string TargetName, AreaScheme Scheme, Level Level, int SrcId)>();
                foreach (JsonElement it in areaPlans)
                {
                    string srcName = Str(it, "source_name");
                    string targetName = Str(it, "target_name");
                    if (string.IsNullOrWhiteSpace(targetName)) targetName = srcName;
                    string levelName = Str(it, "target_level");
                    int id = IntOf(it, "source_element_id");
                    if (string.IsNullOrWhiteSpace(srcName)) continue;
                    if (string.IsNullOrWhiteSpace(levelName) || !levelByName.TryGetValue(levelName, out Level? lvl))
                    { rows.Add(Row(srcName, "error", null, $"target_level '{levelName}' niet gevonden")); continue; }
                    // Bron-schema via bron-view zelf (te lezen).
                    string? srcSchemeName = null;
                    // Reads the scheme from the source view itself; this fails when the source
                    // document is not open, the id is 0, or the element is not a plan with a
                    // scheme.
                    if (srcDoc != null && id != 0 && srcDoc.GetElement(new ElementId((long)id)) is ViewPlan srcAp && srcAp.AreaScheme != null)
                        srcSchemeName = srcAp.AreaScheme.Name;
                    if (srcSchemeName is null)
                    { rows.Add(Row(srcName, "error", lvl!.Name, "bron-AreaScheme onbekend (source_document/_element_id nodig)")); continue; }
                    // The source scheme is matched by name in the target; a scheme missing from
                    // the target turns into an error row.
                    if (!schemesByName.TryGetValue(srcSchemeName, out AreaScheme? scheme))
                    { rows.Add(Row(srcName, "error", lvl!.Name, $"AreaScheme '{srcSchemeName}' niet in target")); continue; }
                    // Checked against pairs that existed before this run, with the target scheme
                    // name.
                    if (existingAreaPlans.Contains((scheme!.Name, targetName)))
                    { rows.Add(Row(srcName, "exists", lvl!.Name, $"area plan '{targetName}' bestaat al in scheme '{scheme.Name}'")); continue; }
                    areaItems.Add((srcName, targetName, scheme, lvl!, id));
                    any = true;
                }

                // Sections and details are both placed from a copy of the source view's crop box,
                // so both need the source view.
                var crossItems = new List<(string SrcName, string TargetName, ViewFamilyType Vft, BoundingBoxXYZ Box, int SrcId, bool IsDetail)>();
                // One loop serves both kinds; each tuple carries the list, the detail flag and the
                // view family for PickVft.
                foreach (var (list, isDetail, vfFamily) in new[] { (sections, false, ViewFamily.Section), (details, true, ViewFamily.Detail) })
                    foreach (JsonElement it in list)
                    {
                        string srcName = Str(it, "source_name");
                        string targetName = Str(it, "target_name");
                        if (string.IsNullOrWhiteSpace(targetName)) targetName = srcName;
                        string? vftName = Str(it, "view_type_name");
                        int id = IntOf(it, "source_element_id");
                        if (string.IsNullOrWhiteSpace(srcName)) continue;
                        if (existingViews.Contains(targetName))
                        { rows.Add(Row(srcName, "exists", null, "view-naam '" + targetName + "' bestaat al in target")); continue; }
                        // Unlike plans, these cannot fall back to defaults, because the crop box
                        // gives the placement.
                        if (srcDoc == null || id == 0)
                        { rows.Add(Row(srcName, "error", null, "source_document + source_element_id vereist voor source-coord plaatsing")); continue; }
                        var srcView = ResolveSourceView(id, srcDoc);
                        if (srcView == null) { rows.Add(Row(srcName, "error", null, $"bron-view id {id} niet gevonden in source")); continue; }
                        // The new view uses the source crop box's transform and extents unchanged,
                        // so it lands at the same coordinates in the target as in the source.
                        BoundingBoxXYZ? box = CloneBox(srcView.CropBox);
                        if (box == null) { rows.Add(Row(srcName, "error", null, "bron-view heeft geen CropBox (geen geometrie om op te plaatsen)")); continue; }
                        ViewFamilyType? vft = PickVft(vfFamily, vftName);
                        if (vft is null) { rows.Add(Row(srcName, "error", null, $"geen ViewFamilyType voor {vfFamily}")); continue; }
                        crossItems.Add((srcName, targetName, vft, box, id, isDetail));
                        // The name is recorded at queue time; the defaults step later finds the
                        // view again by this name.
                        fragmentNames.Add(targetName);
                        any = true;
                    }

                // Drafting views: element-copy gebeurt na de transaction (cross-doc
                // paste = eigen between-doc transactie in Revit).
                var draftingItems = new List<(string SrcName, ViewFamilyType Vft, View SrcView, List<ElementId> Ids)>();
                // Drafting views are named after source_name and filled with copies of the source
                // view's own elements.
                foreach (JsonElement it in drafting)
                {
                    string srcName = Str(it, "source_name");
                    string? vftName = Str(it, "view_type_name");
                    int id = IntOf(it, "source_element_id");
                    if (string.IsNullOrWhiteSpace(srcName)) continue;
                    // Drafting entries have no target_name, so the existence check uses
                    // source_name.
                    if (existingViews.Contains(srcName))
                    { rows.Add(Row(srcName, "exists", null, "view-naam bestaat al in target")); continue; }
                    if (srcDoc == null || id == 0)
                    { rows.Add(Row(srcName, "error", null, "source_document + source_element_id vereist voor drafting-copy")); continue; }
                    var srcView = ResolveSourceView(id, srcDoc);
                    if (srcView == null) { rows.Add(Row(srcName, "error", null, $"bron-view id {id} niet gevonden in source")); continue; }
                    ViewFamilyType? vft = PickVft(ViewFamily.Drafting, vftName);
                    if (vft is null) { rows.Add(Row(srcName, "error", null, "geen Drafting ViewFamilyType")); continue; }
                    // Alle niet-type-elementen op de view (lijnen, tags, details).
                    var elIds = new FilteredElementCollector(srcDoc, srcView.Id)
                        .WhereElementIsNotElementType().ToElementIds().ToList();
                    // The element ids are collected now, from the source document, and pasted
                    // after the main transaction commits.
                    draftingItems.Add((srcName, vft, srcView, elIds));
                    any = true;
                }

                // Elevations: de geneste view zit aan een ElevationMarker in target
                // (marker.CreateElevation op een host-FloorPlan in target). Geen
                // host-view in target → error + skip.
                ElementId elevHostViewId = ElementId.InvalidElementId;
                // The host plan is looked up only when elevations were requested.
                if (elevations.Count > 0)
                {
                    // The first non-template floor plan with a level hosts every elevation marker
                    // in this request.
                    ViewPlan? host = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                        .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.FloorPlan && v.GenLevel != null);
                    if (host != null) elevHostViewId = host.Id;
                }
                var elevItems = new List<(string SrcName, string TargetName, ViewFamilyType Vft, XYZ Origin, int Scale, XYZ? SrcDir, int SrcId)>();
                // The index grows only for queued elevations, so markers are spaced by queue
                // position: the third queued one sits at (20, 0, 0).
                int elevIndex = 0;
                foreach (JsonElement it in elevations)
                {
                    string srcName = Str(it, "source_name");
                    string targetName = Str(it, "target_name");
                    if (string.IsNullOrWhiteSpace(targetName)) targetName = srcName;
                    string? vftName = Str(it, "view_type_name");
                    int id = IntOf(it, "source_element_id");
                    if (string.IsNullOrWhiteSpace(srcName)) continue;
                    if (existingViews.Contains(targetName))
                    { rows.Add(Row(srcName, "exists", null, "view-naam '" + targetName + "' bestaat al in target")); continue; }
                    // Every elevation is rejected when the target has no suitable floor plan.
                    if (elevHostViewId == ElementId.InvalidElementId)
                    { rows.Add(Row(srcName, "error", null, "geen host-FloorPlan in target om elevation-marker in te plaatsen")); continue; }
                    ViewFamilyType? vft = PickVft(ViewFamily.Elevation, vftName);
                    if (vft is null) { rows.Add(Row(srcName, "error", null, "geen Elevation ViewFamilyType")); continue; }
                    // The source view is optional here: with no source document or id 0 the item
                    // is still queued, with scale 100 and no direction to match.
                    var srcView = ResolveSourceView(id, srcDoc);
                    int srcScale = 100; XYZ? srcDir = null;
                    // Failing reads of Scale or ViewDirection are ignored and keep those defaults.
                    if (srcView != null) { try { srcScale = srcView.Scale; } catch { } try { srcDir = srcView.ViewDirection; } catch { } }
                    // Markers are spread 10 units apart along X from the origin so they do not
                    // coincide.
                    XYZ elevOrigin = new(elevIndex * 10.0, 0, 0);
                    elevItems.Add((srcName, targetName, vft, elevOrigin, srcScale, srcDir, id));
                    fragmentNames.Add(targetName);
                    elevIndex++;
                    any = true;
                }

                // A dry run changes nothing; its would_create rows come after the rejection rows
                // already collected.
                if (dryRun)
                {
                    foreach (var (srcName, _, vft, lvl, _) in planItems)
                        rows.Add(Row(srcName, "would_create", lvl.Name, null));
                    foreach (var (srcName, _, scheme, lvl, _) in areaItems)
                        rows.Add(Row(srcName, "would_create", lvl.Name, "scheme=" + scheme.Name));
                    foreach (var (srcName, _, _) in threedItems)
                        rows.Add(Row(srcName, "would_create", null, null));
                    foreach (var (srcName, _, _, _, _, isDetail) in crossItems)
                        rows.Add(Row(srcName, "would_create", null, isDetail ? "detail" : "section"));
                    foreach (var (srcName, _, _, ids) in draftingItems)
                        rows.Add(Row(srcName, "would_create", null, $"drafting, {ids.Count} elementen te kopieren"));
                    foreach (var (srcName, _, _, _, _, srcDir, _) in elevItems)
                        rows.Add(Row(srcName, "would_create", null, srcDir != null ? "elevation (richting uit bron)" : "elevation (geen bron-richting)"));
                    // A single summary row reports how many distinct views would get the fragment
                    // defaults.
                    if (fragmentNames.Count > 0)
                        rows.Add(Row("(view-defaults)", "would_set_defaults", null, $"{fragmentNames.Distinct().Count()} sections/details/elevations: crop+annotation+farclip uit"));
                    // saved_document is null because nothing was saved.
                    return Summary(dryRun, saveFirst, target, null, rows);
                }

                // Echte creatie.
                string? savedDoc = null;
                // save_first is skipped when validation queued nothing.
                if (saveFirst && any)
                {
                    // savedDoc records the title only after a successful save.
                    try { doc.Save(); savedDoc = doc.Title; }
                    catch (Exception ex)
                    {
                        // A failed pre-save marks every queued item save_failed and returns before
                        // anything is created.
                        foreach (var (srcName, _, _, l, _) in planItems) rows.Add(Row(srcName, "save_failed", null, ex.Message));
                        foreach (var (srcName, _, _, l, _) in areaItems) rows.Add(Row(srcName, "save_failed", null, ex.Message));
                        foreach (var (srcName, _, _) in threedItems) rows.Add(Row(srcName, "save_failed", null, ex.Message));
                        foreach (var (srcName, _, _, _, _, _) in crossItems) rows.Add(Row(srcName, "save_failed", null, ex.Message));
                        foreach (var (srcName, _, _, _) in draftingItems) rows.Add(Row(srcName, "save_failed", null, ex.Message));
                        foreach (var (srcName, _, _, _, _, _, _) in elevItems) rows.Add(Row(srcName, "save_failed", null, ex.Message));
                        return Summary(dryRun, saveFirst, target, savedDoc, rows);
                    }
                }
                // All kinds except drafting are created in this one transaction; a failed item
                // only adds a row, and the transaction still commits the others.
                using (Transaction tx = new(doc, "NLRS create views"))
                {
                    tx.Start();
                    foreach (var (srcName, targetName, vft, lvl, srcId) in planItems)
                    {
                        try
                        {
                            // Revit gives the new plan its own default name, which is replaced
                            // next.
                            var vp = ViewPlan.Create(doc, vft.Id, lvl.Id);
                            // Naam NA creatie: Create kiest zelf 'VFT_Level'.
                            try { vp.Name = targetName; }
                            catch (Exception ex) { rows.Add(Row(srcName, "created_name_failed", lvl.Name, $"aangemaakt maar naam '{targetName}' mislukt: {ex.Message}")); continue; }
                            var row = Row(srcName, "created", lvl.Name, null);
                            // Parameters are copied only after renaming succeeded; after a failed
                            // rename the view stays under Revit's name and gets no copied
                            // parameters.
                            row["copied_params"] = CopyParamsTo(srcId, vp, ref copyParams, doc, srcDoc);
                            rows.Add(row);
                        }
                        catch (Exception ex) { rows.Add(Row(srcName, "error", lvl.Name, ex.Message)); }
                    }
                    foreach (var (srcName, targetName, scheme, lvl, srcId) in areaItems)
                    {
                        try
                        {
                            // The area plan is created in the matched target scheme on the target
                            // level.
                            var ap = ViewPlan.CreateAreaPlan(doc, scheme.Id, lvl.Id);
                            try { ap.Name = targetName; }
                            catch (Exception ex) { rows.Add(Row(srcName, "created_name_failed", lvl.Name, $"aangemaakt maar naam '{targetName}' mislukt: {ex.Message}")); continue; }
                            var row = Row(srcName, "created", lvl.Name, null);
                            row["copied_params"] = CopyParamsTo(srcId, ap, ref copyParams, doc, srcDoc);
                            rows.Add(row);
                        }
                        catch (Exception ex) { rows.Add(Row(srcName, "error", lvl.Name, ex.Message)); }
                    }
                    foreach (var (srcName, vft, srcId) in threedItems)
                    {
                        try
                        {
                            // Creates a default isometric view; the source view's orientation is
                            // not transferred.
                            var v3 = View3D.CreateIsometric(doc, vft.Id);
                            try { v3.Name = srcName; }
                            catch (Exception ex) { rows.Add(Row(srcName, "created_name_failed", null, $"aangemaakt maar naam mislukt: {ex.Message}")); continue; }
                            var row = Row(srcName, "created", null, null);
                            row["copied_params"] = CopyParamsTo(srcId, v3, ref copyParams, doc, srcDoc);
                            rows.Add(row);
                        }
                        catch (Exception ex) { rows.Add(Row(srcName, "error", null, ex.Message)); }
                    }
                    foreach (var (srcName, targetName, vft, box, srcId, isDetail) in crossItems)
                    {
                        try
                        {
                            // The cloned source crop box gives the placement and extent of both
                            // sections and detail callouts.
                            var vs = isDetail ? ViewSection.CreateDetail(doc, vft.Id, box) : ViewSection.CreateSection(doc, vft.Id, box);
                            // Naam NA creatie: Revit kiest zelf 'Section N' / 'Callout N'.
                            try { vs.Name = targetName; }
                            catch (Exception ex) { rows.Add(Row(srcName, "created_name_failed", null, $"aangemaakt maar naam '{targetName}' mislukt: {ex.Message}")); continue; }
                            var row = Row(srcName, "created", null, isDetail ? "detail" : "section");
                            row["copied_params"] = CopyParamsTo(srcId, vs, ref copyParams, doc, srcDoc);
                            rows.Add(row);
                        }
                        catch (Exception ex) { rows.Add(Row(srcName, "error", null, ex.Message)); }
                    }
                    foreach (var (srcName, targetName, vft, origin, scale, srcDir, srcId) in elevItems)
                    {
                        try
                        {
                            // Marker in target; geneste view zit aan de marker
                            // op index 0, met het host-FloorPlan als plan-view.
                            var marker = ElevationMarker.CreateElevationMarker(doc, vft.Id, origin, scale);
                            // The elevation view is created at index 0 of the new marker, with the
                            // host floor plan as its plan view.
                            var vsEv = marker.CreateElevation(doc, elevHostViewId, 0);
                            // Rotatie naar bron-oriëntatie: eerst target-native
                            // direction lezen, dan signed 2D-hoek bron vs. target,
                            // dan marker rond z-as draaien (rotatie is 2D-alleen).
                            if (srcDir != null)
                            {
                                try
                                {
                                    // Regenerate so that the new view's ViewDirection reflects the
                                    // marker that was just created.
                                    doc.Regenerate();
                                    XYZ tDir = vsEv.ViewDirection;
                                    // Both directions are flattened to XY, because the rotation
                                    // below is only about the vertical axis.
                                    XYZ tDir2 = new XYZ(tDir.X, tDir.Y, 0);
                                    XYZ sDir2 = new XYZ(srcDir.X, srcDir.Y, 0);
                                    // If either direction is close to vertical, there is no
                                    // horizontal angle to match and rotation is skipped.
                                    if (tDir2.GetLength() > 1e-6 && sDir2.GetLength() > 1e-6)
                                    {
                                        tDir2 = tDir2.Normalize(); sDir2 = sDir2.Normalize();
                                        // atan2(cross, dot) gives the signed angle from target to
                                        // source, counterclockwise about Z. For target (0,1) and
                                        // source (1,0), cross is -1 and dot is 0, so the angle is
                                        // -π/2, a clockwise quarter turn.
                                        double signedAngle = Math.Atan2(
                                            tDir2.X * sDir2.Y - tDir2.Y * sDir2.X,
                                            tDir2.X * sDir2.X + tDir2.Y * sDir2.Y);
                                        // Angles under 1e-4 radians are treated as already
                                        // aligned.
                                        if (Math.Abs(signedAngle) > 1e-4)
                                        {
                                            // The axis is vertical through the marker's own
                                            // origin, so the marker turns in place.
                                            var axis = Line.CreateBound(origin, origin + XYZ.BasisZ);
                                            // Rotating the marker turns the elevation view hosted
                                            // on it.
                                            ElementTransformUtils.RotateElement(doc, marker.Id, axis, signedAngle);
                                            doc.Regenerate();
                                        }
                                    }
                                }
                                catch { }
                            }
                            // Any error in the rotation block is swallowed above, leaving the
                            // marker unrotated; the view is still named and reported as created.
                            try { vsEv.Name = targetName; }
                            catch (Exception ex) { rows.Add(Row(srcName, "created_name_failed", null, $"aangemaakt maar naam '{targetName}' mislukt: {ex.Message}")); continue; }
                            var row = Row(srcName, "created", null, "elevation");
                            row["copied_params"] = CopyParamsTo(srcId, vsEv, ref copyParams, doc, srcDoc);
                            rows.Add(row);
                        }
                        catch (Exception ex) { rows.Add(Row(srcName, "error", null, ex.Message)); }
                    }

                    // Fase 5 — view-defaults na creatie voor sections/details/
                    // elevations: crop uit, crop onzichtbaar, annotation-crop
                    // uit, farclip uit.
                    if (fragmentNames.Count > 0)
                    {
                        // Regenerate before collecting views, so the new views are found under
                        // their new names.
                        doc.Regenerate();
                        // If several views share a name, the first one collected is kept.
                        var viewsByName = new Dictionary<string, Autodesk.Revit.DB.View>(StringComparer.Ordinal);
                        foreach (Autodesk.Revit.DB.View v in new FilteredElementCollector(doc)
                            .OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>())
                            if (!v.IsTemplate && !viewsByName.ContainsKey(v.Name)) viewsByName[v.Name] = v;
                        int touched = 0;
                        // Views are found by target name, so a view whose rename failed is not
                        // found, and touched counts only the views actually found.
                        foreach (string fname in fragmentNames.Distinct())
                            if (viewsByName.TryGetValue(fname, out var fv))
                            { ApplyNewViewDefaults(fv); touched++; }
                        rows.Add(Row("(view-defaults)", "defaults_applied", null, $"{touched} sections/details/elevations: crop+annotation+farclip uit"));
                    }
                    // Commits everything created so far, including the views of items that
                    // reported errors after creation.
                    tx.Commit();
                }

                // Drafting-copy apart (cross-doc paste = eigen actie).
                if (draftingItems.Count > 0)
                {
                    // When a pasted type name clashes, the target document's type is used instead
                    // of importing the source type.
                    var cpOpts = new CopyPasteOptions();
                    cpOpts.SetDuplicateTypeNamesHandler(new UseDestinationTypesHandler());
                    using Transaction tx = new(doc, "NLRS create drafting views");
                    tx.Start();
                    // Warnings raised during the paste are deleted by SwallowWarnings, and
                    // failures are cleared after a rollback.
                    var fails = tx.GetFailureHandlingOptions();
                    fails.SetFailuresPreprocessor(new SwallowWarnings());
                    fails.SetClearAfterRollback(true);
                    tx.SetFailureHandlingOptions(fails);
                    foreach (var (srcName, vft, srcView, ids) in draftingItems)
                    {
                        try
                        {
                            // Drafting views are created and named in the target before the source
                            // elements are pasted into them.
                            var vd = ViewDrafting.Create(doc, vft.Id);
                            try { vd.Name = srcName; }
                            catch (Exception ex) { rows.Add(Row(srcName, "created_name_failed", null, $"aangemaakt maar naam mislukt: {ex.Message}")); continue; }
                            int copied = 0;
                            if (ids.Count > 0)
                            {
                                try
                                {
                                    // Copies view-to-view across documents with the identity
                                    // transform, so the elements keep their positions from the
                                    // source view.
                                    var copiedIds = ElementTransformUtils.CopyElements(srcView, ids, vd, Transform.Identity, cpOpts);
                                    // A null result from the copy counts as zero elements copied.
                                    copied = copiedIds?.Count ?? 0;
                                }
                                catch (Exception ex) { rows.Add(Row(srcName, "created", null, $"view aangemaakt maar copy faalde: {ex.Message}")); continue; }
                            }
                            // A view with no source elements is still reported as created, with 0
                            // elements copied.
                            rows.Add(Row(srcName, "created", null, $"drafting, {copied} elementen gekopieerd"));
                        }
                        catch (Exception ex) { rows.Add(Row(srcName, "error", null, ex.Message)); }
                    }
                    // Commits the drafting views and their pasted elements.
                    tx.Commit();
                }

                string? savedAfter = null;
                // Saves afterwards only if at least one row is created or defaults_applied.
                if (saveAfter && !dryRun && rows.Any(r => (string)r["status"] == "created" || (string)r["status"] == "defaults_applied"))
                {
                    try { doc.Save(); savedAfter = doc.Title; }
                    catch (Exception ex) { savedAfter = "SAVE FAILED: " + ex.Message; }
                }
                // saved_after is added next to the Summary fields; it stays null when no save was
                // asked for or needed.
                var out2 = Summary(dryRun, saveFirst, target, savedDoc, rows);
                out2["saved_after"] = savedAfter;
                return out2;
            }, 590000);
            return new CommandResponse { Success = true, Data = result };
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message, so errors wrapped by the dispatcher report
            // their underlying cause.
            return new CommandResponse { Success = false, Error = "Failed: " + (ex.InnerException?.Message ?? ex.Message) };
        }
    }

    /// <summary>
    /// count covers every row, while errors counts only error, save_failed and created_name_failed.
    /// Rows such as skipped, defaults_applied and would_set_defaults appear only in count and
    /// results.
    /// </summary>
    private static Dictionary<string, object?> Summary(bool dryRun, bool saveFirst, string target, string? savedDoc, List<Dictionary<string, object?>> results)
        => new()
        {
            ["dry_run"] = dryRun,
            ["save_first"] = saveFirst,
            ["target_document"] = target,
            ["saved_document"] = savedDoc,
            ["count"] = results.Count,
            ["created"] = results.Count(r => (string)r["status"] == "created"),
            ["would_create"] = results.Count(r => (string)r["status"] == "would_create"),
            ["exists"] = results.Count(r => (string)r["status"] == "exists"),
            ["errors"] = results.Count(r => (string)r["status"] is "error" or "save_failed" or "created_name_failed"),
            ["results"] = results
        };

    /// <summary>
    /// The error field also carries plain notes, for example "detail" or "scheme=…", on successful
    /// rows.
    /// </summary>
    private static Dictionary<string, object?> Row(string name, string status, string? level, string? error)
        => new() { ["source_name"] = name, ["status"] = status, ["target_level"] = level, ["error"] = error };

    /// <summary>
    /// Non-object array elements are dropped, and a missing key or non-array value gives an empty
    /// list.
    /// </summary>
    private static List<JsonElement> ParseArray(Dictionary<string, JsonElement>? p, string key)
    {
        var list = new List<JsonElement>();
        if (p != null && p.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.Array)
            foreach (var it in el.EnumerateArray())
                if (it.ValueKind == JsonValueKind.Object) list.Add(it);
        return list;
    }

    /// <summary>
    /// A missing or non-string property gives "", which callers treat as blank.
    /// </summary>
    private static string Str(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// A missing or non-number property gives 0, which downstream code reads as no source element.
    /// GetInt32 throws for numbers such as 1.5 or values beyond int range.
    /// </summary>
    private static int IntOf(JsonElement o, string key)
        => o.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    /// <summary>
    /// Returns the default unless the value is a JSON true or false.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement>? p, string key, bool dflt)
        => p != null && p.TryGetValue(key, out var el) && (el.ValueKind == JsonValueKind.True || el.ValueKind == JsonValueKind.False)
            ? el.GetBoolean() : dflt;
    /// <summary>
    /// Blank strings become null, so callers need to check for null only.
    /// </summary>
    private static string? GetString(Dictionary<string, JsonElement>? p, string key)
        => p != null && p.TryGetValue(key, out var el) && el.ValueKind == JsonValueKind.String
            ? (string.IsNullOrWhiteSpace(el.GetString()) ? null : el.GetString()) : null;

    // Parameter op naam: 'Phase' en 'Discipline' eerst via BuiltInParameter,
    // anders LookupParameter.
    internal static Parameter? ResolveParameter(Element el, string name)
    {
        // For Phase and Discipline the built-in parameter is tried first; if the element does not
        // have it, the lookup falls back to LookupParameter by display name.
        if (name == "Phase")
        {
            var p = el.get_Parameter(BuiltInParameter.VIEW_PHASE);
            if (p != null) return p;
        }
        if (name == "Discipline")
        {
            var p = el.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE);
            if (p != null) return p;
        }
        return el.LookupParameter(name);
    }

    /// <summary>
    /// The return value counts only a successful CropBoxActive change, so it is 0 or 1. Each
    /// setting is tried separately, so one failure does not stop the others.
    /// </summary>
    internal static int ApplyNewViewDefaults(Autodesk.Revit.DB.View v)
    {
        int c = 0;
        // Crop eerst uitzetten, daarna de crop-region verbergen.
        try { v.CropBoxActive = false; c++; } catch { }
        try { v.CropBoxVisible = false; } catch { }
        // Annotation-crop uit.
        try
        {
            // Setting 0 turns the annotation crop off; a missing or read-only parameter is left as
            // it is.
            var p = v.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
            if (p != null && !p.IsReadOnly) { p.Set(0); }
        }
        catch { }
        // Far clipping uit.
        try
        {
            // Setting 0 turns far clipping off, with the same missing and read-only skip.
            var p = v.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING);
            if (p != null && !p.IsReadOnly) { p.Set(0); }
        }
        catch { }
        return c;
    }

    /// <summary>
    /// Returns null when there is no source document, when the id is 0, or when the element is not
    /// a View.
    /// </summary>
    private static View? ResolveSourceView(int elementId, Document? srcDoc)
        => srcDoc == null || elementId == 0 ? null : srcDoc.GetElement(new ElementId((long)elementId)) as View;

    /// <summary>
    /// Builds a new box from the source's Transform, Min and Max; a null crop box stays null and
    /// leads to an error row in the caller.
    /// </summary>
    internal static BoundingBoxXYZ? CloneBox(BoundingBoxXYZ? src)
    {
        if (src == null) return null;
        return new BoundingBoxXYZ { Transform = src.Transform, Min = src.Min, Max = src.Max };
    }

    /// <summary>
    /// Cross-doc-paste-handler: kies altijd het bestemmings-type bij naam-
    /// conflicten.
    /// </summary>
    private sealed class UseDestinationTypesHandler : IDuplicateTypeNamesHandler
    {
        /// <summary>
        /// Returning UseDestinationTypes keeps the target's existing types when the paste hits a
        /// type name that already exists.
        /// </summary>
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            => DuplicateTypeAction.UseDestinationTypes;
    }

    /// <summary>Verwijdert warnings tijdens de cross-doc-paste.</summary>
    private sealed class SwallowWarnings : IFailuresPreprocessor
    {
        /// <summary>
        /// Only warnings are deleted; errors are left in place and processing continues, so Revit
        /// still handles any real failure.
        /// </summary>
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            foreach (var fm in fa.GetFailureMessages())
                if (fm.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(fm);
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>
    /// Returns the names of the parameters actually set. It returns an empty list when there is no
    /// source document, no copy_params, id 0, or when the source element is not a View.
    /// </summary>
    private static List<string> CopyParamsTo(int srcId, Autodesk.Revit.DB.View dst, ref List<string> copyParams, Document? tgtDoc, Document? srcDoc)
    {
        var copied = new List<string>();
        if (srcDoc == null || copyParams.Count == 0 || srcId == 0) return copied;
        if (srcDoc.GetElement(new ElementId((long)srcId)) is not Autodesk.Revit.DB.View src) return copied;
        foreach (var name in copyParams)
        {
            try
            {
                var ps = ResolveParameter(src, name);
                var pd = ResolveParameter(dst, name);
                if (ps == null || pd == null || pd.IsReadOnly) continue;
                // Source parameters without a value are skipped, so an empty source never clears a
                // value in the target.
                if (!ps.HasValue) continue;
                // Values are copied by storage type; other storage types are skipped and not
                // reported.
                switch (ps.StorageType)
                {
                    case StorageType.String: pd.Set(ps.AsString() ?? ""); copied.Add(name); break;
                    case StorageType.Integer: pd.Set(ps.AsInteger()); copied.Add(name); break;
                    case StorageType.Double: pd.Set(ps.AsDouble()); copied.Add(name); break;
                    case StorageType.ElementId:
                        // An element id cannot be used across documents, so the referenced element
                        // is matched in the target by class and name. For example, a source phase
                        // named "Phase 2" maps to the target phase named "Phase 2", and with no
                        // match the parameter is skipped.
                        var srcEl = srcDoc.GetElement(ps.AsElementId());
                        if (srcEl != null)
                        {
                            // The first target element of the same class with an equal name wins.
                            var match = new FilteredElementCollector(tgtDoc!).OfClass(srcEl.GetType())
                                .FirstOrDefault(e => e.Name == srcEl.Name);
                            if (match != null) { pd.Set(match.Id); copied.Add(name); }
                        }
                        break;
                }
            }
            catch { /* per-param best-effort */ }
        }
        // Per-parameter exceptions are swallowed, so the list holds only the parameters that were
        // set successfully.
        return copied;
    }
}
