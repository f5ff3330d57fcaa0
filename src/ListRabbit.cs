namespace NorreNo;

/// <summary>
/// A reply that ProcessMessage handed to the marketplace, kept until the marketplace echoes it, so the
/// echo can be reported with the agent and message that produced it.
/// </summary>
public class ListRabbit
{
    public string IdTo { get; set; }
    public string IdFrom { get; set; }
    public string IdAgent { get; set; }
    public long IdPesan { get; set; }
    public string Pesan { get; set; }
    public bool dariCRM { get; set; }
}
