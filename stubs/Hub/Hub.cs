// Stand-in for the hub, the host program that starts the agent (these machines lack it). It takes the
// agent's websocket on 127.0.0.1, answers "init" from hub-settings.json and "rabbitMQBasicPublish" with
// success, prints all the agent sends, lets a person or a test hand the agent any hub command, and
// serves the attachment files that the agent fetches from BaseUrl + "file/<name>".
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Stubs;

namespace HubStub;

public class Hub
{
    public WebApplication App;
    public readonly ConcurrentQueue<string> Received = new();
    private WsPeer agent;
    private string agentCookie;

    public static async Task<Hub> Start(int port, string settingsPath, string filesDir)
    {
        var hub = new Hub();
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var app = hub.App = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{port}");
        app.UseWebSockets();
        app.Use(async (ctx, next) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                await next();
                return;
            }
            hub.agentCookie = ctx.Request.Cookies["accountId"];
            Console.WriteLine($"[hub] agent connected, cookie accountId={hub.agentCookie}");
            var peer = hub.agent = new WsPeer(await ctx.WebSockets.AcceptWebSocketAsync());
            await peer.Run(text => hub.OnAgent(peer, text, settingsPath, port), app.Lifetime.ApplicationStopping);
            Console.WriteLine("[hub] agent connection closed");
        });

        // The agent's connection: the handshake's accountId cookie.
        app.MapGet("/agent", () => Results.Json(new { accountId = hub.agentCookie, connected = hub.agent != null }));
        // Everything the agent sent, in order.
        app.MapGet("/received", () => Results.Content("[" + string.Join(",", hub.Received) + "]", "application/json"));
        // Hands the agent a command; the body is its data. Object values go as JSON strings, as the
        // agent reads "message", "session" and "account".
        app.MapPost("/agent/{cmd}", async (string cmd, long? accountId, HttpRequest request) =>
        {
            if (hub.agent == null) return Results.Conflict("no agent connected");
            string body = await new StreamReader(request.Body).ReadToEndAsync();
            var data = string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body).AsObject();
            foreach (var key in data?.Select(x => x.Key).ToList() ?? new())
            {
                if (data[key] is JsonObject || data[key] is JsonArray) data[key] = data[key].ToJsonString();
            }
            var msg = new JsonObject { ["accountId"] = accountId ?? long.Parse(hub.agentCookie), ["cmd"] = cmd, ["data"] = data };
            Console.WriteLine($"[hub] -> {msg.ToJsonString()}");
            await hub.agent.Send(msg.ToJsonString());
            return Results.Ok();
        });
        app.MapGet("/file/{name}", (string name) =>
        {
            string path = Path.Combine(filesDir, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path) : Results.NotFound();
        });
        await app.StartAsync();
        Console.WriteLine($"[hub] listening on 127.0.0.1:{port}");
        return hub;
    }

    private async Task OnAgent(WsPeer peer, string text, string settingsPath, int port)
    {
        Console.WriteLine($"[hub] <- {text}");
        Received.Enqueue(text);
        var msg = JsonNode.Parse(text);
        var answer = new JsonObject { ["accountId"] = msg["accountId"]?.DeepClone(), ["cmd"] = msg["cmd"]?.DeepClone() };
        switch ((string)msg["cmd"])
        {
            case "init":
                answer["data"] = JsonNode.Parse(File.ReadAllText(settingsPath).Replace("{port}", port.ToString()));
                break;
            case "rabbitMQBasicPublish":
                Console.WriteLine($"[hub] published to {msg["data"]?["queue"]}: {msg["data"]?["body"]}");
                answer["data"] = new JsonObject { ["isError"] = false, ["errorMsg"] = "" };
                break;
            default:
                return;
        }
        await peer.Send(answer.ToJsonString());
    }
}
