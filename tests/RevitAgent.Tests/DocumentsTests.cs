/*
 * Sends the document jobs through the shared fixture and checks the JSON each one returns. Every
 * test works on fresh copies of the models in the data folder, so saves, renames and deletes in
 * one test never touch another test's model. Most tests run a job as a dry run first and then for
 * real on the same copy, so the first pass also shows that the dry run left the model unchanged.
 * Status arrays are compared in request order, which ties each status to the id or path sent in
 * the same position.
 */
using System.Text.Json.Nodes;
using Autodesk.Revit.UI;
using RevitStandIn;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>
/// Tests in the same xUnit collection run one at a time and share the RevitFixture, which matters
/// because they all work through one host and its open documents.
/// </summary>
[Collection("revit")]
public class DocumentsTests(RevitFixture f)
{
    /// <summary>Copies a model from tests/data under a unique name without opening it.</summary>
    private string Copy(string file)
    {
        // An eight-character slice of a fresh Guid keeps each copy's name distinct, so
        // documents-gedeeld.rvt becomes documents-gedeeld-<8 hex>.rvt. A test that copies the same
        // model twice, as the first test does, therefore gets two separate files in TempDir.
        var path = Path.Combine(f.TempDir, Path.GetFileNameWithoutExtension(file) + "-" + Guid.NewGuid().ToString("N")[..8] + ".rvt");
        File.Copy(Path.Combine(f.DataDir, file), path);
        return path;
    }

    /// <summary>
    /// Reads the status of each entry in results, in reply order. A reply with no results throws
    /// here, so that failure shows up as an exception rather than as an empty array.
    /// </summary>
    private static string[] Statuses(JsonNode d) => d["results"]!.AsArray().Select(r => r!["status"]!.GetValue<string>()).ToArray();

    [Fact]
    public void Open_document_applies_workset_and_detach_options_and_reports_the_missing_link_dialog()
    {
        var path = Copy("documents-gedeeld.rvt");
        // With worksets set to geen, the reply counts 3 in worksets_dicht and names the one link
        // that was not loaded.
        var d = f.Ok("open_document", new { path, worksets = "geen" });
        Assert.True(d["is_workshared"]!.GetValue<bool>());
        Assert.Equal(3, d["worksets_dicht"]!.GetValue<int>());
        Assert.Equal("[\"Installaties.rvt\"]", d["links_niet_geladen"]!.ToJsonString());
        // Single fails the test if the open raised no dialog or more than one. The recorded dialog
        // carries the job name plus the opened file's name as its context.
        var dialog = d["dialogs"]!.AsArray().Single()!;
        Assert.Equal("TaskDialog_Unresolved_References", dialog["dialog_id"]!.GetValue<string>());
        Assert.Equal("open_document " + Path.GetFileName(path), dialog["context"]!.GetValue<string>());
        Assert.Equal(1, dialog["beantwoord"]!.GetValue<int>());

        // Detaching needs its own fresh copy because the first copy is already open. A detached
        // model reports no workshare, a title ending in _detached and an empty path.
        var detached = f.Ok("open_document", new { path = Copy("documents-gedeeld.rvt"), detach = "weggooien" });
        Assert.False(detached["is_workshared"]!.GetValue<bool>());
        Assert.EndsWith("_detached", detached["title"]!.GetValue<string>());
        Assert.Equal("", detached["path"]!.GetValue<string>());

        // A path that does not exist refuses the request as a whole, so the error is read from
        // f.Send rather than f.Ok.
        var missing = f.Send("open_document", new { path = Path.Combine(f.TempDir, "nergens.rvt") });
        Assert.Contains("Bestand niet gevonden", missing["error"]!.GetValue<string>());
    }

    [Fact]
    public void Open_document_ui_opens_the_model_and_makes_it_the_active_document()
    {
        // The job changes the active UI document, so the current one is kept here and put back in
        // finally through reflection on the ActiveUIDocument property. Both the read and the write
        // run on the host's main thread through OnMain.
        var before = f.Host.OnMain(app => app.ActiveUIDocument);
        try
        {
            var d = f.Ok("open_document_ui", new { path = Copy("documents-gebouw.rvt") });
            Assert.True(d["getoond"]!.GetValue<bool>());
            // The reply's title must name the document that the UI application now shows as
            // active.
            Assert.Equal(d["title"]!.GetValue<string>(), Session.UIApplication.ActiveUIDocument.Document.Title);
        }
        finally { f.Host.OnMain(app => { typeof(UIApplication).GetProperty("ActiveUIDocument")!.SetValue(app, before); return 0; }); }
    }

    [Fact]
    public void Saved_and_saved_as_models_open_again_with_the_change_and_unsaved_or_taken_paths_are_refused()
    {
        var title = f.OpenCopy("documents-gebouw.rvt");
        // The rename marks what gets saved: element 110 is given the name Bewaard before either
        // save.
        f.Ok("rename_elements", new { target_document = title, element_id = 110, new_name = "Bewaard", dry_run = false });
        var path = f.Ok("save_document", new { target_document = title })["path"]!.GetValue<string>();
        var asPath = Path.Combine(f.TempDir, "als-" + title + ".rvt");
        // save_document_as names the document after the new file, so it answers with als- plus the
        // old title.
        Assert.Equal("als-" + title, f.Ok("save_document_as", new { target_document = title, path = asPath })["document"]!.GetValue<string>());
        // The model now lives at asPath, so opening the first path reads the saved file.
        var reopened = f.Ok("open_document", new { path })["title"]!.GetValue<string>();
        // A second rename to Bewaard that comes back unchanged proves the reopened file holds the
        // first rename. The next line checks the same for the save-as copy, which is still open
        // under its new name.
        Assert.Equal("unchanged", Statuses(f.Ok("rename_elements", new { target_document = reopened, element_id = 110, new_name = "Bewaard" }))[0]);
        Assert.Equal("unchanged", Statuses(f.Ok("rename_elements", new { target_document = "als-" + title, element_id = 110, new_name = "Bewaard" }))[0]);

        // Project1 has no file to save to, so save_document answers with an error inside the f.Ok
        // reply that points to save_document_as.
        Assert.Contains("save_document_as", f.Ok("save_document", new { target_document = "Project1" })["error"]!.GetValue<string>());
        // Saving as onto asPath, which the earlier save-as already created, is refused.
        Assert.Contains("already exists", f.Send("save_document_as", new { target_document = reopened, path = asPath })["error"]!.GetValue<string>());
    }

    [Fact]
    public void Load_links_links_each_new_file_once_and_the_saved_link_loads_on_open()
    {
        var title = f.OpenCopy("documents-gebouw.rvt");
        var link = Copy("documents-constructie.rvt");
        // The same link path appears twice, with a missing file between them, to show that each
        // file is linked only once per request.
        var paths = new[] { link, Path.Combine(f.TempDir, "ontbreekt.rvt"), link };
        Assert.Equal(new[] { "zou linken", "bestand ontbreekt", "zou linken" }, Statuses(f.Ok("load_links", new { target_document = title, paths })));
        // In the real run the third entry reports al gelinkt because the first entry of the same
        // request already linked that file. The dry run reported zou linken for both, since
        // nothing had been linked yet.
        var real = f.Ok("load_links", new { target_document = title, paths, dry_run = false });
        Assert.Equal(new[] { "gelinkt", "bestand ontbreekt", "al gelinkt" }, Statuses(real));
        Assert.Equal("LinkLoaded", real["results"]![0]!["load_result"]!.GetValue<string>());

        var path = f.Ok("save_document", new { target_document = title })["path"]!.GetValue<string>();
        // Saving as elsewhere moves the open document off the first path, so the following
        // open_document reads the saved file.
        f.Ok("save_document_as", new { target_document = title, path = Path.Combine(f.TempDir, "verplaatst-" + title + ".rvt") });
        var reopened = f.Ok("open_document", new { path });
        // No unloaded links and no dialogs on reopening show that the link was stored with the
        // saved model.
        Assert.Empty(reopened["links_niet_geladen"]!.AsArray());
        Assert.Equal(0, reopened["dialogs_count"]!.GetValue<int>());
    }

    [Fact]
    public void Change_element_type_tries_in_a_dry_run_then_changes_only_elements_the_type_fits()
    {
        var title = f.OpenCopy("documents-gebouw.rvt");
        // Each id covers one outcome, in order: switchable, already of the type, type does not
        // fit, and an id the model lacks.
        var ids = new[] { 120, 121, 140, 999 };
        Assert.Equal(new[] { "zou wisselen", "al dit type", "type past niet bij dit element", "niet gevonden" },
            Statuses(f.Ok("change_element_type", new { target_document = title, element_ids = ids, new_type_name = "Wand 200" })));
        // Only the first element changes in the real run; the other three keep the statuses the
        // dry run gave them.
        Assert.Equal(new[] { "gewisseld", "al dit type", "type past niet bij dit element", "niet gevonden" },
            Statuses(f.Ok("change_element_type", new { target_document = title, element_ids = ids, new_type_name = "Wand 200", dry_run = false })));
        // Asking by new_type_id 111 finds element 120 already of that type, which ties the name
        // Wand 200 to id 111 after the switch above.
        Assert.Equal("al dit type", Statuses(f.Ok("change_element_type", new { target_document = title, element_ids = new[] { 120 }, new_type_id = 111 }))[0]);
        // An unknown type name fails the whole request with ok false instead of giving a status
        // per element.
        Assert.False(f.Ok("change_element_type", new { target_document = title, element_ids = ids, new_type_name = "Wand 999" })["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void Get_sheet_detail_lists_viewports_with_filters_schedules_and_title_blocks()
    {
        var title = f.OpenCopy("documents-gebouw.rvt");
        // The fragment plattegr is enough to find sheet A101.
        var d = f.Ok("get_sheet_detail", new { target_document = title, sheet_name = "plattegr" });
        Assert.Equal("A101", d["sheet_number"]!.GetValue<string>());
        var vps = d["viewports"]!.AsArray();
        Assert.Equal(new[] { "Level 0", "Level 1" }, vps.Select(v => v!["view_name"]!.GetValue<string>()));
        // Positions are compared as JSON text, so the centre must come back exactly as [305,152].
        Assert.Equal("[305,152]", vps[0]!["center_mm"]!.ToJsonString());
        Assert.Equal("Plattegrond sjabloon", vps[0]!["view_template"]!.GetValue<string>());
        // Filters are listed per viewport with their visibility in that view, in the order shown.
        Assert.Equal("[{\"name\":\"Brandwanden\",\"visible\":true},{\"name\":\"Dragend\",\"visible\":false}]", vps[0]!["filters"]!.ToJsonString());
        Assert.Equal("[{\"name\":\"Deurstaat\",\"point_mm\":[762,457]}]", d["schedules"]!.ToJsonString());
        var tb = d["titleblocks"]!.AsArray().Single()!;
        Assert.Equal("A1 metrisch", tb["family"]!.GetValue<string>());
        Assert.Equal("{\"Mark\":\"TB-1\"}", tb["parameters"]!.ToJsonString());
        // A sheet that cannot be found gives ok false.
        Assert.False(f.Ok("get_sheet_detail", new { target_document = title, sheet_name = "Z999" })["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void Export_views_image_reports_the_new_png_per_view_and_counts_only_views_that_gave_files()
    {
        var title = f.OpenCopy("documents-gebouw.rvt");
        var request = new { target_document = title, output_dir = Path.Combine(f.TempDir, "png-" + title) };
        // Without view_names the reply lists three views in the asserted order, each with the
        // files it produced.
        var d = f.Ok("export_views_image", request);
        Assert.Equal(new[] { "Detail deur", "Level 0", "Level 1" }, d["views"]!.AsArray().Select(v => v!["view"]!.GetValue<string>()));
        Assert.Equal("[\"Level 0 - Floor Plan - Level 0.png\"]", d["views"]![1]!["files"]!.ToJsonString());
        // exported counts only views that produced a new file, so three views with three PNGs on
        // disk give 3.
        Assert.Equal(3, d["exported"]!.GetValue<int>());
        Assert.Equal(3, Directory.GetFiles(request.output_dir, "*.png").Length);
        // Exporting again overwrites the same files: nothing new, so nothing counts as exported.
        Assert.Equal(0, f.Ok("export_views_image", request)["exported"]!.GetValue<int>());
        // Naming a view that does not exist fails the request with ok false.
        Assert.False(f.Ok("export_views_image", new { request.target_document, request.output_dir, view_names = new[] { "Bestaat niet" } })["ok"]!.GetValue<bool>());
    }

    [Fact]
    public void Rename_elements_checks_expected_names_in_a_dry_run_then_renames()
    {
        var title = f.OpenCopy("documents-gebouw.rvt");
        // One row per outcome: a plain rename; a row whose expected_name does not match element
        // 121; a new name that element 163 already has; and an id the model lacks.
        var renames = new object[]
        {
            new { element_id = 110, new_name = "Wand 100 A1" }, new { element_id = 121, new_name = "X", expected_name = "Oud" },
            new { element_id = 163, new_name = "Detail deur" }, new { element_id = 9999, new_name = "Y" },
        };
        Assert.Equal(new[] { "would_rename", "stale_id", "unchanged", "not_found" }, Statuses(f.Ok("rename_elements", new { target_document = title, renames })));
        var real = f.Ok("rename_elements", new { target_document = title, renames, dry_run = false });
        Assert.Equal(new[] { "renamed", "stale_id", "unchanged", "not_found" }, Statuses(real));
        // renamed counts only rows that changed, so the stale, unchanged and missing rows leave it
        // at 1.
        Assert.Equal(1, real["renamed"]!.GetValue<int>());
    }

    [Fact]
    public void Delete_elements_reports_the_cascade_and_the_door_its_wall_already_took()
    {
        var title = f.OpenCopy("documents-gebouw.rvt");
        // The first row is stale because element 121 is not named Oud. The second deletes element
        // 120, and the third asks for element 140, which the delete of 120 takes with it.
        var deletes = new object[] { new { element_id = 121, expected_name = "Oud" }, new { element_id = 120 }, new { element_id = 140 }, new { element_id = 4444 } };
        Assert.Equal(new[] { "stale_id", "would_delete", "would_delete", "not_found" }, Statuses(f.Ok("delete_elements", new { target_document = title, deletes })));
        var real = f.Ok("delete_elements", new { target_document = title, deletes, dry_run = false });
        // In the dry run 140 still reported would_delete. After the real run it is already_deleted
        // because it went as a dependent of 120, whose row lists it in dependent_ids.
        Assert.Equal(new[] { "stale_id", "deleted", "already_deleted", "not_found" }, Statuses(real));
        Assert.Equal("[140]", real["results"]![1]!["dependent_ids"]!.ToJsonString());
        // total_cascade comes to 2 in a request where only element 120 was deleted and took
        // element 140 with it.
        Assert.Equal(2, real["total_cascade"]!.GetValue<int>());
        // The transaction was closed, so the model takes the next change.
        Assert.Equal("deleted", Statuses(f.Ok("delete_elements", new { target_document = title, element_id = 121, dry_run = false }))[0]);
    }
}
