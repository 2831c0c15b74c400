using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ETC.Models
{
    /// <summary>
    /// The ReqGenerateQR request of the Airtel and ICICI generate-qr jobs, filled from the lane's JSON
    /// body: Head and Txn of ReqUPIChkTxn, the plaza and lane, and the order's UPI details.
    /// </summary>
    [XmlRoot("ReqGenerateQR")]
    public class ReqGenerateQR
    {
        [XmlElement("Head")]
        public OBTEROCheckTran.ReqUPIChkTxn.ReqHead Head { get; set; }

        [XmlElement("Txn")]
        public OBTEROCheckTran.ReqUPIChkTxn.ReqTxn Txn { get; set; }

        [XmlElement("Plaza")]
        public ReqPlaza Plaza { get; set; }

        [XmlElement("UPIDetail")]
        public ReqUPIDetail UPIDetail { get; set; }

        public class ReqPlaza
        {
            [XmlAttribute] public string plazaId { get; set; }
            [XmlAttribute] public string laneId { get; set; }
        }

        public class ReqUPIDetail
        {
            [XmlAttribute] public string amount { get; set; }
            [XmlAttribute] public string MID { get; set; }
            [XmlAttribute] public string orderID { get; set; }
        }
    }

    /// <summary>
    /// Builds the signed ReqGenerateQR request: the root in the NPCI etc namespace, its children
    /// unqualified, and an enveloped signature made with the PFX certificate.
    /// </summary>
    public static class ReqGenerateQrSigner
    {
        public static string CreateSignedXml(ReqGenerateQR model, string pfxPath, string password)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (!File.Exists(pfxPath)) throw new FileNotFoundException("PFX file not found", pfxPath);

            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");
            var settings = new XmlWriterSettings { Indent = false, OmitXmlDeclaration = true };
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, settings))
            {
                new XmlSerializer(typeof(ReqGenerateQR)).Serialize(writer, model, ns);
            }

            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(sb.ToString());
            var root = doc.CreateElement("etc", "ReqGenerateQR", "http://npci.org/etc/schema/");
            while (doc.DocumentElement.HasChildNodes)
                root.AppendChild(doc.DocumentElement.FirstChild);
            doc.ReplaceChild(root, doc.DocumentElement);

            return UpiHelper.XmlSignatureHelper.SignXmlDocumentEnveloped(doc, pfxPath, password).OuterXml;
        }
    }
}
