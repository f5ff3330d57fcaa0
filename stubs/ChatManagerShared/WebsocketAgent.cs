// Stand-in for the shared library's hub messages (no registry serves ChatManagerShared).
namespace ChatManagerShared.Models.WebsocketAgent;

/// <summary>One frame between the agent and the hub: the account it is for, a command and its data.</summary>
public class MessageAgent
{
    public long accountId { get; set; }
    public string cmd { get; set; }
    public Dictionary<string, object> data { get; set; }
}

/// <summary>The agent's state as "changeStatus" reports it to the hub.</summary>
public class ObsalinAgent
{
    public bool IsReady { get; set; }
    public bool IsExpired { get; set; }
}
