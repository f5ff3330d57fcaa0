/*
 * Handles each text frame from one account's chat websocket, choosing by Socket.IO-style prefix:
 * "3" frames drive a keep-alive loop, "42[" event frames carry chat messages that are unwrapped
 * through three layers of JSON and forwarded by direction to RabbitContact or RabbitAccount, and
 * "430" acknowledgement frames report whether the session is still valid. It shares static state
 * with the rest of Program: client, clientAgent, countSendPing, emailCount, lastEmail, ListPsnRbt
 * and the session user. A step counter records how far parsing got, so the single catch can log
 * where a failure happened.
 */
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using ChatManagerShared.Models.WebsocketAgent;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.Authentication;
using Websocket.Client;
using Serilog;
using System.Threading.Tasks;
using System.Collections.Generic;
using ChatManagerShared.Helpers;

namespace NorreNo
{
    public partial class Program
    {
        /// <summary>
        /// Declared async void, so nothing awaits it and no caller sees its exceptions; the method
        /// catches everything itself and only logs it.
        /// </summary>
        static async void OnMessageReceived(ResponseMessage message, Account account)
        {
            // Overwritten as each stage is entered; the catch reports the last value, so step 14
            // means the payload text could not be deserialized into a message object.
            int step = 0;
            try
            {
                step = 1;
                // Frames "2" and "3" are keep-alive traffic that arrives every cycle, so they are
                // kept out of the verbose log.
                if (message.Text != "2" && message.Text != "3")
                    Log.Verbose("Message received: {message}", message);

                step = 2;
                string msg = message.Text;
                if (!string.IsNullOrEmpty(msg))
                {
                    step = 3;
                    if (msg == "3")
                    {
                        // Counts pong frames. Pongs one to five only increment it; the sixth
                        // resets it to 0 and also sends a heartbeat event.
                        countSendPing++;

                        if (countSendPing == 6)
                        {
                            countSendPing = 0;
                            //work-around for ping error
                            var _sendHb = new object[]
                            {
                                "heartbeat",
                                "pmminichat|0|0"
                            };
                            // The array is serialized as [event name, argument], and the "42"
                            // prefix below marks the frame as an event.
                            var _sendHbMsg = JsonConvert.SerializeObject(_sendHb);

                            step = 3;
                            // When client is null or not running, sending is skipped instead of
                            // throwing.
                            if (client != null)
                            {
                                if (client.IsRunning)
                                {
                                    client.Send("42" + _sendHbMsg);
                                }
                            }
                        }

                        //by default send back ping from server
                        await Task.Delay(TimeSpan.FromSeconds(10));
                        // After a 10-second wait a ping "2" goes back, so each pong schedules the
                        // next ping and the loop lasts as long as the server keeps answering.
                        // Control then falls through to step 4, where "3" is too short to match
                        // anything.
                        if (client != null)
                        {
                            if (client.IsRunning)
                            {
                                client.Send("2");
                            }
                        }
                    }

                    step = 4;
                    // Short frames such as "2", "3" or "40" skip parsing, and the length check
                    // also makes the three-character Substring calls below safe.
                    if (msg.Length > 5)
                    {
                        step = 11;
                        if (msg.Substring(0, 3) == "42[")
                        {
                            step = 12;
                            // Dropping the "42" prefix leaves a JSON array of the form [eventName,
                            // payload].
                            var msgNew = msg.Substring(2);
                            var objWsMsg = JsonConvert.DeserializeObject<object[]>(msgNew);
                            if (objWsMsg != null)
                            {
                                step = 13;
                                // Newtonsoft turns the nested payload into a token whose ToString
                                // gives JSON text again. An array with fewer than two elements
                                // throws here and is logged as step 13.
                                string payload = objWsMsg[1]?.ToString();
                                if (payload != null)
                                {
                                    step = 14;
                                    var wsMsg = JsonConvert.DeserializeObject<ShopeeWsMessage>(payload);
                                    if (wsMsg != null)
                                    {
                                        step = 15;
                                        var content = wsMsg.message_content;
                                        if (content != null)
                                        {
                                            step = 16;
                                            // message_content is itself a JSON string, so it needs
                                            // a third deserialization to reach the actual chat
                                            // message.
                                            var pesan = JsonConvert.DeserializeObject<ShopeeWsMessageContent>(content);
                                            if (pesan != null)
                                            {
                                                // Direction comes from the sender id. Messages from
                                                // anyone other than the session user are incoming
                                                // and go to RabbitContact. Messages from the session
                                                // user are outgoing and go to RabbitAccount.
                                                if (pesan.from_id != _ShopeeSession.user.id)
                                                {
                                                    step = 18;
                                                    // Only these five types are forwarded; any other
                                                    // type is dropped with no log.
                                                    switch (pesan.type)
                                                    {
                                                        case "text":
                                                            Serilog.Log.Debug("From: " + pesan.from_user_name + " - " + pesan.content?.text);
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        case "image":
                                                            Serilog.Log.Debug($"From: {pesan.from_user_name} - Image [{pesan.content?.url}]");
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        case "video":
                                                            Serilog.Log.Debug($"From: {pesan.from_user_name} - Video [{pesan.content?.vid}]");
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        case "product":
                                                            Serilog.Log.Debug($"From: {pesan.from_user_name} - Product [{pesan.content?.product_name}]");
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                        case "sticker":
                                                            Serilog.Log.Debug($"From: {pesan.from_user_name} - Sticker [https://deo.shopeemobile.com/shopee/shopee-sticker-live-id/packs/{pesan.content?.sticker_package_id}/{pesan.content?.sticker_id}@1x.png]");
                                                            await RabbitContact(pesan, account);
                                                            break;
                                                    }
                                                }
                                                else if (pesan.from_id == _ShopeeSession.user.id) //terkirim dari CS
                                                {
                                                    step = 18;
                                                    switch (pesan.type)
                                                    {
                                                        case "text":
                                                            Log.Debug("Send To: " + pesan.to_user_name + " - " + JsonConvert.SerializeObject(pesan.content?.text));
                                                            // A pending entry is matched by recipient id,
                                                            // compared as a string, and supplies the agent id,
                                                            // message id and dariCRM flag. If several entries
                                                            // match, the earliest one is used.
                                                            ListRabbit? rbt = ListPsnRbt.FirstOrDefault(x => x.IdTo == pesan.to_id.ToString());
                                                            // The entry is removed after use, so a later message
                                                            // to the same recipient does not reuse it. Without
                                                            // an entry, the message is reported with agent "0",
                                                            // id 0 and dariCRM false.
                                                            if (rbt != null)
                                                            {
                                                                await RabbitAccount(pesan, account, rbt.IdAgent, rbt.IdPesan, rbt.dariCRM);
                                                                ListPsnRbt.Remove(rbt);
                                                            }
                                                            else
                                                                await RabbitAccount(pesan, account, "0", 0, false);

                                                            break;
                                                        case "image":
                                                            Serilog.Log.Debug($"Send To: {pesan.to_user_name} - Image [{pesan.content?.url}]");
                                                            ListRabbit? rbtImage = ListPsnRbt.FirstOrDefault(x => x.IdTo == pesan.to_id.ToString());
                                                            if (rbtImage != null)
                                                            {
                                                                await RabbitAccount(pesan, account, rbtImage.IdAgent, rbtImage.IdPesan, rbtImage.dariCRM);
                                                                ListPsnRbt.Remove(rbtImage);
                                                            }
                                                            else
                                                                await RabbitAccount(pesan, account, "0", 0, false);

                                                            break;
                                                        case "video":
                                                            Serilog.Log.Debug($"Send To: {pesan.to_user_name} - Video [{pesan.content?.vid}]");
                                                            // Video, product and sticker messages never look in
                                                            // ListPsnRbt, so any pending entry for that
                                                            // recipient stays in the list.
                                                            await RabbitAccount(pesan, account, "0", 0, false);
                                                            break;
                                                        case "product":
                                                            Serilog.Log.Debug($"Send To: {pesan.to_user_name} - Product [{pesan.content?.product_name}]");
                                                            await RabbitAccount(pesan, account, "0", 0, false);
                                                            break;
                                                        case "sticker":
                                                            Serilog.Log.Debug($"Send To: {pesan.to_user_name} - Sticker [https://deo.shopeemobile.com/shopee/shopee-sticker-live-id/packs/{pesan.content?.sticker_package_id}/{pesan.content?.sticker_id}@1x.png]");
                                                            await RabbitAccount(pesan, account, "0", 0, false);
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if (msg.Substring(0, 3) == "430")
                        {
                            // Dropping the "430" prefix leaves the acknowledgement's JSON array.
                            var ack = msg.Substring(3);
                            var objWsMsg = JsonConvert.DeserializeObject<object[]>(ack);
                            if (objWsMsg != null)
                            {
                                if (objWsMsg.Length == 1)
                                {
                                    // A one-element acknowledgement whose element compares equal
                                    // to "" is treated as an expired session. Any other
                                    // one-element acknowledgement counts as a live session.
                                    if (objWsMsg[0] == "")
                                    {
                                        Log.Warning("Session Expired");
                                        var agentMessage = new MessageAgent()
                                        {
                                            accountId = Account.Id,
                                            cmd = "SessionExpired",
                                            data = new Dictionary<string, object>()
                                            {
                                                { "Account", JsonConvert.SerializeObject(account) }
                                            }
                                        };
                                        // Tells the agent connection that this account's session
                                        // expired, passing the account serialized as a JSON
                                        // string.
                                        clientAgent.Send(JsonConvert.SerializeObject(agentMessage));

                                        // The first expiry always sends an email. After that, an
                                        // email goes out only once more than six hours have passed
                                        // since the last one: after an email at 09:00, an expiry
                                        // at 14:00 sends nothing, and one at 15:30 sends again.
                                        if (emailCount == 0)
                                        {
                                            emailCount += 1;
                                            lastEmail = DateTime.Now;
                                            EmailHelper.SendNotifSessionExpire(ChatM.CurrentUser.Email, ChatM.CurrentUser, account);
                                        }
                                        else
                                        {
                                            if (lastEmail.AddHours(6) < DateTime.Now)
                                            {
                                                emailCount += 1;
                                                lastEmail = DateTime.Now;
                                                EmailHelper.SendNotifSessionExpire(ChatM.CurrentUser.Email, ChatM.CurrentUser, account);

                                            }
                                        }

                                        ObsalinAgent obsalinAgent = new ObsalinAgent()
                                        {
                                            IsReady = true,
                                            IsExpired = true,
                                        };
                                        // Reports the agent as ready but expired, unlike the
                                        // live-session branch, which reports it as not expired.
                                        SendChangeStatus(obsalinAgent);

                                        // Holds this invocation for 300000 ms, which is five
                                        // minutes, before it finishes.
                                        await Task.Delay(300000);
                                    }
                                    else
                                    {
                                        // On a live session a ping "2" is sent, which starts the
                                        // pong-driven keep-alive cycle in the "3" branch above.
                                        client.Send("2");

                                        ObsalinAgent obsalinAgent = new ObsalinAgent()
                                        {
                                            IsReady = true,
                                            IsExpired = false,
                                        };
                                        SendChangeStatus(obsalinAgent);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the step number and the exception message are logged. The exception is
                // swallowed, so the handler returns normally and later frames are still processed.
                Log.Error("PesanMasuk step " + step + ": " + e.Message);
            }
        }
    }
}
