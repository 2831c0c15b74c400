/*
 * Sends signed JSON requests to the Paytm APIs for UPI QR creation, order status, refund
 * initiation and refund status, and turns result codes into readable text. Each request method
 * builds a body dictionary, signs its JSON with Paytm.Checksum.generateSignature using the shared
 * KEY, wraps body and head into one object, and posts it. The endpoint URL comes from the
 * fastagapiconfig table by APIID: 1 for both QR methods, 2 for order status, 3 for refund
 * initiation and 4 for refund status. MID and KEY are static fields split from one config value
 * when the class is first used. The four string-returning request methods hand back either the raw
 * response JSON or a text starting with "Error: ".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Paytm;
using System.Text.Json;
using System.ComponentModel;

namespace ValleBex.Controllers
{
    public class PayTm
    { 
        /// <summary>
        /// MidKey must hold the merchant id and key as "mid|key". Both fields are read once in the
        /// static initializer, so a value without a '|' makes the initializer throw and leaves the
        /// class unusable. A later change to Config.MidKey is not picked up by these fields.
        /// </summary>
        public static string MID = ValleBex.SqlLiteDB.Config.MidKey.Split("|")[0];
        public static string KEY = ValleBex.SqlLiteDB.Config.MidKey.Split("|")[1];

        /// <summary>
        /// Numbering starts at TXN_SUCCESS = 1, so default(OrderStatus) is 0, which matches no
        /// member. GetResponseTransactionStatus returns only named members and falls back to
        /// UNKNOWN.
        /// </summary>
        public enum OrderStatus
        {
            TXN_SUCCESS = 1,
            TXN_FAILURE,
            PENDING,
            NO_RECORD_FOUND,
            UNKNOWN
        }

        /// <summary>
        /// Member names are the codes themselves, and GetQrResponseDescription looks them up by
        /// name to read each Description text. Values are implicit, so QR_0001 is 0 and the rest
        /// count up in declaration order; inserting a member shifts every later number.
        /// </summary>
        public enum PaytmQrResponseCode
        {
            [Description("SUCCESS")]
            QR_0001,
            [Description("Error while encrypting JSON string")]
            QR_1001,
            [Description("Empty MID and MerchantGuid")]
            QR_1002,
            [Description("Empty Industry Type")]
            QR_1003,
            [Description("Empty Order Id")]
            QR_1004,
            [Description("Invalid Amount")]
            QR_1005,
            [Description("Empty Product Id")]
            QR_1006,
            [Description("Invalid Expiry Date")]
            QR_1007,
            [Description("Empty Product Details")]
            QR_1008,
            [Description("Empty Product Type")]
            QR_1009,
            [Description("Empty Inventory Count")]
            QR_1010,
            [Description("Invalid Request Type")]
            QR_1011,
            [Description("Invalid Request Type, Id is specified only for Product and Order QR codes")]
            QR_1012,
            [Description("Error while parsing date")]
            QR_1013,
            [Description("Start Date cannot be after Till Date")]
            QR_1014,
            [Description("Both id and date range cannot be null")]
            QR_1015,
            [Description("QR Code not found")]
            QR_1016,
            [Description("Empty id for searching QR Code")]
            QR_1017,
            [Description("Expiry date should be in the future")]
            QR_1018,
            [Description("Data already exist with this posid and mid")]
            QR_1019,
            [Description("Data already exist for this Merchant with same Id")]
            QR_1020,
            [Description("Data already exist with this orderId and mid")]
            QR_1021,
            [Description("Data already exist with this productId and mid")]
            QR_1022,
            [Description("Unable to find Merchant")]
            QR_1023,
            [Description("Not authorized to view QR Code")]
            QR_1024,
            [Description("Invalid update request")]
            QR_1025,
            [Description("Merchant key not found")]
            QR_1026,
            [Description("Empty Order Details")]
            QR_1027,
            [Description("Error Occurred while generating QRCode")]
            QR_1028,
            [Description("Unable to perform database operation, txn rollbacked")]
            QR_1029,
            [Description("Merchant guid and mid given in the request do not belong to same merchant")] 
            QR_1030,
            [Description("Deeplink should be present in request")]
            QR_1031,
            [Description("Empty merchant handle")]
            QR_1032,
            [Description("A QR Code with same order id already exists")]
            QR_1033,
            [Description("A QR Code with same order id already exists")]
            QR_1034,
            [Description("Oops, something went wrong!")]
            GE_0001,
            [Description("We could not get the requested details. Please try again.")]
            GE_0003,
            [Description("We could not get the requested details. Please try again.")]
            GE_1010,
            [Description("Merchant does not exists")]
            GE_1043,
            [Description("Blank request received")]
            DQR_0001,
            [Description("Field mid can not be blank")]
            DQR_0002,
            [Description("Field displayName can not be blank")]
            DQR_0003,
            [Description("Merchant's VPA-address not found")]
            DQR_0004,
            [Description("Could not generate UPI-handle")]
            DQR_0005,
            [Description("Request param changed with repeated order id")]
            DQR_0006,
            [Description("UPI Paymode is not enabled on Merchant")]
            DQR_0007,
            [Description("Invalid/Blank type of QrCode")]
            DQR_0021,
            [Description("Error occured while generating order")]
            DQRO_0001

        }

        /// <summary>
        /// Posts the same UPI QR request as CreateQrCodeAsync but through HttpWebRequest, and
        /// reports only whether it worked. It returns true once the response parses as JSON with a
        /// body.image property. It returns false on any exception, including a non-success HTTP
        /// status (GetResponseAsync throws WebException), a missing config row, a bad Amount or a
        /// missing property. The image value is not returned, and failures are written to the
        /// console only.
        /// </summary>
        public static async Task<bool> OGenQrCodeAsync(string MerchantId, string LaneId, string OrderId, string Amount)
        {
            try
            {
                // Amount is re-formatted to two decimals with an invariant dot, e.g. "150" becomes
                // "150.00" and "12.5" becomes "12.50". double.Parse also reads the input with the
                // invariant dot.
                var body = new Dictionary<string, string>
                {
                    { "mid", PayTm.MID },
                    { "orderId", OrderId },
                    { "amount", double.Parse(Amount, CultureInfo.InvariantCulture).ToString("F2", CultureInfo.InvariantCulture) },
                    { "businessType", "UPI_QR_CODE" },
                    { "posId", "L_" + LaneId }
                };
                // The signature covers exactly the JSON text of body. requestData later serializes
                // the same unchanged dictionary again, so the nested text the server receives
                // matches what was signed. Changing body after this line invalidates the
                // signature.
                string Checksum = Paytm.Checksum.generateSignature(JsonConvert.SerializeObject(body), PayTm.KEY);
                // clientId and version are sent only by the two QR methods; the status and refund
                // heads carry the signature alone.
                var head = new Dictionary<string, string>
                {
                    { "clientId", "C11" },
                    { "version", "V1" },
                    { "signature", Checksum }
                };
                // The posted JSON has the shape {"body":{...},"head":{...}}. Only the inner body
                // is signed, so head entries can change without re-signing.
                var requestData = new Dictionary<string, object>
                {
                    { "body", body },
                    { "head", head }
                };
                string postData = JsonConvert.SerializeObject(requestData);

                // The URL is taken from the first row for APIID 1. If no row matches, Rows[0]
                // throws, which here lands in the catch and returns false.
                DataTable dt = SqlLiteDB.MySqlHelper.GetDataTableByQuery("Select APIPath from fastagapiconfig where APIID In (1) and MerchantID=1 and Active=1;");
                string url = dt.Rows[0][0].ToString();

                var httpRequest = (HttpWebRequest)WebRequest.Create(url);
                httpRequest.Method = "POST";
                httpRequest.ContentType = "application/json";
                using (var requestStream = new StreamWriter(await httpRequest.GetRequestStreamAsync()))
                {
                    await requestStream.WriteAsync(postData);
                }
                using (var response = await httpRequest.GetResponseAsync())
                using (var responseReader = new StreamReader(response.GetResponseStream()))
                {
                    var responseData = await responseReader.ReadToEndAsync();
                    using var jsonData = JsonDocument.Parse(responseData);
                    // GetProperty throws KeyNotFoundException when body or image is absent, for
                    // example in an error response. Reaching the return therefore means the field
                    // was present.
                    var base64Image = jsonData.RootElement
                        .GetProperty("body")
                        .GetProperty("image")
                        .GetString();

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("QR Code generation failed: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Sends the same request as OGenQrCodeAsync, but via HttpClient, and returns the raw
        /// response JSON on success. Amount parsing and the config lookup run before the try. A
        /// non-numeric Amount or no active row for APIID 1 therefore throws to the caller instead
        /// of becoming an "Error: " string.
        /// </summary>
        public static async Task<string> CreateQrCodeAsync(string MerchantId, string LaneId, string OrderId, string Amount)
        {
            var body = new Dictionary<string, string>
                {
                    { "mid", PayTm.MID },
                    { "orderId", OrderId },
                    { "amount", double.Parse(Amount, CultureInfo.InvariantCulture).ToString("F2", CultureInfo.InvariantCulture) },
                    { "businessType", "UPI_QR_CODE" },
                    { "posId", "L_" + LaneId }
                };

            var jsonBody = JsonConvert.SerializeObject(body);

            string Checksum = Paytm.Checksum.generateSignature(jsonBody, PayTm.KEY);

            var head = new Dictionary<string, string>
                {
                    { "clientId", "C11" },
                    { "version", "V1" },
                    { "signature", Checksum }
                };

            var requestData = new Dictionary<string, object>
                {
                    { "body", body },
                    { "head", head }
                };

            string json = JsonConvert.SerializeObject(requestData);

            DataTable dt = SqlLiteDB.MySqlHelper.GetDataTableByQuery("Select APIPath from fastagapiconfig where APIID In (1) and MerchantID=1 and Active=1;");

            string url = dt.Rows[0][0].ToString();

            using (var httpClient = new HttpClient())
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    var response = await httpClient.PostAsync(url, content);

                    // A non-2xx status throws HttpRequestException here, so only successful bodies
                    // are logged and returned. On failure the caller gets "Error: " plus the
                    // exception message.
                    response.EnsureSuccessStatusCode();

                    var resultJson = await response.Content.ReadAsStringAsync();

                    // The event log entry puts the lane, URL and full request JSON next to the
                    // response, so one entry ties a response to its request.
                    SqlLiteDB.Common.WriteEventLog("QR Code Creation Response: = " + resultJson + ", LaneId=" + LaneId +", URL=" + url + ", jsonBody=" + jsonBody,"PayTMAPI");

                    Console.WriteLine("QR Code Creation Response:\n" + resultJson);

                    return resultJson;

                }
                catch (HttpRequestException ex)
                {
                    SqlLiteDB.Common.WriteErrorLog("QR Code Creation Error: = " + ex.ToString() + ", LaneId=" + LaneId + ", URL=" + url + ", jsonBody=" + jsonBody, "PayTMAPI");
                    return "Error: " + ex.Message;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as an HttpClient timeout (TaskCanceledException), is
                    // logged and returned in the same "Error: " form.
                    SqlLiteDB.Common.WriteErrorLog("QR Code Creation Error: = " + ex.ToString() + ", LaneId=" + LaneId + ", URL=" + url + ", jsonBody=" + jsonBody, "PayTMAPI");
                    return "Error: " + ex.Message;
                }
            }
        }
        
        /// <summary>
        /// Requests the status of one order at the APIID 2 endpoint, with a body of only mid and
        /// orderId, signed the same way. It returns the raw JSON, or an "Error: " string for HTTP
        /// and network failures. A missing config row still throws, because the lookup runs before
        /// the try.
        /// </summary>
        public static async Task<string> CheckOrderStatusAsync(string MerchantId, string LaneId, string orderid)
        {

            var body = new Dictionary<string, string>
                {
                    { "mid", PayTm.MID },
                    { "orderId", orderid }
                };
            string Checksum = Paytm.Checksum.generateSignature(JsonConvert.SerializeObject(body), PayTm.KEY);
            // Unlike the QR heads, this head holds only the signature.
            var head = new Dictionary<string, string>
                {
                    { "signature", Checksum }
                };
            var requestData = new Dictionary<string, object>
                {
                    { "body", body },
                    { "head", head }
                };

            var json = JsonConvert.SerializeObject(requestData);

            DataTable dt = SqlLiteDB.MySqlHelper.GetDataTableByQuery("Select APIPath from fastagapiconfig where APIID In (2) and MerchantID=1 and Active=1;");

            string url = dt.Rows[0][0].ToString();

            using (var httpClient = new HttpClient())
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    var response = await httpClient.PostAsync(url, content);

                    response.EnsureSuccessStatusCode();

                    var resultJson = await response.Content.ReadAsStringAsync();

                    SqlLiteDB.Common.WriteEventLog("Transaction Status Response: = " + resultJson + ", LaneId=" + LaneId + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return resultJson; // Do not wrap inside any object
                }
                catch (HttpRequestException ex)
                {
                    SqlLiteDB.Common.WriteErrorLog("Transaction Status Error: = " + ex.ToString() + ", LaneId=" + LaneId + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return "Error: " + ex.Message;
                }
                catch (Exception ex)
                {
                    SqlLiteDB.Common.WriteErrorLog("Transaction Status Error: = " + ex.ToString() + ", LaneId=" + LaneId + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return "Error: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Starts a refund for transactionData.OrderId and TransactionId at the APIID 3 endpoint.
        /// RefundAmount must be an invariant-culture number; a null or malformed value throws
        /// before any request is made. The amount is sent with two decimals, as in the QR methods.
        /// </summary>
        public static async Task<string> InitiateRefundAsync(TransactionData transactionData)
        {

            // refId is "REFUNDID_" plus DateTime.Now.Ticks modulo 10^9. For example, Ticks
            // 638000000123456789 gives REFUNDID_123456789. With 100 ns ticks, the suffix repeats
            // every 100 seconds. The value is not written back to transactionData.RefId, which
            // CheckRefundStatusAsync reads.
            var body = new Dictionary<string, string>
            {
                { "mid", PayTm.MID },
                { "txnType", "REFUND" },
                { "orderId", transactionData.OrderId },
                { "txnId", transactionData.TransactionId },
                { "refId", string.Format("REFUNDID_{0}", DateTime.Now.Ticks % 1000000000) },
                { "refundAmount", double.Parse(transactionData.RefundAmount, CultureInfo.InvariantCulture).ToString("F2", CultureInfo.InvariantCulture) }
            };

            // Generate checksum from stringified body
            string Checksum = Paytm.Checksum.generateSignature(JsonConvert.SerializeObject(body), PayTm.KEY);

            var head = new Dictionary<string, string>
            {
                { "signature", Checksum }
            };

            var requestData = new Dictionary<string, object>
            {
                { "body", body },
                { "head", head }
            };

            var json = JsonConvert.SerializeObject(requestData);

            DataTable dt = SqlLiteDB.MySqlHelper.GetDataTableByQuery("Select APIPath from fastagapiconfig where APIID In (3) and MerchantID=1 and Active=1;");

            string url = dt.Rows[0][0].ToString();

            using (var httpClient = new HttpClient())
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    var response = await httpClient.PostAsync(url, content);

                    response.EnsureSuccessStatusCode();

                    var resultJson = await response.Content.ReadAsStringAsync();

                    SqlLiteDB.Common.WriteEventLog("Initiate Refund Response: = " + resultJson + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return resultJson; // Return raw string, do not wrap inside any object
                }
                catch (HttpRequestException ex)
                {
                    SqlLiteDB.Common.WriteErrorLog("Initiate Refund Error: = " + ex.ToString() + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return "Error: " + ex.Message;
                }
                catch (Exception ex)
                {
                    SqlLiteDB.Common.WriteErrorLog("Initiate Refund Error: = " + ex.ToString() + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return "Error: " + ex.Message;
                }
            }
        }
        /// <summary>
        /// Queries a refund by mid, OrderId and RefId at the APIID 4 endpoint, so the caller must
        /// set RefId first. Errors are written under the "Initiate Refund Error" label.
        /// </summary>
        public static async Task<string> CheckRefundStatusAsync(TransactionData transaction)
        {
            var body = new Dictionary<string, string>
                {
                    { "mid", PayTm.MID },
                    { "orderId", transaction.OrderId },
                    { "refId", transaction.RefId }
                };
            string Checksum = Paytm.Checksum.generateSignature(JsonConvert.SerializeObject(body), PayTm.KEY);
            var head = new Dictionary<string, string>
                {
                    { "signature", Checksum }
                };
            var requestData = new Dictionary<string, object>
                {
                    { "body", body },
                    { "head", head }
                };

            var json = JsonConvert.SerializeObject(requestData);

            DataTable dt = SqlLiteDB.MySqlHelper.GetDataTableByQuery("Select APIPath from fastagapiconfig where APIID In (4) and MerchantID=1 and Active=1;");

            string url = dt.Rows[0][0].ToString();

            using (var httpClient = new HttpClient())
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    var response = await httpClient.PostAsync(url, content);

                    response.EnsureSuccessStatusCode();

                    var resultJson = await response.Content.ReadAsStringAsync();
                    SqlLiteDB.Common.WriteEventLog("Refund Status Response: = " + resultJson + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return resultJson; // Return raw string, do not wrap inside any object
                }
                catch (HttpRequestException ex)
                {
                    SqlLiteDB.Common.WriteErrorLog("Initiate Refund Error: = " + ex.ToString() + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return "Error: " + ex.Message;
                }
                catch (Exception ex)
                {
                    SqlLiteDB.Common.WriteErrorLog("Initiate Refund Error: = " + ex.ToString() + ", URL=" + url + ", jsonBody=" + json, "PayTMAPI");
                    return "Error: " + ex.Message;
                }
            }
        }
              

        /// <summary>
        /// Turns an API code string such as "QR_1005" into its Description, here "Invalid Amount".
        /// Names must match exactly, including case; null or an unknown name returns "Unknown
        /// Response Code". Enum.TryParse also accepts numbers: "5" gives QR_1005, while "999"
        /// parses but has no field, so "999" itself is returned.
        /// </summary>
        public static string GetQrResponseDescription(string codeFromApi)
            {
                if (Enum.TryParse(typeof(PaytmQrResponseCode), codeFromApi, out var code))
                {
                    var type = (PaytmQrResponseCode)code;
                    // type.GetType() gives the enum type, and the member name selects the field
                    // that carries the Description attribute. The member name is the fallback when
                    // no attribute is found.
                    FieldInfo fieldInfo = type.GetType().GetField(code.ToString());
                    if (fieldInfo != null)
                        return (fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] attributes && attributes.Length > 0) ? attributes[0].Description : type.ToString();
                    return type.ToString();
                }
                return "Unknown Response Code";
            }
            /// <summary>
            /// Maps a transaction resultCode to a status and message by exact string match, so "01"
            /// is success but "1", " 01" or null fall to UNKNOWN. Only 400 and 402 mean PENDING,
            /// only 331 means NO_RECORD_FOUND, and every other listed code is TXN_FAILURE. An
            /// unlisted code reports UNKNOWN until a case is added here.
            /// </summary>
            public static  (OrderStatus, string) GetResponseTransactionStatus(string resultCode)
            {
                switch (resultCode)
                {
                    case "01":
                        return (OrderStatus.TXN_SUCCESS, "Txn Success");
                    case "227":
                        return (OrderStatus.TXN_FAILURE, "Your payment has been declined by your bank. Please contact your bank for any queries.");
                    case "235":
                        return (OrderStatus.TXN_FAILURE, "Wallet balance Insufficient, bankName=WALLET");
                    case "295":
                        return (OrderStatus.TXN_FAILURE, "Your payment failed as the UPI ID entered is incorrect.");
                    case "331":
                        return (OrderStatus.NO_RECORD_FOUND, "No Record Found");
                    case "334":
                        return (OrderStatus.TXN_FAILURE, "Invalid Order ID");
                    case "335":
                        return (OrderStatus.TXN_FAILURE, "Mid is invalid");
                    case "400":
                        return (OrderStatus.PENDING, "Transaction status not confirmed yet.");
                    case "401":
                        return (OrderStatus.TXN_FAILURE, "Your payment has been declined by your bank.");
                    case "402":
                        return (OrderStatus.PENDING, "Payment not complete. Waiting for bank confirmation.");
                    case "501":
                        return (OrderStatus.TXN_FAILURE, "Server Down");
                    case "810":
                        return (OrderStatus.TXN_FAILURE, "Txn Failed");
                    case "843":
                        return (OrderStatus.TXN_FAILURE, "Transaction declined. Account may be blocked.");
                    case "820":
                        return (OrderStatus.TXN_FAILURE, "Mobile number linked to bank changed. Use different payment method.");
                    case "267":
                        return (OrderStatus.TXN_FAILURE, "Payment declined. Retry after 24 hours.");
                    default:
                        return (OrderStatus.UNKNOWN, "Unknown error occurred.");
                }
            }
        }
}
