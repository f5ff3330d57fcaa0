// Stand-in for the shared library's helpers (no registry serves ChatManagerShared). RabbitMQAgent does
// its real work: it hands the record to the hub, which publishes it. EmailHelper is a plain stand-in for
// the mail service and only writes the notice it would send.
using ChatManagerShared.Models.WebsocketAgent;
using Newtonsoft.Json;
using RabbitMQ.Client;
using Websocket.Client;

namespace ChatManagerShared.Helpers;

/// <summary>Publishes to one queue through the hub: each BasicPublish becomes a "rabbitMQBasicPublish" frame.</summary>
public class RabbitMQAgent
{
    private readonly IWebsocketClient hub;
    private readonly Account account;
    private readonly string queue;
    private readonly bool durable, exclusive, autoDelete;
    private readonly IDictionary<string, object> arguments;

    public RabbitMQAgent(IWebsocketClient hub, Account account, string queue, bool durable, bool exclusive, bool autoDelete, IDictionary<string, object> arguments)
    {
        this.hub = hub;
        this.account = account;
        this.queue = queue;
        this.durable = durable;
        this.exclusive = exclusive;
        this.autoDelete = autoDelete;
        this.arguments = arguments;
    }

    public void BasicPublish(string exchange, string routingKey, IBasicProperties basicProperties, string body)
    {
        var msg = new MessageAgent
        {
            accountId = account.Id,
            cmd = "rabbitMQBasicPublish",
            data = new()
            {
                { "queue", queue },
                { "durable", durable },
                { "exclusive", exclusive },
                { "autoDelete", autoDelete },
                { "arguments", arguments },
                { "exchange", exchange },
                { "routingKey", routingKey },
                { "body", body },
            }
        };
        hub.Send(JsonConvert.SerializeObject(msg));
    }
}

public static class IdGenerator2
{
    private static long last;

    /// <summary>A unique id, larger than every one handed out before in this process.</summary>
    public static long NextId()
    {
        lock (typeof(IdGenerator2))
        {
            last = Math.Max(last + 1, DateTime.UtcNow.Ticks);
            return last;
        }
    }
}

public static class EmailHelper
{
    public static void SendNotifSessionExpire(string email, User user, Account account)
    {
        Console.WriteLine($"[mail stand-in] to {email}: the session of account {account?.Id} {account?.Name} has expired");
    }
}
