/*
 * Turns the XML from a QR generation request, and the XML from a transaction status check, into
 * object graphs. Both Deserialize methods first run the text through RemoveAllNamespaces, which
 * rebuilds the tree with every element and attribute renamed to its local name. They then hand the
 * result to an XmlSerializer bound to the nested classes here or in AirtelTranStatusResponse. Any
 * failure is swallowed, from malformed XML to a value the serializer cannot convert. The caller
 * then gets a freshly built root object whose members are all null, so callers must test members
 * rather than the returned reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace ValleBex.Mode
{
    /// <summary>
    /// Holds the QR response shape; its nested Head, Txn, Resp and signature types are separate
    /// types from the same-named ones nested in AirtelTranStatusResponse.
    /// </summary>
    public class AirtelQrResponse
    {
        #region DationPayment API 
        // Root element
        [XmlRoot("RespGenerateQR")]
        public class RespGenerateQR
        {
            [XmlElement("Head")]
            public Head Head { get; set; }

            [XmlElement("Txn")]
            public Txn Txn { get; set; }

            /// <summary>
            /// Resp sits beside Txn under the root here, whereas the status-check response nests
            /// Resp inside Txn.
            /// </summary>
            [XmlElement("Resp")]
            public Resp Resp { get; set; }

            [XmlElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public Signature Signature { get; set; }
        }

        public class Head
        {
            [XmlAttribute("msgId")]
            public string MsgId { get; set; }

            [XmlAttribute("orgId")]
            public string OrgId { get; set; }

            [XmlAttribute("ts")]
            public string Ts { get; set; }

            [XmlAttribute("ver")]
            public string Ver { get; set; }
        }

        public class Txn
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlAttribute("ts")]
            public string Ts { get; set; }

            [XmlAttribute("type")]
            public string Type { get; set; }

            [XmlElement("EntryTxn")]
            public EntryTxn EntryTxn { get; set; }
        }

        public class EntryTxn
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlAttribute("tsRead")]
            public string TsRead { get; set; }

            [XmlAttribute("ts")]
            public string Ts { get; set; }

            [XmlAttribute("type")]
            public string Type { get; set; }
        }

        public class Resp
        {
            [XmlAttribute("plazaId")]
            public string PlazaId { get; set; }

            [XmlAttribute("respCode")]
            public string RespCode { get; set; }

            [XmlAttribute("result")]
            public string Result { get; set; }

            [XmlAttribute("ts")]
            public string Ts { get; set; }

            /// <summary>
            /// XmlSerializer matches names case-sensitively, so this attribute must arrive as
            /// FareType with a capital F.
            /// </summary>
            [XmlAttribute("FareType")]
            public string FareType { get; set; }

            [XmlElement("Ref")]
            public Ref Ref { get; set; }

            [XmlElement("Vehicle")]
            public Vehicle Vehicle { get; set; }

            [XmlElement("UPIDetail")]
            public UPIDetail UPIDetail { get; set; }
        }

        public class Ref
        {
            /// <summary>
            /// TollFare and the other Ref values stay strings, so a malformed amount never makes
            /// deserialization fail and any parsing is left to the caller.
            /// </summary>
            [XmlAttribute("TollFare")]
            public string TollFare { get; set; }

            [XmlAttribute("approvalNum")]
            public string ApprovalNum { get; set; }

            [XmlAttribute("errCode")]
            public string ErrCode { get; set; }

            [XmlAttribute("settCurrency")]
            public string SettCurrency { get; set; }
        }

        public class Vehicle
        {
            [XmlAttribute("TID")]
            public string TID { get; set; }

            [XmlAttribute("tagId")]
            public string TagId { get; set; }

            [XmlElement("VehicleDetails")]
            public VehicleDetails VehicleDetails { get; set; }
        }

        public class VehicleDetails
        {
            /// <summary>
            /// Each Detail element directly under VehicleDetails becomes one list entry, with no
            /// wrapping array element, and the name/value pairs keep document order.
            /// </summary>
            [XmlElement("Detail")]
            public List<Detail> Detail { get; set; }
        }

        public class Detail
        {
            [XmlAttribute("name")]
            public string Name { get; set; }

            [XmlAttribute("value")]
            public string Value { get; set; }
        }

        public class UPIDetail
        {
            /// <summary>
            /// The QR payload is the element's text content, kept unchanged.
            /// </summary>
            [XmlElement("generatedQr")]
            public string GeneratedQr { get; set; }

            [XmlElement("Detail")]
            public List<Detail> Detail { get; set; }
        }
        
        [XmlType(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public class Signature
        {
            [XmlElement("SignedInfo", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public SignedInfo SignedInfo { get; set; }

            [XmlElement("SignatureValue", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public string SignatureValue { get; set; }

            [XmlElement("KeyInfo", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public KeyInfo KeyInfo { get; set; }
        }

        public class SignedInfo
        {
            [XmlElement("CanonicalizationMethod", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public MethodRef CanonicalizationMethod { get; set; }

            [XmlElement("SignatureMethod", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public MethodRef SignatureMethod { get; set; }

            [XmlElement("Reference", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public Reference Reference { get; set; }
        }

        public class MethodRef
        {
            [XmlAttribute("Algorithm")]
            public string Algorithm { get; set; }
        }

        public class Reference
        {
            [XmlAttribute("URI")]
            public string URI { get; set; }

            [XmlElement("Transforms", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public Transforms Transforms { get; set; }

            [XmlElement("DigestMethod", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public MethodRef DigestMethod { get; set; }

            [XmlElement("DigestValue", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public string DigestValue { get; set; }
        }

        public class Transforms
        {
            [XmlElement("Transform", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public MethodRef Transform { get; set; }
        }

        public class KeyInfo
        {
            [XmlElement("X509Data", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public X509Data X509Data { get; set; }
        }

        public class X509Data
        {
            [XmlElement("X509SubjectName", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public string X509SubjectName { get; set; }

            [XmlElement("X509Certificate", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public string X509Certificate { get; set; }
        }

        #endregion
        public static RespGenerateQR DeserializeRespGenerateQR(string xml)
        {
            // Created up front so the method never returns null: if any step below throws, this
            // empty instance is what the caller receives.
            RespGenerateQR resobj = new RespGenerateQR();
            try
            {
                // Prefixes and namespace declarations are removed so names match by local name
                // alone; null or unparsable input throws here and lands in the catch.
                string xmlWithoutNamespaces = RemoveAllNamespaces(xml);

                XmlSerializer serializer = new XmlSerializer(typeof(RespGenerateQR));

                using (StringReader reader = new StringReader(xmlWithoutNamespaces))
                {
                    // Elements or attributes with no matching property are ignored, and absent
                    // ones leave their property null.
                    resobj = (RespGenerateQR)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {

            }
            return resobj;

        }

        /// <summary>
        /// Same pipeline as DeserializeRespGenerateQR but targeting the status-check root; a
        /// non-numeric totReqCnt or sucessReqCnt makes Deserialize throw, so the caller receives an
        /// empty RespupiChkTxn.
        /// </summary>
        public static AirtelTranStatusResponse.RespupiChkTxn DeserializeTranStatus(string xml)
        {
            AirtelTranStatusResponse.RespupiChkTxn resobj = new AirtelTranStatusResponse.RespupiChkTxn();
            try
            {
                string xmlWithoutNamespaces = RemoveAllNamespaces(xml);

                XmlSerializer serializer = new XmlSerializer(typeof(AirtelTranStatusResponse.RespupiChkTxn));

                using (StringReader reader = new StringReader(xmlWithoutNamespaces))
                {
                    resobj = (AirtelTranStatusResponse.RespupiChkTxn)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
            }
            return resobj;
        }

        /// <summary>
        /// Only the root element is copied into the new document, so an XML declaration, comments
        /// or processing instructions outside the root are lost; XDocument.ToString returns the
        /// tree indented.
        /// </summary>
        public static string RemoveAllNamespaces(string xml)
        {
            XDocument xmlDocument = XDocument.Parse(xml);
            XElement element = xmlDocument.Root;

            XElement newElem = RemoveNamespaces(element);
            XDocument newDoc = new XDocument(new XElement[] { newElem });

            return newDoc.ToString();
        }

        static private XElement RemoveNamespaces(XElement elem)
        {
            // Namespace declarations are dropped and every other attribute is re-created under its
            // local name, so p:type becomes type; if that clashes with an existing type attribute,
            // adding it throws and the Deserialize callers return an empty object.
            XElement newElem = new XElement(elem.Name.LocalName,
               elem.Attributes().Where(y => !y.IsNamespaceDeclaration)
               .Select(@as => new XAttribute(@as.Name.LocalName, @as.Value)));

            // Child elements are rebuilt recursively, while text, CDATA and comment nodes are
            // added as they are; LINQ to XML clones them because they already have a parent.
            foreach (XNode node in elem.Nodes())
            {
                XElement e = node as XElement;

                if (e != null)
                {
                    newElem.Add(RemoveNamespaces(e));
                }
                else
                {
                    newElem.Add(node);
                }
            }

            return newElem;
        }
    }
}
