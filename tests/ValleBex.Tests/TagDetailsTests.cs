using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using MySql.Data.MySqlClient;
using ValleBex.Controllers;
using ValleBex.SqlLiteDB;
using Xunit;

namespace ValleBex.Tests
{
    /// <summary>
    /// FASTag tag-detail jobs (GetTagDetails, ChkTxnDetails, GetTagIDDetails) against the tag-detail bank
    /// stand-in. Own fastagapiconfig rows (MerchantID 96) point at it; GetTagIDDetails caches the path it
    /// read in a static and in Config.ReqTagApiPath, so each test clears both and restores them after.
    /// </summary>
    [Collection("service")]
    public class TagDetailsTests : IDisposable
    {
        private const string ApiId = "9606";
        /// <summary>
        /// Found by reflection. If the field is renamed, GetField returns null and every
        /// constructor here fails with NullReferenceException.
        /// </summary>
        private static readonly FieldInfo cachedPath = typeof(TagDetailsController).GetField("_tagApiPath", BindingFlags.NonPublic | BindingFlags.Static);
        private static int serial;
        private readonly ServiceFixture service;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value before it
        /// is blanked, once per test instance.
        /// </summary>
        private readonly string savedReqTagApiPath = Config.ReqTagApiPath;

        public TagDetailsTests(ServiceFixture service)
        {
            this.service = service;
            // Deleting first removes rows left by an aborted run, so the insert never adds
            // duplicates.
            Sql("DELETE FROM fastagapiconfig WHERE MerchantID = 96");
            Sql("INSERT INTO fastagapiconfig (APIID, APIPath, APIName, MerchantID, Active) VALUES (" + ApiId + ", @p, 'test', 96, 1), (14, @p, 'test', 96, 1)",
                service.StandIns + "/tagbank/ReqTagDetails");
            cachedPath.SetValue(null, null);
            Config.ReqTagApiPath = "";
        }

        public void Dispose()
        {
            Sql("DELETE FROM fastagapiconfig WHERE MerchantID = 96");
            cachedPath.SetValue(null, null);
            Config.ReqTagApiPath = savedReqTagApiPath;
        }

        private static void Sql(string text, string p = null)
        {
            using var connection = new MySqlConnection(Config.ServerConString);
            connection.Open();
            using var command = new MySqlCommand(text, connection);
            if (p != null) command.Parameters.AddWithValue("@p", p);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// For example, serial 3 gives "T3" plus 32 hex digits, 34 characters, which are then cut
        /// to length and uppercased. Lengths up to 34 always fit.
        /// </summary>
        private static string Unique(int length) => ("T" + Interlocked.Increment(ref serial) + Guid.NewGuid().ToString("N")).Substring(0, length).ToUpperInvariant();
        /// <summary>
        /// Resolution is one second, so two calls within the same second return the same
        /// 14-character id.
        /// </summary>
        private static string Txn() => "96" + DateTime.Now.ToString("yyMMddHHmmss");

        private static XmlDocument Xml(string text) { var doc = new XmlDocument(); doc.LoadXml(text); return doc; }
        /// <summary>
        /// A missing element makes GetAttribute throw on null, while a missing value attribute
        /// gives an empty string.
        /// </summary>
        private static string Detail(XmlDocument doc, string name) => ((XmlElement)doc.SelectSingleNode("//Detail[@name='" + name + "']")).GetAttribute("value");
        private static string MsgId(XmlDocument doc) => ((XmlElement)doc.DocumentElement.SelectSingleNode("Head")).GetAttribute("msgId");

        [Fact]
        public async Task GetTagDetails_answers_the_banks_details_for_a_tag()
        {
            string tag = Unique(24);
            var (status, body) = await service.Post("/api/GetTagDetails", "1,2," + tag + "," + ApiId + ",1");
            Assert.Equal(202, status);
            var resp = Xml(body);
            Assert.Equal("RespTagDetails", resp.DocumentElement.LocalName);
            Assert.Equal(tag, Detail(resp, "TAGID"));
            Assert.Equal("", Detail(resp, "REGNUMBER"));
        }

        [Fact]
        public async Task ChkTxnDetails_answers_the_banks_details_for_a_plate()
        {
            string plate = Unique(10);
            var (status, body) = await service.Post("/api/ChkTxnDetails", "1,2," + plate + "," + ApiId + ",2");
            Assert.Equal(202, status);
            Assert.Equal(plate, Detail(Xml(body), "REGNUMBER"));
        }

        [Fact]
        public async Task GetTagIDDetails_answers_for_the_transaction_id()
        {
            string tag = Unique(24), txn = Txn();
            var (status, body) = await service.Post("/api/GetTagIDDetails", tag + "," + txn);
            Assert.Equal(202, status);
            var resp = Xml(body);
            Assert.Equal(txn, MsgId(resp));
            Assert.Equal(tag, Detail(resp, "TAGID"));
        }

        [Fact]
        public async Task GetTagIDDetails_sends_20_characters_and_more_as_tag_id_and_shorter_as_plate()
        {
            string twenty = Unique(20), nineteen = Unique(19);
            var tagResp = Xml((await service.Post("/api/GetTagIDDetails", twenty + "," + Txn())).Body);
            Assert.Equal(twenty, Detail(tagResp, "TAGID"));
            Assert.Equal("", Detail(tagResp, "REGNUMBER"));
            var plateResp = Xml((await service.Post("/api/GetTagIDDetails", nineteen + "," + Txn())).Body);
            Assert.Equal("", Detail(plateResp, "TAGID"));
            Assert.Equal(nineteen, Detail(plateResp, "REGNUMBER"));
        }

        [Fact]
        public async Task Posted_request_is_saved_and_its_signature_verifies_against_the_api_certificate()
        {
            string plate = Unique(10);
            var (status, body) = await service.Post("/api/GetTagDetails", "1,2," + plate + "," + ApiId + ",1");
            Assert.Equal(202, status);

            // The saved request is named after the searched value and sits in a folder for the
            // current local date.
            string file = Path.Combine(Config.ReqFilePath, DateTime.Now.ToString("yyyy-MM-dd"), plate + ".xml");
            // Whitespace must be kept exactly as saved, since the signature digest covers the
            // serialized text.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(file);
            Assert.Equal(MsgId(Xml(body)), MsgId(doc)); // the bank answered this very request
            var cert = X509CertificateLoader.LoadPkcs12FromFile(Config.ApiCertificatePath, Config.PrivatekeyPwd);
            // Reads the Signature element afresh on each call. Passing true checks only the
            // signature against the certificate's public key, not the certificate's validity or
            // chain.
            bool Verifies()
            {
                var signed = new SignedXml(doc);
                signed.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
                return signed.CheckSignature(cert, true);
            }
            Assert.True(Verifies());
            ((XmlElement)doc.GetElementsByTagName("Vehicle")[0]).SetAttribute("vehicleRegNo", "OTHER");
            Assert.False(Verifies());
        }

        [Fact]
        public async Task Bank_error_status_is_answered_as_bad_request_with_status_and_body()
        {
            string plate = Unique(10);
            using (var http = new HttpClient())
                (await http.PostAsync(service.StandIns + "/tagbank/fail", new StringContent(plate))).EnsureSuccessStatusCode();

            var (status, body) = await service.Post("/api/GetTagDetails", "1,2," + plate + "," + ApiId + ",1");
            Assert.Equal(400, status);
            Assert.Equal("Status Code=503, Error=Bank unavailable for " + plate, body);
            (status, body) = await service.Post("/api/GetTagIDDetails", plate + "," + Txn());
            Assert.Equal(400, status);
            Assert.Equal("Status Code=503, Error=Bank unavailable for " + plate, body);
        }

        [Fact]
        public async Task Malformed_bodies_are_refused()
        {
            // Four fields instead of five, and a body with no transaction id, both get the same
            // usage text. A non-numeric API id gets its own message.
            Assert.Equal((400, "Invalid string. Example= 1,searchdata,1"), await service.Post("/api/GetTagDetails", "1,2," + Unique(10) + "," + ApiId));
            Assert.Equal((400, "Invalid string. Example= 1,searchdata,1"), await service.Post("/api/GetTagIDDetails", Unique(10)));
            Assert.Equal((400, "Invalid API id."), await service.Post("/api/ChkTxnDetails", "1,2," + Unique(10) + ",abc,1"));
        }
    }
}
