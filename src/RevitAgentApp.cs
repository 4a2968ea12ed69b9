/*
 * Revit add-in entry point. Startup wires the Revit application into RevitBridge and
 * MainThreadDispatcher, hooks a global dialog handler and starts the command server, and shutdown
 * disposes that server. The dialog handler leaves a running command's dialogs to the command
 * itself. It never dismisses Save dialogs, dismisses a short list of known messages and only logs
 * the rest.
 */
using System;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.UI;

namespace RevitAgent.Addin;

public class RevitAgentApp : IExternalApplication
{
    /// <summary>
    /// Stays null when the server failed to start.
    /// </summary>
    private RevitAgentCommandServer? _server;

    /// <summary>
    /// Dialog-IDs (Teilstrings), die ausserhalb eines laufenden Befehls stillschweigend
    /// per OverrideResult(1) weggedrueckt werden.
    /// </summary>
    private static readonly string[] AlwaysDismissFragments =
    {
        "Dialog_Communicator",
        "Dialog_External_Service",
        "TaskDialog_Missing_Third_Party_Updater",
    };

    /// <summary>Globales Dialog-Ereignis: waehrend eines Befehls (DialogSwallowScope) entscheidet
    /// dessen eigener Dialogwaechter; Save-Dialoge bleiben stets stehen; bekannte Meldungen aus
    /// AlwaysDismissFragments werden weggedrueckt; alle anderen werden nur protokolliert.</summary>
    private static void OnGlobalDialog(object? sender,
        Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs e)
    {
        string id;
        try { id = e.DialogId ?? "<leeg>"; } catch { id = "<onbekend>"; }
        // The order of checks matters: an id that contains both "Save" and one of the known
        // fragments is still left open.
        if (DialogSwallowScope.IsActive)
        {
            MainThreadDispatcher.Log($"[dialoog] '{id}': opdracht loopt, de dialoogbewaker van de opdracht beslist");
            return;
        }
        if (id.IndexOf("Save", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            MainThreadDispatcher.Log($"[dialoog] bewaar-dialoog '{id}' bewust gelaten");
            return;
        }
        if (AlwaysDismissFragments.Any(k => id.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
        {
            MainThreadDispatcher.Log($"[dialoog] bekende melding '{id}' weggedrukt");
            try { e.OverrideResult(1); }
            catch (Exception ex) { MainThreadDispatcher.Log($"[dialoog] wegdrukken '{id}' mislukte: {ex.Message}"); }
        }
        else
        {
            MainThreadDispatcher.Log($"[dialoog] gezien en gelaten: '{id}'");
        }
    }

    public Result OnStartup(UIControlledApplication application)
    {
        // The dispatcher is initialized before the dialog hook and the server start.
        RevitBridge.ControlledApp = application.ControlledApplication;
        MainThreadDispatcher.Initialize(application);
        try { application.DialogBoxShowing += OnGlobalDialog; }
        catch { }
        try
        {
            // A failed server start is only logged; startup still returns Succeeded, so the add-in
            // stays loaded without the bridge.
            _server = RevitAgentCommandServer.StartOpVrijePoort();
        }
        catch (Exception ex)
        {
            MainThreadDispatcher.Log($"[start] bridge niet gestart: {ex.Message}");
            _server = null;
        }
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Null-conditional because the server may never have started.
        _server?.Dispose();
        return Result.Succeeded;
    }
}
