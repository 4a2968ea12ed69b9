// Stand-in for Revit's API, written from the add-in's calls: transactions, sub-transactions
// and groups over document snapshots (RollBack restores the snapshot), and the failure
// handling that Commit runs.
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB;

public enum TransactionStatus { Uninitialized = 0, Started = 1, RolledBack = 2, Committed = 3, Pending = 4, Error = 5, Proceed = 6 }
public enum FailureSeverity { None = 0, Warning = 1, Error = 2, DocumentCorruption = 3 }
public enum FailureProcessingResult { Continue = 0, ProceedWithCommit = 1, WaitForUserInput = 2, ProceedWithRollBack = 3 }

/// <summary>One open transaction, sub-transaction or group with its snapshot (stand-in).</summary>
internal sealed class TransactionFrame
{
    public object owner;
    public bool modifies;
    public JsonObject snapshot;
}

/// <summary>Shared start/commit/rollback of the three transaction kinds (stand-in).</summary>
public abstract class TransactionBase : IDisposable
{
    protected readonly Document doc;
    private TransactionFrame frame;
    protected TransactionStatus status = TransactionStatus.Uninitialized;
    protected TransactionBase(Document document) { doc = document; }
    public TransactionStatus GetStatus() => status;
    public bool HasStarted() => status == TransactionStatus.Started;
    public bool HasEnded() => status is TransactionStatus.Committed or TransactionStatus.RolledBack;

    protected TransactionStatus Begin(bool modifies)
    {
        if (status == TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has already been started.");
        frame = new TransactionFrame { owner = this, modifies = modifies, snapshot = DocumentStore.Snapshot(doc) };
        doc.frames.Add(frame);
        return status = TransactionStatus.Started;
    }

    protected void CheckInnermost()
    {
        if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
        if (doc.frames.LastOrDefault() != frame) throw new Autodesk.Revit.Exceptions.InvalidOperationException("An inner transaction is still open.");
    }

    protected TransactionStatus End(bool keep)
    {
        CheckInnermost();
        doc.frames.Remove(frame);
        if (!keep) DocumentStore.Restore(doc, frame.snapshot);
        else doc.modified = true;
        frame = null;
        return status = keep ? TransactionStatus.Committed : TransactionStatus.RolledBack;
    }

    public virtual TransactionStatus RollBack()
    {
        var st = End(false);
        if (this is Transaction) doc.posted.Clear();
        return st;
    }

    public void Dispose()
    {
        if (status == TransactionStatus.Started && frame != null)
        {
            // Inner frames left open are dropped with this one.
            while (doc.frames.Count > 0 && doc.frames[^1] != frame) doc.frames.RemoveAt(doc.frames.Count - 1);
            RollBack();
        }
    }
}

public partial class Transaction : TransactionBase
{
    private string name;
    private FailureHandlingOptions options = new();
    public Transaction(Document document) : base(document) { }
    public Transaction(Document document, string name) : base(document) { this.name = name; }
    public FailureHandlingOptions GetFailureHandlingOptions() => options;
    public void SetFailureHandlingOptions(FailureHandlingOptions options) => this.options = options;

    public TransactionStatus Start(string name) { this.name = name; return Start(); }
    /// <summary>
    /// Revit refuses to start a transaction that has no name; this stub accepts a null or empty
    /// name.
    /// </summary>
    public TransactionStatus Start()
    {
        if (doc.IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is read-only: a linked document cannot be modified.");
        if (doc.frames.Any(f => f.owner is Transaction))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Starting a new transaction is not permitted. It could be because another transaction already started and has not been completed yet.");
        doc.posted.Clear();
        return Begin(true);
    }

    /// <summary>Hands posted failures to the preprocessor; an error that is left, or its
    /// answer ProceedWithRollBack, rolls the transaction back.</summary>
    public TransactionStatus Commit()
    {
        CheckInnermost();
        if (doc.posted.Count > 0)
        {
            var acc = new FailuresAccessor(doc.posted.ToList());
            var answer = options.preprocessor?.PreprocessFailures(acc) ?? FailureProcessingResult.Continue;
            var left = acc.messages;
            doc.posted.Clear();
            if (answer == FailureProcessingResult.ProceedWithRollBack || left.Any(m => m.GetSeverity() >= FailureSeverity.Error))
                return RollBack();
        }
        return End(true);
    }
}

public partial class SubTransaction : TransactionBase
{
    public SubTransaction(Document document) : base(document) { }
    public TransactionStatus Start()
    {
        if (!doc.frames.Any(f => f.owner is Transaction)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sub-transaction can only be started inside an open transaction.");
        return Begin(true);
    }
    public TransactionStatus Commit() => End(true);
}

public partial class TransactionGroup : TransactionBase
{
    private string name;
    public TransactionGroup(Document document) : base(document) { }
    public TransactionGroup(Document document, string name) : base(document) { this.name = name; }
    public TransactionStatus Start(string name) { this.name = name; return Start(); }
    public TransactionStatus Start()
    {
        if (doc.frames.Any(f => f.owner is Transaction)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction group cannot be started inside a transaction.");
        return Begin(false);
    }
    public TransactionStatus Commit() => End(true);
    /// <summary>
    /// Assimilate does exactly what Commit does here, whereas Revit merges the group's transactions
    /// into a single undo entry.
    /// </summary>
    public TransactionStatus Assimilate() => End(true);
}

public partial class FailureHandlingOptions
{
    internal IFailuresPreprocessor preprocessor;
    internal bool clearAfterRollback;
    /// <summary>Kept only: the stand-in shows no failure dialogs.</summary>
    internal bool forcedModalHandling = true;
    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { this.preprocessor = preprocessor; return this; }
    public FailureHandlingOptions SetClearAfterRollback(bool clearAfterRollback) { this.clearAfterRollback = clearAfterRollback; return this; }
    public FailureHandlingOptions SetForcedModalHandling(bool value) { forcedModalHandling = value; return this; }
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public partial class FailuresAccessor
{
    internal readonly List<FailureMessageAccessor> messages;
    internal FailuresAccessor(List<FailureMessageAccessor> messages) { this.messages = messages; }
    public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.GetSeverity() != FailureSeverity.Warning) throw new Autodesk.Revit.Exceptions.ArgumentException("Only warnings can be deleted.");
        messages.Remove(failure);
    }
}

public partial class FailureMessageAccessor
{
    private readonly FailureSeverity severity;
    private readonly string text;
    private readonly long[] ids;
    internal FailureMessageAccessor(FailureSeverity severity, string text, long[] ids) { this.severity = severity; this.text = text; this.ids = ids; }
    public FailureSeverity GetSeverity() => severity;
    public string GetDescriptionText() => text;
    public ICollection<ElementId> GetFailingElementIds() => ids.Select(i => new ElementId(i)).ToList();
}
