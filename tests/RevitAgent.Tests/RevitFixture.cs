using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace RevitAgent.Tests;

/// <summary>
/// Starts the real start path once for all tests: the host stand-in loads the add-in through its
/// manifest (OnStartup, server, discovery file), with an empty project opened at start. Tests talk
/// to it as an agent does: one JSON line over TCP with the discovery file's port and token.
/// </summary>
public sealed class RevitFixture : IDisposable
{
    public string TempDir { get; } = Directory.CreateTempSubdirectory("revit-agent-tests-").FullName;
    public RevitHost.Host Host { get; }
    public int Port { get; }
    public string Token { get; }
    public string DataDir { get; } = Path.Combine(AppContext.BaseDirectory, "data");

    public RevitFixture()
    {
        Environment.SetEnvironmentVariable("TMPDIR", TempDir);
        Environment.SetEnvironmentVariable("REVIT_AGENT_OPEN_LEEG", "1");
        Host = RevitHost.Host.Start();
        var disc = JsonNode.Parse(File.ReadAllText(Path.Combine(TempDir, "revit-agent-bridge.json")))!;
        Port = disc["port"]!.GetValue<int>();
        Token = disc["token"]!.GetValue<string>();
    }

    /// <summary>Sends one raw request line and returns the response line.</summary>
    public JsonNode SendLine(string line)
    {
        using var client = new TcpClient("127.0.0.1", Port);
        using var stream = client.GetStream();
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        stream.Write(bytes);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return JsonNode.Parse(reader.ReadLine()!)!;
    }

    /// <summary>Sends a command with the right token; params is any object serialised as JSON.</summary>
    public JsonNode Send(string command, object? parameters = null, string? token = null)
        => SendLine(JsonSerializer.Serialize(new Dictionary<string, object?> { ["command"] = command, ["params"] = parameters, ["token"] = token ?? Token }));

    /// <summary>Sends a command and asserts success; returns its data.</summary>
    public JsonNode Ok(string command, object? parameters = null)
    {
        var r = Send(command, parameters);
        Assert.True(r["success"]!.GetValue<bool>(), $"{command}: {r["error"]}");
        return r["data"]!;
    }

    /// <summary>Copies a model from tests/data under a unique name, opens it in the session and gives its title.</summary>
    public string OpenCopy(string dataFile)
    {
        var copy = Path.Combine(TempDir, Path.GetFileNameWithoutExtension(dataFile) + "-" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(dataFile));
        File.Copy(Path.Combine(DataDir, dataFile), copy);
        return Host.OnMain(app => app.Application.OpenDocumentFile(copy).Title);
    }

    public void Dispose() => Host.Stop();
}

[CollectionDefinition("revit")]
public sealed class RevitCollection : ICollectionFixture<RevitFixture> { }
