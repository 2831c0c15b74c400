/*
 * Newtonsoft.Json model for a Paytm status response, whose head carries timestamp, version and
 * signature but, unlike PaytmResponseHeader, no clientId.
 */
using Newtonsoft.Json;

namespace ValleBex.Controllers
{
public class PaytmStatusResponse
{
    [JsonProperty("head")]
    public PaytmStatusHead Head { get; set; }

    [JsonProperty("body")]
    public PaytmStatusBody Body { get; set; }
}

public class PaytmStatusHead
{
    [JsonProperty("responseTimestamp")]
    public string ResponseTimestamp { get; set; }
    [JsonProperty("version")]
    public string Version { get; set; }
    [JsonProperty("signature")]
    public string Signature { get; set; }
}
}
