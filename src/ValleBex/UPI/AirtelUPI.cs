/*
 * Exposes three HTTP POST endpoints. Two of them relay UPI QR generation and transaction-status
 * checks to a bank URL taken from the BankUri request header; the third accepts the bank's
 * payment-status callbacks. Each outbound request is built from a JSON body, turned into XML
 * signed with a certificate file under the application base directory, posted upstream, and logged
 * before and after. Status checks reduce the bank's reply to a Status/Message object whose default
 * of 0 means failed or pending. The webhook strips the signature from the incoming XML, parses it,
 * and on success writes callback fields into the merchanttransactions row matched by order id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using ValleBex.Controllers;
using ValleBex.Mode;
using ValleBex.SqlLiteDB;
using ETC.Models;
using static UpiHelper;

namespace ValleBex.UPI
{
    [Route("api/[controller]")]
    [ApiController]
    public class AirtelUPI : ControllerBase
    {
        /// <summary>
        /// Reads the raw body as JSON into ReqGenerateQR and keeps an empty model when the body is
        /// blank. It signs the model into XML and posts it to the BankUri target, then returns the
        /// reply as a JSON string with 200. A missing response or missing Data gives 502, and any
        /// exception from parsing, signing or posting is logged and answered with 400.
        /// </summary>
        [HttpPost("generate-qr")]
        public async Task<ActionResult<string>> GenerateQr()
        {           
            string pfxPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "qos.tollgate.example.pfx");
            try
            {
               
                string? bankUrl = Request.Headers["BankUri"].FirstOrDefault();
                ReqGenerateQR model = new ReqGenerateQR();
                string body="";
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    body = reader.ReadToEndAsync().Result;
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        model = Newtonsoft.Json.JsonConvert.DeserializeObject<ReqGenerateQR>(body);
                    }
                }
                string xml = ReqGenerateQrSigner.CreateSignedXml(model, pfxPath, "<PFX_PASSWORD>");
                TransactionLogger.LogToTextFile(null, "AIRTEL QR GENERATION REQ : " + xml, true);
               
                var apiResponse = await ApiClient.ApiClient.PostJsonXMLNew(bankUrl, xml);
                TransactionLogger.LogToTextFile(null, "AIRTEL QR GENERATION RESPONSE : " + Newtonsoft.Json.JsonConvert.SerializeObject(apiResponse), true);
                if (apiResponse == null)
                {
                    TransactionLogger.LogToTextFile(null, "AIRTEL QR GENERATION ERROR: Null response from ApiClient", true);
                    return StatusCode(StatusCodes.Status502BadGateway, "No response from upstream service");
                }
                if (apiResponse.Data == null)
                {
                    TransactionLogger.LogToTextFile(null, "AIRTEL QR GENERATION ERROR: Response Data is null", true);
                    return StatusCode(StatusCodes.Status502BadGateway, "Empty response from upstream service");
                }
                
                // The signature is stripped before conversion, so the JSON returned to the caller
                // holds only the payload elements.
                string xmlData =Mode.AirtelNew.RemoveSignature(apiResponse.Data);
                string jRes = Mode.AirtelNew.ConvertXmlToJson(xmlData);

                return Ok(jRes);
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "AIRTEL QR GENERATION ERROR : " + ex.ToString(), true);
                return BadRequest(ModelState);
            }
        }
        public string plazaId { get; set; }
        /// <summary>
        /// Builds a ChkTxn request from the posted CheckStatus fields and signs it with
        /// XmlAutoSignIn. Success is reported only when the first status entry in the bank's reply
        /// is accepted; every other reply is still answered with 200 and Status 0.
        /// </summary>
        [HttpPost("tran-status")]
        public async Task<ActionResult<string>> TransactionStatus()
        {
            // This default object is what the caller receives in every case except an accepted
            // transaction, including the 400 sent from the catch block.
            UpiHelper.TranStatusResponse response = new UpiHelper.TranStatusResponse
            {
                Status = 0,
                Message = "Transaction Failed/Pending"
            };
            try
            {
                
                string? bankUrl = Request.Headers["BankUri"].FirstOrDefault();
                string body;
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }
                UpiHelper.CheckStatus model = Newtonsoft.Json.JsonConvert.DeserializeObject<UpiHelper.CheckStatus>(body);
                // Ids reuse TransactionId minus its first three characters: "ORD12345" gives msgId
                // "MSG12345" and txn ids "TXN12345". An id shorter than three characters makes
                // Substring throw, which ends in the catch block. Extra1, Extra2 and Extra3 carry
                // the org id, plaza id and lane id.
                OBTEROHelper.RootObject obj = new OBTEROHelper.RootObject
                {
                    Head = new OBTEROHelper.Head
                    {
                        msgId = "MSG" + model.TransactionId.Substring(3),
                        orgId = model.Extra1,
                        ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ver = "1.0"
                    },
                    Txn = new OBTEROHelper.Txn
                    {
                        id = "TXN" + model.TransactionId.Substring(3),
                        note = "",
                        orgTxnId = "",
                        refId = "",
                        refUrl = "",
                        ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        type = "ChkTxn",
                        TxnStatusReqList = new OBTEROHelper.TxnStatusReqList
                        {
                            StatusList = new List<OBTEROHelper.StatusList>
                            {
                                new OBTEROHelper.StatusList
                                {
                                    laneId = model.Extra3,
                                    plazaId = model.Extra2,
                                    ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                                    txnId = "TXN" + model.TransactionId.Substring(3),
                                    MID = model.TransactionId2,
                                    orderID = model.TransactionId,
                                    feSessionId = "",
                                    channel = ""
                                  
                                }
                            }
                        }
                    }
                };

                // The object is serialized to JSON and read back as ReqUPIChkTxn, so values carry
                // over only where property names match between the two models.
                var xmlData = Newtonsoft.Json.JsonConvert.SerializeObject(obj);
                OBTEROCheckTran.ReqUPIChkTxn model1 =
                  Newtonsoft.Json.JsonConvert.DeserializeObject<OBTEROCheckTran.ReqUPIChkTxn>(xmlData);
                if (model1 == null)
                {
                    return BadRequest("Invalid JSON payload");
                }

                string pfxPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "qos.tollgate.example.pfx");
                string pfxPassword = "<PFX_PASSWORD>";

                // Signing is synchronous, so it runs on a pool thread to keep the request thread
                // free.
                string xml = await Task.Run(() =>
                    XmlAutoSignIn.CreateSignedXml(model1, pfxPath, pfxPassword)
                );
                TransactionLogger.LogToTextFile(null, "AIRTEL TRANSACTION STATUS REQ XML: " + xml, true);
                var apiResponse = await ApiClient.ApiClient.PostJsonAsyncXml(bankUrl, xml);
                TransactionLogger.LogToTextFile(null, "AIRTEL TRANSACTION STATUS RESPONSE: " + apiResponse?.ToString(), true);
                // A null apiResponse throws here, and the request ends with 400 and Status 0.
                var data = Mode.AirtelQrResponse.DeserializeTranStatus(apiResponse.Data);
                var res = data?.Txn?.Resp?.TxnStatusReqList?.Status?.FirstOrDefault();
                // Both checks must pass, each trimmed and case-insensitive: ErrCode "000" and
                // Result "ACCEPTED". Missing nodes compare as null and leave Status at 0.
                if (string.Equals(res?.ErrCode?.Trim(), "000", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(res?.Result?.Trim(), "ACCEPTED", StringComparison.OrdinalIgnoreCase))
                    {
                        response.Status = 1;
                        response.Message = "Transaction successfull";
                        return Ok(response);
                    }
                }
                return Ok(response);
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "AIRTEL TRANSACTION  STATUS ERROR: " + ex.ToString(), true);
                return BadRequest(response);
            }
        }
        /// <summary>
        /// Builds the same request as TransactionStatus but reads Result from Txn.Resp directly
        /// rather than from the first status entry, and never checks ErrCode. Any missing node on
        /// that path throws, and the reply becomes 400 with Status 0.
        /// </summary>
        public async Task<ActionResult<string>> TransactionStatusOldNotInUse()
        {
            UpiHelper.TranStatusResponse response = new UpiHelper.TranStatusResponse
            {
                Status = 0,
                Message = "Transaction Failed/Pending"
            };
            try
            {
                string? bankUrl = Request.Headers["BankUri"].FirstOrDefault();
                string requestJson;
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    requestJson = await reader.ReadToEndAsync();
                }
                UpiHelper.CheckStatus checkStatus = Newtonsoft.Json.JsonConvert.DeserializeObject<UpiHelper.CheckStatus>(requestJson);
                string idSuffix = checkStatus.TransactionId.Substring(3);

                var statusItem = new OBTEROHelper.StatusList
                {
                    laneId = checkStatus.Extra3,
                    plazaId = checkStatus.Extra2,
                    ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    txnId = "TXN" + idSuffix,
                    MID = checkStatus.TransactionId2,
                    orderID = checkStatus.TransactionId,
                    feSessionId = "",
                    channel = ""
                };
                var request = new OBTEROHelper.RootObject
                {
                    Head = new OBTEROHelper.Head
                    {
                        msgId = "MSG" + idSuffix,
                        orgId = checkStatus.Extra1,
                        ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        ver = "1.0"
                    },
                    Txn = new OBTEROHelper.Txn
                    {
                        id = "TXN" + idSuffix,
                        note = "",
                        orgTxnId = "",
                        refId = "",
                        refUrl = "",
                        ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                        type = "ChkTxn",
                        TxnStatusReqList = new OBTEROHelper.TxnStatusReqList
                        {
                            StatusList = new List<OBTEROHelper.StatusList> { statusItem }
                        }
                    }
                };

                OBTEROCheckTran.ReqUPIChkTxn chkTxn = Newtonsoft.Json.JsonConvert.DeserializeObject<OBTEROCheckTran.ReqUPIChkTxn>(
                    Newtonsoft.Json.JsonConvert.SerializeObject(request));
                if (chkTxn == null)
                {
                    return BadRequest("Invalid JSON payload");
                }

                string certPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "qos.tollgate.example.pfx");
                string certPassword = "<PFX_PASSWORD>";
                string signedXml = await Task.Run(() => XmlAutoSignIn.CreateSignedXml(chkTxn, certPath, certPassword));
                TransactionLogger.LogToTextFile(null, "AIRTEL TRANSACTION STATUS REQ XML: " + signedXml, true);

                var bankResponse = await ApiClient.ApiClient.PostJsonAsyncXml(bankUrl, signedXml);
                TransactionLogger.LogToTextFile(null, "AIRTEL TRANSACTION STATUS RESPONSE: " + bankResponse?.ToString(), true);
                var statusResponse = Mode.AirtelQrResponse.DeserializeTranStatus(bankResponse.Data);
                if (statusResponse.Txn.Resp.Result.ToUpper().Trim() == "ACCEPTED")
                {
                    response.Status = 1;
                    response.Message = "Transaction successfull";
                    return Ok(response);
                }
                return Ok(response);
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "AIRTEL TRANSACTION  STATUS ERROR: " + ex.ToString(), true);
                return BadRequest(response);
            }
        }
        /// <summary>
        /// Receives the bank's signed payment-status XML. A blank body or a body without UPIDetail
        /// gives 400. Every other parsed body gives 200, whether or not a database row was updated.
        /// </summary>
        [HttpPost("payment-status")]
        public async Task<IActionResult> PaymentStatusWebhook()
        {
            try
            {
                // Buffering lets the body be rewound after reading, so later readers of
                // Request.Body still see it from the start.
                Request.EnableBuffering();
                string bodyXml;
                // The final true leaves Request.Body open when the reader is disposed.
                using (var bodyReader = new StreamReader(Request.Body, Encoding.UTF8, false, 1024, true))
                {
                    bodyXml = await bodyReader.ReadToEndAsync();
                    Request.Body.Position = 0;
                }


                if (string.IsNullOrWhiteSpace(bodyXml))
                    return BadRequest(new { error = "Empty webhook body" });
                TransactionLogger.LogToTextFile(null, "AIRTEL WEBHOOK RESPONSE " + bodyXml, true);

                string xmlData = Mode.AirtelNew.RemoveSignature(bodyXml);
                TransactionLogger.LogToTextFile(null, "AIRTEL WEBHOOK XML AFTER REMOVE SIGNATURE " + xmlData, true);

                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(AirtelNewModel.AirtelPaymentStatusResponse));


                using var reader = new StringReader(xmlData);
                var parsed = (AirtelNewModel.AirtelPaymentStatusResponse)serializer.Deserialize(reader);


                // Null-conditional access covers both a Resp element and a UPIDetail element that
                // are missing.
                if (parsed?.Resp?.UPIDetail == null)
                {
                    TransactionLogger.LogToTextFile(null, "AIRTEL WEBHOOK ERROR: UPIDetail null", true);
                    return BadRequest(new { error = "Invalid Airtel payment-status XML" });
                }
                // Only respCode "000" combined with UPIDetail code "0" and txnStatus SUCCESS
                // reaches the update. A null txnStatus throws on ToUpper, and the request ends
                // with 400.
                if (parsed.Resp.respCode == "000")
                {
                    if (parsed.Resp.UPIDetail.code == "0" && parsed.Resp.UPIDetail.txnStatus.ToUpper() == "SUCCESS")
                    {
                        string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // The outer test has already required code "0", so the stored code is
                        // always "00".
                        if (parsed.Resp.UPIDetail.code == "0" || parsed.Resp.UPIDetail.code == "000")
                        {
                            parsed.Resp.UPIDetail.code = "00";

                        }
                        // The callback's msgId is mapped back to the stored order id, for example
                        // "MSG12345" becomes "ORD12345". Replace changes every occurrence of
                        // "MSG", not only a prefix.
                        string qRReqId_temp = parsed.Head.msgId.Replace("MSG", "ORD");
                        // The four callback values pass through EscapeSql before concatenation.
                        // The timestamp is local server time formatted in this method.
                        string str = @"update merchanttransactions 
                set Callbackresponsedatetime='" + time + @"',
                    CallBackResCode='" + EscapeSql(parsed.Resp.UPIDetail.code) + @"',
                    CallBackResDesc='" + EscapeSql(parsed.Resp.UPIDetail.txnStatus) + @"',
                    CallBackTxnId='" + EscapeSql(parsed.Resp.UPIDetail.hdnOrderID) + @"'
                where QRReqId = '" + EscapeSql(qRReqId_temp) + @"'";
                        // The return value is only logged, so a zero-row update still gets 200.
                        var x = MySqlHelper.ExecuteIUQuery(str, 0);
                        TransactionLogger.LogToTextFile(null, $"temp qry ={str} , res ={x}", true);
                    }
                }
                
                return Ok(new { status = "OK" });
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "AIRTEL Error Webhook : " + ex.ToString(), true);
                return BadRequest(new { error = ex.Message });

            }
        }

        /// <summary>
        /// Null passes through unchanged, and concatenating it into the query adds nothing between
        /// the quotes.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : MySql.Data.MySqlClient.MySqlHelper.EscapeString(value);
        }

    }
}
