/*
 * Tests of the agent's chat push connection to the marketplace replacement: login, an expired
 * session, pings and heartbeats, a session update, and, in ReconnectTests, a marketplace that is
 * restarted. Status and LoggedIn are shared checks. Status looks in the changeStatus frames the
 * hub received, and LoggedIn looks in the raw frames the marketplace received. Each test starts a
 * Rig, sometimes with a named session file, and waits with rig.Until until its check holds.
 */
using System.Text.Json.Nodes;
using MarketplaceStub;
using Xunit;

namespace NorreNo.Tests;

/// <summary>The marketplace's chat push: login, expiry, keep-alive, session update, reconnect.</summary>
public class PushTests
{
    /// <summary>
    /// data.agent arrives as a JSON string, so it is parsed a second time. A frame matches when
    /// IsReady is true and IsExpired equals the expected value, and any one matching frame is
    /// enough.
    /// </summary>
    internal static bool Status(Rig rig, bool expired) =>
        rig.AtHub("changeStatus").Any(x => JsonNode.Parse((string)x["data"]["agent"]) is var a && (bool)a["IsReady"] && (bool)a["IsExpired"] == expired);

    /// <summary>
    /// The login frame must match character for character: event with ack id 0, the given token,
    /// account id 0-555001 and app id pmminichat. The marketplace replacement accepts it only when
    /// the token and account id agree with its session file.
    /// </summary>
    internal static bool LoggedIn(Marketplace market, string token) =>
        market.Frames.Contains($"420[\"login\",{{\"token\":\"{token}\",\"account_id\":\"0-555001\",\"app_id\":\"pmminichat\"}}]");

    [Fact]
    public async Task ValidLoginIsAcknowledgedReady()
    {
        await using var rig = await Rig.Start();
        await rig.Until(() => Status(rig, expired: false) && rig.Market.Frames.Contains("2"));
        Assert.True(LoggedIn(rig.Market, "push-token-101"));
        Assert.Empty(rig.AtHub("SessionExpired"));
    }

    [Fact]
    public async Task ExpiredLoginIsReportedAndMailedOnceInSixHours()
    {
        await using var rig = await Rig.Start("session-expired.json");
        // The first expiry must be reported to the hub once and mailed once. Handing in the same
        // expired session again brings a second SessionExpired, but no second mail.
        await rig.Until(() => Status(rig, expired: true) && rig.AtHub("SessionExpired").Count == 1 && rig.Out("[mail stand-in]"));
        await rig.Send("updateSession", new { session = JsonNode.Parse(File.ReadAllText(Path.Combine(Rig.Stubs, "session-expired.json"))) });
        await rig.Until(() => rig.AtHub("SessionExpired").Count == 2);
        // The half second gives a second mail time to show up before the mails are counted.
        await Task.Delay(500);
        Assert.Single(rig.Output, x => x.Contains("[mail stand-in]"));
        // No changeStatus frame along the way may report the session as not expired.
        Assert.False(Status(rig, expired: false));
    }

    [Fact]
    public async Task PongsBringPingsAndEverySixthAHeartbeat()
    {
        await using var rig = await Rig.Start();
        await rig.Until(() => rig.Market.Frames.Contains("2"));
        // The marketplace answers the first ping at once, yet no second ping may come within five
        // seconds. The second one must then arrive within the limit given to the next Until.
        await Task.Delay(5000);
        Assert.Single(rig.Market.Frames, "2");
        await rig.Until(() => rig.Market.Frames.Count(x => x == "2") == 2, 8);
        // Six pongs handed in as raw frames must include at least one sixth pong, so the heartbeat
        // event has to follow.
        for (int i = 0; i < 6; i++) await rig.Frame("3");
        await rig.Until(() => rig.Market.Frames.Contains("42[\"heartbeat\",\"pmminichat|0|0\"]"));
    }

    [Fact]
    public async Task UpdateSessionLogsInWithTheNewToken()
    {
        await using var rig = await Rig.Start("session-expired.json");
        await rig.Until(() => Status(rig, expired: true));
        // Handing in the valid session.json must make the agent log in again with that session's
        // push token and report itself ready and not expired.
        await rig.Send("updateSession", new { session = JsonNode.Parse(File.ReadAllText(Path.Combine(Rig.Stubs, "session.json"))) });
        await rig.Until(() => Status(rig, expired: false));
        Assert.True(LoggedIn(rig.Market, "push-token-101"));
    }
}

/// <summary>A lost push connection; its own class, as its waits are long.</summary>
public class ReconnectTests
{
    [Fact]
    public async Task LostPushIsReconnectedAndLoggedInAgain()
    {
        await using var rig = await Rig.Start();
        await rig.Until(() => PushTests.Status(rig, expired: false));
        for (int outage = 1; outage <= 2; outage++)
        {
            // Each outage stops the marketplace's web app, leaves it down for a second, then
            // starts a new Marketplace on the same port. The new instance starts with empty
            // Frames, so LoggedIn sees only logins made after the restart.
            await rig.Market.App.StopAsync();
            await Task.Delay(1000);
            rig.Market = await Marketplace.Start(rig.MarketPort, Path.Combine(Rig.Stubs, "session.json"));
            // The first try comes at once, while the push is down; the next after a growing wait.
            await rig.Until(() => PushTests.LoggedIn(rig.Market, "push-token-101"), 55);
            // The hub must then hold outage + 1 changeStatus frames: one from the first login plus
            // one for each reconnect so far.
            await rig.Until(() => rig.AtHub("changeStatus").Count == outage + 1);
            // The reconnect loop ends 30 s after its last try; the next outage needs a new one.
            if (outage == 1) await Task.Delay(32000);
        }
    }
}
