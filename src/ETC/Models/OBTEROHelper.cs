/*
 * Holds the data shapes for a transaction status exchange and the XML handling for a UPI payment
 * response. The outer types describe a request as a head, a transaction with a list of lane and
 * plaza status entries, and a signature. They carry no XML attributes, so serialized element names
 * follow the property names. The nested callBack class supplies generic string-to-object helpers
 * built on XmlSerializer, plus the attribute-mapped RespUPIPay tree those helpers read and write.
 * Because callBack declares its own Head, code inside it binds to that attribute-based Head rather
 * than the outer element-based one.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

namespace ETC.Models
{
    public static class OBTEROHelper
    {
        public class RootObject
        {
            /// <summary>
            /// Without XML attributes, Head and Txn and their string members serialize as child
            /// elements named after the properties, not as attributes.
            /// </summary>
            public Head Head { get; set; }
            public Txn Txn { get; set; }
            public Signature? Signature { get; set; }
        }

        public class Head
        {
            public string? msgId { get; set; }
            public string? orgId { get; set; }
            public string? ts { get; set; }
            public string? ver { get; set; }
        }

        public class Txn
        {
            public string? id { get; set; }
            public string? note { get; set; }
            public string? orgTxnId { get; set; }
            public string? refId { get; set; }
            public string? refUrl { get; set; }
            public string? ts { get; set; }
            public string? type { get; set; }

            /// <summary>
            /// Status entries are reached through TxnStatusReqList and then its StatusList, and
            /// neither level is initialized here. A sender must create both the wrapper and the
            /// list before adding entries.
            /// </summary>
            public TxnStatusReqList TxnStatusReqList { get; set; }
        }
        public class TxnStatusReqList
        {
            public List<StatusList> StatusList { get; set; }
        }
        public class StatusList
        {
            public string laneId { get; set; }
            public string plazaId { get; set; }
            public string ts { get; set; }
            public string txnId { get; set; }
            public string MID { get; set; }
            public string orderID { get; set; }
            public string feSessionId { get; set; }
            public string channel { get; set; }
        }


        /// <summary>
        /// Signature has no members, so a non-null value serializes as an empty element and a null
        /// value is left out.
        /// </summary>
        public class Signature
        {
        }

        public class callBack
        {
            /// <summary>
            /// Builds a serializer for T on every call and reads the whole string. The root element
            /// must match T's XmlRoot name, such as RespUPIPay, or Deserialize throws
            /// InvalidOperationException, which is not caught here.
            /// </summary>
            public static T Deserialize<T>(string xml)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StringReader reader = new StringReader(xml))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }

            public static string Serialize<T>(T obj)
            {
                // Passing this set to Serialize replaces the default xsi and xsd declarations, so
                // the root carries only the etc prefix declaration. The mapped types set no
                // namespace of their own, so their elements stay unprefixed.
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                ns.Add("etc", "http://npci.org/etc/schema/");

                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StringWriter writer = new StringWriter())
                {
                    serializer.Serialize(writer, obj, ns);
                    return writer.ToString();
                }
            }

            [XmlRoot("RespUPIPay")]
            public class RespUPIPay
            {
                /// <summary>
                /// Inside callBack, this Head resolves to callBack.Head below, whose values are
                /// read from attributes.
                /// </summary>
                [XmlElement("Head")]
                public Head Head { get; set; }

                [XmlElement("Resp")]
                public Resp Resp { get; set; }

                /// <summary>
                /// Collects character data that sits directly inside the root, next to the Head and
                /// Resp elements.
                /// </summary>
                [XmlText]
                public string Text { get; set; } // To handle plain text content
            }

            public class Head
            {
                [XmlAttribute("msgId")]
                public string msgId { get; set; }

                [XmlAttribute("orgId")]
                public string orgId { get; set; }

                [XmlAttribute("ts")]
                public string ts { get; set; }

                [XmlAttribute("ver")]
                public string ver { get; set; }
            }

            /// <summary>
            /// Resp mixes five attributes with a single UPIDetail child element.
            /// </summary>
            public class Resp
            {
                [XmlAttribute("plazaId")]
                public string plazaId { get; set; }

                [XmlAttribute("respCode")]
                public string respCode { get; set; }

                [XmlAttribute("result")]
                public string result { get; set; }

                [XmlAttribute("ts")]
                public string ts { get; set; }

                [XmlAttribute("FareType")]
                public string FareType { get; set; }

                [XmlElement("UPIDetail")]
                public UPIDetail UPIDetail { get; set; }
            }

            /// <summary>
            /// Every UPIDetail value, including amount and the start and end times, is kept as a
            /// raw string, so parsing and format checks fall to the caller.
            /// </summary>
            public class UPIDetail
            {
                [XmlElement("amount")]
                public string amount { get; set; }

                [XmlElement("mid")]
                public string mid { get; set; }

                [XmlElement("rrn")]
                public string rrn { get; set; }

                [XmlElement("txnStatus")]
                public string txnStatus { get; set; }

                [XmlElement("hdnOrderID")]
                public string hdnOrderID { get; set; }

                [XmlElement("messageText")]
                public string messageText { get; set; }

                [XmlElement("code")]
                public string code { get; set; }

                [XmlElement("errorCode")]
                public string errorCode { get; set; }

                [XmlElement("txnStartTime")]
                public string txnStartTime { get; set; }

                [XmlElement("txnEndTime")]
                public string txnEndTime { get; set; }
            }

        }

    }
}
