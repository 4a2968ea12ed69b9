/*
 * Tests for the add-in's start-up, bridge server, global dialog handling and main-thread
 * dispatcher, all run against one shared RevitFixture. Commands go through the fixture as JSON
 * requests; f.Host.OnMain runs a delegate on the host's main thread, and f.Host.RaiseDialog
 * returns the answer a dialog got, or null if none. Every class is in the "revit" collection, so
 * the tests run one at a time against the same session, log and counters. The log-file test and
 * the dialog-scope test each put back the shared state they change before they end.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using RevitAgent.Addin;
using RevitStandIn;
using Xunit;

namespace RevitAgent.Tests;

[Collection("revit")]
public class StartAndServerTests(RevitFixture f)
{
    [Fact]
    public void Start_gets_the_application_by_reflection_and_opens_an_empty_project()
    {
        // Start already ran when the fixture started, so this test only reads what start-up wrote
        // to the debug log in the fixture's temp dir.
        var log = File.ReadAllText(Path.Combine(f.TempDir, "revit-agent-debug.log"));
        Assert.Contains("Got App via reflection", log);
        Assert.Contains("Default document opened: Project1", log);
        Assert.Equal("Project1", Session.UIApplication.ActiveUIDocument.Document.Title);
        Assert.True(f.Ok("status")["has_app"]!.GetValue<bool>());
    }

    [Fact]
    public void Host_process_serves_until_stdin_closes_then_shuts_down_and_removes_the_discovery_file()
    {
        // A separate host process gets its own temp dir through TMPDIR, so its discovery file
        // cannot clash with the fixture's; the loop polls every 50 ms for up to 30 s.
        var tmp = Directory.CreateTempSubdirectory("revit-host-").FullName;
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "RevitHost.dll"))
        { RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };
        psi.Environment["TMPDIR"] = tmp;
        using var p = Process.Start(psi)!;
        var file = Path.Combine(tmp, "revit-agent-bridge.json");
        var sw = Stopwatch.StartNew();
        while (!File.Exists(file) && sw.ElapsedMilliseconds < 30000) Thread.Sleep(50);
        Assert.True(File.Exists(file));
        var disc = JsonNode.Parse(File.ReadAllText(file))!;
        // The pid in the file must be this child's, which rules out a stale file left by another
        // host.
        Assert.Equal(p.Id, disc["pid"]!.GetValue<int>());
        // Closing stdin is the shutdown signal: the host must exit within 30 s, report a
        // successful OnShutdown on stderr and delete its discovery file.
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(30000));
        Assert.Contains("OnShutdown: Succeeded", p.StandardError.ReadToEnd());
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void Builtin_commands_report_queue_log_and_command_table()
    {
        // Counters are reset first, so the expected total of 1 is the get_levels call alone;
        // reset_counters and status are not counted as enqueued.
        f.Ok("reset_counters");
        f.Ok("get_levels");
        var status = f.Ok("status");
        Assert.Equal(1, status["total_enqueued"]!.GetValue<int>());
        // The key order is fixed and no other keys may appear.
        Assert.Equal(new[] { "version", "has_app", "last_queue_status", "total_enqueued" }, status.AsObject().Select(kv => kv.Key));
        Assert.Contains("2026", status["version"]!.GetValue<string>());
        Assert.Contains(f.Ok("get_log")["log"]!.AsArray(), l => l!.GetValue<string>().Contains("[reset] counters cleared"));

        // Each list_commands entry carries a name, a boolean "schrijft" and a non-empty "uitleg"
        // string; for get_levels, "schrijft" must be false.
        var cmds = f.Ok("list_commands").AsArray();
        var levels = cmds.Single(c => c!["name"]!.GetValue<string>() == "get_levels")!;
        Assert.False(levels["schrijft"]!.GetValue<bool>());
        Assert.False(string.IsNullOrEmpty(levels["uitleg"]!.GetValue<string>()));
    }

    [Fact]
    public void Set_log_file_moves_the_log_and_refuses_an_empty_path()
    {
        // A path of a single space counts as empty and is refused with an error naming "path".
        var empty = f.Send("set_log_file", new { path = " " });
        Assert.False(empty["success"]!.GetValue<bool>());
        Assert.Contains("path", empty["error"]!.GetValue<string>());

        var path = Path.Combine(f.TempDir, "moved.log");
        f.Ok("set_log_file", new { path });
        // The status call after the switch must be logged as "[bridge] status" in the new file.
        f.Ok("status");
        Assert.Contains("[bridge] status", File.ReadAllText(path));
        // Points the log back at revit-agent-debug.log so later tests that read it still find
        // their entries.
        f.Ok("set_log_file", new { path = Path.Combine(f.TempDir, "revit-agent-debug.log") });
    }

    [Fact]
    public void Get_levels_sorts_by_elevation_with_types_stories_and_params()
    {
        var title = f.OpenCopy("levels.rvt");
        var data = f.Ok("get_levels", new { target_document = title });
        Assert.Equal(title, data["document"]!.GetValue<string>());
        var levels = data["levels"]!.AsArray();
        // Levels come back in ascending elevation; the "elevation" field is in feet, so 6 m gives
        // 6 / 0.3048 = 19.685, while the Elevation parameter reads "6000".
        Assert.Equal(new[] { "-1 Kelder", "00 Begane grond", "02 Tweede" }, levels.Select(l => l!["name"]!.GetValue<string>()));
        Assert.Equal(-3.0, levels[0]!["elevation_m"]!.GetValue<double>(), 4);
        Assert.Equal(6.0, levels[2]!["elevation_m"]!.GetValue<double>(), 4);
        Assert.Equal(19.685, levels[2]!["elevation"]!.GetValue<double>(), 3);
        Assert.Equal("Circle Head", levels[0]!["type_name"]!.GetValue<string>());
        Assert.False(levels[0]!["building_story"]!.GetValue<bool>());
        Assert.True(levels[1]!["building_story"]!.GetValue<bool>());
        Assert.Contains(levels[2]!["params"]!.AsArray(), p => p!["name"]!.GetValue<string>() == "Elevation" && p["value"]!.GetValue<string>() == "6000");

        // An unknown document title is still a successful request: the data carries ok false and
        // the error text.
        var unknown = f.Ok("get_levels", new { target_document = "Bestaat niet" });
        Assert.False(unknown["ok"]!.GetValue<bool>());
        Assert.Equal("no matching open document", unknown["error"]!.GetValue<string>());
    }

    [Fact]
    public void Server_refuses_a_wrong_or_missing_token_an_unknown_command_and_bad_json()
    {
        // A wrong token, a raw line with no token, an unknown command (named back in the error)
        // and malformed JSON all give success false.
        var wrong = f.Send("status", token: "nietgoed");
        Assert.False(wrong["success"]!.GetValue<bool>());
        Assert.Contains("token", wrong["error"]!.GetValue<string>());
        Assert.False(f.SendLine("{\"command\":\"status\"}")["success"]!.GetValue<bool>());

        var unknown = f.Send("bestaat_niet");
        Assert.False(unknown["success"]!.GetValue<bool>());
        Assert.Contains("bestaat_niet", unknown["error"]!.GetValue<string>());

        Assert.False(f.SendLine("{niet json")["success"]!.GetValue<bool>());
    }
}

[Collection("revit")]
public class GlobalDialogTests(RevitFixture f)
{
    [Fact]
    public void Known_dialog_is_dismissed_with_1()
        => Assert.Equal(1, f.Host.RaiseDialog("Dialog_Communicator_Sync"));

    [Fact]
    public void Save_dialog_is_left_even_when_it_matches_a_dismiss_fragment()
        => Assert.Null(f.Host.RaiseDialog("Save_Dialog_Communicator"));

    [Fact]
    public void Other_dialog_is_only_logged()
    {
        Assert.Null(f.Host.RaiseDialog("Dialog_Iets_Anders"));
        // A dialog matching no rule gets no answer and only leaves a "gezien en gelaten" log line
        // with its id.
        Assert.Contains(MainThreadDispatcher.GetLog(), l => l.Contains("gezien en gelaten: 'Dialog_Iets_Anders'"));
    }

    [Fact]
    public void While_a_command_scope_lives_the_global_handler_defers_to_it()
    {
        // The scope is built on the main thread; while it lives, the static IsActive is true and
        // the global handler stops answering.
        var scope = f.Host.OnMain(app => new DialogSwallowScope(app) { Context = "test" });
        try
        {
            Assert.True(DialogSwallowScope.IsActive);
            // A known fragment without text: the global handler leaves it to the scope, which
            // answers a textless dialog only when BlindOkForTextless is on.
            Assert.Null(f.Host.RaiseDialog("Dialog_Communicator_X"));
            scope.BlindOkForTextless = true;
            scope.BlindResult = 2;
            // With BlindOkForTextless on, a dialog without text gets BlindResult, here 2; the next
            // dialog has text and is answered with 1.
            Assert.Equal(2, f.Host.RaiseDialog("Dialog_Zonder_Tekst"));
            Assert.Equal(1, f.Host.RaiseDialog("TaskDialog_Link", "Revit kon een link niet vinden."));
            var result = new Dictionary<string, object?>();
            scope.WriteTo(result);
            // All three dialogs the scope saw are counted, including the first one, which got no
            // answer.
            Assert.Equal(3, result["dialogs_count"]);
            var notable = Assert.IsAssignableFrom<IEnumerable<Dictionary<string, object?>>>(scope.NotableReport()).ToList();
            // Only the unanswered dialog and the dialog with text are reported as notable, and
            // each carries the scope's Context.
            Assert.Equal(new[] { "Dialog_Communicator_X", "TaskDialog_Link" }, notable.Select(r => (string)r["dialog_id"]!));
            Assert.All(notable, r => Assert.Equal("test", r["context"]));
        }
        finally { f.Host.OnMain(_ => { scope.Dispose(); return 0; }); }
        Assert.False(DialogSwallowScope.IsActive);
        Assert.Contains(MainThreadDispatcher.GetLog(), l => l.Contains("opdracht loopt"));
    }
}

[Collection("revit")]
public class MainThreadDispatcherTests(RevitFixture f)
{
    [Fact]
    public void Commands_run_one_at_a_time_on_the_main_thread()
    {
        // running counts the Work calls in flight; overlap goes up whenever a second call starts
        // while another is still inside its 100 ms sleep.
        int running = 0, overlap = 0;
        var mainThread = f.Host.OnMain(_ => Environment.CurrentManagedThreadId);
        int Work(Autodesk.Revit.UI.UIApplication _)
        {
            if (Interlocked.Increment(ref running) > 1) Interlocked.Increment(ref overlap);
            Thread.Sleep(100);
            Interlocked.Decrement(ref running);
            return Environment.CurrentManagedThreadId;
        }
        // Three pool threads submit at once with a 10 s limit; with 0 overlap and every result
        // equal to the main thread's id, the calls ran one after another on that thread.
        var tasks = Enumerable.Range(0, 3).Select(_ => Task.Run(() => MainThreadDispatcher.GetResult(Work, 10000))).ToArray();
        Task.WaitAll(tasks);
        Assert.Equal(0, overlap);
        Assert.All(tasks, t => Assert.Equal(mainThread, t.Result));
    }

    [Fact]
    public void A_command_the_main_thread_never_picks_up_is_withdrawn_at_its_time_out()
    {
        using var release = new ManualResetEventSlim();
        using var blocked = new ManualResetEventSlim();
        // The blocker holds the main thread until release is set (or for at most 5 s), and blocked
        // confirms that it has started before the next command is queued.
        var blocker = Task.Run(() => f.Host.OnMain(_ => { blocked.Set(); return release.Wait(5000); }));
        blocked.Wait();
        bool ran = false;
        // The 1 s command can never start, so GetResult throws a TimeoutException whose message
        // contains "begon niet".
        var ex = Assert.Throws<TimeoutException>(() => MainThreadDispatcher.GetResult(_ => ran = true, 1000));
        Assert.Contains("begon niet", ex.Message);
        release.Set();
        blocker.Wait();
        // After the main thread is released, the 300 ms pause gives it time to work through its
        // queue; ran staying false shows the timed-out command was withdrawn, not run late.
        Thread.Sleep(300);
        Assert.False(ran);
        Assert.StartsWith("timeout:", MainThreadDispatcher.LastQueueStatus);
        // The dispatcher still serves new commands after a withdrawal.
        Assert.True(MainThreadDispatcher.GetResult(_ => true, 5000));
    }
}
