/*
 * Answers lane queries on whether a pass barcode may go through, using the in-memory
 * PassList.lstIssuePassData as the only source. Each POST endpoint reads the whole request body as
 * the barcode and looks it up under PassList.LockObject. It then maps the pass's ValidateType,
 * FisrtOut and FinalOut to a code string, which it returns as the body of a 202 Accepted response.
 * Any exception is logged and answered with 400 and the exception message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using ValleBex.SqlLiteDB;

namespace ValleBex.Controllers {
    [ApiController]
    public class IssuePassValidateController : ControllerBase {       

        #region Validate UPI entry 

        [HttpPost]
        [Route("GetIssueEntryValidated")]
        public IActionResult GetIssueEntryValidated() {            
            var id = "0";
            // The body is taken verbatim, with no trimming, so it must equal BarcodeData exactly;
            // an empty body finds no pass and yields "0".
            using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8)) {
                id = stream.ReadToEndAsync().Result;
            }
            return GetIssueEntryValidated(id);
        }
        private IActionResult GetIssueEntryValidated(String id) {
            string ret = "0";
            try {
                // The lock is needed because the Live controller's hourly purge, startup load and
                // central sync replace or change this list. If a barcode appears twice, only the
                // first match counts.
                PassData PD; lock (PassList.LockObject) PD = PassList.lstIssuePassData.FirstOrDefault(p => p.BarcodeData == id);
                if (PD != null) {
                    // Type 1 depends on FinalOut alone: FinalOut 0 gives "1" and any other value
                    // gives "2", whatever FisrtOut holds.
                    if (PD.ValidateType.Equals(1)) {   // UPI lane                
                        if (PD.FinalOut.Equals(0)) {
                            ret = "1"; //Allow
                        }
                        else {
                            ret = "2"; //Reject
                        }
                    }
                    else  // RETURN or ,MLFF Mixed lane
                    {
                        // Example: FisrtOut 0 with FinalOut 0 gives "1", and FinalOut 1 gives "2"
                        // regardless of FisrtOut. FisrtOut 1 with FinalOut 0 matches neither check
                        // and leaves "0".
                        if (PD.FisrtOut.Equals(0)) {
                            if (PD.FinalOut.Equals(0)) {
                                ret = "1"; //Allow
                            }
                        }
                        if (!PD.FinalOut.Equals(0)) {
                            ret = "2"; //Reject                    
                        }
                    }
                }
            }
            catch (Exception ex) {
                ret = "-1";
                Common.WriteErrorLog(id + ", Err=" + ex.Message, "GetIssueEntryValidated");
                return BadRequest(ex.Message);
            }
            return Accepted("0", ret);
        }
        #endregion


        #region Validate or reject issue RETURN entry 

        [HttpPost]
        [Route("GetIssueRJInValidated")]
        public IActionResult GetIssueRJInValidated() {
            var id = "0";
            using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8)) {
                id = stream.ReadToEndAsync().Result;
            }
            return GetIssueRJInValidated(id);
        }

        /// <summary>
        /// Only ValidateType 2 is judged; any other type, or an unknown barcode, answers "0".
        /// </summary>
        private IActionResult GetIssueRJInValidated(String id) {
            string ret = "0";
            try {
                // This is the same locked first-match lookup as the entry check, so it sees the
                // same list the Live controller maintains.
                PassData PD; lock (PassList.LockObject) PD = PassList.lstIssuePassData.FirstOrDefault(p => p.BarcodeData == id);
                if (PD != null) {
                    if (PD.ValidateType.Equals(2)) {  // RETURN                        
                        if (PD.FinalOut.Equals(0)) {
                            // Traced: FinalOut 0 with FisrtOut 1 gives "1", and FinalOut 0 with
                            // FisrtOut 0 gives "3". Any non-zero FinalOut ends as "2" through the
                            // next check, whatever this block set.
                            if (!PD.FisrtOut.Equals(0)) {
                                ret = "1"; //Allow
                            }
                        }
                        if (!PD.FinalOut.Equals(0)) {
                            ret = "2"; //Reject                    
                        }
                        else if (PD.FinalOut.Equals(0)) {
                            if (PD.FisrtOut.Equals(0)) {
                                ret = "3"; //Not entered in the issue lane, reject
                            }
                        }
                    }                    
                }                
            }
            catch (Exception ex) {
                ret = "-1";
                Common.WriteErrorLog(id + ", Err=" + ex.Message, "GetIssueRJInValidated");
                return BadRequest(ex.Message);
            }
            return Accepted("0", ret);            
        }
        #endregion

    }


}
