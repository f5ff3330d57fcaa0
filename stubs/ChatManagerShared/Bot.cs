// Stand-in for the shared library's bot engine (no registry serves ChatManagerShared): a plain stand-in
// that lets the agent build, initialise and hook up a bot; it talks to no bot service.
namespace ChatManagerShared;

public class Chatbot
{
    private readonly string name, engine, endpoint;

    public Chatbot(string name, string engine, string endpoint, string channel, string username, string password, string options, string accountChannel)
    {
        this.name = name;
        this.engine = engine;
        this.endpoint = endpoint;
    }

    public Task<RsApi<object>> BotInit()
    {
        return Task.FromResult(new RsApi<object> { Output = $"Bot {name} ({engine}) ready at {endpoint}" });
    }

    public Task<RsApi<List<BotResponse>>> BotProcess(string from, string message)
    {
        return Task.FromResult(new RsApi<List<BotResponse>> { Output = new List<BotResponse>() });
    }
}

public class AxInbox
{
    public delegate Task<RsApi<List<BotResponse>>> BotProcess(string from, string message);

    public BotProcess botProcess;
}
