 /*
  * Describes the XML reply to a QR generation request as a tree of XmlSerializer types. It also
  * supplies static helpers that turn raw reply text into either this tree or the transaction
  * status tree from OBTEROTranStatusResponse. Both helpers first pass the text through
  * RemoveAllNamespaces, which rebuilds every element and attribute under its local name, and only
  * then deserialize, so the mapped types are matched against namespace-free XML. If any exception
  * is thrown on that path, it is caught and the caller gets a freshly constructed object whose
  * properties are all null.
  */
 using System.Xml.Linq;
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ETC.Models
{
    public class OBTEROQrResponse
    {
        /// <summary>
        /// Head, Txn and Resp are siblings directly under the root, and each stays null when its
        /// element is absent.
        /// </summary>
        [XmlRoot("RespGenerateQR")]
        public class RespGenerateQR
        {
            [XmlElement("Head")]
            public Head Head { get; set; }

            [XmlElement("Txn")]
            public Txn Txn { get; set; }

            [XmlElement("Resp")]
            public Resp Resp { get; set; }

            [XmlElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public Signature? Signature { get; set; }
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

            /// <summary>
            /// EntryTxn is read from a child element of Txn, while the other Txn fields come from
            /// attributes.
            /// </summary>
            [XmlElement("EntryTxn")]
            public EntryTxn? EntryTxn { get; set; }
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

            [XmlAttribute("FareType")]
            public string? FareType { get; set; }

            [XmlElement("Ref")]
            public Ref? Ref { get; set; }

            [XmlElement("Vehicle")]
            public Vehicle? Vehicle { get; set; }

            [XmlElement("UPIDetail")]
            public UPIDetail? UPIDetail { get; set; }
        }

        public class Ref
        {
            [XmlAttribute("TollFare")]
            public string? TollFare { get; set; }

            [XmlAttribute("approvalNum")]
            public string? ApprovalNum { get; set; }

            [XmlAttribute("errCode")]
            public string? ErrCode { get; set; }

            [XmlAttribute("settCurrency")]
            public string? SettCurrency { get; set; }
        }

        public class Vehicle
        {
            [XmlAttribute("TID")]
            public string TID { get; set; }

            [XmlAttribute("tagId")]
            public string TagId { get; set; }

            [XmlElement("VehicleDetails")]
            public VehicleDetails? VehicleDetails { get; set; }
        }

        public class VehicleDetails
        {
            /// <summary>
            /// With no wrapping element declared, each repeated Detail child maps straight to one
            /// list entry, so &lt;VehicleDetails&gt;&lt;Detail name="a" value="b"/&gt;&lt;Detail
            /// name="c" value="d"/&gt;&lt;/VehicleDetails&gt; yields two Detail items.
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
            [XmlElement("generatedQr")]
            public string? GeneratedQr { get; set; }

            /// <summary>
            /// UPIDetail reuses the same name/value Detail type as VehicleDetails, next to the
            /// generatedQr text element.
            /// </summary>
            [XmlElement("Detail")]
            public List<Detail>? Detail { get; set; }
        }
        /// <summary>
        /// Signature and the classes after it follow an XML-DSig block: SignedInfo with its
        /// algorithm references and digest, the SignatureValue text, and KeyInfo with the X509
        /// data.
        /// </summary>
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
            public string? X509SubjectName { get; set; }

            [XmlElement("X509Certificate", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
            public string X509Certificate { get; set; }
        }

        public static OBTEROQrResponse.RespGenerateQR DeserializeRespGenerateQR(string xml)
        {
            // The empty instance is created before the try so that a parse or mapping failure
            // still returns a non-null object; such a failure shows only as null Head, Txn and
            // Resp.
            var deserializedData = new OBTEROQrResponse.RespGenerateQR();
            try
            {
                var trimmedXml=RemoveAllNamespaces(xml);
                var serializer = new XmlSerializer(typeof(OBTEROQrResponse.RespGenerateQR));
                using (var reader = new StringReader(trimmedXml))
                {
                    deserializedData = (OBTEROQrResponse.RespGenerateQR)serializer.Deserialize(reader);
                }
            }
            catch(Exception ex) 
            {
                
            }
            return deserializedData;
        }
        /// <summary>
        /// Follows the same steps as DeserializeRespGenerateQR but targets RespupiChkTxn, whose
        /// types declare no namespaces and so match the stripped XML by local name alone. A value
        /// such as totReqCnt="abc" makes the integer parse throw, and the caller then gets the
        /// empty instance.
        /// </summary>
        public static OBTEROTranStatusResponse.RespupiChkTxn DeserializeTranStatus(string xml)
        {
            var deserializedData = new OBTEROTranStatusResponse.RespupiChkTxn();
            try
            {
                var trimmedXml = RemoveAllNamespaces(xml);
                var serializer = new XmlSerializer(typeof(OBTEROTranStatusResponse.RespupiChkTxn));
                using (var reader = new StringReader(trimmedXml))
                {
                    deserializedData = (OBTEROTranStatusResponse.RespupiChkTxn)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {

            }
            return deserializedData;
        }
        /// <summary>
        /// Rebuilds the document with every namespace removed; for example, &lt;etc:RespGenerateQR
        /// xmlns:etc="..." ts="1"&gt;&lt;etc:Head/&gt;&lt;/etc:RespGenerateQR&gt; becomes
        /// &lt;RespGenerateQR ts="1"&gt;&lt;Head /&gt;&lt;/RespGenerateQR&gt;.
        /// </summary>
        public static string RemoveAllNamespaces(string xml)
        {
            XElement RemoveNamespaces(XElement elem)
            {
                // Each new element keeps only its local name. Namespace declaration attributes are
                // dropped and other attributes are renamed to their local name, so two attributes
                // sharing a local name under different namespaces would collide and the rebuild
                // would throw.
                var result = new XElement(elem.Name.LocalName,
                    elem.Attributes()
                        .Where(x => !x.IsNamespaceDeclaration)
                        .Select(x => new XAttribute(x.Name.LocalName, x.Value))
                );

                // Child elements are rebuilt recursively, while text, comments and other
                // non-element nodes are copied across as they are, so element text such as
                // generatedQr survives.
                foreach (var node in elem.Nodes())
                {
                    if (node is XElement child)
                        result.Add(RemoveNamespaces(child));
                    else
                        result.Add(node);
                }
                return result;
            }

            // XDocument.Parse throws on empty or malformed input, and in the two deserializers
            // that exception is caught like any other.
            XDocument doc = XDocument.Parse(xml);
            XElement root = doc.Root;
            XElement noNameSpaceElement = RemoveNamespaces(root);
            var newDoc = new XDocument(noNameSpaceElement);
            // Only the rebuilt root goes into the new document, so the XML declaration and
            // anything outside the root element is dropped.
            return newDoc.ToString();
        }
    }
}
