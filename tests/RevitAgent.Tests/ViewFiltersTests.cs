/*
 * Tests the view-filter commands against a fresh OpenCopy of viewfilters-model.rvt: reading filter
 * rules, creating filters, repointing filter rules from one shared parameter to another, and
 * assigning filters to views. Most write tests first call a command with dry_run true and check
 * that nothing changed. They then repeat it with dry_run false and read the result back through
 * get_filter_rules, or straight from the document on the main thread. Small helpers flatten the
 * JSON results into strings, so a whole rule list is compared in one assertion.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>View filters on viewfilters-model.rvt: shared parameters NLRS_Fase (10), NLRS_Fase_v2 (11),
/// Brandwerendheid (12, integer), Isolatiedikte (13, length, walls only) and Brandwerendheid_v2 (14,
/// integer); filters "Fase nieuw"
/// (AND), "Sloop of brandwerend" (OR) and "Niet gesloopt" (inverse rule on NLRS_Fase).</summary>
[Collection("revit")]
public class ViewFiltersTests(RevitFixture f)
{
    /// <summary>
    /// Serializes the optional anonymous extra arguments into a JSON object, adds target_document,
    /// and returns only the filters array of get_filter_rules. With no extras, an empty object is
    /// sent, so every filter is listed.
    /// </summary>
    private JsonArray Filters(string title, object? more = null)
    {
        // Falling back to new { } keeps SerializeToNode from yielding null, so AsObject always has
        // an object to add keys to.
        var p = JsonSerializer.SerializeToNode(more ?? new { })!.AsObject();
        p["target_document"] = title;
        return f.Ok("get_filter_rules", p)["filters"]!.AsArray();
    }
    /// <summary>
    /// Single throws when no filter or more than one filter has exactly this name, so each lookup
    /// also asserts that the name is unique.
    /// </summary>
    private static JsonNode Named(JsonArray filters, string name) => filters.Single(x => x!["name"]!.GetValue<string>() == name)!;
    private static string[] Strs(JsonNode? a) => a!.AsArray().Select(x => x!.ToString()).ToArray();
    /// <summary>
    /// Each rule becomes param_name|evaluator|value|inverted. A boolean JsonNode prints as
    /// lowercase true or false, which is why the expected strings end in |false or |true.
    /// </summary>
    private static string[] Rules(JsonNode filter)
        => filter["rules"]!.AsArray().Select(r => $"{r!["param_name"]}|{r["evaluator"]}|{r["value"]}|{r["inverted"]}").ToArray();
    /// <summary>
    /// Runs work on the main thread through f.Host.OnMain with the open document whose Title equals
    /// title. Single throws if no document or several documents have that title.
    /// </summary>
    private T OnDoc<T>(string title, Func<Document, T> work)
        => f.Host.OnMain(app => work(app.Application.Documents.Cast<Document>().Single(d => d.Title == title)));

    [Fact]
    public void Get_filter_rules_lists_categories_logic_and_flat_rules_filtered_by_name_and_parameter()
    {
        var title = f.OpenCopy("viewfilters-model.rvt");
        // With no filter arguments, all three model filters come back, and parameters_referenced
        // reports 3 for NLRS_Fase.
        var data = f.Ok("get_filter_rules", new { target_document = title });
        Assert.Equal(3, data["filter_count"]!.GetValue<int>());
        Assert.Equal(3, data["parameters_referenced"]!["NLRS_Fase"]!.GetValue<int>());
        var all = data["filters"]!.AsArray();
        var and = Named(all, "Fase nieuw");
        Assert.Equal(50, and["element_id"]!.GetValue<int>());
        Assert.Equal(new[] { "Walls", "Doors" }, Strs(and["categories"]));
        Assert.Equal("and", and["logic"]!.GetValue<string>());
        // Rules come back in stored order. The second rule is on a built-in parameter, so its name
        // is reported as Comments.
        Assert.Equal(new[] { "NLRS_Fase|FilterStringEquals|Nieuw|false", "Comments|FilterStringContains|buiten|false" }, Rules(and));
        // A shared parameter reports param_id as a JSON number (10), while the built-in one is
        // read as the string -1010106. GetValue<string> would throw on a number, so the two kinds
        // really carry different JSON types.
        Assert.Equal(10, and["rules"]![0]!["param_id"]!.GetValue<int>());
        Assert.Equal("-1010106", and["rules"]![1]!["param_id"]!.GetValue<string>());
        Assert.Equal("or", Named(all, "Sloop of brandwerend")["logic"]!.GetValue<string>());
        // The inverse filter's single rule keeps its equals evaluator; only inverted is true.
        Assert.Equal(new[] { "NLRS_Fase|FilterStringEquals|Sloop|true" }, Rules(Named(all, "Niet gesloopt")));

        // name_contains matches without regard to case, since FASE finds Fase nieuw. param_name
        // does too: lowercase brandwerendheid finds only the OR filter.
        Assert.Equal(new[] { "Fase nieuw" }, Filters(title, new { name_contains = "FASE" }).Select(x => x!["name"]!.ToString()));
        Assert.Equal(new[] { "Sloop of brandwerend" }, Filters(title, new { param_name = "brandwerendheid" }).Select(x => x!["name"]!.ToString()));
    }

    [Fact]
    public void Create_filter_plans_first_then_creates_and_and_or_filters_that_read_back_as_stored()
    {
        var title = f.OpenCopy("viewfilters-model.rvt");
        // One request builder serves both passes, so the dry run and the real run plan the same
        // three filters. Op niveau leaves out logic and the Isolatiedikte rule leaves out
        // evaluator, so both rely on defaults.
        object Req(bool dry) => new
        {
            target_document = title, dry_run = dry,
            filters = new object[]
            {
                new { name = "Brand en fase", logic = "and", categories = new[] { "Walls", "Doors" }, rules = new object[]
                {
                    new { param_name = "Brandwerendheid", evaluator = "FilterNumericGreater", value = 30 },
                    new { param_name = "NLRS_Fase", evaluator = "FilterStringBeginsWith", value = "Sl", inverted = true },
                } },
                new { name = "Dik of opmerking", logic = "or", categories = new[] { "Walls" }, rules = new object[]
                {
                    new { param_name = "Isolatiedikte", value = 0.328 },
                    new { param_name = "ALL_MODEL_INSTANCE_COMMENTS", evaluator = "FilterStringEndsWith", value = "wand" },
                } },
                new { name = "Op niveau", categories = new[] { "Walls" }, rules = new[] { new { param_name = "WALL_BASE_CONSTRAINT", rule_type = "FilterElementIdRule", value = 2 } } },
            },
        };
        // The dry run reports would_create 3, yet the model still holds only its three original
        // filters.
        var plan = f.Ok("create_filter", Req(true));
        Assert.Equal(3, plan["would_create"]!.GetValue<int>());
        Assert.Equal(3, Filters(title).Count);

        // The real run creates all three, and each result carries a positive element id.
        var made = f.Ok("create_filter", Req(false));
        Assert.Equal(3, made["created"]!.GetValue<int>());
        Assert.All(made["results"]!.AsArray(), r => Assert.True(r!["element_id"]!.GetValue<int>() > 0));
        var all = Filters(title);
        var and = Named(all, "Brand en fase");
        Assert.Equal("and: Walls, Doors", $"{and["logic"]}: {string.Join(", ", Strs(and["categories"]))}");
        // The value 30 on the integer parameter is stored as a FilterIntegerRule. The inverted
        // begins-with rule reads back with inverted true.
        Assert.Equal(new[] { "Brandwerendheid|FilterNumericGreater|30|false", "NLRS_Fase|FilterStringBeginsWith|Sl|true" }, Rules(and));
        Assert.Equal("FilterIntegerRule", and["rules"]![0]!["rule_type"]!.ToString());
        var or = Named(all, "Dik of opmerking");
        Assert.Equal("or", or["logic"]!.ToString());
        // With no evaluator given, the rule defaults to FilterNumericEquals, and the length
        // parameter gets a FilterDoubleRule whose 0.328 reads back unchanged.
        // ALL_MODEL_INSTANCE_COMMENTS resolves to the parameter reported as Comments.
        Assert.Equal(new[] { "Isolatiedikte|FilterNumericEquals|0.328|false", "Comments|FilterStringEndsWith|wand|false" }, Rules(or));
        Assert.Equal("FilterDoubleRule", or["rules"]![0]!["rule_type"]!.ToString());
        // rule_type forces an element-id rule, and its value 2 reads back with the default equals
        // evaluator.
        var byLevel = Named(all, "Op niveau")["rules"]![0]!;
        Assert.Equal("FilterElementIdRule|FilterNumericEquals|2", $"{byLevel["rule_type"]}|{byLevel["evaluator"]}|{byLevel["value"]}");
    }

    [Fact]
    public void Create_filter_with_All_takes_the_categories_its_rule_parameters_are_on_or_every_bound_category()
    {
        var title = f.OpenCopy("viewfilters-model.rvt");
        // All, * and all are each accepted as the category wildcard, whatever the case. The
        // wildcard resolves per filter from its rule parameters, or to every bound category when
        // the filter has no rules.
        f.Ok("create_filter", new
        {
            target_document = title, dry_run = false, filters = new object[]
            {
                new { name = "Dik", categories = new[] { "All" }, rules = new[] { new { param_name = "Isolatiedikte", value = 0.328 } } },
                new { name = "Opmerking", categories = new[] { "*" }, rules = new[] { new { param_name = "-1010106", evaluator = "FilterStringContains", value = "x" } } },
                new { name = "Alles", categories = new[] { "all" } },
            },
        });
        var all = Filters(title);
        // Isolatiedikte applies to walls only, so the wildcard narrows to Walls.
        Assert.Equal(new[] { "Walls" }, Strs(Named(all, "Dik")["categories"]));
        // The rule parameter is given by its numeric id as a string. The wildcard becomes the
        // three categories it applies to, in this order.
        Assert.Equal(new[] { "Walls", "Floors", "Doors" }, Strs(Named(all, "Opmerking")["categories"]));
        var everything = Named(all, "Alles");
        Assert.Contains("Levels", Strs(everything["categories"]));
        Assert.Contains("Windows", Strs(everything["categories"]));
        // With no rules, the filter takes every bound category, including Levels and Windows, and
        // has rule_count 0.
        Assert.Equal(0, everything["rule_count"]!.GetValue<int>());
    }

    [Fact]
    public void Create_filter_skips_a_taken_name_an_unknown_parameter_and_unknown_categories()
    {
        var title = f.OpenCopy("viewfilters-model.rvt");
        // Each filter fails a different check. The name matches Fase nieuw apart from case, the
        // parameter does not exist, and the category does not exist.
        var data = f.Ok("create_filter", new
        {
            target_document = title, dry_run = false, filters = new object[]
            {
                new { name = "fase NIEUW", categories = new[] { "Walls" } },
                new { name = "Onbekend", categories = new[] { "Walls" }, rules = new[] { new { param_name = "Bestaat_niet", value = "a" } } },
                new { name = "Geen categorie", categories = new[] { "Bestaat niet" } },
            },
        });
        Assert.Equal(3, data["skipped"]!.GetValue<int>());
        // Reasons are read by position, so this relies on results keeping the request order.
        var reasons = data["results"]!.AsArray().Select(r => r!["reason"]!.ToString()).ToArray();
        Assert.Equal("bestaat al in target", reasons[0]);
        Assert.StartsWith("parameter 'Bestaat_niet' niet gevonden", reasons[1]);
        Assert.Equal("onbekende categorie 'Bestaat niet'", reasons[2]);
        // Skipped filters add nothing, so the model still has only its three.
        Assert.Equal(3, Filters(title).Count);
    }

    [Fact]
    public void Repoint_filter_parameter_plans_first_then_rebuilds_rules_with_their_evaluator_on_the_target_and_deletes_the_source()
    {
        var title = f.OpenCopy("viewfilters-model.rvt");
        // Elements 51 and 52 are deleted and Brand groter is added; after this, the real run below
        // expects exactly two affected filters.
        f.Ok("delete_elements", new { target_document = title, dry_run = false, element_ids = new[] { 51, 52 } });
        // A numeric greater-than rule on the integer parameter gives the second mapping a rule to
        // rebuild.
        f.Ok("create_filter", new { target_document = title, dry_run = false, filters = new[] { new { name = "Brand groter", categories = new[] { "Walls" },
            rules = new[] { new { param_name = "Brandwerendheid", evaluator = "FilterNumericGreater", value = 30 } } } } });
        // delete_source true asks for both source parameters to be removed after repointing. The
        // same request serves the dry run and the real run.
        object Req(bool dry) => new { target_document = title, dry_run = dry, delete_source = true, mappings = new[] { new { source = "NLRS_Fase", target = "NLRS_Fase_v2" }, new { source = "Brandwerendheid", target = "Brandwerendheid_v2" } } };
        var plan = f.Ok("repoint_filter_parameter", Req(true));
        Assert.Equal("would_repoint", plan["results"]![0]!["status"]!.ToString());
        // After the dry run, the rule still points at NLRS_Fase.
        Assert.Equal("NLRS_Fase", Named(Filters(title), "Fase nieuw")["rules"]![0]!["param_name"]!.ToString());

        var done = f.Ok("repoint_filter_parameter", Req(false));
        Assert.Equal(2, done["filters_affected"]!.GetValue<int>());
        // Both source parameters are deleted and listed in mapping order.
        Assert.Equal(new[] { "NLRS_Fase", "Brandwerendheid" }, Strs(done["source_params_deleted"]));
        var rules = Named(Filters(title), "Fase nieuw")["rules"]!.AsArray();
        // The rebuilt rule points at parameter id 11 and keeps its value Nieuw. The Comments rule
        // in the same AND filter is left as it was.
        Assert.Equal((11, "NLRS_Fase_v2", "Nieuw"), (rules[0]!["param_id"]!.GetValue<int>(), rules[0]!["param_name"]!.ToString(), rules[0]!["value"]!.ToString()));
        Assert.Equal("Comments", rules[1]!["param_name"]!.ToString());
        // The evaluator, the value 30 and the non-inverted flag all survive the rebuild on the
        // integer target.
        Assert.Equal(new[] { "Brandwerendheid_v2|FilterNumericGreater|30|false" }, Rules(Named(Filters(title), "Brand groter")));
        // GetElement now returns null for id 10, so the NLRS_Fase parameter element is gone.
        Assert.Null(OnDoc(title, d => d.GetElement(new ElementId(10L))));
    }

    [Fact]
    public void Repoint_filter_parameter_leaves_or_filters_and_inverse_rules_for_manual_work_keeps_their_source_and_reports_unknown_sources()
    {
        var title = f.OpenCopy("viewfilters-model.rvt");
        // Runs for real against the unchanged model, where the OR filter and the inverse filter
        // still use NLRS_Fase. One mapping has a source that does not exist.
        var data = f.Ok("repoint_filter_parameter", new
        {
            target_document = title, dry_run = false, delete_source = true,
            mappings = new[] { new { source = "NLRS_Fase", target = "NLRS_Fase_v2" }, new { source = "Bestaat_niet", target = "NLRS_Fase_v2" } },
        });
        // An unresolved source is reported in resolve_errors, not as a result row.
        Assert.Equal(new[] { "source 'Bestaat_niet' not found as shared parameter" }, Strs(data["resolve_errors"]));
        var skipped = data["results"]!.AsArray().Where(r => r!["status"]!.ToString() == "skipped").ToDictionary(r => r!["filter"]!.ToString(), r => r!["reason"]!.ToString());
        // Skipped results are keyed by filter name, and each of the two filters gets its own
        // manual-work reason.
        Assert.Equal("complex structure (OR/nested) — manual", skipped["Sloop of brandwerend"]);
        Assert.Equal("inverse rule on source param — manual", skipped["Niet gesloopt"]);
        // Because skipped filters keep using NLRS_Fase, nothing is deleted despite delete_source.
        // A pseudo result named (delete NLRS_Fase) reports delete_skipped, and element 10 stays.
        Assert.Empty(data["source_params_deleted"]!.AsArray());
        Assert.Equal("delete_skipped", data["results"]!.AsArray().Single(r => r!["filter"]!.ToString() == "(delete NLRS_Fase)")!["status"]!.ToString());
        Assert.NotNull(OnDoc(title, d => d.GetElement(new ElementId(10L))));
        var all = Filters(title);
        Assert.Equal("NLRS_Fase", Named(all, "Sloop of brandwerend")["rules"]![0]!["param_name"]!.ToString());
        Assert.Equal("NLRS_Fase", Named(all, "Niet gesloopt")["rules"]![0]!["param_name"]!.ToString());

        // When no mapping resolves, the command returns status no_op_no_mappings_resolved; dry_run
        // and delete_source are left out of this request.
        var none = f.Ok("repoint_filter_parameter", new { target_document = title, mappings = new[] { new { source = "Bestaat_niet", target = "NLRS_Fase" } } });
        Assert.Equal("no_op_no_mappings_resolved", none["status"]!.ToString());
    }

    [Fact]
    public void Assign_view_filter_plans_first_then_adds_filters_with_visibility_and_overrides_to_views_and_templates()
    {
        var title = f.OpenCopy("viewfilters-model.rvt");
        // The four assignments cover: overrides with one unknown cut pattern name, a hidden filter
        // on a view named in different case, an unknown view, and a view given by id with an
        // unknown filter.
        object Req(bool dry) => new
        {
            target_document = title, dry_run = dry, assignments = new object[]
            {
                new { view_name = "00 Begane grond", filter_name = "Fase nieuw", overrides = new
                {
                    surface_fg_pattern = "<Solid fill>", surface_fg_color = "#FF0000", cut_fg_pattern = "Bestaat niet",
                    line_color = "#00AA00", line_weight = 5, halftone = true, surface_transparency = 40,
                } },
                new { view_name = "plattegrond 1:100", filter_name = "Niet gesloopt", visible = false },
                new { view_name = "Bestaat niet", filter_name = "Fase nieuw" },
                new { view_id = "21", filter_name = "Geen filter" },
            },
        };
        // Flattens each result to view:status:reason. A missing reason prints as empty text, so
        // successful rows end in a colon.
        string[] Statuses(JsonNode d) => d["results"]!.AsArray().Select(r => $"{r!["view"]}:{r["status"]}:{r["reason"]}").ToArray();
        var plan = f.Ok("assign_view_filter", Req(true));
        // The lowercase request comes back under the stored name Plattegrond 1:100, so view names
        // match regardless of case. The view given by id is reported by that id.
        Assert.Equal(new[] { "00 Begane grond:would_assign:", "Plattegrond 1:100:would_assign:", "Bestaat niet:skipped:view niet gevonden",
            "21:skipped:filter niet gevonden in target" }, Statuses(plan));
        // The dry run adds no filter to view 20.
        Assert.Equal(0, OnDoc(title, d => ((View)d.GetElement(new ElementId(20L))).GetFilters().Count));

        // Only the two valid assignments are applied.
        Assert.Equal(2, f.Ok("assign_view_filter", Req(false))["assigned"]!.GetValue<int>());
        // View 20 lists only filter 50 and shows it, while template 22 hides filter 52.
        Assert.Equal(("50", true, false), OnDoc(title, d =>
        {
            var plan0 = (View)d.GetElement(new ElementId(20L));
            var template = (View)d.GetElement(new ElementId(22L));
            return (string.Join(",", plan0.GetFilters()), plan0.GetFilterVisibility(new ElementId(50L)), template.GetFilterVisibility(new ElementId(52L)));
        }));
        // The overrides are checked in the saved file, which is parsed as JSON; saving first makes
        // the file hold the new state.
        OnDoc(title, d => { d.Save(); return 0; });
        var saved = JsonNode.Parse(File.ReadAllText(OnDoc(title, d => d.PathName)))!["elements"]!.AsArray().Single(e => e!["id"]!.GetValue<long>() == 20)!;
        var ov = saved["appliedFilters"]![0]!["overrides"]!;
        // The unknown cut pattern is stored as -1 while the other overrides apply. #FF0000 gives
        // red 255, #00AA00 gives green 170 (0xAA), and weight 5, halftone and transparency 40 are
        // kept.
        Assert.Equal((30, -1, 255, 170, 5, true, 40), (ov["surfaceForegroundPatternId"]!.GetValue<int>(), ov["cutForegroundPatternId"]!.GetValue<int>(),
            ov["surfaceForegroundPatternColor"]!["Red"]!.GetValue<int>(), ov["projectionLineColor"]!["Green"]!.GetValue<int>(),
            ov["projectionLineWeight"]!.GetValue<int>(), ov["halftone"]!.GetValue<bool>(), ov["surfaceTransparency"]!.GetValue<int>()));
    }

    [Fact]
    public void Assign_view_filter_again_on_a_view_that_has_the_filter_only_changes_its_visibility()
    {
        var title = f.OpenCopy("viewfilters-model.rvt");
        // The requests differ only in visible, so the second call targets a view that already
        // carries Fase nieuw.
        object Req(bool visible) => new { target_document = title, dry_run = false, assignments = new[] { new { view_name = "00 Begane grond", filter_name = "Fase nieuw", visible } } };
        f.Ok("assign_view_filter", Req(true));
        var again = f.Ok("assign_view_filter", Req(false));
        // The repeat still reports assigned. The view holds one filter, now hidden, so no
        // duplicate was added.
        Assert.Equal("assigned", again["results"]![0]!["status"]!.ToString());
        Assert.Equal((1, false), OnDoc(title, d =>
        {
            var v = (View)d.GetElement(new ElementId(20L));
            return (v.GetFilters().Count, v.GetFilterVisibility(new ElementId(50L)));
        }));
    }
}
