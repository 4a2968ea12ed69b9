/*
 * Runs the MEP-model commands end to end through the shared fixture, and each test opens its own
 * copy of mep-model-basis.rvt so its edits stay out of the other tests' models. Most tests build
 * one request in a local function that takes a dry-run flag and then send it up to three times: as
 * a plan, for real, and again as a plan to check that what was made now reports as existing.
 * Assertions read the per-item status strings of the results array in request order, plus chosen
 * fields of each item's payload. The order of items in a request is therefore what ties each
 * assertion to its input.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>The MEP-model jobs through the server, on a model with a row of three areas between
/// walls (rooms 101 and 102 placed, a door between them, the third area free) and two links.</summary>
[Collection("revit")]
public class MepModelTests(RevitFixture f)
{
    /// <summary>
    /// Gives the status of each entry in data.results, in request order. A missing array or status
    /// makes the test fail with an exception rather than a clean assertion message.
    /// </summary>
    private static string[] Statuses(JsonNode data) => data["results"]!.AsArray().Select(r => r!["status"]!.GetValue<string>()).ToArray();

    [Fact]
    public void Create_walls_makes_new_ones_and_recognises_existing_by_comments_or_geometry()
    {
        var doc = f.OpenCopy("mep-model-basis.rvt");
        // Five walls: a new one topped by Level 1, a new one with a fixed height and comments
        // W-nieuw, one whose endpoints are only 9 mm apart but whose comments W-oost should
        // identify an existing wall, one without comments that should match an existing wall by
        // its line, and one on Level 9, which the model does not have.
        object Walls(bool dry) => new
        {
            target_document = doc, dry_run = dry, walls = new object[]
            {
                new { wall_type = "Generic - 200mm", level = "Level 0", top_level = "Level 1", start_mm = new[] { 0, 8000 }, end_mm = new[] { 6000, 8000 } },
                new { wall_type = "Generic - 100mm", level = "Level 0", height_mm = 2500, start_mm = new[] { 0, 9000 }, end_mm = new[] { 6000, 9000 }, comments = "W-nieuw" },
                new { wall_type = "Generic - 200mm", level = "Level 0", height_mm = 3000, start_mm = new[] { 0, 0 }, end_mm = new[] { 9, 9 }, comments = "W-oost" },
                new { wall_type = "Generic - 200mm", level = "Level 0", top_level = "Level 1", start_mm = new[] { 0, 5000 }, end_mm = new[] { 0, 0 } },
                new { wall_type = "Generic - 200mm", level = "Level 9", height_mm = 3000, start_mm = new[] { 0, 0 }, end_mm = new[] { 1, 0 } },
            },
        };
        // In the plan, new walls report zou_maken, recognised walls report bestond, and the
        // unknown level reports fout.
        var dry = f.Ok("create_walls_bulk", Walls(true));
        Assert.Equal(new[] { "zou_maken", "zou_maken", "bestond", "bestond", "fout" }, Statuses(dry));
        // Entries 2 and 3 show how each existing wall was found: by its comments for the one with
        // W-oost, and by geometry for the one with no comments.
        Assert.Equal(new[] { "comments", "geometrie" }, new[] { 2, 3 }.Select(i => dry["results"]![i]!["herkend_op"]!.GetValue<string>()));
        Assert.Contains("Level 9", dry["results"]![4]!["fouten"]![0]!.GetValue<string>());

        // The real run turns the two zou_maken entries into gemaakt and leaves the recognised
        // walls and the error as they were.
        var run = f.Ok("create_walls_bulk", Walls(false));
        Assert.Equal(new[] { "gemaakt", "gemaakt", "bestond", "bestond", "fout" }, Statuses(run));
        var byTop = run["results"]![0]!["wand"]!;
        // The height of the first wall is derived from its levels. A value of 3000 means Level 1
        // lies 3000 mm above Level 0 in this model.
        Assert.Equal(("Level 1", 3000.0), (byTop["top_level"]!.GetValue<string>(), byTop["hoogte_mm"]!.GetValue<double>()));
        // The thickness of the second wall comes from its type, Generic - 100mm.
        Assert.Equal(100.0, run["results"]![1]!["wand"]!["dikte_mm"]!.GetValue<double>());
        // A further dry run finds the two walls just made as existing as well, so repeating the
        // job does not double them.
        Assert.Equal(new[] { "bestond", "bestond", "bestond", "bestond", "fout" }, Statuses(f.Ok("create_walls_bulk", Walls(true))));
    }

    [Fact]
    public void Shaft_opening_goes_through_two_levels_and_refuses_a_two_point_boundary()
    {
        var doc = f.OpenCopy("mep-model-basis.rvt");
        // Two openings. The first is a 600 × 500 mm rectangle from Level 0 up to 100 mm below
        // Level 1, through the top_offset_mm of -100. The second has a boundary of only two
        // points.
        object Req(bool dry) => new
        {
            target_document = doc, dry_run = dry, openings = new object[]
            {
                new { base_level = "Level 0", top_level = "Level 1", top_offset_mm = -100, boundary_mm = new[] { new[] { 1000, 1000 }, new[] { 1600, 1000 }, new[] { 1600, 1500 }, new[] { 1000, 1500 } } },
                new { base_level = "Level 0", top_level = "Level 1", boundary_mm = new[] { new[] { 0, 0 }, new[] { 500, 0 } } },
            },
        };
        // Sent for real straight away: the valid opening is made, and the two-point boundary fails
        // on its own without stopping the first.
        var run = f.Ok("create_shaft_opening_bulk", Req(false));
        Assert.Equal(new[] { "gemaakt", "fout" }, Statuses(run));
        var shaft = run["results"]![0]!["sparing"]!;
        Assert.Equal(("Level 0", "Level 1", -100.0), (shaft["base_level"]!.GetValue<string>(), shaft["top_level"]!.GetValue<string>(), shaft["top_offset_mm"]!.GetValue<double>()));
        // All four corners of the boundary come back in the echo of the created opening.
        Assert.Equal(4, shaft["hoekpunten_mm"]!.AsArray().Count);
        Assert.Contains("drie", run["results"]![1]!["fouten"]![0]!.GetValue<string>());
        // Only the first entry is checked on the repeat dry run; the opening made above is now
        // recognised as existing.
        Assert.Equal("bestond", Statuses(f.Ok("create_shaft_opening_bulk", Req(true)))[0]);
    }

    [Fact]
    public void Doors_and_windows_go_into_walls_and_a_failed_check_rolls_the_placement_back()
    {
        var doc = f.OpenCopy("mep-model-basis.rvt");
        // Four items. Item 0 is a door hosted by the wall named by W-tussen-2 and flipped to face
        // the other way. Item 1 is a window in wall 202 with an explicit z of 900 mm. Item 2 is at
        // x 15000, beyond its host wall. Item 3 is a window whose hand flip should fail the check
        // made after placement.
        object Req(bool dry) => new
        {
            target_document = doc, dry_run = dry, items = new object[]
            {
                new { host = "W-tussen-2", type = "0915 x 2134mm", level = "Level 0", point_mm = new[] { 8000, 3000 }, flip_facing = true },
                new { host_id = 202, type = "0915 x 1220mm", level = "Level 0", point_mm = new[] { 2000, 5100, 900 } },
                new { host = "W-zuid", type = "0915 x 1220mm", level = "Level 0", point_mm = new[] { 15000, 0 } },
                new { host = "W-west", type = "0915 x 1220mm", level = "Level 0", point_mm = new[] { 0, 2000 }, flip_hand = true },
            },
        };
        // Items 0 and 1 are placed; item 2 is refused before placement and item 3 after it.
        var run = f.Ok("create_doors_windows_openings_bulk", Req(false));
        Assert.Equal(new[] { "geplaatst", "geplaatst", "fout", "fout" }, Statuses(run));
        var door = run["results"]![0]!["locatie"]!;
        // The host name given for the door is resolved to element id 206.
        Assert.Equal(206L, door["host_id"]!.GetValue<long>());
        // With flip_facing the door's facing ends up along +x.
        Assert.Equal(new[] { 1.0, 0, 0 }, door["facing_orientation"]!.AsArray().Select(x => x!.GetValue<double>()));
        // The third coordinate of point_mm is kept as the height of the placed window.
        Assert.Equal(900.0, run["results"]![1]!["locatie"]!["z_mm"]!.GetValue<double>());
        Assert.Contains("buiten de wand", run["results"]![2]!["fouten"]![0]!.GetValue<string>());
        // The failed check undoes the placement of item 3, and the error message says so.
        Assert.Contains("teruggerold", run["results"]![3]!["fouten"]![0]!.GetValue<string>());
        // On the repeat plan, items 0 and 1 exist and item 2 still fails. Item 3 reports
        // zou_plaatsen because its rollback left nothing behind in the model.
        Assert.Equal(new[] { "bestond", "bestond", "fout", "zou_plaatsen" }, Statuses(f.Ok("create_doors_windows_openings_bulk", Req(true))));
    }

    [Fact]
    public void List_mep_types_gives_types_with_routing_rules_systems_and_hosted_families()
    {
        // One call returns every MEP type group of the model. Each assertion checks the first
        // entry of one group.
        var data = f.Ok("list_mep_types", new { target_document = f.OpenCopy("mep-model-basis.rvt") });
        var pvc = data["pipe_types"]![0]!;
        // The PVC pipe type lists its Elbows routing rule as "family : type", and a bend is
        // reported as possible for it.
        Assert.Equal("Bocht PVC : Standaard", pvc["routing_preferences"]!["Elbows"]![0]!.GetValue<string>());
        Assert.True(pvc["bocht_mogelijk"]!.GetValue<bool>());
        Assert.Equal(("Rond", "Rechthoekig"), (data["duct_types"]!["rond"]![0]!["name"]!.GetValue<string>(), data["duct_types"]!["rechthoekig"]![0]!["name"]!.GetValue<string>()));
        Assert.Equal("DomesticColdWater", data["piping_system_types"]![0]!["system_classification"]!.GetValue<string>());
        Assert.Equal("Kabelgoot 300", data["cable_tray_types"]![0]!["name"]!.GetValue<string>());
        // Families are listed per placement type under a key. The first entry of
        // door_family_or_type_missing is a level-hosted family.
        Assert.Equal("OneLevelBasedHosted", data["families"]!["door_family_or_type_missing"]![0]!["placement_type"]!.GetValue<string>());
    }

    [Fact]
    public void Family_instances_go_on_a_level_or_on_a_reference_plane_made_for_the_height()
    {
        var doc = f.OpenCopy("mep-model-basis.rvt");
        // Item 0 gives a type with no family, a 90° rotation and a Comments parameter. Item 1 asks
        // for a host at 2400 mm. Item 2 uses Level 7, which the model does not have.
        var run = f.Ok("place_family_instances", new
        {
            target_document = doc, dry_run = false, items = new object[]
            {
                new { type = "600x600", level = "Level 0", x_mm = 1000, y_mm = 1000, rotation_deg = 90, @params = new { Comments = "K1" } },
                new { family = "Sensor", type = "Standaard", level = "Level 0", x_mm = 2000, y_mm = 2000, host = new { height_mm = 2400 } },
                new { type = "600x600", level = "Level 7", x_mm = 0, y_mm = 0 },
            },
        });
        Assert.Equal(new[] { "geplaatst", "geplaatst", "fout" }, Statuses(run));
        Assert.Equal(90.0, run["results"]![0]!["locatie"]!["rotation_deg"]!.GetValue<double>());
        var host = run["results"]![1]!["host"]!;
        // For the height host a reference plane is created, reported as aangemaakt.
        Assert.Equal("aangemaakt", host["refplane_status"]!.GetValue<string>());
        // The host read back from the placed instance must be the new reference plane itself.
        Assert.Equal(host["refplane_id"]!.GetValue<long>(), host["host_id_gelezen"]!.GetValue<long>());
        // The instance sits at the requested height on that plane.
        Assert.Equal(2400.0, run["results"]![1]!["locatie"]!["z_mm"]!.GetValue<double>());
    }

    [Fact]
    public void Rooms_are_read_with_their_finish_boundary_and_doors()
    {
        var data = f.Ok("get_room_geometry", new { target_document = f.OpenCopy("mep-model-basis.rvt") });
        var kantoor = data["rooms"]![0]!;
        // Room 101's area matches its boundary: (3900 − 100) × (4900 − 100) mm is 3.8 × 4.8 m,
        // which gives 18.24 m².
        Assert.Equal(("101", 18.24), (kantoor["number"]!.GetValue<string>(), kantoor["area_m2"]!.GetValue<double>()));
        // The boundary is compared as exact JSON, so both the order of the corners and integer
        // millimetres are part of the contract.
        Assert.Equal("[[100,4900],[100,100],[3900,100],[3900,4900]]", kantoor["boundary_mm"]!.ToJsonString());
        var deur = kantoor["deuren"]![0]!;
        // The door between the two placed rooms reports its rooms from 102 to 101.
        Assert.Equal(("102", "101"), (deur["from_room_number"]!.GetValue<string>(), deur["to_room_number"]!.GetValue<string>()));
    }

    [Fact]
    public void Create_room_takes_the_free_area_around_the_point_and_dry_run_leaves_none()
    {
        var doc = f.OpenCopy("mep-model-basis.rvt");
        // x 10000 lies in the free third area and x 20000 lies outside every area.
        object Room(int x, bool dry) => new { target_document = doc, level = "Level 0", number = "103", name = "Berging", point_mm = new[] { x, 2500 }, dry_run = dry };
        Assert.Equal("zou_plaatsen", f.Ok("create_room", Room(10000, true))["status"]!.GetValue<string>());
        // The dry run above must not leave a room behind, so only the two original rooms remain.
        Assert.Equal(2, f.Ok("get_room_geometry", new { target_document = doc })["rooms"]!.AsArray().Count);
        // The point outside every area is sent for real.
        var outside = f.Ok("create_room", Room(20000, false));
        // The command itself succeeds (f.Ok checks the envelope), but its data reports ok false
        // and lists the one free area it could have used.
        Assert.False(outside["ok"]!.GetValue<bool>());
        Assert.Single(outside["vrije_gebieden"]!.AsArray());
        var made = f.Ok("create_room", Room(10000, false));
        Assert.Equal(("geplaatst", true), (made["status"]!.GetValue<string>(), made["room"]!["punt_in_room"]!.GetValue<bool>()));
        // Creating number 103 at the same point again reports bestaat_al instead of placing a
        // second room.
        Assert.Equal("bestaat_al", f.Ok("create_room", Room(10000, false))["status"]!.GetValue<string>());
    }

    [Fact]
    public void Links_are_listed_with_transform_and_loaded_on_reload()
    {
        var doc = f.OpenCopy("mep-model-basis.rvt");
        // Puts the linked model in TempDir, the folder where OpenCopy places the opened copy,
        // before any reload is tried.
        File.Copy(Path.Combine(f.DataDir, "mep-model-link.rvt"), Path.Combine(f.TempDir, "mep-model-link.rvt"), true);
        var link = f.Ok("list_link_instances", new { target_document = doc })["links"]![0]!;
        // The link starts out unloaded, and its transform is reported as a 90° rotation in plan.
        Assert.Equal(("Unloaded", 90.0), (link["status"]!.GetValue<string>(), link["transform"]!["rotatie_xy_deg"]!.GetValue<double>()));

        // Without dry_run the command only plans. A name that matches no link goes into
        // niet_gevonden instead of results.
        var dry = f.Ok("reload_links", new { target_document = doc, links = new[] { "mep-model-link", "bestaat-niet" } });
        Assert.Equal(new[] { "zou_laden" }, Statuses(dry));
        Assert.Equal("bestaat-niet", dry["niet_gevonden"]![0]!.GetValue<string>());
        // Without a links list the real reload covers both links of the model; one loads and the
        // other fails.
        Assert.Equal(new[] { "geladen", "fout" }, Statuses(f.Ok("reload_links", new { target_document = doc, dry_run = false })));
        // The name with its .rvt extension matches too. Because the link is now loaded, its status
        // is herladen.
        Assert.Equal("herladen", Statuses(f.Ok("reload_links", new { target_document = doc, dry_run = false, links = new[] { "mep-model-link.rvt" } }))[0]);
        link = f.Ok("list_link_instances", new { target_document = doc })["links"]![0]!;
        Assert.Equal(("Loaded", "mep-model-link"), (link["status"]!.GetValue<string>(), link["linked_document"]!.GetValue<string>()));
    }
}
