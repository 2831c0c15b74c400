/*
 * Handles requests from handheld lane devices. Tag reads are pushed into the shared in-memory
 * TagList.lstTags, and lane and login status are reported from that list. Blacklist, credential
 * and back-office login checks go through MySqlHelper queries, and transactions are written
 * through stored procedures. Most endpoints read a raw UTF-8 request body instead of bound
 * parameters and answer with status codes, usually 202 for yes and 400 for no. Every access to
 * lstTags locks the list itself, and GetUserLoginStatus prunes stale entries from it, which
 * changes what the other lane endpoints see.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ValleBex.SqlLiteDB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace ValleBex.Controllers
{
    [ApiController]
    public class HandheldController : ControllerBase
    {

        /// <summary>
        /// Takes a plain-text body of the form "lane,part,part" and records it for that lane.
        /// Errors while reading or processing the body are logged and answered with 400.
        /// </summary>
        [HttpPost]
        [Route("api/PushTag")]
        public IActionResult PushTag()
        {
            try
            {
                string tagData = "0";
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    tagData = reader.ReadToEndAsync().Result;
                }

                var json = StoreTagID(tagData);
                return json;
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("api/PushTag, Err=" + Ex.Message, "PushTag");
                return BadRequest(Ex.Message);
            }
        }

        /// <summary>
        /// Each lane holds at most one Tag. The first push creates it; later pushes overwrite TagID
        /// and reset IsProcessed and TagAddTime, leaving LoginUser and LaneUpTime untouched. A body
        /// that does not split into exactly three parts is ignored but still answered with 202.
        /// </summary>
        private IActionResult StoreTagID(string Result)
        {
            try
            {
                var data = Result.Split(',');
                if (data.Length.Equals(3))
                {
                    lock (TagList.lstTags)
                    {
                        var tag = TagList.lstTags.Where(x => x.LaneID.Equals(data[0].Trim())).FirstOrDefault();
                        if (tag == null)
                        {
                            Tag tg = new Tag();
                            tg.LaneID = data[0].Trim();
                            // Example: " 3 , 12 , AB " gives LaneID "3" and TagID "12/AB".
                            tg.TagID = data[1].Trim() + "/" + data[2].Trim();
                            // Ensures LoginUser is never null, because the case-insensitive user
                            // lookups in GetUserLoginStatus and GetUserLoginList call ToUpper on
                            // it.
                            tg.LoginUser = (string.IsNullOrEmpty(tg.LoginUser)) ? "" : tg.LoginUser;
                            tg.IsProcessed = false;
                            tg.TagAddTime = DateTime.Now;
                            TagList.lstTags.Add(tg);
                            Common.WriteEventLog("Received TagID=" + tg.TagID, "PushTag");
                        }
                        else
                        {
                            tag.TagID = data[1].Trim() + "/" + data[2].Trim();
                            tag.IsProcessed = false;
                            tag.TagAddTime = DateTime.Now;
                            Common.WriteEventLog("Received-1 TagID=" + tag.TagID, "PushTag");
                        }
                    }

                }
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("StoreTagID(), Err=" + Ex.Message, "PushTag");
                return BadRequest(Ex.Message);
            }
            return Accepted();
        }

        /// <summary>
        /// The body is the lane ID, and GetLaneStatus decides between 202 and 400.
        /// </summary>
        [HttpPost]
        [Route("api/GetLaneStatus")]
        public IActionResult GetStatus()
        {
            try
            {
                string laneID = "0";
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    laneID = reader.ReadToEndAsync().Result;
                }

                var json = GetLaneStatus(laneID);
                return json;
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("api/GetLaneStatus, Err=" + Ex.Message, "PushTag");
                return BadRequest(Ex.Message);
            }
        }

        /// <summary>
        /// Answers 202 only when the blacklist query for the body's tag ID returns a table with no
        /// rows. A matching row, a null table or any exception ends in 400.
        /// </summary>
        [HttpPost]
        [Route("api/GetBlacklistStatus")]
        public IActionResult GetBlacklistStatus()
        {
            string tagData = "0";
            try
            {
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    tagData = reader.ReadToEndAsync().Result;

                    // The tag ID is embedded into the SQL text after passing through EscapeSql.
                    System.Data.DataTable dt = MySqlHelper.GetDataTableByQuery("select * from ihmclblacklistfinaltagdetails where TagID='" + EscapeSql(tagData) + "';", 2);
                    if (dt != null & dt.Rows.Count.Equals(0))
                    {
                        return Accepted();
                    }
                }
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("GetBlacklistStatus(" + tagData + "), Err=" + Ex.Message, "HHTransaction");
            }
            return BadRequest();
        }

        /// <summary>
        /// Answers 202 unconditionally without reading the body, so a reply only shows that the
        /// service is reachable.
        /// </summary>
        [HttpPost]
        [Route("api/GetHHStatus")]
        public IActionResult GetHHStatus()
        {
            return Accepted();
        }

        /// <summary>
        /// Uses the same rule as the reversible status in GetServerTimeController: 202 only when
        /// the lane has a tag and the current time is past its LaneUpTime. An empty list, an
        /// unknown lane or a future LaneUpTime give 400.
        /// </summary>
        private IActionResult GetLaneStatus(string LaneID)
        {
            try
            {
                lock (TagList.lstTags)
                if (TagList.lstTags != null && TagList.lstTags.Count > 0)
                {
                    var tag = TagList.lstTags.Where(x => x.LaneID.Equals(LaneID)).FirstOrDefault();

                    if (tag != null && DateTime.Now > tag.LaneUpTime)
                    {
                        return Accepted();
                    }
                    else
                        return BadRequest();
                }
                else
                    return BadRequest();
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("GetLaneStatus(), Err=" + Ex.Message, "PushTag");
                return BadRequest(Ex.Message);
            }
        }

        /// <summary>
        /// Reports which lane a user is on: 202 with the lane number as a double. It returns 202
        /// with 0 when the user has no tag or when its LaneUpTime is still ahead.
        /// </summary>
        [HttpPost]
        [Route("api/GetLoginStatus")]
        public IActionResult GetUserLoginStatus()
        {
            try
            {
                string userid = "0";
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    userid = reader.ReadToEndAsync().Result;
                }


                lock (TagList.lstTags)
                if (TagList.lstTags != null && TagList.lstTags.Count > 0)
                {
                    // Prunes the shared list before the lookup. A tag whose LaneUpTime is 4
                    // seconds past stays, while one 12 seconds past is removed for every endpoint.
                    // Tags with a future LaneUpTime give a negative difference and are kept.
                    TagList.lstTags.RemoveAll(x => (DateTime.Now.Subtract(x.LaneUpTime).TotalSeconds >= 10));

                    var tag = TagList.lstTags.Where(x => x.LoginUser.ToUpper().Equals(userid.ToUpper())).FirstOrDefault();
                    if (tag != null && tag.LaneUpTime > DateTime.Now)
                    {
                        return Accepted(0);
                    }
                    else if (tag != null)
                    {
                        // LaneID must parse as a number here; a non-numeric value throws, and the
                        // catch answers 400 with 0.
                        return Accepted(Convert.ToDouble(tag.LaneID));
                    }
                    else
                        return Accepted(0);
                }
                else
                    return Accepted(0);
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("GetUserLoginStatus(), Err=" + Ex.Message, "LoginStatus");
                return BadRequest(0);
            }
        }

        /// <summary>
        /// Looks up the back-office login flag. It answers 202 with 1 when LoginStatus is 1, 202
        /// with 0 for any other value, and 404 when no user row exists.
        /// </summary>
        [HttpPost]
        [Route("api/GetBOLoginStatus")]
        public IActionResult GetBOLoginStatus()
        {
            string userid = "0";
            try
            {
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    userid = reader.ReadToEndAsync().Result;



                    var dT = MySqlHelper.GetDataTableByQuery("SELECT LoginStatus FROM muserinfo WHERE UserID='" + EscapeSql(userid) + "' limit 1;", 0);
                    if (dT.Rows.Count > 0)
                    {
                        var lst = dT.Rows[0]["LoginStatus"];
                        // A database NULL arrives as DBNull rather than null, so Convert.ToInt32
                        // throws and the request ends in 400 with 0.
                        if (lst != null && Convert.ToInt32(lst) == 1)
                        {
                            return Accepted(1);
                        }
                        return Accepted(0);
                    }
                    else
                        return NotFound();
                }
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("GetBOLoginStatus(" + userid + "), Err=" + Ex.Message, "LoginStatus");
                return BadRequest(0);
            }
        }



        /// <summary>
        /// A body of "0" returns a copy of every tag. Any other body returns that user's tag,
        /// matched case-insensitively, or the text "No data Found." when nothing matches or the
        /// list is empty. Every answer is 202 with "0" as Location.
        /// </summary>
        [HttpPost]
        [Route("api/GetUserLoginList")]
        public IActionResult GetUserLoginList()
        {
            try
            {
                string userid = "0";
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    userid = reader.ReadToEndAsync().Result;
                }


                lock (TagList.lstTags)
                if (TagList.lstTags != null && TagList.lstTags.Count > 0)
                {
                    if (userid != "0")
                    {
                        var tag = TagList.lstTags.Where(x => x.LoginUser.ToUpper().Equals(userid.ToUpper())).FirstOrDefault();
                        if (tag != null)
                            return Accepted("0", tag);
                    }
                    else
                    {
                        return Accepted("0", TagList.lstTags.ToList());
                    }
                }
                else
                    return Accepted("0", "No data Found.");

                return Accepted("0", "No data Found.");
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("GetUserLoginStatus(), Err=" + Ex.Message, "LoginStatus");
                return BadRequest(Ex.Message);
            }
        }



        /// <summary>
        /// Binds the JSON body to EtcTransaction and passes its fields to USP_HH_Transaction_IU.
        /// The plain-text reply is "done" when the procedure returns a positive value. It is
        /// "error" otherwise, including on a null body or a logged database failure.
        /// </summary>
        [HttpPost]
        [Route("api/GetHHTransaction")]
        public string GetData([FromBody] EtcTransaction xml)
        {
            var retData = "error";
            try
            {
                Dictionary<string, string> Parameters = new Dictionary<string, string>();
                Parameters.Add("_PlazaLaneTransactionNumber", xml.PlazaLaneTransactionNumber.ToString());
                Parameters.Add("_OperationCollectionNumber", xml.OperationCollectionNumber.ToString());
                Parameters.Add("_ReceiptNumber", xml.ReceiptNumber.ToString());
                Parameters.Add("_TagID", xml.TagID);
                Parameters.Add("_TagClassID", xml.TagClassID.ToString());
                Parameters.Add("_LaneID", xml.LaneID.ToString());
                Parameters.Add("_LaneDirectionID", xml.LaneDirectionID.ToString());

                var tranxID = MySqlHelper.ExecuteProcedure(Parameters, "USP_HH_Transaction_IU", 2, "");
                if (tranxID > 0)
                {
                    retData = "done";
                }
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("GetHHTransaction(), Err=" + Ex.Message, "HHTransaction");
            }
            return retData;
        }

        /// <summary>
        /// Checks handheld credentials and always answers 202 with the User object, so the caller
        /// must read userinfoid and msg. userinfoid stays -1, with a reason in msg, unless the
        /// password matches. If deserialization fails, the blank User is returned with userinfoid 0
        /// and no message, because the catch swallows everything.
        /// </summary>
        [HttpPost]
        [Route("api/ValidateUser")]
        public IActionResult ValidateUser()
        {
            User user = new User();
            try
            {
                string CaseData = "0";
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    CaseData = reader.ReadToEndAsync().Result;
                }
                user = JsonSerializer.Deserialize<User>(CaseData);
                // These are set before any check, so every early return reports failure. A later
                // exception, such as a missing password, also leaves "Unknown Error.".
                user.userinfoid = -1;
                user.msg = "Unknown Error.";

                var dt = MySqlHelper.GetDataTableByQuery("SELECT UserInfoID,STTypeid,ReasonofST,UserID,Password,Locked,UserValidityDate,SecurityKey,MU.Active FROM MUserInfo MU INNER JOIN MUserRole MR ON MU.UserRoleID=MR.UserRoleID  where MU.IsApproved=1 and UserID='" + EscapeSql(user.name) + "';", 0);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // Rejections come in this order: a positive STTypeid (with ReasonofST as the
                    // reason), then Locked, then Active equal to 0, then the key and password
                    // checks.
                    if (Convert.ToInt32(dt.Rows[0]["STTypeid"]) > 0)
                    {
                        user.msg = "User has " + Convert.ToString(dt.Rows[0]["ReasonofST"]);
                        return Accepted("0", user);

                    }
                    else if (Convert.ToInt32(dt.Rows[0]["Locked"]) > 0)
                    {
                        user.msg = "User has locked.";
                        return Accepted("0", user);
                    }
                    else if (Convert.ToInt32(dt.Rows[0]["Active"]).Equals(0))
                    {
                        user.msg = "User is not active.";
                        return Accepted("0", user);
                    }
                    else
                    {
                        string pass = "";
                        try
                        {
                            // A SecurityKey that is not a valid GUID is reported as a password
                            // mismatch, not as an error, before Common.Decrypt is ever called with
                            // it.
                            Guid.Parse(Convert.ToString(dt.Rows[0]["SecurityKey"]));
                        }
                        catch
                        {
                            user.msg = "Username and Password are not match !";
                            return Accepted("0", user);
                        }

                        pass = Common.Decrypt(Convert.ToString(dt.Rows[0]["Password"]), Convert.ToString(dt.Rows[0]["SecurityKey"]));
                        // Compares the submitted password with the decrypted stored one exactly,
                        // case-sensitively.
                        if (user.password.Equals(pass))
                        {
                            user.userinfoid = Convert.ToInt32(dt.Rows[0]["UserInfoID"]);
                            user.msg = "Success";
                        }
                        else
                        {
                            user.msg = "Username and Password are not match !";
                            return Accepted("0", user);
                        }
                    }

                }
                else if (dt != null)
                {
                    if (dt.Rows.Count.Equals(0))
                    {
                        user.msg = "Invalid Username !";
                        return Accepted("0", user);
                    }
                }
                else if(dt==null)
                {
                    user.msg = "Error found while fetching usename from db in api.";
                    return Accepted("0", user);
                }
            }
            catch (Exception) { }
            return Accepted("0", user);
        }

        /// <summary>
        /// Inserts a cash transaction from a JSON body through USP_HH_CashTransaction_IU, always
        /// with TransactionNumber "0". A positive return is stored in transactionnumber and echoed
        /// with 202. Zero, a negative value or an exception gives 400 with the transaction as
        /// received.
        /// </summary>
        [HttpPost]
        [Route("api/CashTransaction")]
        public IActionResult CashTransaction()
        {
            Transaction transaction = new Transaction();
            try
            {
                string CaseData = "0";
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    CaseData = reader.ReadToEndAsync().Result;
                }
                transaction = JsonSerializer.Deserialize<Transaction>(CaseData);

                Dictionary<string, string> Parameters = new Dictionary<string, string>();
                // The model fields are strings, so a missing laneid, classid, mop, receiptnumber
                // or fare makes ToString throw and ends in 400. A missing platenumber is passed on
                // as null.
                Parameters.Add("LaneID", transaction.laneid.ToString());
                Parameters.Add("ClassID", transaction.classid.ToString());
                Parameters.Add("MOP", transaction.mop.ToString());
                Parameters.Add("PlateNumber", transaction.platenumber);
                Parameters.Add("ReceiptNumber", transaction.receiptnumber.ToString());
                Parameters.Add("Fare", transaction.fare.ToString());
                Parameters.Add("TransactionNumber", "0");

                var tranxID = MySqlHelper.ExecuteProcedure(Parameters, "USP_HH_CashTransaction_IU", 2, "");
                if (tranxID > 0)
                {
                    transaction.transactionnumber = tranxID.ToString();
                }
                else
                    return BadRequest(transaction);
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("CashTransaction(), Err=" + Ex.Message, "HHTransaction");
                return BadRequest(transaction);
            }
            return Accepted("0", transaction);
        }


        /// <summary>
        /// Passes the body unchanged to MySqlHelper.GetOrCalculateDailyManualTranxPC. It answers
        /// 202 with 1 when that returns true, 202 with 0 when it returns false, and 400 with 0 on
        /// an exception.
        /// </summary>
        [HttpPost]
        [Route("api/CheckTransactionLimit")]
        public IActionResult CheckTransactionLimit()
        {
            string Result = "0";
            try
            {
                using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    Result = reader.ReadToEndAsync().Result;

                    var manualTxn = MySqlHelper.GetOrCalculateDailyManualTranxPC(Result);

                    return Accepted(manualTxn ? 1 : 0);
                }
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("GetBOLoginStatus(" + Result + "), Err=" + Ex.Message, "LoginStatus");
                return BadRequest(0);
            }
        }

        /// <summary>
        /// Doubles backslashes and single quotes for use inside a quoted SQL literal; for example,
        /// it's\x becomes it''s\\x. Null is returned unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            if (value == null)
                return value;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
