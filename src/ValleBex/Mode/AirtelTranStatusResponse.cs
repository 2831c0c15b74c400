/*
 * Maps the XML from a UPI transaction status check onto nested classes, which
 * AirtelQrResponse.DeserializeTranStatus fills through XmlSerializer after stripping namespaces.
 * The root carries Head, Txn and Signature, and the outcome lives in Txn.Resp. Its
 * TxnStatusReqList holds one Status per transaction queried. Every field is a string except the
 * two request counters, so only those can make deserialization fail on bad text.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ValleBex.Mode
{
    public class AirtelTranStatusResponse
    {
        #region DationPayment API 
        // Root element
        [XmlRoot("RespupiChkTxn")]
        public class RespupiChkTxn
        {
            [XmlElement("Head")]
            public Head Head { get; set; }

            [XmlElement("Txn")]
            public Txn Txn { get; set; }

            /// <summary>
            /// No namespace is declared here, so after namespace stripping the Signature element
            /// binds by its plain name.
            /// </summary>
            [XmlElement("Signature")]
            public Signature Signature { get; set; }
        }

        public class Head
        {
            [XmlAttribute("ver")]
            public string Ver { get; set; }

            [XmlAttribute("ts")]
            public string Ts { get; set; }

            [XmlAttribute("orgId")]
            public string OrgId { get; set; }

            [XmlAttribute("msgId")]
            public string MsgId { get; set; }
        }

        public class Txn
        {
            [XmlAttribute("id")]
            public string Id { get; set; }

            [XmlAttribute("note")]
            public string Note { get; set; }

            [XmlAttribute("refId")]
            public string RefId { get; set; }

            [XmlAttribute("refUrl")]
            public string RefUrl { get; set; }

            [XmlAttribute("ts")]
            public string Ts { get; set; }

            [XmlAttribute("type")]
            public string Type { get; set; }

            [XmlAttribute("orgTxnId")]
            public string OrgTxnId { get; set; }

            /// <summary>
            /// The overall result and response code for the check are read from this nested
            /// element.
            /// </summary>
            [XmlElement("Resp")]
            public Resp Resp { get; set; }
        }

        public class Resp
        {
            [XmlAttribute("ts")]
            public string Ts { get; set; }

            [XmlAttribute("result")]
            public string Result { get; set; }

            [XmlAttribute("respCode")]
            public string RespCode { get; set; }

            /// <summary>
            /// Parsed as int: a missing attribute leaves 0, while a non-integer value throws inside
            /// Deserialize, which DeserializeTranStatus turns into an empty result.
            /// </summary>
            [XmlAttribute("totReqCnt")]
            public int TotReqCnt { get; set; }

            /// <summary>
            /// XmlSerializer compares attribute names exactly, so the incoming XML must use this
            /// exact spelling and case.
            /// </summary>
            [XmlAttribute("sucessReqCnt")]
            public int SucessReqCnt { get; set; }

            [XmlElement("TxnStatusReqList")]
            public TxnStatusReqList TxnStatusReqList { get; set; }
        }

        public class TxnStatusReqList
        {
            /// <summary>
            /// Each Status element directly inside TxnStatusReqList becomes one entry, in document
            /// order.
            /// </summary>
            [XmlElement("Status")]
            public List<Status> Status { get; set; }
        }

        public class Status
        {
            /// <summary>
            /// Per-transaction fields, including this entry's own result and errCode, are kept as
            /// raw strings; txnDate is not parsed.
            /// </summary>
            [XmlAttribute("txnId")]
            public string TxnId { get; set; }

            [XmlAttribute("txnDate")]
            public string TxnDate { get; set; }

            [XmlAttribute("plazaId")]
            public string PlazaId { get; set; }

            [XmlAttribute("MID")]
            public string MID { get; set; }

            [XmlAttribute("orderID")]
            public string OrderID { get; set; }

            [XmlAttribute("laneId")]
            public string LaneId { get; set; }

            [XmlAttribute("result")]
            public string Result { get; set; }

            [XmlAttribute("errCode")]
            public string ErrCode { get; set; }
        }

        public class Signature
        {
            /// <summary>
            /// Signature parts are captured as the raw text of their elements.
            /// </summary>
            [XmlElement("SignedInfo")]
            public SignedInfo SignedInfo { get; set; }

            [XmlElement("SignatureValue")]
            public string SignatureValue { get; set; }

            [XmlElement("KeyInfo")]
            public KeyInfo KeyInfo { get; set; }
        }

        public class SignedInfo
        {
            [XmlElement("CanonicalizationMethod")]
            public MethodRef CanonicalizationMethod { get; set; }

            [XmlElement("SignatureMethod")]
            public MethodRef SignatureMethod { get; set; }

            [XmlElement("Reference")]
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

            [XmlElement("Transforms")]
            public Transforms Transforms { get; set; }

            [XmlElement("DigestMethod")]
            public MethodRef DigestMethod { get; set; }

            [XmlElement("DigestValue")]
            public string DigestValue { get; set; }
        }

        public class Transforms
        {
            [XmlElement("Transform")]
            public MethodRef Transform { get; set; }
        }

        public class KeyInfo
        {
            [XmlElement("X509Data")]
            public X509Data X509Data { get; set; }
        }

        public class X509Data
        {
            [XmlElement("X509SubjectName")]
            public string X509SubjectName { get; set; }

            [XmlElement("X509Certificate")]
            public string X509Certificate { get; set; }
        }
        #endregion
    }
}
