// Stand-in for Revit's API (RevitAPIUI), written from the add-in's calls: the UI application,
// external applications and events, and the dialog event. The session behind them is
// RevitStandIn.Session, which stubs/RevitHost drives.
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using RevitStandIn;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise queues the handler; the host's main-thread loop runs it.</summary>
    public partial class ExternalEvent : IDisposable
    {
        internal readonly IExternalEventHandler handler;
        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler ?? throw new System.ArgumentNullException(nameof(handler)));
        /// <summary>
        /// Returns only Accepted or Pending, depending on what Session.Queue reports; Revit's Raise
        /// can also answer Denied or TimedOut.
        /// </summary>
        public ExternalEventRequest Raise() => Session.Queue(this) ? ExternalEventRequest.Accepted : ExternalEventRequest.Pending;
        /// <summary>
        /// An empty body in this stub; in Revit, Dispose releases the external event.
        /// </summary>
        public void Dispose() { }
    }

    public partial class UIControlledApplication
    {
        internal UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication app) { ControlledApplication = app; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }
        public event EventHandler<IdlingEventArgs> Idling { add => Session.Idling += value; remove => Session.Idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => Session.Dialogs += value; remove => Session.Dialogs -= value; }
    }

    public partial class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get => Session.ActiveUIDocument; private set => Session.ActiveUIDocument = value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => Session.Dialogs += value; remove => Session.Dialogs -= value; }
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs { }

    /// <summary>A dialog Revit is about to show. OverrideResult answers it, as if a user clicked.</summary>
    public partial class DialogBoxShowingEventArgs : EventArgs
    {
        internal int? result;
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        /// <summary>
        /// Takes any code, keeps only the last one given and always returns true; Revit's
        /// OverrideResult uses its return value to report whether the override was accepted.
        /// </summary>
        public bool OverrideResult(int resultCode) { result = resultCode; return true; }
    }

    public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        internal TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
}
