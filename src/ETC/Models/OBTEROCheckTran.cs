/*
 * Describes, for XmlSerializer, a ReqUPIChkTxn document whose root holds one Head element and one
 * Txn element, with the Txn element nesting a TxnStatusReqList of Status children. The outer
 * static class only groups these nested types. Every value is a string property, so the caller
 * must format timestamps, ids and amounts before serializing, and nothing here checks them.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ETC.Models
{
    /// <summary>
    /// The ReqUPIChkTxn request. Its properties mirror OBTEROHelper.RootObject, which is converted to
    /// it through JSON; Head and Txn values go out as attributes and each status as a Status element.
    /// </summary>
    public static class OBTEROCheckTran
    {
        /// <summary>
        /// XmlRoot names the root element only when this type is the one handed to XmlSerializer;
        /// the nested types take their element names from the XmlElement attributes on the
        /// properties that hold them.
        /// </summary>
        [XmlRoot("ReqUPIChkTxn")]
        public class ReqUPIChkTxn
        {
            [XmlElement("Head")]
            public ReqHead Head { get; set; }

            [XmlElement("Txn")]
            public ReqTxn Txn { get; set; }

            public class ReqHead
            {
                /// <summary>
                /// XmlSerializer leaves out an attribute whose string value is null, so an unset
                /// field is absent rather than written as an empty attribute.
                /// </summary>
                [XmlAttribute] public string msgId { get; set; }
                [XmlAttribute] public string orgId { get; set; }
                [XmlAttribute] public string ts { get; set; }
                [XmlAttribute] public string ver { get; set; }
            }

            public class ReqTxn
            {
                [XmlAttribute] public string id { get; set; }
                [XmlAttribute] public string note { get; set; }
                [XmlAttribute] public string orgTxnId { get; set; }
                [XmlAttribute] public string refId { get; set; }
                [XmlAttribute] public string refUrl { get; set; }
                [XmlAttribute] public string ts { get; set; }
                [XmlAttribute] public string type { get; set; }

                [XmlElement("TxnStatusReqList")]
                public TxnStatusReqList TxnStatusReqList { get; set; }
            }

            public class TxnStatusReqList
            {
                /// <summary>
                /// Because XmlElement sits on a list, each item is written as a Status element
                /// directly inside TxnStatusReqList, with no extra wrapper; a null list writes no
                /// Status elements.
                /// </summary>
                [XmlElement("Status")]
                public List<Status> StatusList { get; set; }
            }

            public class Status
            {
                [XmlAttribute] public string laneId { get; set; }
                [XmlAttribute] public string plazaId { get; set; }
                [XmlAttribute] public string ts { get; set; }
                [XmlAttribute] public string txnId { get; set; }
                [XmlAttribute] public string MID { get; set; }
                [XmlAttribute] public string orderID { get; set; }
                [XmlAttribute] public string feSessionId { get; set; }
                [XmlAttribute] public string channel { get; set; }
            }
        }
    }
}
