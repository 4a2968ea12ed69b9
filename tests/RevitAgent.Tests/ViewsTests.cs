/*
 * Tests the view commands against copies of a source model and a target model. The commands cover
 * relinking view-type default templates, assigning templates by mirroring or explicitly, reading
 * the view structure, setting view properties, creating views of many kinds from the source, and
 * building per-level IFC export 3D views. Most tests call a command with dry_run true, check that
 * nothing changed, then run it for real. They read the outcome back through get_view_structure or
 * straight from a View on the main thread.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>Views on views-bron.rvt (source: types with default templates, views with templates (3D one leaves the phase filter free), a section,
/// detail, drafting view with two elements, an east elevation, area plan) and views-doel.rvt (target: three
/// levels, template "Plattegrond 1:50" (20) that leaves discipline to its views, "3D Coördinatie" that is a
/// floor plan template, views 40-45, a sheet with 40, pipes and fixtures on two levels, a wall).</summary>
[Collection("revit")]
public class ViewsTests(RevitFixture f)
{
    /// <summary>
    /// Joins the chosen keys of each result with |. A missing key gives an empty segment, which is
    /// why rows such as would_link end in a bar.
    /// </summary>
    private static string[] Rows(JsonNode data, params string[] keys)
        => data["results"]!.AsArray().Select(r => string.Join("|", keys.Select(k => r![k]?.ToString()))).ToArray();
    /// <summary>
    /// Fetches the whole view structure and picks the single view with exactly this name; Single
    /// throws on none or duplicates.
    /// </summary>
    private JsonNode View(string title, string name)
        => f.Ok("get_view_structure", new { target_document = title })["views"]!.AsArray().Single(v => v!["name"]!.ToString() == name)!;
    /// <summary>
    /// Finds the document by title and the View element by exact name with a collector, then runs
    /// work on the main thread via f.Host.OnMain.
    /// </summary>
    private T OnView<T>(string title, string name, Func<Autodesk.Revit.DB.View, T> work) => f.Host.OnMain(app =>
        work(new FilteredElementCollector(app.Application.Documents.Cast<Document>().Single(d => d.Title == title))
            .OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>().Single(v => v.Name == name)));

    [Fact]
    public void Relink_type_templates_plans_first_then_links_by_template_name_and_skips_missing_or_unfitting_templates()
    {
        string src = f.OpenCopy("views-bron.rvt"), dst = f.OpenCopy("views-doel.rvt");
        object Req(bool dry) => new { source_document = src, target_document = dst, dry_run = dry };
        // Plattegrond can be linked, the 3D template does not fit its type, and the template for
        // Doorsnede is missing from the target.
        Assert.Equal(new[] { "Plattegrond|would_link|", "3D|skipped|template not valid for this type", "Doorsnede|skipped|template not found in target" },
            Rows(f.Ok("relink_type_templates", Req(true)), "type", "status", "reason"));
        // The first real run links one type. An identical second run then reports it as
        // already_linked, so repeating changes nothing.
        Assert.Equal(1, f.Ok("relink_type_templates", Req(false))["linked"]!.GetValue<int>());
        Assert.Equal(1, f.Ok("relink_type_templates", Req(false))["already_linked"]!.GetValue<int>());
        var types = f.Ok("get_view_structure", new { target_document = dst })["types"]!.AsArray();
        Assert.Equal("Plattegrond 1:50", types.Single(t => t!["name"]!.ToString() == "Plattegrond")!["default_template"]!.ToString());
    }

    [Fact]
    public void Assign_view_template_mirrors_the_source_skips_views_with_a_template_only_when_unset_and_refuses_one_that_does_not_fit()
    {
        string src = f.OpenCopy("views-bron.rvt"), dst = f.OpenCopy("views-doel.rvt");
        // Mirrors templates from same-named source views, limited to floor plans and 3D views.
        // only_unset decides whether views that already have a template are skipped.
        object Req(bool dry, bool onlyUnset) => new { target_document = dst, source_document = src, view_types = new[] { "FloorPlan", "ThreeD" }, only_unset = onlyUnset, dry_run = dry };
        // With only_unset, 01 Verdieping is skipped for already having a template, and 02 Dak has
        // no matching source view with a template.
        Assert.Equal(new[] { "00 Begane grond|would_assign|", "01 Verdieping|skipped|view already has a template (only_unset)",
            "3D Installaties|would_assign|", "02 Dak|skipped|no same-named source view with a template" },
            Rows(f.Ok("assign_view_template", Req(true, true)), "view", "status", "reason"));

        var done = f.Ok("assign_view_template", Req(false, false));
        // Without only_unset, 01 Verdieping reports already, and 3D Installaties fails with an
        // error and keeps no template.
        Assert.Equal(new[] { "00 Begane grond|assigned", "01 Verdieping|already", "3D Installaties|error", "02 Dak|skipped" }, Rows(done, "view", "status"));
        Assert.Contains("not valid as a view template", done["results"]![2]!["error"]!.ToString());
        var plan = View(dst, "00 Begane grond");
        // The applied template brings scale 50 and phase filter Toon nieuw, and the phase-filter
        // parameter becomes read-only on the view.
        Assert.Equal(("Plattegrond 1:50", 50, "Toon nieuw", true), (plan["view_template"]!.ToString(), plan["scale"]!.GetValue<int>(),
            plan["phase_filter"]!.ToString(), OnView(dst, "00 Begane grond", v => v.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER).IsReadOnly)));
        Assert.Null(View(dst, "3D Installaties")["view_template"]);
    }

    [Fact]
    public void Assign_view_template_explicit_takes_view_ids_and_names_and_reports_unknown_views_and_templates()
    {
        var dst = f.OpenCopy("views-doel.rvt");
        // Explicit mode accepts views by name or by id, and reports each unresolved view or
        // template as skipped.
        var done = f.Ok("assign_view_template", new
        {
            target_document = dst, mode = "explicit", dry_run = false, assignments = new object[]
            {
                new { view_name = "02 Dak", template_name = "Plattegrond 1:50" }, new { view_id = 42, template_name = "3D IFC" },
                new { view_name = "Bestaat niet", template_name = "3D IFC" }, new { view_name = "00 Begane grond", template_name = "Onbekend" },
            },
        });
        Assert.Equal(new[] { "02 Dak|assigned|", "42|assigned|", "Bestaat niet|skipped|view not found", "00 Begane grond|skipped|template not found in target" },
            Rows(done, "view", "status", "reason"));
        // Id 42 is 3D Installaties, which now has 3D IFC as its template and a detail level of
        // Fine.
        Assert.Equal(("3D IFC", "Fine"), (View(dst, "3D Installaties")["view_template"]!.ToString(), View(dst, "3D Installaties")["detail_level"]!.ToString()));
        // Explicit mode without assignments fails outright; Send is used so that the false success
        // flag can be read.
        Assert.False(f.Send("assign_view_template", new { target_document = dst, mode = "explicit" })["success"]!.GetValue<bool>());
    }

    [Fact]
    public void Get_view_structure_lists_templates_types_schemes_and_views_with_their_properties()
    {
        var dst = f.OpenCopy("views-doel.rvt");
        var data = f.Ok("get_view_structure", new { target_document = dst });
        // The target holds 3 templates, 7 view types and 1 area scheme.
        Assert.Equal((3, 7, 1), (data["template_count"]!.GetValue<int>(), data["type_count"]!.GetValue<int>(), data["scheme_count"]!.GetValue<int>()));
        var tpl = data["templates"]!.AsArray().Single(t => t!["name"]!.ToString() == "Plattegrond 1:50")!;
        // The template's discipline comes back as the text 4, not as a name.
        Assert.Equal((50, "Medium", "Toon nieuw", true, "4"), (tpl["scale"]!.GetValue<int>(), tpl["detail_level"]!.ToString(),
            tpl["phase_filter"]!.ToString(), tpl["vg_model"]!.GetValue<bool>(), tpl["discipline"]!.ToString()));
        var views = data["views"]!.AsArray();
        // Views are listed in this exact order.
        Assert.Equal(new[] { "00 Begane grond", "01 Verdieping", "3D Installaties", "Bruto 01", "Doorsnede A", "02 Dak", "Plattegronden" },
            views.Select(v => v!["name"]!.ToString()));
        var plan = views[1]!;
        Assert.Equal(("FloorPlan", "Plattegrond", "01 Verdieping", "Plattegrond 1:50", "Nieuw", false), (plan["view_type"]!.ToString(),
            plan["view_type_name"]!.ToString(), plan["associated_level"]!.ToString(), plan["view_template"]!.ToString(), plan["phase"]!.ToString(), plan["on_sheet"]!.GetValue<bool>()));
        // The first view is on a sheet, while 01 Verdieping is not.
        Assert.True(views[0]!["on_sheet"]!.GetValue<bool>());
        Assert.Equal("Bruto", views[3]!["area_scheme"]!.ToString());
        var src = f.OpenCopy("views-bron.rvt");
        // In the source, the 3D view's template leaves the phase filter free, while the template
        // of 01 Verdieping controls it.
        Assert.Equal((false, true), (View(src, "3D Installaties")["phase_filter_controlled"]!.GetValue<bool>(), View(src, "01 Verdieping")["phase_filter_controlled"]!.GetValue<bool>()));
    }

    [Fact]
    public void Set_view_property_plans_first_then_sets_each_property_and_refuses_what_the_template_controls()
    {
        var dst = f.OpenCopy("views-doel.rvt");
        // The first edit sets nine properties at once, and the second touches properties its
        // template may control. The third addresses a section by id, and the fourth names a
        // missing view.
        object Req(bool dry) => new
        {
            target_document = dst, dry_run = dry, edits = new object[]
            {
                new { view_name = "00 Begane grond", scale = 20, detail_level = "fine", discipline = "mechanical", transparency = 30, crop_active = true,
                      crop_visible = true, phase = "Bestaand", phase_filter = "Toon alles", far_clip_active = true },
                new { view_name = "01 Verdieping", scale = 20, discipline = "plumbing", phase_filter = "Toon alles" },
                new { view_id = "44", far_clip_active = false },
                new { view_name = "Bestaat niet", scale = 20 },
            },
        };
        // The view given as id 44 is reported by its name, Doorsnede A.
        Assert.Equal(new[] { "00 Begane grond|would_update", "01 Verdieping|would_update", "Doorsnede A|would_update", "Bestaat niet|skipped" },
            Rows(f.Ok("set_view_property", Req(true)), "view", "status"));
        // The dry run leaves the scale at 100.
        Assert.Equal(100, View(dst, "00 Begane grond")["scale"]!.GetValue<int>());

        var done = f.Ok("set_view_property", Req(false))["results"]!.AsArray();
        // On the plan, only far_clip_active fails, and the values checked below are applied.
        Assert.Equal(new[] { "far_clip_active=True: far-clip niet ondersteund" }, done[0]!["failed"]!.AsArray().Select(x => x!.ToString()));
        // On 01 Verdieping, only discipline is applied and the other two edits fail, so its scale
        // stays 50 and its phase filter stays Toon nieuw.
        Assert.Equal(new[] { "discipline=plumbing" }, done[1]!["applied"]!.AsArray().Select(x => x!.ToString()));
        Assert.Equal(2, done[1]!["failed"]!.AsArray().Count);
        Assert.True(View(dst, "01 Verdieping")["phase_filter_controlled"]!.GetValue<bool>());
        var plan = View(dst, "00 Begane grond");
        Assert.Equal((20, "Fine", "4", "Bestaand", "Toon alles", true), (plan["scale"]!.GetValue<int>(), plan["detail_level"]!.ToString(),
            plan["discipline"]!.ToString(), plan["phase"]!.ToString(), plan["phase_filter"]!.ToString(), plan["crop_view"]!.GetValue<bool>()));
        // Transparency is read from the view display model. far_clip_active false leaves the
        // section's far-clipping parameter at 0.
        Assert.Equal((30, 50, "Toon nieuw", 0), (OnView(dst, "00 Begane grond", v => v.GetViewDisplayModel().Transparency), View(dst, "01 Verdieping")["scale"]!.GetValue<int>(),
            View(dst, "01 Verdieping")["phase_filter"]!.ToString(), OnView(dst, "Doorsnede A", v => v.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING).AsInteger())));
    }

    [Fact]
    public void Create_views_plans_first_then_creates_each_kind_with_copied_params_and_leaves_existing_views_untouched()
    {
        string src = f.OpenCopy("views-bron.rvt"), dst = f.OpenCopy("views-doel.rvt");
        // copy_params copies Discipline and Phase from each source view. Doorsnede A and 01
        // Verdieping already exist in the target, and the elevation's second entry targets the
        // existing name Doorsnede A.
        object Req(bool dry) => new
        {
            target_document = dst, source_document = src, dry_run = dry, copy_params = new[] { "Discipline", "Phase" },
            plans = new object[]
            {
                new { source_name = "00 Begane grond", target_name = "00 Installaties", view_type = "FloorPlan", target_level = "00 Begane grond", source_element_id = 40 },
                new { source_name = "01 Verdieping", view_type = "FloorPlan", target_level = "01 Verdieping" },
            },
            threed = new[] { new { source_name = "3D Leidingen" } },
            area_plans = new[] { new { source_name = "Bruto 00", target_level = "00 Begane grond", source_element_id = 43 } },
            sections = new object[] { new { source_name = "Doorsnede A", source_element_id = 44 }, new { source_name = "Doorsnede A", target_name = "Doorsnede B", source_element_id = 44 } },
            details = new[] { new { source_name = "Detail 1", source_element_id = 45 } },
            drafting = new[] { new { source_name = "Detail aansluiting", source_element_id = 46 } },
            elevations = new[] { new { source_name = "Aanzicht Oost", target_name = "Aanzicht Oost", source_element_id = 47 }, new { source_name = "Aanzicht Oost", target_name = "Doorsnede A", source_element_id = 47 } },
        };
        // Seven views are new, and three requests hit existing names: 01 Verdieping and both
        // entries aimed at Doorsnede A.
        var plan = f.Ok("create_views", Req(true));
        Assert.Equal((7, 3), (plan["would_create"]!.GetValue<int>(), plan["exists"]!.GetValue<int>()));
        // The dry run's last row begins with a count of 3 for sections, details and elevations.
        Assert.StartsWith("3 sections/details/elevations", plan["results"]!.AsArray().Last()!["error"]!.ToString());

        var done = f.Ok("create_views", Req(false));
        Assert.Equal((7, 0), (done["created"]!.GetValue<int>(), done["errors"]!.GetValue<int>()));
        // The drafting view is created with the two source elements copied into it.
        Assert.Contains("drafting, 2 elementen gekopieerd", Rows(done, "error"));
        var made = View(dst, "00 Installaties");
        // The level comes from target_level, while discipline and phase are copied from the source
        // view.
        Assert.Equal(("00 Begane grond", "4", "Bestaand"), (made["associated_level"]!.ToString(), made["discipline"]!.ToString(), made["phase"]!.ToString()));
        Assert.Equal(("Bruto", "ThreeD", "Detail"), (View(dst, "Bruto 00")["area_scheme"]!.ToString(), View(dst, "3D Leidingen")["view_type"]!.ToString(), View(dst, "Detail 1")["view_type"]!.ToString()));
        // Doorsnede B is made with crop off, while the existing Doorsnede A keeps crop on.
        Assert.Equal((false, true), (View(dst, "Doorsnede B")["crop_view"]!.GetValue<bool>(), View(dst, "Doorsnede A")["crop_view"]!.GetValue<bool>()));
        // The new elevation looks along +X (rounded to six decimals) and has far clipping off.
        Assert.Equal((1.0, 0), OnView(dst, "Aanzicht Oost", v => (Math.Round(v.ViewDirection.X, 6), v.get_Parameter(BuiltInParameter.VIEWER_BOUND_FAR_CLIPPING).AsInteger())));
        // Lists the type names of elements collected in the drafting view. Elements whose type has
        // no name give null and are dropped by OfType<string>.
        Assert.Equal("2.5mm Arial", OnView(dst, "Detail aansluiting", v =>
            string.Join(",", new FilteredElementCollector(v.Document, v.Id).Select(e => v.Document.GetElement(e.GetTypeId())?.Name).OfType<string>())));
        // A third run creates nothing, because every target name now exists.
        Assert.Equal(0, f.Ok("create_views", Req(false))["created"]!.GetValue<int>());
    }

    [Fact]
    public void Create_ifc_export_views_makes_one_sectioned_3d_view_per_level_slice_skipping_empty_slices_and_hides_families()
    {
        var dst = f.OpenCopy("views-doel.rvt");
        // The lowercase douche still affects the family Douche, so family matching ignores case.
        object Req(bool dry) => new { target_document = dst, dry_run = dry, exclude_families = new[] { "douche" } };
        // One view is planned per level, named IFC_export plus the level name. The two lower
        // slices each count 2 elements, and the 02 Dak slice counts 0 and is skipped as
        // leeg_overgeslagen.
        Assert.Equal(new[] { "IFC_export_00 Begane grond|would_create|2", "IFC_export_01 Verdieping|would_create|2", "IFC_export_02 Dak|leeg_overgeslagen|0" },
            f.Ok("create_ifc_export_views", Req(true))["views"]!.AsArray().Select(v => $"{v!["view"]}|{v["status"]}|{v["elementen_zmidden"]}"));

        var done = f.Ok("create_ifc_export_views", Req(false));
        Assert.Equal(new[] { "created", "created", "leeg_overgeslagen" }, done["views"]!.AsArray().Select(v => v!["status"]!.ToString()));
        // One Douche element is hidden, and the two export views show element ids 80,82 and 81.
        Assert.Equal(1, done["families_geraakt"]!["Douche"]!.GetValue<int>());
        Assert.True(View(dst, "IFC_export_00 Begane grond")["section_box"]!.GetValue<bool>());
        Assert.Equal(("80,82", "81"), (OnView(dst, "IFC_export_00 Begane grond", Shown), OnView(dst, "IFC_export_01 Verdieping", Shown)));
        // Running again updates the existing view instead of making a new one.
        Assert.Equal("updated", f.Ok("create_ifc_export_views", Req(false))["views"]![0]!["status"]!.ToString());
        // With only an unknown category, the command returns an error instead of results.
        Assert.Equal("geen geldige categorieën",
            f.Ok("create_ifc_export_views", new { target_document = dst, categories = new[] { "OST_Bestaat_niet" } })["error"]!.ToString());

        // Lists, in collector order, the ids of non-type elements the view collector returns.
        static string Shown(Autodesk.Revit.DB.View v) => string.Join(",", new FilteredElementCollector(v.Document, v.Id).WhereElementIsNotElementType().Select(e => e.Id.Value));
    }
}
