/*
 * Tests the payment routes against a gateway served at service.StandIns, whose URLs the service
 * reads from the MySQL table fastagapiconfig. The constructor saves the five rows for APIID 1 to 5
 * with MerchantID 1 and rewrites them to point at that gateway; Dispose deletes them and reinserts
 * the saved ones after each test. Call posts JSON and unwraps the gateway body carried as a string
 * in the answer's "data" field. MarkPaid drives the gateway's control route so an order can move
 * from pending to paid. Several tests also search the UPI log files for what the service wrote.
 */
using System.Globalization;
using System.Text.Json;
using MySql.Data.MySqlClient;
using ValleBex.Controllers;
using ValleBex.SqlLiteDB;
using Xunit;

namespace ValleBex.Tests
{
    /// <summary>Paytm jobs 45-52 against the gateway stand-in (fastagapiconfig APIID 1-5, MerchantID 1, pointed at it per test).</summary>
    [Collection("service")]
    public class PaytmTests : IDisposable
    {
        private readonly ServiceFixture service;
        /// <summary>
        /// Each row holds APIID, APIPath, APIName and Active in that order, the order Dispose
        /// passes them back to Insert.
        /// </summary>
        private readonly List<object[]> saved = new();
        /// <summary>
        /// Index i becomes APIID i+1, so "qr/create" is 1 and "link/create" is 5.
        /// </summary>
        private static readonly string[] routes = { "qr/create", "order/status", "refund/apply", "refund/status", "link/create" };

        public PaytmTests(ServiceFixture service)
        {
            this.service = service;
            // The rows are read before Point overwrites them; without this, Dispose would have
            // nothing to restore.
            using (var c = Open())
            using (var r = new MySqlCommand("SELECT APIID, APIPath, APIName, Active FROM fastagapiconfig WHERE APIID IN (1,2,3,4,5) AND MerchantID=1", c).ExecuteReader())
                while (r.Read()) { var row = new object[4]; r.GetValues(row); saved.Add(row); }
            Point(service.StandIns + "/paytm/");
        }

        public void Dispose()
        {
            using var c = Open();
            // Delete and reinsert runs even when a test repointed the rows elsewhere, as the
            // failure test does; Insert always writes MerchantID 1.
            new MySqlCommand("DELETE FROM fastagapiconfig WHERE APIID IN (1,2,3,4,5) AND MerchantID=1", c).ExecuteNonQuery();
            foreach (var row in saved) Insert(c, row[0], row[1], row[2], row[3]);
        }

        private static MySqlConnection Open() { var c = new MySqlConnection(Config.ServerConString); c.Open(); return c; }

        private static void Insert(MySqlConnection c, object id, object path, object name, object active)
        {
            var cmd = new MySqlCommand("INSERT INTO fastagapiconfig (APIID, APIPath, APIName, MerchantID, Active) VALUES (@id, @path, @name, 1, @active)", c);
            cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@path", path);
            cmd.Parameters.AddWithValue("@name", name); cmd.Parameters.AddWithValue("@active", active);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes the five rows and inserts one per route, named "paytm test", all Active.
        /// </summary>
        private static void Point(string baseUrl)
        {
            using var c = Open();
            new MySqlCommand("DELETE FROM fastagapiconfig WHERE APIID IN (1,2,3,4,5) AND MerchantID=1", c).ExecuteNonQuery();
            for (int i = 0; i < routes.Length; i++) Insert(c, i + 1, baseUrl + routes[i], "paytm test", 1);
        }

        /// <summary>
        /// "T7" plus 12 hex digits of a GUID gives each test its own order id, so log searches
        /// match only that test's entries.
        /// </summary>
        private static string NewOrder() => "T7" + Guid.NewGuid().ToString("N").Substring(0, 12);

        // Posts JSON; answers the status, the service's answer and the gateway body carried in its Data.
        private async Task<(int Status, JsonElement Answer, JsonElement Body)> Call(string path, object request)
        {
            var (status, text) = await service.Post(path, JsonSerializer.Serialize(request), "application/json");
            var answer = JsonDocument.Parse(text).RootElement;
            // When "data" is missing or not a string, the body returned is a default JsonElement,
            // and reading a property from it throws.
            string data = answer.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String ? d.GetString() : "";
            return (status, answer, data == "" ? default : JsonDocument.Parse(data).RootElement.GetProperty("body"));
        }

        private static readonly HttpClient gateway = new();

        // The stand-in's control route: marks the order paid and answers its transaction id.
        private async Task<string> MarkPaid(string order) =>
            await (await gateway.PostAsync(service.StandIns + "/paytm/mark-paid", new StringContent(order))).Content.ReadAsStringAsync();

        /// <summary>
        /// Concatenates every .txt file under the log folder, including entries from earlier tests
        /// and runs, which is why assertions search for unique order ids.
        /// </summary>
        private static string UpiLog() => string.Concat(Directory.GetFiles(Config.Drive + "BelroTo/Log/RALDALINPassValidate/UpiLog", "*.txt", SearchOption.AllDirectories).Select(File.ReadAllText));

        /// <summary>
        /// The raw JSON must show up in the log after the text "Webhook received: ".
        /// </summary>
        [Fact]
        public async Task Webhook_json_is_received_and_logged()
        {
            string order = NewOrder();
            var (status, text) = await service.Post("/Paytm/webhook", "{\"ORDERID\":\"" + order + "\",\"STATUS\":\"TXN_SUCCESS\"}", "application/json");
            Assert.Equal(200, status);
            Assert.Contains("received", text);
            Assert.Contains("Webhook received: {\"ORDERID\":\"" + order, UpiLog());
        }

        /// <summary>
        /// Both routes must return the gateway's QR answer. The qrData carries the order id after
        /// "tr=", the base64 image's first byte is checked, and the log line uses the padded label.
        /// </summary>
        [Theory]
        [InlineData("/Paytm/generate-qr")]
        [InlineData("/api/RequestQRCodeGenerate/generate-qr")]
        public async Task GenerateQr_answers_the_gateway_qr_for_the_order(string path)
        {
            string order = NewOrder();
            var (status, answer, body) = await Call(path, new { OrderId = order, Amount = "150", LaneId = "3" });
            Assert.Equal(200, status);
            Assert.Equal("SUCCESS", answer.GetProperty("status").GetString());
            Assert.Equal("QR_0001", body.GetProperty("resultInfo").GetProperty("resultCode").GetString());
            Assert.Contains("tr=" + order, body.GetProperty("qrData").GetString());
            Assert.Equal(0x89, Convert.FromBase64String(body.GetProperty("image").GetString())[0]);
            Assert.Contains("Order ID                         : " + order, UpiLog());
        }

        /// <summary>
        /// The same order reads PENDING before MarkPaid and TXN_SUCCESS after it, with the
        /// transaction id that MarkPaid answered.
        /// </summary>
        [Fact]
        public async Task CheckTransactionStatus_is_pending_until_the_order_is_paid()
        {
            string order = NewOrder();
            var request = new { OrderId = order, Amount = "150", LaneId = "3" };
            var (status, _, body) = await Call("/Paytm/check-transaction-status", request);
            Assert.Equal(200, status);
            Assert.Equal("PENDING", body.GetProperty("resultInfo").GetProperty("resultStatus").GetString());
            string txnId = await MarkPaid(order);
            (_, _, body) = await Call("/Paytm/check-transaction-status", request);
            Assert.Equal("TXN_SUCCESS", body.GetProperty("resultInfo").GetProperty("resultStatus").GetString());
            Assert.Equal(txnId, body.GetProperty("txnId").GetString());
        }

        /// <summary>
        /// The refund amount "50" must reach the gateway as "50.00", together with the order and
        /// transaction ids.
        /// </summary>
        [Fact]
        public async Task InitiateRefund_carries_order_txn_and_formatted_amount()
        {
            string order = NewOrder(), txnId = await MarkPaid(order);
            var (status, _, body) = await Call("/Paytm/initiate-refund", new { OrderId = order, TransactionId = txnId, RefundAmount = "50" });
            Assert.Equal(200, status);
            Assert.Equal(order, body.GetProperty("orderId").GetString());
            Assert.Equal(txnId, body.GetProperty("txnId").GetString());
            Assert.Equal("50.00", body.GetProperty("refundAmount").GetString());
            Assert.StartsWith("REFUNDID_", body.GetProperty("refId").GetString());
            Assert.Equal("PENDING", body.GetProperty("resultInfo").GetProperty("resultStatus").GetString());
        }

        /// <summary>
        /// The refId from initiate-refund names the refund in the status call. The log is split on
        /// "-----", and the last entry holding that refId must show Type 4 and a PENDING credit
        /// status.
        /// </summary>
        [Fact]
        public async Task RefundStatus_answers_the_refund_named_by_its_refId()
        {
            string order = NewOrder(), txnId = await MarkPaid(order);
            var (_, _, refund) = await Call("/Paytm/initiate-refund", new { OrderId = order, TransactionId = txnId, RefundAmount = "20.5" });
            string refId = refund.GetProperty("refId").GetString();
            var (status, _, body) = await Call("/Paytm/refund-status", new { OrderId = order, RefId = refId });
            Assert.Equal(200, status);
            Assert.Equal(refund.GetProperty("refundId").GetString(), body.GetProperty("refundId").GetString());
            Assert.Equal("20.50", body.GetProperty("refundAmount").GetString());
            Assert.Equal("SUCCESS", body.GetProperty("acceptRefundStatus").GetString());
            string entry = UpiLog().Split("-----").Last(e => e.Contains("Reference Refund ID              : " + refId));
            Assert.Contains("Type                             : 4", entry);
            Assert.Contains("User Credit Initiate Status      : PENDING", entry);
        }

        [Fact]
        public async Task LinkPaytm_answers_the_link_the_gateway_created()
        {
            var (status, answer, body) = await Call("/Paytm/link-paytm", new { });
            Assert.Equal(200, status);
            Assert.Equal("Webhook link successfully", answer.GetProperty("message").GetString());
            Assert.Equal("SUCCESS", body.GetProperty("resultInfo").GetProperty("resultStatus").GetString());
            Assert.Equal("Test", body.GetProperty("linkName").GetString());
        }

        /// <summary>
        /// Form fields are echoed as a JSON object under "data" and written to the log as JSON.
        /// </summary>
        [Fact]
        public async Task PaymentStatus_form_post_is_echoed_and_logged()
        {
            string order = NewOrder();
            var response = await service.Client.PostAsync("/Paytm/payment-status", new FormUrlEncodedContent(new Dictionary<string, string> { { "ORDERID", order }, { "STATUS", "TXN_SUCCESS" } }));
            var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            Assert.Equal(200, (int)response.StatusCode);
            Assert.Equal(order, answer.GetProperty("data").GetProperty("ORDERID").GetString());
            Assert.Contains("{\"ORDERID\":\"" + order + "\",\"STATUS\":\"TXN_SUCCESS\"}", UpiLog());
        }

        /// <summary>
        /// Amounts are sent with exactly two decimals: "150" becomes "150.00", "12.5" becomes
        /// "12.50", and "7.456" is rounded to "7.46".
        /// </summary>
        [Theory]
        [InlineData("150", "150.00")]
        [InlineData("12.5", "12.50")]
        [InlineData("7.456", "7.46")]
        public async Task GenerateQr_sends_the_amount_with_two_decimals(string amount, string sent)
        {
            var (_, _, body) = await Call("/Paytm/generate-qr", new { OrderId = NewOrder(), Amount = amount, LaneId = "3" });
            Assert.Contains("am=" + sent + "&", body.GetProperty("qrData").GetString());
        }

        [Fact]
        public async Task Qr_and_refund_amounts_are_read_with_a_dot_whatever_the_host_culture()
        {
            var culture = CultureInfo.DefaultThreadCurrentCulture;
            // In de-DE a comma is the decimal separator, so "12.5" must still be read with a dot;
            // the default culture is restored in finally.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE"); // the service's requests run on pool threads
            try
            {
                var (_, _, qr) = await Call("/Paytm/generate-qr", new { OrderId = NewOrder(), Amount = "12.5", LaneId = "3" });
                Assert.Contains("am=12.50&", qr.GetProperty("qrData").GetString());
                string order = NewOrder(), txnId = await MarkPaid(order);
                var (_, _, refund) = await Call("/Paytm/initiate-refund", new { OrderId = order, TransactionId = txnId, RefundAmount = "20.5" });
                Assert.Equal("20.50", refund.GetProperty("refundAmount").GetString());
            }
            finally { CultureInfo.DefaultThreadCurrentCulture = culture; }
        }

        /// <summary>
        /// A blank amount must answer 400 with a fixed message, and "abc" must answer 400 with an
        /// error naming FormatException.
        /// </summary>
        [Theory]
        [InlineData("/Paytm/generate-qr")]
        [InlineData("/api/RequestQRCodeGenerate/generate-qr")]
        public async Task GenerateQr_refuses_an_empty_or_unreadable_amount(string path)
        {
            var (status, answer, _) = await Call(path, new { OrderId = NewOrder(), Amount = " ", LaneId = "3" });
            Assert.Equal(400, status);
            Assert.Equal("Amount cannot be empty", answer.GetProperty("error").GetString());
            (status, answer, _) = await Call(path, new { OrderId = NewOrder(), Amount = "abc", LaneId = "3" });
            Assert.Equal(400, status);
            Assert.Contains("FormatException", answer.GetProperty("error").GetString());
        }

        [Fact]
        public async Task Gateway_failure_answers_Error_and_the_jobs_fail()
        {
            // Port 1 on loopback is pointed at so every gateway call fails. The static methods
            // must return text starting with "Error: ", and the routes must answer 400.
            Point("http://127.0.0.1:1/paytm/");
            string order = NewOrder();
            Assert.StartsWith("Error: ", await PayTm.CreateQrCodeAsync("1", "3", order, "10"));
            Assert.StartsWith("Error: ", await PayTm.CheckOrderStatusAsync("1", "3", order));
            Assert.StartsWith("Error: ", await PayTm.InitiateRefundAsync(new TransactionData { OrderId = order, TransactionId = "T", RefundAmount = "1" }));
            Assert.StartsWith("Error: ", await PayTm.CheckRefundStatusAsync(new TransactionData { OrderId = order, RefId = "R" }));
            var (status, answer, _) = await Call("/Paytm/check-transaction-status", new { OrderId = order, Amount = "10", LaneId = "3" });
            Assert.Equal(400, status);
            Assert.Equal("FAILED", answer.GetProperty("status").GetString());
            (status, answer, _) = await Call("/Paytm/link-paytm", new { });
            Assert.Equal(400, status);
            Assert.Equal("Webhook link failed", answer.GetProperty("message").GetString());
        }
    }
}
