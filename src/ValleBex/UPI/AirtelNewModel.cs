/*
 * Nested classes map an XML payment-status response whose root is RespUPIPay in the NPCI
 * namespace, for use with XmlSerializer. The root holds a Head and a Resp element, and Resp holds
 * a UPIDetail element, so a deserialized object is read as response.Resp.UPIDetail. Head and Resp
 * carry their values as XML attributes, while UPIDetail carries them as child elements. Every
 * value is kept as a string, so timestamps, amounts and codes are not parsed, and an absent
 * attribute or element leaves its property null.
 */
using System.Xml.Serialization;

namespace ValleBex.UPI
{
    public class AirtelNewModel
    {
        public AirtelNewModel()
        {
        }

        /// <summary>
        /// The namespace applies only to the root; children marked Unqualified are matched only
        /// when they are in no namespace, so the NPCI namespace must be declared on the root with a
        /// prefix, not as the default namespace, or Head and Resp deserialize as null.
        /// </summary>
        [XmlRoot("RespUPIPay", Namespace = "http://npci.org/etc/schema/")]
        public class AirtelPaymentStatusResponse
        {
            [System.Xml.Serialization.XmlElementAttribute("Head", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public AirtelPaymentStatusHead Head { get; set; }
            [System.Xml.Serialization.XmlElementAttribute("Resp", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public AirtelPaymentStatusResp Resp { get; set; }
        }

        /// <summary>
        /// All four values are attributes on the Head element, as in Head msgId="..." ts="...".
        /// </summary>
        public class AirtelPaymentStatusHead
        {
            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string msgId { get; set; }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string orgId { get; set; }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string ts { get; set; }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string ver { get; set; }
        }

        /// <summary>
        /// Resp mixes attributes, such as respCode and result, with the single child element
        /// UPIDetail.
        /// </summary>
        public class AirtelPaymentStatusResp
        {
            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string FareType { get; set; }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string plazaId { get; set; }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string respCode { get; set; }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string result { get; set; }

            [System.Xml.Serialization.XmlAttributeAttribute()]
            public string ts { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("UPIDetail", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public AirtelPaymentStatusUPIDetail UPIDetail { get; set; }
        }

        /// <summary>
        /// Unlike Head and Resp, these values are child elements, each matched by its exact
        /// lower-case name with no namespace.
        /// </summary>
        public class AirtelPaymentStatusUPIDetail
        {
            [System.Xml.Serialization.XmlElementAttribute("amount", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string amount { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("mid", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string mid { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("rrn", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string rrn { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("txnStatus", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string txnStatus { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("hdnOrderID", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string hdnOrderID { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("messageText", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string messageText { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("code", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string code { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("errorCode", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string errorCode { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("hash", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string hash { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("payerVPA", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string payerVPA { get; set; }

            [System.Xml.Serialization.XmlElementAttribute("payeeVPA", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
            public string payeeVPA { get; set; }
        }
    }
}
