/*
 * Relays tag and plate data between lane clients and remote services set in Config, and reads
 * every request body as raw UTF-8 text. GetTagDetails and UpdateMLLFTag pass the body to a private
 * helper that posts JSON to Config.MLFFApi or Config.MLFFStatusApi and returns a plain string. The
 * action then answers 202 with "1" when that string is non-empty and with "0" when it is empty.
 * LPRData and GetQualLpr share PassList.lstMLFFData as a first-in, first-out queue, guarded by
 * locking that list. GetMLFFData accepts pushed tag batches and stores each record through
 * SqlLiteLogic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using ValleBex.SqlLiteDB;

namespace ValleBex.Controllers
{
    [ApiController]
    public class MLFFController : ControllerBase
    {
        [HttpPost]
        [Route("api/GetMLLFTag")]
        public IActionResult GetTagDetails()
        {
            try
            {
                string result = "0";
                string LaneID = "";
                using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    result = stream.ReadToEndAsync().Result;
                }
                // The body holds the lane number, and it is trimmed and left-padded to two digits.
                // For example, with LaneName "LN", a body of " 3\n" gives "LN03" and a body of
                // "12" gives "LN12". GetMLFFApi compares this value against each record's LANE_ID.
                LaneID = Config.LaneName + result.Trim().PadLeft(2, '0');
                string res = GetMLFFApi(LaneID);
                // Accepted(string, object) puts "1" or "0" in the Location header of the 202
                // response and the tag string in its body. GetMLFFApi reports every failure as an
                // empty string, so a failure here still comes back as 202 with "0".
                return res.Length > 0 ? Accepted("1", res) : Accepted("0", "");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Returns the newest tag seen on LaneID as six slash-separated fields, or an empty string
        /// when the call fails, the status is not 200, success is not "true", or no record matches.
        /// Exceptions are logged and never rethrown.
        /// </summary>
        string GetMLFFApi(string LaneID)
        {
            string res = "";
            try
            {
                // The default query window runs from today to tomorrow as local calendar dates.
                string DateStr = DateTime.Now.ToString("yyyy-MM-dd");
                string NextDayDateStr = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
                // FilterDate of the form "start|end", longer than five characters, replaces both
                // dates. Splitting on '|' always yields at least two parts here, so arrDate[1]
                // exists.
                if (Config.FilterDate.Length > 5 && Config.FilterDate.Contains("|"))
                {
                    string[] arrDate = Config.FilterDate.Split('|');
                    DateStr = arrDate[0];
                    NextDayDateStr = arrDate[1];
                }
                string json = "{\"start_time\": \"" + DateStr + "\",\"end_time\": \"" + NextDayDateStr + "\",\"token\": \"" + Config.Token + "\"}";
                // The token is sent only when it is at least 100 characters long. A shorter token,
                // including an empty one, is left out of the request body.
                if (Config.Token.Length <100)
                    json = "{\"start_time\": \"" + DateStr + "\",\"end_time\": \"" + NextDayDateStr + "\"}";
                using (HttpClient client = new HttpClient())
                {
                    StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                    var postTask = client.PostAsync(Config.MLFFApi, stringContent);
                    postTask.Wait();
                    var result = postTask.Result;

                    if (result.StatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        string data = postTask.Result.Content.ReadAsStringAsync().Result;
                        MLFFTag mlffTag = JsonConvert.DeserializeObject<MLFFTag>(data);
                        // Contains("true") accepts any success string that includes "true". A null
                        // success or a null record field throws, and the catch below turns that
                        // into an empty result.
                        if (mlffTag.success.Contains("true") && mlffTag.data != null && mlffTag.data.Count > 0)
                        {
                            if (Config.LaneName.Length > 0)
                            {
                                // LastOrDefault takes the last matching record in the order the
                                // service sent them.
                                var tag = mlffTag.data.Where(x=>x.LANE_ID.Equals(LaneID)).LastOrDefault();
                                if (tag != null)
                                {
                                    // FASTag records fill "class/tag/tid/plate/blacklist/trans".
                                    // Any other mode keeps the same six positions with the tag
                                    // fields empty and blacklist "false", for example
                                    // "///AB12/false/77".
                                    if (tag.MODE.Equals("FASTag"))
                                        res = tag.TAG_CLASS + "/" + tag.TAGID + "/" + tag.TID + "/" + tag.RE_VEH_PLATE + "/" + tag.BLACKLIST + "/"+tag.TRANS_ID;
                                    else
                                        res = "///" + tag.RE_VEH_PLATE + "/false/"+tag.TRANS_ID;
                                }
                            }
                            else
                            {
                                // With no LaneName set, the lane filter is skipped and the last
                                // record of any lane is used.
                                var tag = mlffTag.data.LastOrDefault();
                                if (tag != null)
                                { 
                                    if(tag.MODE.Equals("FASTag"))
                                        res = tag.TAG_CLASS+"/" + tag.TAGID + "/" + tag.TID + "/" + tag.RE_VEH_PLATE + "/" + tag.BLACKLIST + "/" + tag.TRANS_ID;
                                    else
                                        res = "///" + tag.RE_VEH_PLATE + "/false/" + tag.TRANS_ID;
                                }
                            }
                            // The result is logged whenever the response had data, even when no
                            // record matched and res is empty.
                            Common.WriteEventLog(res, "MLLFTag");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog(ex.ToString(), "MLLFTag");
            }
            return res;
        }

        [HttpPost]
        [Route("api/UpdateMLLFTag")]
        public IActionResult UpdateMLLFTag()
        {
            try
            {
                string result = "0";
                string jsonstring = "";
                using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    result = stream.ReadToEndAsync().Result;
                }
                jsonstring = UpdateMLFFApi(result);
                return jsonstring.Length > 0 ? Accepted("1", jsonstring) : Accepted("0", "");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Data is "PLATE|TAG|PASSAGE_TIME|STATUS". Fields are taken by position and any beyond the
        /// fourth are ignored. The method returns "ok" only when Config.MLFFStatusApi answers 200.
        /// </summary>
        string UpdateMLFFApi(string Data)
        {
            string res = "";
            try
            {
                string[] arrData = Data.Split('|');
                string PLATE = "";
                string TAG = "";
                string STATUS = "";
                string PASSAGE_TIME = "";
                // With fewer than four fields all four values stay empty, yet the request is still
                // posted. For example, "P|T|X" sends four empty strings.
                if (arrData.Length > 3)
                {
                    PLATE = arrData[0];
                    TAG = arrData[1];
                    PASSAGE_TIME = arrData[2];
                    STATUS = arrData[3];
                }
                // The values are inserted into the JSON text exactly as received.
                string json = "{\"PLATE\": \"" + PLATE + "\",\"TAG\": \"" + TAG + "\",\"PASSAGE_TIME\": \"" + PASSAGE_TIME + "\",\"STATUS\": \"" + STATUS + "\"}";

                using (HttpClient client = new HttpClient())
                {
                    StringContent stringContent = new StringContent(json, Encoding.UTF8, "application/json");
                    var postTask = client.PostAsync(Config.MLFFStatusApi, stringContent);
                    postTask.Wait();
                    var result = postTask.Result;

                    if (result.StatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        res = "ok";
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog(ex.ToString(), "MLLFTag");
            }
            return res;
        }

        [HttpPost]
        [Route("api/lprdata")]
        public IActionResult LPRData()
        {
            try
            {
                string result = "0";
                using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    result = stream.ReadToEndAsync().Result;
                    // A body of "null" deserializes to null and is skipped, while malformed JSON
                    // throws and yields 400.
                    MLFFQualTag qualTag = JsonConvert.DeserializeObject<MLFFQualTag>(result);
                    if (qualTag != null)
                    {
                        // The list is locked because GetQualLpr removes entries from it on other
                        // request threads.
                        lock (PassList.lstMLFFData)
                            PassList.lstMLFFData.Add(qualTag);
                    }
                }
                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        [Route("api/GetQualLpr")]
        public IActionResult GetQualLpr()
        {

            string res = "";
            try
            {
                string result = "0";
                using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    result = stream.ReadToEndAsync().Result;
                }
                // Checking, reading and removing under one lock means two callers never receive
                // the same entry.
                lock (PassList.lstMLFFData)
                if (PassList.lstMLFFData.Count > 0)
                {
                    // FirstOrDefault on a copy picks the oldest queued entry, and Remove then
                    // takes that same object out of the list.
                    MLFFQualTag qual = PassList.lstMLFFData.ToList().FirstOrDefault();
                    PassList.lstMLFFData.Remove(qual);
                    return Ok(qual.PLATE);
                }
                else
                    return Ok("");
            }
            catch (Exception ex)
            {
                // Errors also answer 200 with an empty plate, so callers cannot tell a failure
                // from an empty queue.
                return Ok("");
            }
        }

        [HttpPost]
        [Route("api/GetRearPlateNumber")]
        public IActionResult GetRearPlateNumber()
        {
            try
            {
                string result = "0";
                using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    result = stream.ReadToEndAsync().Result;
                }
                string res = GetRearPlateNumber(result);
                return res.Length > 0 ? Accepted("1", res) : Accepted("0", "");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
        /// <summary>
        /// Forwards the raw body unchanged as JSON content to Config.MLFFQualApi.
        /// </summary>
        string GetRearPlateNumber(string LaneID)
        {
            string res = "";
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    StringContent stringContent = new StringContent(LaneID, Encoding.UTF8, "application/json");
                    var postTask = client.PostAsync(Config.MLFFQualApi, stringContent);
                    postTask.Wait();
                    var result = postTask.Result;

                    if (result.StatusCode.Equals(System.Net.HttpStatusCode.OK))
                    {
                        string data = postTask.Result.Content.ReadAsStringAsync().Result;
                        // Only a 200 response body longer than five characters counts as a plate
                        // result. Anything shorter is returned as empty.
                        if (data.Length > 5)
                            res = data;
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog(ex.ToString(), "GetRearPlateNumber");
            }
            return res;
        }

        [HttpPost]
        [Route("api/mlff_data")]
        public IActionResult GetMLFFData()
        {
            try
            {
                string result = "0";
                using (StreamReader stream = new StreamReader(Request.Body, Encoding.UTF8))
                {
                    result = stream.ReadToEndAsync().Result;
                    MLFFTag mlffTag = JsonConvert.DeserializeObject<MLFFTag>(result);
                    // A body that deserializes to null throws here and is answered with 400 by the
                    // catch.
                    if (mlffTag.success.Contains("true") && mlffTag.data != null && mlffTag.data.Count > 0)
                    {
                        foreach (MLFFTagDetails tag in mlffTag.data)
                        {
                            // Records are saved one at a time, so an exception partway through
                            // leaves the earlier ones stored.
                            SqlLiteLogic.SaveMLFFTag(tag);
                        }
                    }
                }
                // The reply is the same whether or not any record was saved.
                return Accepted("0", "");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
