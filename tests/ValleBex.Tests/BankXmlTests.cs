/*
 * Drives the service's UPI bank routes end to end over HTTP, then checks the XML each bank
 * received and the callback columns written to MySQL. Call posts to /api/<path>, picks the content
 * type from the body's first character, and adds a BankUri header that points at the bank server
 * under service.StandIns. That server keeps the last XML per bank in XmlBanks.LastRequest and can
 * be told that an order is paid. Tests that touch merchanttransactions add their own row first and
 * delete it in finally. The "service" collection shares one ServiceFixture, and xUnit runs the
 * tests in a collection one at a time.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using MySql.Data.MySqlClient;
using StandIns;
using ValleBex.SqlLiteDB;
using Xunit;

namespace ValleBex.Tests
{
    /// <summary>Airtel, ICICI, JIO and YES UPI jobs through the service, with the XML bank stand-ins.</summary>
    [Collection("service")]
    public class BankXmlTests
    {
        private readonly ServiceFixture service;
        public BankXmlTests(ServiceFixture service) { this.service = service; }

        /// <summary>
        /// Twelve hex characters of a fresh GUID give each test its own order, message and
        /// transaction ids, so LastRequest entries and database rows from other tests cannot match.
        /// </summary>
        private static string NewId() => Guid.NewGuid().ToString("N")[..12];

        private Task<(int Status, string Body)> Call(string path, string body, string bank = null, string mid = null)
        {
            var headers = new Dictionary<string, string>();
            // When bank is null no BankUri header is sent, and the generate-qr test relies on that
            // to get the 400 "Missing BankUri header." answer.
            if (bank != null) headers["BankUri"] = service.StandIns + "/xmlbank/" + bank;
            if (mid != null) headers["MerchantKey"] = mid;
            // A body starting with "<" goes as application/xml and any other body as
            // application/json, so the same helper posts JSON requests and XML webhooks; a blank "
            // " body is sent as JSON.
            return service.Post("/api/" + path, body, body.StartsWith("<") ? "application/xml" : "application/json", headers);
        }

        /// <summary>
        /// Tells the bank server to report the order as paid on its next status check; a fresh
        /// HttpClient is made for each call.
        /// </summary>
        private Task MarkPaid(string bank, string order) =>
            new HttpClient().PostAsync(service.StandIns + "/xmlbank/" + bank + "/mark-paid?orderId=" + order, null);

        private static string Sql(string sql, string order)
        {
            using var connection = new MySqlConnection(Config.ServerConString);
            connection.Open();
            var command = new MySqlCommand(sql, connection);
            command.Parameters.AddWithValue("@id", order);
            return command.ExecuteScalar() as string;
        }

        private static void AddRow(string order) => Sql("insert into merchanttransactions (QRReqId, QRAmount, QRreqdatetime) values (@id, 12.50, now())", order);
        private static void DropRow(string order) => Sql("delete from merchanttransactions where QRReqId = @id", order);
        /// <summary>
        /// The row counts only once Callbackresponsedatetime is set, so null means no callback was
        /// recorded; concat_ws skips NULL columns, so a row without CallBackTxnId gives a shorter
        /// string such as "00|SUCCESS".
        /// </summary>
        private static string Callback(string order) =>
            Sql("select concat_ws('|', CallBackResCode, CallBackResDesc, CallBackTxnId) from merchanttransactions where QRReqId = @id and Callbackresponsedatetime is not null", order);

        /// <summary>The enveloped signature verifies against the certificate it embeds.</summary>
        private static bool Verifies(string xml)
        {
            // PreserveWhitespace must stay true, because reformatting the text would change the
            // canonical bytes and make a good signature fail its digest check.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signed = new SignedXml(doc);
            // Takes the first ds:Signature element in the document; indexing throws if the bank
            // received unsigned XML.
            signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // Both Single calls throw unless exactly one X509Data holding exactly one certificate
            // is embedded in KeyInfo.
            var cert = signed.KeyInfo.OfType<KeyInfoX509Data>().Single().Certificates.Cast<X509Certificate2>().Single();
            // With verifySignatureOnly true, only the signature is checked against the
            // certificate's key; the certificate chain is not built or validated.
            return signed.CheckSignature(cert, true);
        }

        /// <summary>The bank got signed XML that carries the values, and the signature covers them (a changed plaza fails).</summary>
        private static void AssertSignedRequest(string bank, string root, params string[] values)
        {
            // LastRequest holds only the latest XML for each bank key, so this must run straight
            // after the call that produced it.
            string xml = XmlBanks.LastRequest[bank];
            Assert.Contains(root, xml);
            Assert.True(Verifies(xml));
            foreach (string value in values) Assert.Contains(value, xml);
            // Every request here carries PLZ9, so swapping it in the text must break the
            // signature; that proves the plaza value sits inside the signed content.
            Assert.False(Verifies(xml.Replace("PLZ9", "PLZ8")));
        }

        /// <summary>
        /// Nested JSON with Head, Txn, Plaza and UPIDetail groups for the ReqGenerateQR routes; the
        /// MSG, TXN and ORD prefixes on one id let the asserts find each field in the signed XML.
        /// </summary>
        private static string QrBodyAirtel(string id) =>
            "{\"Head\":{\"msgId\":\"MSG" + id + "\",\"orgId\":\"VBEX\",\"ts\":\"2026-01-05T10:00:00\",\"ver\":\"1.0\"},\"Txn\":{\"id\":\"TXN" + id +
            "\",\"ts\":\"2026-01-05T10:00:00\",\"type\":\"GenerateQR\"},\"Plaza\":{\"plazaId\":\"PLZ9\",\"laneId\":\"L91\"},\"UPIDetail\":{\"amount\":\"12.50\",\"MID\":\"MID9\",\"orderID\":\"ORD" + id + "\"}}";

        /// <summary>
        /// Flat JSON for the ReqQrCodeGenerate routes, carrying the same order, transaction, MID
        /// and plaza values as the nested form.
        /// </summary>
        private static string QrBodyPlaza(string id) =>
            "{\"RequestTimestamp\":\"2026-01-05T10:02:36\",\"Ver\":\"1.0\",\"OrgId\":\"VBEX\",\"TxnId\":\"TXN" + id + "\",\"Mid\":\"MID9\",\"OrderId\":\"ORD" + id +
            "\",\"PlazaCode\":\"PLZ9\",\"PlazaName\":\"Valle\",\"MerchantName\":\"Valle Toll\",\"Amount\":12.50,\"TollAmount\":12.50,\"txnType\":\"TOLL\",\"overloadFee\":\"0\"}";

        /// <summary>
        /// Status query: TransactionId carries the order, TransactionId2 the MID, and Extra1 to
        /// Extra3 the org, plaza and lane.
        /// </summary>
        private static string StatusBody(string order) =>
            "{\"TransactionId\":\"" + order + "\",\"TransactionId2\":\"MID9\",\"Extra1\":\"VBEX\",\"Extra2\":\"PLZ9\",\"Extra3\":\"L91\"}";

        /// <summary>
        /// Webhook XML whose respCode, code and txnStatus come from the theory rows; hdnOrderID
        /// carries BANK+id while the table row is ORD+id, so a recorded callback shows that the row
        /// was found through the message and that hdnOrderID became CallBackTxnId.
        /// </summary>
        private static string RespUpiPay(string id, string respCode, string code, string txnStatus) =>
            "<etc:RespUPIPay xmlns:etc=\"http://npci.org/etc/schema/\"><Head msgId=\"MSG" + id + "\" orgId=\"VBEX\" ts=\"2026-01-05T10:05:00\" ver=\"1.0\"/>" +
            "<Resp FareType=\"\" plazaId=\"PLZ9\" respCode=\"" + respCode + "\" result=\"SUCCESS\" ts=\"2026-01-05T10:05:00\"><UPIDetail><amount>12.50</amount><mid>MID9</mid>" +
            "<rrn>RRN1</rrn><txnStatus>" + txnStatus + "</txnStatus><hdnOrderID>BANK" + id + "</hdnOrderID><code>" + code + "</code></UPIDetail></Resp></etc:RespUPIPay>";

        /// <summary>
        /// Success webhook with RESPCODE 00 and status SUCCESS for the order whose row the test has
        /// added.
        /// </summary>
        private static string PlazaCallBack(string order) =>
            "<PlazaCallBackResponse><TXNAMOUNT>12.50</TXNAMOUNT><Mid>MID9</Mid><orderId>" + order + "</orderId><NpciTransId>N1</NpciTransId><CustRefNo>C1</CustRefNo>" +
            "<PspRefNo>P1</PspRefNo><TXNDATE>2026-01-05 10:06:00</TXNDATE><RESPCODE>00</RESPCODE><statusDesc>Transaction successful</statusDesc><status>SUCCESS</status></PlazaCallBackResponse>";

        [Theory]
        [InlineData("AirtelUPI", "airtel")]
        [InlineData("ICICIUPI", "icici")]
        public async Task Airtel_and_ICICI_generate_qr_send_signed_ReqGenerateQR_and_answer_with_the_order(string api, string bank)
        {
            string id = NewId();
            var (status, body) = await Call(api + "/generate-qr", QrBodyAirtel(id), bank);
            Assert.Equal(200, status);
            // The answer must carry a UPI intent whose tr is the order and whose am is the amount.
            Assert.Contains("tr=ORD" + id + "&am=12.50", body);
            Assert.Contains("\"@msgId\": \"MSG" + id + "\"", body);
            Assert.Contains("\"@plazaId\": \"PLZ9\"", body);
            AssertSignedRequest(bank, "ReqGenerateQR", "amount=\"12.50\"", "orderID=\"ORD" + id + "\"", "laneId=\"L91\"");
        }

        [Theory]
        [InlineData("AirtelUPI", "airtel")]
        [InlineData("ICICIUPI", "icici")]
        public async Task Airtel_and_ICICI_tran_status_is_pending_until_the_bank_accepts(string api, string bank)
        {
            string id = NewId();
            // Before MarkPaid the bank reports the order unpaid, so status 0 is expected; the
            // signed ReqUPIChkTxn must still carry MSG and TXN forms of the id, although
            // StatusBody sent only the ORD order.
            Assert.Equal((200, "{\"status\":0,\"message\":\"Transaction Failed/Pending\"}"), await Call(api + "/tran-status", StatusBody("ORD" + id), bank));
            AssertSignedRequest(bank, "ReqUPIChkTxn", "orderID=\"ORD" + id + "\"", "msgId=\"MSG" + id + "\"", "txnId=\"TXN" + id + "\"", "plazaId=\"PLZ9\"", "MID=\"MID9\"");
            await MarkPaid(bank, "ORD" + id);
            Assert.Equal((200, "{\"status\":1,\"message\":\"Transaction successfull\"}"), await Call(api + "/tran-status", StatusBody("ORD" + id), bank));
        }

        /// <summary>
        /// Only respCode 000 with code 0 and txnStatus SUCCESS, matched in any letter case (row
        /// two), is recorded; each later row changes exactly one of the three and must leave no
        /// callback.
        /// </summary>
        [Theory]
        [InlineData("AirtelUPI", "000", "0", "SUCCESS", true)]
        [InlineData("ICICIUPI", "000", "0", "success", true)]
        [InlineData("AirtelUPI", "000", "0", "FAILURE", false)]
        [InlineData("ICICIUPI", "001", "0", "SUCCESS", false)]
        [InlineData("AirtelUPI", "000", "1", "SUCCESS", false)]
        public async Task Airtel_and_ICICI_payment_status_records_a_successful_callback_on_the_order_of_its_message(string api, string respCode, string code, string txnStatus, bool recorded)
        {
            string id = NewId();
            AddRow("ORD" + id);
            try
            {
                // The webhook is acknowledged with OK whether or not a callback is recorded.
                Assert.Equal((200, "{\"status\":\"OK\"}"), await Call(api + "/payment-status", RespUpiPay(id, respCode, code, txnStatus)));
                Assert.Equal(recorded ? "00|" + txnStatus + "|BANK" + id : null, Callback("ORD" + id));
            }
            finally { DropRow("ORD" + id); }
        }

        [Theory]
        [InlineData("JIOUPI", "jio")]
        [InlineData("YESUPI", "yes")]
        public async Task JIO_and_YES_generate_qr_send_signed_ReqQrCodeGenerate_and_answer_with_the_order(string api, string bank)
        {
            string id = NewId();
            var (status, body) = await Call(api + "/generate-qr", QrBodyPlaza(id), bank);
            Assert.Equal(200, status);
            Assert.Contains("\"OrderId\":\"ORD" + id + "\"", body);
            Assert.Contains("\"TxnId\":\"TXN" + id + "\"", body);
            Assert.Contains("tr=ORD" + id + "&am=12.50", body);
            AssertSignedRequest(bank, "ReqQrCodeGenerate", "<amount>12.50</amount>", "<orderId>ORD" + id + "</orderId>", "<PlazaCode>PLZ9</PlazaCode>");
            // The same body without the header is refused with 400 before the bank is reached.
            Assert.Equal((400, "Missing BankUri header."), await Call(api + "/generate-qr", QrBodyPlaza(id)));
        }

        [Theory]
        [InlineData("JIOUPI", "jio", false)]
        [InlineData("YESUPI", "yes", true)]
        public async Task JIO_and_YES_tran_status_is_pending_until_the_bank_answers_00(string api, string bank, bool recordsSuccess)
        {
            // The order is made once and reused, so both status calls and MarkPaid address the
            // same order.
            string order = "ORD" + NewId();
            AddRow(order);
            try
            {
                // MID9 goes as the MerchantKey header, and the signed request must show it as
                // <Mid>.
                Assert.Equal((200, "{\"status\":0,\"message\":\"Transaction PENDING\"}"), await Call(api + "/tran-status", StatusBody(order), bank, "MID9"));
                AssertSignedRequest(bank, "PlazaReqChktxnStatus", "<orderId>" + order + "</orderId>", "<Mid>MID9</Mid>", "<PlazaCode>PLZ9</PlazaCode>");
                await MarkPaid(bank, order);
                Assert.Equal((200, "{\"status\":1,\"message\":\"Transaction Success\"}"), await Call(api + "/tran-status", StatusBody(order), bank, "MID9"));
                // With recordsSuccess true the successful check also writes the callback columns;
                // with false they stay empty and Callback returns null.
                Assert.Equal(recordsSuccess ? "00|Transaction successful" : null, Callback(order));
            }
            finally { DropRow(order); }
        }

        [Theory]
        [InlineData("JIOUPI")]
        [InlineData("YESUPI")]
        public async Task JIO_and_YES_payment_status_records_the_callback_on_its_order(string api)
        {
            string order = "ORD" + NewId();
            AddRow(order);
            try
            {
                var (status, body) = await Call(api + "/payment-status", PlazaCallBack(order));
                Assert.Equal(200, status);
                Assert.Contains("Webhook received", body);
                // The row's callback must hold RESPCODE and status from the webhook; with no
                // CallBackTxnId the string has two parts.
                Assert.Equal("00|SUCCESS", Callback(order));
            }
            finally { DropRow(order); }
        }

        [Fact]
        public void XmlHelper_makes_one_serializer_for_a_root_override_and_reuses_it()
        {
            var request = new ValleBex.UPI.PlazaReqChktxnStatus();
            Assert.Contains("<PlazaReqStatus ", ValleBex.UPI.XmlHelper.Serialize(request, "PlazaReqStatus"));
            // Counts dynamic assemblies after the first Serialize, which may build an
            // XmlSerializer for the root override; a second call with the same root must not add
            // one, so the serializer has to be cached.
            int made = AppDomain.CurrentDomain.GetAssemblies().Count(a => a.IsDynamic);
            ValleBex.UPI.XmlHelper.Serialize(request, "PlazaReqStatus");
            Assert.Equal(made, AppDomain.CurrentDomain.GetAssemblies().Count(a => a.IsDynamic));
        }

        [Fact]
        public async Task Empty_webhook_bodies_are_refused_by_Airtel_and_ICICI_and_ignored_by_JIO_and_YES()
        {
            // A single space counts as an empty body for these routes and gets a 400 JSON error.
            foreach (string api in new[] { "AirtelUPI", "ICICIUPI" })
                Assert.Equal((400, "{\"error\":\"Empty webhook body\"}"), await Call(api + "/payment-status", " "));
            foreach (string api in new[] { "JIOUPI", "YESUPI" })
                Assert.Equal(200, (await Call(api + "/payment-status", "")).Status);
        }
    }
}
