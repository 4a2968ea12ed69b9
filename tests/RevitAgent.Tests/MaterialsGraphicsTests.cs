/*
 * Drives the material, asset, filled region and line style jobs through the fixture. Tests check
 * both the replies and the model itself, which is read through the Revit API on the host's main
 * thread for layers, material parameters and line styles. Each test opens its own copy of
 * materials-model.rvt, runs the dry run first and reads the model in between. This shows that a
 * dry run changes nothing and that a real run changes only the rows it reports. Most reads go back
 * through get_materials, so its field names tie many tests together.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>Materials and graphics on materials-model.rvt: materials Beton (50), Metselwerk (51),
/// Isolatie (52), Beton oud (53) and Staal (54); wall types 60 and 61 and floor type 62 with layers
/// whose LayerId is not their index; Kolom: 300x300 and its instance (75) use Beton oud through their
/// Material parameter, Ligger: HEA 200 uses Staal only in its geometry; filled region types Zwart vol and Arcering 45;
/// line styles Thin (3001), Medium (3002) and Wide Lines (3003).</summary>
[Collection("revit")]
public class MaterialsGraphicsTests(RevitFixture f)
{
    /// <summary>
    /// Runs the work on the host's main thread against the open document with this title. Single
    /// throws unless exactly one open document carries it.
    /// </summary>
    private T OnDoc<T>(string title, Func<Document, T> work)
        => f.Host.OnMain(app => work(app.Application.Documents.Cast<Document>().Single(d => d.Title == title)));
    /// <summary>
    /// A missing key becomes an empty string, so a column with gaps still lines up by position.
    /// ToString on a JSON string value gives its bare text.
    /// </summary>
    private static string[] Col(JsonNode list, string key) => list.AsArray().Select(x => x![key]?.ToString() ?? "").ToArray();
    private static string[] Strs(JsonNode? a) => a!.AsArray().Select(x => x!.ToString()).ToArray();
    /// <summary>
    /// Single fails the test if no entry, or more than one, has that name.
    /// </summary>
    private static JsonNode Named(JsonNode list, string key, string name) => list.AsArray().Single(x => x![key]!.ToString() == name)!;
    /// <summary>
    /// Passing null for contains lists every material, as the replace test does to see which
    /// materials remain.
    /// </summary>
    private JsonNode Materials(string title, string? contains = null)
        => f.Ok("get_materials", new { target_document = title, name_contains = contains })["materials"]!;

    [Fact]
    public void Get_materials_filters_case_insensitively_sorted_with_patterns_and_assets()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // The filter BETON matches Beton and Beton oud regardless of case, and they come back in
        // name order.
        Assert.Equal(new[] { "Beton", "Beton oud" }, Col(Materials(title, "BETON"), "name"));
        var beton = Materials(title, "beton")[0]!;
        // Joining six fields with bars lets one assertion cover them all. A field that is absent
        // shows up as an empty slot between two bars.
        Assert.Equal("Diagonal up|<Solid fill>|64,64,64|Concrete - Rough|Concrete|Concrete",
            $"{beton["surface_pattern"]}|{beton["cut_pattern"]}|{beton["cut_pattern_color"]}|{beton["appearance_asset"]}|{beton["thermal_asset"]}|{beton["structural_asset"]}");
    }

    [Fact]
    public void Create_material_previews_then_creates_and_refuses_a_taken_name()
    {
        var title = f.OpenCopy("materials-model.rvt");
        object Req(bool dry) => new { target_document = title, name = "Glas", dry_run = dry, material_class = "Glass", color = "#80C0FF",
            transparency = 150, surface_pattern = "Crosshatch", cut_pattern = "Zigzag", cut_pattern_color = "10,20,30" };
        var plan = f.Ok("create_material", Req(true));
        // The dry run plans the material but gives it no element id.
        Assert.Null(plan["material"]!["element_id"]);
        Assert.Empty(Materials(title, "Glas").AsArray());
        var made = f.Ok("create_material", Req(false));
        // The cut pattern Zigzag is not found as a fill pattern. The material is still created and
        // the miss is reported as a note.
        Assert.Equal(new[] { "cut_pattern: vulpatroon 'Zigzag' niet gevonden" }, made["notes"]!.AsArray().Select(n => n!.ToString()));
        var glas = Materials(title, "Glas")[0]!;
        // The colour #80C0FF comes back as 128,192,255 (0x80 is 128, 0xC0 is 192, 0xFF is 255).
        // The transparency of 150 that was sent comes back as 100, and the cut pattern is empty
        // because Zigzag was not found.
        Assert.Equal("Glass|128,192,255|100|Crosshatch||10,20,30",
            $"{glas["material_class"]}|{glas["color"]}|{glas["transparency"]}|{glas["surface_pattern"]}|{glas["cut_pattern"]}|{glas["cut_pattern_color"]}");
        // A second real create with the same name is refused, with the error carried inside the
        // f.Ok reply.
        Assert.Equal("materiaal 'Glas' bestaat al", f.Ok("create_material", Req(false))["error"]!.ToString());
    }

    [Fact]
    public void Duplicate_material_shares_the_appearance_asset_unless_asked_and_needs_a_known_source()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // Without duplicate_assets, the copy shares Beton's appearance asset.
        f.Ok("duplicate_material", new { target_document = title, source = "Beton", name = "Beton C20", dry_run = false });
        // With duplicate_assets true, the appearance asset is copied under the new material's
        // name, and a note reports it.
        var own = f.Ok("duplicate_material", new { target_document = title, source = "Beton", name = "Beton oud (2)", duplicate_assets = true, dry_run = false });
        Assert.Equal("appearance asset gedupliceerd als 'Beton oud (2)'", own["notes"]![0]!.ToString());
        Assert.Equal(new[] { "Concrete - Rough", "Beton oud (2)" }, new[] { "Beton C20", "Beton oud (2)" }.Select(n => Materials(title, n)[0]!["appearance_asset"]!.ToString()));
        // The thermal asset is shared, even by the copy that got its own appearance asset.
        Assert.Equal("Concrete", Materials(title, "Beton C20")[0]!["thermal_asset"]!.ToString());
        Assert.Equal("bronmateriaal 'Hout' niet gevonden", f.Ok("duplicate_material", new { target_document = title, source = "Hout", name = "X" })["error"]!.ToString());
    }

    [Fact]
    public void Set_material_class_lists_and_sets_by_name_or_id_after_a_dry_run_that_changes_nothing()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // Edits can name a material in any case or address it by element_id. Id 52 is Isolatie,
        // which lies outside the beton filter but is still edited.
        object Req(bool dry) => new { target_document = title, filter = "beton", dry_run = dry, edits = new object[]
        {
            new { name = "beton oud", material_class = "Concrete Old" }, new { element_id = 52, material_category = "Thermal" },
            new { name = "Beton", material_class = "Concrete" }, new { name = "Hout", material_class = "Wood" },
        } };
        var plan = f.Ok("set_material_class", Req(true));
        // filter only limits the listed materials; the results still cover all four edits.
        Assert.Equal(new[] { "Beton", "Beton oud" }, Col(plan["materials"]!, "name"));
        // Beton already has the class Concrete, so its row is unchanged; Hout is not in the model.
        Assert.Equal(new[] { "would_set", "would_set", "unchanged", "not_found" }, Col(plan["results"]!, "status"));
        // After the dry run, Beton oud still has the class Concrete.
        Assert.Equal("Concrete", Materials(title, "Beton oud")[0]!["material_class"]!.ToString());
        Assert.Equal(new[] { "set", "set", "unchanged", "not_found" }, Col(f.Ok("set_material_class", Req(false))["results"]!, "status"));
        // A request with no edits and no filter only lists, which shows the stored class and
        // category.
        var after = f.Ok("set_material_class", new { target_document = title })["materials"]!;
        Assert.Equal("Concrete Old|Thermal", $"{Named(after, "name", "Beton oud")["material_class"]}|{Named(after, "name", "Isolatie")["material_category"]}");
    }

    [Fact]
    public void Enum_material_parameters_gives_typed_parameters_and_asset_names()
    {
        var title = f.OpenCopy("materials-model.rvt");
        var beton = Named(f.Ok("enum_material_parameters", new { target_document = title })["materials"]!, "name", "Beton");
        Assert.Equal("Concrete - Rough|Concrete", $"{beton["appearance_asset"]}|{beton["thermal_asset"]}");
        var maker = Named(beton["params"]!, "name", "Manufacturer");
        // Each parameter reports its storage type with its value, here String with the text
        // Betonfabriek.
        Assert.Equal("String|Betonfabriek", $"{maker["storage_type"]}|{maker["value"]}");
    }

    [Fact]
    public void Enum_material_usage_counts_types_through_layers_parameters_and_geometry()
    {
        var title = f.OpenCopy("materials-model.rvt");
        var rows = f.Ok("enum_material_usage", new { target_document = title })["materials"]!;
        // Beton oud reaches the two wall types through their layers and the column type through
        // its Material parameter.
        Assert.Equal(new[] { "Buitenwand 300", "Binnenwand 100", "Kolom: 300x300" }, Strs(Named(rows, "name", "Beton oud")["type_names"]));
        // Staal appears only in the beam's geometry and is still counted.
        Assert.Equal(new[] { "Ligger: HEA 200" }, Strs(Named(rows, "name", "Staal")["type_names"]));
    }

    [Fact]
    public void Set_material_fill_pattern_previews_then_sets_and_reports_an_unknown_pattern_per_field()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // Each edit sets only the fields it names. Hout is not a material in this model.
        object Req(bool dry) => new { target_document = title, dry_run = dry, edits = new object[]
        {
            new { material_name = "Metselwerk", surface_fg_pattern = "Crosshatch", cut_bg_pattern = "<Solid fill>", cut_fg_color = "#FF0000" },
            new { material_name = "Isolatie", surface_fg_pattern = "Zigzag", cut_fg_pattern = "Diagonal up" },
            new { material_name = "Hout", cut_fg_pattern = "Diagonal up" },
        } };
        // Isolatie is still would_update, although one of its patterns is unknown; Hout is
        // skipped.
        Assert.Equal(new[] { "would_update", "would_update", "skipped" }, Col(f.Ok("set_material_fill_pattern", Req(true))["results"]!, "status"));
        // After the dry run, Metselwerk still has no surface pattern.
        Assert.Null(Materials(title, "Metselwerk")[0]!["surface_pattern"]);
        var done = f.Ok("set_material_fill_pattern", Req(false));
        // updated counts Isolatie too, even though one of its fields failed.
        Assert.Equal(2, done["updated"]!.GetValue<int>());
        // Failures are listed per field, in the form field name, then the message.
        Assert.Equal("surface_fg_pattern: patroon 'Zigzag' niet gevonden", done["results"]![1]!["failed"]![0]!.ToString());
        var m = Materials(title, "Metselwerk")[0]!;
        // cut_bg_pattern shows up in get_materials as cut_background_pattern, and #FF0000 reads
        // back as 255,0,0.
        Assert.Equal("Crosshatch|<Solid fill>|255,0,0", $"{m["surface_pattern"]}|{m["cut_background_pattern"]}|{m["cut_pattern_color"]}");
        // Isolatie's cut pattern was set even though its surface pattern failed.
        Assert.Equal("Diagonal up", Materials(title, "Isolatie")[0]!["cut_pattern"]!.ToString());
    }

    [Fact]
    public void Replace_material_repoints_layers_and_parameters_deletes_the_source_and_keeps_an_unreachable_one()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // Each row covers one outcome: delete after moving the usages, keep a source still used in
        // geometry, unknown source, and id 52 whose name is Isolatie, not the expected Isolatie 2.
        object Req(bool dry) => new { target_document = title, dry_run = dry, replacements = new object[]
        {
            new { source_name = "beton oud", target_name = "Beton" }, new { source_name = "Staal", target_name = "Beton" },
            new { source_name = "Hout", target_name = "Beton" }, new { source_id = 52, expected_name = "Isolatie 2", target_name = "Beton" },
        } };
        // Lists the material id of every layer of wall types 60 and 61, in layer order, separated
        // by a slash.
        string Layers() => OnDoc(title, d => string.Join(" / ", new[] { 60, 61 }.Select(i =>
            string.Join(",", ((HostObjAttributes)d.GetElement(new ElementId(i))).GetCompoundStructure().GetLayers().Select(l => l.MaterialId.Value)))));
        var plan = f.Ok("replace_material", Req(true));
        // Staal is only in the beam geometry, which the job cannot repoint, so it would be kept.
        Assert.Equal(new[] { "would_replace_and_delete", "would_replace_keep_source", "source_not_found", "stale_skip" }, Col(plan["results"]!, "status"));
        // After the dry run, both wall types still hold 53, which is Beton oud.
        Assert.Equal("51,52,53 / 52,53", Layers());

        var done = f.Ok("replace_material", Req(false))["results"]!;
        // Two compound layers held 53, one in each wall type, and two Material parameters pointed
        // at it; all four move to Beton.
        Assert.Equal("replaced_and_deleted|2|2", $"{done[0]!["status"]}|{done[0]!["reassigned_compound"]}|{done[0]!["reassigned_params"]}");
        // unreachable_names lists the types whose use of Staal could not be moved, which is why
        // Staal is kept.
        Assert.Equal("replaced_kept_source|Ligger: HEA 200", $"{done[1]!["status"]}|{done[1]!["unreachable_names"]![0]}");
        Assert.Equal("51,52,50 / 52,50", Layers());
        // Elements 71 and 75 now point at 50 through the material parameter.
        Assert.Equal((50L, 50L), OnDoc(title, d => (d.GetElement(new ElementId(71)).get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).AsElementId().Value,
            d.GetElement(new ElementId(75)).get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).AsElementId().Value)));
        // Beton oud is gone, Staal stays, and the names come back sorted.
        Assert.Equal(new[] { "Beton", "Isolatie", "Metselwerk", "Staal" }, Col(Materials(title), "name"));

        // A chain: Metselwerk is the next row's source and this row's target, so it stays.
        var chain = f.Ok("replace_material", new { target_document = title, dry_run = false, replacements = new[]
            { new { source_name = "Isolatie", target_name = "Metselwerk" }, new { source_name = "Metselwerk", target_name = "Beton" } } })["results"]!;
        // The second row keeps Metselwerk because the first row made it a target.
        Assert.Equal(new[] { "replaced_and_deleted", "replaced_kept_source" }, Col(chain, "status"));
        // Wall type 60 went from 51,52,50 to 50,51,50. The layer that already held 51 moved to
        // Beton, while the layer moved from 52 onto Metselwerk kept 51, so each row acted on the
        // usages its source had before the request. Type 61 went from 52,50 to 51,50 in the same
        // way.
        Assert.Equal("50,51,50 / 51,50", Layers());
        // Isolatie is deleted and Metselwerk remains.
        Assert.Equal(new[] { "Beton", "Metselwerk", "Staal" }, Col(Materials(title), "name"));
    }

    [Fact]
    public void Asset_rename_dedupes_case_insensitively_and_refuses_a_taken_name()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // Five edits come in. The second names the same asset as the first, differing only in
        // case, and is dropped.
        var rows = f.Ok("asset_rename", new { target_document = title, dry_run = false, edits = new object[]
        {
            new { kind = "appearance", current_name = "Brick - Red", new_name = "Baksteen" },
            new { kind = "APPEARANCE", current_name = "brick - red", new_name = "Dubbel" },
            new { kind = "thermal", current_name = "Concrete", new_name = "Beton thermisch" },
            new { kind = "appearance", current_name = "Concrete - Rough", new_name = "Baksteen" },
            new { kind = "structural", current_name = "Hout", new_name = "X" },
        } })["results"]!;
        // Only four rows come back. The fourth edit asks for Baksteen, which the first edit has
        // just given to another appearance asset, so it ends in error.
        Assert.Equal(new[] { "renamed", "renamed", "error", "not_found" }, Col(rows, "status"));
        var beton = Materials(title, "Beton")[0]!;
        // Renaming the thermal asset Concrete leaves the structural asset of the same name
        // untouched, because the rename applies only to the named kind.
        Assert.Equal("Beton thermisch|Concrete", $"{beton["thermal_asset"]}|{beton["structural_asset"]}");
        // The first of the duplicate edits is the one that took effect.
        Assert.Equal("Baksteen", Materials(title, "Metselwerk")[0]!["appearance_asset"]!.ToString());
    }

    [Fact]
    public void Asset_swap_previews_then_points_the_asked_slot_at_an_asset_of_that_kind()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // The material can be named in any case or given by id (54 is Staal).
        object Req(bool dry) => new { target_document = title, dry_run = dry, edits = new object[]
        {
            new { material_name = "isolatie", kind = "thermal", target_asset = "Brick" }, new { material_id = 54, kind = "appearance", target_asset = "Brick - Red" },
            new { material_name = "Staal", kind = "structural", target_asset = "Brick" }, new { material_name = "Hout", kind = "thermal", target_asset = "Brick" },
        } };
        // Brick is found as a thermal asset but not as a structural one, so the Staal row fails on
        // its target.
        Assert.Equal(new[] { "would_swap", "would_swap", "target_asset_not_found", "material_not_found" }, Col(f.Ok("asset_swap", Req(true))["results"]!, "status"));
        // After the dry run, Isolatie still has no thermal asset.
        Assert.Null(Materials(title, "Isolatie")[0]!["thermal_asset"]);
        f.Ok("asset_swap", Req(false));
        Assert.Equal("Brick|Brick - Red", $"{Materials(title, "Isolatie")[0]!["thermal_asset"]}|{Materials(title, "Staal")[0]!["appearance_asset"]}");
    }

    [Fact]
    public void Filled_region_types_are_listed_and_created_from_the_first_one_skipping_taken_names_and_unknown_patterns()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // zwart VOL matches the existing Zwart vol despite the case difference. Zigzag is not a
        // known pattern. Grijs gives its colour without a leading #.
        object Req(bool dry) => new { target_document = title, dry_run = dry, types = new object[]
        {
            new { name = "Rood", fg_pattern = "Crosshatch", bg_pattern = "<Solid fill>", fg_color = "#FF0000", is_masking = true },
            new { name = "zwart VOL" }, new { name = "Fout", fg_pattern = "Zigzag" }, new { name = "Grijs", fg_color = "808080" },
        } };
        Assert.Equal(new[] { "would_create", "skipped", "skipped", "would_create" }, Col(f.Ok("create_filled_region_type", Req(true))["results"]!, "status"));
        // Only Rood and Grijs are created; the two rows skipped in the dry run are skipped here as
        // well.
        Assert.Equal(2, f.Ok("create_filled_region_type", Req(false))["created"]!.GetValue<int>());
        var types = f.Ok("query_filled_region_types", new { target_document = title })["filled_region_types"]!;
        // Existing types come first, then the new ones in request order.
        Assert.Equal(new[] { "Zwart vol", "Arcering 45", "Rood", "Grijs" }, Col(types, "name"));
        string Row(JsonNode t) => $"{t["fg_pattern"]}|{t["bg_pattern"]}|{t["fg_color"]}|{t["is_masking"]}";
        // fg_color reads back as hex without #.
        Assert.Equal("Crosshatch|<Solid fill>|FF0000|true", Row(types[2]!));
        // Grijs names no patterns yet has <Solid fill> as foreground, taken over from the first
        // type, Zwart vol.
        Assert.Equal("<Solid fill>||808080|false", Row(types[3]!));
    }

    [Fact]
    public void Set_line_style_graphics_sets_weight_colour_and_pattern_skipping_stale_and_bad_fields()
    {
        var title = f.OpenCopy("materials-model.rvt");
        // The expected name Thin Lines matches category 3001 exactly. The third row is stale
        // because category 3002 is Medium Lines and the comparison here is case-sensitive. The
        // fourth row's weight 20 and red 300 make it fail, and 9999 is not a category.
        object Req(bool dry) => new { target_document = title, dry_run = dry, edits = new object[]
        {
            new { category_id = 3001, expected_name = "Thin Lines", line_weight = 2, line_color = "0,0,255", line_pattern = "dot" },
            new { category_id = 3003, line_pattern = "Solid" }, new { category_id = 3002, expected_name = "Medium lines", line_weight = 4 },
            new { category_id = 3002, line_weight = 20, line_color = "300,0,0" }, new { category_id = 9999, line_weight = 1 },
        } };
        // Reads each style's projection weight, the blue channel of its colour and its line
        // pattern id.
        string Lines() => OnDoc(title, d => string.Join(" / ", new[] { 3001, 3002, 3003 }.Select(i => Category.GetCategory(d, new ElementId(i))).Select(c =>
            $"{c.GetLineWeight(GraphicsStyleType.Projection)},{c.LineColor.Blue},{c.GetLinePatternId(GraphicsStyleType.Projection).Value}")));
        Assert.Equal(new[] { "would_set", "would_set", "stale", "failed", "not_found" }, Col(f.Ok("set_line_style_graphics", Req(true))["results"]!, "status"));
        // The dry run left all three styles as they were.
        Assert.Equal("1,0,-1 / 3,0,-1 / 5,0,20", Lines());
        var done = f.Ok("set_line_style_graphics", Req(false));
        // set and failed count rows; the stale and not-found rows are in neither.
        Assert.Equal("2|1", $"{done["set"]}|{done["failed"]}");
        // Category 3001 now has weight 2, blue 255 and pattern 21 from dot. The Solid edit changed
        // 3003's pattern from 20 to -1, and 3002 is unchanged because both of its rows were
        // refused.
        Assert.Equal("2,255,21 / 3,0,-1 / 5,0,-1", Lines());
    }
}
