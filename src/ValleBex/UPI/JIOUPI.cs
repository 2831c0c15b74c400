/*
 * Relays UPI QR-generation and status-check requests to a bank endpoint, and takes in the bank's
 * payment callbacks. The bank address comes from the BankUri header of each call. Generate and
 * TranStatus follow the same path: map the caller's input into a request object, serialize it to
 * XML with XmlHelper, add an enveloped XML signature using a certificate file under the app's base
 * directory, post the signed text, then deserialize the XML reply. PaymentStatusWebhook parses the
 * bank's XML callback and writes its response code and status into the merchanttransactions row
 * whose QRReqId equals the callback's orderId. Each step is logged through TransactionLogger, and
 * any exception ends in a 400 response.
 */
using ApiClient;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using ValleBex.Controllers;
using ValleBex.SqlLiteDB;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using static UpiHelper;
using System.Xml;
using Microsoft.AspNetCore.Http;
using TransactionLogger = ValleBex.Controllers.TransactionLogger;

namespace ValleBex.UPI
{
    /// <summary>
    /// The route template resolves to api/JIOUPI, so the three actions answer at
    /// api/JIOUPI/generate-qr, api/JIOUPI/payment-status and api/JIOUPI/tran-status.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class JIOUPI : ControllerBase
    {
        /// <summary>
        /// Returns 400 before any outbound call when BankUri is missing or blank. Otherwise it
        /// returns the bank's parsed reply as a JSON string, or a bare 400 if building, signing,
        /// posting or parsing throws.
        /// </summary>
        [HttpPost("generate-qr")]
        public async Task<ActionResult<string>> Generate([FromBody] QrRequest request)
        {
            try
            {
                var bankuri = Request.Headers["BankUri"].FirstOrDefault();
                if (string.IsNullOrWhiteSpace(bankuri))
                    return BadRequest("Missing BankUri header.");


                // The timestamp uses the caller's value when one is given, otherwise the current
                // UTC time, in both cases formatted to whole seconds with no offset. Signature
                // starts empty because the real signature is added after serialization.
                ReqQrCodeGenerate obj = new()
                {
                    Head = new ReqHead()
                    {
                        Ver = request.Ver,
                        requestTimestamp = request.RequestTimestamp?.ToString("yyyy-MM-ddTHH:mm:ss") ?? DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss"),
                        OrgId = request.OrgId,
                        TxnId = request.TxnId
                    },

                    Body = new ReqBody()
                    {
                        mid = request.Mid,
                        orderId = request.OrderId,
                        PlazaCode = request.PlazaCode,
                        PlazaName = request.PlazaName,
                        amount = request.Amount,
                        Tollamount = request.TollAmount,
                        Fareamount = request.FareAmount,
                        MerchantName = request.MerchantName,
                        txnType = request.txnType,
                        overloadFee = request.overloadFee
                    },

                    Signature = ""
                };

                string xmlReq = XmlHelper.Serialize(obj);
                // This log line is written before signing, so it holds the unsigned XML.
                TransactionLogger.LogToTextFile(null, "JIO QR REQUEST " + xmlReq);


                string certificatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "qos.example.pfx");
                // PreserveWhitespace keeps the serialized whitespace exactly, so the text that is
                // digested and signed is the same text later sent in OuterXml. Reformatting the
                // document after signing would break the signature.
                XmlDocument xmlDoc = new XmlDocument() { PreserveWhitespace = true };
                xmlDoc.LoadXml(xmlReq);

                var signedDoc = XmlSignatureHelper.SignXmlDocumentEnveloped(xmlDoc, certificatePath, "<CERT_PASSWORD>"); 
                var data = signedDoc.OuterXml;

                Console.WriteLine(data);

                // The signed XML string is the payload handed to PostJsonAsync, and the reply body
                // is read from response.Data.
                var response = await ApiClient.ApiClient.PostJsonAsync(bankuri, data , "");

                var serializer = new XmlSerializer(typeof(RespQrCodeGenerate));
                RespQrCodeGenerate resObj;

                // The reply must be XML for RespQrCodeGenerate. A null or non-XML body throws here
                // and ends in the catch block's 400.
                using (StringReader reader = new StringReader(response.Data))
                    resObj = (RespQrCodeGenerate)serializer.Deserialize(reader);


                var json = Newtonsoft.Json.JsonConvert.SerializeObject(resObj);
                Console.WriteLine(json); 
                TransactionLogger.LogToTextFile(null, "JIO QR RESPONSE " + json);
                // The value returned to the caller is the JSON of the parsed reply, serialized
                // again from the object read back from json.
                var re = JsonConvert.DeserializeObject<RespQrCodeGenerate>(json);
                return Ok(JsonConvert.SerializeObject(re));
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "JIO QR ERROR  : " + ex.ToString());
                return BadRequest();
            }
        }

        /// <summary>
        /// Always answers 200 with the raw body echoed back when the body parses, even if no
        /// database row matches. An empty or whitespace body skips both parsing and the update.
        /// </summary>
        [HttpPost("payment-status")]
        public async Task<IActionResult> PaymentStatusWebhook()
        {
            try
            {
                // Buffering is what lets Position be reset to 0 below, and leaveOpen keeps the
                // request stream usable after the reader is disposed.
                Request.EnableBuffering();
                // Read raw XML
                string body;
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true))
                {
                    body = await reader.ReadToEndAsync();

                    // Rewind stream for later reads
                    Request.Body.Position = 0;
                }

                if (!string.IsNullOrWhiteSpace(body))
                {

                    TransactionLogger.LogToTextFile(null, "JIO CALLBACK DATA : " + body);
                    // Deserialize XML to DTO
                    XmlSerializer serializer = new XmlSerializer(typeof(PlazaCallBackResponse));

                    PlazaCallBackResponse parsedData;
                    using (StringReader sre = new StringReader(body))
                    {
                        // A body that is not PlazaCallBackResponse XML throws here, so the handler
                        // logs it and returns 400 with the exception message.
                        parsedData = (PlazaCallBackResponse)serializer.Deserialize(sre);
                    }

                    if (parsedData != null)
                    {
                        // Local server time is used here, unlike the UTC fallback in Generate.
                        var Calldt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // Each value passes through SqlValue before being embedded. A null orderId
                        // becomes an empty string in the concatenation, so the WHERE clause then
                        // matches QRReqId = ''.
                        string sqlUpdate = @"update merchanttransactions set Callbackresponsedatetime='" + Calldt + "' , CallBackResCode='" + SqlValue(parsedData.RESPCODE) + "' ,CallBackResDesc='" + SqlValue(parsedData.status) + @"'
                                    where QRReqId = '" + SqlValue(parsedData.orderId) + @"'";
                        MySqlHelper.ExecuteIUQuery(sqlUpdate, 0);
                    }
                }

                return Ok(new
                {
                    message = "JIO-BANK Webhook received",
                    body = body
                });
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "JIO CALLBACK ERROR  : " + ex.ToString());
                return BadRequest(new { error = ex.Message });
            }
        }




		/// <summary>
		/// Reads a JSON CheckStatus body plus the BankUri and MerchantKey headers. It always
		/// returns a TranStatusResponse: 200 with the outcome, or 400 with the default failure
		/// values if anything throws.
		/// </summary>
		[HttpPost("tran-status")]
		public async Task<ActionResult<string>> TranStatus() 
		{
            // These defaults are what the caller receives on the exception path.
            TranStatusResponse response = new TranStatusResponse()
            {
                Status = 0,
                Message = "Transaction Failed/Pending"
            };

            try
			{
				var bankuri = Request.Headers["BankUri"].FirstOrDefault();
				var merchantKey = Request.Headers["MerchantKey"].FirstOrDefault();
				var body="";

				using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
				{
					body = await reader.ReadToEndAsync();
				}

				var certificatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "qos.example.pfx");

                var body_ = JsonConvert.DeserializeObject<CheckStatus>(body);

                // Mapping: OrgId comes from Extra3, PlazaCode from Extra2, OrderId from
                // TransactionId, and Mid from the MerchantKey header. Ver and BankCode are fixed,
                // and the three reference numbers are sent empty. A body that deserializes to null
                // throws here.
                PlazaReqChktxnStatus obj = new PlazaReqChktxnStatus()
                {
                    Head = new PlazaReqChktxnStatusHead()
                    {
                        OrgId = body_.Extra3,
                        Ver = "1.0",
                        BankCode = "YES"
                    },

                    Body = new PlazaReqChktxnStatusBody()
                    {
                        Mid = merchantKey,
                        OrderId = body_.TransactionId,
                        PlazaCode = body_.Extra2,
                        CustRefNo = "",
                        NpciTranId = "",
                        PspRefNo = ""
                    },

                    Signature = ""
                };

                // The request is logged as JSON of the unsigned object, not as the signed XML that
                // is actually sent.
                TransactionLogger.LogToTextFile(null, "JIO TRAN STATUS REQUEST   : " + JsonConvert.SerializeObject(obj));

                string xmlReq = XmlHelper.Serialize(obj);

                XmlDocument xmlDoc = new XmlDocument() { PreserveWhitespace = true };
                xmlDoc.LoadXml(xmlReq);

                var signedDoc = XmlSignatureHelper.SignXmlDocumentEnveloped(xmlDoc, certificatePath, "<CERT_PASSWORD>");
                var data = signedDoc.OuterXml;

                Console.WriteLine(data);
                var resp = await ApiClient.ApiClient.PostJsonAsync(bankuri, data, "");

                TransactionLogger.LogToTextFile(null, "JIO TRAN STATUS RESPONSE  : " + JsonConvert.SerializeObject(resp));
                var serializer = new XmlSerializer(typeof(PlazaRespChktxnStatus));

                PlazaRespChktxnStatus resObj;
                using (StringReader reader = new StringReader(resp.Data))
                    resObj = (PlazaRespChktxnStatus)serializer.Deserialize(reader);

                // Only RESPCODE "00" sets Status 1. Any other code keeps Status 0 and prefixes the
                // bank's status text; for example, status "PENDING" yields "Transaction PENDING".
                // A reply with no Body throws and returns the default 400.
                if (resObj.Body.RESPCODE == "00")
                {
                    response.Status = 1;
                    response.Message = "Transaction Success";
                    return Ok(response);
                }

                response.Message = "Transaction " + resObj.Body.status;
                return Ok(response);
            }
            catch (Exception ex)
			{
				TransactionLogger.LogToTextFile(null, "JIO TRAN STATUS ERROR : " + ex.ToString());
				return BadRequest(response);
			}
		}

        /// <summary>
        /// Doubles backslashes, then single quotes; for example a'b\c becomes a''b\\c. Null input
        /// returns null.
        /// </summary>
        private static string SqlValue(object value)
        {
            return value?.ToString()?.Replace("\\", "\\\\").Replace("'", "''");
        }
	}
}
