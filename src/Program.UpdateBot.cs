/*
 * Applies an account's bot settings to shared static state. When BotActive is 1 it builds a
 * Chatbot from the account's bot fields, awaits its initialisation, and binds that bot's
 * BotProcess into Inbox as a delegate. Otherwise it nulls both bot references and the inbox hook.
 * Failures are logged with the step reached and are not rethrown.
 */
using System.Diagnostics;
using ChatManagerShared;
using System.Web;
using RabbitMQ.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using Serilog;
using Serilog.Events;
using Websocket.Client;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;

namespace NorreNo
{
    public partial class Program
    {

        #region MAIN BODY

        public static async void UpdateBot(Account account)
        {
            // Tells the catch log how far the method got: 0 means the failure came before or
            // during the account assignment, 1 means it came during bot setup or teardown.
            int iStep = 0;
            try
            {
                Account = account;
                iStep = 1;
                if (Account.BotActive == 1)
                {
                    Log.Debug("Init bot...", account.Name);

                    Bot = new Chatbot(
                        account.BotName, account.BotEngine, account.BotEndpoint, account.BotChannel,
                        account.BotUsername, account.BotPassword, account.BotOptions, account.Channel
                    );
                    RsApi<object> rsBot = await Bot.BotInit();
                    // Bot2 and the inbox hook are set only after BotInit returns, and they are set
                    // even when rsBot reports an error. If BotInit throws, Bot is already replaced
                    // but Bot2 and the hook keep their old values.
                    Bot2 = Bot;
                    Inbox.botProcess = new AxInbox.BotProcess(Bot2.BotProcess);

                    if (rsBot.IsError) Log.Error("{0}", rsBot.ErrMsg);
                    else Log.Debug("{0}", rsBot.Output);
                }
                else
                {
                    Bot = null!;
                    Bot2 = null!;
                    Inbox.botProcess = null!;

                    Log.Debug("uccessfully deactivated bot");
                }
            }
            catch (Exception e)
            {
                Log.Error($"UpdateBot step {iStep}: {e.Message}");
            }
        }
        #endregion
    }
}
