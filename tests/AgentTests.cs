using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ChatManagerShared;
using Websocket.Client;
using Xunit;

namespace NorreNo.Tests;

/// <summary>Start, settings and the hub's commands.</summary>
public class AgentTests
{
    [Fact]
    public async Task WithoutArgumentsItSaysSo()
    {
        var rig = new Rig();
        // Run is used here instead of Start, and the test waits for the process to end on its own
        // before it reads the output, so the agent must exit when it gets no arguments.
        var agent = rig.Run();
        await agent.WaitForExitAsync();
        Assert.Contains("Agent Shopee don't have argument", rig.Output);
    }

    [Fact]
    public async Task StartGivesTheHubTheCookieAndInit()
    {
        await using var rig = await Rig.Start();
        // The hub stub's /agent route reports the accountId cookie from the agent's websocket
        // handshake. The agent must present 101 there, and its first frame to the hub must be
        // init.
        var hubAgent = await new HttpClient().GetFromJsonAsync<JsonObject>($"http://127.0.0.1:{rig.HubPort}/agent");
        Assert.Equal("101", (string)hubAgent["accountId"]);
        Assert.Equal("init", (string)JsonNode.Parse(rig.Hub.Received.First())["cmd"]);
    }

    [Fact]
    public void InitAnswerSetsTheSettings()
    {
        // Start runs after the settings; nothing here can listen on port 1.
        Environment.SetEnvironmentVariable("SHOPEE_WS_URL", "ws://127.0.0.1:1/");
        Program.Account = new Account { Id = 5 };
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(Rig.Stubs, "Hub", "hub-settings.json")));
        // ResponseMessage.TextMessage wraps the JSON as a received text frame, which goes straight
        // to the agent's handler. Its data is the settings file as read, and its accountId 5 is
        // the same as Program.Account.Id.
        Program.MsgWebsocketAgent(ResponseMessage.TextMessage(JsonSerializer.Serialize(new { accountId = 5, cmd = "init", data })));

        // The {port} placeholder stays in the URL because only the hub stub replaces it when it
        // answers init; here the file is read unchanged.
        Assert.Equal("http://127.0.0.1:{port}/", ChatM.Cfg.BaseUrl);
        Assert.Equal("http://127.0.0.1:{port}/", ChatM.ApiSession.BaseUrl);
        // ApiSession follows Cfg, so its fields survive the new ApiSession that Cfg makes.
        Assert.Equal("hub=stand-in", ChatM.ApiSession.Cookie);
        // TenantId, Rabbit_Port and Queue_Web must come through as hub-settings.json gives them.
        Assert.Equal(7, ChatM.CurrentUser.TenantId);
        Assert.Equal(5672, ChatM.Rabbit_Port);
        Assert.Equal("web", ChatM.Queue_Web);
    }

    [Fact]
    public async Task UpdateAccountMovesTheCommandsToTheNewId()
    {
        await using var rig = await Rig.Start();
        // After the account's id changes to 202, a command addressed to the old id 101 must go
        // unreported, while one addressed to 202 is logged. The old-id command is sent first, so
        // it reaches the agent before the one the wait looks for.
        await rig.Send("updateAccount", new { account = new { Id = 202, Name = "Renamed" } });
        await rig.Send("SessionExpired", new { isError = true, errorMsg = "to the old id" }, 101);
        await rig.Send("SessionExpired", new { isError = true, errorMsg = "to the new id" }, 202);
        await rig.Until(() => rig.Out("SessionExpired Error to the new id"));
        Assert.False(rig.Out("to the old id"));
    }

    [Fact]
    public async Task UpdateBotBuildsOrRemovesTheBot()
    {
        await using var rig = await Rig.Start();
        // The stub Chatbot's BotInit output names the bot, engine and endpoint, so this text shows
        // the agent built and initialised the bot from the account's fields.
        await rig.Send("updateBot", new { account = new { Id = 101, BotActive = 1, BotName = "Norre", BotEngine = "BotpressCloud", BotEndpoint = "http://bot.test" } });
        await rig.Until(() => rig.Out("Bot Norre (BotpressCloud) ready at http://bot.test"));
        Assert.False(rig.Out("UpdateBot step"));
        await rig.Send("updateBot", new { account = new { Id = 101, BotActive = 0 } });
        // The text is matched without its first letter, so either Successfully or successfully
        // satisfies it.
        await rig.Until(() => rig.Out("uccessfully deactivated bot"));
    }

    [Fact]
    public async Task HubErrorRepliesAreLogged()
    {
        await using var rig = await Rig.Start();
        // A reply with isError false must leave no trace in the output. Only replies with isError
        // true appear, as the command, then Error, then the message.
        await rig.Send("rabbitMQBasicPublish", new { isError = false, errorMsg = "not an error" });
        await rig.Send("rabbitMQBasicPublish", new { isError = true, errorMsg = "queue is down" });
        await rig.Send("SessionExpired", new { isError = true, errorMsg = "hub refused" });
        await rig.Until(() => rig.Out("rabbitMQBasicPublish Error queue is down") && rig.Out("SessionExpired Error hub refused"));
        Assert.False(rig.Out("not an error"));
    }

    [Fact]
    public async Task LosingTheHubEndsTheAgent()
    {
        await using var rig = await Rig.Start();
        // Stopping the hub's web app ends the agent's websocket, and the agent process must then
        // exit within 10000 ms.
        await rig.Hub.App.StopAsync();
        Assert.True(rig.Agent.WaitForExit(10000));
    }
}
