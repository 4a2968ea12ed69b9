/*
 * Runs a line-based JSON command bridge on the loopback interface. The static starter binds the
 * listener, then publishes port, token, process id and version in a temp-folder JSON file that
 * clients read to connect, and starts an accept thread. The accept thread gives every client its
 * own thread. That thread reads one request per line, and Handle checks the token, looks up the
 * command through CommandDispatcher and returns a response that is written back as one line. Every
 * thread reads the volatile stop flag, which Dispose sets before it stops the listener and deletes
 * the discovery file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Autodesk.Revit.DB;

namespace RevitAgent.Addin;

/// <summary>
/// TCP-brug voor de agent: luistert op 127.0.0.1 op een vrije poort en schrijft poort en token naar
/// het ontdekbestand (revit-agent-bridge.json in de temp-map). Per verbinding een eigen thread: één
/// JSON CommandRequest per regel in, één CommandResponse per regel uit. Handlers lopen op die
/// thread en gaan zelf via MainThreadDispatcher.GetResult naar het hoofdthread van Revit.
/// </summary>
public sealed class RevitAgentCommandServer : IDisposable
{
    public const string DiscoveryFileName = "revit-agent-bridge.json";

    /// <summary>
    /// Used only when writing responses; requests are read with default options, so their property
    /// names must match CommandRequest exactly. IgnoreCycles writes a repeated reference as null
    /// instead of throwing. Named floating-point literals let NaN or Infinity come out as strings
    /// instead of failing. IncludeFields also serializes public fields of handler results.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        IncludeFields = true,
    };

    private readonly TcpListener _listener;
    private readonly string _token;
    private readonly string _discoveryFile;
    /// <summary>
    /// Set on the disposing thread and read by the accept and connection threads, hence volatile.
    /// </summary>
    private volatile bool _stopped;

    private RevitAgentCommandServer(TcpListener listener, string token, string discoveryFile)
    {
        _listener = listener;
        _token = token;
        _discoveryFile = discoveryFile;
    }

    /// <summary>
    /// With port 0 the listener only gets a real port once Start has run, so this is read from the
    /// bound endpoint.
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Start op 127.0.0.1 met poort 0 (het OS kiest een vrije poort) en een willekeurig token.</summary>
    public static RevitAgentCommandServer StartOpVrijePoort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // 16 random bytes give a 32-character lowercase hex token, which changes with each start.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var file = Path.Combine(Path.GetTempPath(), DiscoveryFileName);
        var server = new RevitAgentCommandServer(listener, token, file);
        // Written after the listener has started, so the published port is already bound. A client
        // that connects before the accept thread runs waits in the listen backlog. An existing
        // file of the same name is overwritten.
        File.WriteAllText(file, JsonSerializer.Serialize(new
        {
            port = server.Port,
            token,
            pid = Environment.ProcessId,
            version = RevitBridge.GetVersion(),
        }));
        // A background thread, so it does not keep the process alive on shutdown.
        new Thread(server.AcceptLoop) { IsBackground = true, Name = "RevitAgent accept" }.Start();
        MainThreadDispatcher.Log($"[start] bridge luistert op 127.0.0.1:{server.Port} ({file})");
        return server;
    }

    private void AcceptLoop()
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = _listener.AcceptTcpClient(); }
            catch { if (_stopped) return; continue; }
            // One thread per client, so a slow handler holds up only its own connection.
            new Thread(() => Serve(client)) { IsBackground = true, Name = "RevitAgent connection" }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, new UTF8Encoding(false));
                // Both share one stream. No BOM is written, AutoFlush sends each response at once,
                // and "\n" keeps the line ending the same on every OS.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                string? line;
                // The stop flag is checked only between lines, so a connection waiting in ReadLine
                // stays open until the client sends or disconnects. A null line means the client
                // closed the stream.
                while (!_stopped && (line = reader.ReadLine()) != null)
                {
                    // Blank lines get no response at all, so a client must not wait for one.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    writer.WriteLine(JsonSerializer.Serialize(Handle(line), JsonOpts));
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>Eén verzoekregel: token controleren, opdracht opzoeken en uitvoeren.</summary>
    private CommandResponse Handle(string line)
    {
        CommandRequest? request;
        try { request = JsonSerializer.Deserialize<CommandRequest>(line); }
        catch (JsonException ex) { return new CommandResponse { Success = false, Error = "Ongeldige JSON: " + ex.Message }; }
        // The JSON text "null" deserializes to null rather than throwing.
        if (request is null) return new CommandResponse { Success = false, Error = "Leeg verzoek" };
        // Checked before the command lookup, so a request without the right token learns nothing
        // about which commands exist. The comparison time does not depend on where the bytes
        // differ.
        if (request.Token is null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(request.Token), Encoding.UTF8.GetBytes(_token)))
            return new CommandResponse { Success = false, Error = "Ongeldig of ontbrekend token" };
        var info = CommandDispatcher.Find(request.Command);
        if (info is null)
            return new CommandResponse { Success = false, Error = $"Onbekende opdracht: '{request.Command}' (zie list_commands)" };
        try
        {
            MainThreadDispatcher.Log($"[bridge] {request.Command}");
            return info.Handler(request);
        }
        catch (Exception ex)
        {
            // When one exception wraps another, as with a TargetInvocationException, the client
            // gets the inner message. Only one level is unwrapped.
            return new CommandResponse { Success = false, Error = ex.InnerException?.Message ?? ex.Message };
        }
    }

    /// <summary>De getoonde waarde van een parameter: met eenheden, anders de ruwe tekst of het getal.</summary>
    public static string? GetParamDisplayValue(Parameter par)
    {
        // The formatted value with units comes first, then the stored text. For example, an
        // integer parameter with neither yields its number as text. Other storage types without
        // either give null.
        var val = par.AsValueString() ?? par.AsString();
        if (val == null && par.StorageType == StorageType.Integer) val = par.AsInteger().ToString();
        return val;
    }

    public void Dispose()
    {
        // The flag goes first so the accept loop returns on the exception from Stop instead of
        // retrying. Open connections are not closed here.
        _stopped = true;
        try { _listener.Stop(); } catch { }
        // Deleted so that clients do not pick up a port that no longer listens. Failures are
        // ignored, as are failures to stop the listener.
        try { File.Delete(_discoveryFile); } catch { }
        MainThreadDispatcher.Log("[stop] bridge gestopt");
    }
}
