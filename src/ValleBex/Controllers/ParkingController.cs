/*
 * Answers lane queries from plain-text request bodies by building SQL against the lane transaction
 * and blacklist tables and running it through MySqlHelper.GetDataTableByQuery. Results go back as
 * comma-separated strings inside 202 responses, and failures go back as 400 responses. Each value
 * taken from a body is escaped with the MySql client's EscapeString before it is quoted into a
 * query. Two further endpoints run SQLite barcode routines and then atomically bump the shared
 * Startup.countTest counter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.AspNetCore.Mvc;
using ValleBex.SqlLiteDB;

namespace ValleBex.Controllers
{    
    [ApiController]
    public class ParkingController : ControllerBase
    {        
        [HttpPost]
        [Route("api/GetParkingPass")]
        public IActionResult GetParkingPassStatus()
        {
            try
            {
                string result = "";
                using (System.IO.StreamReader stream = new System.IO.StreamReader(Request.Body, System.Text.Encoding.UTF8))
                {
                    result = stream.ReadToEndAsync().Result;
                }
                if (result.Length > 0)
                {
                    // The body is "type,id", for example "1,ab12". Fields after the second are
                    // ignored, and a body without a comma falls through to BadRequest("").
                    string[] arrdata = result.Split(',');//parkingType = 1 ,0
                    if (arrdata.Length > 1)
                    {
                        string Type = arrdata[0];
                        // The id is upper-cased before escaping, so the lookup compares against
                        // the upper-case form.
                        string VL_CardID = global::MySql.Data.MySqlClient.MySqlHelper.EscapeString(arrdata[1].ToUpper());
                        string name = "";
                        // Type "1" searches by VehicleNumber and any other value searches by
                        // CardID. For example, "1,ab12" builds VehicleNumber='AB12' and "0,ab12"
                        // builds CardID='AB12'.
                        if (Type.Equals("1"))
                        {
                            name = "VehicleNumber='" + VL_CardID + "'";
                        }
                        else
                        {
                            name = "CardID='" + VL_CardID + "'";
                        }
                        // Only the most recent transaction by TDateTime is returned. ifnull turns
                        // a missing ATTRIBUTE_14 or IsTCCancel into 0 so that the reply always has
                        // six filled fields.
                        string sql = "select LaneTransactionNumber,CardID,VehicleNumber,LaneDirectionID,ifnull(ATTRIBUTE_14,0) as ATTRIBUTE_14,ifnull(IsTCCancel,0) as IsTCCancel from lanetransactions where "+name+" order by TDateTime desc limit 1;";
                        DataTable dtPassStatus = MySqlHelper.GetDataTableByQuery(sql, 2);
                        if (dtPassStatus != null && dtPassStatus.Rows.Count > 0)
                        {
                            // The reply is
                            // "LaneTransactionNumber,CardID,VehicleNumber,LaneDirectionID,ATTRIBUTE_14,IsTCCancel",
                            // and Convert.ToString turns a null column into an empty field.
                            string data = dtPassStatus.Rows[0][0].ToString() + "," +
                                Convert.ToString(dtPassStatus.Rows[0][1]) + "," +
                                Convert.ToString(dtPassStatus.Rows[0][2]) + "," +
                                Convert.ToString(dtPassStatus.Rows[0][3])+","+
                                Convert.ToString(dtPassStatus.Rows[0][4]) + ","+
                                Convert.ToString(dtPassStatus.Rows[0][5]);
                            return Accepted("", data);
                        }
                        else
                        {
                            return BadRequest("Data not found");
                        }
                    }
                }
                return BadRequest("");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.ToString());
            }
        }
        [HttpPost]
        [Route("api/GetTagStatus")]
        public IActionResult GetTagStatus()
        {
            string tagid = "";
            try
            {
                using (System.IO.StreamReader stream = new System.IO.StreamReader(Request.Body, System.Text.Encoding.UTF8))
                {
                    tagid = stream.ReadToEndAsync().Result;
                }
                if (tagid.Length > 0)
                {
                    // The whole body is taken as the TagID, and at most one blacklist row is read.
                    string sql = "select TagID,Status,ReasonCode,EffectiveDate from  ihmclblacklistfinaltagdetails where TagID='" + global::MySql.Data.MySqlClient.MySqlHelper.EscapeString(tagid) + "' limit 1;";
                    DataTable dtPassStatus = MySqlHelper.GetDataTableByQuery(sql, 2);
                    if (dtPassStatus != null && dtPassStatus.Rows.Count > 0)
                    {
                        // EffectiveDate is reformatted to "yyyy-MM-dd HH:mm:ss". A null value
                        // there throws, and the catch answers 400.
                        string data = dtPassStatus.Rows[0][0].ToString() + "," +
                        dtPassStatus.Rows[0][1].ToString() + "," +
                        Convert.ToString(dtPassStatus.Rows[0][2]) + "," +
                        Convert.ToDateTime(dtPassStatus.Rows[0][3]).ToString("yyyy-MM-dd HH:mm:ss");
                        return Accepted("", data);
                    }
                    else if (dtPassStatus != null && dtPassStatus.Rows.Count.Equals(0))
                    {
                        // A tag missing from the blacklist table gets status "R" with reason
                        // "Valid" and the current local time. For example, "E200" gives
                        // "E200,R,Valid,<now>".
                        var data= tagid + ","+  "R" + ",Valid," + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return Accepted("", data);
                    }
                    else
                    { //sql exception
                        string data = tagid + ",A,Sql Exception error.";
                        return BadRequest(data);
                    }
                }
                return BadRequest(tagid+ ",A,Invalid data.");
            }
            catch (Exception ex)
            {
                // The "1" in the second position marks an unexpected exception, while the earlier
                // 400 replies use "A".
                return BadRequest(tagid+",1,"+ex.ToString());
            }
        }

        [HttpPost]
        [Route("api/TestData")]
        public IActionResult TestData(PassData PD)
        {
            // The loop runs once with i = 0, so "0" is appended to BarcodeData and expired
            // barcodes are deleted once.
            for (int i = 0; i < 1; i++)
            {
                PD.BarcodeData = PD.BarcodeData + i.ToString();
                SqlLiteLogic.DeleteExpiredBarcode();
            }
            // Interlocked.Increment keeps concurrent calls from losing counts, and the new total
            // is returned as the body.
            int count = System.Threading.Interlocked.Increment(ref Startup.countTest);
            return Accepted("0", count);
        }
        [HttpPost]
        [Route("api/GetBarcodeDetails")]
        public IActionResult GetBarcodeDetails(PassData PD)
        {
            SqlLiteLogic sqlLiteLogic = new SqlLiteLogic();
            // Shares the counter with TestData, so each endpoint's reply counts calls to both.
            sqlLiteLogic.GetAllBarcodeDetails();
            int count = System.Threading.Interlocked.Increment(ref Startup.countTest);
            return Accepted("0", count);
        }

        [HttpPost]
        [Route("api/Check24hrTransaction")]
        public IActionResult Check24hrTransaction()
        {
            string data = "";
            using (System.IO.StreamReader stream = new System.IO.StreamReader(Request.Body, System.Text.Encoding.UTF8))
            {
                data = stream.ReadToEndAsync().Result;
            }
            DataTable dt = new DataTable();
            try
            {
                // Bodies of five characters or fewer skip the query and reach the final
                // BadRequest("0").
                if (data.Length > 5)
                {
                    try
                    {
                        // The query takes the card's latest transaction that has an empty
                        // ATTRIBUTE_4, and MySQL itself compares its time with NOW() to return 1
                        // within 24 hours and 0 otherwise.
                        string sql = @"SELECT CASE WHEN TDateTime >= NOW() - INTERVAL 24 HOUR THEN 1
                    ELSE 0 END AS IsWithin24Hours FROM lanetransactions 
                    WHERE CardID = '" + global::MySql.Data.MySqlClient.MySqlHelper.EscapeString(data) + @"' and ATTRIBUTE_4=''
                    ORDER BY TDateTime DESC LIMIT 1;";
                        Common.WriteEventLog("Going to Check Entry Transaction for TagID ==" + data, "Parking");
                        dt = MySqlHelper.GetDataTableByQuery(sql, 0);
                    }
                    catch (Exception ex)
                    {
                        // A failed query answers 400 with "0" and is not logged, unlike errors
                        // caught by the outer handler.
                        return BadRequest("0");
                    }
                    // A null table throws here, and the outer catch then logs it and answers 400.
                    if (dt.Rows.Count > 0)
                    {                        
                        int isWithin24Hours = Convert.ToInt32(dt.Rows[0]["IsWithin24Hours"]);                        
                        {
                            return Accepted("", isWithin24Hours);
                        }                        
                    }
                    else
                    {
                        // A card with no matching transaction is answered as not within 24 hours.
                        return Accepted("", "0");
                    }
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog("Check24hrTransaction(), Err=" + ex.Message, "Parking");
                return BadRequest("0");
            }
            return BadRequest("0");
        }
    }
}
