/*
 * Exposes the server clock and a per-lane reversible status, which is read from the shared
 * TagList.lstTags while that list is locked.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ValleBex.SqlLiteDB;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ValleBex.Controllers
{
    [ApiController]
    public class GetServerTimeController : ControllerBase
    {
        [Route("GetServerTime")]
        public IActionResult Get()
        {
            // Local server time with millisecond precision, in a fixed sortable format.
            string currentDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            return Ok(currentDateTime);
        }

        [HttpPost]
        [Route("api/ReversableStatus")]
        public IActionResult LiveStatus()
        {
            string laneID = "";
            using (StreamReader reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                // The raw body is used as the lane ID without trimming, so it must match
                // Tag.LaneID exactly.
                laneID = reader.ReadToEndAsync().Result;
            }
            var json = ReversableStatus(laneID);
            return json;
        }

        private IActionResult ReversableStatus(string LaneID)
        {
            // The status stays "R0" when the list is empty, when the lane has no tag, or when its
            // LaneUpTime has not yet passed. It becomes "R1" only after LaneUpTime.
            string status = "R0";
            try
            {
                lock (TagList.lstTags)
                if (TagList.lstTags != null && TagList.lstTags.Count > 0)
                {
                    var tag = TagList.lstTags.Where(x => x.LaneID.Equals(LaneID)).FirstOrDefault();

                    if (tag != null && DateTime.Now > tag.LaneUpTime)
                    {
                        status = "R1";
                    }
                    else
                    {
                        status = "R0";
                    }
                }
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("Err=" + Ex.Message, "Live");
                return BadRequest(Ex.Message);
            }

            // Replies 202 with "0" as the Location header and the status code as the body.
            return Accepted("0", status);
        }
    }
}
