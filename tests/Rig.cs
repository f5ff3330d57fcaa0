using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using HubStub;
using MarketplaceStub;

namespace NorreNo.Tests;

/// <summary>
/// The hub and marketplace stand-ins on free ports, and the agent started as the README starts it.
/// </summary>
public sealed class Rig : IAsyncDisposable
{
    public static readonly string Stubs = FindStubs();
    public Hub Hub;
    public Marketplace Market;
    public Process Agent;
    public readonly ConcurrentQueue<string> Output = new();
    public readonly int HubPort = FreePort(), MarketPort = FreePort();
    private readonly HttpClient http = new();

    public static async Task<Rig> Start(string session = "session.json", string marketSession = null)
    {
        var rig = new Rig();
        rig.Hub = await Hub.Start(rig.HubPort, Path.Combine(Stubs, "Hub", "hub-settings.json"), Path.Combine(Stubs, "Hub", "files"));
        rig.Market = await Marketplace.Start(rig.MarketPort, marketSession ?? Path.Combine(Stubs, "session.json"));
        rig.Agent = rig.Run(File.ReadAllText(Path.Combine(Stubs, "account.json")), File.ReadAllText(Path.Combine(Stubs, session)), rig.HubPort.ToString());
        await rig.Until(() => rig.Out("Getting info done. Starting..."));
        return rig;
    }

    /// <summary>Starts the agent's program; standard input stays open, as Main waits on it.</summary>
    public Process Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
        // The agent's own build output: bin/<configuration>/<framework>, as the tests were built.
        string output = Path.GetRelativePath(Path.Combine(Stubs, "..", "tests"), AppContext.BaseDirectory);
        start.ArgumentList.Add(Path.Combine(Stubs, "..", "src", output, "NorreNo.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["SHOPEE_WS_URL"] = $"ws://127.0.0.1:{MarketPort}/socket.io/?region=id&_v=new&EIO=3&transport=websocket";
        start.Environment["SHOPEE_API_URL"] = $"http://127.0.0.1:{MarketPort}/webchat/api/v1.2/";
        var process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { if (e.Data != null) Output.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        return process;
    }

    public bool Out(string text) => Output.Any(x => x.Contains(text));

    public async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("agent output:\n" + string.Join("\n", Output));
            await Task.Delay(100);
        }
    }

    /// <summary>Hands the agent a hub command, as curl does.</summary>
    public async Task Send(string cmd, object data, long? accountId = null)
    {
        var response = await http.PostAsync($"http://127.0.0.1:{HubPort}/agent/{cmd}{(accountId == null ? "" : "?accountId=" + accountId)}",
            new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Hands the agent a queued message (rabbitMQMsgQueues) built from a RabbitMsg.</summary>
    public Task Queue(object rabbitMsg) => Send("rabbitMQMsgQueues", new { message = rabbitMsg });

    /// <summary>Has the marketplace push a chat message to the agent.</summary>
    public async Task Push(object content)
    {
        var response = await http.PostAsync($"http://127.0.0.1:{MarketPort}/push", new StringContent(JsonSerializer.Serialize(content)));
        response.EnsureSuccessStatusCode();
    }

    public async Task Frame(string frame) =>
        (await http.PostAsync($"http://127.0.0.1:{MarketPort}/frame", new StringContent(frame))).EnsureSuccessStatusCode();

    /// <summary>The frames that the hub got with this cmd.</summary>
    public List<JsonNode> AtHub(string cmd) => Hub.Received.Select(x => JsonNode.Parse(x)).Where(x => (string)x["cmd"] == cmd).ToList();

    /// <summary>The queue records that the agent published through the hub.</summary>
    public List<JsonNode> Published() => AtHub("rabbitMQBasicPublish").Select(x => JsonNode.Parse((string)x["data"]["body"])).ToList();

    /// <summary>The messages that reached the marketplace's chat API.</summary>
    public List<JsonNode> Sent() => Market.Messages.Select(x => JsonNode.Parse(x)).ToList();

    /// <summary>The agent's open TCP connections to the broker (port 5672), read from /proc.</summary>
    public int BrokerConnections()
    {
        var sockets = Directory.GetFileSystemEntries($"/proc/{Agent.Id}/fd").Select(x => new FileInfo(x).LinkTarget)
            .Where(x => x?.StartsWith("socket:[") == true).Select(x => x[8..^1]).ToHashSet();
        return new[] { "/proc/net/tcp", "/proc/net/tcp6" }.SelectMany(File.ReadLines).Select(x => x.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Count(x => x[2].EndsWith(":1628") && x[3] == "01" && sockets.Contains(x[9]));
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindStubs()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "Hub"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs");
    }

    public async ValueTask DisposeAsync()
    {
        if (Agent != null && !Agent.HasExited) Agent.Kill();
        await Market.App.StopAsync();
        await Hub.App.StopAsync();
    }
}
