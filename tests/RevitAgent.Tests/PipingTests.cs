/*
 * Runs the piping commands end to end on a fresh copy of piping-model.rvt per test, mostly with a
 * dry run first and a real run of the same request after. After a run the tests check the model
 * through get_connectors, comparing what each connector is joined to against the ids the command
 * returned. In that way the tap and tee joins, caps, split pipes and run fittings are proved by
 * the connections in the model and not only by the response. Element ids such as 201, 202 and 209
 * refer to fixed elements of the test model, which the class summary describes.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>The piping jobs through the server, on a model with a PVC main (110 mm) and branches
/// (one of 50 mm, one of 110 mm, one 100 mm beside the second), pipes to cap, a pipe for an
/// accessory, an open pipe end for a run, pipe types PVC (tap, tee, cap, transition rules) and
/// Staal (tee only), a rectangular duct type and an accessory family.</summary>
[Collection("revit")]
public class PipingTests(RevitFixture f)
{
    /// <summary>
    /// Gives the status of each result, in request order.
    /// </summary>
    private static string[] Statuses(JsonNode data) => data["results"]!.AsArray().Select(r => r!["status"]!.GetValue<string>()).ToArray();
    private static string S(JsonNode n) => n.GetValue<string>();

    /// <summary>
    /// Asks get_connectors for one element and returns its single entry. Later assertions index
    /// into its connectors array, so they rely on the order of connectors being stable between
    /// calls.
    /// </summary>
    private JsonNode Connectors(string doc, long id) => f.Ok("get_connectors", new { target_document = doc, element_ids = new[] { id } })["elementen"]![0]!;

    [Fact]
    public void Get_connectors_gives_the_ends_of_a_pipe_and_marks_elements_without_connectors()
    {
        var doc = f.OpenCopy("piping-model.rvt");
        // Mixes a pipe (202), an element without connectors (101) and an id that does not exist
        // (999). Each of them gets its own entry, in request order.
        var els = f.Ok("get_connectors", new { target_document = doc, element_ids = new[] { 202, 101, 999 } })["elementen"]!;
        // Connector 1 is the second end of pipe 202. Its direction points along −y.
        var end = els[0]!["connectors"]![1]!;
        Assert.Equal(new[] { 2000.0, 500, 2500 }, end["origin_mm"]!.AsArray().Select(x => x!.GetValue<double>()));
        Assert.Equal(new[] { 0.0, -1, 0 }, end["richting"]!.AsArray().Select(x => x!.GetValue<double>()));
        // Both ends of the pipe are still open.
        Assert.Equal((50.0, "DomesticColdWater", 2), (end["diameter_mm"]!.GetValue<double>(), S(end["systeemclassificatie"]!), els[0]!["open_connectors"]!.GetValue<int>()));
        Assert.Contains("geen connectors", S(els[1]!["fout"]!));
        Assert.Equal("niet gevonden", S(els[2]!["fout"]!));
    }

    [Fact]
    public void Connect_to_pipe_chooses_tap_for_a_smaller_branch_and_tee_otherwise_and_refuses_one_too_close_to_a_fitting()
    {
        var doc = f.OpenCopy("piping-model.rvt");
        // Three branches on main 201: 202 is smaller than the main, 203 has the same 110 mm, and
        // 205 is 100 mm and lies beside 203.
        object Req(bool dry) => new
        {
            target_document = doc, dry_run = dry,
            connections = new[] { new { branch_id = 202, main_id = 201 }, new { branch_id = 203, main_id = 201 }, new { branch_id = 205, main_id = 201 } },
        };
        var plan = f.Ok("connect_to_pipe", Req(true));
        Assert.Equal(new[] { "plan", "plan", "plan" }, Statuses(plan));
        // The mode is chosen from the sizes: a branch smaller than the main gets a tap and an
        // equal branch gets a tee, so 205 at 100 mm against 110 mm is also a tap.
        Assert.Equal(new[] { "tap", "tee", "tap" }, plan["results"]!.AsArray().Select(r => S(r!["mode"]!)));
        Assert.Contains("T-stuk PVC : Standaard", plan["results"]![1]!["tap_regels"]!["hoofdleiding"]!["tee"]!.AsArray().Select(x => S(x!)));
        // The plan already warns that 205 will be refused when the job is run.
        Assert.Contains("bij uitvoeren wordt deze geweigerd", S(plan["results"]![2]!["waarschuwingen"]![0]!));
        // Planning does not touch the model, so both ends of the main are still open.
        Assert.Equal(2, Connectors(doc, 201)["open_connectors"]!.GetValue<int>());

        var run = f.Ok("connect_to_pipe", Req(false));
        // The branches are handled in order. 205 is refused because the tee placed for 203 just
        // before lies too close to it.
        Assert.Equal(new[] { "verbonden", "verbonden", "geweigerd" }, Statuses(run));
        var (tap, tee) = (run["results"]![0]!, run["results"]![1]!);
        Assert.Equal(("tap", "Tap", "tee", "Tee"), (S(tap["mode_gebruikt"]!), S(tap["fitting_part_type"]!), S(tee["mode_gebruikt"]!), S(tee["fitting_part_type"]!)));
        // The reason is the second error of the refused branch, not the first.
        Assert.Contains("van fitting", S(run["results"]![2]!["fouten"]![1]!));
        var teeId = tee["fitting_id"]!.GetValue<long>();
        // The main's second end is now joined to the new tee.
        Assert.Equal(teeId, Connectors(doc, 201)["connectors"]![1]!["verbonden_met"]![0]!.GetValue<long>());
        Assert.Equal(tap["fitting_id"]!.GetValue<long>(), Connectors(doc, 202)["connectors"]![1]!["verbonden_met"]![0]!.GetValue<long>());
        // Every connector of the tee is joined, so none is left open.
        Assert.Equal(0, Connectors(doc, teeId)["open_connectors"]!.GetValue<int>());
    }

    [Fact]
    public void Cap_open_ends_caps_pipes_inside_the_box_and_skips_partly_outside_ones_and_types_without_caps()
    {
        var doc = f.OpenCopy("piping-model.rvt");
        // The box runs from x −100 to 6000, y 7000 to 9500 and z 0 to 5000 mm. Pipes lying wholly
        // inside it are capped, and a pipe that crosses its edge is left alone.
        object Req(bool dry) => new { target_document = doc, dry_run = dry, within_bbox = new { min_mm = new[] { -100, 7000, 0 }, max_mm = new[] { 6000, 9500, 5000 } } };
        // The first pipe is refused because its type has no Caps rule, and the last lies partly
        // outside the box.
        Assert.Equal(new[] { "geweigerd", "zou_afdoppen", "zou_afdoppen", "deels_buiten_box" }, Statuses(f.Ok("cap_open_ends", Req(true))));
        var run = f.Ok("cap_open_ends", Req(false));
        Assert.Equal(new[] { "geweigerd", "afgedopt", "afgedopt", "deels_buiten_box" }, Statuses(run));
        Assert.Contains("geen Caps-regel", S(run["results"]![0]!["fouten"]![0]!));
        // The two capped pipes have two ends each, which gives four caps.
        Assert.Equal(4, run["cap_ids"]!.AsArray().Count);
        Assert.Equal(0, Connectors(doc, 206)["open_connectors"]!.GetValue<int>());
        // Pipe 208, which lies partly outside the box, keeps both ends open.
        Assert.Equal(2, Connectors(doc, 208)["open_connectors"]!.GetValue<int>());
    }

    [Fact]
    public void Insert_pipe_accessory_splits_the_pipe_or_goes_on_an_open_end_and_refuses_a_point_off_the_axis_or_too_close_to_one()
    {
        var doc = f.OpenCopy("piping-model.rvt");
        // All items use pipe 209 with a 200 mm minimum distance to fittings. Item 0 is a point on
        // the axis, item 1 the pipe's start end, item 2 a point 80 mm off the axis in y, and item
        // 3 a point 200 mm from item 0.
        object Req(bool dry) => new
        {
            target_document = doc, dry_run = dry, min_fitting_distance_mm = 200, items = new object[]
            {
                new { pipe_id = 209, type = "DN50", point_mm = new[] { 2000, -5000, 2500 } },
                new { pipe_id = 209, type = "DN50", at_end = "start" },
                new { pipe_id = 209, type = "DN50", point_mm = new[] { 3000, -4920, 2500 } },
                new { pipe_id = 209, type = "DN50", point_mm = new[] { 1800, -5000, 2500 } },
            },
        };
        // The plan rejects only the point off the axis. Item 3 still passes here because the pipe
        // has not been split yet.
        Assert.Equal(new[] { "zou_plaatsen", "zou_plaatsen", "fout", "zou_plaatsen" }, Statuses(f.Ok("insert_pipe_accessory", Req(true))));
        var run = f.Ok("insert_pipe_accessory", Req(false));
        // In the real run the split made by item 0 creates a new pipe end near x 2000. The error
        // puts that end 125 mm from item 3, which is under the 200 mm minimum.
        Assert.Equal(new[] { "geplaatst", "geplaatst", "fout", "fout" }, Statuses(run));
        Assert.Contains("van de hartlijn", S(run["results"]![2]!["fouten"]![0]!));
        Assert.Contains("125 mm van een einde van de leiding (minimaal 200)", S(run["results"]![3]!["fouten"]![0]!));
        // Item 0 splits the pipe, and its two halves come back in pipe_ids_na.
        var halves = run["results"]![0]!["pipe_ids_na"]!.AsArray().Select(x => x!.GetValue<long>()).ToArray();
        var inPipe = Connectors(doc, run["results"]![0]!["element_id"]!.GetValue<long>())["connectors"]!.AsArray();
        // Each connector of the inserted accessory is joined to one half, in the same order as the
        // ids.
        Assert.Equal(halves, inPipe.Select(c => c!["verbonden_met"]![0]!.GetValue<long>()));
        var onEnd = Connectors(doc, run["results"]![1]!["element_id"]!.GetValue<long>())["connectors"]!.AsArray();
        // The accessory on the start end reaches to x −150, and its first connector is joined to
        // pipe 209.
        Assert.Equal(new[] { -150.0, -5000, 2500 }, onEnd[1]!["origin_mm"]!.AsArray().Select(x => x!.GetValue<double>()));
        Assert.Equal(209L, onEnd[0]!["verbonden_met"]![0]!.GetValue<long>());
    }

    [Fact]
    public void Duplicate_mep_type_copies_routing_preferences_and_sets_params_and_finds_the_copy_again()
    {
        var doc = f.OpenCopy("piping-model.rvt");
        // Sent with Send instead of Ok because the name with a colon must fail. The error is read
        // from the response itself.
        Assert.Contains("bevat een teken", S(f.Send("duplicate_mep_type", new { target_document = doc, source_type = "PVC", new_name = "PVC: kopie" })["error"]!));
        object Req(bool dry) => new { target_document = doc, dry_run = dry, source_type = "PVC", new_name = "PVC kopie", @params = new Dictionary<string, string> { ["Type Comments"] = "kopie" } };
        // The dry run only reports zou_maken.
        Assert.Equal("zou_maken", S(f.Ok("duplicate_mep_type", Req(true))["status"]!));
        var made = f.Ok("duplicate_mep_type", Req(false));
        Assert.Equal(("gemaakt", "gezet"), (S(made["status"]!), S(made["params"]!["Type Comments"]!["status"]!)));
        // The Junctions routing rules are reported as the pair [2, 2] for the copy.
        Assert.Equal(new[] { 2, 2 }, made["routing_regels"]!["Junctions"]!.AsArray().Select(x => x!.GetValue<int>()));
        // A second real run finds the copy by its name and does not make another one.
        Assert.Equal("bestond", S(f.Ok("duplicate_mep_type", Req(false))["status"]!));
    }

    [Fact]
    public void Create_mep_runs_makes_elbows_and_a_transition_connects_the_end_and_refuses_reversal_and_a_change_without_transition_rule()
    {
        var doc = f.OpenCopy("piping-model.rvt");
        // Builds a pipe run with one diameter per segment, so the points array holds one more
        // entry than diams. connect_end_to names an element for the run's last end.
        object Pipe(string type, double[][] pts, int[] diams, long? end = null)
            => new { kind = "pipe", system_type = "Koud water", segment_type = type, level = "Level 0", points_mm = pts, segment_diameters_mm = diams, connect_end_to = end };
        // Run 0 bends at (14000,0), (14000,6000) and (20000,6000) and goes from 80 to 50 mm at the
        // straight point (14000,4000). Run 1 is a duct with one bend. Run 2 turns back from x 1000
        // to x 500. Run 3 goes from 80 to 50 mm on Staal, whose only rule is for tees.
        object Req(bool dry) => new
        {
            target_document = doc, dry_run = dry, runs = new object[]
            {
                Pipe("PVC", new[] { new[] { 12000.0, 0, 2500 }, new[] { 14000.0, 0, 2500 }, new[] { 14000.0, 4000, 2500 }, new[] { 14000.0, 6000, 2500 }, new[] { 20000.0, 6000, 2500 }, new[] { 20000.0, 7500, 2500 } }, new[] { 80, 80, 50, 50, 50 }, 211),
                new { kind = "duct", system_type = "Toevoer", segment_type = "Rechthoekig", level = "Level 0", width_mm = 400, height_mm = 200, points_mm = new[] { new[] { 0, 20000, 3000 }, new[] { 5000, 20000, 3000 }, new[] { 5000, 24000, 3000 } } },
                Pipe("PVC", new[] { new[] { 0.0, 30000, 2500 }, new[] { 1000.0, 30000, 2500 }, new[] { 500.0, 30000, 2500 } }, new[] { 50, 50 }),
                Pipe("Staal", new[] { new[] { 0.0, 32000, 2500 }, new[] { 1000.0, 32000, 2500 }, new[] { 2000.0, 32000, 2500 } }, new[] { 80, 50 }),
            },
        };
        var plan = f.Ok("create_mep_runs", Req(true));
        Assert.Equal(new[] { "zou_maken", "zou_maken", "fout", "fout" }, Statuses(plan));
        // Three bends and one transition are planned for run 0, and its end is to be joined to 211
        // by lengthening.
        Assert.Equal((3, 1, "verlengen"), (plan["results"]![0]!["bochten_gepland"]!.GetValue<int>(), plan["results"]![0]!["verlopen_gepland"]!.GetValue<int>(), S(plan["results"]![0]!["verbindingen"]!["end"]!["methode"]!)));
        Assert.Contains("richting keert om", S(plan["results"]![2]!["fouten"]![0]!));
        Assert.Contains("geen Transitions-regel", S(plan["results"]![3]!["fouten"]![0]!));

        var run = f.Ok("create_mep_runs", Req(false));
        Assert.Equal(new[] { "gemaakt", "gemaakt", "fout", "fout" }, Statuses(run));
        var pipeRun = run["results"]![0]!;
        // The four fittings are three elbows and one transition. Their 4 × 2 joined segment ends
        // plus the end joined to 211 make 9.
        Assert.Equal((4, 9, true), (pipeRun["fitting_ids"]!.AsArray().Count, pipeRun["verbonden_segmentuiteinden"]!.GetValue<int>(), pipeRun["verbindingen"]!["end"]!["gelukt"]!.GetValue<bool>()));
        var transition = Connectors(doc, pipeRun["verloop_ids"]![0]!.GetValue<long>());
        Assert.Equal("Verloop PVC", S(transition["family"]!));
        // The transition's two connectors carry the diameters on either side of the change, 80
        // then 50.
        Assert.Equal(new[] { 80.0, 50 }, transition["connectors"]!.AsArray().Select(c => c!["diameter_mm"]!.GetValue<double>()));
        var last = pipeRun["segment_ids"]![4]!.GetValue<long>();
        // The last of the five segments is the one joined to pipe 211.
        Assert.Equal(last, Connectors(doc, 211)["connectors"]![0]!["verbonden_met"]![0]!.GetValue<long>());
        // The duct's single bend gives exactly one fitting.
        Assert.Single(run["results"]![1]!["fitting_ids"]!.AsArray());
    }
}
