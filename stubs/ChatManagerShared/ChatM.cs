// Stand-in for the shared library's ChatM (no registry serves ChatManagerShared): the settings that the
// hub hands the agent on "init". Only public static fields, as the agent sets them by reflection.
using RabbitMQ.Client;

namespace ChatManagerShared;

public static class ChatM
{
    public static Config Cfg;
    public static ApiSession ApiSession;
    public static List<Account> Accounts;
    public static User CurrentUser;
    public static IConnection _connection;
    public static IModel _channel;
    public static int Rabbit_Port;
    public static string Rabbit_UserName;
    public static string Rabbit_Password;
    public static int RabbitExpired;
    public static string Queue_Web;

    public class ChatSessions
    {
        public Account account { get; set; }
        public string data { get; set; }
    }

    public class BotCloudWebhook
    {
        public string type { get; set; }
        public BotPayload payload { get; set; }
    }

    public class BotPayload
    {
        public string text { get; set; }
        public string imageUrl { get; set; }
        public string audioUrl { get; set; }
        public string videoUrl { get; set; }
        public string fileUrl { get; set; }
        public string title { get; set; }
        public List<BotItem> items { get; set; }
        public string address { get; set; }
        public object latitude { get; set; }
        public object longitude { get; set; }
        public List<BotOption> options { get; set; }
    }

    public class BotItem
    {
        public string title { get; set; }
        public string subtitle { get; set; }
        public string imageUrl { get; set; }
    }

    public class BotOption
    {
        public string label { get; set; }
        public string value { get; set; }
    }
}

public class Config
{
    public string BaseUrl { get; set; }
    public string Rabbit_HostName { get; set; }
    public string Rabbit_Domain { get; set; }
}

public class User
{
    public long TenantId { get; set; }
    public string Secret { get; set; }
    public string Email { get; set; }
}
