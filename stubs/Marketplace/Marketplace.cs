// Replacement for the marketplace (its chat push socket and chat API cannot be reached here), written
// from the agent's code. The push socket (/socket.io/) answers "2" with "3" and acknowledges the login
// frame against the session file it was started with; /push hands the agent a chat message. The chat API
// (/webchat/api/v1.2/) checks the session's token, answers sends and uploads, serves uploaded pictures
// and echoes each sent message back on the push socket as one from the shop.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using Stubs;

namespace MarketplaceStub;

public class Marketplace
{
    public WebApplication App;
    public readonly ConcurrentQueue<string> Frames = new();
    public readonly ConcurrentQueue<string> Messages = new();
    private readonly ConcurrentDictionary<string, byte[]> files = new();
    private WsPeer agent;
    private long lastId = 1000;
    private JsonNode session;

    /// <summary>sessionPath: the agent's session file, whose data holds the marketplace session.</summary>
    public static async Task<Marketplace> Start(int port, string sessionPath)
    {
        var market = new Marketplace();
        market.session = JsonNode.Parse((string)JsonNode.Parse(File.ReadAllText(sessionPath))["data"]);
        string baseUrl = $"http://127.0.0.1:{port}/";
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var app = market.App = builder.Build();
        app.Urls.Add(baseUrl);
        app.UseWebSockets();
        app.Map("/socket.io/", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return;
            Console.WriteLine("[market] push client connected");
            var peer = market.agent = new WsPeer(await ctx.WebSockets.AcceptWebSocketAsync());
            await peer.Run(text => market.OnPush(peer, text), app.Lifetime.ApplicationStopping);
            Console.WriteLine("[market] push client closed");
        });
        // Hands the agent a chat message: the body is its message content (ShopeeWsMessageContent).
        app.MapPost("/push", async (HttpRequest request, string @event) =>
        {
            var content = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            return await market.Push(@event ?? "message", content) ? Results.Ok() : Results.Conflict("no push client");
        });
        // Hands the agent one raw frame.
        app.MapPost("/frame", async (HttpRequest request) =>
        {
            if (market.agent == null) return Results.Conflict("no push client");
            await market.agent.Send(await new StreamReader(request.Body).ReadToEndAsync());
            return Results.Ok();
        });
        app.MapGet("/received", () => Results.Json(new { frames = market.Frames, messages = market.Messages.Select(x => JsonNode.Parse(x)) }));
        app.MapPost("/webchat/api/v1.2/messages", async (HttpRequest request) =>
        {
            if (!market.Authorized(request)) return Results.Json(new { error = "invalid token" }, statusCode: 401);
            var msg = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            Console.WriteLine($"[market] message: {msg.ToJsonString()}");
            market.Messages.Enqueue(msg.ToJsonString());
            var user = market.session["user"];
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var sent = new JsonObject
            {
                ["id"] = Interlocked.Increment(ref market.lastId).ToString(),
                ["request_id"] = msg["request_id"]?.DeepClone(),
                ["to_id"] = msg["to_id"]?.DeepClone(),
                ["type"] = msg["type"]?.DeepClone(),
                ["content"] = msg["content"]?.DeepClone(),
                ["conversation_id"] = $"{user["id"]}-{msg["to_id"]}",
                ["created_timestamp"] = now,
                ["created_at"] = DateTime.UtcNow.ToString("o"),
                ["source_type"] = "chat",
                ["message_option"] = 0,
                ["to_id_status"] = 0
            };
            var echo = sent.DeepClone().AsObject();
            echo["shop_id"] = user["shop_Id"]?.DeepClone();
            echo["from_id"] = user["id"]?.DeepClone();
            echo["from_shop_id"] = user["shop_Id"]?.DeepClone();
            echo["from_user_name"] = user["name"]?.DeepClone();
            echo["send_by_yourself"] = true;
            await market.Push("message", echo);
            return Results.Content(sent.ToJsonString(), "application/json");
        });
        app.MapPost("/webchat/api/v1.2/images", async (HttpRequest request) =>
        {
            if (!market.Authorized(request)) return Results.Json(new { error = "invalid token" }, statusCode: 401);
            var file = (await request.ReadFormAsync()).Files.FirstOrDefault();
            if (file == null) return Results.BadRequest(new { error = "no file" });
            var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            var info = Image.Identify(bytes.ToArray());
            if (info == null) return Results.BadRequest(new { error = "not a picture" });
            string hash = Convert.ToHexString(SHA256.HashData(bytes.ToArray())).ToLowerInvariant();
            string name = hash[..16] + Path.GetExtension(file.FileName);
            market.files[name] = bytes.ToArray();
            // The thumbnail fits in 200x200 and is never larger than the picture.
            double scale = Math.Min(1, 200.0 / Math.Max(info.Width, info.Height));
            Console.WriteLine($"[market] upload {file.FileName} {info.Width}x{info.Height} as {name}");
            return Results.Json(new
            {
                url = baseUrl + "files/" + name,
                thumbnail = baseUrl + "files/" + name,
                thumbnail_hash = hash,
                file_server_id = (int)Interlocked.Increment(ref market.lastId),
                thumb_width = (int)Math.Round(info.Width * scale),
                thumb_height = (int)Math.Round(info.Height * scale),
                url_hash = hash
            });
        });
        app.MapGet("/files/{name}", (string name) =>
            market.files.TryGetValue(name, out var bytes) ? Results.File(bytes, "image/" + Path.GetExtension(name).TrimStart('.')) : Results.NotFound());
        await app.StartAsync();
        Console.WriteLine($"[market] listening on {baseUrl}");
        return market;
    }

    private bool Authorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() == "Bearer " + (string)session["token"];

    /// <summary>Sends 42["event", "ShopeeWsMessage JSON"], whose message_content is the content's JSON.</summary>
    private async Task<bool> Push(string eventName, JsonNode content)
    {
        if (agent == null) return false;
        var wsMsg = new JsonObject
        {
            ["ack"] = false,
            ["message_content"] = content.ToJsonString(),
            ["message_id"] = (string)content["id"],
            ["message_type"] = "message",
            ["request_id"] = (string)content["request_id"]
        };
        await agent.Send("42" + new JsonArray(eventName, wsMsg.ToJsonString()).ToJsonString());
        return true;
    }

    private async Task OnPush(WsPeer peer, string text)
    {
        Console.WriteLine($"[market] <- {text}");
        Frames.Enqueue(text);
        if (text == "2")
        {
            await peer.Send("3");
        }
        else if (text.StartsWith("420["))
        {
            var frame = JsonNode.Parse(text[3..]);
            if ((string)frame[0] != "login") return;
            var user = session["user"];
            bool valid = (string)frame[1]?["token"] == (string)session["p_token"] && (string)frame[1]?["account_id"] == (string)user["uid"];
            Console.WriteLine($"[market] login {(valid ? "accepted" : "refused: session expired")}");
            await peer.Send("430" + new JsonArray(valid ? (string)user["uid"] : "").ToJsonString());
        }
    }
}
