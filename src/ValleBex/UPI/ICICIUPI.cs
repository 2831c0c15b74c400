/*
 * Exposes three POST endpoints for UPI payments under api/ICICIUPI. Two of them turn a JSON
 * request into signed XML, post it to the URL given in the BankUri request header and translate
 * the reply: one for generating a QR code and one for checking a transaction's status. The third
 * accepts the bank's payment-status XML callback and records the outcome in the
 * merchanttransactions table. Every request, response and error goes through TransactionLogger,
 * and each action turns any exception into a 400 response.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ETC.Models;
using Newtonsoft.Json;
using ValleBex.Controllers;
using static UpiHelper;
using static ETC.Models.OBTEROHelper;
using static ETC.Models.OBTEROCheckTran;
using RootObject = ETC.Models.OBTEROHelper.RootObject;
using System.IO;
using System.Text;
using ValleBex.Mode;
using Microsoft.Extensions.Primitives;
using Microsoft.Data.Sqlite;
using System.Xml.Serialization;
using static ETC.Models.ICICPaymentStatusModel;
using ValleBex.SqlLiteDB;
using Microsoft.AspNetCore.Http;

namespace ValleBex.UPI
{
    /// <summary>
    /// The [controller] token resolves to the class name, so the routes are
    /// api/ICICIUPI/generate-qr, api/ICICIUPI/tran-status and api/ICICIUPI/payment-status.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class ICICIUPI : ControllerBase
    {
        [HttpPost("generate-qr")]
        public async Task<ActionResult<string>> GenerateQr()
        {
            // The certificate is loaded from the obtero folder beside the running assembly, so it
            // must be deployed with the application.
            string privateKeyPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "client.example.pfx");

            try
            {
                string apiUrl = Request.Headers["BankUri"].FirstOrDefault();

                ReqGenerateQR reqGenerateQR = new ReqGenerateQR();
                string reqGenerateQRbody = "";

                // An empty or whitespace body is not rejected: the default ReqGenerateQR built
                // above is signed and sent instead.
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    reqGenerateQRbody = reader.ReadToEndAsync().Result;
                    if (!string.IsNullOrWhiteSpace(reqGenerateQRbody))
                    {
                        reqGenerateQR = JsonConvert.DeserializeObject<ReqGenerateQR>(reqGenerateQRbody);
                    }
                }

                // The signed XML is logged before sending, so the log holds the exact payload the
                // bank received.
                string xml = ReqGenerateQrSigner.CreateSignedXml(
                reqGenerateQR,
                privateKeyPath,
                  "PFX_PASSWORD_PLACEHOLDER"
                 );

                // Request XML
                TransactionLogger.LogToTextFile(null, "OBTERO QR GENERATION REQ : " + xml, true);

                ApiClient.ApiResponse<string> response = await ApiClient.ApiClient.PostJsonXMLNew(apiUrl, xml, "");

                TransactionLogger.LogToTextFile(null, "OBTERO QR GENERATION RESPONSE : " + JsonConvert.SerializeObject(response), true);

                // A null response or null Data becomes a 502, which tells a failed upstream call
                // apart from a local exception; local exceptions produce the 400 below.
                if (response == null)
                {
                    TransactionLogger.LogToTextFile(null, "OBTERO QR GENERATION ERROR: Null response from ApiClient", true);
                    return StatusCode(StatusCodes.Status502BadGateway, "No response from upstream service");
                }

                if (response.Data == null)
                {
                    TransactionLogger.LogToTextFile(null, "OBTERO QR GENERATION ERROR: Response Data is null", true);
                    return StatusCode(StatusCodes.Status502BadGateway, "Empty response from upstream service");
                }

                // The signature element is removed before conversion so that only the payload
                // reaches the caller as JSON.
                string xmlWithoutSig = AirtelNew.RemoveSignature(response.Data);
                string jsonObject = AirtelNew.ConvertXmlToJson(xmlWithoutSig);
                return Ok(jsonObject);

            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "OBTERO QR GENERATION ERROR : " + ex.ToString(), true);
                return BadRequest();
            }
        }

        public string plazaId { get; set; }

        [HttpPost("tran-status")]
        public async Task<ActionResult<string>> TransactionStatus()
        {
            // The response starts as a failure with Status 0 and becomes a success only on an
            // explicit match below, so any missing field or exception leaves the caller with
            // Status 0.
            var responseData = new TranStatusResponse();
            responseData.Status = 0;
            responseData.Message = "Transaction Failed/Pending";

            try
            {
                string apiUrl = Request.Headers["BankUri"].FirstOrDefault();

                string requestBody;
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    requestBody = await reader.ReadToEndAsync();
                }

                CheckStatus request = JsonConvert.DeserializeObject<CheckStatus>(requestBody);

                RootObject rootObject = new RootObject();
                // Message and transaction ids reuse TransactionId after its first three
                // characters; for example "ORD12345" gives msgId "MSG12345" and id "TXN12345". A
                // TransactionId shorter than three characters, or a body that deserializes to
                // null, throws here and ends in the catch block.
                rootObject.Head = new Head
                {
                    msgId = "MSG" + request.TransactionId.Substring(3),
                    orgId = request.Extra1,
                    ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    ver = "1.0"
                };

                rootObject.Txn = new Txn
                {
                    id = "TXN" + request.TransactionId.Substring(3),
                    note = "",
                    orgTxnId = "",
                    refId = "",
                    refUrl = "",
                    ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    type = "ChkTxn",
                    TxnStatusReqList = new TxnStatusReqList()
                    {
                        StatusList = new List<StatusList>
                  {
                      new StatusList
                      {
                          // Extra1, Extra2 and Extra3 on the incoming request carry the orgId,
                          // plazaId and laneId, while TransactionId2 is sent as the MID.
                          laneId = request.Extra3,
                          plazaId = request.Extra2,
                          ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                          txnId = "TXN" + request.TransactionId.Substring(3),
                          MID =request.TransactionId2,
                          orderID =request.TransactionId,
                          feSessionId="",
                          channel =""
                      }
                  }
                    }
                };


                // A JSON round trip converts RootObject into ReqUPIChkTxn by matching property
                // names, which is the type the signer accepts.
                var model = JsonConvert.DeserializeObject<ReqUPIChkTxn>(
                         JsonConvert.SerializeObject(rootObject));


                if (model == null)
                    return BadRequest("Invalid JSON payload");

                string exeDir = AppDomain.CurrentDomain.BaseDirectory;

                string pfxPath = Path.Combine(exeDir, "obtero", "client.example.pfx");
                string privateKeyPassword = "PFX_PASSWORD_PLACEHOLDER";


                // Signing runs on a thread-pool thread so the request thread is not held during
                // the certificate work.
                string xml = await Task.Run(() =>
                    OBTEROXmlAutoSignIn.CreateSignedXml(model, pfxPath, privateKeyPassword));

                // Request XML
                TransactionLogger.LogToTextFile(null, "OBTERO TRANSACTION STATUS REQ XML: " + xml, true);

                ApiClient.ApiResponse<string> response = await ApiClient.ApiClient.PostJsonAsyncXml(apiUrl, xml, "");
                TransactionLogger.LogToTextFile(null, "OBTERO TRANSACTION STATUS RESPONSE: " + response, true);

                var tranStatus = OBTEROQrResponse.DeserializeTranStatus(response.Data);



                // The null-conditional chain yields null if any level of the reply is missing, and
                // the result then stays at the failure default.
                var status = tranStatus?
                             .Txn?
                             .Resp?
                             .TxnStatusReqList?
                             .Status?
                             .FirstOrDefault();

                // Both fields are trimmed and compared without regard to case, so " accepted "
                // with ErrCode "000" also counts as success; only the first status entry is
                // checked.
                if (string.Equals(status?.ErrCode?.Trim(), "000", StringComparison.OrdinalIgnoreCase) && string.Equals(status?.Result?.Trim(), "ACCEPTED", StringComparison.OrdinalIgnoreCase))
                {
                    responseData.Status = 1;
                    responseData.Message = "Transaction successfull";
                    return Ok(responseData);
                }
                return Ok(responseData);

            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "OBTERO TRANSACTION  STATUS ERROR: " + ex.ToString(), true);
                return BadRequest(responseData);
            }
        }

        [HttpPost("payment-status")]
        public async Task<IActionResult> PaymentStatusWebhook()
        {
            try
            {
               
                // Buffering, leaveOpen and resetting Position to 0 keep the body readable for any
                // later reader in the pipeline after it has been consumed here.
                Request.EnableBuffering();

                string rawXml;
                using (var bodyReader = new StreamReader(
                    Request.Body,
                    Encoding.UTF8,
                    detectEncodingFromByteOrderMarks: false,
                    bufferSize: 1024,
                    leaveOpen: true))
                {
                    rawXml = await bodyReader.ReadToEndAsync();
                    Request.Body.Position = 0;
                }
     

                if (string.IsNullOrWhiteSpace(rawXml))
                {
                    return BadRequest(new
                    {
                        error = "Empty webhook body"
                    });
                }


                TransactionLogger.LogToTextFile(null, $"OBTERO WEBHOOK RESPONSE {rawXml}", true);
 
                // Remove signature before deserialization
                string xmlWithoutSignature =
                    OBTEROCheckTranHelper.RemoveSignature(rawXml);

                TransactionLogger.LogToTextFile(null, "OBTERO WEBHOOK XML AFTER REMOVE SIGNATURE " + xmlWithoutSignature, true);


                // Deserialize XML to C# model
                var serializer = new XmlSerializer(typeof(OBTEROPaymentStatusResponse));

                using var reader = new StringReader(xmlWithoutSignature);
                var response = (OBTEROPaymentStatusResponse)serializer.Deserialize(reader);


                // Basic validation
                if (response?.Resp?.UPIDetail == null)
                {
                    TransactionLogger.LogToTextFile(null, "OBTERO WEBHOOK ERROR: UPIDetail null", true);
                    return BadRequest(new
                    {
                        error = "Invalid OBTERO payment-status XML"
                    });
                }

                // The table is updated only when all three conditions hold. Any other outcome
                // still returns 200 OK with no database change. A null txnStatus throws and ends
                // in the catch block as a 400.
                if (response.Resp.respCode == "000" &&  response.Resp.UPIDetail.code == "0" &&  response.Resp.UPIDetail.txnStatus.ToUpper() == "SUCCESS")
                {
                    var currentDateStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // The outer check already requires code "0", so the value stored is always
                    // "00".
                    if (response.Resp.UPIDetail.code == "0" || response.Resp.UPIDetail.code == "000")
                    {
                        response.Resp.UPIDetail.code = "00";
                    }
                    // The callback's msgId is mapped back to the stored QR request id; for example
                    // "MSG12345" becomes "ORD12345". Every occurrence of "MSG" in the id is
                    // replaced.
                    var tempQrRefId = response.Head.msgId.Replace("MSG", "ORD");
                    string upiQry = $@"update merchanttransactions 
                set Callbackresponsedatetime='{currentDateStr}',
                    CallBackResCode='{response.Resp.UPIDetail.code}',
                    CallBackResDesc='{SqlEscape(response.Resp.UPIDetail.txnStatus)}',
                    CallBackTxnId='{SqlEscape(response.Resp.UPIDetail.hdnOrderID)}'
                where QRReqId = '{SqlEscape(tempQrRefId)}'";



                    // Text values from the callback pass through SqlEscape before they go into the
                    // query, while the timestamp and normalized code are inserted directly.
                    var resUpdate = MySqlHelper.ExecuteIUQuery(upiQry, 0);

                    TransactionLogger.LogToTextFile(null, $"temp qry ={upiQry} , res ={resUpdate}", true);
                }


                return Ok(new
                {
                    status = "OK"
                });
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, $"OBTERO Error Webhook : " + ex.ToString(), true);

                return BadRequest(new
                {
                    error = ex.Message
                });
            }
        }

        private static string SqlEscape(string value)
        {
            // A null input returns null, which string interpolation renders as an empty value
            // between the quotes.
            return value == null ? null : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
        }
    }
}
