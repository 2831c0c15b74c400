// Stand-in for the bank's FASTag tag-detail API (ReqTagDetails -> RespTagDetails): not the real service.
using System.Collections.Concurrent;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace StandIns
{
    public static class TagDetailBank
    {
        // Tag ids or vehicle numbers that a test's own call to /tagbank/fail marked: their requests get 503.
        private static readonly ConcurrentDictionary<string, bool> failing = new ConcurrentDictionary<string, bool>();

        public static void Map(WebApplication app)
        {
            app.MapPost("/tagbank/fail", async (HttpRequest request) =>
            {
                string value = (await new StreamReader(request.Body).ReadToEndAsync()).Trim();
                failing[value] = true;
                return Results.Text("failing " + value);
            });
            app.MapPost("/tagbank/ReqTagDetails", async (HttpRequest request) =>
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                try { doc.LoadXml(await new StreamReader(request.Body).ReadToEndAsync()); }
                catch (XmlException ex) { return Results.Text("Bad XML: " + ex.Message, "text/plain", null, 400); }
                var head = (XmlElement)doc.DocumentElement?.SelectSingleNode("Head");
                var txn = (XmlElement)doc.DocumentElement?.SelectSingleNode("Txn");
                var vehicle = (XmlElement)txn?.SelectSingleNode("Vehicle");
                var signature = doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (doc.DocumentElement.LocalName != "ReqTagDetails" || head == null || vehicle == null || signature.Count != 1)
                    return Results.Text("Not a signed ReqTagDetails", "text/plain", null, 400);
                var signed = new SignedXml(doc);
                signed.LoadXml((XmlElement)signature[0]);
                if (!signed.CheckSignature())
                    return Results.Text("Signature does not verify", "text/plain", null, 401);

                string tagId = vehicle.GetAttribute("tagId"), plate = vehicle.GetAttribute("vehicleRegNo");
                if (failing.ContainsKey(tagId) || failing.ContainsKey(plate))
                    return Results.Text("Bank unavailable for " + (tagId.Length > 0 ? tagId : plate), "text/plain", null, 503);

                string ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                var resp = new XmlDocument();
                var root = resp.AppendChild(resp.CreateElement("etc", "RespTagDetails", "http://npci.org/etc/schema/"));
                XmlElement Add(XmlNode parent, string name, params string[] attrs)
                {
                    var e = (XmlElement)parent.AppendChild(resp.CreateElement(name));
                    for (int i = 0; i < attrs.Length; i += 2) e.SetAttribute(attrs[i], attrs[i + 1]);
                    return e;
                }
                Add(root, "Head", "ver", "1.0", "ts", ts, "orgId", head.GetAttribute("orgId"), "msgId", head.GetAttribute("msgId"));
                var rtxn = Add(root, "Txn", "id", txn.GetAttribute("id"), "note", "", "refId", "", "refUrl", "", "ts", txn.GetAttribute("ts"), "type", txn.GetAttribute("type"), "orgTxnId", "");
                var details = Add(Add(Add(rtxn, "Resp", "ts", ts, "result", "SUCCESS", "respCode", "000", "totReqCnt", "1", "successReqCnt", "1"),
                    "Vehicle", "errCode", "000"), "VehicleDetails");
                // Every tag not marked failing is answered as found, active (TAGSTATUS A, EXCCODE
                // 00) and with the request's own tag id, plate and TID echoed back, whereas the
                // bank reports the details it holds for that tag.
                foreach (var (name, value) in new[] { ("TAGID", tagId), ("REGNUMBER", plate), ("TID", vehicle.GetAttribute("TID")), ("TAGSTATUS", "A"), ("EXCCODE", "00") })
                    Add(details, "Detail", "name", name, "value", value);
                return Results.Text(resp.OuterXml, "application/xml", null, 200);
            });
        }
    }
}
