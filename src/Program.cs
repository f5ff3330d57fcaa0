/*
 * Runs a console agent for one seller account that sits between a local manager process and the
 * marketplace's chat push socket. Main reads the account, session and port from three arguments;
 * under a debugger it first builds them from a session JSON file. StartWebsocketAgent then
 * connects to the manager on localhost and sends "init". The manager's replies go to
 * MsgWebsocketAgent, which fills ChatM's static configuration and API session and then calls
 * Start; Start opens the push socket, logs in on each connect and hands a dropped connection to
 * ReconnectWebsocketClient. Outgoing text and image messages go through PostShopee with the
 * current session, and failed sends are reported through RabbitAccountFailed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using ChatManagerShared.Models.WebsocketAgent;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog;
using SixLabors.ImageSharp;
using Websocket.Client;
using static NorreNo.Program;

namespace NorreNo;

public partial class Program
{
    /// <summary>
    /// The account this process serves. It is set from args[0] and replaced by updateSession,
    /// updateAccount and Stop. MsgWebsocketAgent drops any message whose accountId differs from it.
    /// </summary>
    public static ChatManagerShared.Account Account;
    /// <summary>
    /// The current push socket. Start disposes and replaces it, Stop disposes it, and Login and
    /// ReconnectWebsocketClient check IsRunning on it.
    /// </summary>
    public static IWebsocketClient client;
    /// <summary>
    /// The connection to the local manager. StartWebsocketAgent creates it and SendChangeStatus
    /// sends on it, so it must be set before any status is sent.
    /// </summary>
    public static WebsocketClient clientAgent;
    /// <summary>
    /// The default push address, which Start uses unless SHOPEE_WS_URL is set. It asks for
    /// Socket.IO over Engine.IO 3 on a websocket, and Login's frame prefix follows that framing.
    /// </summary>
    public const string WsUrl = "wss://seller-push-ws.shopee.co.id/socket.io/?region=id&_v=new&EIO=3&transport=websocket";

    static async Task Main(string[] args)
    {
        // The logger is configured first, so every later Serilog.Log call writes to the console at
        // Debug level or above.
        Serilog.Log.Logger = new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console().CreateLogger();
        // Only with a debugger attached are the arguments rebuilt from a session file; a normal
        // run uses the arguments it was given.
        if (Debugger.IsAttached)
        {
            // Get the directory where the Main app is executing.
            string appDir = System.AppDomain.CurrentDomain.BaseDirectory;
            string root = "ObsalinChatManager";
            // Walks up from the executable's folder to the ancestor folder with this name. The
            // result ends in a separator, so the sessions path can be appended directly.
            string pathRoot = GetDirectoryPath(appDir, root);
            // Get session json files list at specified directory
            string[] jsonFiles = Directory.GetFiles(pathRoot + "\\ObsalinChatManagerApp\\Sessions", "*ChatShopeeCoId*.json", SearchOption.TopDirectoryOnly);
            // With no matching session file, only a message is printed and args stay as passed.
            if (jsonFiles.Length > 0)
            {
                try
                {
                    var sessionConfig = new ChatSessions();
                    int index = 0;
                    // With several files, each one that parses is listed and counted. The printed
                    // index follows listSession's positions, so it stays correct even when a file
                    // fails to parse.
                    if (jsonFiles.Length > 1)
                    {
                        var listSession = new List<ChatSessions>();
                        Console.WriteLine("Avaible Session '{index}. {accountId}-{accountName}':\n");
                        foreach (var file in jsonFiles)
                        {
                            try
                            {
                                // From file to string
                                string jsonString = File.ReadAllText(file);
                                ChatSessions cSession = JsonConvert.DeserializeObject<ChatSessions>(jsonString);
                                listSession.Add(cSession);
                                Console.WriteLine($"{index}. {cSession.account.Id}-{cSession.account.Name}");
                                index++;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                        }
                        Console.WriteLine($"\nPlease choose session to debugging. by inputing index:");
                        string selectedIndex = Console.ReadLine();
                        try
                        {
                            // int.Parse throws on non-numeric input and the indexer throws when
                            // out of range; either way the process exits.
                            sessionConfig = listSession[int.Parse(selectedIndex)];
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Session json Index is invalid");
                            Environment.Exit(0); //Command line close
                        }
                    }
                    else
                    {
                        // From file to string
                        string jsonString = File.ReadAllText(jsonFiles[0]);
                        // A single matching file is used without prompting.
                        sessionConfig = JsonConvert.DeserializeObject<ChatSessions>(jsonString);
                    }
                    // The three arguments are built in the order the normal path reads them:
                    // account JSON, session JSON, then the port (6431 here).
                    var listConfig = new List<string>();
                    listConfig.Add(JsonConvert.SerializeObject(sessionConfig.account));
                    listConfig.Add(JsonConvert.SerializeObject(sessionConfig));
                    listConfig.Add("6431");
                    args = listConfig.ToArray();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Session Agent BlibliCom Error " + e.Message);
                }
            }
            else
            {
                Console.WriteLine("Agent TokopediaCom BlibliCom not found");
            }
        }
        // At least three arguments are needed, and any extra ones are ignored.
        if (args.Length > 2)
        {
            try
            {
                Account = JsonConvert.DeserializeObject<ChatManagerShared.Account>(args[0]);
                // ChatM.Accounts is created on first use, so this account is added whether or not
                // the list existed.
                if (ChatManagerShared.ChatM.Accounts == null)
                {
                    ChatManagerShared.ChatM.Accounts = new List<ChatManagerShared.Account>();
                }
                ChatManagerShared.ChatM.Accounts.Add(Account);
                Console.Title = $"#{Account.TenantId} {Assembly.GetExecutingAssembly().GetName()} - {Account.Id} - {Account.Name}";
                // The session's data string holds the marketplace session as JSON. It is parsed
                // into _ShopeeSession, whose token, cookie, device id and p_token are read by
                // PostShopee and Login.
                Session = JsonConvert.DeserializeObject<ChatManagerShared.ChatM.ChatSessions>(args[1]);
                _ShopeeSession = JsonConvert.DeserializeObject<ShopeeSession>(Session.data);
                int port = Int32.Parse(args[2]);
                // The await covers only the connect and the first sends. Everything after that is
                // driven by incoming messages, so ReadLine keeps the process alive until Enter is
                // pressed.
                await StartWebsocketAgent(port);
                Console.ReadLine();
            }
            catch (Exception e)
            {
                Console.WriteLine("Agent Shopee error init " + e.Message);
            }
        }
        else
        {
            Console.WriteLine("Agent Shopee don't have argument");
        }
    }

    /// <summary>
    /// Sends the agent serialized as a JSON string under the "agent" key, wrapped in a
    /// "changeStatus" command for this account.
    /// </summary>
    public static void SendChangeStatus(ObsalinAgent agent)
    {
        MessageAgent msg = new MessageAgent
        {
            accountId = Account.Id,
            cmd = "changeStatus",
            data = new()
                {
                    {"agent", JsonConvert.SerializeObject(agent)},
                }
        };
        clientAgent.Send(JsonConvert.SerializeObject(msg));
    }

    public static async Task StartWebsocketAgent(int port)
    {
        // Step records the last stage reached, and the catch prints it with the error.
        int Step = 0;
        try
        {
            Console.WriteLine("Getting info from ChatManager...");
            var url = new Uri($"ws://127.0.0.1:{port}");
            CookieContainer cookieAgent = new CookieContainer();
            Cookie loginCookie = new Cookie("accountId", $"{Account.Id}", "/", "127.0.0.1");
            cookieAgent.Add(loginCookie);

            // Each ClientWebSocket the client creates gets a five-second keep-alive and the cookie
            // container above.
            var factory = new Func<ClientWebSocket>(() => new ClientWebSocket
            {
                Options =
                {
                    KeepAliveInterval = TimeSpan.FromSeconds(5),
                    Cookies = cookieAgent
                }
            });
            // Reconnection is turned off and the timeouts are null, so a lost manager link is
            // handled only by the disconnection handler below.
            clientAgent = new WebsocketClient(url, factory)
            {
                Name = "Agent",
                IsReconnectionEnabled = false,
                ReconnectTimeout = null,
                LostReconnectTimeout = null,
                ErrorReconnectTimeout = null
            };

            clientAgent.ReconnectionHappened.Subscribe(info =>
            {
                Console.WriteLine("\u001B[32mConnected to Agent Server");
            }
            );
            Step = 7;
            // Any disconnection from the manager, whatever its type, ends the process with exit
            // code 0.
            clientAgent.DisconnectionHappened.Subscribe(
                async info =>
                {
                    Console.WriteLine($"Agent Disconnection happened, type: {info.Type}, error: {info.Exception?.Message}");
                    Environment.Exit(0);
                }
              );
            Step = 8;
            // Every frame from the manager, text or not, is handed to MsgWebsocketAgent.
            clientAgent.MessageReceived.Subscribe(
                 msg =>
                 {
                     MsgWebsocketAgent(msg);
                 }
            );
            Step = 9;
            await clientAgent.Start();
            // Under a debugger, a "debug" command carrying the serialized account is sent before
            // init.
            if (Debugger.IsAttached)
            {
                MessageAgent msgdbg = new MessageAgent
                {
                    accountId = Account.Id,
                    cmd = "debug",
                    data = new()
                    {
                        { "Account", JsonConvert.SerializeObject(Account)},
                    }
                };
                clientAgent.Send(JsonConvert.SerializeObject(msgdbg));
            }
            // An init with null data asks the manager for configuration. The reply comes back as
            // an "init" command and is handled in MsgWebsocketAgent.
            MessageAgent msg = new MessageAgent
            {
                accountId = Account.Id,
                cmd = "init",
                data = null
            };
            clientAgent.Send(JsonConvert.SerializeObject(msg));
        }
        catch (Exception e)
        {
            Console.WriteLine($"StartWebsocketAgent step {Step}: {e.Message}");
        }

    }

    /// <summary>
    /// Assigns a public static field found by name. The value is first serialized to JSON and read
    /// back as the field's type, so a loosely typed value such as a parsed JSON object becomes the
    /// field's real type. A missing type or field, or a failed conversion, is only printed, and the
    /// field keeps its old value.
    /// </summary>
    static void SetStaticField(Type targetClass, string fieldName, object value)
    {
        if (targetClass == null)
        {
            Console.WriteLine($"Class '{targetClass}' not found.");
            return;
        }

        var staticField = targetClass.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
        if (staticField == null)
        {
            Console.WriteLine($"Field '{fieldName}' not found in class '{targetClass}'.");
            return;
        }

        try
        {
            string jsonString = JsonConvert.SerializeObject(value);
            dynamic parsedValue = JsonConvert.DeserializeObject(jsonString, staticField.FieldType);
            staticField.SetValue(null, parsedValue);
        }
        catch (Exception e)
        {
            Console.WriteLine($"Error setting value for field '{fieldName}' in class '{targetClass}': {e.Message}");
        }
    }

    #region HANDLE
    /// <summary>
    /// Handles one frame from the manager. Empty text and messages for another account are ignored,
    /// and so is any cmd that no case matches.
    /// </summary>
    public static void MsgWebsocketAgent(ResponseMessage msg)
    {
        if (!String.IsNullOrEmpty(msg.Text))
        {
            MessageAgent msgAgent = JsonConvert.DeserializeObject<MessageAgent>(msg.Text);
            if (Account.Id == msgAgent.accountId)
            {
                switch (msgAgent.cmd)
                {
                    // Each data key is applied in the order the dictionary gives it. "Cfg" also
                    // creates a fresh ApiSession from Cfg.BaseUrl, so ApiSession values are kept
                    // only if the "Cfg" key comes before the "ApiSession" key.
                    case "init":
                        if (msgAgent.data != null)
                        {
                            msgAgent.data.Keys.ToList().ForEach(key =>
                            {
                                if (key == "Cfg")
                                {
                                    SetStaticField(typeof(ChatManagerShared.ChatM), key, msgAgent.data[key]);
                                    ChatManagerShared.ChatM.ApiSession = new ChatManagerShared.ApiSession(ChatManagerShared.ChatM.Cfg.BaseUrl);
                                }
                                else if (key == "ApiSession")
                                {
                                    string jsonStringAS = JsonConvert.SerializeObject(msgAgent.data[key]);
                                    // The ApiSession value is read back as a dictionary. Entries
                                    // with null values are skipped, and keys outside the cases
                                    // below are ignored.
                                    Dictionary<string, dynamic> dicAS = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(jsonStringAS);
                                    dicAS.Keys.ToList().ForEach(keyAS =>
                                    {
                                        if (dicAS[keyAS] != null)
                                        {
                                            switch (keyAS)
                                            {
                                                case "SdhLogin":
                                                    ChatManagerShared.ChatM.ApiSession.SdhLogin = (bool)dicAS[keyAS];
                                                    break;
                                                case "Cookie":
                                                    ChatManagerShared.ChatM.ApiSession.Cookie = (string)dicAS[keyAS];
                                                    break;
                                                case "csrfToken":
                                                    ChatManagerShared.ChatM.ApiSession.csrfToken = (string)dicAS[keyAS];
                                                    break;
                                                case "cvafName":
                                                    ChatManagerShared.ChatM.ApiSession.cvafName = (string)dicAS[keyAS];
                                                    break;
                                                case "cvafValue":
                                                    ChatManagerShared.ChatM.ApiSession.cvafValue = (string)dicAS[keyAS];
                                                    break;
                                                case "cvanaName":
                                                    ChatManagerShared.ChatM.ApiSession.cvanaName = (string)dicAS[keyAS];
                                                    break;
                                                case "cvanaValue":
                                                    ChatManagerShared.ChatM.ApiSession.cvanaValue = (string)dicAS[keyAS];
                                                    break;
                                                case "ResponseCookie":
                                                    string jsonString = JsonConvert.SerializeObject(dicAS[keyAS]);
                                                    // The cookie list is round-tripped through JSON to
                                                    // get a List<Cookie>.
                                                    ChatManagerShared.ChatM.ApiSession.ResponseCookie = JsonConvert.DeserializeObject<List<Cookie>>(jsonString);
                                                    break;

                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    // Any other key is copied into the ChatM static field of the
                                    // same name.
                                    SetStaticField(typeof(ChatManagerShared.ChatM), key, msgAgent.data[key]);
                                }
                            });
                        }
                        Console.WriteLine("Getting info done. Starting...");
                        // Start runs even when init carries no data. Its task is not awaited, so
                        // its errors are only logged inside Start.
                        Start();
                        break;
                    // Only logs; when isError is true, errorMsg is expected in the same data.
                    case "rabbitMQBasicPublish":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("isError"))
                            {
                                if ((bool)msgAgent.data["isError"])
                                {
                                    Serilog.Log.Error($"rabbitMQBasicPublish Error {msgAgent.data["errorMsg"]}");
                                }
                            }
                        }
                        break;
                    case "SessionExpired":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("isError"))
                            {
                                if ((bool)msgAgent.data["isError"])
                                {
                                    Serilog.Log.Error($"SessionExpired Error {msgAgent.data["errorMsg"]}");
                                }
                            }
                        }
                        break;
                    // The message value is a JSON string holding a RabbitMsg, which is handed to
                    // ProcessMessage.
                    case "rabbitMQMsgQueues":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("message"))
                            {
                                var qd = JsonConvert.DeserializeObject<ChatManagerShared.RabbitMsg>((string)msgAgent.data["message"]);
                                ProcessMessage(qd);
                            }
                        }
                        break;
                    // The session value is a JSON string. UpdateSession swaps the session and
                    // restarts the push connection.
                    case "updateSession":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("session"))
                            {
                                var sessions = JsonConvert.DeserializeObject<ChatManagerShared.ChatM.ChatSessions>((string)msgAgent.data["session"]);
                                UpdateSession(sessions);
                            }
                        }
                        break;
                    // Only Account is replaced here; the push connection and session stay as they
                    // are.
                    case "updateAccount":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("account"))
                            {
                                var acc = JsonConvert.DeserializeObject<ChatManagerShared.Account>((string)msgAgent.data["account"]);
                                Account = acc;
                            }
                        }
                        break;
                    case "updateBot":
                        if (msgAgent.data != null)
                        {
                            if (msgAgent.data.ContainsKey("account"))
                            {
                                var acc = JsonConvert.DeserializeObject<ChatManagerShared.Account>((string)msgAgent.data["account"]);
                                UpdateBot(acc);
                            }
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Replaces Account and disposes the push socket. If client is still null, the step-1 error is
    /// logged.
    /// </summary>
    public static void Stop(ChatManagerShared.Account account)
    {
        int Step = 0;
        try
        {
            Account = account;
            Step = 1;
            client.Dispose();
            Step = 2;
            Console.WriteLine("Stop Account {0}", Account.Name);
        }
        catch (Exception e)
        {
            Serilog.Log.Error($"Stop step {Step}: {e.Message}");
        }
    }

    /// <summary>
    /// async void, so callers cannot await it. It swaps the session, account and parsed marketplace
    /// session, stops any reconnect loop, then opens a new push socket that logs in with the new
    /// token.
    /// </summary>
    public static async void UpdateSession(ChatManagerShared.ChatM.ChatSessions session)
    {
        int Step = 0;
        try
        {
            Session = session;
            Account = session.account;
            _ShopeeSession = JsonConvert.DeserializeObject<ShopeeSession>(Session.data);
            Step = 1;
            Serilog.Log.Information("Updating Session...");
            Step = 2;
            StopReconnectWebsocketClient();
            await Start();
        }
        catch (Exception e)
        {
            Serilog.Log.Error($"UpdateSession step {Step}: {e.Message}");
        }
    }
    #endregion HANDLE

    #region RUN BOT
    /// <summary>
    /// Returns null when no ancestor has that name. For example, starting in
    /// ...\ObsalinChatManager\App\bin\ it returns ...\ObsalinChatManager\ with a trailing
    /// separator.
    /// </summary>
    private static string GetDirectoryPath(string initialPath, string targetDirectoryName)
    {
        var directory = new DirectoryInfo(initialPath);
        while (directory != null && directory.Name != targetDirectoryName)
        {
            directory = directory.Parent;
        }

        return (directory != null && directory.Name == targetDirectoryName) ? directory.FullName + Path.DirectorySeparatorChar : null;
    }

    /// <summary>
    /// Resets the counter and flag, then cancels the token so a waiting reconnect loop ends through
    /// its OperationCanceledException handler. Exceptions here are swallowed.
    /// </summary>
    public static void StopReconnectWebsocketClient()
    {
        try
        {
            CountReconnected = 0;
            IsRunningReconnect = false;
            cancellationTokenSourceReconnnect.Cancel();
        }
        catch (Exception e)
        {

        }
    }

    /// <summary>
    /// Only one loop runs at a time, guarded by IsRunningReconnect. The wait grows linearly as
    /// TimeReconnected times CountReconnected, and the count wraps after passing MaxReconnected.
    /// For example, with 5 and 3 the waits are 5, 10, 15, 20, then back to 5 seconds.
    /// </summary>
    public static async Task ReconnectWebsocketClient(CancellationToken cancellationToken)
    {
        int Step = 0;
        try
        {
            if (!IsRunningReconnect)
            {
                Step = 1;
                IsRunningReconnect = true;
                while (!IsConnected)
                {
                    if (CountReconnected > Program.MaxReconnected)
                    {
                        CountReconnected = 0;
                    }
                    CountReconnected++;
                    var timeReconnect = (Program.TimeReconnected * CountReconnected);
                    Step = 2;
                    if (!IsConnected)
                    {
                        try
                        {
                            // Start is called only when the socket is not running. Its connect
                            // handler sets IsConnected, which ends the loop after the current
                            // wait.
                            if (!Program.client.IsRunning)
                            {
                                Serilog.Log.Warning("Trying Reconnect Websocket..., Reconnect again in {0} seconds", timeReconnect);
                                await Program.Start();
                            }
                            else
                            {
                                IsConnected = false;
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    Step = 3;
                    // Cancelling the token throws OperationCanceledException here, and the handler
                    // below resets the counter and flag.
                    await Task.Delay(TimeSpan.FromSeconds(timeReconnect), cancellationToken);

                }
                // Clearing the flag lets the next disconnection start a new loop.
                IsRunningReconnect = false;

            }
        }
        catch (OperationCanceledException)
        {
            CountReconnected = 0;
            IsRunningReconnect = false;
        }
        catch (Exception e)
        {
            Serilog.Log.Error("ReconnectWebsocketClient Step = {0}, {1}", Step, e.Message);
        }

    }

    /// <summary>
    /// Opens the marketplace's chat push on WsUrl, or on the SHOPEE_WS_URL setting, in place of the
    /// client before. Every connect logs in; a dropped connection starts ReconnectWebsocketClient.
    /// </summary>
    public static async Task Start()
    {
        int Step = 0;
        try
        {
            Step = 1;
            // client is null on the first call, so the null-conditional skips disposal then.
            client?.Dispose();
            Step = 2;
            var pushClient = new WebsocketClient(new Uri(Environment.GetEnvironmentVariable("SHOPEE_WS_URL") ?? WsUrl))
            {
                Name = "Shopee",
                IsReconnectionEnabled = false,
                ReconnectTimeout = null,
                LostReconnectTimeout = null,
                ErrorReconnectTimeout = null
            };
            client = pushClient;
            Step = 3;
            // The lambda reads the static Account on each message, so a later account update
            // applies to messages already being received.
            pushClient.MessageReceived.Subscribe(msg => OnMessageReceived(msg, Account));
            pushClient.ReconnectionHappened.Subscribe(info =>
            {
                Serilog.Log.Information("Connected to Shopee push, type: {0}", info.Type);
                IsConnected = true;
                // Login runs on every connect, including the first one.
                Login();
            });
            pushClient.DisconnectionHappened.Subscribe(info =>
            {
                // Exit and ByUser come from Start replacing the client or Stop disposing it.
                if (info.Type == DisconnectionType.Exit || info.Type == DisconnectionType.ByUser) return;
                Serilog.Log.Warning("Shopee push disconnected, type: {0}, error: {1}", info.Type, info.Exception?.Message);
                IsConnected = false;
                // A new token source is made only when no loop is running. The running loop keeps
                // its own token, and the Task.Run below then returns at once because of the
                // IsRunningReconnect guard.
                if (!IsRunningReconnect) cancellationTokenSourceReconnnect = new CancellationTokenSource();
                var token = cancellationTokenSourceReconnnect.Token;
                Task.Run(() => ReconnectWebsocketClient(token));
            });
            Step = 4;
            await pushClient.Start();
        }
        catch (Exception e)
        {
            Serilog.Log.Error($"Start step {Step}: {e.Message}");
        }
    }
    #endregion RUN BOT  
    #region Login

    /// <summary>
    /// Sends a Socket.IO event ["login", {...}] with the "420" prefix, and only while the socket is
    /// running. This method is async void and has nothing to await.
    /// </summary>
    private static async void Login()
    {
        int Step = 0;
        try
        {
            Step = 3;
            // The login uses p_token, not the API token, together with the user's uid and a fixed
            // app id.
            ShopeeChatLogin login = new ShopeeChatLogin { token = _ShopeeSession.p_token, account_id = _ShopeeSession.user.uid, app_id = "pmminichat" };
            object[] dt = new object[] {
                "login",
                login
            };
            string pesan = JsonConvert.SerializeObject(dt);
            Step = 4;
            if (client.IsRunning)
            {
                client.Send("420" + pesan);
            }
            Step = 5;
        }
        catch (Exception e)
        {
            Serilog.Log.Error($"Login step {Step}: {e.Message}");
        }
    }
    #endregion login

    #region Flow
    private static async Task StartSendingRandom()
    {

    }
    #endregion

    #region action
    /// <summary>
    /// tipe selects the sender. For "text", media is the message text; for "image", media is the
    /// picture URL. Any other tipe sends nothing. A non-numeric to or accountId throws to the
    /// caller before any send starts.
    /// </summary>
    public static async Task sendMessage(string accountId, string to, string media, string caption, string tipe, string filename = null, long campaignId = 0, long campaignResultId = 0)
    {
        if (tipe == "text")
        {
            await SendMessageText(Int64.Parse(to), media, campaignId, campaignResultId, Convert.ToInt64(accountId), null);
        }
        else if (tipe == "image")
        {
            await SendMessageImage(Int64.Parse(to), media, caption, campaignId, campaignResultId, Convert.ToInt64(accountId), null);
        }
    }

    /// <summary>
    /// One HttpClient is shared by the picture downloads and all API calls.
    /// </summary>
    private static readonly HttpClient http = new HttpClient();

    /// <summary>
    /// The marketplace's chat API, or the SHOPEE_API_URL setting.
    /// </summary>
    public static string ApiUrl => Environment.GetEnvironmentVariable("SHOPEE_API_URL") ?? "https://seller.shopee.co.id/webchat/api/v1.2/";

    /// <summary>
    /// Posts to the chat API with the session's token, cookie and device id. A refusal throws with the
    /// status and the API's answer.
    /// </summary>
    static async Task<T> PostShopee<T>(string path, HttpContent content)
    {
        // The path is appended to ApiUrl, so "messages" posts to the messages endpoint under that
        // base.
        var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _ShopeeSession.token);
        request.Headers.TryAddWithoutValidation("Cookie", _ShopeeSession.Cookie);
        request.Headers.TryAddWithoutValidation("X-Device-Id", _ShopeeSession.DeviceID);
        var response = await http.SendAsync(request);
        string body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            // A non-success response becomes an exception whose message starts with the numeric
            // status, such as "401 " followed by the body; the send methods catch it.
            throw new HttpRequestException($"{(int)response.StatusCode} {body}");
        }
        // On success, the body is deserialized as T.
        return JsonConvert.DeserializeObject<T>(body);
    }

    /// <summary>
    /// Serializes the value to UTF-8 JSON with an application/json content type.
    /// </summary>
    static StringContent JsonContent(object value) => new StringContent(JsonConvert.SerializeObject(value), Encoding.UTF8, "application/json");

    /// <summary>
    /// A send that the API refuses or that throws is reported through RabbitAccountFailed.
    /// </summary>
    public static async Task SendMessageText(long to, string text, long campaignId, long campaignResultId, long accountId, string IdAlias)
    {
        // Step is 1 if building the message failed and 2 if the post failed, which tells whether
        // the API was reached.
        int Step = 0;
        try
        {
            Step = 1;
            // Each send gets a fresh GUID request_id. The recipient, shop and device ids come from
            // the parsed session.
            ShopeeMsgText msg = new ShopeeMsgText
            {
                request_id = Guid.NewGuid().ToString(),
                to_id = to,
                type = "text",
                content = new ShopeeMsgContentText { text = text },
                shop_id = _ShopeeSession.user.shop_Id,
                chat_send_option = new ShopeeMsgSendOption(),
                entry_point = "direct_chat_entry_point",
                device_id = _ShopeeSession.DeviceID,
                source = "pc",
                re_policy = new ShopeeMsgPolicy { dfp_access_f = "" }
            };
            Step = 2;
            ShopeeRsSendText rs = await PostShopee<ShopeeRsSendText>("messages", JsonContent(msg));
            Step = 3;
            Serilog.Log.Information("Text {0} sent to {1} {2}, campaign {3}/{4}", rs.id, to, IdAlias, campaignId, campaignResultId);
        }
        catch (Exception e)
        {
            Serilog.Log.Error($"SendMessageText step {Step}: {e.Message}");
            // The failure is reported with the text as content and the text flag set to true.
            await RabbitAccountFailed(to.ToString(), text, accountId, true, campaignId, e.Message);
        }
    }

    /// <summary>
    /// Fetches the picture, uploads it and sends it with its real size; a caption follows as text. A
    /// send that the API refuses or that throws is reported through RabbitAccountFailed.
    /// </summary>
    public static async Task SendMessageImage(long to, string url, string caption, long campaignId, long campaignResultId, long accountId, string IdAlias)
    {
        int Step = 0;
        try
        {
            Step = 1;
            // Downloads the picture. Identify then reads its width and height, which the image
            // message carries.
            byte[] picture = await http.GetByteArrayAsync(url);
            Step = 2;
            var info = Image.Identify(picture);
            Step = 3;
            // The upload's file name is the last segment of the URL's path, so a URL ending in
            // "/a/b.jpg?x=1" gives "b.jpg".
            var form = new MultipartFormDataContent { { new ByteArrayContent(picture), "file", Path.GetFileName(new Uri(url).LocalPath) } };
            ShopeeRsUploadImage upload = await PostShopee<ShopeeRsUploadImage>("images", form);
            Step = 4;
            ShopeeMsgImage msg = new ShopeeMsgImage
            {
                request_id = Guid.NewGuid().ToString(),
                to_id = to,
                type = "image",
                content = new ShopeeMsgContentImage
                {
                    width = info.Width,
                    height = info.Height,
                    url_hash = upload.url_hash,
                    url = upload.url,
                    thumb_url = upload.thumbnail,
                    thumb_width = upload.thumb_width,
                    thumb_height = upload.thumb_height,
                    file_server_id = upload.file_server_id
                },
                shop_id = _ShopeeSession.user.shop_Id,
                chat_send_option = new ShopeeMsgSendOption(),
                entry_point = "direct_chat_entry_point",
                device_id = _ShopeeSession.DeviceID,
                source = "pc",
                re_policy = new ShopeeMsgPolicy { dfp_access_f = "" }
            };
            Step = 5;
            ShopeeRsSendImage rs = await PostShopee<ShopeeRsSendImage>("messages", JsonContent(msg));
            Step = 6;
            Serilog.Log.Information("Image {0} sent to {1} {2}, campaign {3}/{4}", rs.id, to, IdAlias, campaignId, campaignResultId);
            // The caption goes out as a separate text after the image. If it fails,
            // SendMessageText reports it as a text failure, not an image failure.
            if (!string.IsNullOrEmpty(caption))
            {
                await SendMessageText(to, caption, campaignId, campaignResultId, accountId, IdAlias);
            }
        }
        catch (Exception e)
        {
            Serilog.Log.Error($"SendMessageImage step {Step}: {e.Message}");
            // The failure is reported with the picture URL as content and the text flag set to
            // false.
            await RabbitAccountFailed(to.ToString(), url, accountId, false, campaignId, e.Message);
        }
    }

    /// <summary>
    /// Cuts the string into pieces of length characters, with a shorter last piece. For example,
    /// "abcdefg" with 3 gives "abc", "def", "g", and an empty string gives an empty list. length
    /// must be positive.
    /// </summary>
    static List<string> SplitStringByLength(string str, int length)
    {
        List<string> chunks = new List<string>();

        for (int i = 0; i < str.Length; i += length)
        {
            if (i + length > str.Length)
            {
                chunks.Add(str.Substring(i));
            }
            else
            {
                chunks.Add(str.Substring(i, length));
            }
        }

        return chunks;
    }
    #endregion
}
