/*
 * Runs the heartbeat and synchronisation side of the pass service. Each lane posts
 * "lane/status/user/reversibleLane" to Live; that call first fills missing BaseData settings from
 * Config. It then either purges expired passes once per clock hour or, once, loads passes from
 * SQLite. After that it records the lane's state in TagList.lstTags and answers with a pending
 * tag, a reversible-lane verdict, "del" or "ok". SynchDataFromCS marks the central server up and
 * merges passes fetched from it into both PassList and SQLite. The static fields and shared lists
 * carry state across requests, since each request gets a new controller instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using ValleBex.SqlLiteDB;

namespace ValleBex.Controllers {
    [ApiController]
    public class Live : ControllerBase {
        /// <summary>
        /// This flag is cleared after the first successful SQLite load, so the load runs at most
        /// once per process unless that load throws.
        /// </summary>
        static bool IsOnce = true;
        /// <summary>
        /// Holds the clock hour of the last purge. It starts at 0, so no purge runs during hour 0
        /// until the hour changes.
        /// </summary>
        static int Hour = 0;
        [Route("")]
        public String Index() {
            return " NEW RALDALIN Pass/UPI validate service is running...!";
        }


        [HttpPost]
        [Route("Live")]
        public IActionResult LiveStatus() {
            var LaneID = "";
            using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8)) {
                LaneID = stream.ReadToEndAsync().Result;
            }
            return LiveStatus(LaneID);
        }

        private IActionResult LiveStatus(String LaneID) {
            string ret = "ok";
            try {
                // Each BaseData setting is filled from Config only while it is empty or zero, so a
                // value set elsewhere is kept.
                if (string.IsNullOrEmpty(SqlLiteDB.BaseData.PlazaID)) { SqlLiteDB.BaseData.PlazaID = Config.PlazaID.ToString(); }
                if (string.IsNullOrEmpty(SqlLiteDB.BaseData.ServiceRunningOn)) { SqlLiteDB.BaseData.ServiceRunningOn = Config.ServiceRunningOn.ToString(); }
                if (string.IsNullOrEmpty(SqlLiteDB.BaseData.PlazaServicePath)) { SqlLiteDB.BaseData.PlazaServicePath = Config.CentralServerPath; }
                if (SqlLiteDB.BaseData.ExpiredBarcodeDeleteTime.Equals(0)) { SqlLiteDB.BaseData.ExpiredBarcodeDeleteTime = Config.ExpiredBarcodeDeleteTime; }
                
                // The purge branch wins over the initial load. The load therefore runs only on a
                // heartbeat where the list is empty or the hour has not changed.
                if (PassList.lstIssuePassData.Count() > 0 && !DateTime.Now.Hour.Equals(Hour)) {
                    Hour = DateTime.Now.Hour;
                    // Example: with ExpiredBarcodeDeleteTime 24, a heartbeat at 10:05 removes
                    // every pass whose dtValidity is before 10:05 the previous day.
                    DateTime dt = DateTime.Now.AddHours(-BaseData.ExpiredBarcodeDeleteTime);
                    // Each dtValidity is parsed with Convert.ToDateTime, so a value that cannot be
                    // parsed throws and the heartbeat answers 400.
                    int n; lock (PassList.LockObject) n = PassList.lstIssuePassData.RemoveAll(p => Convert.ToDateTime(p.dtValidity) < dt);
                    if (n > 0) {
                        // Delete from sqlite DB also 
                        SqlLiteLogic.DeleteExpiredBarcode();
                        ret = "del";
                        Common.WriteErrorLog("Delete barcode data, count=" + n.ToString(), "DeleteBarcodeData");
                    }
                }
                else if (IsOnce) {
                    SqlLiteLogic DS = new SqlLiteLogic();
                    // The whole in-memory list is replaced by what SQLite holds, under the same
                    // lock the validators use.
                    lock (PassList.LockObject) PassList.lstIssuePassData = DS.GetAllBarcodeDetails();
                    IsOnce = false;
                }

                // When ServiceRunningOn is "2", the central server is treated as up on every
                // heartbeat, which lets GetOtherIssuePass call it.
                if (SqlLiteDB.BaseData.ServiceRunningOn.Equals("2")) { SqlLiteDB.BaseData.IsCentralServerUp = true; }

                string[] ss = LaneID.Split('/');
                String LanID = ""; String LaneStatus = ""; String LogInUser = "";
                // Example: "5/1/user/6" gives lane 5, status 1, user "user" and reversible lane 6.
                // With fewer than three parts LanID stays empty, so no lane entry is touched, and
                // with fewer than four parts the reversible lane is "0".
                String ReversibleLaneID = ss.Length > 3 ? ss[3].Trim() : "0";
                if (ss.Length > 2) {
                    LanID = ss[0].Trim(); LaneStatus = ss[1].Trim(); LogInUser = ss[2].Trim();
                }                
                // 1/0/plaza
                lock (TagList.lstTags) // shared with the handheld requests
                if (TagList.lstTags.Count > 0) {                    
                    if (LanID.Length > 0 && LaneStatus.Length > 0) {
                        Tag obj = TagList.lstTags.Where(x => x.LaneID.Equals(LanID)).FirstOrDefault();
                        if (obj != null) {
                            if (obj.IsProcessed.Equals(false) && !LaneStatus.Equals("0")) {
                                // A pending tag is sent once as "lane/tag" and then marked
                                // processed so later heartbeats skip it. A lane-down heartbeat
                                // gets R1/R0 instead, so the tag waits for the lane's next one.
                                ret = $"{obj.LaneID}/{obj.TagID}";
                                obj.IsProcessed = true;
                            }
                        }
                        // An unknown lane is added with an empty, already processed tag, so it
                        // only holds the login user and up-time until a real tag is set elsewhere.
                        if (obj == null) {
                            Tag tobj = new Tag();
                            tobj.LaneID = LanID; tobj.TagID = "";
                            tobj.IsProcessed = true; tobj.TagAddTime = DateTime.Now;
                            tobj.LoginUser = LogInUser;
                            // LaneUpTime encodes the status. Status "1" puts it 3 seconds in the
                            // past, meaning the lane is up now; any other status puts it 4 seconds
                            // ahead.
                            tobj.LaneUpTime = LaneStatus.Equals("1") ? DateTime.Now.AddSeconds(-3) : DateTime.Now.AddSeconds(4);
                            TagList.lstTags.Add(tobj);
                        }
                        if(obj != null) {
                            obj.LoginUser = LogInUser;
                            obj.LaneUpTime = LaneStatus.Equals("1") ? DateTime.Now.AddSeconds(-3) : DateTime.Now.AddSeconds(4);
                        }
                    }
                    
                    // This runs even when LanID is empty and overrides any earlier answer,
                    // including "del".
                    if (LaneStatus.Equals("0")) { // For lane down, check reversible senario 
                        Tag tobj = TagList.lstTags.Where(x => x.LaneID.Equals(ReversibleLaneID)).FirstOrDefault();

                        // R1 is sent when the reversible lane's entry exists and its LaneUpTime
                        // has passed. That happens when it last reported "1", or when its other
                        // report is more than 4 seconds old; otherwise the answer is R0.
                        if (tobj != null && DateTime.Now > tobj.LaneUpTime) {

                            ret = $"R1";
                        }
                        else {
                            ret = $"R0";
                        }
                    }

                }
                else {
                    // This branch runs only while the tag list is empty, so the first heartbeat
                    // seeds the list and no tag or R verdict can be returned yet.
                    if (LanID.Length > 0 && LaneStatus.Length > 0) {
                        Tag obj = TagList.lstTags.Where(x => x.LaneID.Equals(LanID)).FirstOrDefault();
                        if (obj == null) {
                            Tag tobj = new Tag();
                            tobj.LaneID = LanID; tobj.TagID = "";
                            tobj.LoginUser = LogInUser;
                            tobj.IsProcessed = true; tobj.TagAddTime = DateTime.Now;
                            tobj.LaneUpTime = LaneStatus.Equals("1") ? DateTime.Now.AddSeconds(-3) : DateTime.Now.AddSeconds(4);
                            TagList.lstTags.Add(tobj);
                        }
                    }

                }
            }
            catch (Exception ex) {
                Common.WriteErrorLog(ret + ", Err=" + ex.ToString(), "Live");
                return BadRequest(ex.Message);
            }

            // The 202 body carries the answer string; "0" goes into the Location value.
            return Accepted("0", ret);
        }

        /// <summary>
        /// Posts "0" to PlazaServicePath plus "live" and returns true only on a 202 Accepted
        /// response. Any other status or an exception is logged and gives false.
        /// </summary>
        private bool IsCentralServiceLive() {
            bool ret = false;
            string respBody = ""; string ApiPath = "";
            ApiPath = $"{BaseData.PlazaServicePath}live";
            try {
                using (HttpClient _httpClient = new HttpClient()) {
                    var content = new StringContent("0", Encoding.UTF8, "text/plain");
                    var res = _httpClient.PostAsync(ApiPath, content);
                    res.Wait();
                    HttpResponseMessage responseMessage = res.Result;
                    if (responseMessage.StatusCode.Equals(System.Net.HttpStatusCode.Accepted)) {
                        respBody = res.Result.Content.ReadAsStringAsync().Result;
                        ret = true;
                    }
                    else {
                        Common.WriteErrorLog("Sataus =" + responseMessage.StatusCode.ToString() + ", Err=" + respBody + ", ApiPath=" + ApiPath, "IsCentralServiceLive");
                    }
                }
            }
            catch (Exception ex) {
                Common.WriteErrorLog(ex.Message + ", ApiPath=" + ApiPath, "IsCentralServiceLive");                
                ret = false; 
            }            
            return ret;
        }


        
        [HttpPost]
        [Route("SynchDataFromCS")]
        public IActionResult SynchDataFromCS() {
            // These are the same Config fallbacks as the heartbeat, so a sync that arrives before
            // any heartbeat still has a plaza ID and central path.
            if (string.IsNullOrEmpty(SqlLiteDB.BaseData.PlazaID)) { SqlLiteDB.BaseData.PlazaID = Config.PlazaID.ToString(); }
            if (string.IsNullOrEmpty(SqlLiteDB.BaseData.ServiceRunningOn)) { SqlLiteDB.BaseData.ServiceRunningOn = Config.ServiceRunningOn.ToString(); }
            if (string.IsNullOrEmpty(SqlLiteDB.BaseData.PlazaServicePath)) { SqlLiteDB.BaseData.PlazaServicePath = Config.CentralServerPath; }
            if (SqlLiteDB.BaseData.ExpiredBarcodeDeleteTime.Equals(0)) { SqlLiteDB.BaseData.ExpiredBarcodeDeleteTime = Config.ExpiredBarcodeDeleteTime; }

            var dummy = "";
            using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8)) {
                dummy = stream.ReadToEndAsync().Result;
                // The body content is ignored. Receiving this call is what marks the central
                // server as up, which GetOtherIssuePass checks before fetching.
                SqlLiteDB.BaseData.IsCentralServerUp = true;
            }
            return SynchDataFromCServer();
        }

        private IActionResult SynchDataFromCServer() {
            try {
                List<PassData> lstPD = new List<PassData>();

                // Get all plaza data     ,if service run on Central server,do not require this 
                if (SqlLiteDB.BaseData.ServiceRunningOn != "3") {
                    // When ServiceRunningOn is "3", nothing is fetched and the call still answers
                    // "ok".
                    lstPD = GetOtherIssuePass();

                    foreach (PassData PD in lstPD) {
                        // Barcode equality decides whether a fetched pass is new or an update to
                        // an existing one.
                        int r; lock (PassList.LockObject) r = PassList.lstIssuePassData.Where(a => a.BarcodeData == PD.BarcodeData).Count();
                        if(r == 0) {
                            // A new pass goes into memory first and is then saved to SQLite with
                            // the flag true.
                            lock (PassList.LockObject) PassList.lstIssuePassData.Add(PD);
                            SqlLiteLogic DS = new SqlLiteLogic();                    
                            bool res = DS.SaveBarcodeDetails(PD,true);
                        }
                        else {
                            // The Select changes the matching in-memory entries in place, and
                            // ToList is what makes that lambda run; the pass is then saved to
                            // SQLite with the flag false.
                            lock (PassList.LockObject) PassList.lstIssuePassData.Where(w => w.BarcodeData.Equals(PD.BarcodeData)).Select(u => { //Update 
                                u.SychPlazaID = PD.SychPlazaID;
                                u.FisrtOut = PD.FisrtOut;
                                u.SecondIn = PD.SecondIn;
                                u.FinalOut = PD.FinalOut;
                                return u;
                            }).ToList();
                            SqlLiteLogic DS = new SqlLiteLogic();
                            DS.SaveBarcodeDetails(PD,false);
                        }


                    }
                }
            }
            catch (Exception ex) {
                Common.WriteErrorLog("Err=" + ex.Message, "Live");
                return BadRequest("error");
            }
            return Accepted("0","ok");
        }

        private static List<PassData> GetOtherIssuePass() {
            List<PassData> lstPD = new List<PassData>();
            try {
                // The "1," prefix is sent only when the local list is empty; otherwise the prefix
                // is "0,". The plaza ID follows in both cases.
                string id = "0," + SqlLiteDB.BaseData.PlazaID;
                if (PassList.lstIssuePassData.Count().Equals(0)) {
                    id = "1," + SqlLiteDB.BaseData.PlazaID;
                }
                
                
                // While the central server is not marked up, no request is made and an empty list
                // is returned.
                if (SqlLiteDB.BaseData.IsCentralServerUp) {
                    using (var httpClient = new HttpClient()) {
                        httpClient.BaseAddress = new Uri(Config.CentralServerPath);
                        var req = httpClient.GetAsync("api/GetPassData/GetAllIssuePassData?id=" + id);
                        req.Wait();
                        HttpResponseMessage responseMessage = req.Result;                        
                        // A non-success status leaves the list empty, so the caller merges
                        // nothing.
                        if (responseMessage.IsSuccessStatusCode) {
                           
                            var res = responseMessage.Content.ReadAsStringAsync();
                            res.Wait();
                            lstPD = JsonConvert.DeserializeObject<List<PassData>>(res.Result);
                        }
                    }
                }
            }
            catch{
                throw; // SynchDataFromCServer answers the failure; a non-success answer only means nothing new
            }
            return lstPD;
        }

    }

}
