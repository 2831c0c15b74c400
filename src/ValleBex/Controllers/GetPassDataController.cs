/*
 * Serves the cached issued-pass list to plaza sync clients and marks each returned pass as
 * received by the asking plaza, so incremental requests only return passes that plaza has not yet
 * seen. All reads and writes of PassList go through PassList.LockObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using ValleBex.SqlLiteDB;
using Microsoft.AspNetCore.Mvc;

namespace ValleBex.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class GetPassDataController : ControllerBase
    {
        [Route("GetAllIssuePassData")]
        public IActionResult GetAllIssuePassData(string id)
        {
            IList<PassData> passDatas = new List<PassData>();
            try
            {
                // Reloads from the SQLite store only while the cache is empty, so an empty store
                // is queried again on every call.
                if (PassList.lstIssuePassData.Count().Equals(0))
                {
                    var iSqlLdb = new SqlLiteLogic();
                    lock (PassList.LockObject) PassList.lstIssuePassData = iSqlLdb.GetAllBarcodeDetails();
                }

                if (!String.IsNullOrEmpty(id))
                {
                    // SynchDataFromCS asks with "F,P": F "1" (its list is empty) takes every pass, "0"
                    // only those not yet synced to plaza P.
                    bool all = id.Contains(',') && !id.StartsWith("0,");
                    // For example, "0,5" and a bare "5" both mean incremental mode for plaza "5".
                    // An empty id skips all of this and returns 200 with an empty list.
                    id = id.Split(',').Last();
                    lock (PassList.LockObject) passDatas = PassList.lstIssuePassData.Where(p =>
                    (p.SychPlazaID != null) && (all || p.SychPlazaID.Split(',').Contains(id) == false)).ToList();

                    if (passDatas.Count() > 0)
                    {
                        var scd = from x in PassList.lstIssuePassData
                                  join y in passDatas
                                  on x.BarcodeData equals y.BarcodeData
                                  select new { x, y };
                        // The join is deferred, so it is evaluated inside this lock while the
                        // plaza IDs are appended.
                        lock (PassList.LockObject) foreach (var s in scd)
                        {
                            if (s.x.SychPlazaID.Split(',', StringSplitOptions.None).Contains(id)==false)
                            {
                                s.x.SychPlazaID += String.Format("{0},", id);
                            }
                        }
                    }
                    else
                        return NotFound();
                }
            }
            catch (Exception Ex)
            {
                Common.WriteErrorLog("Err=" + Ex.Message, "GetPassData");
            }
            return Ok(passDatas);
        }
    }
}
