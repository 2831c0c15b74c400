/*
 * Accepts a POST with an order id, amount and lane id, asks PayTm to create a QR code, and always
 * answers in the same shape of Message, Status, Data and Error. A gateway reply whose parsed Body
 * is present counts as success. In that case the gateway's result code, status and message are
 * written to the transaction log as a Type 1 record, and then the raw gateway text is returned. An
 * empty amount, a reply without Body, or any exception gives 400 with Status "FAILED".
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;
using System.Drawing;
using Newtonsoft.Json.Linq;
using ValleBex.SqlLiteDB;
using System.Text.Json;
using Newtonsoft.Json;

namespace ValleBex.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class RequestQRCodeGenerate : ControllerBase
    {
        [HttpPost("generate-qr")]

        public async Task<IActionResult> GenerateQr([FromBody] GenerateQrRequest request)
        {
            try
            {
                // Only the amount is checked; orderId and laneId go to PayTm exactly as received,
                // null included.
                string orderId = request.OrderId;
                string amount = request.Amount;
                string laneId = request.LaneId;
                if (string.IsNullOrWhiteSpace(amount))
                {
                    return BadRequest(new
                    {
                        Message = "QR code generation failed",
                        Status = "FAILED",
                        Data = "",
                        Error = "Amount cannot be empty"
                    });
                }
                // The gateway answer arrives as raw JSON text and is kept so it can be returned
                // unchanged in Data.
                string responseString = await PayTm.CreateQrCodeAsync("1", laneId, orderId, amount);

                PaytmQrStatusResponse Res = Newtonsoft.Json.JsonConvert.DeserializeObject<PaytmQrStatusResponse>(responseString);

                // A reply without Body takes the FAILED branch; ResultInfo is read without a
                // check, so if it is absent the read throws and lands in the catch.
                if (Res?.Body != null)
                {
                    // The record takes the server's local time in "yyyy-MM-dd HH:mm:ss" form and a
                    // zero refund amount.
                    TransactionData txnData = new TransactionData()
                    {
                        TransactionId = "NA",
                        Amount = amount,
                        RefundAmount = "00.00",
                        OrderId = orderId,
                        RefId = "NA",
                        MID = PayTm.MID,
                        Type = 1,
                        ResultCode = Res.Body.ResultInfo.ResultCode,
                        ResultStatus = Res.Body.ResultInfo.ResultStatus,
                        resultMsg = Res.Body.ResultInfo.ResultMsg,
                        txnDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    };

                    TransactionLogger.LogToTextFile(txnData, "Other", false);

                    // Data carries the gateway's JSON as a string, so callers must parse it a
                    // second time.
                    return Ok(new
                    {
                        Message = "QR generated  successfully",
                        Status = "SUCCESS",
                        Data = responseString,
                        Error = ""
                    });
                }
                else
                {
                    return BadRequest(new
                    {
                        Message = "QR code generation failed",
                        Status = "FAILED",
                        Data = "",
                        Error = "QR code generation failed"

                    });

                }
            }
            catch (Exception ex)
            {
                // ex.ToString() sends the exception type, message and stack trace back to the
                // caller in Error.
                return BadRequest(new
                {
                    Message = "QR code generation failed",
                    Status = "FAILED",
                    Data = "",
                    Error = ex.ToString()

                });
            }
        }
    }
}
