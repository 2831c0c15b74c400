/*
 * Exposes POST endpoints that turn a comma-separated request body into an XML tag-details request,
 * sign it with an enveloped RSA-SHA256 XML signature and post it to a configured endpoint,
 * relaying the reply as 202 on success or 400 with an error text. GetTagDetails and ChkTxnDetails
 * use a blocking pipeline: TagDetails loads a request template through GetTagRequest, signs it
 * with SignXmlFile, saves a copy to disk, looks up the URL by API id and posts it with
 * PostDataToApi. GetTagIDDetails uses an async pipeline: TagIDDetailAsync builds the XML inline,
 * then calls SignTagXml, ResolveTagApiPath and PostTagDataToApiAsync. The async pipeline shares
 * static state built lazily from Config on first use and kept for the life of the process:
 * certificates, private key XML, one HttpClient and the resolved endpoint path. GetValidateTag
 * hands its body to SqlLiteLogic instead.
 */
using System.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using ValleBex.SqlLiteDB;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml;

using System.Net;
using System.Net.Security;

namespace ValleBex.Controllers
{
    [ApiController]
    public class TagDetailsController : ControllerBase
    {
        /// <summary>
        /// Endpoint URL cached for every request once ResolveTagApiPath has found it; once set it
        /// is never cleared, so configuration changes need a restart.
        /// </summary>
        private static string _tagApiPath;

        /// <summary>
        /// Reads the whole body as UTF-8 and logs it before handing it to TagDetails, so every raw
        /// request appears in the TagDetails log.
        /// </summary>
        [HttpPost]
        [Route("api/GetTagDetails")]
        public IActionResult GetTagDetails()
        {
            try
            {
                string Result = "0";
                using (StreamReader sr = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    Result = sr.ReadToEndAsync().Result;
                    SqlLiteDB.Common.WriteErrorLog("Request TagDetails data = " + Result, "TagDetails");
                }
                // Validation of the five-field format happens in TagDetails; this method only
                // catches failures while reading the body.
                return TagDetails(Result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Runs the same TagDetails pipeline as GetTagDetails, but without logging the raw request
        /// body.
        /// </summary>
        [HttpPost]
        [Route("api/ChkTxnDetails")]
        public IActionResult ChkTxnDetails()
        {
            try
            {
                string Result = "0";
                using (StreamReader sr = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    Result = sr.ReadToEndAsync().Result;
                }
                return TagDetails(Result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Passes the raw body straight to ValidateTag; no splitting or format checks are done
        /// here.
        /// </summary>
        [HttpPost]
        [Route("api/GetValidateTag")]
        public IActionResult GetValidateTag()
        {
            try
            {
                string Result = "0";
                using (StreamReader sr = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    Result = sr.ReadToEndAsync().Result;
                }
                return ValidateTag(Result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        private IActionResult ValidateTag(string Result)
        {
            try
            {
                // Started on the thread pool and not awaited, so the response does not wait for
                // the cleanup, and the cleanup may run at the same time as the validation below.
                Task.Run(() => SqlLiteLogic.DeleteExpiredBarcode());

                string _Response = SqlLiteLogic.ValidateTag(Result);
                // Accepted(string, object) gives a 202 whose Location header is "0" and whose body
                // is the validation result; the pipelines below follow the same pattern.
                return Accepted("0", _Response);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Expects exactly five comma-separated fields, for example "P1,PL2,TXN9,8,1": project id,
        /// plaza id, search data (also used as the saved file name), file type / API id, and an
        /// integer type. Every failure, including exceptions, becomes a 400 whose body is a message
        /// or the exception text.
        /// </summary>
        private IActionResult TagDetails(string Result)
        {
            try
            {
                string[] arrinput = Result.Split(",");
                // Four or six fields fail here; a comma inside any value shifts the count the same
                // way.
                if (arrinput.Length.Equals(5))
                {
                    // Convert.ToInt32 runs before anything else, so a non-numeric fifth field
                    // throws FormatException and is reported by the outer catch.
                    string strRequestXML = GetTagRequest(arrinput[0], arrinput[1], arrinput[2], arrinput[3], Convert.ToInt32(arrinput[4]));

                    if (!string.IsNullOrEmpty(strRequestXML))
                    {
                        bool IsValid = false;
                        // SignXmlFile returns the signed XML when IsValid is true, and otherwise
                        // the exception text, which is then sent back as the 400 body.
                        string _file = SignXmlFile(strRequestXML, Config.ApiCertificatePath, out IsValid);
                        if (IsValid)
                        {
                            // Signed requests are stored in one folder per day under ReqFilePath.
                            string _path = Config.ReqFilePath + Config.Seperator + DateTime.Now.ToString("yyyy-MM-dd");
                            string FileName = arrinput[2];

                            // The copy is written before the API id is checked, so a request
                            // rejected just below still leaves a saved file.
                            SqlLiteDB.Common.SaveBlacklistDataToXML(FileName, _file, _path);

                            // The fourth field does two jobs: it is the FastagReq_FileID passed to
                            // GetTagRequest and the APIID used to pick the endpoint row.
                            if (!int.TryParse(arrinput[3], out int apiId))
                            {
                                return BadRequest("Invalid API id.");
                            }

                            // If no row matches, Rows[0] below throws and the outer catch returns
                            // the exception message as a 400.
                            DataTable dtApiDetails = MySqlHelper.GetDataTableByQuery("Select * from fastagapiconfig where APIID = '" + apiId + "';");

                            // Column index 2 of the config row is used as the endpoint URL; the
                            // lookup in ResolveTagApiPath reads the same column.
                            string _responseText = PostDataToApi(dtApiDetails.Rows[0][2].ToString(), _file, out IsValid);

                            if (IsValid)
                            {
                                return Accepted("0", _responseText);
                            }
                            else
                            {
                                return BadRequest(_responseText);
                            }
                        }
                        else
                        {
                            return BadRequest(_file);
                        }
                    }
                    else
                    {
                        return BadRequest("Request data not found.");
                    }
                }
                else
                {
                    return BadRequest("Invalid string. Example= 1,searchdata,1");
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("api/GetTagIDDetails")]
        public async Task<IActionResult> GetTagIDDetails()
        {
            // A single stopwatch covers the whole request, and every TagLogger entry records its
            // elapsed milliseconds, so log lines show timing from the start of the request.
            var sw = Stopwatch.StartNew();
            string result;
            try
            {
                using (var sr = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    result = await sr.ReadToEndAsync();
                }
            }
            catch (Exception ex)
            {
                TagLogger.Error("-", "ReadBody", ex, sw.ElapsedMilliseconds);
                return BadRequest("Unable to read request body.");
            }
            return await TagIDDetailAsync(result, sw);
        }

        /// <summary>
        /// Expects "token,txn". The token is a tag id or a vehicle plate, and txn is the
        /// transaction id that becomes msgId and Txn id in the XML and tags every log line. Until
        /// the split succeeds, logs use "-" as the transaction.
        /// </summary>
        private async Task<IActionResult> TagIDDetailAsync(string request, Stopwatch sw)
        {
            string txn = "-";
            try
            {
                // A null body leaves arrinput null and takes the malformed branch instead of
                // throwing.
                string[] arrinput = request?.Split(",");
                if (arrinput == null || arrinput.Length != 2)
                {
                    TagLogger.Write(TagLogLevel.WARN, txn, "Validate", "Malformed request, expected 2 comma-separated fields. Raw=" + request, sw.ElapsedMilliseconds);
                    return BadRequest("Invalid string. Example= 1,searchdata,1");
                }

                // Assigned before any other step, so log lines from later failures carry the
                // transaction id.
                txn = arrinput[1];

                string token = arrinput[0];
                // A token longer than 19 characters goes into tagId, and anything shorter goes
                // into plate; for example, the 10-character "AB12CD3456" becomes the plate and
                // tagId stays empty. Exactly one of the two is ever filled.
                string tagId = token.Length > 19 ? token : string.Empty;
                string plate = token.Length > 19 ? string.Empty : token;
                // The lane is txn without its last 12 characters: a 15-character txn "L03" plus 12
                // digits gives lane "L03". A txn shorter than 12 characters makes Substring throw,
                // and the outer catch returns a 400.
                string lane = txn.Substring(0, txn.Length - 12);

                TagLogger.Write(TagLogLevel.INFO, txn, "Request Received From Lane",
                    "lane No.=" + (lane.Length == 0 ? "-" : lane) + "tagId=" + (tagId.Length == 0 ? "-" : tagId) + " plate=" + (plate.Length == 0 ? "-" : plate),
                    sw.ElapsedMilliseconds);

                // The same timestamp, two seconds before now, is written to both Head ts and Txn
                // ts.
                string ts = DateTime.Now.AddSeconds(-2).ToString("yyyy-MM-ddTHH:mm:ss");
                // Values are escaped so that characters such as &, < or quotes in the request
                // cannot break the attribute syntax of the XML built below.
                string xmlTxn = System.Security.SecurityElement.Escape(txn);
                string xmlPlate = System.Security.SecurityElement.Escape(plate);
                string xmlTagId = System.Security.SecurityElement.Escape(tagId);
                // The string must stay well-formed XML, because SignTagXml parses it with LoadXml
                // before signing.
                string strRequest = "<etc:ReqTagDetails xmlns:etc=\"http://npci.org/etc/schema/\">" + "<Head ver=\"1.0\" ts=\"" + ts + "\" orgId=\"" + Config.OrgID + "\" msgId=\"" + xmlTxn + "\" />" + "<Txn id=\"" + xmlTxn + "\" note=\"\" refId=\"\" refUrl=\"\" ts=\"" + ts + "\" type=\"FETCH\" orgTxnId=\"\">" + "<Vehicle TID=\"\" vehicleRegNo=\"" + xmlPlate + "\" tagId=\"" + xmlTagId + "\" />" + "</Txn>" + "</etc:ReqTagDetails>";

                long msBeforeSign = sw.ElapsedMilliseconds;
                // Signing happens before the endpoint is resolved, so a signing failure is
                // reported even when no endpoint is configured.
                string signed = SignTagXml(strRequest, txn, out bool validSign);
                if (!validSign)
                {
                    TagLogger.Write(TagLogLevel.ERROR, txn, "Sign", "Signing failed. Detail=" + TagTruncate(signed, 500), sw.ElapsedMilliseconds);
                    return BadRequest(signed);
                }
                TagLogger.Write(TagLogLevel.INFO, txn, "Sign", "Signed OK in " + (sw.ElapsedMilliseconds - msBeforeSign) + "ms", sw.ElapsedMilliseconds);

                // An empty result means neither Config nor the database produced a URL; that state
                // is not cached, so the next request tries again.
                string apiPath = ResolveTagApiPath(txn);
                if (string.IsNullOrEmpty(apiPath))
                {
                    return BadRequest("Tag detail API endpoint not configured.");
                }

                // The tuple carries the body or error text, whether the HTTP status was 200 or
                // 202, the numeric status (0 when no response arrived) and the milliseconds spent
                // on the call.
                var (responseText, isValid, statusCode, bankMs) = await PostTagDataToApiAsync(apiPath, signed, txn);

                if (isValid)
                {
                    TagLogger.Write(TagLogLevel.INFO, txn, "Response Received", "SUCCESS http=" + statusCode + " bankCall=" + bankMs + "ms", sw.ElapsedMilliseconds);
                    return Accepted("0", responseText);
                }

                TagLogger.Write(TagLogLevel.WARN, txn, "Response Received", "FAILED http=" + statusCode + " bankCall=" + bankMs + "ms detail=" + TagTruncate(responseText, 500), sw.ElapsedMilliseconds);
                return BadRequest(responseText);
            }
            catch (Exception ex)
            {
                TagLogger.Error(txn, "Pipeline", ex, sw.ElapsedMilliseconds);
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Posts through the shared _tagBankClient, which carries the client certificates, the
        /// headers and Config.TimeOutInSec as its timeout. The call never throws: every failure
        /// comes back as text with isValid false.
        /// </summary>
        private async Task<(string response, bool isValid, int statusCode, long bankMs)> PostTagDataToApiAsync(string apiPath, string xmlPayload, string txn)
        {
            string result = "0";
            bool isValid = false;
            int statusCode = 0;
            var sw = Stopwatch.StartNew();

            int attempt = 1;
            // attempt starts at 1 and the bound is 1, so one attempt is made. Timeouts and
            // transport errors fall through to attempt++ and leave the loop; other exceptions
            // break out directly.
            while (attempt <= 1)
            {
                try
                {
                    TagLogger.Write(TagLogLevel.DEBUG, txn, "BankCall", "Attempt " + attempt + " -> " + apiPath, -1);

                    using (var content = new StringContent(xmlPayload, Encoding.UTF8, "application/xml"))
                    using (HttpResponseMessage response = await _tagBankClient.Value.PostAsync(apiPath, content))
                    {
                        // The body is read before the status is checked, so error responses also
                        // keep their body for the error text.
                        string payload = await response.Content.ReadAsStringAsync();

                        statusCode = (int)response.StatusCode;
                        // Only 200 and 202 count as success. For example, a 500 response becomes
                        // "Status Code=500, Error=<body>".
                        isValid = (statusCode == 200 || statusCode == 202);
                        result = isValid ? payload : ("Status Code=" + statusCode + ", Error=" + payload);
                        break;
                    }
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    // HttpClient reports its own Timeout as TaskCanceledException, so this text
                    // assumes cancellation came from the configured timeout.
                    result = "Bank API timed out after " + Config.TimeOutInSec + "s.";
                    TagLogger.Write(TagLogLevel.ERROR, txn, "BankCall", "Attempt " + attempt + " timed out.", sw.ElapsedMilliseconds);
                }
                catch (HttpRequestException httpEx)
                {
                    result = "Transport error=" + httpEx.Message;
                    TagLogger.Write(TagLogLevel.ERROR, txn, "BankCall", "Attempt " + attempt + " transport failure: " + httpEx.Message, sw.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    result = "Error=" + ex.Message;
                    TagLogger.Error(txn, "BankCall", ex, sw.ElapsedMilliseconds);
                    break;
                }

                attempt++;
            }

            // Measures only the HTTP call, separately from the request-wide stopwatch that the
            // caller holds.
            long bankMs = sw.ElapsedMilliseconds;
            if (bankMs > 1000)
            {
                TagLogger.Write(TagLogLevel.WARN, txn, "BankCall", "SLOW bank response: " + bankMs + "ms", bankMs);
            }

            return (result, isValid, statusCode, bankMs);
        }

        /// <summary>
        /// Loads the XML and adds an enveloped signature whose empty Reference Uri covers the whole
        /// document: SHA-256 digest, RSA-SHA256 signature, and a KeyInfo holding the certificate
        /// and its subject name. It returns the signed document, or the exception text with IsValid
        /// false.
        /// </summary>
        private static string SignTagXml(string textToSigning, string txn, out bool IsValid)
        {
            string resultVal;
            try
            {
                var cert = _tagSignCert.Value;

                XmlDocument doc = new XmlDocument();
                // Whitespace-only nodes are dropped at load, so the text that is signed matches
                // the compact OuterXml returned.
                doc.PreserveWhitespace = false;
                doc.LoadXml(textToSigning);

                SignedXml signer = new SignedXml(doc);
                Reference reference = new Reference();
                // The enveloped transform leaves the Signature element out of the digest, so
                // appending it to the root afterwards does not break the digest.
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
                reference.Uri = "";
                signer.AddReference(reference);

                // The key is rebuilt for each call from the cached XML; PersistKeyInCsp = false
                // stops the imported key from being stored in a key container when it is disposed.
                using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048))
                {
                    key.PersistKeyInCsp = false;
                    key.FromXmlString(_tagSignKeyXml.Value);

                    KeyInfo keyInfo = new KeyInfo();
                    KeyInfoX509Data kx509 = new KeyInfoX509Data(cert);
                    kx509.AddSubjectName(cert.Subject);
                    keyInfo.AddClause(kx509);
                    signer.KeyInfo = keyInfo;
                    signer.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                    signer.SigningKey = key;
                    signer.ComputeSignature();

                    // The Signature becomes the last child of the root element, after Txn.
                    doc.DocumentElement.AppendChild(doc.ImportNode(signer.GetXml(), true));
                }

                // Strips any XML declaration, so the output begins directly with the root element.
                if (doc.FirstChild is XmlDeclaration)
                {
                    doc.RemoveChild(doc.FirstChild);
                }

                IsValid = true;
                resultVal = doc.OuterXml;
            }
            catch (Exception ex)
            {
                TagLogger.Error(txn, "SignTagXml", ex, -1);
                // The whole exception text, stack trace included, becomes the result, and
                // TagIDDetailAsync returns it as the 400 body.
                resultVal = ex.ToString();
                IsValid = false;
            }
            return resultVal;
        }

        /// <summary>
        /// Resolves the endpoint once per process with double-checked locking: Config.ReqTagApiPath
        /// wins if it has at least 20 characters, otherwise the first active database row for APIID
        /// 14 or 8 is used. A found value is also written back to Config.ReqTagApiPath.
        /// </summary>
        private static string ResolveTagApiPath(string txn)
        {
            // Fast path without the lock once a value has been cached.
            if (!string.IsNullOrEmpty(_tagApiPath))
            {
                return _tagApiPath;
            }
            lock (_tagApiPathLock)
            {
                // Checked again inside the lock because another request may have set the value
                // while this one was waiting.
                if (!string.IsNullOrEmpty(_tagApiPath))
                {
                    return _tagApiPath;
                }
                if (!string.IsNullOrEmpty(Config.ReqTagApiPath) && Config.ReqTagApiPath.Length >= 20)
                {
                    _tagApiPath = Config.ReqTagApiPath;
                }
                else
                {
                    // With no ORDER BY, which row comes first when both IDs are active depends on
                    // the database; column 2 is taken as the URL.
                    DataTable dt = MySqlHelper.GetDataTableByQuery("Select * from fastagapiconfig where APIID In (14,8) and Active=1;");
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        TagLogger.Write(TagLogLevel.ERROR, txn, "Config", "No active row in fastagapiconfig for APIID In (14,8).", -1);
                        // Returns without caching, so every request repeats the database query
                        // until a row exists.
                        return string.Empty;
                    }
                    _tagApiPath = dt.Rows[0][2].ToString();
                    Config.ReqTagApiPath = _tagApiPath;
                }
                TagLogger.Write(TagLogLevel.INFO, txn, "Config", "Tag detail endpoint resolved: " + _tagApiPath, -1);
                return _tagApiPath;
            }
        }

        /// <summary>
        /// Limits long texts in log lines: a 600-character string with max 500 becomes its first
        /// 500 characters plus "...[truncated]". Null, empty or short strings are returned
        /// unchanged.
        /// </summary>
        private static string TagTruncate(string s, int max)
        {
            if (!string.IsNullOrEmpty(s) && s.Length > max)
            {
                return s.Substring(0, max) + "...[truncated]";
            }
            return s;
        }

        /// <summary>
        /// Blocking post used by TagDetails. The transport depends on Config: a plain client when
        /// SSLCertificatePath is shorter than 10 characters, otherwise a client with certificates
        /// and the two client headers. A new HttpClient is created and disposed on every call.
        /// </summary>
        private string PostDataToApi(string ApiPath, string Result, out bool IsValid)
        {
            IsValid = false;
            string result = "0";
            try
            {
                // A null SSLCertificatePath throws here; the catch below turns that into an
                // "Error=" result with IsValid false.
                if (Config.SSLCertificatePath.Length < 10)
                {
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(Config.TimeOutInSec);
                        var content = new StringContent(Result, Encoding.UTF8, "application/xml");

                        SqlLiteDB.Common.WriteErrorLog("PostDataToApi-0 Request going to bank", "TagDetails");
                        // Wait() and .Result block the request thread; an exception from the task
                        // arrives wrapped in AggregateException, and its message is what reaches
                        // the "Error=" result.
                        var response = client.PostAsync(ApiPath, content);
                        response.Wait();
                        result = response.Result.Content.ReadAsStringAsync().Result;
                        int statusnumber = (int)response.Result.StatusCode;

                        if (statusnumber.Equals(200) || statusnumber.Equals(202)) IsValid = true;
                        else result = "Status Code=" + statusnumber + ", Error=" + response.Result.Content.ReadAsStringAsync().Result;

                        SqlLiteDB.Common.WriteErrorLog("PostDataToApi(" + statusnumber + ") : ", "TagDetails");
                        }
                }
                else if (Config.IsDualAPI.Equals("1") && Config.TagDetailURL.Length > 10)
                {
                    // Dual-API branch: a 200 or 202 succeeds, and 400 to 599 becomes an error
                    // text. Any other status, such as 3xx, leaves IsValid false with the raw body
                    // as the result.
                    bool isBankCommunication = false;

                    var handler = GetCertificate();
                    using (var client = new HttpClient(handler))
                    {
                        client.Timeout = TimeSpan.FromSeconds(Config.TimeOutInSec);

                        client.DefaultRequestHeaders.Add("X-IBM-Client-Secret", Config.ClientSecret);
                        client.DefaultRequestHeaders.Add("X-IBM-Client-Id", Config.ClientID);

                        var content = new StringContent(Result, Encoding.UTF8, "application/xml");

                        SqlLiteDB.Common.WriteErrorLog("PostDataToApi-1 Request going to bank", "TagDetails");
                        var response = client.PostAsync(ApiPath, content);
                        response.Wait();
                        result = response.Result.Content.ReadAsStringAsync().Result;
                                                
                        int statusnumber = (int)response.Result.StatusCode;

                        if (statusnumber.Equals(200) || statusnumber.Equals(202)) 
                        {
                            IsValid = true;
                            isBankCommunication = false;
                        }
                        else if (statusnumber >= 400 && statusnumber < 600)
                        {
                            IsValid = false;
                            isBankCommunication = false;
                            result = "Status Code=" + statusnumber + ", Error=" + response.Result.Content.ReadAsStringAsync().Result;
                        }
                        else
                        {
                            isBankCommunication = true;
                        }

                        SqlLiteDB.Common.WriteErrorLog("PostDataToApi(" + statusnumber + ") : Status:", "TagDetails");
                        }
                }
                else
                {
                    // Default certificate branch: any status other than 200 or 202 becomes "Status
                    // Code=..., Error=<body>".
                    var handler = GetCertificate();
                    using (var client = new HttpClient(handler))
                    {
                        client.Timeout = TimeSpan.FromSeconds(Config.TimeOutInSec);

                        client.DefaultRequestHeaders.Add("X-IBM-Client-Secret", Config.ClientSecret);
                        client.DefaultRequestHeaders.Add("X-IBM-Client-Id", Config.ClientID);

                        var content = new StringContent(Result, Encoding.UTF8, "application/xml");

                        SqlLiteDB.Common.WriteErrorLog("PostDataToApi-1 Request going to bank", "TagDetails");
                        var response = client.PostAsync(ApiPath, content);
                        response.Wait();
                        result = response.Result.Content.ReadAsStringAsync().Result;                       
                        
                        int statusnumber = (int)response.Result.StatusCode;
                        if (statusnumber.Equals(200) || statusnumber.Equals(202)) IsValid = true;
                        else result = "Status Code=" + statusnumber + ", Error=" + response.Result.Content.ReadAsStringAsync().Result;
                                                
                        SqlLiteDB.Common.WriteErrorLog("PostDataToApi(" + statusnumber + ") : ", "TagDetails");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception is not logged here.
                result = "Error=" + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Async variant that makes up to two attempts: any HTTP response, success or not, ends the
        /// loop, and only exceptions lead to a second try. After two failures the result holds the
        /// last error text. The client is created here and disposed in finally.
        /// </summary>
        private async Task<(string response, bool isValid)> PostDataToApiAsync(string apiPath, string xmlPayload)
        {
            bool isValid = false;
            string result = "0";

                int maxRetries = 2;
                int attempt = 0;

                HttpClient client = string.IsNullOrWhiteSpace(Config.SSLCertificatePath) || Config.SSLCertificatePath.Length < 10 ? new HttpClient() : new HttpClient(GetCertificate());

            StringContent content = null;
            try
            {
                if (Config.SSLCertificatePath.Length >= 10)
                {
                    client.DefaultRequestHeaders.Add("X-IBM-Client-Secret", Config.ClientSecret);
                    client.DefaultRequestHeaders.Add("X-IBM-Client-Id", Config.ClientID);
                }

                content = new StringContent(xmlPayload, Encoding.UTF8, "application/xml");

                SqlLiteDB.Common.WriteErrorLog($"PostDataToApi: Sending request to bank.", "TagDetails");

                // The same StringContent instance is posted on each attempt.
                while (attempt < maxRetries)
                {
                    attempt++;
                    try
                    {
                        using (HttpResponseMessage response = await client.PostAsync(apiPath, content))
                        {
                            string bankResponse = await response.Content.ReadAsStringAsync();
                            result = bankResponse;
                            int statusCode = (int)response.StatusCode;

                            if (statusCode == 200 || statusCode == 202)
                            {
                                isValid = true;
                            }
                            else
                            {
                                result = $"Status Code={statusCode}, Error={result}";
                            }

                            SqlLiteDB.Common.WriteErrorLog($"PostDataToApi({statusCode}): {result}", "TagDetails");
                            break; // Exit retry loop on success or non-timeout error
                        }
                    }
                    catch (TaskCanceledException ex)
                    {
                        result = $"Error=" + ex.Message;
                        SqlLiteDB.Common.WriteErrorLog($"TaskCanceledException in PostDataToApi: {ex.Message}", "TagDetails");
                    }
                    catch (Exception ex)
                    {
                        result = $"Error=" + ex.Message;
                        SqlLiteDB.Common.WriteErrorLog($"Exception in PostDataToApi: {ex.Message}", "TagDetails");
                    }
                }

                return (result, isValid);
            }
            finally
            {
                client?.Dispose();
            }
        }

        /// <summary>
        /// Builds a new handler with two client certificates: the one at SSLCertificatePath and the
        /// password-protected one at ApiCertificatePath. Both are loaded before either is added, so
        /// if either load fails the handler is returned with no client certificates and the call
        /// goes out without them.
        /// </summary>
        public static HttpClientHandler GetCertificate()
        {
            HttpClientHandler handler = new HttpClientHandler();
            try
            {
                X509Certificate2 cert = new X509Certificate2(Config.SSLCertificatePath);
                X509Certificate2 cert2 = new X509Certificate2(Config.ApiCertificatePath, Config.PrivatekeyPwd);
                handler.ClientCertificates.Add(cert);
                handler.ClientCertificates.Add(cert2);
            }
            catch(Exception ex)
            {
                SqlLiteDB.Common.WriteErrorLog("GetCertificate = Error : " + ex.ToString(), "TagDetails");
            }
            return handler;
        }

        /// <summary>
        /// Signs like SignTagXml but loads the certificate from CertificatePath on each call, with
        /// Config.PrivatekeyPwd. On failure it logs the exception and returns its text with IsValid
        /// false.
        /// </summary>
        public static string SignXmlFile(string textToSigning, string CertificatePath, out bool IsValid)
        {
            string resultVal = "";
            try
            {
                XmlDocument doc = new XmlDocument();

                doc.PreserveWhitespace = false;
                doc.LoadXml(textToSigning);

                SignedXml signer = new SignedXml(doc);
                Reference reference = new Reference();

                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
                reference.Uri = "";

                signer.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                // Exportable is needed so that ToXmlString(true) on the next line can export the
                // private key parameters.
                X509Certificate2 cert2 = new X509Certificate2(CertificatePath, Config.PrivatekeyPwd, X509KeyStorageFlags.Exportable);

                string privateKeyXml = cert2.PrivateKey.ToXmlString(true);

                RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);
                key.PersistKeyInCsp = false;

                key.FromXmlString(privateKeyXml);

                KeyInfoX509Data X509KeyInfo = new KeyInfoX509Data(cert2);
                X509KeyInfo.AddSubjectName(cert2.Subject);
                keyInfo.AddClause(X509KeyInfo);

                signer.KeyInfo = keyInfo;

                signer.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
                signer.SigningKey = key;
                signer.ComputeSignature();
                XmlElement signatureElement = signer.GetXml();
                doc.DocumentElement.AppendChild(doc.ImportNode(signatureElement, true));

                if (doc.FirstChild is XmlDeclaration)
                {
                    doc.RemoveChild(doc.FirstChild);
                }
                IsValid = true;
                resultVal = doc.OuterXml;
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog("SignXmlFile() " + ex.ToString(), "TagDetails");
                resultVal = ex.ToString();
                IsValid = false;
            }
            return resultVal;
        }

        /// <summary>
        /// Calls the stored procedure with the plaza, project, file type and search data, then uses
        /// the first cell of the first table as the XML request template. It returns an empty
        /// string when no data is found or on error, and TagDetails reports that as "Request data
        /// not found."
        /// </summary>
        private string GetTagRequest(string projectId, string plazaId, string SearchData, string fileType, int Type)
        {
            DataTable dt = new DataTable();
            string strReq = "";
            try
            {
                Dictionary<string, string> dictionary = new Dictionary<string, string>();
                dictionary.Add("ProjectID", projectId);
                dictionary.Add("PlazaID", plazaId);
                dictionary.Add("FastagReq_FileID", fileType);
                dictionary.Add("CCHTRANSACTIONID", SearchData);
                dictionary.Add("OperationType", "1");

                // OperationType is always sent as "1"; the Type argument is not passed to the
                // procedure.
                DataSet ds = MySqlHelper.GetDataTableByProcedure(dictionary, "usp_FasTag_RequestBlacklist_Get");

                if (ds != null && ds.Tables.Count > 0)
                {
                    dt = ds.Tables[0];
                }

                // A null DataSet or one with no tables leaves dt as the empty table created above,
                // so both cases end here.
                if (dt == null || dt.Rows.Count == 0)
                {
                    SqlLiteDB.Common.WriteErrorLog("Data not found for FastagReq_FileID = 8", "GetTagRequest()");
                    return strReq;
                }
                if (fileType == "8")
                {
                    strReq = dt.Rows[0][0].ToString();
                }
                else
                {
                    strReq = dt.Rows[0][0].ToString();
                }
            }
            catch (Exception ex)
            {
                SqlLiteDB.Common.WriteErrorLog("Failed to found Data Table from stored procedure GetTagRequest(), Err=" + ex.Message, "TagDetails");
            }
            // Each "$RequestNo" placeholder becomes a 16-digit timestamp: two digits each for
            // year, month, day, hour, minute and second, then four digits of fractional seconds.
            // On an empty template, Replace returns an empty string.
            return strReq.Replace("$RequestNo", DateTime.Now.ToString("yyMMddHHmmssffff"));
        }

        // Cache the loaded bank certificates for the process lifetime.
        private static readonly System.Lazy<X509Certificate2> _tagSslCert = new System.Lazy<X509Certificate2>(() => new X509Certificate2(Config.SSLCertificatePath), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Used only as a TLS client certificate. With ExecutionAndPublication, Lazy caches an
        /// exception from a bad path or password and rethrows it on every later access until the
        /// process restarts.
        /// </summary>
        private static readonly System.Lazy<X509Certificate2> _tagApiPfx = new System.Lazy<X509Certificate2>(() => new X509Certificate2(Config.ApiCertificatePath, Config.PrivatekeyPwd, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Loaded separately with Exportable so that _tagSignKeyXml can export the private key as
        /// XML for signing.
        /// </summary>
        private static readonly System.Lazy<X509Certificate2> _tagSignCert = new System.Lazy<X509Certificate2>(() => new X509Certificate2(Config.ApiCertificatePath, Config.PrivatekeyPwd, X509KeyStorageFlags.Exportable), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        // Cache the private key's XML once.
        private static readonly System.Lazy<string> _tagSignKeyXml = new System.Lazy<string>(() => _tagSignCert.Value.PrivateKey.ToXmlString(true), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        // Shared for the process lifetime: do NOT wrap this HttpClient in `using` at the call site.
        private static readonly System.Lazy<HttpClient> _tagBankClient = new System.Lazy<HttpClient>(() =>
        {
            // Pooled connections are replaced after 10 minutes, so DNS changes are picked up by
            // this long-lived client.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(10),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 64,
                AutomaticDecompression = System.Net.DecompressionMethods.All
            };

            // Same 10-character test as the blocking path; the certificates and headers are
            // attached only when it passes.
            bool useCert = !string.IsNullOrWhiteSpace(Config.SSLCertificatePath) && Config.SSLCertificatePath.Length >= 10;
            if (useCert)
            {
                handler.SslOptions = new SslClientAuthenticationOptions
                {
                    ClientCertificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection { _tagSslCert.Value, _tagApiPfx.Value }
                };
            }

            // Config values are read once when this factory runs; later changes to the timeout,
            // certificates or client headers do not affect this client.
            var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(Config.TimeOutInSec) };
            if (useCert)
            {
                if (!string.IsNullOrEmpty(Config.ClientSecret)) client.DefaultRequestHeaders.Add("X-IBM-Client-Secret", Config.ClientSecret);
                if (!string.IsNullOrEmpty(Config.ClientID)) client.DefaultRequestHeaders.Add("X-IBM-Client-Id", Config.ClientID);
            }
            TagLogger.Write(TagLogLevel.INFO, "-", "Startup", "GetTagIDDetails HttpClient ready. clientCert=" + useCert + " timeout=" + Config.TimeOutInSec + "s", -1);
            return client;
        }, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        /// <summary>
        /// Guards the first assignment of _tagApiPath in ResolveTagApiPath.
        /// </summary>
        private static readonly object _tagApiPathLock = new object();
    }
}
