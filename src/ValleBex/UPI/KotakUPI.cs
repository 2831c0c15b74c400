/*
 * Relays UPI QR generation and status checks to a bank endpoint named in each request's BankUri
 * header, and accepts that bank's JSON payment callbacks. The JSON shapes are declared alongside
 * the controller. PaymentRequest is forwarded as-is for QR generation, and CheckStatusRequest is
 * built from the caller's CheckStatus body. TransactionCheckResponse, with its nested Setting and
 * OmsSettings, is used to read both the status reply and the webhook body. The webhook and a
 * successful status check both write a result code, status text and bank transaction id into the
 * merchanttransactions row whose QRReqId equals externalRefNumber, so either path can record the
 * outcome.
 */
using ApiClient;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using ValleBex.Controllers;
using ValleBex.SqlLiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using static UpiHelper;
using TransactionLogger = ValleBex.Controllers.TransactionLogger;

namespace ValleBex.UPI
{
    /// <summary>
    /// This is the status-check payload sent to the bank. TransactionStatus fills username from
    /// Extra1, appKey from Extra2 and txnId from TransactionId, and Json.NET writes the property
    /// names exactly as declared.
    /// </summary>
    public class CheckStatusRequest
    {
        public string username { get; set; }
        public string appKey { get; set; }
        public string txnId { get; set; }
    }

    // Class to represent the incoming indent request
    public class PaymentRequest
    {
        /// <summary>
        /// GenerateQr re-serializes this object unchanged, so these property names are the names on
        /// the outgoing JSON. appKey is the value replaced by **** in the request log line.
        /// </summary>
        public string username { get; set; }
        public string appKey { get; set; }
        /// <summary>
        /// The amount is a decimal, so it is bound and re-sent as a JSON number without passing
        /// through floating point.
        /// </summary>
        public decimal amount { get; set; }
        /// <summary>
        /// The handlers later match the reply's externalRefNumber against QRReqId to find the row
        /// to update.
        /// </summary>
        public string externalRefNumber { get; set; }
        public string externalRefNumber2 { get; set; }
        public string externalRefNumber3 { get; set; }
        public string externalRefNumber4 { get; set; }
        public string externalRefNumber5 { get; set; }
        public string externalRefNumber6 { get; set; }
        public string qrCodeType { get; set; }
        public string qrCodeFormat { get; set; }
        public string deviceSerial { get; set; }
        public string accountLabel { get; set; }
    }

    /// <summary>
    /// One entry of Setting.chequePaymentBankNames, pairing a code with its description.
    /// </summary>
    public class ChequeBank
    {
        public string code { get; set; }
        public string codeDescription { get; set; }
    }

    /// <summary>
    /// catalogEnabled and orderListMaxRecords stay null when the JSON omits them or sends null. The
    /// non-nullable members default to false or 0 when absent, but an explicit null for one of them
    /// makes Json.NET throw, which the handlers catch.
    /// </summary>
    public class OmsSettings
    {
        public bool omsEnabled { get; set; }
        public bool? catalogEnabled { get; set; }
        public string catalogType { get; set; }
        public int maxOrderItems { get; set; }
        public int dataWindow { get; set; }
        public int? orderListMaxRecords { get; set; }
        public string fieldsToIndex { get; set; }
    }

    /// <summary>
    /// This nested settings block binds when the bank's reply or webhook carries a setting object.
    /// The handlers here read none of its values. Many numeric-looking settings, such as
    /// maxTxnAmount and deviceTimeout, are strings, so they bind whether the JSON holds a number or
    /// a string.
    /// </summary>
    public class Setting
    {
        public bool configFlowEnabled { get; set; }
        public bool addlAuthReqdForCash { get; set; }
        public string autoSyncOfflineInterval { get; set; }
        public bool pogEnabled { get; set; }
        public bool smsReceiptEnabledForCnp { get; set; }
        public string maxTxnAmount { get; set; }
        public bool eSignatureForWalletEnabled { get; set; }
        public bool autoSyncOfflineEnabled { get; set; }
        public bool smsReceiptEnabledForCash { get; set; }
        public string orderNumberLabel { get; set; }
        public bool printMerchantCopy { get; set; }
        public bool zeroValueTransactionAllowed { get; set; }
        public string communicationRoute { get; set; }
        public bool remotePaymentEnabled { get; set; }
        public bool emailReceiptEnabled { get; set; }
        public bool smsReceiptEnabled { get; set; }
        public bool p2pEnabled { get; set; }
        public bool cnpEnabled { get; set; }
        public string tipPercentage { get; set; }
        public bool aggregatePaymentModesEnabled { get; set; }
        public string primaryLanguageForApp { get; set; }
        public bool upiEnabled { get; set; }
        public bool barcodeScanningEnabled { get; set; }
        public bool devicePairingRequiredForNonCardPaymentModes { get; set; }
        public bool cardPaymentEnabled { get; set; }
        public bool emiEnabledForClient { get; set; }
        public bool smsReceiptEnabledForUpiBqrRefundPending { get; set; }
        public bool eSignatureEnabled { get; set; }
        public bool cashBackEnabled { get; set; }
        public bool twoFactorAuthenticationEnabled { get; set; }
        public bool zestRegistrationSmsEnabled { get; set; }
        public bool paperReceiptEnabled { get; set; }
        public string notificationForcedTimeGap { get; set; }
        public string minCheckStatusAttempts { get; set; }
        public string offeringEmiCashback { get; set; }
        public string saleOption { get; set; }
        public bool smsReceiptEnabledForBharatQR { get; set; }
        public List<ChequeBank> chequePaymentBankNames { get; set; }
        public bool crateBasedSearchEnabled { get; set; }
        public bool btReceiptEnabled { get; set; }
        public bool walletRefundEnabled { get; set; }
        public string networkHealthMetrics { get; set; }
        public bool soundBoxEnabled { get; set; }
        public bool eSignatureForNonCardEnabled { get; set; }
        public string passRegex { get; set; }
        public bool sodexoEnabled { get; set; }
        public string deviceTimeout { get; set; }
        public bool customerNameEntryEnabled { get; set; }
        public string languagesForApp { get; set; }
        public bool smsReceiptEnabledForCheque { get; set; }
        public bool collectMobileEmailUpfront { get; set; }
        public bool autoLoginByTokenEnabled { get; set; }
        public bool tipAdjustmentEnabled { get; set; }
        public string sessionTimeOutForReversal { get; set; }
        public string pogSettings { get; set; }
        public string cashBackOption { get; set; }
        public bool customWebFlowEnabled { get; set; }
        public string biEventEmail { get; set; }
        public string firmwareCheckInterval { get; set; }
        public bool clearCardDetailsEnabled { get; set; }
        public string customConfigCode { get; set; }
        public bool prepaidVoucherPaymentEnabled { get; set; }
        public bool cashPaymentEnabled { get; set; }
        public string merchantBusinessHoursStart { get; set; }
        public string merchantAddress { get; set; }
        public string minTxnAmount { get; set; }
        public bool enableMultilingualForApp { get; set; }
        public string passRegexErrorDisplay { get; set; }
        public bool automaticEmailPaymentLinkEnabled { get; set; }
        public bool refundEnabled { get; set; }
        public string preAuthOption { get; set; }
        public string merchantBusinessHoursEnd { get; set; }
        public bool upiEnabledInCNP { get; set; }
        public bool catalogEnabled { get; set; }
        public bool dukptMultiTidEnabled { get; set; }
        public bool orderNumberInputEnabled { get; set; }
        public bool rmpayWalletEnabled { get; set; }
        public bool smsReceiptEnabledForWallet { get; set; }
        public string supportPhoneNumber { get; set; }
        public OmsSettings omsSettings { get; set; }
        public string maxCashBackAmount { get; set; }
        public bool offlineAPIEnabled { get; set; }
        public bool cardLastFourDigitsRequired { get; set; }
        public bool notificationEnabled { get; set; }
        public bool automaticSMSPaymentLinkEnabled { get; set; }
        /// <summary>
        /// accountLabels stays null when the JSON omits it, so any code reading it must allow for
        /// that.
        /// </summary>
        public List<string> accountLabels { get; set; }
        public string minCashBackAmount { get; set; }
        public bool preFillUsernameOnSessionTimeOut { get; set; }
        public bool smsReceiptEnabledForUpi { get; set; }
        public string signatureForCard { get; set; }
        public bool brandEmiEnabled { get; set; }
        /// <summary>
        /// settingVer is a long, so values beyond the int range bind without overflow.
        /// </summary>
        public long settingVer { get; set; }
        public bool chequePaymentEnabled { get; set; }
        public string notificationCentreLimit { get; set; }
        public bool allowAmountOverride { get; set; }
        public string maxBTAttempts { get; set; }
        public bool tipEnabled { get; set; }
        public string clientBaseURL { get; set; }
        public bool emiEnabled { get; set; }
        public bool smsReceiptEnabledForDD { get; set; }
    }

    /// <summary>
    /// One shape serves both the status-check reply and the webhook body. The handlers act only on
    /// success, status, settlementStatus, txnId and externalRefNumber.
    /// </summary>
    public class TransactionCheckResponse
    {
        /// <summary>
        /// In TransactionStatus, false here means "Transaction Failed" without status being
        /// examined.
        /// </summary>
        public bool success { get; set; }
        public string sessionKey { get; set; }
        public string username { get; set; }
        public Setting setting { get; set; }
        public List<object> apps { get; set; }
        public bool enableRki { get; set; }
        public string tid { get; set; }
        /// <summary>
        /// amount and amountOriginal are bound as decimals but are not compared or stored by the
        /// handlers.
        /// </summary>
        public decimal amount { get; set; }
        public decimal amountOriginal { get; set; }
        public string currencyCode { get; set; }
        public string customerReceiptUrl { get; set; }
        public string deviceSerial { get; set; }
        public string externalRefNumber { get; set; }
        /// <summary>
        /// The bank's own transaction id, stored as CallBackTxnId.
        /// </summary>
        public string txnId { get; set; }
        public string merchantName { get; set; }
        public string mid { get; set; }
        public string nonceStatus { get; set; }
        public string orgCode { get; set; }
        public string merchantCode { get; set; }
        public string paymentCardType { get; set; }
        public string paymentMode { get; set; }
        /// <summary>
        /// postingDate and createdTime are kept as the raw numbers from the JSON; nothing here
        /// converts them to DateTime.
        /// </summary>
        public long postingDate { get; set; }
        public string processCode { get; set; }
        /// <summary>
        /// The webhook marks success only when this is SETTLED and status is AUTHORIZED.
        /// </summary>
        public string settlementStatus { get; set; }
        public string signatureId { get; set; }
        /// <summary>
        /// The webhook compares this ordinally and case-insensitively after trimming. The status
        /// check upper-cases and trims it, so a null value throws there.
        /// </summary>
        public string status { get; set; }
        public List<string> states { get; set; }
        public string txnType { get; set; }
        public bool dccOpted { get; set; }
        public int cardHolderCurrencyExponent { get; set; }
        public string userAgreement { get; set; }
        public bool signable { get; set; }
        public bool voidable { get; set; }
        public bool refundable { get; set; }
        /// <summary>
        /// With DateParseHandling.None in the webhook, date-like strings such as this one keep
        /// their exact text.
        /// </summary>
        public string chargeSlipDate { get; set; }
        public string readableChargeSlipDate { get; set; }
        public string issuerCode { get; set; }
        public int maximumPayAttemptsAllowed { get; set; }
        public int maximumSuccessfulPaymentAllowed { get; set; }
        public bool noExpiryFlag { get; set; }
        public string receiptUrl { get; set; }
        public bool signReqd { get; set; }
        public string txnTypeDesc { get; set; }
        public string paymentGateway { get; set; }
        public string acquirerCode { get; set; }
        public long createdTime { get; set; }
        public bool customerNameAvailable { get; set; }
        public bool callbackEnabled { get; set; }
        public string accountLabel { get; set; }
        public bool onlineRefundable { get; set; }
        public bool manualRefund { get; set; }
        public int shiftNo { get; set; }
        public bool shouldRoundOffExchangeRate { get; set; }
        public bool shouldRoundOffConvertedAmount { get; set; }
        public string orderNumber { get; set; }
        public decimal totalAmount { get; set; }
        public bool tipEnabled { get; set; }
        public bool callTC { get; set; }
        public string acquisitionId { get; set; }
        public string acquisitionKey { get; set; }
        public bool processCronOutput { get; set; }
        public bool externalDevice { get; set; }
        public bool tipAdjusted { get; set; }
        public List<object> txnMetadata { get; set; }
        public int middlewareStanNumber { get; set; }
        public bool otpRequired { get; set; }
        public string qrCodeUri { get; set; }
        public bool redirect { get; set; }
        public bool twoStepConfirmPreAuth { get; set; }
        public bool reload { get; set; }
    }

    /// <summary>
    /// The route template resolves to api/KotakUPI.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class KotakUPI : ControllerBase
    {
        /// <summary>
        /// Forwards the caller's JSON to the BankUri address and returns the bank's body text
        /// unchanged. It returns 400 when the reply has no data or when anything throws.
        /// </summary>
        [HttpPost("generate-qr")]
        public async Task<ActionResult<string>> GenerateQr([FromBody] PaymentRequest request)
        {
            try
            {
                string bankUrl = Request.Headers["BankUri"].FirstOrDefault();

                string jsonData = JsonConvert.SerializeObject(request);
                // request?.appKey keeps logging from throwing on a null request. With no key there
                // is nothing to mask, so the text is logged as is.
                TransactionLogger.LogToTextFile(null, " KOTAK  QR REQUEST : " + MaskSecret(jsonData, request?.appKey));
                var response = await ApiClient.ApiClient.PostJsonAsync(bankUrl, jsonData , "");
                // The full response object is logged here without masking.
                TransactionLogger.LogToTextFile(null, " KOTAK  QR RESPONSE  : " + JsonConvert.SerializeObject(response));
                if (response.Data == null)
                    return BadRequest();
                return Ok(response.Data);
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "kotak generate qr error: " + ex.Message + "\n" + ex.ToString());
                return BadRequest();
            }
        }

        /// <summary>
        /// Parses the JSON callback, derives a result code and updates the matching row, then
        /// echoes the raw body in a 200 response. Parse or update failures return 400 with the
        /// exception message.
        /// </summary>
        [HttpPost("payment-status")]
        public async Task<IActionResult> PaymentStatusWebhook()
        {
            try
            {
           
                string rawData;
                using (var reader = new StreamReader(Request.Body))
                {
                    rawData = await reader.ReadToEndAsync();
                }
                TransactionLogger.LogToTextFile(null, "KOTAK Webhook response :\n" + rawData);

                // An empty body deserializes to null, so the next line throws and the request ends
                // in the catch. DateParseHandling.None stops date-like strings from being
                // converted.
                var data = JsonConvert.DeserializeObject<TransactionCheckResponse>(rawData, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

                // The default code is kept unless both checks pass. For example, SETTLED with "
                // authorized " becomes "00", while AUTHORIZED with any other settlement status
                // stays "0110".
                string paymentStatus = "0110";
                if (string.Equals(data.settlementStatus?.Trim(), "SETTLED", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(data.status?.Trim(), "AUTHORIZED", StringComparison.OrdinalIgnoreCase))
                    {
                        paymentStatus = "00";
                    }
                }
            
                    // The update runs on every parsed callback and overwrites earlier callback
                    // values for that QRReqId. The values are escaped with SqlValue; paymentStatus
                    // is a literal here.
                    string sqlUpdate = @"update merchanttransactions set CallBackResCode='" + paymentStatus + "' ,CallBackResDesc='" + SqlValue(data.status) + "',CallBackTxnId='" + SqlValue(data.txnId) + @"'
                                                   where QRReqId = '" + SqlValue(data.externalRefNumber) + @"'";
                    MySqlHelper.ExecuteIUQuery(sqlUpdate, 0);
              
                return Ok(new
                {
                    Message = "Data received successfully",
                    Status = "SUCCESS",
                    Raw = rawData
                });
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "Kotak Webhook error: " + ex.Message + "\n" + ex.ToString());
                return BadRequest(new
                {
                    Message = "Error processing webhook",
                    Status = "FAILED",
                    Error = ex.Message
                });
            }
        }

        /// <summary>
        /// Always returns a TranStatusResponse. Status 1 means AUTHORIZED; otherwise the message
        /// reads "Transaction Pending" or "Transaction Failed", and an exception gives 400 with
        /// "Failed to check status".
        /// </summary>
        [HttpPost("tran-status")]
        public async Task<ActionResult<string>> TransactionStatus()
        {
            TranStatusResponse response = new TranStatusResponse()
            {
                Status = 0,
                Message = "Transaction Failed/Pending"
            };

            try
            {                 
                string body = "";
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    body = await reader.ReadToEndAsync();
                }

                // A body that deserializes to null throws on the next line and returns the 400
                // response.
                var body_ = JsonConvert.DeserializeObject<UpiHelper.CheckStatus>(body);
                var code = new CheckStatusRequest()
                {
                    username = body_.Extra1,
                    appKey = body_.Extra2,
                    txnId = body_.TransactionId 
                };
                string bankUrl = Request.Headers["BankUri"].FirstOrDefault();

                // Extra2 carries the app key, so it is masked wherever it appears in the logged
                // caller body.
                TransactionLogger.LogToTextFile(null, " KOTAK Transaction Status request  :\n" + MaskSecret(body, body_.Extra2));
                string jsonData = JsonConvert.SerializeObject(code);

                var resp = await ApiClient.ApiClient.PostJsonAsync(bankUrl, jsonData , "");
                // The reply is parsed before it is logged, so a reply that fails to parse is never
                // written by the response log line.
                var data = JsonConvert.DeserializeObject<TransactionCheckResponse>(resp.Data);

                TransactionLogger.LogToTextFile(null, " KOTAK Transaction Status response :\n" + JsonConvert.SerializeObject(resp));  
                
                if (data.success)
                {
                    // Only AUTHORIZED records a result in the database from this path. Other
                    // statuses on a successful reply leave the row untouched and report pending.
                    if (data.status.ToUpper().Trim() == "AUTHORIZED")
                    {
                        response.Status = 1;
                        response.Message = "Transaction successfull";
                        string paymentStatus = "00";

                        // This writes the same "00" code that the webhook writes for a settled,
                        // authorized payment, so whichever arrives last sets CallBackResDesc and
                        // CallBackTxnId.
                        string sqlUpdate = @"update merchanttransactions set CallBackResCode='" + paymentStatus + "' ,CallBackResDesc='" + SqlValue(data.status) + "',CallBackTxnId='" + SqlValue(data.txnId) + @"'
                                                   where QRReqId = '" + SqlValue(data.externalRefNumber) + @"'";
                        MySqlHelper.ExecuteIUQuery(sqlUpdate, 0);
                    }
                    else
                    {
                        response.Status = 0;
                        response.Message = "Transaction Pending";
                    }

                    return Ok(response);
                }
                response.Message = "Transaction Failed";  
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are logged here, not the exception's full
                // ToString output.
                TransactionLogger.LogToTextFile(null, "Kotak tran status error: " + ex.Message + "\n" + ex.StackTrace);
                response.Message = "Failed to check status";
                return BadRequest(response);
            }
        }

        /// <summary>
        /// Doubles backslashes, then single quotes, before a value is placed inside a quoted SQL
        /// literal; for example a'b\c becomes a''b\\c. Null input returns null, which concatenates
        /// as an empty string.
        /// </summary>
        private static string SqlValue(object value)
        {
            return value?.ToString()?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Replaces every occurrence of the secret; for example {"appKey":"k1"} with secret k1
        /// becomes {"appKey":"****"}. The empty check matters because string.Replace throws on an
        /// empty search value, and a null or empty text is returned unchanged.
        /// </summary>
        private static string MaskSecret(string text, string secret)
        {
            return string.IsNullOrEmpty(text) || string.IsNullOrEmpty(secret) ? text : text.Replace(secret, "****");
        }
    }
}
