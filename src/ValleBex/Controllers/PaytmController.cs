/*
 * Exposes POST endpoints under the controller route that forward payment actions to the PayTm
 * helper methods, parse the returned JSON into response models, copy chosen fields into a
 * TransactionData record and pass it to TransactionLogger.LogToTextFile. Each action echoes the
 * raw gateway body back as Data in a shared Message/Status/Data/Error shape. Two callback
 * endpoints log what they receive without building a record. Actions share no state, so they can
 * be called in any order. LinkPaytm builds its own signed request: it signs the serialized body,
 * attaches the signature in a head block, reads the target URL from a database query and posts
 * with HttpWebRequest.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;



namespace ValleBex.Controllers
{
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so every
    /// action below is reached under /Paytm.
    /// </summary>
    [Route("[controller]")]
    [ApiController]
    public class PaytmController : ControllerBase
    {

        [HttpPost("webhook")]
        public IActionResult Receive([FromBody] object payload)
        {
            try
            {           
                // A null record plus the true flag logs free text instead of a transaction, and a
                // null payload interpolates as an empty string; only a logging exception produces
                // the 400 below.
                TransactionLogger.LogToTextFile(null, $"Webhook received: {payload?.ToString()}", true);
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "not received", error = ex.Message });
            }

            return Ok(new { status = "received" });
        }




        [HttpPost("generate-qr")]
        public async Task<IActionResult> GenerateQr([FromBody] GenerateQrRequest request)
        {
            try
            {
                string orderId = request.OrderId;
                string amount = request.Amount;
                string laneId = request.LaneId;

                // Only Amount is checked; OrderId and LaneId go to the gateway call unvalidated,
                // and whitespace such as " " counts as empty.
                if (string.IsNullOrWhiteSpace(amount))
                {
                    return BadRequest(new { Message = "QR code generation failed", Status = "FAILED", Data = "", Error = "Amount cannot be empty" });
                }

                string body = await PayTm.CreateQrCodeAsync("1", laneId, orderId, amount);


                // If the body is missing or lacks a Body element, the check below sends the FAILED
                // response; if Body exists without ResultInfo, the reads in the initializer throw
                // and the catch returns 400.
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<PaytmQrStatusResponse>(body);

                if (result?.Body != null)
                {
                    // Server local time in 24-hour form, since no gateway transaction date exists
                    // yet at QR creation.
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    // Type 1 marks QR-creation records; TransactionId and RefId are "NA" because
                    // no payment has happened yet.
                    TransactionData transaction = new TransactionData()
                    {
                        TransactionId = "NA",
                        Amount = amount,
                        RefundAmount = "00.00",
                        OrderId = orderId,
                        RefId = "NA",
                        MID = PayTm.MID,
                        Type = 1,
                        ResultCode = result.Body.ResultInfo.ResultCode,
                        ResultStatus = result.Body.ResultInfo.ResultStatus,
                        resultMsg = result.Body.ResultInfo.ResultMsg,
                        txnDate = timestamp
                    };



                    TransactionLogger.LogToTextFile(transaction, "Other");

                    // Data holds the unparsed gateway string, so callers must parse it themselves.
                    return Ok(new { Message = "QR generated  successfully", Status = "SUCCESS", Data = body, Error = "" });
                }

                return BadRequest(new { Message = "QR code generation failed", Status = "FAILED", Data = "", Error = "QR code generation failed" });
            }
            catch (Exception ex)
            {
                // ex.ToString() returns the full exception text, stack trace included, to the
                // caller.
                return BadRequest(new { Message = "QR code generation failed", Status = "FAILED", Data = "", Error = ex.ToString() });
            }
        }




        [HttpPost("check-transaction-status")]
        public async Task<IActionResult> CheckTransactionStatus([FromBody] GenerateQrRequest request)
        {
            try
            {
                string orderId = request.OrderId;
                string amount = request.Amount;
                string laneId = request.LaneId;


                // Only LaneId and OrderId reach the status call; Amount is read from the request
                // but not sent.
                string body = await PayTm.CheckOrderStatusAsync("1", laneId, orderId);

              
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<PaytmStatusResponse>(body);

                // Every field uses null-conditional access, so an empty or unexpected body still
                // yields a Type 2 record: text fields fall back to "NA" or "00.00", while the
                // three ResultInfo fields stay null.
                TransactionData transaction = new TransactionData()
                {
                    TransactionId = result?.Body?.TxnId ?? "NA",
                    Amount = result?.Body?.TxnAmount ?? "00.00",
                    RefundAmount = "00.00",
                    OrderId = result?.Body?.OrderId ?? "NA",
                    RefId = "NA",
                    MID = "NA",
                    Type = 2,
                    ResultCode = result?.Body?.ResultInfo?.ResultCode ,
                    ResultStatus = result?.Body?.ResultInfo?.ResultStatus,
                    resultMsg = result?.Body?.ResultInfo?.ResultMsg,
                    txnDate = result?.Body?.TxnDate ?? "NA"
                };



                TransactionLogger.LogToTextFile(transaction, "Other");

                // Returns SUCCESS whenever the call and parse succeed, even if the gateway's
                // ResultStatus reports a failed or pending transaction.
                return Ok(new { Message = "Successfully get transaction status", Status = "SUCCESS", Data = body, Error = "" });

            }

            catch (Exception ex)
            {
                return BadRequest(new { Message = "Error fetching transaction status", Status = "FAILED", Data = "", Error = ex.ToString() });
            }


        }




        [HttpPost("initiate-refund")]
        public async Task<IActionResult> InitiateRefund([FromBody] TransactionData transaction)
        {
            try
            {
                // The caller's TransactionData is sent to the gateway and is then updated in place
                // from the response, so the logged record mixes request and response values.
                string body = await PayTm.InitiateRefundAsync(transaction);

                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<RefundResponse>(body);

                // Body and ResultInfo are read without null checks, so a response without them
                // throws and the catch returns 400.
                transaction.Type = 3;
                transaction.RefId = result.Body.RefId;
                transaction.RefundId = result.Body.RefundId;
                transaction.RefundAmount = result.Body.RefundAmount;
                transaction.ResultCode = result.Body.ResultInfo.ResultCode;
                transaction.ResultStatus = result.Body.ResultInfo.ResultStatus;
                transaction.resultMsg = result.Body.ResultInfo.ResultMsg;



                TransactionLogger.LogToTextFile(transaction, "Other");

                return Ok(new { Message = "Successfully initiate refund", Status = "SUCCESS", Data = body, Error = "" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = "Error initiating refund", Status = "FAILED", Data = "", Error = ex.ToString() });
            }
        }




        [HttpPost("refund-status")]
        public async Task<IActionResult> GetRefundStatus([FromBody] TransactionData transaction)
        {
            try
            {
                string body = await PayTm.CheckRefundStatusAsync(transaction);

                var refundResult = Newtonsoft.Json.JsonConvert.DeserializeObject<RefundStatusResponse>(body);
                var refundBody = refundResult?.Body;
                var resultInfo = refundBody?.ResultInfo;
                var refundDetailList = refundBody?.RefundDetailInfoList;


                // Type 4 marks refund-status records; missing values fall back to "N/A" and
                // "0.00", unlike the "NA" and "00.00" used by the other actions.
                transaction.Type = 4;
                transaction.TransactionId = refundBody?.TxnId ?? "N/A";
                transaction.MID = refundBody?.MID ?? "N/A";
                transaction.RefId = refundBody?.RefId ?? "N/A";
                transaction.RefundId = refundBody?.RefundId ?? "N/A";
                transaction.RefundAmount = refundBody?.RefundAmount ?? "0.00";
                transaction.ResultCode = resultInfo?.ResultCode ?? "N/A";
                transaction.ResultStatus = resultInfo?.ResultStatus ?? "N/A";
                transaction.resultMsg = resultInfo?.ResultMsg ?? "N/A";
                transaction.AcceptRefundStatus = refundBody?.AcceptRefundStatus ?? "N/A";
                transaction.TotalRefundAmount = refundBody?.TotalRefundAmount ?? "0.00";
                // Only the first refund detail entry is kept; an empty or absent list yields
                // "N/A".
                transaction.UserCreditExpectedDate = refundDetailList?.FirstOrDefault()?.UserCreditExpectedDate ?? "N/A";
                transaction.userCreditInitiateStatus = refundBody?.UserCreditInitiateStatus ?? "N/A";

                TransactionLogger.LogToTextFile(transaction, "Other");

                return Ok(new { Message = "Successfully get refund-status", Status = "SUCCESS", Data = body, Error = "" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { Message = "Error checking refund status", Status = "FAILED", Data = "", Error = ex.ToString() });
            }
        }




        [HttpPost("payment-status")]
        public IActionResult PaymentStatusWebhook()
        {
            try
            {
                // Reads a form-encoded post, and Request.Form throws for other content types,
                // which the catch turns into 400; a key sent twice, such as a=x and a=y, becomes
                // "x,y" through StringValues.ToString.
                Dictionary<string, string> formFields = Request.Form.ToDictionary(x => x.Key, x => x.Value.ToString());


                // Flattens the form into a JSON object string so it can be logged as one text
                // entry.
                string formData = System.Text.Json.JsonSerializer.Serialize(formFields);


                TransactionLogger.LogToTextFile(null, formData, true);

                return Ok(new
                {
                    Message = "Webhook received successfully",
                    Status = "SUCCESS",
                    Data = formFields
                });
            }
            catch (Exception ex)
            {

                // The full exception is logged, but only its Message is returned to the sender.
                TransactionLogger.LogToTextFile(null, ex.ToString(), true);
                return BadRequest(new
                {
                    Message = "Error processing webhook",
                    Status = "FAILED",
                    Data = ex.Message
                });
            }
        }




        [HttpPost("link-paytm")]
        public IActionResult LinkPaytm()
        {
            // Declared outside the try so the catch can return whatever was read; it stays empty
            // when the failure comes before the response is read.
            string response = "";
            try
            {
                Dictionary<string, string> body = new Dictionary<string, string>()
                {
                    { "mid","YOUR_MERCHANT_ID" },
                    { "linkType", "GENERIC" },
                    { "linkDescription", "Test Payment" },
                    { "linkName", "Test" },
                    { "statusCallbackUrl", "https://payments.example/api/paytm/payment-status" }
                };

                var head = new Dictionary<string, string> { { "tokenType", "AES" } };
                // The signature covers only the serialized body; the same unchanged dictionary is
                // serialized again inside requestBody, so the signed text matches the body that is
                // sent.
                string signature = Paytm.Checksum.generateSignature(Newtonsoft.Json.JsonConvert.SerializeObject(body), "YOUR_MERCHANT_KEY");
                head.Add("signature", signature);

                // Wraps the payload as {"body": ..., "head": ...}, with the signature carried in
                // head.
                var requestBody = new Dictionary<string, Dictionary<string, string>> { { "body", body }, { "head", head } };
                string post_data = Newtonsoft.Json.JsonConvert.SerializeObject(requestBody);

                // Takes the first cell of the first row, so an empty result throws and leads to
                // the FAILED response.
                string url = SqlLiteDB.MySqlHelper.GetDataTableByQuery("Select APIPath from fastagapiconfig where APIID In (5) and MerchantID=1 and Active=1;").Rows[0][0].ToString();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.ContentLength = post_data.Length;
                // Disposing the writer flushes and closes the request stream, which must happen
                // before GetResponse is called.
                using (StreamWriter requestWriter = new StreamWriter(request.GetRequestStream()))
                {
                    requestWriter.Write(post_data);
                }
                // GetResponse throws WebException on an error HTTP status, so gateway rejections
                // also end in the catch.
                using (StreamReader responseReader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    response = responseReader.ReadToEnd();
                    Console.WriteLine("Create Link Response: " + response);
                }


                return Ok(new
                {
                    Message = "Webhook link successfully",
                    Status = "SUCCESS",
                    Data = response


                });

            }
            catch

            {
                // The bare catch discards the exception, so the response gives no error detail
                // beyond any text already read.
                return BadRequest(new
                {
                    Message = "Webhook link failed",
                    Status = "FAILED",
                    Data = response
                });
            }

        }

    }
}
