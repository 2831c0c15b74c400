// Stand-in for the Paytm payment gateway (QR creation, order status, refund, refund status,
// link creation at POST /paytm/link/create): not the real service.
// Requests are {"body":{...},"head":{"signature":...}} as PayTm.cs and PaytmController send them; answers are {"head":{...},"body":{...}}.
// Every order is pending until POST /paytm/mark-paid (plain-text order id) marks it paid.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using QRCoder;

namespace StandIns
{
    public static class PaytmGateway
    {
        // QR amount by order, transaction id by paid order, kept refunds by "order|refId".
        static readonly ConcurrentDictionary<string, string> amounts = new(), paid = new();
        static readonly ConcurrentDictionary<string, JsonObject> refunds = new();
        static long links;

        /// <summary>
        /// Only the body is read and the head's signature is never checked, so any signature or
        /// none is accepted, whereas Paytm refuses a request whose checksum does not verify.
        /// </summary>
        static async Task<JsonObject> Body(HttpRequest r) =>
            JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync())?["body"] as JsonObject ?? new JsonObject();

        static JsonObject Info(string status, string code, string msg) =>
            new() { ["resultStatus"] = status, ["resultCode"] = code, ["resultMsg"] = msg };

        static IResult Answer(JsonObject body) => Results.Text(new JsonObject
        {
            ["head"] = new JsonObject { ["responseTimestamp"] = DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString(), ["version"] = "v1" },
            ["body"] = body
        }.ToJsonString(), "application/json");

        public static void Map(WebApplication app)
        {
            app.MapPost("/paytm/qr/create", async (HttpRequest r) =>
            {
                var b = await Body(r);
                string mid = b["mid"]?.ToString(), order = b["orderId"]?.ToString(), amount = b["amount"]?.ToString();
                if (string.IsNullOrEmpty(order)) return Answer(new JsonObject { ["resultInfo"] = Info("FAILURE", "QR_1004", "Empty Order Id") });
                if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var a) || a <= 0)
                    return Answer(new JsonObject { ["resultInfo"] = Info("FAILURE", "QR_1005", "Invalid Amount") });
                amounts[order] = amount;
                string qrData = $"upi://pay?pa={mid}@paytm&pn={mid}&tr={order}&am={amount}&cu=INR&tn={b["posId"]}";
                return Answer(new JsonObject
                {
                    ["resultInfo"] = Info("SUCCESS", "QR_0001", "SUCCESS"),
                    ["qrCodeId"] = "QR_" + order,
                    ["qrData"] = qrData,
                    ["image"] = Convert.ToBase64String(PngByteQRCodeHelper.GetQRCode(qrData, QRCodeGenerator.ECCLevel.M, 4))
                });
            });

            app.MapPost("/paytm/link/create", async (HttpRequest r) =>
            {
                var b = await Body(r);
                if (string.IsNullOrEmpty(b["linkName"]?.ToString()))
                    return Answer(new JsonObject { ["resultInfo"] = Info("FAILURE", "400", "Link name is missing") });
                long id = 100000 + Interlocked.Increment(ref links);
                return Answer(new JsonObject
                {
                    ["resultInfo"] = Info("SUCCESS", "200", "Payment link is created"),
                    ["linkId"] = id, ["linkName"] = b["linkName"]?.ToString(),
                    ["linkDescription"] = b["linkDescription"]?.ToString(), ["linkType"] = b["linkType"]?.ToString(),
                    ["shortUrl"] = $"http://{r.Host}/paytm/link/{id}"
                });
            });

            app.MapPost("/paytm/mark-paid", async (HttpRequest r) =>
            {
                string order = (await new StreamReader(r.Body).ReadToEndAsync()).Trim();
                return Results.Text(paid.GetOrAdd(order, o => "TXN" + DateTime.Now.Ticks));
            });

            app.MapPost("/paytm/order/status", async (HttpRequest r) =>
            {
                var b = await Body(r);
                string order = b["orderId"]?.ToString() ?? "";
                var answer = new JsonObject { ["mid"] = b["mid"]?.ToString(), ["orderId"] = order, ["txnAmount"] = amounts.GetValueOrDefault(order) };
                if (!paid.TryGetValue(order, out var txnId))
                {
                    answer["resultInfo"] = Info("PENDING", "400", "Transaction status not confirmed yet.");
                    return Answer(answer);
                }
                answer["resultInfo"] = Info("TXN_SUCCESS", "01", "Txn Success");
                answer["txnId"] = txnId;
                answer["txnDate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.f");
                answer["paymentMode"] = "UPI";
                return Answer(answer);
            });

            app.MapPost("/paytm/refund/apply", async (HttpRequest r) =>
            {
                var b = await Body(r);
                string order = b["orderId"]?.ToString() ?? "", txnId = b["txnId"]?.ToString(), refId = b["refId"]?.ToString();
                var answer = new JsonObject { ["mid"] = b["mid"]?.ToString(), ["orderId"] = order, ["txnId"] = txnId, ["refId"] = refId, ["refundAmount"] = b["refundAmount"]?.ToString() };
                if (!paid.TryGetValue(order, out var paidTxn) || paidTxn != txnId || string.IsNullOrEmpty(refId))
                {
                    answer["resultInfo"] = Info("TXN_FAILURE", "334", "Invalid Order ID or txnId: no paid transaction");
                    return Answer(answer);
                }
                answer["refundId"] = "RF" + DateTime.Now.Ticks;
                answer["txnTimestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.f");
                answer["resultInfo"] = Info("PENDING", "601", "Refund request was raised for this transaction. But it is pending state");
                refunds[order + "|" + refId] = (JsonObject)answer.DeepClone();
                return Answer(answer);
            });

            app.MapPost("/paytm/refund/status", async (HttpRequest r) =>
            {
                var b = await Body(r);
                string order = b["orderId"]?.ToString(), refId = b["refId"]?.ToString();
                if (!refunds.TryGetValue(order + "|" + refId, out var kept))
                    return Answer(new JsonObject { ["orderId"] = order, ["refId"] = refId, ["resultInfo"] = Info("TXN_FAILURE", "631", "Record not found") });
                var answer = (JsonObject)kept.DeepClone();
                answer["acceptRefundStatus"] = "SUCCESS";
                answer["totalRefundAmount"] = kept["refundAmount"]?.ToString();
                answer["txnAmount"] = amounts.GetValueOrDefault(order);
                answer["refundDetailInfoList"] = new JsonArray(new JsonObject
                {
                    ["refundType"] = "TO_SOURCE", ["payMethod"] = "UPI", ["refundAmount"] = kept["refundAmount"]?.ToString(),
                    ["userCreditInitiateStatus"] = "PENDING", ["userCreditExpectedDate"] = DateTime.Now.AddDays(3).ToString("yyyy-MM-dd")
                });
                return Answer(answer);
            });
        }
    }
}
