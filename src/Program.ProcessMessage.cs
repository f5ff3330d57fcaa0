/*
 * Handles one queued RabbitMsg and routes it by its Source. "Campaign" messages are handed to
 * Outbox and recorded in ListPsnRbt. "BotpressCloud" messages carry a bot webhook JSON that is
 * turned into text or image sends according to the payload type. Any other source gets one
 * ListPsnRbt record and is sent directly through SendMessageText and SendMessageImage. Attachments
 * come from the campaign's Attachment JSON and become URLs under Cfg.BaseUrl. A Step counter
 * tracks progress so the single catch block can report where a failure happened.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using ChatManagerShared;
using Newtonsoft.Json;
using RabbitMQ.Client;
using SixLabors.ImageSharp;
using Websocket.Client;
using Campaign = ChatManagerShared.Campaign;
using NorreNo;
using RabbitMQ.Client.Events;
using System.Text.Encodings.Web;
using Serilog.Extensions.Logging;

namespace NorreNo
{
	public partial class Program
	{
        /// <summary>
        /// Returns after at most one branch runs. Any exception is logged and swallowed, so callers
        /// never see a failure from this method.
        /// </summary>
        public static async Task ProcessMessage(RabbitMsg msg)
        {
            // Step is only read in the catch block. For example, "step 7" in the log means the
            // failure came while the attachment JSON was being read or the file list was being
            // built.
            int Step = 0;
            try
            {
                Step = 3;

                Campaign campaign = msg.Data;
                CampaignResult campaignResult = msg.Detail;
                CampaignContact contact = msg.Contact;

                
                Step = 5;
                // Holds exactly one entry, the result body, even when that body is empty.
                List<string> Messages = new() { campaignResult.Body };
                // The recipient list always has one contact, built from ToId and ToName.
                List<IdNama> Kontak = new() { new IdNama(msg.ToId, msg.ToName) };
                List<ObsalinFile> LstFiles = new();
                Step = 6;
                List<string> oriName = new();
                // When Attachment is null or empty, LstFiles and oriName both stay empty.
                if (!string.IsNullOrEmpty(campaign.Attachment))
                {
                    Step = 7;

                    // If the JSON text is "null", LstUpload is null and the foreach throws, which
                    // is then logged as step 7.
                    UploadFile[] LstUpload = JsonConvert.DeserializeObject<UploadFile[]>(campaign.Attachment);
                    foreach (UploadFile upload in LstUpload)
                    {
                        // No separator is inserted between BaseUrl and "file/", so how the URL
                        // joins depends on how BaseUrl ends.
                        LstFiles.Add(new ObsalinFile() { Filename = ChatManagerShared.ChatM.Cfg.BaseUrl + "file/" + upload.Filename, Caption = "" });
                        // Adds one fixed marker per upload, so oriName.Count equals
                        // LstFiles.Count. The marker becomes the Pesan text of the file records in
                        // ListPsnRbt.
                        oriName.Add("[-|<=shopee=>|-]");
                    }
                }
                Step = 8;

                // Source is matched with exact, case-sensitive string equality.
                if (msg.Source == "Campaign")
                {
                    // The campaign path does not send anything here. It queues the recipient, the
                    // message and the files in Outbox, together with the campaign id, the result
                    // id and the sending account.
                    Outbox.AddMessage(Kontak, Messages, LstFiles, false, campaign.Id, campaignResult.Id, campaignResult.ProcessBy);
                    // IdAgent falls back to "0" when Note is null. dariCRM is always false on this
                    // branch because Source is "Campaign".
                    ListPsnRbt.Add(new ListRabbit { IdTo = msg.ToId, IdFrom = msg.Detail.ProcessBy.ToString(), IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note, IdPesan = campaign.Id, Pesan = campaignResult.Body, dariCRM = msg.Source == "OutboxCRM" });

                    // Adds one extra record per attachment, so a campaign with two files produces
                    // three ListPsnRbt entries.
                    if (oriName.Count() > 0)
                    {
                        foreach (string file in oriName)
                        {
                            ListPsnRbt.Add(new ListRabbit { IdTo = msg.ToId, IdFrom = msg.Detail.ProcessBy.ToString(), IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note, IdPesan = campaign.Id, Pesan = file, dariCRM = msg.Source == "OutboxCRM" });
                        }
                    }
                }
                else if (msg.Source == "BotpressCloud")
                {
                    // For bot messages, Data.Body holds the webhook JSON rather than a campaign
                    // body.
                    var resBot = JsonConvert.DeserializeObject<ChatManagerShared.ChatM.BotCloudWebhook>(msg.Data.Body);
                    if (resBot != null)
                    {
                        if (resBot.payload != null)
                        {
                            // Picks the first account whose Id equals ProcessBy. If none matches,
                            // akunBot is null and the cases that read BotName throw, which is
                            // logged as step 8.
                            var akunBot = ChatManagerShared.ChatM.Accounts.Where(x => x.Id == campaignResult.ProcessBy).FirstOrDefault();
                            switch (resBot.type)
                            {
                                case "text":
                                    if (resBot.payload.text != null)
                                    {
                                        // Bot replies pass 0 for the campaign and result ids. ToId
                                        // must parse as a long, or a FormatException ends
                                        // processing.
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": " + resBot.payload.text.ToString(), 0, 0, campaignResult.ProcessBy, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "image":
                                    if (resBot.payload.imageUrl != null)
                                    {
                                        SendMessageImage(long.Parse(msg.ToId), resBot.payload.imageUrl.ToString(), "", 0, 0, campaignResult.ProcessBy, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "audio":
                                    if (resBot.payload.audioUrl != null)
                                    {
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": Audio \n" + resBot.payload.audioUrl.ToString(), 0, 0, campaignResult.ProcessBy, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "video":
                                    if (resBot.payload.videoUrl != null)
                                    {
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": Video \n" + resBot.payload.videoUrl.ToString(), 0, 0, campaignResult.ProcessBy, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "file":

                                    if (resBot.payload.fileUrl != null && resBot.payload.title != null)
                                    {
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": File \n" + resBot.payload.fileUrl.ToString(), 0, 0, campaignResult.ProcessBy, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "carousel":
                                    if (resBot.payload.items != null)
                                    {
                                        String CarouselStr = "";
                                        foreach (var item in resBot.payload.items)
                                        {
	                                        // Each item becomes "- title", then the subtitle and
	                                        // the image URL, each on its own line with a trailing
	                                        // newline. The join below adds one more newline, so
	                                        // consecutive items are separated by a blank line.
	                                        String DetailCarouselStr = "- " + item.title.ToString() + "\n" + item.subtitle.ToString() + "\n" + item.imageUrl.ToString() + "\n" + "";
	                                        CarouselStr += (CarouselStr == "") ? DetailCarouselStr : "\n" + DetailCarouselStr;
                                        }
                                        if (CarouselStr != "")
                                        {
                                            SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": \n" + CarouselStr, 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                        }
                                    }
                                    break;
                                case "card":
                                    if (resBot.payload.imageUrl != null)
                                    {
                                        SendMessageImage(long.Parse(msg.ToId), resBot.payload.imageUrl.ToString(), "", 0, 0, campaignResult.ProcessBy, IdAlias: msg.Data.Name);
                                    }
                                    break;
                                case "location":
                                    // All three fields must be present, although only the latitude
                                    // and longitude go into the message.
                                    if (resBot.payload.address != null
                                        && resBot.payload.latitude != null
                                        && resBot.payload.longitude != null)
                                    {
                                        string url = "https://maps.google.com/maps?q={0},{1}&z=20";
                                        var lat = resBot.payload.latitude.ToString();
                                        var lon = resBot.payload.longitude.ToString();
                                        // For example, latitude 1.5 and longitude 2.5 give a maps
                                        // link with q=1.5,2.5 at zoom level 20.
                                        string loc = string.Format(url, lat, lon);
                                        SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": " + loc, 0, 0, campaignResult.ProcessBy, msg.Data.Name);
                                    }
                                    break;
                                case "choice":
                                    if (resBot.payload.options != null)
                                    {
                                        String ChoiceStr = "";
                                        foreach (var item in resBot.payload.options)
                                        {
	                                        // Each option is a label line followed by an indented
	                                        // instruction to type its value. For example, label
	                                        // "Yes" with value "y" gives "- Yes" and then the line
	                                        // "    ketik \"y\"".
	                                        String DetailChoiceStr = "- " + item.label.ToString() + "\n" + string.Format("    ketik \"{0}\"", item.value.ToString());
	                                        ChoiceStr += (ChoiceStr == "") ? DetailChoiceStr : "\n" + DetailChoiceStr;
                                        }
                                        if (ChoiceStr != "")
                                        {
                                            // The option list is sent after the payload text, with
                                            // the bot name in front.
                                            SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": " + resBot.payload.text.ToString() + "\n" + ChoiceStr, 0, 0, campaignResult.ProcessBy, IdAlias: msg.Data.Name);
                                        }
                                    }
                                    break;
                                // Dropdowns use the same text layout as choices, since the chat
                                // gets plain text only.
                                case "dropdown":
                                    if (resBot.payload.options != null)
                                    {
                                        String ChoiceStr = "";
                                        foreach (var item in resBot.payload.options)
                                        {
	                                        String DetailChoiceStr = "- " + item.label.ToString() + "\n" + string.Format("    ketik \"{0}\"", item.value.ToString());
	                                        ChoiceStr += (ChoiceStr == "") ? DetailChoiceStr : "\n" + DetailChoiceStr;
                                        }
                                        if (ChoiceStr != "")
                                        {
                                            SendMessageText(long.Parse(msg.ToId), akunBot.BotName + ": " + resBot.payload.text.ToString() + "\n" + ChoiceStr, 0, 0, campaignResult.ProcessBy, IdAlias: msg.Data.Name);
                                        }
                                    }
                                    break;

                                default:
                                    // Unknown payload types send nothing; they only leave a
                                    // warning.
                                    Serilog.Log.Warning($"ProcessMessage -> BotpressCloud -> {resBot.type} not found in case");
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // When Body is empty, Pesan falls back to the first attachment marker, or null
                    // if there are no attachments.
                    ListPsnRbt.Add(new ListRabbit { IdTo = msg.ToId, IdFrom = msg.Detail.ProcessBy.ToString(), IdAgent = msg.Detail.Note == null ? "0" : msg.Detail.Note, IdPesan = campaign.Id, Pesan = (campaignResult.Body == "") ? oriName.FirstOrDefault() : campaignResult.Body, dariCRM = msg.Source == "OutboxCRM" });

                    if (oriName.Count > 0)
                    {
                        oriName.Remove(oriName.FirstOrDefault());
                    }


                    if (campaignResult.Body != "")
                    {
                        // send message
                        SendMessageText(long.Parse(msg.ToId), campaignResult.Body, campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Data.Name);
                        // Clearing Body after the text is sent means the file loop below runs
                        // whether or not a text was sent first.
                        campaignResult.Body = "";
                    }

                    if (LstFiles.Count() > 0 && campaignResult.Body == "")
                    {
                        Step = 13;
                        foreach (var file_res in LstFiles)
                        {
                            Step = 16;
                            // Each attachment is sent as an image by its full URL with an empty
                            // caption, tagged with the campaign and result ids.
                            SendMessageImage(long.Parse(msg.ToId), file_res.Filename, "", campaign.Id, campaignResult.Id, campaignResult.ProcessBy, msg.Data.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The same text, with the step number, goes to both the console and Serilog.
                Console.WriteLine($"OnTimerSendMessage step {Step}: {ex.Message}");
                Serilog.Log.Error($"OnTimerSendMessage step {Step}: {ex.Message}");
            }
        }
	}
}
