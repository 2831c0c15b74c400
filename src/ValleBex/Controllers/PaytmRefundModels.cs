/*
 * Holds Json.NET shapes for a QR request and for the transaction-status, refund and refund-status
 * replies of the Paytm gateway, where JsonProperty maps the gateway's camelCase keys onto these
 * properties. RefundStatusBody reuses RefundBody's fields through inheritance and adds the
 * refund-status extras.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValleBex.Controllers
{
/// <summary>
/// With no JsonProperty attributes, Json.NET binds these by property name and matches keys
/// case-insensitively when reading.
/// </summary>
public class GenerateQrRequest
{
    public string OrderId { get; set; }
    public string Amount { get; set; }
    public string LaneId { get; set; }
}

public class PaytmStatusBody
{
    [JsonProperty("resultInfo")]
    public PaytmStatusResultInfo ResultInfo { get; set; }
    [JsonProperty("txnId")]
    public string TxnId { get; set; }
    [JsonProperty("orderId")]
    public string OrderId { get; set; }
    /// <summary>
    /// Amounts and dates stay strings, so the gateway's text is kept as sent and any parsing falls
    /// to the caller.
    /// </summary>
    [JsonProperty("txnAmount")]
    public string TxnAmount { get; set; }
    [JsonProperty("txnDate")]
    public string TxnDate { get; set; }
}

public class RefundResponse
{
    [JsonProperty("head")]
    public PaytmStatusHead Head { get; set; }

    [JsonProperty("body")]
    public RefundBody Body { get; set; }
}

public class RefundBody
{
    [JsonProperty("resultInfo")]
    public PaytmStatusResultInfo ResultInfo { get; set; }
    [JsonProperty("txnId")]
    public string TxnId { get; set; }
    [JsonProperty("mid")]
    public string MID { get; set; }
    [JsonProperty("refId")]
    public string RefId { get; set; }
    [JsonProperty("refundId")]
    public string RefundId { get; set; }
    [JsonProperty("refundAmount")]
    public string RefundAmount { get; set; }
}

public class RefundStatusResponse
{
    [JsonProperty("head")]
    public PaytmStatusHead Head { get; set; }

    [JsonProperty("body")]
    public RefundStatusBody Body { get; set; }
}

/// <summary>
/// Deriving from RefundBody lets a refund-status body also read resultInfo, txnId, mid, refId,
/// refundId and refundAmount.
/// </summary>
public class RefundStatusBody : RefundBody
{
    [JsonProperty("acceptRefundStatus")]
    public string AcceptRefundStatus { get; set; }
    [JsonProperty("totalRefundAmount")]
    public string TotalRefundAmount { get; set; }
    // The gateway sends userCreditInitiateStatus in refundDetailInfoList[0] (see TransactionData).
    [JsonIgnore]
    public string UserCreditInitiateStatus => RefundDetailInfoList?.Count > 0 ? RefundDetailInfoList[0].UserCreditInitiateStatus : null;
    /// <summary>
    /// Only the first entry feeds UserCreditInitiateStatus, so list order matters; a null or empty
    /// list makes that property null.
    /// </summary>
    [JsonProperty("refundDetailInfoList")]
    public List<RefundDetailInfo> RefundDetailInfoList { get; set; }
}

public class RefundDetailInfo
{
    [JsonProperty("userCreditExpectedDate")]
    public string UserCreditExpectedDate { get; set; }
    [JsonProperty("userCreditInitiateStatus")]
    public string UserCreditInitiateStatus { get; set; }
}
}
