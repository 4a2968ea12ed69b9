/*
 * Tests the shared-parameter commands on sharedparams-model.rvt, whose elements and parameters the
 * summary below lists by id. Each test opens its own copy. Most tests send a dry run and check
 * that the model is unchanged, then send the same request for real and check both the response and
 * the model. The model is checked in two ways. One is list_parameter_bindings, gathered into a
 * dictionary by name. The other is reading parameter values directly through the Revit API on the
 * host's main thread, where a null result means the element lacks the parameter and "<leeg>" means
 * the parameter is present but has no value.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>Shared parameters on sharedparams-model.rvt: walls 10, 11 (type 5) and 12 (type 6), door 13, floor 14;
/// NLRS_Fase (20, instance: Walls, Doors), NLRS_Dikte (21, length, type: Walls), NLRS_Oud (22, instance: Walls),
/// NLRS_Code (23, unbound, another GUID than the file's) and project parameter Projectcode (24, Floors).
/// sharedparams-nlrs.txt holds NLRS_Fase, NLRS_Fase_v2, NLRS_Dikte, NLRS_Dragend (yes/no), NLRS_Brandwerendheid
/// (integer), NLRS_Code and Projectcode; their GUIDs end in 1 to 6 and 8.</summary>
[Collection("revit")]
public class SharedParametersTests(RevitFixture f)
{
    /// <summary>
    /// GUIDs are formed by adding one digit to this prefix, such as G + "3" for NLRS_Dikte, in line
    /// with the numbering in the summary.
    /// </summary>
    private const string G = "6b2e1d40-0000-4000-8000-00000000000";
    private string Spf => Path.Combine(f.DataDir, "sharedparams-nlrs.txt");
    private static string[] Strs(JsonNode? a) => a!.AsArray().Select(x => x!.ToString()).ToArray();
    private static string Status(JsonNode rows, int i) => rows[i]!["status"]!.ToString();
    /// <summary>
    /// Keys the bindings by parameter name. ToDictionary throws if two bindings share a name, which
    /// would fail the test. The key order follows the order of the response.
    /// </summary>
    private Dictionary<string, JsonNode> Bindings(string title)
        => f.Ok("list_parameter_bindings", new { target_document = title })["bindings"]!.AsArray().ToDictionary(b => b!["name"]!.ToString(), b => b!);
    /// <summary>
    /// Runs the work on the host's main thread against the one open document with this title.
    /// Single throws if no open document, or more than one, has that title.
    /// </summary>
    private T OnDoc<T>(string title, Func<Document, T> work)
        => f.Host.OnMain(app => work(app.Application.Documents.Cast<Document>().Single(d => d.Title == title)));
    /// <summary>
    /// Returns null when the element has no parameter of that name, and "&lt;leeg&gt;" when the
    /// parameter exists but AsValueString gives null. The tests use this to tell an unbound
    /// parameter from an empty one. The display string depends on the parameter's units, so lengths
    /// come back as "100" or "300".
    /// </summary>
    private string? Value(string title, long id, string param)
        => OnDoc(title, d => d.GetElement(new ElementId(id)).LookupParameter(param) is { } p ? p.AsValueString() ?? "<leeg>" : null);

    [Fact]
    public void Bind_shared_parameters_plans_first_then_binds_new_extends_existing_and_refuses_conflicts()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // Five cases: a new parameter bound to two categories given in two spellings, an existing
        // binding by GUID extended with Floors plus an unknown category, a name that is not in the
        // file, NLRS_Code, whose GUID differs from the file's, and Projectcode, which exists as a
        // non-shared project parameter.
        object Req(bool dry) => new
        {
            target_document = title, shared_param_file = Spf, dry_run = dry, bindings = new object[]
            {
                new { name = "NLRS_Fase_v2", categories = new[] { "Walls", "OST_Doors" }, group = "PG_IDENTITY_DATA" },
                new { guid = G + "1", categories = new[] { "Floors", "Onbekend" } },
                new { name = "Bestaat_niet", categories = new[] { "Walls" } },
                new { name = "NLRS_Code", categories = new[] { "Walls" } },
                new { name = "Projectcode", categories = new[] { "Walls" } },
            },
        };
        // Turns each result into "status:added categories", so one array checks both outcome and
        // effect. An empty list gives a trailing colon.
        string[] Rows(JsonNode d) => d["results"]!.AsArray().Select(r => $"{r!["status"]}:{string.Join(",", Strs(r["categorieen_toegevoegd"]))}").ToArray();
        var expected = new[] { "nieuw:OST_Walls,OST_Doors", "uitgebreid:OST_Floors", "niet_in_bestand:", "conflict:", "conflict:" };
        // The plan and the run must give the same rows. The unknown category Onbekend adds
        // nothing, and only OST_Floors is added for the second case.
        Assert.Equal(expected, Rows(f.Ok("bind_shared_parameters", Req(true))));
        // The dry run has not bound NLRS_Fase_v2.
        Assert.DoesNotContain("NLRS_Fase_v2", Bindings(title).Keys);

        var done = f.Ok("bind_shared_parameters", Req(false));
        Assert.Equal(expected, Rows(done));
        Assert.Equal(new[] { "varieert nu per groepslid" }, Strs(done["results"]![1]!["notes"]));
        // Only the start of the conflict note is checked, because it goes on to name the GUID
        // already in the model.
        Assert.StartsWith("shared parameter 'NLRS_Code' bestaat al met GUID", done["results"]![3]!["notes"]![0]!.ToString());
        Assert.Equal("projectparameter (niet shared) 'Projectcode' is al gebonden", done["results"]![4]!["notes"]![0]!.ToString());
        var b = Bindings(title);
        // The group token PG_IDENTITY_DATA is reported back by its display name, and the
        // categories are listed in sorted order.
        Assert.Equal(("instance", "Identity Data", "OST_Doors,OST_Walls"), (b["NLRS_Fase_v2"]["instance_or_type"]!.ToString(), b["NLRS_Fase_v2"]["group"]!.ToString(), string.Join(",", Strs(b["NLRS_Fase_v2"]["categories"]))));
        Assert.Equal(new[] { "OST_Doors", "OST_Floors", "OST_Walls" }, Strs(b["NLRS_Fase"]["categories"]));
        // The door and the floor now carry the new instance bindings, without values. Wall type 5
        // lacks NLRS_Fase_v2 because that binding is on instances only.
        Assert.Equal(("<leeg>", "<leeg>", null), (Value(title, 13, "NLRS_Fase_v2"), Value(title, 14, "NLRS_Fase"), Value(title, 5, "NLRS_Fase_v2")));
        // Binding the same parameter again reports al_gebonden.
        Assert.Equal("al_gebonden", Status(f.Ok("bind_shared_parameters", Req(false))["results"]!, 0));
    }

    [Fact]
    public void Set_parameter_values_bulk_plans_first_then_writes_instance_and_type_values_unit_aware_and_reads_them_back()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // NLRS_Dragend is bound first so that its yes/no value can be set.
        f.Ok("bind_shared_parameters", new { target_document = title, shared_param_file = Spf, dry_run = false, bindings = new[] { new { name = "NLRS_Dragend", categories = new[] { "Walls" } } } });
        // Six edits: "ja" for a yes/no, "misschien" which is not a yes/no, a length written to
        // wall 12's type, a number on a text parameter, an element that does not exist, and
        // NLRS_Dikte on a wall instance although it is bound to types.
        object Req(bool dry) => new
        {
            target_document = title, dry_run = dry, edits = new object[]
            {
                new { element_id = 10, param = "NLRS_Dragend", value = (object)"ja" },
                new { element_id = 11, param = "NLRS_Dragend", value = (object)"misschien" },
                new { element_id = 12, param = "NLRS_Dikte", value = (object)"300", target = "type" },
                new { element_id = 11, param = "NLRS_Fase", value = (object)12.5 },
                new { element_id = 999, param = "NLRS_Fase", value = (object)"x" },
                new { element_id = 10, param = "NLRS_Dikte", value = (object)5 },
            },
        };
        var plan = f.Ok("set_parameter_values_bulk", Req(true));
        // Three edits pass the checks (0, 2 and 3), and nothing is written in the dry run.
        Assert.Equal((3, 0), (plan["zou_schrijven"]!.GetValue<int>(), plan["geschreven"]!.GetValue<int>()));
        Assert.Equal("<leeg>", Value(title, 10, "NLRS_Dragend"));

        var done = f.Ok("set_parameter_values_bulk", Req(false));
        // The three valid edits are written in one batch.
        Assert.Equal((3, 1), (done["geschreven"]!.GetValue<int>(), done["batches"]!.GetValue<int>()));
        // Errors come in edit order, and their reasons name the problem. The last one points to
        // target "type".
        Assert.Equal(new[] { "'misschien' is geen ja/nee-waarde", "element niet gevonden", "parameter ontbreekt op instance (staat wel op het type: gebruik target \"type\")" },
            done["fouten"]!.AsArray().Select(x => x!["reden"]!.ToString()));
        // Wall 12's edit lands on its type, 6. The number 12.5 is stored on the text parameter as
        // "12.5".
        Assert.Equal(("Yes", "300", "12.5"), (Value(title, 10, "NLRS_Dragend"), Value(title, 6, "NLRS_Dikte"), Value(title, 11, "NLRS_Fase")));
        // "300" is read as millimetres and stored in Revit's internal feet: 300 / 304.8 ≈ 0.984
        // ft, compared to nine decimals.
        Assert.Equal(300 / 304.8, OnDoc(title, d => d.GetElement(new ElementId(6L)).LookupParameter("NLRS_Dikte").AsDouble()), 9);
    }

    [Fact]
    public void Set_parameter_values_bulk_merges_equal_type_edits_refuses_conflicting_ones_and_only_fills_empty_values()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // only_if_empty skips values that are already filled. Edits 2 and 3 reach the same type 5
        // with 120 and "120 mm", which are equal once units are read, so they merge into one
        // write.
        var data = f.Ok("set_parameter_values_bulk", new
        {
            target_document = title, dry_run = false, only_if_empty = true, edits = new object[]
            {
                new { element_id = 10, param = "NLRS_Fase", value = (object)"Gewijzigd" },
                new { element_id = 11, param = "NLRS_Fase", value = (object)"Gevuld" },
                new { element_id = 10, param = "NLRS_Dikte", value = (object)120, target = "type" },
                new { element_id = 11, param = "NLRS_Dikte", value = (object)"120 mm", target = "type" },
                new { element_id = 12, param = "NLRS_Dikte", value = (object)250, target = "type" },
            },
        });
        // Type 5 gets 120 twice (one write, merged) but already holds 100 mm; wall 10's NLRS_Fase is filled.
        Assert.Equal((1, 2, 2), (data["type_dubbel_samengevoegd"]!.GetValue<int>(), data["geschreven"]!.GetValue<int>(), data["overgeslagen_niet_leeg"]!.GetValue<int>()));
        // Wall 10 keeps its earlier NLRS_Fase value Nieuw. Type 6 of wall 12 gets 250.
        Assert.Equal(("Nieuw", "Gevuld", "100", "250"), (Value(title, 10, "NLRS_Fase"), Value(title, 11, "NLRS_Fase"), Value(title, 5, "NLRS_Dikte"), Value(title, 6, "NLRS_Dikte")));

        // Two walls of type 5 now ask for 120 and 90 on the same type parameter.
        var conflict = f.Ok("set_parameter_values_bulk", new
        {
            target_document = title, dry_run = false, edits = new object[]
            {
                new { element_id = 10, param = "NLRS_Dikte", value = (object)120, target = "type" },
                new { element_id = 11, param = "NLRS_Dikte", value = (object)90, target = "type" },
            },
        });
        // The conflict blocks both edits, so nothing is written.
        Assert.Equal(0, conflict["zou_schrijven"]!.GetValue<int>());
        Assert.All(conflict["fouten"]!.AsArray(), x => Assert.StartsWith("conflict: tegenstrijdige waarden voor type 'Binnenwand 100' (id 5)", x!["reden"]!.ToString()));
        Assert.Equal("100", Value(title, 5, "NLRS_Dikte"));
    }

    [Fact]
    public void Read_parameter_values_reads_instance_and_type_values_by_ids_or_categories_with_paging_and_a_summary()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // Walls and Doors give four elements (walls 10, 11, 12 and door 13). With offset 1 and
        // limit 2, rows 1 and 2 are returned and the next offset is 3.
        var data = f.Ok("read_parameter_values", new { target_document = title, categories = new[] { "Walls", "OST_Doors" }, @params = new[] { "NLRS_Fase", "NLRS_Dikte" }, limit = 2, offset = 1 });
        Assert.Equal((4, 2, 3), (data["totaal"]!.GetValue<int>(), data["teruggegeven"]!.GetValue<int>(), data["volgende_offset"]!.GetValue<int>()));
        // The summary counts all four matched elements, not only the returned page. NLRS_Fase is
        // filled on three of them and empty on one.
        Assert.Equal("{\"met_waarde\":3,\"zonder_waarde\":1,\"ontbreekt\":0}", data["summary"]!["NLRS_Fase"]!.ToJsonString());
        // NLRS_Dikte is bound to wall types, so the door lacks it (ontbreekt 1) and the walls show
        // their type's value.
        Assert.Equal("{\"met_waarde\":2,\"zonder_waarde\":1,\"ontbreekt\":1}", data["summary"]!["NLRS_Dikte"]!.ToJsonString());
        var row = data["rows"]![0]!;
        Assert.Equal((11L, "Binnenwand 100", "00 Begane grond"), (row["element_id"]!.GetValue<long>(), row["type"]!.ToString(), row["level"]!.ToString()));
        // Wall 11, the first row after the offset, has NLRS_Fase present but empty, so value and
        // raw are null and the source is the instance.
        Assert.Equal("{\"value\":null,\"raw\":null,\"bron\":\"instance\"}", row["values"]!["NLRS_Fase"]!.ToJsonString());
        Assert.Equal(("100", "type"), (row["values"]!["NLRS_Dikte"]!["value"]!.ToString(), row["values"]!["NLRS_Dikte"]!["bron"]!.ToString()));

        // The id 777 is reported in notes rather than failing the call. include_all without a
        // limit gets a cap of 500, and that cap is noted too.
        var all = f.Ok("read_parameter_values", new { target_document = title, element_ids = new[] { 10, 777 }, include_all = true });
        Assert.Equal(new[] { "element 777 niet gevonden", "include_all: limit gecapt op 500" }, Strs(all["notes"]));
        var wall = all["rows"]![0]!;
        Assert.Equal("2Xq0ZbW1X0AhvC8pB5kS1a", wall["ifc_guid"]!.ToString());
        // include_all returns every parameter of the wall, including the built-in Comments and
        // IfcGUID, alongside the shared ones.
        Assert.Subset(wall["values"]!.AsObject().Select(kv => kv.Key).ToHashSet(), new HashSet<string> { "NLRS_Fase", "NLRS_Oud", "Comments", "IfcGUID", "NLRS_Dikte" });
    }

    [Fact]
    public void List_parameter_bindings_gives_kind_group_data_type_and_categories_of_shared_and_project_parameters()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        var data = f.Ok("list_parameter_bindings", new { target_document = title });
        // Four bindings, three of them shared. The unbound NLRS_Code does not appear.
        Assert.Equal((4, 3), (data["aantal"]!.GetValue<int>(), data["aantal_shared"]!.GetValue<int>()));
        var b = Bindings(title);
        // Names come back in alphabetical order.
        Assert.Equal(new[] { "NLRS_Dikte", "NLRS_Fase", "NLRS_Oud", "Projectcode" }, b.Keys);
        var dikte = b["NLRS_Dikte"];
        // The data type is given as its spec id string, here length.
        Assert.Equal((G + "3", "type", "Dimensions", "autodesk.spec.aec:length-2.0.0"),
            (dikte["guid"]!.ToString(), dikte["instance_or_type"]!.ToString(), dikte["group"]!.ToString(), dikte["data_type"]!.ToString()));
        Assert.Equal(new[] { "OST_Doors", "OST_Walls" }, Strs(b["NLRS_Fase"]["categories"]));
        Assert.Equal((false, "instance"), (b["Projectcode"]["shared"]!.GetValue<bool>(), b["Projectcode"]["instance_or_type"]!.ToString()));
    }

    [Fact]
    public void Mirror_parameter_binding_plans_first_then_gives_the_target_the_union_of_categories_from_the_source_or_its_filters()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // Maps the source to NLRS_Oud, or reads the source's categories from filters when mode is
        // "filters". The second mapping names a source that does not exist.
        object Req(bool dry, string source = "NLRS_Fase", string mode = "param") => new
        {
            target_document = title, dry_run = dry, category_source = mode,
            mappings = new[] { new { source, target = "NLRS_Oud" }, new { source = "Bestaat_niet", target = "NLRS_Oud" } },
        };
        var plan = f.Ok("mirror_parameter_binding", Req(true))["results"]!;
        // The source has 2 categories (Doors, Walls) and the target 1 (Walls), so their union is
        // 2.
        Assert.Equal(("would_mirror", 2, 1, 2), (Status(plan, 0), plan[0]!["source_categories"]!.GetValue<int>(), plan[0]!["target_categories_before"]!.GetValue<int>(), plan[0]!["union_categories"]!.GetValue<int>()));
        Assert.Equal("source param not found", plan[1]!["error"]!.ToString());
        // The plan does not change the target's binding.
        Assert.Equal(new[] { "OST_Walls" }, Strs(Bindings(title)["NLRS_Oud"]["categories"]));

        Assert.Equal("mirrored", Status(f.Ok("mirror_parameter_binding", Req(false))["results"]!, 0));
        Assert.Equal(new[] { "OST_Doors", "OST_Walls" }, Strs(Bindings(title)["NLRS_Oud"]["categories"]));
        // Door 13 now carries NLRS_Oud, empty.
        Assert.Equal("<leeg>", Value(title, 13, "NLRS_Oud"));

        // In filters mode no category can be found until a filter uses the parameter.
        Assert.Equal("no filters reference the source param", f.Ok("mirror_parameter_binding", Req(false, "NLRS_Dikte", "filters"))["results"]![0]!["error"]!.ToString());
        // A filter on Walls and Floors with a rule on NLRS_Dikte supplies those categories to the
        // next mirror.
        f.Ok("create_filter", new { target_document = title, dry_run = false, filters = new[] { new { name = "Dik", categories = new[] { "Walls", "Floors" }, rules = new[] { new { param_name = "NLRS_Dikte", value = 0.3 } } } } });
        Assert.Equal("mirrored", Status(f.Ok("mirror_parameter_binding", Req(false, "NLRS_Dikte", "filters"))["results"]!, 0));
        // Floors is added to what NLRS_Oud already had, which gives the union of the three
        // categories.
        Assert.Equal(new[] { "OST_Doors", "OST_Floors", "OST_Walls" }, Strs(Bindings(title)["NLRS_Oud"]["categories"]));
    }

    [Fact]
    public void Set_parameter_binding_plans_first_then_rebinds_by_guid_or_name_binds_from_the_file_and_reports_what_it_cannot()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // Six cases: NLRS_Fase by GUID switched to Type, NLRS_Oud given new categories and a
        // "brand" group, NLRS_Brandwerendheid bound from the file, a name that does not exist, a
        // list that holds one unknown category, and Projectcode, a non-shared project parameter.
        object Req(bool dry) => new
        {
            target_document = title, shared_param_file = Spf, dry_run = dry, bindings = new object[]
            {
                new { guid = G + "1", kind = "Type" },
                new { param_name = "NLRS_Oud", categories = new[] { "Floors", "OST_Doors" }, group = "brand" },
                new { param_name = "NLRS_Brandwerendheid", kind = "type", categories = new[] { "Walls" } },
                new { param_name = "Niet_bestaand", categories = new[] { "Walls" } },
                new { param_name = "NLRS_Dikte", categories = new[] { "Bestaat niet", "Walls" } },
                new { param_name = "Projectcode", categories = new[] { "Walls" } },
            },
        };
        var plan = f.Ok("set_parameter_binding", Req(true))["results"]!;
        // One unknown category stops the whole NLRS_Dikte item, although Walls is valid.
        // Projectcode is planned as would_bind here.
        Assert.Equal(new[] { "would_rebind", "would_rebind", "would_bind", "param_not_found", "category_not_found", "would_bind" }, plan.AsArray().Select(r => r!["status"]!.ToString()));
        // The plan leaves NLRS_Fase bound to instances.
        Assert.Equal("instance", Bindings(title)["NLRS_Fase"]["instance_or_type"]!.ToString());

        var done = f.Ok("set_parameter_binding", Req(false))["results"]!;
        // The real run reports Projectcode as failed, which the plan did not foresee.
        Assert.Equal(new[] { "rebound", "rebound", "bound", "param_not_found", "category_not_found", "failed" }, done.AsArray().Select(r => r!["status"]!.ToString()));
        var b = Bindings(title);
        // The switch to type keeps NLRS_Fase's categories.
        Assert.Equal(("type", "OST_Doors,OST_Walls"), (b["NLRS_Fase"]["instance_or_type"]!.ToString(), string.Join(",", Strs(b["NLRS_Fase"]["categories"]))));
        // Rebinding replaces the categories rather than adding to them, so Walls is dropped. The
        // group "brand" is given as Fire Protection.
        Assert.Equal(("Fire Protection", "OST_Doors,OST_Floors"), (b["NLRS_Oud"]["group"]!.ToString(), string.Join(",", Strs(b["NLRS_Oud"]["categories"]))));
        Assert.Equal(("type", G + "5"), (b["NLRS_Brandwerendheid"]["instance_or_type"]!.ToString(), b["NLRS_Brandwerendheid"]["guid"]!.ToString()));
        // The walls lose the parameters they are no longer bound to; their types and the floor get them.
        Assert.Equal((null, null, "<leeg>", "<leeg>"), (Value(title, 10, "NLRS_Fase"), Value(title, 10, "NLRS_Oud"), Value(title, 5, "NLRS_Fase"), Value(title, 14, "NLRS_Oud")));
    }

    [Fact]
    public void Report_parameter_usage_lists_each_shared_parameter_with_its_binding_and_the_types_and_instances_that_carry_it()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // The second GUID is upper case and must still match. The all-zero GUID matches nothing
        // and goes into not_found_guids.
        var doc = f.Ok("report_parameter_usage", new { target_document = title, scan_instances = true, guids = new[] { G + "3", G.ToUpperInvariant() + "1", "00000000-0000-0000-0000-000000000000" } })["documents"]![0]!;
        Assert.Equal(new[] { "00000000-0000-0000-0000-000000000000" }, Strs(doc["not_found_guids"]));
        var ps = doc["parameters"]!.AsArray();
        // Only the matched parameters are listed, in name order.
        Assert.Equal(new[] { "NLRS_Dikte", "NLRS_Fase" }, ps.Select(p => p!["name"]!.ToString()));
        // NLRS_Dikte is bound to types, so it is counted on its two wall types and on no instance.
        Assert.Equal((21, "type", 2, 0), (ps[0]!["element_id"]!.GetValue<int>(), ps[0]!["binding"]!["kind"]!.ToString(), ps[0]!["type_usage_count"]!.GetValue<int>(), ps[0]!["instance_usage_count"]!.GetValue<int>()));
        Assert.Equal(new[] { "Binnenwand 100", "Buitenwand 300" }, ps[0]!["type_usage"]!.AsArray().Select(u => u!["type_name"]!.ToString()));
        // Categories are given by display name here, not as OST_ names. NLRS_Fase is found on four
        // instances.
        Assert.Equal(("Doors,Walls", 4), (string.Join(",", Strs(ps[1]!["binding"]!["categories"])), ps[1]!["instance_usage_count"]!.GetValue<int>()));

        // Without a guids filter, every shared parameter is reported, including the unbound
        // NLRS_Code.
        var unbound = f.Ok("report_parameter_usage", new { target_document = title })["documents"]![0]!["parameters"]!.AsArray().Single(p => p!["name"]!.ToString() == "NLRS_Code")!;
        Assert.Equal("{\"bound\":false,\"kind\":null,\"categories\":[]}", unbound["binding"]!.ToJsonString());
    }

    [Fact]
    public void Swap_parameter_plans_first_then_binds_the_target_from_the_file_copies_values_and_deletes_the_source()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // The source is G + "7", the model's NLRS_Oud, which is not in the file. The target is G +
        // "2", NLRS_Fase_v2, which is not bound yet, so it must be bound from the file first.
        object Req(bool dry) => new { target_document = title, source_guid = G + "7", target_guid = G + "2", shared_param_file = Spf, dry_run = dry };
        var plan = f.Ok("swap_parameter", Req(true));
        // The plan gives all four steps: bind, copy 3 values, no block, delete the source.
        Assert.Equal("{\"bind_target\":true,\"copy_values\":3,\"copy_blocked_reason\":null,\"delete_source\":true}", plan["planned"]!.ToJsonString());
        // The dry run has not bound the target.
        Assert.Null(Value(title, 10, "NLRS_Fase_v2"));

        var done = f.Ok("swap_parameter", Req(false));
        Assert.Equal((true, 3, true), (done["target"]!["from_file"]!.GetValue<bool>(), done["values_copied"]!.GetValue<int>(), done["source_deleted"]!.GetValue<bool>()));
        // Wall values move to the target, and the source no longer exists on the wall.
        Assert.Equal(("Sloop", "Nieuw", null), (Value(title, 10, "NLRS_Fase_v2"), Value(title, 11, "NLRS_Fase_v2"), Value(title, 10, "NLRS_Oud")));
        // The target takes the source's categories.
        Assert.Equal(new[] { "OST_Walls" }, Strs(Bindings(title)["NLRS_Fase_v2"]["categories"]));
        Assert.DoesNotContain("NLRS_Oud", Bindings(title).Keys);
    }

    [Fact]
    public void Swap_parameter_refuses_a_spec_mismatch_keeps_target_values_and_takes_a_built_in_source_by_its_categories()
    {
        var title = f.OpenCopy("sharedparams-model.rvt");
        // G + "1" and G + "3" have different specs, so the swap is refused and nothing changes.
        var mismatch = f.Ok("swap_parameter", new { target_document = title, source_guid = G + "1", target_guid = G + "3", dry_run = false });
        Assert.StartsWith("refusing to swap: spec mismatch", mismatch["error"]!.ToString());
        Assert.Equal("Nieuw", Value(title, 10, "NLRS_Fase"));

        // A built-in source is limited by the given categories and is never deleted.
        var builtin = f.Ok("swap_parameter", new { target_document = title, source_builtin = "ALL_MODEL_INSTANCE_COMMENTS", target_guid = G + "1", categories = new[] { "Walls" }, dry_run = false });
        // Only wall 11 was empty in the target, so one value is copied. Walls 10 and 12 keep their
        // target values.
        Assert.Equal((1, 2, false), (builtin["values_copied"]!.GetValue<int>(), builtin["values_kept_target"]!.GetValue<int>(), builtin["source_deleted"]!.GetValue<bool>()));
        // Each kept value that differs from the source is listed with both values.
        Assert.Equal("{\"element_id\":10,\"source\":\"binnenwand\",\"target\":\"Nieuw\"}", builtin["value_conflicts"]![0]!.ToJsonString());
        Assert.Equal(("Nieuw", "tussenwand", "Bestaand"), (Value(title, 10, "NLRS_Fase"), Value(title, 11, "NLRS_Fase"), Value(title, 12, "NLRS_Fase")));
    }
}
