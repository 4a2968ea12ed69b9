// Stand-in for the Revit process (not Revit itself): reads the add-in manifest, loads the
// add-in, calls OnStartup on its main thread, then runs the main-thread loop: raised
// ExternalEvents at once, Idling about every 50 ms. Stop() runs OnShutdown and ends the loop.
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.UI;
using RevitStandIn;

namespace RevitHost;

public sealed class Host
{
    private readonly ConcurrentQueue<Action> onMain = new();
    private readonly ManualResetEventSlim started = new();
    private volatile bool stopping;
    private Thread? thread;
    private Exception? startError;

    public IExternalApplication? AddIn { get; private set; }

    /// <summary>Loads the add-in named by the manifest (default: RevitAgent.addin beside the host) and starts it.</summary>
    public static Host Start(string? manifestPath = null)
    {
        var host = new Host();
        manifestPath ??= Path.Combine(AppContext.BaseDirectory, "RevitAgent.addin");
        host.thread = new Thread(() => host.MainLoop(manifestPath)) { Name = "Revit main thread", IsBackground = true };
        host.thread.Start();
        host.started.Wait();
        if (host.startError != null) throw new InvalidOperationException("add-in did not start: " + host.startError.Message, host.startError);
        return host;
    }

    private static IExternalApplication LoadAddIn(string manifestPath)
    {
        var addIn = XDocument.Load(manifestPath).Descendants("AddIn")
            .First(a => (string?)a.Attribute("Type") == "Application");
        var asmPath = (string)addIn.Element("Assembly")!;
        if (!Path.IsPathRooted(asmPath)) asmPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath))!, asmPath);
        var type = Assembly.LoadFrom(asmPath).GetType((string)addIn.Element("FullClassName")!, throwOnError: true)!;
        return (IExternalApplication)Activator.CreateInstance(type)!;
    }

    private void MainLoop(string manifestPath)
    {
        UIControlledApplication uic;
        try
        {
            AddIn = LoadAddIn(manifestPath);
            uic = Session.Start();
            var r = AddIn.OnStartup(uic);
            Console.Error.WriteLine($"[host] {AddIn.GetType().FullName}.OnStartup: {r}");
        }
        catch (Exception ex) { startError = ex; started.Set(); return; }
        started.Set();
        var lastIdle = DateTime.UtcNow;
        while (!stopping)
        {
            Session.Work.WaitOne(10);
            while (onMain.TryDequeue(out var a)) a();
            Session.RunRaisedEvents();
            if ((DateTime.UtcNow - lastIdle).TotalMilliseconds >= 50)
            {
                Session.RaiseIdling();
                lastIdle = DateTime.UtcNow;
            }
        }
        var s = AddIn.OnShutdown(uic);
        Console.Error.WriteLine($"[host] OnShutdown: {s}");
    }

    /// <summary>Runs work on the main thread, between two turns of the loop, and waits for it.</summary>
    public T OnMain<T>(Func<UIApplication, T> work)
    {
        T result = default!;
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        onMain.Enqueue(() =>
        {
            try { result = work(Session.UIApplication!); } catch (Exception ex) { error = ex; }
            done.Set();
        });
        Session.Work.Set();
        done.Wait();
        if (error != null) throw new InvalidOperationException(error.Message, error);
        return result;
    }

    /// <summary>Shows a dialog as Revit would while no command runs; gives the answer a handler set.</summary>
    public int? RaiseDialog(string dialogId, string? message = null) => OnMain(_ => Session.ShowDialog(dialogId, message));

    public void Stop()
    {
        stopping = true;
        Session.Work.Set();
        thread?.Join();
    }
}
