// Stand-in only (not part of Revit's API): the Revit session that stubs/RevitHost drives.
// It holds the application, queues raised ExternalEvents for the host's main-thread loop,
// raises Idling, and shows dialogs by raising DialogBoxShowing.
using System.Collections.Concurrent;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitStandIn;

public static class Session
{
    private static readonly ConcurrentQueue<ExternalEvent> raised = new();
    internal static event EventHandler<IdlingEventArgs> Idling;
    internal static event EventHandler<DialogBoxShowingEventArgs> Dialogs;

    public static Application Application { get; private set; }
    public static UIApplication UIApplication { get; private set; }
    /// <summary>The active document's UIDocument, the same for every UIApplication object.</summary>
    internal static UIDocument ActiveUIDocument { get; set; }

    /// <summary>Starts a session and gives what Revit hands an external application.</summary>
    public static UIControlledApplication Start()
    {
        Application = new Application();
        UIApplication = new UIApplication(Application);
        return new UIControlledApplication(new ControlledApplication(Application));
    }

    /// <summary>Set when an external event is raised, so the main-thread loop wakes at once.</summary>
    public static AutoResetEvent Work { get; } = new(false);

    internal static bool Queue(ExternalEvent e)
    {
        if (raised.Contains(e)) return false;
        raised.Enqueue(e);
        Work.Set();
        return true;
    }

    /// <summary>Runs the raised external events (on the main thread).</summary>
    public static void RunRaisedEvents()
    {
        while (raised.TryDequeue(out var e)) e.handler.Execute(UIApplication);
    }

    /// <summary>Raises Idling (on the main thread).</summary>
    public static void RaiseIdling() => Idling?.Invoke(UIApplication, new IdlingEventArgs());

    /// <summary>Shows a dialog: raises DialogBoxShowing and gives the answer a handler set,
    /// or null when none answered it (the user would have to).</summary>
    public static int? ShowDialog(string dialogId, string message = null)
    {
        var args = message == null ? new DialogBoxShowingEventArgs(dialogId) : new TaskDialogShowingEventArgs(dialogId, message);
        Dialogs?.Invoke(UIApplication, args);
        return args.result;
    }
}
