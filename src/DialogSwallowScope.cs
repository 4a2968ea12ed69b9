using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace RevitAgent.Addin;

/// <summary>
/// Dialoogbewaker van één opdracht: zolang hij leeft, wordt elke dialoog die Revit toont
/// vastgelegd met de Context van dat moment en beantwoord, zodat de opdracht doorloopt.
/// Een dialoog met tekst wordt weggedrukt (OK); een dialoog zonder tekst alleen als
/// BlindOkForTextless aan staat, met BlindResult. De globale dialooghandler (RevitAgentApp)
/// laat het beslissen aan deze bewaker zolang IsActive.
/// </summary>
public sealed class DialogSwallowScope : IDisposable
{
    private static int _actief;
    private readonly UIApplication _app;
    private readonly List<Dictionary<string, object?>> _gezien = new();
    private bool _disposed;

    /// <summary>True zolang er ergens een bewaker leeft.</summary>
    public static bool IsActive => Volatile.Read(ref _actief) > 0;

    /// <summary>Waar de opdracht mee bezig is (bv. de familienaam); elke dialoog krijgt het mee.</summary>
    public string? Context { get; set; }
    /// <summary>Ook dialogen zonder tekst blind beantwoorden (met BlindResult).</summary>
    public bool BlindOkForTextless { get; set; }
    /// <summary>Het antwoord voor een blind beantwoorde dialoog (1 = OK).</summary>
    public int BlindResult { get; set; } = (int)TaskDialogResult.Ok;

    public DialogSwallowScope(UIApplication app)
    {
        _app = app;
        Interlocked.Increment(ref _actief);
        _app.DialogBoxShowing += OnDialog;
    }

    private void OnDialog(object? sender, DialogBoxShowingEventArgs e)
    {
        string id;
        try { id = e.DialogId ?? ""; } catch { id = ""; }
        string? tekst = (e as TaskDialogShowingEventArgs)?.Message;
        var rij = new Dictionary<string, object?> { ["context"] = Context, ["dialog_id"] = id, ["message"] = tekst };
        int? antwoord = !string.IsNullOrWhiteSpace(tekst) ? (int)TaskDialogResult.Ok
            : BlindOkForTextless ? BlindResult : null;
        if (antwoord is int a)
        {
            try { rij["beantwoord"] = e.OverrideResult(a) ? a : null; }
            catch (Exception ex) { rij["fout"] = ex.Message; }
        }
        else rij["beantwoord"] = null;
        lock (_gezien) _gezien.Add(rij);
        MainThreadDispatcher.Log($"[dialoog] '{id}' tijdens '{Context}': {(antwoord is null ? "gelaten" : "beantwoord met " + antwoord)}");
    }

    /// <summary>Zet de vastgelegde dialogen in het resultaat van de opdracht.</summary>
    public void WriteTo(IDictionary<string, object?> result)
    {
        lock (_gezien)
        {
            result["dialogs"] = _gezien.ToList();
            result["dialogs_count"] = _gezien.Count;
        }
    }

    /// <summary>De dialogen die aandacht vragen: met tekst, of blijven staan.</summary>
    public object NotableReport()
    {
        lock (_gezien)
            return _gezien.Where(r => r["message"] is not null || r["beantwoord"] is null).ToList();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _app.DialogBoxShowing -= OnDialog; } catch { }
        Interlocked.Decrement(ref _actief);
    }
}
