/*
 * Maps a UPI payment status reply rooted at RespUPIPay into nested classes for XmlSerializer. The
 * root carries a Head with message metadata and a Resp with the outcome, and Resp holds a
 * UPIDetail block of payment fields. Only the root is bound to the npci etc namespace. The
 * Unqualified form on the child elements means Head, Resp, UPIDetail and its leaf elements are
 * matched with no namespace of their own. Every value is kept as a raw string, so amounts,
 * timestamps and codes are not parsed here.
 */
using System.Xml.Serialization;

namespace ETC.Models
{
    public class ICICPaymentStatusModel
    {
        // Root: RespUPIPay
        [XmlRoot("RespUPIPay", Namespace = "http://npci.org/etc/schema/")]
        public class OBTEROPaymentStatusResponse
        {
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public OBTEROPaymentStatusHead Head { get; set; }

            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public OBTEROPaymentStatusResp Resp { get; set; }
        }

        /// <summary>
        /// All four Head fields are read from attributes of the Head element, not from child
        /// elements, and a missing attribute leaves its property null.
        /// </summary>
        public class OBTEROPaymentStatusHead
        {
            [XmlAttribute] public string msgId { get; set; }
            [XmlAttribute] public string orgId { get; set; }
            [XmlAttribute] public string ts { get; set; }
            [XmlAttribute] public string ver { get; set; }
        }

        public class OBTEROPaymentStatusResp
        {
            [XmlAttribute] public string FareType { get; set; }
            [XmlAttribute] public string plazaId { get; set; }
            [XmlAttribute] public string respCode { get; set; }
            [XmlAttribute] public string result { get; set; }
            [XmlAttribute] public string ts { get; set; }

            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public OBTEROPaymentStatusUPIDetail UPIDetail { get; set; }
        }

        /// <summary>
        /// Unlike the fields of Head and Resp, these are child elements with text content, so
        /// &lt;amount&gt;10.00&lt;/amount&gt; sets amount to the string "10.00".
        /// </summary>
        public class OBTEROPaymentStatusUPIDetail
        {
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string amount { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string mid { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string rrn { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string txnStatus { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string hdnOrderID { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string messageText { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string code { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string errorCode { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string hash { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string payerVPA { get; set; }
            [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)] public string payeeVPA { get; set; }
        }
    }
}
