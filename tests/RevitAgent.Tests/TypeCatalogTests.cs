/*
 * Tests the type catalog commands list_types, query_elements and element_detail against a copy of
 * one model. Query and Detail send requests for that copy's title through the server.
 * AssertQueries checks each pattern twice: the first type id's rows through the server, and every
 * type id's rows straight from that pattern's handler class on the main thread. Both sides are
 * rendered by Rows into the same "id name" string. The pattern tests A to G each cover one handler
 * class and then spot-check query fields and detail output for single elements.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using RevitAgent.Addin;
using Xunit;

namespace RevitAgent.Tests;

[Collection("revit")]
public class TypeCatalogTests(RevitFixture f)
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test opens its own copy; the
    /// returned title is used as target_document.
    /// </summary>
    private readonly string doc = f.OpenCopy("typecatalogus-model.rvt");

    private JsonNode Query(string typeId, string? parentCategoryFilter = null)
        => f.Ok("query_elements", new { target_document = doc, type_id = typeId, parent_category_filter = parentCategoryFilter });

    private JsonNode Detail(string typeId, long id) => f.Ok("element_detail", new { target_document = doc, type_id = typeId, element_id = id });

    /// <summary>
    /// Adds " (pattern X)" to a row only when its pattern differs from the expected one, so wrong
    /// routing shows up in the string diff: (1101, "Dash", "A") checked against "B" gives "1101
    /// Dash (pattern A)".
    /// </summary>
    private static string Rows(IEnumerable<(object? id, object? name, object? pattern)> rows, string pattern)
        => string.Join(", ", rows.Select(r => $"{r.id} {r.name}" + ($"{r.pattern}" == pattern ? "" : $" (pattern {r.pattern})")));

    /// <summary>The pattern's routing: its first type id through the server; then each type id's
    /// query on the main thread, as "id name" joined by ", ".</summary>
    private void AssertQueries(string pattern, Func<string, Document, IEnumerable<IDictionary<string, object>>> query, params (string typeId, string elements)[] cases)
    {
        // Only the first case goes through the server; the other cases are checked only through
        // the direct handler call below.
        var routed = Query(cases[0].typeId)["elements"]!.AsArray().Select(r => ((object?)r!["element_id"], (object?)r["name"], (object?)r["pattern"]));
        Assert.Equal(cases[0].elements, Rows(routed, pattern));
        var got = f.Host.OnMain(app =>
        {
            // The handler needs the Document itself, so it is found on the main thread by the same
            // title the server requests use.
            var d = app.Application.Documents.Cast<Document>().First(x => x.Title == doc);
            return cases.Select(c => Rows(query(c.typeId, d).Select(r => (r["element_id"], r["name"], r["pattern"])), pattern)).ToList();
        });
        Assert.Equal(cases.Select(c => c.elements), got);
    }

    [Fact]
    public void List_types_gives_the_whole_catalog_or_one_pattern()
    {
        // The full catalog has 80 entries; pattern G has 14, the same number as the cases in the
        // Pattern G test.
        Assert.Equal(80, f.Ok("list_types")["count"]!.GetValue<int>());
        var g = f.Ok("list_types", new { pattern = "G" });
        Assert.Equal(14, g["type_ids"]!.AsArray().Count);
        Assert.All(g["types"]!.AsArray(), t => Assert.Equal("G", t!["Pattern"]!.GetValue<string>()));
    }

    [Fact]
    public void Query_elements_lists_one_type_and_refuses_an_unknown_type_or_document()
    {
        // The count of 2 matches the two phases, 1001 and 1002, listed in the Pattern A test.
        Assert.Equal(2, Query("phases")["count"]!.GetValue<int>());
        Assert.Contains("Onbekend type_id 'wall_typ'", f.Send("query_elements", new { target_document = doc, type_id = "wall_typ" })["error"]!.GetValue<string>());
        Assert.Contains("Geen open model", f.Send("query_elements", new { target_document = "Nope", type_id = "phases" })["error"]!.GetValue<string>());
        // rebar_types gets past the type_id check, but the query is then refused with an error
        // that names Pattern-B.
        Assert.Contains("Unknown Pattern-B type: rebar_types", f.Send("query_elements", new { target_document = doc, type_id = "rebar_types" })["error"]!.GetValue<string>());
    }

    [Fact]
    public void Element_detail_gives_stub_metadata_properties_and_relationships_or_the_handlers_error()
    {
        // The template's first applied filter is the name of view filter 1160 from the Pattern B
        // list.
        var d = Detail("view_templates", 1150);
        Assert.Equal("Architectural Plan", d["stub"]!["name"]!.GetValue<string>());
        Assert.Equal("Walls and floors", d["properties"]!["applied_filters"]![0]!.GetValue<string>());
        string Error(string typeId, long id) => f.Send("element_detail", new { target_document = doc, type_id = typeId, element_id = id })["error"]!.GetValue<string>();
        // Handler errors come back as the whole error text: a missing element, an unimplemented
        // detail and a query-only type.
        Assert.Equal("WallType 1200 not found", Error("wall_type", 1200));
        Assert.Equal("Pattern A detail for phases not yet implemented", Error("phases", 1001));
        Assert.StartsWith("project_parameter is query-only", Error("project_parameter", 1702));
    }

    [Fact]
    public void Pattern_A_object_styles_line_styles_phases_worksets_and_base_points()
    {
        AssertQueries("A", (t, d) => PatternA_Handlers.Query(t, d),
            ("line_styles", "3001 Thin Lines, 3002 Wide Lines"),
            ("phases", "1001 Existing, 1002 New Construction"),
            ("worksets", "1 Shared Levels and Grids, 2 Workset1"),
            ("project_base_point", "1010 Project Base Point"),
            ("survey_point", "1011 Survey Point"));
        // The OST_Lines filter narrows the rows to line subcategories; without a filter, the Lines
        // category itself is also listed.
        var lines = Query("object_styles", "OST_Lines")["elements"]!;
        Assert.Equal("255,0,0 Dash", $"{lines[1]!["line_color"]} {lines[1]!["line_pattern"]}");
        Assert.Contains(Query("object_styles")["elements"]!.AsArray(), c => c!["name"]!.GetValue<string>() == "Lines");
        Assert.Equal(5, Detail("line_styles", 3002)["properties"]!["line_weight_projection"]!.GetValue<int>());
        var pbp = Detail("project_base_point", 1010)["properties"]!;
        Assert.Equal("3048 10000 90", $"{pbp["position_x_mm"]} {pbp["east_west_mm"]} {pbp["angle_to_north_deg"]}");
    }

    [Fact]
    public void Pattern_B_graphics_phase_filters_text_dimension_and_view_types_filters_materials()
    {
        AssertQueries("B", (t, d) => PatternB_Handlers.Query(t, d),
            ("phase_filters", "1020 Show All, 1021 Show New"),
            ("line_patterns", "1101 Dash, 1102 Dot"),
            ("fill_patterns", "1110 <Solid fill>, 1111 Diagonal up"),
            ("text_note_types", "1120 2.5mm Arial, 1121 3.5mm Arial Bold"),
            ("dimension_types", "1130 Linear - 2.5mm Arial, 1131 Angular - 2.5mm Arial"),
            ("view_family_types", "1140 Floor Plan, 1141 3D View"),
            ("view_templates", "1150 Architectural Plan"),
            ("view_filters", "1160 Walls and floors, 1161 Doors"),
            ("materials", "1200 Concrete, 1201 Brick"));
        // The second text note type reports its size in millimetres and its colour as "r,g,b".
        var bold = Query("text_note_types")["elements"]![1]!;
        Assert.Equal("3.5 255,0,0", $"{bold["text_size_mm"]} {bold["color"]}");
        Assert.Equal(2, Detail("line_patterns", 1101)["properties"]!["segment_count"]!.GetValue<int>());
        // Material 1200's first relationship points to fill pattern 1111 ("Diagonal up") from the
        // list above.
        Assert.Equal(1111, Detail("materials", 1200)["relationships"]![0]!["ref"]!["element_id"]!.GetValue<int>());
    }

    [Fact]
    public void Pattern_C_families_symbols_instances_by_category_and_name()
    {
        // The same element can appear under several type ids: symbol 1470 also appears as
        // mullion_type in D, and 1808 as structural_foundation_type in G.
        AssertQueries("C", (t, d) => PatternC_Handlers.Query(t, d),
            ("loadable_family", "1300 Door_Single, 1310 Profile_Mullion, 1320 NLRS_00_SYM_Noordpijl, 1330 Door Tag, 1340 Detail_Hatch, 1809 Footing-Rectangular"),
            ("family_symbol", "1301 900x2100, 1302 1000x2100, 1470 50 x 150mm, 1808 1800x1200x450"),
            ("family_instance", "1303 900x2100, 1810 1800x1200x450"),
            ("profile_families", "1310 Profile_Mullion"),
            ("generic_annotations", "1320 NLRS_00_SYM_Noordpijl"),
            ("labels", "1320 NLRS_00_SYM_Noordpijl"),
            ("tags", "1330 Door Tag"),
            ("filled_region_component", "1340 Detail_Hatch"));
        var fam = Detail("loadable_family", 1300);
        Assert.False(fam["metadata"]!["is_system_family"]!.GetValue<bool>());
        Assert.Equal("1301 1302", string.Join(" ", fam["relationships"]!.AsArray().Select(r => r!["ref"]!["element_id"])));
        // Family 1350 is missing from the loadable_family rows, yet element_detail still returns
        // it and flags it as in-place.
        Assert.True(Detail("loadable_family", 1350)["metadata"]!["is_in_place"]!.GetValue<bool>());
        Assert.Equal(1400, Detail("family_instance", 1303)["relationships"]![1]!["ref"]!["element_id"]!.GetValue<int>());
    }

    [Fact]
    public void Pattern_D_host_and_mep_types_with_compound_layers()
    {
        AssertQueries("D", (t, d) => PatternD_Handlers.Query(t, d),
            ("wall_type", "1401 Basic Wall 200, 1402 Generic 100"), ("floor_type", "1410 Floor 250"), ("ceiling_type", "1420 Ceiling 20"),
            ("roof_type", "1430 Roof 300"), ("stairs_type", "1440 Monolithic Stair"), ("railing_type", "1450 1100mm"),
            ("curtain_system_type", "1460 Curtain System 1"), ("mullion_type", "1470 50 x 150mm"), ("slab_edge_type", "1480 Slab Edge"),
            ("fascia_type", "1490 Fascia"), ("gutter_type", "1491 Gutter"), ("structural_connection_type", "1492 Base Plate"),
            ("duct_type", "1500 Round Duct, 1501 Rectangular Duct"), ("pipe_type", "1510 PVC"), ("conduit_type", "1520 EMT"),
            ("cable_tray_type", "1530 Ladder Tray"), ("duct_insulation_type", "1540 Fibreglass"), ("pipe_insulation_type", "1550 Foam"),
            ("duct_lining_type", "1560 Acoustic Lining"), ("flex_duct_type", "1570 Flex Round"), ("flex_pipe_type", "1580 Flex Pipe"),
            ("wire_type", "1590 Cu 2.5"));
        var rels = Detail("wall_type", 1401)["relationships"]!.AsArray();
        // Wall type 1401's relationships are its compound layers, each with its role and material
        // id: Finish1 goes to Brick 1201 and Structure to Concrete 1200.
        Assert.Equal("Finish1 1201, Structure 1200", string.Join(", ", rels.Select(r => $"{r!["role"]} {r["ref"]!["element_id"]}")));
        // The first layer of 1402 has no material, so its ref is null.
        Assert.Null(Detail("wall_type", 1402)["relationships"]![0]!["ref"]);
    }

    [Fact]
    public void Pattern_E_groups_assemblies_parts_and_systems()
    {
        AssertQueries("E", (t, d) => PatternE_Handlers.Query(t, d),
            ("group_type", "1600 Group A, 1603 Detail Group 1"), ("model_group", "1601 Group A"), ("detail_group", "1602 Detail Group 1"),
            ("assembly_instance", "1610 Assembly 1"), ("part", "1620 Part 1"), ("mep_mechanical_system", "1630 Supply Air 1"),
            ("mep_piping_system", "1640 Domestic Cold Water 1"), ("mep_electrical_system", "1650 Circuit 1"));
        Assert.True(Detail("detail_group", 1602)["metadata"]!["is_system_family"]!.GetValue<bool>());
    }

    [Fact]
    public void Pattern_F_shared_and_project_parameters_and_project_information()
    {
        AssertQueries("F", (t, d) => PatternF_Handlers.Query(t, d),
            ("shared_parameter", "1700 NLRS_C_leverancier, 1701 Niet gebonden"),
            ("project_parameter", " NLRS_C_leverancier,  Brandwerendheid"),
            ("project_information", "1710 Project Information"));
        Assert.EndsWith("0d02", Detail("shared_parameter", 1701)["properties"]!["guid"]!.GetValue<string>());
        // classification_system is refused with an error that contains "virtual".
        Assert.Contains("virtual", f.Send("query_elements", new { target_document = doc, type_id = "classification_system" })["error"]!.GetValue<string>());
    }

    [Fact]
    public void Pattern_G_component_types_by_class_or_category()
    {
        AssertQueries("G", (t, d) => PatternG_Handlers.Query(t, d),
            ("stairs_run_type", "1800 50mm Tread"), ("stairs_landing_type", "1801 300mm Landing"), ("stairs_support_type", "1802 Stringer - 50mm"),
            ("stairs_cut_mark_type", "1803 Single Zigzag"), ("handrail_type", "1804 Circular - 40mm"), ("toprail_type", "1805 Rectangular - 50x50mm"),
            ("roof_soffit_type", "1806 Soffit 25mm"), ("beam_system_type", "1807 Beam System"), ("structural_foundation_type", "1808 1800x1200x450"),
            ("ramp_type", "1811 Ramp 1"), ("toposolid_type", "1812 Toposolid 1000"), ("building_pad_type", "1813 Pad 300"),
            ("duct_system_type", "1814 Supply Air"), ("piping_system_type", "1815 Domestic Cold Water"));
        // The foundation type is reported as a FamilySymbol, the same element 1808 that the
        // family_symbol query lists in Pattern C.
        Assert.Equal("FamilySymbol", Query("structural_foundation_type")["elements"]![0]!["revit_class"]!.GetValue<string>());
        Assert.Equal("1800x1200x450", Detail("structural_foundation_type", 1808)["stub"]!["name"]!.GetValue<string>());
    }
}
