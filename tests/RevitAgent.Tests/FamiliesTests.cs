/*
 * Sends the family and IFC jobs to the server through the shared fixture and checks the JSON
 * replies together with the files the jobs write or change. Project tests each open a fresh copy
 * of families-project.rvt. File-based tests copy into a new temporary folder from Dir, so exported
 * and renamed files never meet another test's output. Dry runs come first and are checked for
 * leaving disk and model unchanged before the same request runs for real.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>The families and IFC jobs through the server, on a project with two walls, a 3D view,
/// families with parameters and formulas (Bureau), nested families (Kast > Deurpaneel > Greep,
/// Kast > Plank), a door family without content, an in-place family and three data storages (two
/// IFC setups); and on two .rfa files (a table to load, an assembly with nested families).</summary>
[Collection("revit")]
public class FamiliesTests(RevitFixture f)
{
    /// <summary>
    /// Returns one string field from every row of a named list, in reply order. A missing list or
    /// field throws, which fails the test.
    /// </summary>
    private static string[] Col(JsonNode data, string list, string key) => data[list]!.AsArray().Select(r => r![key]!.GetValue<string>()).ToArray();
    /// <summary>
    /// Each call creates a new, uniquely named folder under the temp directory, prefixed fam-.
    /// </summary>
    private string Dir() => Directory.CreateTempSubdirectory("fam-").FullName;
    /// <summary>
    /// Keeps the file's own name; the fresh folder from Dir is what keeps copies apart.
    /// </summary>
    private string Copy(string file)
    {
        var path = Path.Combine(Dir(), file);
        File.Copy(Path.Combine(f.DataDir, file), path);
        return path;
    }

    [Fact]
    public void Export_ifc_follows_the_parameters_or_a_config_file_which_wins_and_refuses_an_unknown_version()
    {
        var doc = f.OpenCopy("families-project.rvt");
        var dir = Dir();
        // Fields are tab separated: a PropertySet line naming Agent_Wand for IfcWall, then a field
        // Merk of type Text filled from the Mark parameter.
        File.WriteAllText(Path.Combine(dir, "psets.txt"), "PropertySet:\tAgent_Wand\tI\tIfcWall\n\tMerk\tText\tMark\n");
        File.WriteAllText(Path.Combine(dir, "mapping.txt"), "PropertySet:\tAgent_Mapping\tI\tIfcWall\n\tNotitie\tText\tComments\n");
        // The $$ raw string takes {{ }} for interpolation, so the JSON braces stay literal. The
        // config asks for IFCVersion 21, no base quantities, and the mapping file in the same
        // folder.
        File.WriteAllText(Path.Combine(dir, "config.json"), $$"""{"Name":"C","IFCVersion":21,"ExportBaseQuantities":false,"ExportUserDefinedParameterMapping":true,"ExportUserDefinedParameterMappingFileName":"{{Path.Combine(dir, "mapping.txt")}}"}""");
        // Builds the request as a dictionary so a caller can copy it and add keys such as
        // view_name, which an anonymous type would not allow.
        Dictionary<string, object?> Req(bool dry, string file, string key, object value)
            => new() { ["target_document"] = doc, ["folder"] = dir, ["file_name"] = file, ["dry_run"] = dry, [key] = value };

        // The dry run reports would_export and writes no a.ifc.
        Assert.Equal("would_export", f.Ok("export_ifc", Req(true, "a", "ifc_version", "ifc4rv"))["status"]!.GetValue<string>());
        Assert.False(File.Exists(Path.Combine(dir, "a.ifc")));
        // The version is sent in lower case and comes back as IFC4RV. Without a config file, the
        // written file shows base quantities on and the Merk field filled with W2 from a wall's
        // Mark.
        var a = f.Ok("export_ifc", new Dictionary<string, object?>(Req(false, "a", "ifc_version", "ifc4rv")) { ["view_name"] = "{3D}", ["user_pset_file"] = Path.Combine(dir, "psets.txt") });
        var text = File.ReadAllText(Path.Combine(dir, "a.ifc"));
        Assert.Equal(("exported", "IFC4RV"), (a["status"]!.GetValue<string>(), a["ifc_version"]!.GetValue<string>()));
        Assert.Contains("FILE_SCHEMA IFC4RV", text);
        Assert.Contains("OPTION ExportBaseQuantities=True", text);
        Assert.Contains("PSET Agent_Wand.Merk=W2", text);

        // Here the config file's settings win over the request. Its false overrides
        // export_base_quantities true, and its IFCVersion 21 is written as FILE_SCHEMA IFC2x3CV2.
        f.Ok("export_ifc", new Dictionary<string, object?>(Req(false, "b", "config_file", Path.Combine(dir, "config.json"))) { ["export_base_quantities"] = true });
        text = File.ReadAllText(Path.Combine(dir, "b.ifc"));
        Assert.Contains("FILE_SCHEMA IFC2x3CV2", text);
        Assert.Contains("OPTION ExportBaseQuantities=False", text);
        Assert.Contains("MAPPING UserDefinedPropertySets Agent_Mapping", text);

        // An unknown version refuses the whole request, read through f.Send, while an unknown view
        // comes back as an error inside the f.Ok reply.
        Assert.Contains("onbekende ifc_version", f.Send("export_ifc", Req(false, "c", "ifc_version", "IFC5"))["error"]!.GetValue<string>());
        Assert.Contains("niet gevonden", f.Ok("export_ifc", Req(false, "c", "view_name", "Geen"))["error"]!.GetValue<string>());
    }

    [Fact]
    public void Ifc_setups_are_read_from_each_data_storage_and_matching_schema()
    {
        var doc = f.OpenCopy("families-project.rvt");
        // raw true adds each setup's stored fields, such as Revision, beside the parsed name and
        // version.
        var data = f.Ok("get_ifc_export_setups", new { target_document = doc, raw = true });
        // Only two setups come back from the model's three data storages, because the third
        // storage is not an IFC setup.
        Assert.Equal(new[] { "IFC4 Reference View", "Coordinatie 2x3" }, Col(data, "setups", "name"));
        Assert.Equal(new[] { "25", "21" }, Col(data, "setups", "ifc_version"));
        Assert.Equal("3", data["setups"]![1]!["raw"]!["Revision"]!.GetValue<string>());
        // Without target_document the job reports success false.
        Assert.False(f.Send("get_ifc_export_setups", new { raw = true })["success"]!.GetValue<bool>());
    }

    [Fact]
    public void Export_families_saves_editable_ones_that_open_again_and_skips_existing_files_without_overwrite()
    {
        var doc = f.OpenCopy("families-project.rvt");
        var dir = Dir();
        // subfolders sends family Kast into kasten, and file_names maps bureau to Bureau v2.
        object Req(bool dry, bool overwrite) => new { target_document = doc, folder = dir, dry_run = dry, overwrite, subfolders = new { Kast = "kasten" }, file_names = new { bureau = "Bureau v2" } };
        // Three rows come back: nested families and the in-place family get no rows of their own.
        Assert.Equal(new[] { "would_export", "would_export", "would_export" }, Col(f.Ok("export_families_to_folder", Req(true, false)), "results", "status"));
        var run = f.Ok("export_families_to_folder", Req(false, false));
        Assert.Equal(new[] { "Bureau", "Deur", "Kast" }, Col(run, "results", "family"));
        Assert.Equal(3, run["exported"]!.GetValue<int>());
        // Opening the exported Kast.rfa from its subfolder shows that the file opens as a family
        // document.
        var opened = f.Ok("open_document", new { path = Path.Combine(dir, "kasten", "Kast.rfa") });
        Assert.True(opened["is_family"]!.GetValue<bool>());
        Assert.Equal(new[] { "Greep" }, Col(f.Ok("enum_nested_families", new { target_document = opened["title"]!.GetValue<string>(), scan_all = true }), "relations", "nested"));

        // A second run without overwrite finds every file already there and exports nothing.
        Assert.Equal(new[] { "exists_skipped", "exists_skipped", "exists_skipped" }, Col(f.Ok("export_families_to_folder", Req(false, false)), "results", "status"));
        // With overwrite true, all three files are written again.
        Assert.Equal(3, f.Ok("export_families_to_folder", Req(false, true))["exported"]!.GetValue<int>());
        // A missing folder is refused with this exact message.
        Assert.Equal("'folder' is required", f.Send("export_families_to_folder", new { target_document = doc })["error"]!.GetValue<string>());
    }

    [Fact]
    public void Family_parameters_show_formulas_references_shared_guids_and_current_type_values()
    {
        var doc = f.OpenCopy("families-project.rvt");
        // The family name is sent padded and in lower case and still matches Bureau.
        var rows = f.Ok("enum_family_parameters", new { target_document = doc, families = new[] { " bureau " } })["parameters"]!.AsArray();
        JsonNode Row(string name) => rows.First(r => r!["name"]!.GetValue<string>() == name)!;
        // referenced_by_formulas lists the parameters whose formulas use Breedte, in the asserted
        // order. coupled_to holds only Bladoppervlak.
        Assert.Equal(new[] { "Diepte", "Blad", "Bladoppervlak" }, Row("Breedte")["referenced_by_formulas"]!.AsArray().Select(x => x!.GetValue<string>()));
        Assert.Equal(new[] { "Bladoppervlak" }, Row("Breedte")["coupled_to"]!.AsArray().Select(x => x!.GetValue<string>()));
        // Formula and current type value both come back as strings.
        Assert.Equal(("Breedte / 2", "800"), (Row("Diepte")["formula"]!.GetValue<string>(), Row("Diepte")["default_value"]!.GetValue<string>()));
        Assert.Equal("6f2c1e0a-3b4d-4e5f-8a9b-0c1d2e3f4a5b", Row("NLSFB-code")["guid"]!.GetValue<string>());
        Assert.True(Row("Materiaal")["is_instance"]!.GetValue<bool>());
        // Without a families list the job reports success false.
        Assert.False(f.Send("enum_family_parameters", new { target_document = doc })["success"]!.GetValue<bool>());
    }

    [Fact]
    public void Nested_families_are_listed_depth_first_up_to_max_depth()
    {
        var doc = f.OpenCopy("families-project.rvt");
        var all = f.Ok("enum_nested_families", new { target_document = doc, scan_all = true });
        // Depth-first order puts Greep, at depth 2 under Deurpaneel, before Plank, Kast's second
        // direct child at depth 1.
        Assert.Equal(new[] { "Deurpaneel", "Greep", "Plank" }, Col(all, "relations", "nested"));
        Assert.Equal(new[] { 1, 2, 1 }, all["relations"]!.AsArray().Select(r => r!["depth"]!.GetValue<int>()));
        // With max_depth 0, only Kast's direct children are listed and Greep is left out.
        Assert.Equal(new[] { "Deurpaneel", "Plank" }, Col(f.Ok("enum_nested_families", new { target_document = doc, families = new[] { "Kast" }, max_depth = 0 }), "relations", "nested"));
    }

    [Fact]
    public void Renaming_nested_families_in_an_rfa_takes_the_map_before_the_regex_and_saves_only_for_real()
    {
        var rfa = Copy("families-samenstel.rfa");
        // A row in renames wins over regex_from: Blad_oud matches _oud$ but is mapped to Poot_oud
        // instead. Poot_oud, which has no row in renames, loses its _oud suffix through the regex.
        object Req(bool dry) => new { rfa_path = rfa, dry_run = dry, regex_from = "_oud$", renames = new[] { new { old_name = "lade", new_name = "Lade 600" }, new { old_name = "Blad_oud", new_name = "Poot_oud" } } };
        var dry = f.Ok("rename_nested_families_rfa", Req(true));
        // The Blad_oud row is an error, because Poot_oud is still the name of the first nested
        // family.
        Assert.Equal(new[] { "would_rename", "error", "would_rename" }, Col(dry, "results", "status"));
        Assert.Equal(new[] { "Poot", "Poot_oud", "Lade 600" }, Col(dry, "results", "new_name"));
        // The dry run left the file as it was, so it still contains Poot_oud.
        Assert.Contains("Poot_oud", File.ReadAllText(rfa));

        // The real run saves two renames; the error row is not counted.
        Assert.Equal(2, f.Ok("rename_nested_families_rfa", Req(false))["renamed"]!.GetValue<int>());
        // Reading the file back shows the saved names: Poot and Lade 600 took effect, while
        // Blad_oud kept its name.
        var again = f.Ok("rename_nested_families_rfa", new { rfa_path = rfa });
        Assert.Equal(new[] { "Poot", "Blad_oud", "Lade 600" }, Col(again, "results", "old_name"));
        // Without rfa_path the request is refused.
        Assert.Contains("ontbreekt", f.Send("rename_nested_families_rfa", new { dry_run = false })["error"]!.GetValue<string>());
    }

    [Fact]
    public void System_types_of_model_categories_are_listed_with_their_parameters()
    {
        var doc = f.OpenCopy("families-project.rvt");
        // ignore_params is sent padded and in lower case. The first type's params then hold just
        // Type Comments and Description.
        var data = f.Ok("enum_system_family_parameters", new { target_document = doc, ignore_params = new[] { " cost " } });
        Assert.Equal(new[] { "Binnenwand 100", "Vloer 250" }, Col(data, "types", "type_name"));
        Assert.Equal(new[] { "Type Comments", "Description" }, Col(data["types"]![0]!, "params", "name"));
    }

    [Fact]
    public void Family_grid_loads_the_family_when_missing_and_places_cols_by_rows_on_the_level()
    {
        var doc = f.OpenCopy("families-project.rvt");
        // A count of 3 by 2 asks for six instances on Level 1, with the family loaded from
        // family_path when the symbol is absent.
        object Req(bool dry, string symbol = "Tafel 1800") => new { target_document = doc, family_symbol = symbol, family_path = Path.Combine(f.DataDir, "families-tafel.rfa"), count = new[] { 3, 2 }, spacing_mm = new[] { 2000, 1500 }, level_name = "Level 1", instance_params = new { Kleur = "rood", Comments = "rooster" }, dry_run = dry };
        var dry = f.Ok("place_family_grid", Req(true));
        // The dry run neither loads the family nor places anything: the symbol is still absent and
        // six placements are planned.
        Assert.Equal((false, 6), (dry["symbol_present"]!.GetValue<bool>(), dry["would_place"]!.GetValue<int>()));
        var run = f.Ok("place_family_grid", Req(false));
        Assert.Equal((6, "Level 1"), (run["placed"]!.GetValue<int>(), run["level"]!.GetValue<string>()));
        // The last instance reports both instance parameters set, in request order.
        Assert.Equal(new[] { "Kleur", "Comments" }, run["results"]![5]!["params_set"]!.AsArray().Select(x => x!.GetValue<string>()));
        // @params escapes the C# keyword so the request sends a field named params. Reading the
        // values back confirms they reached the model.
        var read = f.Ok("read_parameter_values", new { target_document = doc, element_ids = new[] { run["results"]![5]!["element_id"]!.GetValue<long>() }, @params = new[] { "Kleur", "Comments" } });
        Assert.Equal(("rood", "rooster"), (read["rows"]![0]!["values"]!["Kleur"]!["value"]!.ToString(), read["rows"]![0]!["values"]!["Comments"]!["value"]!.ToString()));
        // After the real run the family stays loaded, so a new dry run finds the symbol.
        Assert.True(f.Ok("place_family_grid", Req(true))["symbol_present"]!.GetValue<bool>());
        // A symbol name the family does not hold is refused, even with family_path given.
        Assert.Contains("niet gevonden", f.Send("place_family_grid", Req(false, "Onbekend"))["error"]!.GetValue<string>());
    }
}
