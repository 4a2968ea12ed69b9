/*
 * Runs delegates from worker threads on Revit's main thread and hands their results or errors back
 * to the caller. Initialize obtains the UIApplication, creates an ExternalEvent and hooks Idling.
 * GetResult lets one caller in at a time; GetResultCore puts that caller's action into the single
 * _pendingDispatch slot, raises the event and polls until the action finishes or the time runs
 * out. Whichever of the event handler and the Idling handler reaches the slot first empties it
 * with Interlocked.Exchange, so each action runs at most once. Log keeps the newest 500 lines in
 * memory and appends every line to a size-capped file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitAgent.Addin
{
    public static class MainThreadDispatcher
    {
        /// <summary>
        /// _log holds at most 500 lines; Log and ResetCounters drop the oldest lines beyond that.
        /// </summary>
        private static readonly ConcurrentQueue<string> _log = new ConcurrentQueue<string>();
        private static UIApplication _uiApp;
        /// <summary>
        /// _uiApp is filled through reflection, from the UIApplication passed to Execute, or from
        /// the Idling sender; until _hasApp is true, every dispatched action fails with
        /// InvalidOperationException.
        /// </summary>
        private static bool _hasApp;
        private static int _cmdCounter;
        private static int _totalEnqueued;
        private static string _lastQueueStatus = "init";
        /// <summary>
        /// Single slot for the next action; the semaphore stops a second command from overwriting
        /// it while the first one is still pending.
        /// </summary>
        private static Action _pendingDispatch;
        private static int _idlingCount;

        // ExternalEvent fires reliably in Revit 2026+ (Idling may not at all).
        private static ExternalEvent _externalEvent;

        private class DispatchHandler : IExternalEventHandler
        {
            public void Execute(UIApplication app)
            {
                // The first UIApplication handed to the handler becomes the shared one when none
                // was found before.
                if (!_hasApp) { _uiApp = app; _hasApp = true; }
                // Emptying the slot atomically stops the Idling handler from running the same
                // action again.
                var d = Interlocked.Exchange(ref _pendingDispatch, null);
                if (d != null)
                {
                    Log("ExternalEvent dispatch");
                    // Errors escaping the action are only logged here; the action records its own
                    // exceptions for the waiting caller.
                    try { d(); } catch (Exception ex) { Log("ExternalEvent action error: " + ex.Message); }
                }
            }
            public string GetName() => "RevitAgent MainThreadDispatcher";
        }

        // Set to true to open an empty project when no document is open at startup
        // (convenient for testing or when automating document-creation commands).
        // Leave false so existing documents are not disturbed and the app stays on
        // its startup view (e.g. on the organize-projects page).
        public static bool OpenDefaultDocument { get; set; } = System.Environment.GetEnvironmentVariable("REVIT_AGENT_OPEN_LEEG") == "1";

        // Executing one command: client commands can release the semaphore before
        // the main thread has finished; this prevents a second command sees an
        // empty _pendingDispatch and will be left waiting indefinitely.
        private static readonly SemaphoreSlim _eenTegelijk = new SemaphoreSlim(1, 1);

        public static void Initialize(UIControlledApplication app)
        {
            Log("Initialize start");
            TryGetApp(app);

            // The default project needs _uiApp, so TryGetApp must run first; without an
            // application this step is skipped.
            if (_uiApp != null && OpenDefaultDocument)
            {
                TryOpenDefaultDocument();
            }

            try
            {
                // If creation fails, _externalEvent stays null, the raise in GetResultCore is
                // skipped, and Idling becomes the only delivery path.
                _externalEvent = ExternalEvent.Create(new DispatchHandler());
                Log("ExternalEvent created");
            }
            catch (Exception ex) { Log("ExternalEvent create failed: " + ex.Message); }

            // A second delivery path next to ExternalEvent. Every tick also retries getting the
            // application until it succeeds, and otherwise takes the one the event's sender holds.
            app.Idling += (sender, __) =>
            {
                _idlingCount++;
                TryGetApp(app);
                if (!_hasApp && sender is UIApplication ua) { _uiApp = ua; _hasApp = true; }
                var d = Interlocked.Exchange(ref _pendingDispatch, null);
                if (d != null)
                {
                    Log($"Idling dispatch at count={_idlingCount}");
                    try { d(); } catch (Exception ex) { Log("Idling action error: " + ex.Message); }
                }
            };
            Log($"Initialize done. hasApp={_hasApp}");
        }

        private static void TryOpenDefaultDocument()
        {
            try
            {
                // A new metric project is created only when no document is open at all.
                if (_uiApp.Application.Documents.Size > 0)
                {
                    Log("Document already open");
                    return;
                }

                var doc = _uiApp.Application.NewProjectDocument(UnitSystem.Metric);
                if (doc != null)
                {
                    Log("Default document opened: " + doc.Title);
                    ActivateDocument(doc);
                }
            }
            catch (Exception ex) { Log("Open default doc failed: " + ex.Message); }
        }

        private static void ActivateDocument(Document doc)
        {
            try
            {
                var uiDoc = new UIDocument(doc);
                // ActiveUIDocument is looked up through reflection, non-public members included;
                // without a setter the new document stays open and the missing setter is only
                // logged.
                var prop = typeof(UIApplication).GetProperty("ActiveUIDocument",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                var setter = prop?.GetSetMethod(true);
                if (setter != null)
                {
                    setter.Invoke(_uiApp, new object[] { uiDoc });
                    Log("Document activated: " + doc.Title);
                }
                else
                {
                    Log("ActiveUIDocument setter not found");
                }
            }
            catch (Exception ex) { Log("Activate document error: " + ex.Message); }
        }

        private static void TryGetApp(UIControlledApplication app)
        {
            if (_hasApp) return;
            try
            {
                // The database application is read from the non-public field m_application; a null
                // result leaves _hasApp false, so later Idling ticks try again.
                var fi = typeof(ControlledApplication).GetField("m_application",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                var dbApp = fi?.GetValue(app.ControlledApplication) as Autodesk.Revit.ApplicationServices.Application;
                if (dbApp != null)
                {
                    SetApp(dbApp);
                    Log("Got App via reflection");
                }
            }
            catch (Exception ex) { Log("TryGetApp error: " + ex.Message); }
        }

        private static void SetApp(Autodesk.Revit.ApplicationServices.Application dbApp)
        {
            _uiApp = new UIApplication(dbApp);
            _hasApp = true;
            Log("Application set");
        }

        public static T GetResult<T>(Func<UIApplication, T> func, int timeoutMs = 30000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Time spent waiting for the previous command counts against the caller's limit.
            if (!_eenTegelijk.Wait(timeoutMs))
            {
                _lastQueueStatus = "busy";
                throw new TimeoutException("Revit is nog bezig met een vorige opdracht");
            }
            bool laterVrijgeven = false;
            try
            {
                // The remaining time never drops below 1000 ms: with a 60000 ms limit and 59500 ms
                // already spent waiting, GetResultCore still gets 1000 ms.
                int resterend = Math.Max(1000, timeoutMs - (int)sw.ElapsedMilliseconds);
                return GetResultCore(func, resterend, ref laterVrijgeven);
            }
            finally
            {
                // When GetResultCore sets laterVrijgeven, the action is still running, and a
                // background task releases the semaphore once it finishes.
                if (!laterVrijgeven) _eenTegelijk.Release();
            }
        }

        private static T GetResultCore<T>(Func<UIApplication, T> func, int timeoutMs, ref bool laterVrijgeven)
        {
            int cmdId = Interlocked.Increment(ref _cmdCounter);
            // result and exception are written on the main thread and read here only after done
            // has been set.
            var done = new ManualResetEventSlim(false);
            T result = default(T);
            Exception exception = null;

            Interlocked.Increment(ref _totalEnqueued);

            Action dispatch = null;
            dispatch = () =>
            {
                Log($"Executing cmd#{cmdId}...");
                try
                {
                    if (_hasApp) result = func(_uiApp);
                    else exception = new InvalidOperationException("No UIApplication available");
                }
                catch (Exception ex) { exception = ex; }
                finally
                {
                    try { done.Set(); } catch { }
                    Log($"cmd#{cmdId} done, Set() called");
                }
            };
            // Only one caller reaches this store at a time, because the semaphore is held until
            // the action is withdrawn or done.
            _pendingDispatch = dispatch;

            Log($"cmd#{cmdId} waiting (timeout={timeoutMs}ms)...");
            try { _externalEvent?.Raise(); }
            catch (Exception ex) { Log("ExternalEvent raise failed: " + ex.Message); }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // done is polled every 50 ms, so a timeout is noticed up to about 50 ms after the
            // limit.
            while (!done.Wait(50))
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                {
                    _lastQueueStatus = $"timeout:{sw.ElapsedMilliseconds}ms>{timeoutMs}ms";
                    Log($"cmd#{cmdId} TIMEOUT after {sw.ElapsedMilliseconds}ms (limit={timeoutMs})");
                    // If nog niemand hem heeft opgepakt: intrekken en weigeren,
                    // zodat hij niet alsnog midden in een andere opdracht kan starten.
                    if (Interlocked.CompareExchange(ref _pendingDispatch, null, dispatch) == dispatch)
                    {
                        Log($"cmd#{cmdId} ingetrokken: nooit gestart");
                        throw new TimeoutException("Revit begon niet aan de opdracht binnen de time-out (dialoogvenster open of Revit bezig?)");
                    }
                    // Hij loopt al op het hoofdthread (bv. een lange export): wachten
                    // tot hij echt klaar is. De semaphore blijft bezet en komt dan
                    // vanzelf vrij – de volgende opdracht wacht netjes zijn beurt.
                    Log($"cmd#{cmdId} loopt al; de volgende opdracht wacht tot hij klaar is");
                    // The release moves to the task below, so the finally in GetResult must skip
                    // its own; releasing twice would let two commands use the slot at once.
                    laterVrijgeven = true;
                    Task.Run(() =>
                    {
                        // If the action finished just before the check, done is already set and
                        // this wait returns at once.
                        done.Wait();
                        _eenTegelijk.Release();
                        Log($"cmd#{cmdId} alsnog klaar");
                    });
                    throw new TimeoutException("Revit is nog bezig met deze opdracht (time-out); hij loopt door in Revit");
                }
            }

            if (exception != null)
            {
                Log($"cmd#{cmdId} error: {exception.Message}");
                // The wrapper keeps the main-thread exception as InnerException, which the
                // handlers read for their error text.
                throw new Exception("Main thread error", exception);
            }
            Log($"cmd#{cmdId} OK after {sw.ElapsedMilliseconds}ms");
            return result;
        }

        /// <summary>
        /// GetLog returns a copy of the in-memory lines, so a caller can read it while logging goes
        /// on.
        /// </summary>
        public static string[] GetLog() => _log.ToArray();
        public static bool HasApp => _hasApp;
        public static string LastQueueStatus => _lastQueueStatus;
        public static int TotalEnqueued => _totalEnqueued;
        public static int TotalDequeued => 0;
        public static int QueueCount => 0;
        public static string LastTimeoutMs => "";

        /// <summary>
        /// _cmdCounter and the log file are left untouched by the reset.
        /// </summary>
        public static void ResetCounters()
        {
            _totalEnqueued = 0;
            _lastQueueStatus = "init";
            _log.Enqueue("[reset] counters cleared");
            while (_log.Count > 500) _log.TryDequeue(out _);
        }

        /// <summary>
        /// The log defaults to a file in the temp folder; SetLogFile changes the destination for
        /// later lines only.
        /// </summary>
        private static string _logFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "revit-agent-debug.log");

        public static void SetLogFile(string path)
        {
            _logFile = path;
        }

        private static readonly object _logLock = new object();
        /// <summary>
        /// 5L * 1024 * 1024 is 5,242,880 bytes.
        /// </summary>
        private const long MaxLogBytes = 5L * 1024 * 1024; // 5 MB per log file

        public static void Log(string msg)
        {
            var line = $"[{System.DateTime.Now:HH:mm:ss.fff}] {msg}";
            _log.Enqueue(line);
            while (_log.Count > 500) _log.TryDequeue(out _);
            // The lock serializes rotation and appending, so one thread cannot move the file while
            // another writes to it.
            lock (_logLock)
            {
                // Een logfile mag niet aangroeien zonder grens: bij de eerstvolgende
                // beurt na meer dan 5 MB gaat hij naar .1 en start een verse log.
                try
                {
                    // Rotation runs before the append: a file over the limit is moved to .1,
                    // replacing any older .1, so at most two log files exist.
                    var fi = new FileInfo(_logFile);
                    if (fi.Exists && fi.Length > MaxLogBytes)
                        File.Move(_logFile, _logFile + ".1", true);
                }
                catch { }
                // Bestemming kan weg of vol lopen (antivirus, schijf) - het loggen
                // mag dan nooit de lopende opdracht laten mislukken.
                try { File.AppendAllText(_logFile, line + System.Environment.NewLine); }
                catch { }
            }
        }
    }
}
