/*
 * These are HTTP endpoints that issue passes, record their validation counters, and check them by
 * barcode or by plate number. Each public action reads the whole request body as plain UTF-8 text
 * and hands it to a private method, which parses comma-separated fields or uses the text as a key.
 * Pass records live in the shared PassList.lstIssuePassData cache, which is always touched under
 * PassList.LockObject, and are written through SqlLiteLogic; lookups fall back to SqlLiteLogic
 * when the cache has no match. When BaseData.ServiceRunningOn is "2", issue and validation bodies
 * are also posted to BaseData.PlazaServicePath, and bodies the central server did not take are
 * queued in PassList failure lists and re-sent after a later post gets an answer. Results go back
 * as 202 responses carrying a status value.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ValleBex.SqlLiteDB;
using static ValleBex.SqlLiteDB.Common;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace ValleBex.Controllers
{
    [ApiController]
    public class PassValidateController : ControllerBase
    {
        /// <summary>
        /// The body is the barcode, and the lookup gets type 2 (the plate lookup passes 1 instead).
        /// </summary>
        [HttpPost]
        [Route("GetValidatedPassDetails")]

        public IActionResult GetValidatedPassDetails()
        {
            string results = "";
            using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                // This blocks until the whole body is read. The text is used as is, with no
                // trimming, so a trailing newline becomes part of the barcode compared below.
                results = reader.ReadToEndAsync().Result;
            }

            return this.GetValidatedPassDetails(2, results);
        }

        /// <summary>
        /// The body is the plate number; the answer is a status string, with the barcode appended
        /// when a pass is found.
        /// </summary>
        [HttpPost]
        [Route("GetValidatedPassByPlateNumner")]

        public IActionResult GetValidatedPassByPlateNumber()
        {
            string results = "";
            using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                results = reader.ReadToEndAsync().Result;
            }

            return this.GetValidatedPassByPlateNumber(results);
        }

        /// <summary>
        /// Returns 202 with a number: 1 when the pass may still be used, 2 when its final out is
        /// set, and 0 when no pass matches or a round pass has a first out but no final out. Any
        /// exception returns 400 with its message instead.
        /// </summary>
        private IActionResult GetValidatedPassDetails(int type, string id)
        {
            string returnstatus = "0";
            try
            {
                string _value = "";

                // LastOrDefault picks the newest cached entry for the barcode, because issuing
                // adds entries without removing older ones that have the same barcode.
                PassData _passDetails; lock (PassList.LockObject) _passDetails = PassList.lstIssuePassData.LastOrDefault(p => p.BarcodeData == id);
                Common.WriteEventLog("Request Pass ID " + id, "IssuePassDetails");

                if (_passDetails == null)
                {
                    var _issue = new SqlLiteLogic();

                    // On a cache miss the database is queried with type and id, and the first row
                    // is taken; the result stays null when no row comes back.
                    _passDetails = _issue.GetAllBarcodeDetails(type,id).FirstOrDefault();
                }

                if (_passDetails != null)
                {
                    if (_passDetails.ValidateType.Equals(1)) // Single
                    {
                        if (_passDetails.FinalOut.Equals(0)) returnstatus = "1";
                        else returnstatus = "2"; // Expired
                    }
                    else // Round
                    {
                        // For example, FisrtOut 1 with FinalOut 0 hits neither branch, so the
                        // status stays 0, which is the same answer the caller gets for an unknown
                        // pass.
                        if (_passDetails.FisrtOut.Equals(0) && _passDetails.FinalOut.Equals(0)) returnstatus = "1";
                        else if (!_passDetails.FinalOut.Equals(0)) returnstatus = "2"; // Expired
                    }

                    // The serialized pass is only written to the event log below; the response
                    // carries just the number.
                    _value = JsonConvert.SerializeObject(_passDetails);

                }
                else _value = "No data found";

                Common.WriteEventLog("Rreturn data " + _value, "IssuePassDetails");

            }
            catch (Exception ex)
            {
                returnstatus = "-1";
                Common.WriteErrorLog(id + ", Err=" + ex.Message, "IssuePassDetails");
                return BadRequest(ex.Message);
            }

            return Accepted(Convert.ToDouble(returnstatus));
        }

        private IActionResult GetValidatedPassByPlateNumber(string id)
        {
            string returnstatus = "0";
            try
            {
                // Only open passes (FinalOut 0) match in the cache, and plates are compared
                // case-insensitively through ToUpper, so "ab12" matches plate "AB12".
                PassData _passDetails; lock (PassList.LockObject) _passDetails = PassList.lstIssuePassData.FirstOrDefault(p => p.PlateNumber.ToUpper() == id.ToUpper() && p.FinalOut.Equals(0));

                if (_passDetails == null)
                {
                    var _issue = new SqlLiteLogic();

                    // With no open cached pass, the database query is made with type 1 and the
                    // plate text.
                    _passDetails = _issue.GetAllBarcodeDetails(1, id).FirstOrDefault();
                }

                if (_passDetails != null)
                {
                    if (_passDetails.ValidateType.Equals(1)) // Single
                    {
                        if (_passDetails.FinalOut.Equals(0)) returnstatus = "1";
                        else returnstatus = "2"; // Expired
                    }
                    else // Round
                    {
                        if (_passDetails.FisrtOut.Equals(0) && _passDetails.FinalOut.Equals(0)) returnstatus = "1";
                        else if (!_passDetails.FinalOut.Equals(0)) returnstatus = "2"; // Expired
                    }

                    // For example, "1,P0000000000000001". When no pass is found the status stays
                    // "0" with no comma.
                    returnstatus = returnstatus +","+ _passDetails.BarcodeData;
                }

            }
            catch (Exception ex)
            {
                returnstatus = "-1";
                Common.WriteErrorLog(id + ", Err=" + ex.Message, "IssuePassDetails");
                return BadRequest(ex.Message);
            }

            // The first argument is the location string of the 202 result; the body is the status
            // string.
            return Accepted("",returnstatus);
        }

        [HttpPost]
        [Route("AddValidatedPassDetails")]
       
        public IActionResult AddValidatedPassDetails()
        {
            string results = "";
            using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                results = reader.ReadToEndAsync().Result;
            }

            return this.AddValidatedPassDetails(results);
        }

        /// <summary>
        /// The body is "barcode,firstOut,secondIn,finalOut", for example "P0000000000000001,1,0,0".
        /// A trimmed length of 15 or less, or fewer than four fields, returns 0 with nothing
        /// stored, and a non-numeric counter throws and returns 400.
        /// </summary>
        private IActionResult AddValidatedPassDetails(string id)
        {
            string returnStatus = "0";
            
                try
                {
                    if (id.Trim().Length > 15)
                    {
                        var pars = id.Split(',');
                        if (pars.Length > 3)
                        {
                            PassData pd = new PassData();

                            pd.BarcodeData = pars[0];
                            pd.FisrtOut = Convert.ToInt32(pars[1]);
                            pd.SecondIn = Convert.ToInt32(pars[2]);
                            pd.FinalOut = Convert.ToInt32(pars[3]);
                            pd.SychPlazaID = "";

                            PassData _passDetails; lock (PassList.LockObject) _passDetails = PassList.lstIssuePassData.FirstOrDefault(p => p.BarcodeData == pd.BarcodeData);
                            if(_passDetails != null)
                            {
                                // The Select assigns the counters as a side effect, and ToList
                                // forces it to run, so every cached entry with this barcode is
                                // updated, not only the first. SychPlazaID is cleared on each of
                                // them.
                                lock (PassList.LockObject) PassList.lstIssuePassData.Where(w => w.BarcodeData.Equals(pd.BarcodeData)).Select(u => { u.FisrtOut = pd.FisrtOut; u.SecondIn = pd.SecondIn; u.FinalOut = pd.FinalOut; u.SychPlazaID = pd.SychPlazaID; return u; }).ToList();
                                returnStatus = "1";
                                var _issue = new SqlLiteLogic();
                                // The flag is false for a pass already cached and true for a new
                                // one below; SqlLiteLogic decides what each does.
                                _issue.SaveBarcodeDetails(pd,false);
                            }
                            else
                            {
                                // A barcode never issued here is stored with fixed defaults: plaza
                                // 1, type 1, single validation, validity set to now, and an empty
                                // plate.
                                pd.PlazaID = 1;
                                pd.BarcodeType = 1;
                                pd.dtValidity = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                pd.Direction = 1;
                                pd.ValidateType = 1;
                                pd.SychPlazaID = "";
                                pd.PlateNumber = "";

                                lock (PassList.LockObject) PassList.lstIssuePassData.Add(pd);
                                returnStatus = "1";

                                var _issue = new SqlLiteLogic();
                                _issue.SaveBarcodeDetails(pd,true);
                            }                           
                            // When the pass was cached, the cached object, which now carries the
                            // new counters, is handed on; otherwise the new record is.
                            PassList.AddValidatedPass(_passDetails ?? pd);

                            if (BaseData.ServiceRunningOn.Equals("2"))
                            {
                                // The raw body is forwarded rather than the parsed record. The
                                // status it returns is ignored, so the caller's answer never
                                // depends on the central server.
                                ValidatedPassDetails(id);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    Common.WriteErrorLog(id + ", Err=" + ex.Message, "IssuePassDetails");
                    return BadRequest(ex.Message);
                }

                // This is 1 when the pass was stored, and 0 when the body was rejected for its
                // length or field count.
                return Accepted(Convert.ToDouble(returnStatus));
        }

        [HttpPost]
        [Route("IssuePassDetails")]

        public IActionResult GetIssuePassDetails()
        {
            string results = "";
            using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                results = reader.ReadToEndAsync().Result;
            }

            return this.IssuePassDetails(results);
        }

        /// <summary>
        /// The body is "plazaId,barcode,barcodeType,direction,validateType,plate". The reply is the
        /// local status, the save result and the central answer, each joined with "/".
        /// </summary>
        private IActionResult IssuePassDetails(string id)
        {
            string returnstatus = "0";
            string returnCentralstatus = "-1";
            try
            {
                    try
                    {
                        // A body of 15 characters or fewer, or one with fewer than six fields,
                        // skips storage but still reaches the forwarding below, because nothing
                        // here returns.
                        if (id.Trim().Length > 15)
                        {
                            var pars = id.Split(',');
                            if(pars.Length > 5)
                            {
                                PassData pd = new PassData();

                                pd.PlazaID = Convert.ToInt32(pars[0]);
                                pd.BarcodeData = pars[1];
                                pd.BarcodeType = Convert.ToInt32(pars[2]);
                                pd.dtValidity = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                pd.Direction = Convert.ToInt32(pars[3]);
                                pd.ValidateType = Convert.ToInt32(pars[4]);
                                // SychPlazaID starts as the issuing plaza followed by a comma;
                                // plaza 3 gives "3,".
                                pd.SychPlazaID = pd.PlazaID.ToString() + ",";
                                pd.PlateNumber = pars[5];
                                pd.FisrtOut = 0;
                                pd.SecondIn = 0;
                                pd.FinalOut = 0;

                                // The pass is added without a duplicate check, which is why the
                                // barcode lookup uses LastOrDefault to get the newest entry.
                                lock (PassList.LockObject) PassList.lstIssuePassData.Add(pd);

                                returnstatus = "1";

                                var _issue = new SqlLiteLogic();
                                var ret = _issue.SaveBarcodeDetails(pd,true);

                                // This gives "1/1" when the SQLite save reports success and "1/0"
                                // otherwise.
                                returnstatus +=  "/" + (ret ? "1" : "0");
                                Common.WriteEventLog(id, "IssuePassDetails");
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // Parse and save errors are only logged, so the body is still sent to the
                        // central server and the local part stays "0".
                        Common.WriteErrorLog(id + ", Err=" + ex.Message, "IssuePassDetails");
                    }

                    returnCentralstatus = "-1";
                    if (BaseData.ServiceRunningOn.Equals("2"))
                    {
                        bool IsGoodSent = false;
                        string ApiPath = BaseData.PlazaServicePath + "StoreIssuePassData";

                        try
                        {
                            if (BaseData.IsCentralServerUp)
                            {
                                returnCentralstatus = PostDataToCentral(ApiPath, id, out IsGoodSent);
                                // This keeps only letters, digits, '/', '.' and '_'; a quoted
                                // reply such as "\"1/1\"" becomes 1/1.
                                returnCentralstatus = Regex.Replace(returnCentralstatus, "[^0-9a-zA-Z/._]", string.Empty);
                            }
                            else returnCentralstatus = "-1";
                        }
                        catch
                        {

                        }

                        if (!IsGoodSent) // the central did not answer: kept to send again
                        {
                            // A body that is already queued is not added a second time.
                            string _resultPass; lock (PassList.LockObject) _resultPass = PassList.lstIssuePassDataFailed.FirstOrDefault(p => p.Equals(id));

                            if (_resultPass == null)
                            {
                                lock (PassList.LockObject) PassList.lstIssuePassDataFailed.Add(id);
                            }
                        }
                        else
                        {
                            // Queued bodies are retried only after a post the central server
                            // answered. A body that was queued earlier and has just gone through
                            // is still in the list, so it is posted once more.
                            if (PassList.lstIssuePassDataFailed.Count() > 0)
                            {
                                // The loop runs over a copy taken under the lock, so removing
                                // items from the shared list while looping does not disturb the
                                // enumeration.
                                List<string> kept; lock (PassList.LockObject) kept = PassList.lstIssuePassDataFailed.ToList();
                                foreach (var item in kept)
                                {
                                    string keptstatus = PostDataToCentral(ApiPath, item, out IsGoodSent); // the answer stays the current pass's
                                    keptstatus = Regex.Replace(keptstatus, "[^0-9a-zA-Z/._]", string.Empty);
                                    if (IsGoodSent) // taken or refused by the central
                                    {
                                        lock (PassList.LockObject) PassList.lstIssuePassDataFailed.Remove(item);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without central forwarding, the central part is reported as "1/1".
                        returnCentralstatus = "1/1";
                    }

                    // For example, "1/1/1/1" when the pass is saved and the central server replies
                    // 1/1, "1/1/-1" when the central server is down, "1/1/0" on a non-202 answer,
                    // and "0/-1" for a body that was not parsed while the central server is down.
                    returnstatus = returnstatus + "/" + returnCentralstatus;
            }
            catch(Exception ex)
            {
                Common.WriteErrorLog(id + ", Err=" + ex.Message, "IssuePassDetails");
                return BadRequest(ex.Message);
            }

            return Accepted("0",returnstatus);
        }

        /// <summary>
        /// Posts a validation body to StoreValidatedPassData, queues it when the answer is "0", and
        /// retries queued bodies. It returns the last status it got, which after the retry loop is
        /// that of the last queued body.
        /// </summary>
        private string ValidatedPassDetails(string id)
        {
            string returnCentralstatus = "0";
            bool IsGoodSent = false;
            try
            {
                string ApiPath = BaseData.PlazaServicePath + "StoreValidatedPassData";

                if (BaseData.IsCentralServerUp)
                {
                    returnCentralstatus = PostDataToCentral(ApiPath, id, out IsGoodSent);
                }

                // "0" covers a central server marked down, a non-202 answer, a failed post, and a
                // real "0" reply alike. A body queued here after a non-202 answer is retried at
                // once in the loop below, because IsGoodSent is true.
                if (returnCentralstatus.Equals("0"))
                {
                    string _resultValid; lock (PassList.LockObject) _resultValid = PassList.lstValidatedPassDataFailed.FirstOrDefault(p => p.Equals(id));

                    if (_resultValid == null)
                    {
                        lock (PassList.LockObject) PassList.lstValidatedPassDataFailed.Add(id);
                    }
                }

                if (IsGoodSent && PassList.lstValidatedPassDataFailed.Count() > 0) // the central answered: kept ones are sent again
                {
                    // The loop runs over a copy taken under the lock, so removing items from the
                    // shared list while looping does not disturb the enumeration.
                    List<string> kept; lock (PassList.LockObject) kept = PassList.lstValidatedPassDataFailed.ToList();
                    foreach(var item in kept)
                    {
                        returnCentralstatus = PostDataToCentral(ApiPath, item, out IsGoodSent);
                        returnCentralstatus = Regex.Replace(returnCentralstatus, "[^0-9a-zA-Z/._]", string.Empty);
                        // Unlike the issue queue, a queued validation body is dropped only when
                        // the central server answers 1 after stripping; any other answer keeps it
                        // for the next round.
                        if (IsGoodSent && returnCentralstatus.Equals("1"))
                        {
                            lock (PassList.LockObject) PassList.lstValidatedPassDataFailed.Remove(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog(id + ", Err=" + ex.Message, "ValidatedPassDetails");
            }

            return returnCentralstatus;
        }

        /// <summary>
        /// Uses a new HttpClient for each call and blocks until the post completes. IsValid becomes
        /// true once any HTTP response arrives, but the response body is returned only for 202;
        /// every other outcome returns "0".
        /// </summary>
        private string PostDataToCentral(string ApiPath,string Result, out bool IsValid)
        {
            IsValid = false;
            string returnstatus = "0";
            try
            {
                using (HttpClient webClient = new HttpClient())
                {
                    var _result = new StringContent(Result, Encoding.UTF8, "text/plain");
                    Task<HttpResponseMessage> resultContent = webClient.PostAsync(ApiPath, _result);
                    // Wait rethrows a failed post as an exception that the catch below logs, so
                    // IsValid stays false and "0" is returned.
                    resultContent.Wait();

                    HttpResponseMessage result = resultContent.Result;
                    IsValid = true; // the central answered
                    if (result.StatusCode.Equals(System.Net.HttpStatusCode.Accepted))
                    {
                        returnstatus = resultContent.Result.Content.ReadAsStringAsync().Result.ToString();
                        return returnstatus;
                    }
                    else
                    {
                        Common.WriteErrorLog(Result + ", Sataus =" + result.StatusCode.ToString()  + ", Err=" + returnstatus + ", ApiPath=" + ApiPath, "PostDataToCentral");
                    }
                }
            }
            catch(Exception ex)
            {
                Common.WriteErrorLog(Result + ", Err=" + ex.Message + ", ApiPath=" + ApiPath, "PostDataToCentral");
            }

            return returnstatus;
        }
    }
}
