/*
 * Turns Shopee chat events into RabbitMQ chat records and publishes them as JSON on one queue,
 * named from ChatM.Queue_Web, a dash and ChatM.Cfg.Rabbit_Domain, with ChatM.RabbitExpired as its
 * x-message-ttl argument. RabbitContact (incoming messages) and RabbitAccount (outgoing messages)
 * both pass to PublishChatRecord, which builds the record in one expression. RabbitAccountFailed
 * fills a record field by field for a message that failed to send, and first opens the shared
 * ChatM connection and channel under BrokerLock. The static fields below hold process-wide state,
 * such as that lock and the exit signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime;
using System.Threading.Tasks;
using Websocket.Client;
using System.Security.Cryptography.X509Certificates;
using RabbitMQ.Client;
using Serilog;
using Newtonsoft.Json;
using System.Net.WebSockets;
using Serilog.Extensions.Logging;
using Serilog.Core;
using ChatManagerShared;
using ChatManagerShared.Models.WebsocketAgent;
using ChatManagerShared.Helpers;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client.Events;
using static ChatManagerShared.ChatM;
#pragma warning disable CS0618
#pragma warning disable CS8073
#pragma warning disable CS8602
#pragma warning disable CS8604
namespace NorreNo
{
    public partial class Program
    {

        /// <summary>
        /// Publishes a customer's message as a Contact record with Source "Inbox".
        /// </summary>
        public static async Task RabbitContact(ShopeeWsMessageContent message, Account account)
        {
            // Step marks how far the method got, so the logged error names the stage that threw.
            int Step = 0;
            try
            {
                Step = 1;
                // Contact records carry no agent note and message id 0. The method has no await,
                // so the publish has finished, or failed and been logged, before the returned task
                // completes.
                PublishChatRecord(message, account, "Contact", "Inbox", null, 0);
            }
            catch (Exception x)
            {
                Log.Error($"RabbitContact step {Step}: {x.Message}", "Error");
            }
        }
        /// <summary>
        /// Publishes a message sent from the shop as an Account record carrying the agent (Detail.Note)
        /// and message (Data.Id) that produced it.
        /// </summary>
        public static async Task RabbitAccount(
            ShopeeWsMessageContent message,Account account, string AgentId = "0", long msgId = 0, bool dariCRM = false)
        {
            int Step = 0;
            try
            {
                Step = 1;
                // Source is "OutboxCRM" when dariCRM is true and "Outbox" otherwise. AgentId
                // becomes Detail.Note and msgId becomes Data.Id.
                PublishChatRecord(message, account, "Account", dariCRM ? "OutboxCRM" : "Outbox", AgentId, msgId);
            }
            catch (Exception x)
            {
                Log.Error($"RabbitAccount step {Step}: {x.Message}", "Error");
            }
        }

        /// <summary>
        /// Builds the record of one chat message, filled as RabbitAccountFailed fills its own, and
        /// publishes it on the same queue through the hub. Body is what the message shows: the text,
        /// the picture url, the video id, the product name or the sticker url.
        /// </summary>
        static void PublishChatRecord(ShopeeWsMessageContent message, Account account, string cmd, string source, string note, long msgId)
        {
            // One UTC timestamp fills Start, End, Created and Up, so all of them match within one
            // record.
            DateTime now = DateTime.Now.ToUniversalTime();
            // Picks the field the message shows. For example, type "image" gives content.url, and
            // a type not listed gives an empty body. A null content gives a null body for every
            // listed type except sticker, which still builds its url string.
            string body = message.type switch
            {
                "text" => message.content?.text,
                "image" => message.content?.url,
                "video" => message.content?.vid,
                "product" => message.content?.product_name,
                "sticker" => $"https://deo.shopeemobile.com/shopee/shopee-sticker-live-id/packs/{message.content?.sticker_package_id}/{message.content?.sticker_id}@1x.png",
                _ => ""
            };
            // BodyType is 1 for text and 3 for any other type, the same rule RabbitAccountFailed
            // applies to its tipeText flag.
            RabbitMsg queueMsg = new RabbitMsg
            {
                Id = IdGenerator2.NextId(),
                TenantId = ChatM.CurrentUser.TenantId,
                Secret = ChatM.CurrentUser.Secret,
                Cmd = cmd,
                Source = source,
                SenderId = message.from_id.ToString(),
                SenderName = message.from_user_name,
                ToId = message.to_id.ToString(),
                CvrId = message.conversation_id,
                ToName = message.to_user_name,
                Data = new Campaign
                {
                    Id = msgId, Desc = "", Start = now, End = now, ChannelId = 1504, ChannelNm = "Shopee.co.id",
                    AccountIds = "0", ListIds = "0", Tags = "", Subject = "", Body = "", BodyText = "", BodyHtml = "",
                    Attachment = "[]", ColumnExcel = ""
                },
                Detail = new CampaignResult
                {
                    Subject = "", BodyType = (message.type == "text") ? 1 : 3, Body = body, Status = 1, Tags = "",
                    Created = now, Up = now, ProcessBy = account.Id, Note = note
                },
                Created = now,
                Contact = new CampaignContact()
            };
            // x-message-ttl is the RabbitMQ queue argument for how long a message may wait in the
            // queue. It gets the same value RabbitAccountFailed passes.
            var argm = new Dictionary<string, object> { { "x-message-ttl", ChatM.RabbitExpired } };
            string queue = ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain;
            // Each call builds a new agent and publishes through the default exchange (empty
            // name), so the routing key is the queue name itself.
            new RabbitMQAgent(clientAgent, Account, queue, true, false, false, argm).BasicPublish("", queue, null, JsonConvert.SerializeObject(queueMsg));
        }

        /// <summary>
        /// Publishes an Account record with Source "Failed" for a message that could not be sent.
        /// errorMsg goes in Detail.Subject, the message text in Detail.Body and the recipient in
        /// ToId.
        /// </summary>
        public static async Task RabbitAccountFailed(
            string to, string message, long accountId, bool tipeText, long msgId, string errorMsg)
        {
            int Step = 0;
            try
            {
                Step = 1;
                // The factory is built on every call but is used only while ChatM._connection is
                // still null.
                var factory = new ConnectionFactory() { 
                    HostName = ChatM.Cfg.Rabbit_HostName ,
                    Port = ChatM.Rabbit_Port,
                    UserName = ChatM.Rabbit_UserName,
                    Password = ChatM.Rabbit_Password,
                    VirtualHost = "/",
                    AutomaticRecoveryEnabled = true,
                };
                Step = 2;
                // The shared ChatM connection and channel are made on the first call and reused
                // after; automatic recovery keeps them open. The lock keeps failures that come at
                // once from making one each.
                lock (BrokerLock)
                {
                    ChatM._connection ??= factory.CreateConnection(); 
                    Step = 3;
                    ChatM._channel ??= ChatM._connection.CreateModel();
                }
                Step = 4;
                //init dictionary for argument
                var argm = new Dictionary<string, object>();

                //time for message to be deleted from queue     
                argm.Add("x-message-ttl", ChatM.RabbitExpired);

                // The queue name and TTL argument match PublishChatRecord, so failed records land
                // on the same queue as other chat records.
                var rabbitMQAgent = new RabbitMQAgent(clientAgent, Account, ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, argm);
                Step = 5;
                RabbitMsg queueMsg = new RabbitMsg();
                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();
                // A failure while filling the record is logged here, and the publish below still
                // runs with whatever fields were set before the throw.
                try
                {
                    Step = 6;
                    Data.Id = msgId;
                    Data.Name = null;
                    Data.Desc = "";
                    Data.Status = 0;
                    // Each DateTime.Now call reads the clock again, so Start, End, Created and Up
                    // may differ slightly here, unlike PublishChatRecord.
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();

                    Data.ChannelId = 1504;
                    Data.ChannelNm = "Shopee.co.id";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    Data.Body = "";
                    Data.BodyText = "";
                    Data.BodyHtml = "";
                    Data.Attachment = "[]";
                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";

                    Step = 7;
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = errorMsg;
                    // tipeText true gives BodyType 1 and false gives 3.
                    Detail.BodyType = (tipeText) ? 1 : 3;
                    Detail.Body = message;
                    Detail.Status = 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = accountId;
                    Detail.Note = null;

                    Step = 8;
                    Contact.Id = 0;
                    Contact.Name = null;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;

                    Step = 9;
                    // IdGenerator2.NextId gives the record its own id, apart from msgId in
                    // Data.Id.
                    queueMsg.Id = IdGenerator2.NextId();
                    queueMsg.TenantId = ChatM.CurrentUser.TenantId;
                    queueMsg.Secret = ChatM.CurrentUser.Secret;
                    queueMsg.Cmd = "Account";
                    // The "Failed" source together with Cmd "Account" sets these records apart
                    // from the Outbox and OutboxCRM records sent by RabbitAccount.
                    queueMsg.Source = "Failed";
                    queueMsg.SenderId = null;
                    queueMsg.SenderName = "";
                    queueMsg.ToId = to;
                    queueMsg.CvrId = null;
                    queueMsg.ToName = null;
                    queueMsg.Data = Data;
                    queueMsg.Detail = Detail;
                    queueMsg.Created = DateTime.Now.ToUniversalTime();
                    queueMsg.Contact = Contact;
                }
                catch (Exception x)
                {
                    Log.Error($"RabbitAccountFailed step {Step}: {x.Message}", "Error");
                }
                // Step 99 marks the publish, so a broker or serialization error is logged with
                // this step.
                Step = 99;
                //send rabbitMq agen
                rabbitMQAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(queueMsg));
            }
            catch (Exception x)
            {
                Log.Error($"RabbitAccountFailed step {Step}: {x.Message}", "Error");
            }
        }
        /// <summary>
        /// Returns a new RsApi whose fields are left at their defaults. None of the arguments are
        /// read.
        /// </summary>
        public static async Task<RsApi<List<BotResponse>>> RabbitAccountBOT(string to, Object msg, Account account, string TipeMsg = "text", string urlFile = "https://assets.example/Inbox/img/product-not-found.png")
        {
            RsApi<List<BotResponse>> response = new RsApi<List<BotResponse>>();
            return response;
        }
        /// <summary>
        /// Bot and Bot2 stay null until they are assigned.
        /// </summary>
        public static Chatbot Bot = null;
        public static Chatbot Bot2 = null;
        public static AxInbox Inbox = new AxInbox();
        public static ShopeeOutbox Outbox = new ShopeeOutbox();
        public static ChatSessions Session = new ChatSessions();
        public static ShopeeSession _ShopeeSession = new ShopeeSession();



        /// <summary>
        /// Starts unset, so a WaitOne on it blocks until some code calls Set.
        /// </summary>
        public static readonly ManualResetEvent ExitEvent = new ManualResetEvent(false);
        public static DateTime lastEmail = DateTime.Now;
        public static int emailCount = 0;
        public static DateTime lastExpired = DateTime.Now;
        public static int expiredCount = 0;

        public static int countSendPing = 0;

        public static bool IsExpired = true;

        public static List<ListRabbit> ListPsnRbt = new List<ListRabbit>();
        /// <summary>
        /// Held by RabbitAccountFailed while it creates the shared ChatM connection and channel, so
        /// that only one of each is made.
        /// </summary>
        private static readonly object BrokerLock = new object();
        private static int TimeReconnected = 15;
        private static int MaxReconnected = 3; //3 kali
        private static int CountReconnected = 0;
        private static bool IsRunningReconnect = false;
        private static bool IsConnected = true;
        private static CancellationTokenSource cancellationTokenSourceReconnnect = new CancellationTokenSource();

}
}
#pragma warning restore CS0618

#pragma warning restore CS8602
#pragma warning restore CS8073
#pragma warning restore CS8604
