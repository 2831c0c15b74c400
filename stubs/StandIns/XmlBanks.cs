// Stand-in for the Airtel, ICICI, JIO and YES UPI banks (signed XML): not the real service.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace StandIns
{
    /// <summary>
    /// POST /xmlbank/{bank} (bank: airtel, icici, jio, yes) takes the signed request the controller sends
    /// and answers by its root: ReqGenerateQR -> RespGenerateQR, ReqUPIChkTxn -> RespupiChkTxn,
    /// ReqQrCodeGenerate -> RespQrCodeGenerate, PlazaReqChktxnStatus -> PlazaRespChktxnStatus, each built
    /// from the request's values and signed with a throwaway key. A request whose enveloped signature does
    /// not verify against the certificate it embeds gets 400. Orders stay pending until
    /// POST /xmlbank/{bank}/mark-paid?orderId=... ; GET /xmlbank/{bank}/last-request gives the last request.
    /// </summary>
    public static class XmlBanks
    {
        public static readonly ConcurrentDictionary<string, string> LastRequest = new();
        static readonly ConcurrentDictionary<string, string> amounts = new();
        static readonly ConcurrentDictionary<string, bool> paid = new();
        static readonly XNamespace etc = "http://npci.org/etc/schema/";
        static readonly X509Certificate2 cert = new CertificateRequest("CN=xmlbanks.standin", RSA.Create(2048),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        public static void Map(WebApplication app)
        {
            app.MapPost("/xmlbank/{bank}/mark-paid", (string bank, string orderId) => { paid[bank + "|" + orderId] = true; return "paid " + orderId; });
            app.MapGet("/xmlbank/{bank}/last-request", (string bank) =>
                LastRequest.TryGetValue(bank, out var xml) ? Results.Text(xml, "application/xml") : Results.NotFound());
            app.MapPost("/xmlbank/{bank}", async (string bank, HttpRequest request) =>
            {
                string body = await new StreamReader(request.Body).ReadToEndAsync();
                LastRequest[bank] = body;
                if (!Verifies(body)) return Results.BadRequest("signature does not verify");
                XElement req = XDocument.Parse(body).Root;
                XElement resp = req.Name.LocalName switch
                {
                    "ReqGenerateQR" => GenerateQr(bank, req),
                    "ReqUPIChkTxn" => ChkTxn(bank, req),
                    "ReqQrCodeGenerate" => QrCodeGenerate(bank, req),
                    "PlazaReqChktxnStatus" => PlazaChkTxn(bank, req),
                    _ => null
                };
                return resp == null ? Results.BadRequest("unknown request " + req.Name.LocalName) : Results.Text(Signed(resp), "application/xml");
            });
        }

        static XElement Child(XElement e, string name) => e?.Elements().FirstOrDefault(c => c.Name.LocalName == name);
        static string Val(XElement e, string name) => Child(e, name)?.Value ?? "";
        static string Attr(XElement e, string name) => e?.Attribute(name)?.Value ?? "";
        static string Now => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        static bool Paid(string bank, string order) => paid.ContainsKey(bank + "|" + order);
        static string Qr(string mid, string order, string amount) => $"upi://pay?pa={mid}@standin&tr={order}&am={amount}&cu=INR";
        static XElement Copy(XElement e, string name) => new XElement(name, e?.Attributes().Where(a => !a.IsNamespaceDeclaration));

        // Airtel and ICICI: attributes on Head/Txn/Plaza/UPIDetail, answer under the etc root.
        static XElement GenerateQr(string bank, XElement req)
        {
            XElement plaza = Child(req, "Plaza"), upi = Child(req, "UPIDetail");
            string order = Attr(upi, "orderID"), amount = Attr(upi, "amount"), mid = Attr(upi, "MID");
            amounts[bank + "|" + order] = amount;
            return new XElement(etc + "RespGenerateQR", new XAttribute(XNamespace.Xmlns + "etc", etc.NamespaceName),
                Copy(Child(req, "Head"), "Head"),
                new XElement("Txn", new XAttribute("id", Attr(Child(req, "Txn"), "id")), new XAttribute("ts", Now), new XAttribute("type", Attr(Child(req, "Txn"), "type"))),
                new XElement("Resp", new XAttribute("plazaId", Attr(plaza, "plazaId")), new XAttribute("respCode", "000"), new XAttribute("result", "SUCCESS"), new XAttribute("ts", Now),
                    new XElement("UPIDetail", new XElement("generatedQr", Qr(mid, order, amount)),
                        Detail("orderID", order), Detail("amount", amount), Detail("MID", mid), Detail("laneId", Attr(plaza, "laneId")))));
        }

        static XElement Detail(string name, string value) => new XElement("Detail", new XAttribute("name", name), new XAttribute("value", value));

        static XElement ChkTxn(string bank, XElement req)
        {
            XElement txn = Child(req, "Txn");
            var statuses = (Child(txn, "TxnStatusReqList")?.Elements().Where(e => e.Name.LocalName == "Status") ?? []).Select(s =>
            {
                bool ok = Paid(bank, Attr(s, "orderID"));
                return new XElement("Status", new XAttribute("txnId", Attr(s, "txnId")), new XAttribute("txnDate", Now), new XAttribute("plazaId", Attr(s, "plazaId")),
                    new XAttribute("MID", Attr(s, "MID")), new XAttribute("orderID", Attr(s, "orderID")), new XAttribute("laneId", Attr(s, "laneId")),
                    new XAttribute("result", ok ? "ACCEPTED" : "PENDING"), new XAttribute("errCode", "000"));
            }).ToList();
            XElement resp = Copy(txn, "Txn");
            resp.Add(new XElement("Resp", new XAttribute("ts", Now), new XAttribute("result", "SUCCESS"), new XAttribute("respCode", "000"),
                new XAttribute("totReqCnt", statuses.Count), new XAttribute("sucessReqCnt", statuses.Count(s => Attr(s, "result") == "ACCEPTED")),
                new XElement("TxnStatusReqList", statuses)));
            return new XElement(etc + "RespupiChkTxn", new XAttribute(XNamespace.Xmlns + "etc", etc.NamespaceName), Copy(Child(req, "Head"), "Head"), resp);
        }

        // JIO and YES: plain elements under Head and Body.
        static XElement QrCodeGenerate(string bank, XElement req)
        {
            XElement head = Child(req, "Head"), body = Child(req, "Body");
            string order = Val(body, "orderId"), amount = Val(body, "amount");
            amounts[bank + "|" + order] = amount;
            return new XElement("RespQrCodeGenerate",
                new XElement("Head", new XElement("responseTimestamp", Now), new XElement("Ver", Val(head, "Ver")), new XElement("orgId", Val(head, "OrgId")), new XElement("TxnId", Val(head, "TxnId"))),
                new XElement("Body", new XElement("orderId", order), new XElement("PspRefNo", "PSP" + order), new XElement("QrData", Qr(Val(body, "mid"), order, amount)),
                    new XElement("ResultInfo", new XElement("ResultStatus", "SUCCESS"), new XElement("ResultCode", "00"), new XElement("ResultMsg", "QR generated"))));
        }

        static XElement PlazaChkTxn(string bank, XElement req)
        {
            XElement body = Child(req, "Body");
            string order = Val(body, "orderId");
            bool ok = Paid(bank, order);
            return new XElement("PlazaRespChktxnStatus",
                new XElement("Head", new XElement("OrgId", Val(Child(req, "Head"), "OrgId")), new XElement("Ver", Val(Child(req, "Head"), "Ver"))),
                new XElement("Body", new XElement("Mid", Val(body, "Mid")), new XElement("orderId", order), new XElement("CustRefNo", ok ? "CRN" + order : ""),
                    new XElement("PspRefNo", "PSP" + order), new XElement("TXNAMOUNT", amounts.TryGetValue(bank + "|" + order, out var a) ? a : "0"),
                    new XElement("TXNDATE", Now), new XElement("RESPCODE", ok ? "00" : "01"),
                    new XElement("statusDesc", ok ? "Transaction successful" : "Transaction pending"), new XElement("status", ok ? "SUCCESS" : "PENDING")));
        }

        /// <summary>True when the one enveloped signature covers the whole document and verifies with its embedded certificate.</summary>
        public static bool Verifies(string xml)
        {
            try
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(xml);
                var nodes = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (nodes.Count != 1) return false;
                var signed = new SignedXml(doc);
                signed.LoadXml((XmlElement)nodes[0]);
                var signer = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
                // Any certificate the request carries is accepted, self-signed or not, as long as
                // the signature verifies with it and every reference covers the whole document; a
                // bank checks the signature against the key registered for the caller instead.
                return signer != null && signed.SignedInfo.References.Cast<Reference>().All(r => r.Uri == "") && signed.CheckSignature(signer, true);
            }
            catch (Exception) { return false; }
        }

        static string Signed(XElement root)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(root.ToString(SaveOptions.DisableFormatting));
            var signed = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            var reference = new Reference { Uri = "" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            return doc.OuterXml;
        }
    }
}
