/*
 * Keeps the in-memory PassList.lstIssuePassData and the SQLite store in step for passes keyed by
 * barcode. Issue endpoints add a pass, from a comma-separated body or a JSON list, unless an entry
 * with that barcode is already held. Validation endpoints overwrite the FisrtOut, SecondIn and
 * FinalOut flags of held entries, clear SychPlazaID, save, and pass the entry to
 * PassList.AddValidatedPass. Every read or change of the shared list happens under
 * PassList.LockObject. Answers are short status strings such as "0", "1" or "1/1"; errors are
 * logged under "StorePass" and answered with 400.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Text;
using ValleBex.SqlLiteDB;
using Newtonsoft.Json.Linq;

namespace ValleBex.Controllers
{
    /// <summary>
    /// There is no class-level route, so each action is reached at its own route, e.g.
    /// "StoreIssuePassData" or "api/StoreIssuePassList".
    /// </summary>
    [ApiController]
    public class StorePassDataController : ControllerBase
    {
        #region Issue Pass Data
        [HttpPost]
        [Route("StoreIssuePassData")]
        public IActionResult StoreIssuePassData()
        {
            string reqParam = "0";
            string myBody = "0";
            using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8))
            {
                // The whole body is read as UTF-8 text, blocking until it is complete, before any
                // parsing.
                reqParam = stream.ReadToEndAsync().Result;
            }
            try
            {
                // A body of 15 characters or fewer after trimming skips all work and answers "0".
                if (reqParam.Trim().Length > 15)
                {
                    // The fields are plaza id, barcode, barcode type, direction, validate type and
                    // plate number; extra fields are ignored. For "12,ABC123,1,0,2,KA01", PlazaID
                    // is 12, BarcodeType 1, Direction 0, ValidateType 2, PlateNumber "KA01" and
                    // SychPlazaID "12,".
                    string[] list = reqParam.Split(',');
                    if (list.Length > 5)
                    {
                        PassData pd = new PassData();
                        // A non-numeric field makes Convert.ToInt32 throw, which is logged
                        // together with the body and answered with 400.
                        pd.PlazaID = Convert.ToInt32(list[0]);
                        pd.BarcodeData = list[1];
                        pd.BarcodeType = Convert.ToInt32(list[2]);
                        pd.dtValidity = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        pd.Direction = Convert.ToInt32(list[3]);
                        pd.ValidateType = Convert.ToInt32(list[4]);
                        pd.SychPlazaID = pd.PlazaID + ",";
                        pd.PlateNumber = list[5];
                        // A newly issued pass starts with all three movement flags at 0.
                        pd.FisrtOut = 0;
                        pd.SecondIn = 0;
                        pd.FinalOut = 0;

                        // string.Equals makes the barcode match ordinal and case-sensitive, and
                        // only the first matching entry is taken.
                        PassData? result; lock (PassList.LockObject) result = (from p in PassList.lstIssuePassData
                                            where p.BarcodeData.Equals(pd.BarcodeData)
                                            select p).FirstOrDefault();
                        // A new pass answers "1/1" when saved and "1/0" when the save failed; it
                        // stays in the list either way.
                        if (result == null)
                        {
                            lock (PassList.LockObject) PassList.lstIssuePassData.Add(pd);
                            myBody = "1";
                            SqlLiteLogic obj = new SqlLiteLogic();
                            bool isSaved = obj.SaveBarcodeDetails(pd);
                            myBody = myBody + "/" + ((isSaved) ? '1' : '0');
                        }
                        else if (result != null)
                        {
                            // A barcode already held is not saved again and still answers "1/1".
                            myBody = "1/1";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog(reqParam + ", Err=" + ex.Message, "StorePass");
                return BadRequest(ex.Message);
            }
            // Accepted("0", myBody) gives 202 with "0" as the Location value and myBody as the
            // response body.
            return Accepted("0", myBody);
        }

        [HttpPost]
        [Route("api/StoreIssuePassList")]
        public async Task<string> StoreIssuePassList([FromBody] List<PassData> jsonParam)
        {
            string myBody = "0";
            bool isSaved = true; // false from the first pass not saved, so the answer keeps "1/0"
            try
            {
                // A null or empty list answers "0".
                if (jsonParam != null && jsonParam.Count > 0)
                {
                    foreach (var objPass in jsonParam)
                    {
                        PassData? result; lock (PassList.LockObject) result = (from p in PassList.lstIssuePassData
                                            where p.BarcodeData.Equals(objPass.BarcodeData)
                                            select p).FirstOrDefault();
                        // A pass is added again when the first held entry with its barcode has
                        // FinalOut 1, so a finished pass can be issued anew.
                        if (result == null || result.FinalOut.Equals(1))
                        {
                            lock (PassList.LockObject) PassList.lstIssuePassData.Add(objPass);
                            myBody = "1";
                            SqlLiteLogic obj = new SqlLiteLogic();
                            isSaved = obj.SaveBarcodeDetails(objPass) && isSaved;
                            // myBody is overwritten for each pass, so the answer shows only
                            // whether any save has failed so far, not which passes were new.
                            myBody = myBody + "/" + ((isSaved) ? '1' : '0');
                        }
                        else if (result != null)
                        {
                            // A barcode that is held and not finished is skipped without saving.
                            myBody = "1/" + ((isSaved) ? '1' : '0');
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog("Err=" + ex.Message, "StorePass");
                // The exception message becomes the body with status 400; passes handled before
                // the failure stay added and saved.
                Response.StatusCode = StatusCodes.Status400BadRequest;
                return ex.Message;
            }
            return myBody;
        }
        [HttpPost]
        [Route("StoreValidatedPassData")]
        public IActionResult SaveValidatedPassData()
        {
            string reqParam = "0";
            string myBody = "0";
            using (System.IO.StreamReader stream = new System.IO.StreamReader(Request.Body, System.Text.Encoding.UTF8))
            {
                reqParam = stream.ReadToEndAsync().Result;
            }
            try
            {
                if (reqParam.Trim().Length > 15)
                {
                    string[] list = reqParam.Split(',');
                    // The fields are barcode, FisrtOut, SecondIn and FinalOut; a body with fewer
                    // than four fields answers "0".
                    if (list.Length > 3)
                    {
                        PassData pd = new PassData();
                        pd.BarcodeData = list[0];
                        pd.FisrtOut = Convert.ToInt32(list[1]);
                        pd.SecondIn = Convert.ToInt32(list[2]);
                        pd.FinalOut = Convert.ToInt32(list[3]);
                        // SychPlazaID is cleared on validation, replacing the "plazaId," value set
                        // at issue.
                        pd.SychPlazaID = "";

                        PassData? result; lock (PassList.LockObject) result = (from p in PassList.lstIssuePassData
                                            where p.BarcodeData.Equals(pd.BarcodeData)
                                            select p).FirstOrDefault();
                        // An unknown barcode is not saved and answers "0".
                        if (result != null)
                        {
                            // The Select lambda changes every held entry with this barcode; ToList
                            // forces the deferred query to run, and without it nothing would be
                            // updated.
                            lock (PassList.LockObject) PassList.lstIssuePassData.Where(w => w.BarcodeData.Equals(pd.BarcodeData)).Select(
                                    u =>
                                    {
                                        u.FisrtOut = pd.FisrtOut;
                                        u.SecondIn = pd.SecondIn;
                                        u.FinalOut = pd.FinalOut;
                                        u.SychPlazaID = pd.SychPlazaID;
                                        return u;
                                    }).ToList();
                            SqlLiteLogic obj = new SqlLiteLogic();
                            // The save receives pd rather than the list entry, so it carries only
                            // the barcode, the three flags and the empty SychPlazaID.
                            bool isSaved = obj.SaveBarcodeDetails(pd, false);
                            PassList.AddValidatedPass(result);
                            // The answer is "1" only if the save succeeded, while the list has
                            // been updated regardless.
                            myBody = isSaved ? "1" : "0";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog(reqParam + ", Err=" + ex.Message, "StorePass");
                return BadRequest(ex.Message);
            }
            return Accepted("0", myBody);
        }


        [HttpPost]
        [Route("StoreValidatedPassList")]
        public IActionResult SaveValidatedPassList()
        {
            string reqParam = "0";
            string myBody = "0";
            using (System.IO.StreamReader stream = new System.IO.StreamReader(Request.Body, System.Text.Encoding.UTF8))
            {
                reqParam = stream.ReadToEndAsync().Result;
            }
            try
            {
                if (reqParam.Trim().Length > 15)
                {
                    string[] list = reqParam.Split(',');
                    // Four fields a pass, "barcode,firstOut,secondIn,finalOut,barcode,...": the answer
                    // is "1" only when every pass is known and saved.
                    for (int i = 0; i + 3 < list.Length; i += 4)
                    {
                        PassData pd = new PassData();
                        pd.BarcodeData = list[i];
                        // A bad number throws part way through, leaving earlier passes already
                        // updated and saved while the answer is 400.
                        pd.FisrtOut = Convert.ToInt32(list[i + 1]);
                        pd.SecondIn = Convert.ToInt32(list[i + 2]);
                        pd.FinalOut = Convert.ToInt32(list[i + 3]);
                        pd.SychPlazaID = "";

                        PassData? result; lock (PassList.LockObject) result = (from p in PassList.lstIssuePassData
                                            where p.BarcodeData.Equals(pd.BarcodeData)
                                            select p).FirstOrDefault();
                        if (result != null)
                        {
                            lock (PassList.LockObject) PassList.lstIssuePassData.Where(w => w.BarcodeData.Equals(pd.BarcodeData)).Select(
                                    u =>
                                    {
                                        u.FisrtOut = pd.FisrtOut;
                                        u.SecondIn = pd.SecondIn;
                                        u.FinalOut = pd.FinalOut;
                                        u.SychPlazaID = pd.SychPlazaID;
                                        return u;
                                    }).ToList();
                            SqlLiteLogic obj = new SqlLiteLogic();
                            bool isSaved = obj.SaveBarcodeDetails(pd, false);
                            PassList.AddValidatedPass(result);
                            // i == 0 lets the first pass set the answer, and later passes keep "1"
                            // only if it is already "1"; saved, failed, saved gives "1", "0", "0".
                            myBody = (isSaved && (i == 0 || myBody.Equals("1"))) ? "1" : "0";
                        }
                        else myBody = "0";
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog(reqParam + ", Err=" + ex.Message, "StorePass");
                return BadRequest(ex.Message);
            }
            return Accepted("0", myBody);
        }
        #endregion
    }
}
