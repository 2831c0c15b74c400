/*
 * Data contracts for the XML messages exchanged with the bank's UPI endpoints: the QR-generation
 * request and reply, the status-check request and reply, and the payment callback, plus a
 * serializer helper. XmlElement names fix the exact, case-sensitive tag each property reads or
 * writes, so RespHead expects orgId while ReqHead writes OrgId. Request types default their
 * strings to empty because XmlSerializer leaves out null reference properties, while an empty
 * string still produces an empty element. The controller sends these objects through
 * XmlHelper.Serialize to get XML text that it signs and posts, and reads replies back into the
 * Resp and callback types.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;
using static ValleBex.UPI.YESUPI;


namespace ValleBex.UPI
{
    /// <summary>
    /// Status-check request; the controller sets Signature to an empty string so that an empty
    /// Signature element is present in the XML it signs.
    /// </summary>
    [XmlRoot("PlazaReqChktxnStatus")]
    public class PlazaReqChktxnStatus
    {
        [XmlElement("Head")]
        public PlazaReqChktxnStatusHead Head { get; set; }

        [XmlElement("Body")]
        public PlazaReqChktxnStatusBody Body { get; set; }

        [XmlElement("Signature")]
        public string Signature { get; set; } // placeholder, signing later
    }

    public class PlazaReqChktxnStatusHead
    {
        [XmlElement("OrgId")]
        public string OrgId { get; set; }

        [XmlElement("Ver")]
        public string Ver { get; set; }

        [XmlElement("BankCode")]
        public string BankCode { get; set; }
    }

    /// <summary>
    /// The status check sends CustRefNo, NpciTranId and PspRefNo as empty strings, which gives
    /// empty elements; leaving any of them null would remove its element entirely.
    /// </summary>
    public class PlazaReqChktxnStatusBody
    {
        [XmlElement("Mid")]
        public string Mid { get; set; }

        [XmlElement("orderId")]
        public string OrderId { get; set; }

        [XmlElement("PlazaCode")]
        public string PlazaCode { get; set; }

        [XmlElement("custRefNo")]
        public string CustRefNo { get; set; }

        [XmlElement("npciTranId")]
        public string NpciTranId { get; set; }

        [XmlElement("pspRefNo")]
        public string PspRefNo { get; set; }
    }

    /// <summary>
    /// Head and Body carry no XmlElement attribute, so their tags default to the property names
    /// Head and Body.
    /// </summary>
    [XmlRoot("ReqQrCodeGenerate")]
    public class ReqQrCodeGenerate
    {
        // NOT nullable, always initialized
        public ReqHead Head { get; set; } = new ReqHead();

        // NOT nullable, always initialized
        public ReqBody Body { get; set; } = new ReqBody();

        // NON-null default value
        [XmlElement("Signature")]
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// These defaults apply only when nothing is assigned; Generate overwrites every property from
    /// QrRequest, so a JSON null there becomes null here and the element is left out.
    /// </summary>
    public class ReqHead
    {
        // Non-null default
        [XmlElement("Ver")]
        public string Ver { get; set; } = "1.0";

        // Non-null default
        [XmlElement("requestTimestamp")]
        public string requestTimestamp { get; set; } = "";

        // Required field → set default empty
        [XmlElement("OrgId")]
        public string OrgId { get; set; } = "";

        // Required element exists → default empty
        [XmlElement("TxnId")]
        public string TxnId { get; set; } = "";
    }
    /// <summary>
    /// amount is always written, as 0 when the caller omits it, while Tollamount and Fareamount are
    /// nullable so that an unset value is not turned into 0.
    /// </summary>
    public class ReqBody
    {
        [XmlElement("amount")]
        public decimal amount { get; set; }

        [XmlElement("Tollamount")]
        public decimal? Tollamount { get; set; }


        [XmlElement("Fareamount")]
        public decimal? Fareamount { get; set; }

        [XmlElement("mid")]
        public string mid { get; set; } = "";

        [XmlElement("orderId")]
        public string orderId { get; set; } = "";

        [XmlElement("PlazaCode")]
        public string PlazaCode { get; set; } = "";

        [XmlElement("PlazaName")]
        public string PlazaName { get; set; } = "";

        [XmlElement("MerchantName")]
        public string MerchantName { get; set; } = "";

        /// <summary>
        /// txnType and overloadFee are copied from QrRequest properties that have no default, so
        /// when the caller omits them they arrive as null and their elements are not written.
        /// </summary>
        [XmlElement("txnType")]
        public string txnType { get; set; } = "";

        [XmlElement("overloadFee")]
        public string overloadFee { get; set; } = "";
    }



    /// <summary>
    /// Callback body that payment-status reads; TXNAMOUNT is a decimal, so amount text that does
    /// not parse as a number makes deserialization throw.
    /// </summary>
    [XmlRoot("PlazaCallBackResponse")]
    public class PlazaCallBackResponse
    {
        [XmlElement("TXNAMOUNT")]
        public decimal TXNAMOUNT { get; set; }

        [XmlElement("Mid")]
        public string Mid { get; set; } = "";

        [XmlElement("orderId")]
        public string orderId { get; set; } = "";

        [XmlElement("NpciTransId")]
        public string NpciTransId { get; set; } = "";

        [XmlElement("CustRefNo")]
        public string CustRefNo { get; set; } = "";

        [XmlElement("PspRefNo")]
        public string PspRefNo { get; set; } = "";

        [XmlElement("TXNDATE")]
        public string TXNDATE { get; set; } = "";

        /// <summary>
        /// RESPCODE and status are the values the webhook writes into the transaction row, which it
        /// finds by orderId.
        /// </summary>
        [XmlElement("RESPCODE")]
        public string RESPCODE { get; set; } = "";

        [XmlElement("statusDesc")]
        public string statusDesc { get; set; } = "";

        [XmlElement("status")]
        public string status { get; set; } = "";
    }


    /// <summary>
    /// Status defaults to ACK, so an instance created without setting it already reads as an
    /// acknowledgement.
    /// </summary>
    [XmlRoot("PlazaCallbackAck")]
    public class PlazaCallbackAck
    {
        [XmlElement("Status")]
        public string Status { get; set; } = "ACK";

        [XmlElement("OrderId")]
        public string OrderId { get; set; } = "";

        [XmlElement("Message")]
        public string Message { get; set; } = "";
    }



    /// <summary>
    /// Reply to generate-qr; the controller parses it from XML and then re-encodes it as JSON for
    /// its caller.
    /// </summary>
    [XmlRoot("RespQrCodeGenerate")]
    public class RespQrCodeGenerate
    {
        [XmlElement("Head")]
        public RespHead Head { get; set; }

        [XmlElement("Body")]
        public RespBody Body { get; set; }

        [XmlElement("Signature")]
        public string Signature { get; set; }
    }

    public class RespHead
    {
        [XmlElement("responseTimestamp")]
        public string ResponseTimestamp { get; set; }

        [XmlElement("Ver")]
        public string Ver { get; set; }

        /// <summary>
        /// The reply tag must be lower-case orgId; an element spelled OrgId would leave this
        /// property null.
        /// </summary>
        [XmlElement("orgId")]
        public string OrgId { get; set; }

        [XmlElement("TxnId")]
        public string TxnId { get; set; }
    }

    public class RespBody
    {
        [XmlElement("orderId")]
        public string OrderId { get; set; }

        [XmlElement("PspRefNo")]
        public string PspRefNo { get; set; }

        [XmlElement("QrData")]
        public string QrData { get; set; }

        [XmlElement("Image")]
        public string Image { get; set; }

        /// <summary>
        /// Stays null when the reply has no ResultInfo element.
        /// </summary>
        [XmlElement("ResultInfo")]
        public ResultInfo ResultInfo { get; set; }
    }

    public class ResultInfo
    {
        [XmlElement("ResultStatus")]
        public string ResultStatus { get; set; }

        [XmlElement("ResultCode")]
        public string ResultCode { get; set; }

        [XmlElement("ResultMsg")]
        public string ResultMsg { get; set; }
    }

    /// <summary>
    /// JSON body bound to generate-qr and copied field by field into ReqQrCodeGenerate; it is read
    /// from JSON, not XML, so it carries no XML attributes.
    /// </summary>
    public class QrRequest
    {
        public DateTime? RequestTimestamp { get; set; }  // parsed from "2025-07-15T10:02:36"
        public string Ver { get; set; } = "1.0";
        public string OrgId { get; set; } = "";
        public string TxnId { get; set; } = "";
        public string Mid { get; set; } = "";
        public string OrderId { get; set; } = "";        // from 'orderId'
        public string PlazaCode { get; set; } = "";      // from 'PlazaCode'
        public string PlazaName { get; set; } = "";      // from 'PlazaName'
        public string MerchantName { get; set; } = "";   // from 'MerchantName'
        public decimal Amount { get; set; }              // from 'amount'
        public decimal? TollAmount { get; set; }         // optional 'Tollamount'
        public decimal? FareAmount { get; set; }         // optional 'Fareamount'
        public string? Signature { get; set; }
        public string txnType { get; set; }
        public string overloadFee { get; set; }

    }


    public static class XmlHelper
    {
        // A serializer made with a root override is not cached by XmlSerializer itself, so keep one per (type, root).
        private static readonly ConcurrentDictionary<(Type, string), XmlSerializer> RootSerializers = new ConcurrentDictionary<(Type, string), XmlSerializer>();

        /// <summary>
        /// With no rootOverride, the XmlSerializer(Type) constructor is used, whose generated
        /// serializer the framework reuses; with one, the dictionary entry for that type and root
        /// pair is reused. StringWriter reports UTF-16, so the XML declaration always says utf-16,
        /// whatever encoding is later used to send the text.
        /// </summary>
        public static string Serialize<T>(T obj, string rootOverride = null)
        {
            var serializer = string.IsNullOrWhiteSpace(rootOverride)
                ? new XmlSerializer(typeof(T))
                : RootSerializers.GetOrAdd((typeof(T), rootOverride), key => new XmlSerializer(key.Item1, new XmlRootAttribute(key.Item2)));

            using (var sw = new StringWriter())
            {
                // No namespace set is passed, so XmlSerializer adds its default xsi and xsd
                // namespace declarations to the root element.
                serializer.Serialize(sw, obj);
                return sw.ToString();
            }
        }
    }





    /// <summary>
    /// Uses the same root name as PlazaCallBackResponse but keeps TXNAMOUNT as text, so a
    /// non-numeric amount can be read without failing; with no XmlElement attributes, each tag must
    /// equal its property name exactly.
    /// </summary>
    [XmlRoot("PlazaCallBackResponse")]
    public class WebHookResponse
    {
        public string Mid { get; set; }
        public string orderId { get; set; }
        public string NpciTransId { get; set; }
        public string CustRefNo { get; set; }
        public string PspRefNo { get; set; }
        public string TXNAMOUNT { get; set; }
        public string TXNDATE { get; set; }
        public string RESPCODE { get; set; }
        public string statusDesc { get; set; }
        public string status { get; set; }
    }



    /// <summary>
    /// Status-check reply; Signature is XmlIgnore, so a Signature element in the reply is skipped
    /// and this property stays null after deserialization.
    /// </summary>
    [XmlRoot("PlazaRespChktxnStatus")]
    public class PlazaRespChktxnStatus
    {
        [XmlElement("Head")]
        public PlazaHead Head { get; set; }

        [XmlElement("Body")]
        public PlazaBody Body { get; set; }

        [XmlIgnore]
        public string Signature { get; set; }
    }

    public class PlazaHead
    {
        public string OrgId { get; set; }
        public string Ver { get; set; }
    }

    /// <summary>
    /// Tags must match these property names exactly; the controller treats RESPCODE 00 together
    /// with status success as a completed payment.
    /// </summary>
    public class PlazaBody
    {
        public string Mid { get; set; }
        public string orderId { get; set; }
        public string CustRefNo { get; set; }
        public string PspRefNo { get; set; }
        public string TXNAMOUNT { get; set; }
        public string TXNDATE { get; set; }
        public string RESPCODE { get; set; }
        public string statusDesc { get; set; }
        public string status { get; set; }
    }



}
