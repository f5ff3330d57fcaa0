/*
 * Checks that chat messages the marketplace stub pushes to the agent, and replies the hub queues
 * for it, come back as queue records the agent publishes through the hub. Message builds the
 * marketplace payload. Each test starts a Rig, feeds input through Push or Queue, and polls with
 * Until for the expected record count. It then reads the parsed records from Published.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace NorreNo.Tests;

/// <summary>Chat messages reported to the hub as queue records.</summary>
public class ReportTests
{
    /// <summary>
    /// The conversation ID is derived from the message ID, so message "m1" yields "cv-m1", the key
    /// the first test looks its record up by; both user names are fixed.
    /// </summary>
    static object Message(string id, long from, long to, string type, object content) => new
    {
        id, from_id = from, to_id = to, from_user_name = "buyer9", to_user_name = "norre.shop", type, content, conversation_id = "cv-" + id
    };

    [Fact]
    public async Task CustomerMessagesBecomeContactRecords()
    {
        await using var rig = await Rig.Start();
        await rig.Push(Message("m1", 888009, 555001, "text", new { text = "is it in stock?" }));
        await rig.Push(Message("m2", 888009, 555001, "image", new { url = "http://pics/1.jpg" }));
        await rig.Push(Message("m3", 888009, 555001, "video", new { vid = "vid-7" }));
        await rig.Push(Message("m4", 888009, 555001, "product", new { product_name = "Blue Mug" }));
        await rig.Push(Message("m5", 888009, 555001, "sticker", new { sticker_package_id = "p1", sticker_id = "s2" }));
        // Until polls every 100 ms for up to 10 s and throws with the agent's output on timeout,
        // so a missing record fails here rather than at the lookups below.
        await rig.Until(() => rig.Published().Count == 5);
        // Keyed by CvrId because the publish order is not asserted; a repeated conversation ID
        // would make ToDictionary throw.
        var records = rig.Published().ToDictionary(x => (string)x["CvrId"]);
        Assert.All(records.Values, x =>
        {
            Assert.Equal("Contact", (string)x["Cmd"]);
            Assert.Equal("Inbox", (string)x["Source"]);
            Assert.Equal("888009", (string)x["SenderId"]);
            Assert.Equal("buyer9", (string)x["SenderName"]);
            Assert.Equal(101, (long)x["Detail"]["ProcessBy"]);
        });
        Assert.Equal("is it in stock?", (string)records["cv-m1"]["Detail"]["Body"]);
        // Text bodies carry BodyType 1 and image bodies BodyType 3; the other types' BodyType is
        // not checked.
        Assert.Equal(1, (int)records["cv-m1"]["Detail"]["BodyType"]);
        Assert.Equal("http://pics/1.jpg", (string)records["cv-m2"]["Detail"]["Body"]);
        Assert.Equal(3, (int)records["cv-m2"]["Detail"]["BodyType"]);
        Assert.Equal("vid-7", (string)records["cv-m3"]["Detail"]["Body"]);
        Assert.Equal("Blue Mug", (string)records["cv-m4"]["Detail"]["Body"]);
        // The sticker body is a URL with the package ID and then the sticker ID placed in its
        // path, p1 then s2.
        Assert.Equal("https://deo.shopeemobile.com/shopee/shopee-sticker-live-id/packs/p1/s2@1x.png", (string)records["cv-m5"]["Detail"]["Body"]);
    }

    [Fact]
    public async Task ShopSentMessagesBecomeAccountRecordsWithTheirAgent()
    {
        await using var rig = await Rig.Start();
        await rig.Queue(new
        {
            Source = "OutboxCRM", ToId = "888010", ToName = "buyer",
            Data = new { Id = 99, Name = "alias" },
            Detail = new { Id = 5, Body = "from agent 7", ProcessBy = 101, Note = "7" }
        });
        // Waiting for the queued reply's record before pushing fixes the order in which the agent
        // sees the two inputs.
        await rig.Until(() => rig.Published().Count == 1);
        await rig.Push(Message("m6", 555001, 888010, "text", new { text = "typed in the marketplace" }));
        await rig.Until(() => rig.Published().Count == 2);
        var reply = rig.Published().Single(x => (string)x["Detail"]["Body"] == "from agent 7");
        Assert.Equal("Account", (string)reply["Cmd"]);
        Assert.Equal("OutboxCRM", (string)reply["Source"]);
        Assert.Equal("7", (string)reply["Detail"]["Note"]);
        Assert.Equal(99, (long)reply["Data"]["Id"]);
        // In an Account record the shop, the from_id of the push below, is the sender.
        Assert.Equal("555001", (string)reply["SenderId"]);
        // The entry is used once: the next message to the same customer carries no agent.
        var elsewhere = rig.Published().Single(x => (string)x["Detail"]["Body"] == "typed in the marketplace");
        Assert.Equal("Outbox", (string)elsewhere["Source"]);
        Assert.Equal("0", (string)elsewhere["Detail"]["Note"]);
        Assert.Equal(0, (long)elsewhere["Data"]["Id"]);
    }
}
