/*
 * Newtonsoft.Json model for a Paytm QR response. The head holds timestamp, version, client id and
 * signature; the body holds resultInfo (status, code, message), the QR code id, its data and the
 * image. JsonProperty maps the lowercase JSON keys onto the properties, and keys not listed are
 * ignored when deserializing.
 */
using Newtonsoft.Json;

namespace ValleBex.Controllers
{
public class PaytmQrStatusResponse
{
    [JsonProperty("head")]
    public PaytmResponseHeader Head { get; set; }

    [JsonProperty("body")]
    public PaytmQrStatusBody Body { get; set; }
}

public class PaytmResponseHeader
{
    [JsonProperty("responseTimestamp")]
    public string ResponseTimestamp { get; set; }
    [JsonProperty("version")]
    public string Version { get; set; }
    [JsonProperty("clientId")]
    public string ClientId { get; set; }
    [JsonProperty("signature")]
    public string Signature { get; set; }
}

public class PaytmQrStatusBody
{
    [JsonProperty("resultInfo")]
    public PaytmStatusResultInfo ResultInfo { get; set; }
    [JsonProperty("qrCodeId")]
    public string QrCodeId { get; set; }
    [JsonProperty("qrData")]
    public string QrData { get; set; }
    [JsonProperty("image")]
    public string Image { get; set; }
}

public class PaytmStatusResultInfo
{
    [JsonProperty("resultStatus")]
    public string ResultStatus { get; set; }
    [JsonProperty("resultCode")]
    public string ResultCode { get; set; }
    [JsonProperty("resultMsg")]
    public string ResultMsg { get; set; }
}
}
