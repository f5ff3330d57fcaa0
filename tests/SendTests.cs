/*
 * Checks that replies the hub queues for the agent reach the marketplace stub's chat API in the
 * expected forms, and that refused or failing sends come back as Failed queue records. Reply
 * builds the queued message, Files builds the attachment list it carries as a JSON string, and
 * Text reads a sent message's text. Each test starts a Rig and queues its input through Queue. It
 * polls Sent, Published or the agent's output with Until, then checks what arrived.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace NorreNo.Tests;

/// <summary>What the hub hands the agent to send: replies, campaigns, bot answers, and failures.</summary>
public class SendTests
{
    /// <summary>
    /// For BotpressCloud the body goes into Data.Body and Detail.Body is empty; for any other
    /// source Detail.Body holds it and Data.Body is null.
    /// </summary>
    static object Reply(string source, string toId, string body, string attachment = null, string note = null, long id = 0) => new
    {
        Source = source,
        ToId = toId,
        ToName = "buyer",
        Data = new { Id = id, Name = "alias", Attachment = attachment, Body = source == "BotpressCloud" ? body : null },
        Detail = new { Id = 5, Body = source == "BotpressCloud" ? "" : body, ProcessBy = 101, Note = note }
    };

    /// <summary>
    /// Filename and OriginalName are the same, so Files("red.png") gives
    /// [{"Filename":"red.png","OriginalName":"red.png"}].
    /// </summary>
    static string Files(params string[] names) => JsonSerializer.Serialize(names.Select(x => new { Filename = x, OriginalName = x }));

    static string Text(JsonNode msg) => (string)msg["content"]["text"];

    [Fact]
    public async Task AgentReplySendsTheTextThenEachPictureWithItsSize()
    {
        await using var rig = await Rig.Start();
        await rig.Queue(Reply("Outbox", "888001", "Hello buyer", Files("red.png", "blue.png")));
        // One text message plus one message per picture: 1 + 2 = 3.
        await rig.Until(() => rig.Sent().Count == 3);
        var sent = rig.Sent();
        Assert.Equal("Hello buyer", Text(sent[0]));
        // Sorted because the pictures' send order is not asserted; as strings "320x240" comes
        // before "64x48", since '3' precedes '6'.
        var sizes = sent.Skip(1).Select(x => $"{x["content"]["width"]}x{x["content"]["height"]}").Order();
        Assert.Equal(new[] { "320x240", "64x48" }, sizes);
        Assert.All(sent, x => Assert.Equal(888001, (long)x["to_id"]));
        Assert.DoesNotContain(rig.Published(), x => (string)x["Source"] == "Failed");
    }

    [Fact]
    public async Task CampaignGoesThroughTheOutboxInOrder()
    {
        await using var rig = await Rig.Start();
        await rig.Queue(Reply("Campaign", "888002", "Promo", Files("blue.png")));
        await rig.Until(() => rig.Sent().Count == 2);
        Assert.Equal("Promo", Text(rig.Sent()[0]));
        // Together with the first test's sizes, this pins blue.png as the 320x240 picture.
        Assert.Equal(320, (int)rig.Sent()[1]["content"]["width"]);
    }

    [Fact]
    public async Task BotAnswersAreSentInTheirFormsAndUnknownTypesOnlyLogged()
    {
        await using var rig = await Rig.Start();
        // The hub stub serves this file, so the image and card answers point at a picture that
        // exists, unlike missing.png in the last test.
        string picture = $"http://127.0.0.1:{rig.HubPort}/file/red.png";
        var answers = new object[]
        {
            new { type = "text", payload = new { text = "hi" } },
            new { type = "image", payload = new { imageUrl = picture } },
            new { type = "audio", payload = new { audioUrl = "http://x/a.mp3" } },
            new { type = "video", payload = new { videoUrl = "http://x/v.mp4" } },
            new { type = "file", payload = new { fileUrl = "http://x/f.pdf", title = "f.pdf" } },
            new { type = "carousel", payload = new { items = new[] { new { title = "A", subtitle = "sa", imageUrl = "u1" }, new { title = "B", subtitle = "sb", imageUrl = "u2" } } } },
            new { type = "card", payload = new { imageUrl = picture } },
            new { type = "location", payload = new { address = "Jakarta", latitude = -6.2, longitude = 106.8 } },
            new { type = "choice", payload = new { text = "Pick", options = new[] { new { label = "One", value = "1" } } } },
            new { type = "dropdown", payload = new { text = "Choose", options = new[] { new { label = "Two", value = "2" }, new { label = "Three", value = "3" } } } },
            new { type = "unknown", payload = new { text = "never sent" } },
        };
        // Each answer is serialized and queued as its own BotpressCloud message, so Reply places
        // the JSON in Data.Body.
        foreach (var answer in answers) await rig.Queue(Reply("BotpressCloud", "888003", JsonSerializer.Serialize(answer)));
        // There are eleven answers but only ten sends: each known type sends one message, and the
        // unknown type only writes this log line.
        await rig.Until(() => rig.Sent().Count == 10 && rig.Out("ProcessMessage -> BotpressCloud -> unknown not found in case"));
        var texts = rig.Sent().Where(x => (string)x["type"] == "text").Select(Text).Order().ToList();
        // Every text starts with the bot prefix. Options list their label and value, and carousel
        // items list their title, subtitle and image URL. The location becomes a map link with
        // q=-6.2,106.8 taken from latitude and longitude.
        Assert.Equal(new[]
        {
            "Norre: \n- A\nsa\nu1\n\n- B\nsb\nu2\n",
            "Norre: Audio \nhttp://x/a.mp3",
            "Norre: Choose\n- Two\n    ketik \"2\"\n- Three\n    ketik \"3\"",
            "Norre: File \nhttp://x/f.pdf",
            "Norre: hi",
            "Norre: https://maps.google.com/maps?q=-6.2,106.8&z=20",
            "Norre: Pick\n- One\n    ketik \"1\"",
            "Norre: Video \nhttp://x/v.mp4",
        }, texts, StringComparer.Ordinal);
        // The image and card answers are the two picture messages, making 8 texts + 2 pictures =
        // 10.
        Assert.Equal(2, rig.Sent().Count(x => (string)x["type"] == "image"));
        // The pause gives a late send of the unknown answer time to show up before the count is
        // checked again.
        await Task.Delay(500);
        Assert.Equal(10, rig.Sent().Count);
    }

    [Fact]
    public async Task RefusedAndFailingSendsAreReportedAsFailed()
    {
        // The marketplace knows another API token than the agent's session carries.
        string marketSession = Path.GetTempFileName();
        var session = JsonNode.Parse(File.ReadAllText(Path.Combine(Rig.Stubs, "session.json")));
        // The marketplace stub gets a session whose token differs from the one in the agent's
        // session, so it refuses the agent's sends.
        session["data"] = ((string)session["data"]).Replace("api-token-101", "another-token");
        File.WriteAllText(marketSession, session.ToJsonString());
        // Only the marketplace gets the changed session; the agent still starts from the default
        // session.json.
        await using var rig = await Rig.Start(marketSession: marketSession);
        await rig.Queue(Reply("Outbox", "888004", "refused text", id: 41));
        // The hub serves no missing.png, so sending this picture fails.
        await rig.Queue(Reply("Outbox", "888005", "", Files("missing.png"), id: 42));
        // An attachment list given as a JSON object: the error text has braces, and is still logged.
        await rig.Queue(Reply("Outbox", "888006", "", "{\"Filename\":\"red.png\"}"));
        // Waits up to 20 s for exactly two Failed records and for the log line of the third
        // message, whose attachment cannot be deserialized as a list.
        await rig.Until(() => rig.Published().Count(x => (string)x["Source"] == "Failed") == 2 && rig.Out("OnTimerSendMessage step 7: Cannot deserialize"), 20);
        // Both failures share one broker connection.
        Assert.Equal(1, rig.BrokerConnections());
        // Keyed by ToId, so each failed customer's record can be looked up directly.
        var failed = rig.Published().Where(x => (string)x["Source"] == "Failed").ToDictionary(x => (string)x["ToId"]);
        Assert.Equal("Account", (string)failed["888004"]["Cmd"]);
        Assert.Equal("refused text", (string)failed["888004"]["Detail"]["Body"]);
        Assert.Equal(1, (int)failed["888004"]["Detail"]["BodyType"]);
        Assert.Equal(41, (long)failed["888004"]["Data"]["Id"]);
        // Subject holds the error: 401 for the refused text here, and 404 for the missing picture
        // below.
        Assert.Contains("401", (string)failed["888004"]["Detail"]["Subject"]);
        // A failed picture is reported with its file URL as Body and with BodyType 3.
        Assert.EndsWith("/file/missing.png", (string)failed["888005"]["Detail"]["Body"]);
        Assert.Equal(3, (int)failed["888005"]["Detail"]["BodyType"]);
        Assert.Contains("404", (string)failed["888005"]["Detail"]["Subject"]);
        Assert.Equal(7, (long)failed["888005"]["TenantId"]);
        // The publish frame names the target queue, read here from the first record published.
        Assert.Equal("web-local", (string)rig.AtHub("rabbitMQBasicPublish")[0]["data"]["queue"]);
    }
}
