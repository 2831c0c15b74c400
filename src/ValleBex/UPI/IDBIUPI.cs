/*
 * Acts as a gateway between callers and a bank's encrypted QR payment API. GenerateQr serializes
 * the caller's request, encrypts it with AES-GCM using a base64 "key|iv" pair from Config, posts
 * it to the URI in the BankUri header, decrypts the reply, and returns it with qrPath replaced by
 * base64 image data. TranStatus polls the same kind of endpoint for a transaction's state. The two
 * webhooks decrypt pushed callbacks. A successful status check and every decrypted callback write
 * the result code, message and bank reference into merchanttransactions, matched on QRReqId. The
 * YesAven header, or the choice of webhook route, selects which key pair is used, and the same key
 * and IV both encrypt requests and decrypt replies.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Org.BouncyCastle.Utilities;
using ValleBex.Controllers;
using ValleBex.SqlLiteDB;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static UpiHelper;

namespace ValleBex.UPI
{

    [Route("api/[controller]")]
    [ApiController]
    public class IDBIUPI : ControllerBase
    {
        /// <summary>
        /// Turns base64 text back into UTF-8 text; invalid base64 throws FormatException.
        /// </summary>
        public static string Decode(string base64String)
        {
            byte[] bytes = Convert.FromBase64String(base64String);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Doubles backslashes and doubles single quotes, e.g. O'Brien\x becomes O''Brien\\x. A
        /// null input stays null through ?., and string concatenation then writes it as empty text
        /// between the quotes.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }


        /// <summary>
        /// Any failure after the request arrives ends in a 400 with an empty body. This covers a
        /// header that cannot be parsed, a bad key, a failed bank call, a tag mismatch or a failed
        /// image download. The caller never sees the reason; it is only written to the text log.
        /// </summary>
        [HttpPost("generate-qr")]
        public async Task<ActionResult<string>> GenerateQr([FromBody] IDBIQrRequest qrRequest)
        {

            try
            {
                // FirstOrDefault gives null when the header is absent.
                string BankUri = Request.Headers["BankUri"].FirstOrDefault();
                string YesAven = Request.Headers["YesAven"].FirstOrDefault();
                // The Config value must contain "|". Without it keyIv[1] throws
                // IndexOutOfRangeException, which the catch turns into a 400.
                string[] keyIv = Config.KeyIv.Split("|");
                // Only the exact string "1" selects the alternate pair; an absent header or any
                // other value keeps the default pair.
                if (YesAven == "1")
                {
                    keyIv = Config.KeyIvYesAven.Split("|");
                }

                string keyText = keyIv[0].Trim();
                string ivText = keyIv[1].Trim();
                // The whole request object is the plaintext, and the same JSON is also logged
                // unencrypted on the next line.
                string reqData = JsonConvert.SerializeObject(qrRequest);

                TransactionLogger.LogToTextFile(null, "IDBI QR REQUEST : " + reqData + " BANK URI : " + BankUri, true);


                // AesEngine accepts only 16-, 24- or 32-byte keys; any other decoded length makes
                // gcm.Init throw.
                byte[] key = Convert.FromBase64String(keyText.Trim());
                byte[] iv = Convert.FromBase64String(ivText.Trim());

                string encrypted = AesGcmUtil.Encrypt(reqData, key, iv);

                // mid and custRef travel in clear beside the encrypted payload. The bank's reply
                // comes back in the same class, using its response property instead of req.
                var enreq = new EncryptedPaymentRequest
                {
                    mid = qrRequest.mid,
                    custRef = qrRequest.custRef,
                    req = encrypted
                };
                string bodyRequest = JsonConvert.SerializeObject(enreq);
                var response = await ApiClient.ApiClient.PostJsonAsync(BankUri, bodyRequest);
                string outresult = string.Empty;
                // A failed call or an empty body leaves outresult empty, which becomes the
                // BadRequest below.
                if (response.Status && !string.IsNullOrEmpty(response.Data))
                {
                    var enres = JsonConvert.DeserializeObject<EncryptedPaymentRequest>(response.Data);
                    // Decrypts the reply with the same key and IV used for the request; a wrong
                    // key or altered data fails the GCM tag check and throws.
                    string decrypted = AesGcmUtil.Decrypt(enres.response, key, iv);
                    var qrResponse = JsonConvert.DeserializeObject<QrResponse>(decrypted);

                    string qrImage = "";
              // With the alternate pair, the image is rendered locally from qrIntent; otherwise it
              // is downloaded from the URL the bank put in qrPath.
              if (YesAven == "1")
                    {
                        qrImage = UpiHelper.GenerateQrBase64New(qrResponse.qrIntent,8);
                    }
               else

                    {
                        qrImage = await GetImageBase64Async(qrResponse.qrPath);

                    }
                    // qrPath now carries base64 image bytes rather than a location, so callers
                    // read the image from this field.
                    qrResponse.qrPath = qrImage;
                    outresult = JsonConvert.SerializeObject(qrResponse);

                    TransactionLogger.LogToTextFile(null, "IDBI QR GENERATION RESPONSE : " + outresult, true);


                }

                if (string.IsNullOrEmpty(outresult))
                    return BadRequest();
                // The body is the already serialized JSON text.
                return Ok(outresult);

            }

            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "IDBI QR GENERATION error : " + ex.ToString(), true);
                return BadRequest();
            }

        }

        /// <summary>
        /// Always decrypts with Config.KeyIv, regardless of any header. Callbacks encrypted under
        /// the alternate pair belong on payment-status-max.
        /// </summary>
        [HttpPost("payment-status")]
        public IActionResult PaymentStatusWebhook()
        {
            try
            {
                string[] keyIv = Config.KeyIv.Split("|");
                string keyText = keyIv[0].Trim();
                string ivText = keyIv[1].Trim();
                string sqlcomm = "";
                string body = "";


                try
                {
                    // The body is read by hand because the action binds no parameter. A read error
                    // is logged and leaves body empty. JsonConvert then yields null for the empty
                    // text, and enres.response throws, producing the 400 below.
                    using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                    {
                        body = reader.ReadToEndAsync().Result;
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            TransactionLogger.LogToTextFile(null, "IDBI Payment Webhook Received:\n" + body, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TransactionLogger.LogToTextFile(null, "Error reading body: " + ex.Message, true);
               
                }
                sqlcomm = "select ClientId ,ClientSecretKey from mmerchant where MerchantID=1 limit 1";


                TransactionLogger.LogToTextFile(null, "IDBI CallBack Response : " + body, true);

                var enres = JsonConvert.DeserializeObject<EncryptedPaymentRequest>(body);



                byte[] key = Convert.FromBase64String(keyText.Trim());
                byte[] iv = Convert.FromBase64String(ivText.Trim());

                // Only the encrypted response field is used; the clear mid and custRef in the
                // envelope are ignored.
                string decrypted = AesGcmUtil.Decrypt(enres.response, key, iv);
                var cbResult = JsonConvert.DeserializeObject<CallBackResponse>(decrypted);


                // Written for every callback whatever respCode says, unlike TranStatus, which
                // writes only on "00000". The update's result is not checked, so a callback whose
                // custRef matches no row still gets the success reply.
                sqlcomm = "update merchanttransactions set CallBackResCode='" + SqlEscape(cbResult.respCode) + "' ,CallBackResDesc='" + SqlEscape(cbResult.respMessage) + "',CallBackTxnId='" + SqlEscape(cbResult.bankRefId) + "'\r\n                                   where QRReqId = '" + SqlEscape(cbResult.custRef) + "'";
                MySqlHelper.ExecuteIUQuery(sqlcomm, 0);

                // Echoes the raw, still encrypted body back to the sender.
                return Ok(new { Message = "Data received successfully", Status = "SUCCESS", Data = body });



            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "IDBI Webhook error " + ex.ToString(), true);
                return BadRequest(new { Message = "Error processing webhook", Status = "FAILED", Data = ex.Message });
            }
        }

        /// <summary>
        /// Same flow as PaymentStatusWebhook, but fixed to Config.KeyIvYesAven.
        /// </summary>
        [HttpPost("payment-status-max")]
        public IActionResult PaymentStatusWebhookMax()
        {
            try
            {

                string[] keyIv = Config.KeyIvYesAven.Split("|");
                string keyText = keyIv[0].Trim();
                string ivText = keyIv[1].Trim();
                string sqlcomm = "";
                string body = "";


                try
                {
                    using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                    {
                        body = reader.ReadToEndAsync().Result;
                        if (!string.IsNullOrWhiteSpace(body))
                        {
                            TransactionLogger.LogToTextFile(null, "YES MAXIMUX Payment Webhook Received:\n" + body, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TransactionLogger.LogToTextFile(null, "Error reading body: " + ex.Message, true);

                }

                sqlcomm = "select ClientId ,ClientSecretKey from mmerchant where MerchantID=1 limit 1";

                TransactionLogger.LogToTextFile(null, "YES MAXIMUX CallBack Response : " + body, true);

                var enres = JsonConvert.DeserializeObject<EncryptedPaymentRequest>(body);


                byte[] key = Convert.FromBase64String(keyText.Trim());
                byte[] iv = Convert.FromBase64String(ivText.Trim());

                string decrypted = AesGcmUtil.Decrypt(enres.response, key, iv);
                var cbResult = JsonConvert.DeserializeObject<CallBackResponse>(decrypted);

                sqlcomm = "update merchanttransactions set CallBackResCode='" + SqlEscape(cbResult.respCode) + "' ,CallBackResDesc='" + SqlEscape(cbResult.respMessage) + "',CallBackTxnId='" + SqlEscape(cbResult.bankRefId) + "'\r\n                                   where QRReqId = '" + SqlEscape(cbResult.custRef) + "'";
                MySqlHelper.ExecuteIUQuery(sqlcomm, 0);

                return Ok(new { Message = "Data received successfully", Status = "SUCCESS", Data = body });
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "yes payment-status-max error " + ex.ToString(), true);
                return BadRequest(new { Message = "Error processing webhook", Status = "FAILED", Data = ex.Message });
            }
        }
        // Data Holder

        public class PaymentTranStatusRequest
        {
            /// <summary>
            /// Property names serialize as written, so this casing (including bankrefID) is the
            /// JSON key set the bank receives.
            /// </summary>
            public string mid { get; set; }
            public string bankrefID { get; set; }
            public string custRef { get; set; }
            public string paymentId { get; set; }
        }
        /// <summary>
        /// Fees are kept as strings here, so they are passed through without numeric parsing,
        /// unlike CallBackResponse.
        /// </summary>
        public class PaymentTranStatusResponse
        {
            public string mid { get; set; }
            public string plazaId { get; set; }
            public string custRef { get; set; }
            public string paymentId { get; set; }
            public string bankRefId { get; set; }
            public string txnDateTime { get; set; }
            public string payStatus { get; set; }
            public string tollFee { get; set; }
            public string penFee { get; set; }
            public string totalFee { get; set; }
            public string respCode { get; set; }
            public string respMessage { get; set; }
            public string contactNo { get; set; }
            public string emailId { get; set; }
        }

        /// <summary>
        /// Starts from Status 0 with a failed/pending message. Only a decrypted respCode of "00000"
        /// turns it into success.
        /// </summary>
        [HttpPost("tran-status")]
        public async Task<ActionResult<string>> TranStatus()
        {
            UpiHelper.TranStatusResponse response = new UpiHelper.TranStatusResponse();
            response.Status = 0;
            response.Message = "Transaction Failed/Pending";
            try
            {

                string BankUri = Request.Headers["BankUri"].FirstOrDefault();
                string YesAven = Request.Headers["YesAven"].FirstOrDefault();
                string[] keyIv = Config.KeyIv.Split("|");
                if (YesAven == "1")
                {
                    keyIv = Config.KeyIvYesAven.Split("|");
                }
                string keyText = keyIv[0].Trim();
                string ivText = keyIv[1].Trim();

                string body = "";


                // An empty body or a failed bank call skips every return inside, falling through
                // to the BadRequest carrying the default response.
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    body = reader.ReadToEndAsync().Result;

                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        var checkStatus = JsonConvert.DeserializeObject<UpiHelper.CheckStatus>(body);

                        // Maps the caller's CheckStatus fields: Extra2 to mid, TransactionId2 to
                        // bankrefID, TransactionId to custRef, and Extra1 to paymentId.
                        var statusRequest = new PaymentTranStatusRequest
                        {
                            mid = checkStatus.Extra2,
                            bankrefID = checkStatus.TransactionId2,
                            custRef = checkStatus.TransactionId,
                            paymentId = checkStatus.Extra1
                        };

                        string statusReqData = JsonConvert.SerializeObject(statusRequest);
                        TransactionLogger.LogToTextFile(null, "IDBI/YES TRAN STATUS  REQUEST : " + statusReqData, true);




                        byte[] key = Convert.FromBase64String(keyText.Trim());
                        byte[] iv = Convert.FromBase64String(ivText.Trim());

                        string encrypted = AesGcmUtil.Encrypt(statusReqData, key, iv);

                        var enreq = new EncryptedPaymentRequest
                        {
                            mid = checkStatus.Extra2,
                            custRef = checkStatus.TransactionId,
                            req = encrypted
                        };
                        string bodyRequest = JsonConvert.SerializeObject(enreq);

                        var responseQR = await ApiClient.ApiClient.PostJsonAsync(BankUri, bodyRequest);
                        if (responseQR.Status && !string.IsNullOrEmpty(responseQR.Data))
                        {
                            var enres = JsonConvert.DeserializeObject<EncryptedPaymentRequest>(responseQR.Data);
                            string decrypted = AesGcmUtil.Decrypt(enres.response, key, iv);
                            var qrStatus = JsonConvert.DeserializeObject<PaymentTranStatusResponse>(decrypted);

                            TransactionLogger.LogToTextFile(null, "IDBI QR TRAN STATUS RESPONSE : " + decrypted, true);

                            // Only this code updates the database. Any other code leaves the row
                            // untouched and still answers 200 with Status 0.
                            if (qrStatus.respCode == "00000")
                            {

                                string sqlcomm = "update merchanttransactions set CallBackResCode='" + SqlEscape(qrStatus.respCode) + "' ,CallBackResDesc='" + SqlEscape(qrStatus.respMessage) + "',CallBackTxnId='" + SqlEscape(qrStatus.bankRefId) + "'\r\n                                   where QRReqId = '" + SqlEscape(qrStatus.custRef) + "'";
                                MySqlHelper.ExecuteIUQuery(sqlcomm, 0);

                                response.Status = 1;
                                response.Message = "Transaction Successful";

                                return Ok(response);
                            }

                            // For example, a payStatus of "PENDING" gives "Transaction PENDING",
                            // while an empty one gives "Transaction Failed/Pending".
                            if (string.IsNullOrEmpty(qrStatus.payStatus))
                            {
                                qrStatus.payStatus = "Failed/Pending";
                            }

                            response.Status = 0;
                            response.Message = "Transaction " + qrStatus.payStatus;
                            return Ok(response);
                        }
                    }
                }
                return BadRequest(response);
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "IDBI transtatus  error " + ex.ToString(), true);
                // Any exception replaces the default message, so callers can tell a check that
                // failed from a transaction that is pending.
                response.Message = "Check Status Failed";
                return BadRequest(response);
            }

        }
        /// <summary>
        /// A blank URL throws before any network call. A non-success HTTP status makes
        /// GetByteArrayAsync throw HttpRequestException. GenerateQr catches both.
        /// </summary>
        public static async Task<string> GetImageBase64Async(string imageUrl)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
                throw new ArgumentNullException(nameof(imageUrl));

            using (HttpClient client = new HttpClient())
            {
                byte[] imageBytes = await client.GetByteArrayAsync(imageUrl);
                return Convert.ToBase64String(imageBytes);
            }
        }
        /// <summary>
        /// AES-GCM with a 128-bit tag and no associated data. Ciphertext and tag travel together as
        /// one lowercase hex string.
        /// </summary>
        public static class AesGcmUtil
        {
            /// <summary>
            /// Reads two hex digits per byte and accepts either case, e.g. "0aFF" gives {0x0A,
            /// 0xFF}. With an odd length the final Substring(i, 2) runs past the end and throws.
            /// </summary>
            public static byte[] HexToBytes(string hex)
            {
                int len = hex.Length;
                byte[] bytes = new byte[len / 2];
                for (int i = 0; i < len; i += 2)
                    bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                return bytes;
            }


            /// <summary>
            /// Always lowercase with two digits per byte, e.g. {0x0A, 0xFF} gives "0aff", so it
            /// round-trips through HexToBytes.
            /// </summary>
            public static string BytesToHex(byte[] data)
            {
                var sb = new StringBuilder(data.Length * 2);
                foreach (var b in data)
                    sb.AppendFormat("{0:x2}", b);
                return sb.ToString();
            }
            /// <summary>
            /// The result is plaintext length plus 16 tag bytes, in hex. For example, 100 bytes of
            /// JSON give 116 bytes, which is 232 hex characters.
            /// </summary>
            public static string Encrypt(string plainText, byte[] key, byte[] iv)
            {
                var inputBytes = Encoding.UTF8.GetBytes(plainText);
                var cipherText = new byte[inputBytes.Length];
                var tag = new byte[16];

                var aeadParams = new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                    new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key),
                    128,
                    iv,
                    null
                );

                var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(
                    new Org.BouncyCastle.Crypto.Engines.AesEngine()
                );
                // true selects encryption; Decrypt passes false with the same parameters.
                gcm.Init(true, aeadParams);

                // For encryption, GetOutputSize includes room for the 16-byte tag, so nothing is
                // lost when DoFinal appends it.
                var output = new byte[gcm.GetOutputSize(inputBytes.Length)];
                var len = gcm.ProcessBytes(inputBytes, 0, inputBytes.Length, output, 0);
                // DoFinal flushes the remaining ciphertext and appends the tag after it at offset
                // len.
                gcm.DoFinal(output, len);

                // Output: ciphertext || tag
                return BytesToHex(output); // Hex output
            }

            /// <summary>
            /// The input must end with the 16-byte tag that Encrypt appends. The tag is checked in
            /// DoFinal, and a mismatch throws InvalidCipherTextException, so no plaintext is
            /// returned for a wrong key or altered data.
            /// </summary>
            public static string Decrypt(string hexCipherWithTag, byte[] key, byte[] iv)
            {
                var encryptedWithTag = HexToBytes(hexCipherWithTag);

                var aeadParams = new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                    new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key),
                    128,
                    iv,
                    null
                );

                var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(
                    new Org.BouncyCastle.Crypto.Engines.AesEngine()
                );
                gcm.Init(false, aeadParams);

                // For decryption, GetOutputSize is the input length minus the 16 tag bytes. The
                // buffer is therefore exactly the plaintext size, and no trailing zero bytes reach
                // the string.
                var output = new byte[gcm.GetOutputSize(encryptedWithTag.Length)];
                var len = gcm.ProcessBytes(encryptedWithTag, 0, encryptedWithTag.Length, output, 0);
                gcm.DoFinal(output, len);

                return Encoding.UTF8.GetString(output);
            }

        }



        /// <summary>
        /// Serves both directions: outgoing envelopes fill req, and incoming replies and callbacks
        /// fill response. With Newtonsoft's default settings the unused property is still written
        /// out as null.
        /// </summary>
        public class EncryptedPaymentRequest
        {
            public string mid { get; set; }
            public string custRef { get; set; }
            public string req { get; set; }
            public string response { get; set; }
        }


        /// <summary>
        /// Serialized whole as the plaintext of the encrypted req, so these property names are the
        /// JSON keys the bank decodes.
        /// </summary>
        public class IDBIQrRequest
        {
            public string mid { get; set; }
            public string plazaId { get; set; }
            public string custRef { get; set; }
            public string amt { get; set; }
            public string payDate { get; set; }
            public string email { get; set; }
            public string mob { get; set; }
            public string cbUrl { get; set; }
            public string mvc { get; set; }
            public string avc { get; set; }
            public string vehNo { get; set; }
            public string tollFee { get; set; }
            public string penFee { get; set; }
            public string mName { get; set; }
            public string txnType { get; set; }
            public string overloadFee { get; set; }
        }

        /// <summary>
        /// The fee fields are non-nullable decimals. A non-numeric or null value in the decrypted
        /// JSON makes deserialization throw, which GenerateQr turns into a 400. A missing field
        /// stays 0.
        /// </summary>
        public class QrResponse
        {
            public string qr { get; set; }
            public string vehClass { get; set; }
            public string mid { get; set; }
            public decimal tollFee { get; set; }
            public string paymentUrl { get; set; }
            public string bankrefID { get; set; }
            public decimal penFee { get; set; }
            public string message { get; set; }
            public string txnDateTime { get; set; }
            public string token { get; set; }
            public string plazaId { get; set; }
            public string vehNo { get; set; }
            public decimal totalFee { get; set; }
            public string paymentId { get; set; }
            public string qrPath { get; set; }
            public string custRef { get; set; }
            public string mName { get; set; }
            public string qrIntent { get; set; }
            public string payStatus { get; set; }
            public string status { get; set; }
        }


        /// <summary>
        /// As in QrResponse, a fee that cannot be read as a decimal throws during deserialization,
        /// and the webhook then answers 400 without updating the row.
        /// </summary>
        public class CallBackResponse
        {
            public string mid { get; set; }
            public string plazaId { get; set; }
            public string custRef { get; set; }
            public string bankRefId { get; set; }
            public string paymentId { get; set; }
            public string txnDateTime { get; set; }
            public string payStatus { get; set; }
            public decimal tollFee { get; set; }
            public decimal penFee { get; set; }
            public decimal totalFee { get; set; }
            public string respCode { get; set; }
            public string respMessage { get; set; }
            public string contactNo { get; set; }
            public string emailId { get; set; }
        }



    }
}
