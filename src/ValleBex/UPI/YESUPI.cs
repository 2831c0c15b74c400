/*
 * Web API controller that talks to the bank's UPI service for plaza payments. generate-qr and
 * tran-status each build a request object, serialize it with XmlHelper, sign the XML with the
 * merchant certificate, post it to the URL given in the BankUri header and deserialize the XML
 * reply, while payment-status receives the bank's XML callback. Both payment-status and a
 * successful tran-status write the bank's response code and description into the
 * merchanttransactions row whose QRReqId equals the order id. Requests, replies and exceptions are
 * logged to a text file, and failures become 400 responses instead of propagating.
 */
using ApiClient;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using MySqlX.XDevAPI;
using Newtonsoft.Json;
using ValleBex.Controllers;
using ValleBex.SqlLiteDB;
using QRCoder;
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using static UpiHelper;
using static ValleBex.UPI.YESUPI;

namespace ValleBex.UPI
{
    [Route("api/[controller]")]
    [ApiController]
    public class YESUPI : ControllerBase
    {
        /// <summary>
        /// Maps the JSON request onto ReqQrCodeGenerate, signs and posts it, and returns the bank's
        /// reply as a JSON string; any exception, including a reply that is not valid
        /// RespQrCodeGenerate XML, is logged and answered with an empty 400.
        /// </summary>
        [HttpPost("generate-qr")]
        public async Task<ActionResult<string>> Generate([FromBody] QrRequest request)
        {

            try
            {
                // The caller supplies the destination URL with every request; without it nothing
                // is sent and a 400 with a message is returned.
                var bankUri = Request.Headers["BankUri"].FirstOrDefault();
                if (string.IsNullOrWhiteSpace(bankUri))
                    return BadRequest("Missing BankUri header.");

                var certificateMerchantPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "qos.merchant.example.pfx");

                // A missing RequestTimestamp is replaced by the current UTC time in
                // yyyy-MM-ddTHH:mm:ss form, so 9:05:07 UTC ends in T09:05:07. Signature starts
                // empty so that an empty element is present before signing.
                var reqObj = new ReqQrCodeGenerate()
                {
                    Head = new ReqHead
                    {
                        Ver = request.Ver,
                        requestTimestamp = (request.RequestTimestamp ?? DateTime.UtcNow).ToString("yyyy-MM-ddTHH:mm:ss"),
                        OrgId = request.OrgId,
                        TxnId = request.TxnId
                    },
                    Body = new ReqBody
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
                        overloadFee =  request.overloadFee
                    },
                    Signature = "",
                };

                // Serialize using request root name
                string unsignedXml = ValleBex.UPI.XmlHelper.Serialize(reqObj);


                TransactionLogger.LogToTextFile(null, "YES  QR GENERATION REQ : " + unsignedXml);

                // Whitespace is preserved so that the document being signed keeps exactly the
                // serialized text, and the OuterXml posted afterwards is that same text with the
                // signature added.
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(unsignedXml);

                var signedDoc = UpiHelper.XmlSignatureHelper.SignXmlDocumentEnveloped(doc, certificateMerchantPath, "<certificate-password>");
                var stringToCheck = signedDoc.OuterXml;

                Console.WriteLine(stringToCheck);

                // The signed XML string is the payload, and only the Data property of the result
                // is read afterwards.
                var response = await ApiClient.ApiClient.PostJsonAsync(bankUri, stringToCheck);
                

                TransactionLogger.LogToTextFile(null, "YES  QR GENERATION RESPONSE : " + JsonConvert.SerializeObject(response));

                // The reply root must be RespQrCodeGenerate; any other root, or malformed text,
                // throws InvalidOperationException, which the catch below handles.
                var deserializer = new XmlSerializer(typeof(RespQrCodeGenerate));
                RespQrCodeGenerate resObj;
                using (var reader = new StringReader(response.Data))
                {
                    resObj = (RespQrCodeGenerate)deserializer.Deserialize(reader);
                }
                var stringToSend = JsonConvert.SerializeObject(resObj);
                Console.WriteLine(stringToSend);

                // The object goes to JSON, back to an object and to JSON again, so the caller
                // receives the reply's fields in JSON form.
                var cnvtObj = JsonConvert.DeserializeObject<RespQrCodeGenerate>(stringToSend);

                return  Ok(JsonConvert.SerializeObject(cnvtObj));
                
            }
            catch (Exception ex)
            {

                TransactionLogger.LogToTextFile(null, "YES  QR GENERATION EX : " + ex.ToString());

                return BadRequest();
            }
        }


        /// <summary>
        /// Bank callback: reads the raw XML body and, when it is not blank, stores RESPCODE and
        /// status against the transaction whose QRReqId matches orderId; a blank body is still
        /// answered with 200.
        /// </summary>
        [HttpPost("payment-status")]
        public async Task<IActionResult> PaymentStatusWebhook()
        {
            try
            {
                // Buffering lets the body be read and then rewound, and leaveOpen keeps the stream
                // open after the reader is disposed so that the rewind can happen.
                Request.EnableBuffering();
                string body;
                using (var reader = new StreamReader(
                      Request.Body,
                      encoding: Encoding.UTF8,
                      detectEncodingFromByteOrderMarks: false,
                      bufferSize: 1024,
                      leaveOpen: true))
                {
                    body = await reader.ReadToEndAsync();

                    Request.Body.Position = 0; // Reset to be safe
                }

                if(!string.IsNullOrWhiteSpace(body))
                {
                    TransactionLogger.LogToTextFile(null, "YES QR BANK WEB HOOK RECEIVED : " + body);

                    XmlSerializer deserializer = new XmlSerializer(typeof(PlazaCallBackResponse));
                    PlazaCallBackResponse result;
                    using (var reader = new StringReader(body))
                    {
                        result = (PlazaCallBackResponse)deserializer.Deserialize(reader);
                    }
                    if(result != null)
                    {
                        // Local server time, not UTC, is stored as the callback time.
                        string resptimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // Every bank value passes through EscapeSql before it is placed inside
                        // single quotes; an orderId with no matching row updates nothing, and the
                        // method still returns 200.
                        string ReqQry =  @"update merchanttransactions set Callbackresponsedatetime='" + resptimestamp + "' , CallBackResCode='" + EscapeSql(result.RESPCODE) + "' ,CallBackResDesc='" + EscapeSql(result.status) + "'" +
                                        "\r\n                                    where QRReqId = '" + EscapeSql(result.orderId) + "'";

                        MySqlHelper.ExecuteIUQuery(ReqQry, 0);
                    }

                }

                // The reply echoes the received body back to the sender.
                return Ok(new { message = "YES-BANK Webhook received", body });
            }
            catch(Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "YES  WEB HOOK ERROR : " + ex.ToString());

                // Malformed XML or a database failure ends here, and the exception message is
                // returned in the 400 body.
                return BadRequest(new {error =  ex.Message}) ;
            }
        }

        /// <summary>
        /// Status check driven by a JSON CheckStatus body: its TransactionId, Extra2 and Extra3
        /// become orderId, PlazaCode and OrgId, and the MerchantKey header becomes Mid. The request
        /// is signed and posted the same way as in generate-qr, and only a success reply updates
        /// the database.
        /// </summary>
        [HttpPost("tran-status")]
        public async Task<ActionResult<string>> TranStatus()
        {
            // Starts as the failed-or-pending answer, so every path that does not reach the
            // success branch returns Status 0.
            UpiHelper.TranStatusResponse response = new UpiHelper.TranStatusResponse()
            {
                Status = 0,
                Message = "Transaction Failed/Pending"
            };

            try
            {
                var bankUri = Request.Headers["BankUri"].FirstOrDefault();
                var MerchantKey = Request.Headers["MerchantKey"].FirstOrDefault();
                string requestBody = "";
                
                // Without leaveOpen, disposing this reader also disposes Request.Body, and the
                // body is read only this once.
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                      requestBody = await reader.ReadToEndAsync();
                }


                var certificateMerchantPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "qos.merchant.example.pfx");

                TransactionLogger.LogToTextFile(null, "YES TRAN STATUS REQUEST: " + requestBody);

                // A blank body deserializes to null, so the property reads below throw and end in
                // the catch with the default response.
                var stringRequest = JsonConvert.DeserializeObject<CheckStatus>(requestBody);

                var reqObj = new PlazaReqChktxnStatus()
                {
                    Head = new PlazaReqChktxnStatusHead()
                    {
                        OrgId = stringRequest.Extra3,
                        Ver = "1.0",
                        BankCode = "YES"
                    },
                    Body =  new PlazaReqChktxnStatusBody()
                    {
                        Mid = MerchantKey,
                        OrderId = stringRequest.TransactionId,
                        PlazaCode = stringRequest.Extra2,
                        CustRefNo = "",
                        NpciTranId = "",
                        PspRefNo = ""
                    },
                    Signature = ""
                };

                // No root override is given, so the root is PlazaReqChktxnStatus from the XmlRoot
                // attribute.
                var unSignedXml =  XmlHelper.Serialize(reqObj);

                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.LoadXml(unSignedXml);

                var signedDoc = UpiHelper.XmlSignatureHelper.SignXmlDocumentEnveloped(doc, certificateMerchantPath, "<certificate-password>");
                var stringToCheck = signedDoc.OuterXml;

                Console.WriteLine(stringToCheck);

                var apiResponse = await ApiClient.ApiClient.PostJsonAsync(bankUri, stringToCheck);

                TransactionLogger.LogToTextFile(null, "YES TRAN STATUS RESPONSE: "  + JsonConvert.SerializeObject(apiResponse));

                XmlSerializer deserializer = new XmlSerializer(typeof(PlazaRespChktxnStatus));
                PlazaRespChktxnStatus resObj;
                using (var reader = new StringReader(apiResponse.Data))
                {
                    resObj = (PlazaRespChktxnStatus)deserializer.Deserialize(reader);
                }

                // RESPCODE must be exactly 00 and status any casing of success; because &&
                // short-circuits, status is lower-cased only when the code is 00, and a reply
                // without Body throws into the catch.
                if(resObj.Body.RESPCODE == "00" && resObj.Body.status.ToLower() == "success")
                {
                    response.Status = 1;
                    response.Message = "Transaction Success";
                     string resptimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    string ReqQry = @"update merchanttransactions set Callbackresponsedatetime='" + resptimestamp + "' , CallBackResCode='" + EscapeSql(resObj.Body.RESPCODE) + "' , CallBackResDesc='" + EscapeSql(resObj.Body.statusDesc) + "'" +
                                    "\r\n                                    where QRReqId = '" + EscapeSql(resObj.Body.orderId) + "'";

                    MySqlHelper.ExecuteIUQuery(ReqQry, 0);

                    return Ok(response);
                }
                 
                // A non-success reply reports the bank's status, so PENDING gives Transaction
                // PENDING, and a null status leaves just Transaction followed by a space.
                response.Message = "Transaction " + resObj.Body.status;

                return Ok(response);

            }catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "YES TRAN STATUS EXCEPTION : "  + JsonConvert.SerializeObject(ex.ToString()));

                // The 400 carries response as it stood when the exception occurred, so a database
                // failure after a success reply still returns Status 1 with Transaction Success.
                return BadRequest(response);
            }
        }

        /// <summary>
        /// Null becomes an empty string, then MySqlHelper.EscapeString backslash-escapes quote and
        /// backslash characters so the value can sit inside the single-quoted literals built above.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return MySql.Data.MySqlClient.MySqlHelper.EscapeString(value ?? string.Empty);
        }
    }
}
