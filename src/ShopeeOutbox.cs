using ChatManagerShared;

namespace NorreNo;

/// <summary>
/// Queue of campaign items. Each AddMessage waits for the items queued before it, then sends to every
/// contact each message as text and each file as a picture, one at a time, through Program.sendMessage.
/// </summary>
public class ShopeeOutbox
{
    private Task sending = Task.CompletedTask;

    public void AddMessage(List<IdNama> contacts, List<string> messages, List<ObsalinFile> files, bool dariCRM, long campaignId, long campaignResultId, long accountId)
    {
        lock (this)
        {
            sending = sending.ContinueWith(async _ =>
            {
                foreach (var contact in contacts)
                {
                    foreach (var text in messages.Where(x => !string.IsNullOrEmpty(x)))
                        await Program.sendMessage(accountId.ToString(), contact.Id, text, "", "text", null, campaignId, campaignResultId);
                    foreach (var file in files)
                        await Program.sendMessage(accountId.ToString(), contact.Id, file.Filename, file.Caption, "image", file.Filename, campaignId, campaignResultId);
                }
            }).Unwrap();
        }
    }
}
