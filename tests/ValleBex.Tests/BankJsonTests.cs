using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using ValleBex.Controllers;
using ValleBex.SqlLiteDB;
using ValleBex.UPI;
using Xunit;

namespace ValleBex.Tests
{
    /// <summary>IDFC, IDBI and Kotak UPI jobs against the stand-in banks of stubs/StandIns/JsonBanks.cs.</summary>
    [Collection("service")]
    public class BankJsonTests
    {
        private readonly ServiceFixture service;
        public BankJsonTests(ServiceFixture service) { this.service = service; }

        static readonly HttpClient http = new HttpClient();
        static string NewId() => "T8" + Guid.NewGuid().ToString("N")[..14];

        Dictionary<string, string> Idfc(string route) => new()
        {
            ["BankUri"] = service.StandIns + route, ["TokenUrl"] = service.StandIns + "/idfc/token", ["AudienceUrl"] = service.StandIns + "/idfc/token",
            ["ClientId"] = "t8-client", ["Kid"] = "k1", ["MerchantKey"] = "MID8", ["TerminalId"] = "T1", ["Mobile"] = "9000000008", ["VpaId"] = "payer@upi"
        };

        /// <summary>
        /// A string body is sent unchanged, which lets tests post raw callback JSON or an empty
        /// body; any other object is serialized with JObject.FromObject. The status must equal the
        /// expected one, and the failure message carries code and text. A body starting with "{" is
        /// parsed, while any other text comes back as a string token.
        /// </summary>
        async Task<JToken> Post(string path, object body, Dictionary<string, string> headers = null, int status = 200)
        {
            var (code, text) = await service.Post(path, body as string ?? JObject.FromObject(body).ToString(), "application/json", headers);
            Assert.True(code == status, code + " " + text);
            return text.TrimStart().StartsWith("{") ? JToken.Parse(text) : text;
        }

        async Task<string> MarkPaid(string bank, string id)
        {
            var r = await http.PostAsync(service.StandIns + "/" + bank + "/mark-paid", new StringContent(id));
            Assert.True(r.IsSuccessStatusCode);
            return await r.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// qrRefId is the order id, and the default amount 12.50 matches the QRAmount that WithRow
        /// inserts.
        /// </summary>
        Task<JToken> IdfcQr(string id, string amount = "12.50") => Post("/api/IDFCUPI/generate-qr", new
        {
            header = new { reqId = "R" + id, userId = "lane8", version = "1.0", clientID = "t8-client", channel = "API", timestamp = "2025-06-01T10:00:00" },
            qrNote = "toll", virPayAddr = "plaza8@idfc", qrInitiationMode = "01", qrRefId = id, amount = new { value = amount, curr = "INR" }
        }, Idfc("/idfc/qr"));

        /// <summary>
        /// amt 120.00 is tollFee 100.00 plus penFee 20.00, the totalFee the IDBI QR test expects;
        /// YesAven is passed through as each case gives it.
        /// </summary>
        Task<JToken> IdbiQr(string id, string yesAven) => Post("/api/IDBIUPI/generate-qr", new
        { mid = "MID8", plazaId = "P8", custRef = id, amt = "120.00", tollFee = "100.00", penFee = "20.00", mName = "Plaza8", vehNo = "KA01T8" },
            new() { ["BankUri"] = service.StandIns + "/idbi/qr", ["YesAven"] = yesAven });

        /// <summary>
        /// The decimal 60.5m must reach the QR as "am=60.50", which the Kotak QR test checks.
        /// </summary>
        Task<JToken> KotakQr(string id) => Post("/api/KotakUPI/generate-qr", new { username = "u8", appKey = "k8", amount = 60.5m, externalRefNumber = id },
            new() { ["BankUri"] = service.StandIns + "/kotak/qr" });

        static object Sql(string sql, string id)
        {
            using var c = new MySqlConnection(Config.ServerConString);
            c.Open();
            using var cmd = new MySqlCommand(sql, c);
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteScalar();
        }

        // Makes the order's merchanttransactions row, runs the test, reads the named columns and removes the row.
        static async Task<string[]> WithRow(string id, Func<Task> act, string columns)
        {
            // The row must exist before the action, because the controller is expected to update
            // it rather than create it.
            Sql("insert into merchanttransactions (QRReqId, QRAmount) values (@id, 12.50)", id);
            try
            {
                await act();
                // Each column is read by its own query; DBNull becomes null so a missing callback
                // time shows as null, and other values are formatted in the invariant culture, so
                // a decimal amount reads as "12.50".
                return columns.Split(',').Select(col => Sql("select " + col + " from merchanttransactions where QRReqId=@id", id)).Select(v => v is DBNull ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            }
            finally { Sql("delete from merchanttransactions where QRReqId=@id", id); }
        }

        [Fact]
        public async Task Idfc_generate_qr_answers_the_banks_decrypted_qr_for_the_order()
        {
            string id = NewId();
            var qr = (JObject)(await IdfcQr(id, "12.50"));
            Assert.Equal(id, (string)qr["qrRefId"]);
            Assert.Contains("am=12.50", (string)qr["qrData"]);
            // "iVBOR" is how the base64 of every PNG signature begins, so this checks that the
            // image is a PNG.
            Assert.StartsWith("iVBOR", (string)qr["qrImage"]);
        }

        [Fact]
        public async Task Idfc_tran_status_is_pending_until_the_bank_has_it_paid()
        {
            string id = NewId();
            await IdfcQr(id);
            var body = new { TransactionId = id, TransactionId2 = "C" + id };
            Assert.Equal(0, (int)(await Post("/api/IDFCUPI/tran-status", body, Idfc("/idfc/upi")))["status"]);
            await MarkPaid("idfc", id);
            Assert.Equal(1, (int)(await Post("/api/IDFCUPI/tran-status", body, Idfc("/idfc/upi")))["status"]);
            Assert.Equal(0, (int)(await Post("/api/IDFCUPI/tran-status", new { TransactionId = NewId() }, Idfc("/idfc/upi")))["status"]);
        }

        [Fact]
        public async Task Idfc_tran_status_success_writes_the_status_into_the_order_row()
        {
            string id = NewId();
            var row = await WithRow(id, async () =>
            {
                await IdfcQr(id);
                await MarkPaid("idfc", id);
                Assert.Equal(1, (int)(await Post("/api/IDFCUPI/tran-status", new { TransactionId = id, TransactionId2 = "C" + id }, Idfc("/idfc/upi")))["status"]);
            }, "CallBackResCode,CallBackTxnId");
            // The row keeps result code "000" and takes CallBackTxnId from TransactionId2, "C"
            // plus the id.
            Assert.Equal(new[] { "000", "C" + id }, row);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)] // a callback without TimeStamp must still update the row (NULL time, not '')
        public async Task Idfc_payment_status_writes_the_callback_into_the_order_row(bool withTime)
        {
            string id = NewId(), txn = null;
            var row = await WithRow(id, async () =>
            {
                await IdfcQr(id);
                // The IDFC mark-paid answer is the callback JSON itself, and its TxnId is what the
                // row must end up holding.
                var cb = JObject.Parse(await MarkPaid("idfc", id));
                txn = (string)cb["TxnId"];
                // Without TimeStamp the callback must still be accepted, and
                // Callbackresponsedatetime (row[2]) must then be NULL.
                if (!withTime) cb.Remove("TimeStamp");
                Assert.Equal("000", (string)(await Post("/api/IDFCUPI/payment-status", cb.ToString()))["ResCode"]);
            }, "CallBackResCode,CallBackTxnId,Callbackresponsedatetime");
            Assert.Equal(new[] { "000", txn }, row[..2]);
            Assert.Equal(withTime, row[2] != null);
        }

        [Fact]
        public async Task Idfc_refund_is_kept_by_the_bank_and_written_to_the_order_row()
        {
            string id = NewId();
            JToken answer = null;
            var row = await WithRow(id, async () =>
            {
                await IdfcQr(id);
                await MarkPaid("idfc", id);
                answer = await Post("/api/IDFCUPI/refund", new { OrgTxnId = id, Amount = "12.50", PayeeVirAddr = "plaza8@idfc" }, Idfc("/idfc/upi"));
            }, "RefundResCode,RefundTxnRefId,RefundAmount,RefundDateTime");
            Assert.Equal(1, (int)answer["status"]);
            Assert.Equal(new[] { "000", (string)answer["txnRefId"], "12.50" }, row[..3]);
            Assert.NotNull(row[3]);
            Assert.Contains((string)answer["txnRefId"], await http.GetStringAsync(service.StandIns + "/idfc/refunds/" + id));
        }

        [Theory]
        [InlineData(null, "5.00", "OrgTxnId is required")]
        [InlineData("ORD8", "0", "Invalid refund amount")]
        [InlineData("ORD8", "abc", "Invalid refund amount")]
        public async Task Idfc_refund_refuses_a_request_without_order_or_amount(string org, string amount, string message)
        {
            // A null OrgTxnId, an amount of 0 or a non-numeric amount must be refused with 400 and
            // the given message.
            var answer = await Post("/api/IDFCUPI/refund", new { OrgTxnId = org, Amount = amount, PayeeVirAddr = "p@idfc" }, Idfc("/idfc/upi"), 400);
            Assert.Equal(message, (string)answer["message"]);
        }

        [Theory]
        [InlineData("0")] // image fetched from the bank's qrPath
        [InlineData("1")] // image drawn from qrIntent
        public async Task Idbi_generate_qr_answers_the_order_with_its_qr_image(string yesAven)
        {
            string id = NewId();
            var qr = (JObject)(await IdbiQr(id, yesAven));
            Assert.Equal(id, (string)qr["custRef"]);
            Assert.Equal(120m, (decimal)qr["totalFee"]);
            // Bytes 1 to 3 of every PNG file are the ASCII letters "PNG", so both ways of getting
            // the image must yield PNG data.
            Assert.Equal("PNG", Encoding.ASCII.GetString(Convert.FromBase64String((string)qr["qrPath"]), 1, 3));
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public async Task Idbi_tran_status_is_pending_until_paid_and_then_updates_the_row(string yesAven)
        {
            string id = NewId();
            var headers = new Dictionary<string, string> { ["BankUri"] = service.StandIns + "/idbi/status", ["YesAven"] = yesAven };
            var body = new { TransactionId = id, Extra2 = "MID8" };
            var row = await WithRow(id, async () =>
            {
                await IdbiQr(id, yesAven);
                // Before mark-paid the message is "Transaction PENDING"; after it the status is 1
                // and the row's CallBackResCode becomes "00000".
                Assert.Equal("Transaction PENDING", (string)(await Post("/api/IDBIUPI/tran-status", body, headers))["message"]);
                await MarkPaid("idbi", id);
                Assert.Equal(1, (int)(await Post("/api/IDBIUPI/tran-status", body, headers))["status"]);
            }, "CallBackResCode");
            Assert.Equal("00000", row[0]);
        }

        [Theory]
        [InlineData("payment-status", "0", "payment-status-max")]
        [InlineData("payment-status-max", "1", "payment-status")]
        public async Task Idbi_webhook_decrypts_the_callback_with_its_own_key_and_updates_the_row(string route, string yesAven, string otherRoute)
        {
            string id = NewId(), rrn = null;
            var row = await WithRow(id, async () =>
            {
                rrn = (string)(await IdbiQr(id, yesAven))["bankrefID"];
                string cb = await MarkPaid("idbi", id);
                // The same callback posted to the other webhook route must get 400, since that
                // route decrypts with the other key; the right route answers SUCCESS and writes
                // the bankrefID from the QR answer as CallBackTxnId.
                await Post("/api/IDBIUPI/" + otherRoute, cb, status: 400);
                Assert.Equal("SUCCESS", (string)(await Post("/api/IDBIUPI/" + route, cb))["status"]);
            }, "CallBackResCode,CallBackTxnId");
            Assert.Equal(new[] { "00000", rrn }, row);
        }

        [Fact]
        public async Task Kotak_generate_qr_answers_the_banks_qr_for_the_order()
        {
            string id = NewId();
            var qr = (JObject)(await KotakQr(id));
            Assert.True((bool)qr["success"]);
            Assert.Equal(id, (string)qr["externalRefNumber"]);
            Assert.Contains("am=60.50", (string)qr["qrCode"]);
        }

        [Fact]
        public async Task Kotak_tran_status_is_pending_until_paid_and_fails_for_other_credentials()
        {
            string id = NewId();
            // Status is looked up by the txnId from the QR answer, with Extra1 and Extra2 carrying
            // username and appKey; a wrong appKey turns the answer into "Transaction Failed".
            string txn = (string)(await KotakQr(id))["txnId"];
            var headers = new Dictionary<string, string> { ["BankUri"] = service.StandIns + "/kotak/status" };
            Assert.Equal("Transaction Pending", (string)(await Post("/api/KotakUPI/tran-status", new { TransactionId = txn, Extra1 = "u8", Extra2 = "k8" }, headers))["message"]);
            Assert.Equal("Transaction Failed", (string)(await Post("/api/KotakUPI/tran-status", new { TransactionId = txn, Extra1 = "u8", Extra2 = "bad" }, headers))["message"]);
            await MarkPaid("kotak", id);
            Assert.Equal(1, (int)(await Post("/api/KotakUPI/tran-status", new { TransactionId = txn, Extra1 = "u8", Extra2 = "k8" }, headers))["status"]);
        }

        [Fact]
        public async Task Kotak_payment_status_marks_the_row_paid_only_for_a_settled_authorized_callback()
        {
            string id = NewId();
            var rows = new List<string[]>();
            // The first callback is the unpaid QR answer itself, which must leave "0110" and
            // "PENDING"; the second WithRow inserts a fresh row and posts the paid callback, which
            // must write "00", "AUTHORIZED" and its txnId.
            rows.Add(await WithRow(id, async () => await Post("/api/KotakUPI/payment-status", (await KotakQr(id)).ToString()), "CallBackResCode,CallBackResDesc"));
            string paid = await MarkPaid("kotak", id);
            rows.Add(await WithRow(id, () => Post("/api/KotakUPI/payment-status", paid), "CallBackResCode,CallBackResDesc,CallBackTxnId"));
            Assert.Equal(new[] { "0110", "PENDING" }, rows[0]);
            Assert.Equal(new[] { "00", "AUTHORIZED", (string)JObject.Parse(paid)["txnId"] }, rows[1]);
        }

        [Theory]
        [InlineData("IDFCUPI/payment-status")]
        [InlineData("IDBIUPI/payment-status")]
        [InlineData("IDBIUPI/payment-status-max")]
        [InlineData("KotakUPI/payment-status")]
        public async Task Webhooks_refuse_an_empty_body(string route)
        {
            // The empty string is sent unchanged, since Post passes string bodies through without
            // serializing them.
            await Post("/api/" + route, "", status: 400);
        }

        [Fact]
        public void Encryption_round_trips_as_the_jobs_use_it()
        {
            string text = "{\"OrgTxnId\":\"ORD8\",\"Amount\":\"1.00\"}";
            // The IDFC cipher must round-trip, the first 16 decoded bytes must all lie between 47
            // and 126, and two encryptions of the same text must differ.
            string idfc = DynamicIVJceA.Encrypt(text, Config.IdfcSecretKey);
            Assert.Equal(text, DynamicIVJceA.Decrypt(idfc, Config.IdfcSecretKey));
            Assert.All(Convert.FromBase64String(idfc)[..16], b => Assert.InRange(b, 47, 126));
            Assert.NotEqual(idfc, DynamicIVJceA.Encrypt(text, Config.IdfcSecretKey));

            // Each config value is "key|iv": split on "|", trimmed and base64-decoded, so
            // keys[i][0] is the key and keys[i][1] the IV. Both key sets must round-trip, and
            // decrypting with the other set must throw.
            var keys = new[] { Config.KeyIv, Config.KeyIvYesAven }.Select(k => k.Split('|').Select(p => Convert.FromBase64String(p.Trim())).ToArray()).ToArray();
            string idbi = IDBIUPI.AesGcmUtil.Encrypt(text, keys[0][0], keys[0][1]);
            Assert.Equal(text, IDBIUPI.AesGcmUtil.Decrypt(idbi, keys[0][0], keys[0][1]));
            Assert.Equal(text, IDBIUPI.AesGcmUtil.Decrypt(IDBIUPI.AesGcmUtil.Encrypt(text, keys[1][0], keys[1][1]), keys[1][0], keys[1][1]));
            Assert.ThrowsAny<Exception>(() => IDBIUPI.AesGcmUtil.Decrypt(idbi, keys[1][0], keys[1][1]));
        }
    }
}
