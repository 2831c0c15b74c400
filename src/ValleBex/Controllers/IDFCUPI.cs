/*
 * Serves four HTTP endpoints for a UPI payment bank integration: dynamic QR generation, a
 * payment-status webhook, a transaction-status check and a refund. The outbound calls all follow
 * one sequence. Bank URLs and client identity are read from request headers, a client-assertion
 * JWT is signed with a local certificate, and it is exchanged for a bearer token. The request JSON
 * is then encrypted with the shared key, posted through UpiApiClient, and the reply's Data is
 * decrypted. The webhook, status check and refund write their outcomes into rows of the
 * merchanttransactions table. Those rows are found by QR request id or callback transaction id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using ValleBex.SqlLiteDB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace ValleBex.Controllers
{
    /// <summary>
    /// Routes resolve under api/IDFCUPI. Each action returns 400 on any exception after logging it,
    /// so callers never see an unhandled error.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class IDFCUPI : ControllerBase
    {
        /// <summary>
        /// Shared by every request on the class. Each action reassigns it from Config before using
        /// it, so a changed config value takes effect on the next call.
        /// </summary>
        public static string keyHex = Config.IdfcSecretKey;

        /// <summary>
        /// Returns the bank's decrypted QR reply as a raw string. On any failure it returns an
        /// empty 400, and the exception text goes only to the log.
        /// </summary>
        [HttpPost("generate-qr")]
        public async Task<ActionResult<string>> GenerateQr([FromBody] QrRequest request)
        {
            try
            {
                keyHex = Config.IdfcSecretKey;

                // A missing header gives null rather than an error; the failure then surfaces
                // later, inside token or bank calls, and lands in the catch.
                string BankUri = Request.Headers["BankUri"].FirstOrDefault();
                string tokenUrl = Request.Headers["TokenUrl"].FirstOrDefault();
                string audience = Request.Headers["AudienceUrl"].FirstOrDefault();
                string clientId = Request.Headers["ClientId"].FirstOrDefault();
                string kid = Request.Headers["Kid"].FirstOrDefault();

                // The whole incoming model is serialized as posted, so its property names and
                // casing become the plaintext that is encrypted for the bank.
                var requestdata = JsonConvert.SerializeObject(request);


                TransactionLogger.LogToTextFile(null, " IDFC QR REQUEST : " + requestdata, true);


                // All three bank-calling actions request this same two-scope token. Only
                // scopeRouteName differs per operation, and it is passed to the bank client.
                var scope = "merchant-upi-services-fin acquirer-merchant-fetch-dynamic-qr";
                var gen = new GenerateToken(
                    tokenUrl: tokenUrl,
                    audience: audience,
                    clientId: clientId,
                    kid: kid,
                    grantType: "client_credentials",
                    clientAssertionType: "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"
                );

                var token = await gen.RequestBearerTokenAsync(scope, TimeSpan.FromMinutes(5));
                var bearer = token.access_token;
                // Encrypt and Decrypt must use the same keyHex value. A key mismatch shows up as a
                // decrypt failure on the reply and lands in the catch.
                var encryptQr = DynamicIVJceA.Encrypt(requestdata, keyHex);
                var scopeRouteName = "acquirer-merchant-fetch-dynamic-qr";
                var encqrdata = await UpiApiClient.FetchDynamicQrAsync(BankUri, bearer, encryptQr, scopeRouteName);

                TransactionLogger.LogToTextFile(null, " IDFC  QR ENCRYPT  RESPONSE  : " + JsonConvert.SerializeObject(encqrdata), true);

                var decqrdata = DynamicIVJceA.Decrypt(encqrdata.Data, keyHex);

                TransactionLogger.LogToTextFile(null, " IDFC  QR DECRYPT  RESPONSE  : " + decqrdata, true);
                return Ok(decqrdata);
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, " IDFC  QR Request Error  : " + ex.ToString(), true);
                // No body is returned here, unlike the other actions, which return a populated
                // response object with a message.
                return BadRequest();
            }
        }


        /// <summary>
        /// Inbound callback from the bank; it is anonymous and exempt from antiforgery checks. It
        /// records the callback fields on the matching transaction row and acknowledges with a JSON
        /// echo of the key fields.
        /// </summary>
        [HttpPost("payment-status")]
        [AllowAnonymous]
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> PaymentStatusWebhook()
        {
            try
            {
                keyHex = Config.IdfcSecretKey;

                // Allow reading the body more than once (Request is a property here)
                Request.EnableBuffering();

                string body;
                // leaveOpen keeps Request.Body usable after the reader is disposed. Without it,
                // disposing the reader would close the stream that was just buffered.
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8, false, 1024, leaveOpen: true))
                {
                    body = await reader.ReadToEndAsync();
                    // Rewinding after the read lets any later code in the pipeline read the body
                    // again from the start.
                    Request.Body.Position = 0;
                }

                // An empty or whitespace body skips the database entirely and returns a generic
                // 400.
                if (!string.IsNullOrWhiteSpace(body))
                {
                    TransactionLogger.LogToTextFile(null, "IDFC WEBHOOK RESPONSE " + body, true);
                    var input = JsonConvert.DeserializeObject<WebHookResponse>(body);

                    // When the timestamp cannot be converted, the helper yields null. The query
                    // then writes a bare NULL instead of a quoted value.
                    var callbackdateTime = TransactionLogger.ToMySqlDateTime6(input.TimeStamp);

                    //Update Callback Response 
                    string query = "update merchanttransactions set CallBackHMAC='" + MySqlEsc(input.HMAC) + "',Callbackresponsedatetime=" + (callbackdateTime == null ? "NULL" : "'" + callbackdateTime + "'") + " , CallBackResCode='" + MySqlEsc(input.ResCode) + "' ,CallBackResDesc='" + MySqlEsc(input.ResDesc) + "',CallBackTxnId='" + MySqlEsc(input.TxnId) + "'\r\n" +
                                 "                                 where QRReqId = '" + MySqlEsc(input.OrgTxnRefId) + "'";
                     // Matches the row by QRReqId equal to the callback's OrgTxnRefId. A callback
                     // with no matching row changes nothing and still gets acknowledged.
                     MySqlHelper.ExecuteIUQuery(query, 0);
                     
                     // The acknowledgement reuses the callback's HMAC, codes and TxnId but stamps
                     // the current local time with its UTC offset, for example 14:05:09+05:30.
                     var result1 = new MerchantStatusUpdateResponse
                    {
                        HMAC = input.HMAC,
                        OperationName = input.OperationName,
                        ResCode = input.ResCode,
                        ResDesc = input.ResDesc,
                        TimeStamp = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                        TxnId = input.TxnId
                    };

                    var output = JsonConvert.SerializeObject(result1);
                    return Ok(output);
                     
                }
                else
                {
                    // Only the empty-body case reaches this branch.
                    return BadRequest(new { error = "Something went wrong" });
                }
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "IDFC Error Webhook : " + ex, true);
                // Unlike the other actions, the exception message itself is returned to the caller
                // here.
                return BadRequest(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Asks the bank for the status of an earlier transaction. Only an OrgResCode of "000"
        /// counts as success, and only then is the callback data written to the database.
        /// </summary>
        [HttpPost("tran-status")]
        public async Task<ActionResult<string>> TranStatus()
        { 

            keyHex = Config.IdfcSecretKey;
            // This default is what callers receive on a null bank result or on any exception:
            // Status 0 with the pending message.
            var response = new UpiHelper.TranStatusResponse
            {
                Status = 0,
                Message = "Transaction Failed/Pending"
            };
             
            try
            {
                string BankUrl = Request.Headers["BankUri"].FirstOrDefault();
                string tokenUrl = Request.Headers["TokenUrl"].FirstOrDefault();
                string audience = Request.Headers["AudienceUrl"].FirstOrDefault();
                string clientId = Request.Headers["ClientId"].FirstOrDefault();
                string kid = Request.Headers["Kid"].FirstOrDefault();
                string terminalId = Request.Headers["TerminalId"].FirstOrDefault();
                string mobile = Request.Headers["Mobile"].FirstOrDefault();
                string mkey = Request.Headers["MerchantKey"].FirstOrDefault();

                // ---------- body ----------
                string requestBody = "";
                
                    // Reads the raw body directly because the action has no [FromBody] parameter.
                    // TransactionId names the original transaction and TransactionId2 the new
                    // status request.
                    using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    requestBody = reader.ReadToEndAsync().Result;
                    }

                var reqobj = JsonConvert.DeserializeObject<UpiHelper.CheckStatus>(requestBody);
                // The config value must hold at least two pipe-separated parts: credential first,
                // HMAC second. With fewer, indexing throws and the catch returns the default
                // response.
                var helper= Config.IdfcMcHmac.Split("|");
                // Use TerminalId from header (if present) for safety
                var reqData = new
                {
                    OperationName = "MerchantCheckTxnStatus",
                    TxnId = reqobj.TransactionId2,
                    MobileNo = mobile,
                    OrgTxnId = reqobj.TransactionId,
                    DeviceID = "<DEVICE_ID>",
                    Channel = "06",
                    AppVersion = "1.0.0",
                    TimeStamp = DateTime.Now.ToString("yyMMddHHmmss"),
                    MerchantID = mkey,
                    SubMerchantID = "",
                    TerminalID = terminalId,
                    MerchantCredential = helper[0],
                    HMAC = helper[1]
                };

                // The request TimeStamp uses two-digit year, month, day, then hour, minute,
                // second. Channel, AppVersion and an empty SubMerchantID are fixed values.
                var requestdata = JsonConvert.SerializeObject(reqData);


                // Logs both the caller's body and the outgoing request, with the credential and
                // HMAC values replaced by *** in the latter.
                TransactionLogger.LogToTextFile(null, "IDFC TRAN STATUS  REQUEST : " + requestBody + " , actual req " + MaskSecrets(JsonConvert.SerializeObject(reqData), helper[0], helper[1]), true);

                var scope = "merchant-upi-services-fin acquirer-merchant-fetch-dynamic-qr";
                var gen = new GenerateToken(
                    tokenUrl: tokenUrl,
                    audience: audience,
                    clientId: clientId,
                    kid: kid,
                    grantType: "client_credentials",
                    clientAssertionType: "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"
                );

                var token = await gen.RequestBearerTokenAsync(scope, TimeSpan.FromMinutes(5));
                var bearer = token.access_token;
                var encryptQr = DynamicIVJceA.Encrypt(requestdata, keyHex);
                // The status check goes out on the financial-services route, while QR generation
                // uses the dynamic-QR route.
                var scopeRouteName = "merchant-upi-services-fin";
                var encqrdata = await UpiApiClient.FetchDynamicQrAsync(BankUrl, bearer, encryptQr, scopeRouteName);

                TransactionLogger.LogToTextFile(null, "IDFC TRAN STATUS encrypt Response  " + JsonConvert.SerializeObject(encqrdata), true);

                var decqrdata = DynamicIVJceA.Decrypt(encqrdata.Data, keyHex);

                TransactionLogger.LogToTextFile(null, "IDFC TRAN STATUS decrypted Response  " + decqrdata, true);


               // A null here, for example from an empty decrypted string, returns 400 with the
               // default response.
               var result= JsonConvert.DeserializeObject<MerchantCheckTxnStatusResponse>(decqrdata);
                
                if (result != null)
                {
                    // Success is judged on OrgResCode, the result of the original transaction, not
                    // on ResCode of the status call itself.
                    if(result.OrgResCode == "000")
                    {
                        response.Status = 1;
                        response.Message = "Transaction Successful";

                        // Same timestamp-to-NULL handling as the webhook, so a status check and a
                        // callback write identical columns for the same row.
                        var callbackdateTime = TransactionLogger.ToMySqlDateTime6(result.TimeStamp);

                        //Update Callback Response 
                        string query = "update merchanttransactions set CallBackHMAC='" + MySqlEsc(result.HMAC) + "',Callbackresponsedatetime=" + (callbackdateTime == null ? "NULL" : "'" + callbackdateTime + "'") + " , CallBackResCode='" + MySqlEsc(result.ResCode) + "' ,CallBackResDesc='" + MySqlEsc(result.ResDesc) + "',CallBackTxnId='" + MySqlEsc(result.TxnId) + "'\r\n" +
                                     "                                 where QRReqId = '" + MySqlEsc(result.OrgTxnRefId) + "'";
                        MySqlHelper.ExecuteIUQuery(query, 0);

                        return Ok(response);
                    }
                    else
                    {
                        // Any other OrgResCode passes the bank's description back, with Status 0
                        // and HTTP 200.
                        response.Status = 0;
                        response.Message = result.ResDesc;
                        return Ok(response);
                    }
                 }else
                { return BadRequest(response); }
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "IDFC TRAN STATUS  ERROR  " + ex.ToString(), true);

                // Returns the default Status 0 response, so callers cannot tell a transport
                // failure from a pending transaction by body alone.
                return BadRequest(response);
            }
         
        }

        /// <summary>
        /// Sends a refund against an earlier transaction, after validating the id, amount and both
        /// virtual addresses. It records the bank's reply on the original row, and the bank's
        /// ResCode decides Status.
        /// </summary>
        [HttpPost("refund")]
        public async Task<ActionResult<RefundResult>> Refund([FromBody] RefundRequest req)
        {
            // Starts as Status 0, and every early return carries this object with a specific
            // Message.
            var response = new RefundResult
            {
                Status = 0,
                Message = "Refund Failed/Pending"
            };

            try
            {
                keyHex = Config.IdfcSecretKey;

                var bankUrl = Request.Headers["BankUri"].FirstOrDefault();
                var tokenUrl = Request.Headers["TokenUrl"].FirstOrDefault();
                var audience = Request.Headers["AudienceUrl"].FirstOrDefault();
                var clientId = Request.Headers["ClientId"].FirstOrDefault();
                var kid = Request.Headers["Kid"].FirstOrDefault();
                var vpaId = Request.Headers["VpaId"].FirstOrDefault();
                var terminalId = Request.Headers["TerminalId"].FirstOrDefault();
                var mobile = Request.Headers["Mobile"].FirstOrDefault();
                var mkey = Request.Headers["MerchantKey"].FirstOrDefault();


                // ---------------- validation ----------------
                TransactionLogger.LogToTextFile(null, "IDFC REFUND INPUT : " + JsonConvert.SerializeObject(req), true);

                // Validation happens before any token or bank call, so a bad request costs no
                // network round trip.
                if (req == null || string.IsNullOrWhiteSpace(req.OrgTxnId))
                {
                    response.Message = "OrgTxnId is required";
                    return BadRequest(response);
                }

                // The amount must parse as a positive invariant-culture number. "1,250.5" becomes
                // 1250.5 and is later sent as "1250.50"; "0", "-3" and "abc" are rejected.
                if (!decimal.TryParse(req.Amount, NumberStyles.Any, CultureInfo.InvariantCulture, out var amt) || amt <= 0)
                {
                    response.Message = "Invalid refund amount";
                    return BadRequest(response);
                }

                // Fill missing addresses from header if not provided by POS
                string payer = string.IsNullOrWhiteSpace(req.PayerVirAddr) ? vpaId : req.PayerVirAddr;
                // Only the payer falls back to the VpaId header; the payee has no fallback and
                // must be in the body.
                string payee = req.PayeeVirAddr;

                if (string.IsNullOrWhiteSpace(payer) || string.IsNullOrWhiteSpace(payee))
                {
                    response.Message = "PayerVirAddr / PayeeVirAddr is required";
                    return BadRequest(response);
                }

                // Same credential/HMAC split as the status check, with the same two-part
                // requirement.
                var helper = Config.IdfcMcHmac.Split("|");

                // ---------------- build VPA refund request ----------------
                var refundTxnId = string.IsNullOrWhiteSpace(req.TxnId)
                    ? UpiApiClient.GenerateTransactionId(30).ToUpperInvariant().Insert(0,"IDFF")
                    : req.TxnId;

                // IDFC/NPCI rule: TxnId and TxnRefId must be 35 chars or less
                if (refundTxnId.Length > 35)
                    refundTxnId = refundTxnId.Substring(0, 35);
                // The TxnId is the caller's value when given, cut to its first 35 characters if
                // longer. Otherwise it is a generated id of requested length 30, uppercased and
                // prefixed with IDFF. The TimeStamp here orders day, month, two-digit year, then
                // hour, minute, second.
                var reqData = new
                {
                    OperationName = "MerchantRefund",
                    TxnId = refundTxnId,                                    // RefundTxnId ≤ 35
                    MobileNo = mobile,
                    OrgTxnId = req.OrgTxnId,
                    Amount = amt.ToString("0.00", CultureInfo.InvariantCulture),
                    PayerVirAddr = payer,
                    PayeeVirAddr = payee,
                    Remarks = string.IsNullOrWhiteSpace(req.Remarks) ? "Refund" : req.Remarks,
                    DeviceID = "<DEVICE_ID>",
                    Channel = "06",
                    AppVersion = "1.0.0",
                    TimeStamp = DateTime.Now.ToString("ddMMyyHHmmss"),
                    MerchantID = mkey,
                    SubMerchantID = "",
                    TerminalID = terminalId,
                    MerchantCredential = helper[0],
                    HMAC = helper[1]
                };

                var requestdata = JsonConvert.SerializeObject(reqData);
                // Secrets are masked only in the log text; the unmasked requestdata is what gets
                // encrypted and sent.
                TransactionLogger.LogToTextFile(null, "IDFC REFUND REQUEST : " + MaskSecrets(requestdata, helper[0], helper[1]), true);

                // ---------------- bank call ----------------
                var scope = "merchant-upi-services-fin acquirer-merchant-fetch-dynamic-qr";
                var gen = new GenerateToken(
                    tokenUrl: tokenUrl,
                    audience: audience,
                    clientId: clientId,
                    kid: kid,
                    grantType: "client_credentials",
                    clientAssertionType: "urn:ietf:params:oauth:client-assertion-type:jwt-bearer"
                );

                var token = await gen.RequestBearerTokenAsync(scope, TimeSpan.FromMinutes(5));
                var bearer = token.access_token;
                var encryptReq = DynamicIVJceA.Encrypt(requestdata, keyHex);
                var scopeRouteName = "merchant-upi-services-fin";

                // The refund reuses the same bank client call as QR and status, and the route name
                // selects the operation.
                var encrefund = await UpiApiClient.FetchDynamicQrAsync(bankUrl, bearer, encryptReq, scopeRouteName);

                TransactionLogger.LogToTextFile(null, "IDFC REFUND ENCRYPT RESPONSE : " + JsonConvert.SerializeObject(encrefund), true);

                // A failed call or an empty Data stops before decryption and returns the client's
                // own message.
                if (!encrefund.Status || string.IsNullOrWhiteSpace(encrefund.Data))
                {
                    response.Message = encrefund.Message;
                    return BadRequest(response);
                }

                var decrefund = DynamicIVJceA.Decrypt(encrefund.Data, keyHex);

                TransactionLogger.LogToTextFile(null, "IDFC REFUND DECRYPT RESPONSE : " + decrefund, true);

                var result = JsonConvert.DeserializeObject<MerchantRefundResponse>(decrefund);
                // A null deserialization result means nothing usable came back, so nothing is
                // written to the database.
                if (result == null)
                {
                    response.Message = "Empty response from bank";
                    return BadRequest(response);
                }

                // The bank's identifiers and codes are copied to the response whether or not the
                // refund succeeded.
                response.TxnId = result.TxnId;
                response.TxnRefId = result.TxnRefId;
                response.CustRefId = result.CustRefId;
                response.ResCode = result.ResCode;
                response.ResDesc = result.ResDesc;

                // Only ResCode "000" marks the refund successful; any other code returns the
                // bank's description with Status 0.
                if (result.ResCode == "000")
                {
                    response.Status = 1;
                    response.Message = "Refund Successful";
                }
                else
                {
                    response.Status = 0;
                    response.Message = result.ResDesc;
                }

                // ---------------- DB log ----------------
                try
                {
                    var callbackdateTime = TransactionLogger.ToMySqlDateTime6(result.TimeStamp);
                    // The row is found by either CallBackTxnId or QRReqId, so OrgTxnId may be the
                    // bank transaction id from a callback or the QR request id. RefundAmount
                    // stores the validated amount, not a value from the bank.
                    string upd = $@"update merchanttransactions
                                            set RefundTxnId       = '{MySqlEsc(result.TxnId)}',
                                                RefundTxnRefId    = '{MySqlEsc(result.TxnRefId)}',
                                                RefundCustRefId   = '{MySqlEsc(result.CustRefId)}',
                                                RefundResCode     = '{MySqlEsc(result.ResCode)}',
                                                RefundResDesc     = '{MySqlEsc(result.ResDesc)}',
                                                RefundAmount      = '{amt.ToString("0.00", CultureInfo.InvariantCulture)}',
                                                RefundHMAC        = '{MySqlEsc(result.HMAC)}',
                                                RefundDateTime    = {(callbackdateTime == null ? "NULL" : "'" + callbackdateTime + "'")}
                                          where CallBackTxnId = '{MySqlEsc(req.OrgTxnId)}'
                                             or QRReqId       = '{MySqlEsc(req.OrgTxnId)}'";
                    MySqlHelper.ExecuteIUQuery(upd, 0);
                }
                catch (Exception dbEx)
                {
                    // A database failure is logged but does not change the reply, because the bank
                    // has already processed the refund.
                    TransactionLogger.LogToTextFile(null, "IDFC REFUND DB UPDATE ERROR : " + dbEx.ToString(), true);
                }

                // Returns 200 for both successful and declined refunds; Status and ResCode carry
                // the outcome.
                return Ok(response);
            }
            catch (Exception ex)
            {
                TransactionLogger.LogToTextFile(null, "IDFC REFUND ERROR : " + ex.ToString(), true);
                response.Message = "Refund request failed";
                return BadRequest(response);
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped. Reversing the order would double the
        /// backslash added for each quote. Null or empty input becomes an empty string, so such
        /// columns are written as '' rather than NULL.
        /// </summary>
        private static string MySqlEsc(string value)
        {
            return string.IsNullOrEmpty(value) ? "" : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Replaces every occurrence of each non-empty secret with ***. Null or empty secrets are
        /// skipped, and null or empty text is returned unchanged.
        /// </summary>
        private static string MaskSecrets(string text, params string[] secrets)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            foreach (var secret in secrets)
            {
                if (!string.IsNullOrEmpty(secret))
                    text = text.Replace(secret, "***");
            }
            return text;
        }

        /// <summary>
        /// Obtains an OAuth bearer token with the client-credentials grant, authenticating with a
        /// signed JWT assertion instead of a client secret. A new instance is built per request
        /// from header values.
        /// </summary>
        public class GenerateToken
        {
            private readonly string TokenUrl;
            private readonly string Audience;
            private readonly string ClientId;
            private readonly string Kid;
            private readonly string GrantType;
            private readonly string ClientAssertionType;
            /// <summary>
            /// Opens the certificate file loaded in GenerateClientAssertionJwt.
            /// </summary>
            private const string PfxPassword = "<CERT_PASSWORD>";

            public GenerateToken(string tokenUrl, string audience, string clientId, string kid, string grantType, string clientAssertionType)
            {
                TokenUrl = tokenUrl;
                Audience = audience;
                ClientId = clientId;
                Kid = kid;
                GrantType = grantType;
                ClientAssertionType = clientAssertionType;
            }

            /// <summary>
            /// Builds the signed client assertion. Its claims are jti (current Unix milliseconds),
            /// sub and iss set to ClientId, aud set to Audience, and exp set to now plus lifetime
            /// in Unix seconds; with 5 minutes, exp is now plus 300.
            /// </summary>
            private string GenerateClientAssertionJwt(TimeSpan lifetime)
            {
                // The certificate file is read from a fixed path under the application base
                // directory on every call; a missing file throws and the calling action returns
                // 400.
                var pfxPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "obtero", "qos.example.pfx");
                // EphemeralKeySet keeps the private key in memory instead of persisting it.
                // Exportable and MachineKeySet set how the key is loaded for signing.
                var cert = new X509Certificate2(
                    pfxPath,
                    PfxPassword,
                    X509KeyStorageFlags.MachineKeySet |
                    X509KeyStorageFlags.Exportable |
                    X509KeyStorageFlags.EphemeralKeySet
                );

                // Signing uses the certificate's RSA private key with RS256, which needs the PFX
                // to contain that key.
                var credentials = new SigningCredentials(new X509SecurityKey(cert), "RS256");

                // Two assertions created in the same millisecond would carry the same jti.
                var jti = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                var exp = DateTimeOffset.UtcNow.Add(lifetime).ToUnixTimeSeconds();

                var claims = new[]
                {
                    new Claim("jti", jti),
                    new Claim("sub", ClientId),
                    new Claim("iss", ClientId),
                    new Claim("aud", Audience),
                    new Claim("exp",exp.ToString(), ClaimValueTypes.Integer64)
                };

                var jwt = new JwtSecurityToken(claims: claims, signingCredentials: credentials);

                // Setting these header entries explicitly means the header carries the configured
                // Kid, rather than an identifier taken from the signing key.
                jwt.Header["alg"] = "RS256";
                jwt.Header["typ"] = "JWT";
                jwt.Header["kid"] = Kid;

                var handler = new JwtSecurityTokenHandler();
                return handler.WriteToken(jwt);
            }

            /// <summary>
            /// Each call signs a fresh assertion and makes a new token request. expires_in is never
            /// consulted, so tokens are not reused between actions.
            /// </summary>
            public async Task<TokenResponse> RequestBearerTokenAsync(string scope, TimeSpan clientAssertionLifetime)
            {
                var clientAssertion = GenerateClientAssertionJwt(clientAssertionLifetime);

                // Accept is restricted to JSON because the reply is parsed as JSON below.
                using var http = new HttpClient();
                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // The form fields follow the JWT-bearer client-assertion flow. The token endpoint
                // verifies client_assertion against the key registered for the client.
                var form = new Dictionary<string, string>
                {
                    ["grant_type"] = GrantType,
                    ["scope"] = scope,
                    ["client_id"] = ClientId,
                    ["client_assertion_type"] = ClientAssertionType,
                    ["client_assertion"] = clientAssertion
                };

                using var content = new FormUrlEncodedContent(form);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                // The request goes to TokenUrl, which comes straight from the caller's TokenUrl
                // header.
                using var resp = await http.PostAsync(TokenUrl, content);
                var respBody = await resp.Content.ReadAsStringAsync();

                // A non-success status throws with the endpoint's response body included, and that
                // text reaches the action's error log.
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"Token request failed ({(int)resp.StatusCode} {resp.ReasonPhrase}). Response: {respBody}");

                // The literal JSON null makes the deserializer return null, which is turned into
                // an exception here. Malformed JSON throws from the deserializer itself.
                var token = System.Text.Json.JsonSerializer.Deserialize<TokenResponse>(respBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                           ?? throw new InvalidOperationException("Token response was empty or invalid JSON.");

                // A parsed reply without a usable access_token is treated as a failure, so callers
                // can rely on a non-empty bearer.
                if (string.IsNullOrWhiteSpace(token.access_token))
                    throw new InvalidOperationException("Token response missing access_token.");

                return token;
            }

            /// <summary>
            /// Property names match the token endpoint's snake_case keys directly, and the
            /// case-insensitive option tolerates differing case.
            /// </summary>
            public sealed class TokenResponse
            {
                public string access_token { get; set; } = "";
                public string token_type { get; set; } = "";
                public int expires_in { get; set; }
                public string scope { get; set; } = "";
            }

        }
    }

    /// <summary>
    /// Acknowledgement body serialized by the webhook; it echoes the callback's fields with a fresh
    /// timestamp.
    /// </summary>
    public class MerchantStatusUpdateResponse
    {
        public string HMAC { get; set; }
        public string OperationName { get; set; }
        public string ResCode { get; set; }
        public string ResDesc { get; set; }
        public string TimeStamp { get; set; }
        public string TxnId { get; set; }
    }
    /// <summary>
    /// Shape of the bank's status callback body. The webhook reads only HMAC, TimeStamp, ResCode,
    /// ResDesc, TxnId and OrgTxnRefId from it.
    /// </summary>
    public class WebHookResponse
    {
        public string OperationName { get; set; }
        public string HMAC { get; set; }
        public string TimeStamp { get; set; }
        public string TxnId { get; set; }
        public string MerchantID { get; set; }
        public string SubMerchantID { get; set; }
        public string TerminalID { get; set; }
        public string PayerRespCode { get; set; }
        public string PayerRespDesc { get; set; }
        public string TxnType { get; set; }
        public string OrgTxnId { get; set; }
        public string OrgCustRefId { get; set; }
        public string OrgTxnRefId { get; set; }
        public string OrgTxnTimeStamp { get; set; }
        public string PayerMobileNumber { get; set; }
        public string PayeeMobileNumber { get; set; }
        public string PayerVirAddr { get; set; }
        public string PayeeVirAddr { get; set; }
        public string StatusUpdateRetryCount { get; set; }
        public string Amount { get; set; }
        public string Remarks { get; set; }
        public string ResCode { get; set; }
        public string ResDesc { get; set; }
    }


    // ---------------------------
    // Request/Response models
    // ---------------------------
    public class QrRequest
    {
        /// <summary>
        /// The QR model is serialized with these lowercase names and encrypted as-is, so renaming a
        /// property changes the JSON the bank receives.
        /// </summary>
        public QrHeader header { get; set; }
        public string qrNote { get; set; }
        public string virPayAddr { get; set; }
        public string qrInitiationMode { get; set; }
        public string qrRefId { get; set; }
        public string qrRefUrl { get; set; }
        public string qrRefCategory { get; set; }
        public QrAmount amount { get; set; }
    }

    public class QrHeader
    {
        public string reqId { get; set; }
        public string userId { get; set; }
        public string version { get; set; }
        public string clientID { get; set; }
        public string channel { get; set; }
        /// <summary>
        /// Newtonsoft writes this DateTime in ISO 8601 form inside the encrypted request.
        /// </summary>
        public DateTime timestamp { get; set; }
    }

    public class QrAmount
    {
        /// <summary>
        /// The amount is carried as a string, so its formatting is whatever the caller posted, with
        /// no parsing or validation here.
        /// </summary>
        public string value { get; set; }
        public string curr { get; set; }
    }

    public class QrResponse
    {
        public int status { get; set; }
        public string message { get; set; }
        public string error { get; set; }
        public DateTime timestamp { get; set; }
        public string reqId { get; set; }
        public string qrImage { get; set; }
        public string qrData { get; set; }
        public string qrTxnId { get; set; }
        public string qrRefId { get; set; }
    }
}
