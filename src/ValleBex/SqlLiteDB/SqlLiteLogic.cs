/*
 * Reads and writes the local SQLite store through short-lived SQLiteDBContext instances, one per
 * call. Passes go into tblBarcodeDetails: an issue inserts a row, a validation updates the marks
 * of the existing row, and lookups fetch by barcode or plate. Tag reads go into tblTags, where
 * ValidateTag keeps one row per tag and uses its last accepted time to reject repeat reads within
 * a configured window. Two purge methods drop expired rows, and most methods swallow errors,
 * skipping the log when the message mentions a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace ValleBex.SqlLiteDB
{
    public class SqlLiteLogic
    {
        string pt = "Data Source="
                    + Config.DBFilePath;

        /// <summary>
        /// Barcode data inserts into Local Db table
        /// </summary>
        public bool SaveBarcodeDetails(PassData pd,bool IsIssue = true)
        {
            bool Result = false;
            // Rows without barcode, and issued rows without validity or plate, are refused. GetAllBarcodeDetails and the
            // expiry purge filter on these columns.
            if (pd.BarcodeData == null || pd.BarcodeData.Length == 0 
                || (IsIssue && (string.IsNullOrEmpty(pd.dtValidity)|| string.IsNullOrEmpty(pd.PlateNumber))))
            {
                return Result;
            }
            try
            {
                // A lock found here returns false silently so the caller can retry; a lock arising
                // after this check surfaces as an exception instead, also unlogged.
                bool isLocked=IsDatabaseLocked();
                if (!isLocked)
                {
                    using (SQLiteDBContext objDB = new SQLiteDBContext())
                    {
                        // An issue for a barcode already stored breaks the key, so SaveChanges
                        // throws and the method returns false.
                        if (IsIssue) objDB.tblBarcodeDetails.Add(pd);
                        else
                        {
                            // A validation (IsIssue false) carries only the barcode and its marks:
                            // they update the stored row, which must exist.
                            PassData row = objDB.tblBarcodeDetails.FirstOrDefault(x => x.BarcodeData == pd.BarcodeData);
                            if (row == null) return Result;
                            row.FisrtOut = pd.FisrtOut; row.SecondIn = pd.SecondIn; row.FinalOut = pd.FinalOut; row.SychPlazaID = pd.SychPlazaID;
                        }

                        objDB.SaveChanges();
                    }
                    Result = true;
                }
            }
            catch (Exception exp)
            {
                // Errors whose message mentions locked are dropped without a log; any error
                // returns false.
                if (exp.Message.Contains("locked") == false)
                {
                    Common.WriteErrorLog("SaveBarcodeDetails() " + exp.ToString(), "SqlLiteDB");
                }
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Returns null when no row matches, but an empty new PassData when the query throws, so
        /// callers must handle both.
        /// </summary>
        public PassData GetBarcodeDetails(string BarcodeData)
        {
            PassData passData = new PassData();
            try
            {
                using (SQLiteDBContext objDB = new SQLiteDBContext())
                {
                    passData = objDB.tblBarcodeDetails.Where(x => x.BarcodeData.Equals(BarcodeData)).FirstOrDefault();
                }
            }
            catch (Exception exp)
            {
                if (exp.Message.Contains("locked") == false)
                {
                    Common.WriteErrorLog("GetBarcodeDetails() " + exp.ToString(), "SqlLiteDB");
                }
            }
            return passData;
        }

        public List<PassData> GetAllBarcodeDetails()
        {
            List<PassData> lstPassData = new List<PassData>();
            try
            {
                using (SQLiteDBContext objDB = new SQLiteDBContext())
                {
                    // Rows added through SqlliteThreading skip the checks in SaveBarcodeDetails,
                    // so this filter is what keeps incomplete rows out.
                    lstPassData = objDB.tblBarcodeDetails.Where(x => x.dtValidity != null && x.PlateNumber != null).ToList();
                }
            }
            catch (Exception exp)
            {
                if (exp.Message.Contains("locked") == false)
                {
                    Common.WriteErrorLog("GetAllBarcodeDetails() " + exp.ToString(), "SqlLiteDB");
                }
            }

            return lstPassData;
        }

        /// <summary>
        /// type 1 matches the plate, type 2 the barcode, and any other value returns an empty list;
        /// matches are exact, and one plate may return several rows.
        /// </summary>
        public List<PassData> GetAllBarcodeDetails(int type,string value)
        {
            List<PassData> lstPassData = new List<PassData>();
            try
            {
                using (SQLiteDBContext objDB = new SQLiteDBContext())
                {
                    if (type.Equals(1))
                    {
                        lstPassData = objDB.tblBarcodeDetails.Where(x => x.PlateNumber.Equals(value)).ToList();
                    }
                    else if(type.Equals(2))
                    {
                        lstPassData = objDB.tblBarcodeDetails.Where(x => x.BarcodeData.Equals(value)).ToList();
                    }
                }
            }
            catch (Exception exp)
            {
                if (exp.Message.Contains("locked") == false)
                {
                    Common.WriteErrorLog("GetAllBarcodeDetails() " + exp.ToString(), "SqlLiteDB");
                }
            }

            return lstPassData;
        }

        public static void DeleteExpiredBarcode()
        {
            try
            {
                using (SQLiteDBContext objDB = new SQLiteDBContext())
                {
                    // Settings are negated into SQLite modifiers: 48 gives date('now', '-48
                    // hours'). date() keeps only the UTC day, so the cutoff is midnight UTC of
                    // that day.
                    int tbBarcode = -Config.ExpiredBarcodeDeleteTime;
                    int tbTag = -Config.ExpiredTagsDeleteTime;
                    // The comparison is on text, so it orders correctly only when dtValidity is
                    // stored year first; a value on the cutoff day with a time part sorts after
                    // the bare date and is kept.
                    string qr = "DELETE FROM tblBarcodeDetails " +
                                            $"WHERE dtValidity < date('now', '{tbBarcode} hours') " +
                                            "AND dtValidity IS NOT NULL AND BarcodeData IS NOT NULL";
                    objDB.Database.ExecuteSqlRaw(qr);
                    // Column Transtime matches the TransTime property because SQLite names ignore
                    // case; tags use their own ExpiredTagsDeleteTime window.
                    qr = "DELETE FROM tblTags " +
                                          $"WHERE Transtime < date('now', '{tbTag} hours') " +
                                          "AND Transtime IS NOT NULL";
                    objDB.Database.ExecuteSqlRaw(qr);
                }

            }
            catch (Exception exp)
            {
                if (exp.Message.Contains("locked") == false)
                {
                    Common.WriteErrorLog("DeleteExpiredBarcode() " + exp.ToString(), "SqlLiteDB");
                }
            }
        }

        /// <summary>
        /// Removes tags whose TransTime is older than ExpiredTagsDeleteTime hours, creating the
        /// schema first if it is missing.
        /// </summary>
        public static void DeleteAllTagData()
        {
            try
            {
                using (var objDB = new SQLiteDBContext())
                {
                    // EnsureCreated builds all three tables only when the database holds no
                    // tables; an existing schema is left untouched, even if it lacks a table.
                    objDB.Database.EnsureCreated();

                    // TransTime is text, so all tags are loaded and parsed in memory; one
                    // unparsable time throws and the whole purge is skipped. With 24 hours, tags
                    // read before this time yesterday go, measured in local time, unlike the UTC
                    // day in DeleteExpiredBarcode.
                    var expiredTags = objDB.tblTags.ToList().Where(x => Convert.ToDateTime(x.TransTime) < DateTime.Now.AddHours(-Config.ExpiredTagsDeleteTime)).ToList();
                    if (expiredTags.Any())
                    {
                        objDB.tblTags.RemoveRange(expiredTags);
                        objDB.SaveChanges();
                    }
                }
            }
            catch (Exception exp)
            {
                if (exp.Message.Contains("locked") == false)
                {
                    Common.WriteErrorLog("DeleteAllTagData() " + exp.Message, "SqlLiteDB");
                }
            }
        }

        /// <summary>
        /// Insert tags details.
        /// </summary>
        public static string ValidateTag(string data)
        {
            // The reply is result, a dollar sign, then data: 1 accepts the read, 0 marks it a
            // repeat, -1 means fewer than four fields (data echoed) or an exception (data replaced
            // by its message).
            string Result = "-1";
            try
            {
                // A SameDirection window of zero or less turns the check off: every read is
                // accepted and nothing is stored.
                if (Config.SameDirection > 0)
                {
                    tblTag objTag = new tblTag();
                    // Expected input is TagID$Direction$LaneID$TransTime; extra fields are
                    // ignored, and a non-numeric direction or lane throws.
                    string[] MyArr = data.Split('$');
                    if (MyArr.Length >= 4)
                    {
                        objTag.TagID = MyArr[0].Trim();
                        objTag.Direction = Convert.ToInt32(MyArr[1].Trim());
                        objTag.LaneID = Convert.ToInt32(MyArr[2].Trim());
                        // Row key is the lane number followed by the current local time to the
                        // millisecond, so lane 3 gives "3" then a 15-digit stamp.
                        objTag.ID = objTag.LaneID + DateTime.Now.ToString("yyMMddHHmmssfff");
                        objTag.TransTime = MyArr[3].Trim();
                        Common.WriteEventLog("Received TagID=" + objTag.TagID + ", Direction=" + objTag.Direction + ", LaneID=" + objTag.LaneID + ", lane Time=" + objTag.TransTime, "ValidateTag");
                        using (var objDB = new SQLiteDBContext())
                        {
                            // One row per TagID is expected, since accepted reads update it rather
                            // than add another.
                            tblTag objTag_old = objDB.tblTags.Where(x => x.TagID.Equals(objTag.TagID)).FirstOrDefault();
                            if (objTag_old != null)
                            {
                                Common.WriteEventLog("Alredy Exists TagID=" + objTag.TagID, "ValidateTag");
                                if (objTag_old.Direction.Equals(objTag.Direction))
                                {
                                    Common.WriteEventLog("Found tag in same direction TagID=" + objTag.TagID, "ValidateTag");
                                    // The gap runs from the stored time to the new lane time, in
                                    // minutes; with SameDirection 10, reads at 10:00 then 10:07
                                    // give 7 and a 0 reply. A new time earlier than the stored one
                                    // gives a negative gap and is also rejected.
                                    if ((Convert.ToDateTime(objTag.TransTime).Subtract(Convert.ToDateTime(objTag_old.TransTime)).TotalMinutes <= Config.SameDirection))
                                    {
                                        Common.WriteEventLog("Found tag within " + Convert.ToDateTime(objTag.TransTime).Subtract(Convert.ToDateTime(objTag_old.TransTime)).TotalMinutes + " minutes , TagID=" + objTag.TagID, "ValidateTag");
                                        Result = "0";
                                    }
                                    else
                                    {
                                        Common.WriteEventLog("Valid tag within " + Convert.ToDateTime(objTag.TransTime).Subtract(Convert.ToDateTime(objTag_old.TransTime)).TotalMinutes + " minutes , TagID=" + objTag.TagID, "ValidateTag");
                                        Result = "1";
                                    }
                                }
                                else
                                {
                                    Common.WriteEventLog("Found tag in other direction TagID=" + objTag.TagID, "ValidateTag");
                                    // Reads in the opposite direction use the separate
                                    // OtherDirection window.
                                    if ((Convert.ToDateTime(objTag.TransTime).Subtract(Convert.ToDateTime(objTag_old.TransTime)).TotalMinutes <= Config.OtherDirection))
                                    {
                                        Common.WriteEventLog("Found tag within " + Convert.ToDateTime(objTag.TransTime).Subtract(Convert.ToDateTime(objTag_old.TransTime)).TotalMinutes + " minutes , TagID=" + objTag.TagID, "ValidateTag");
                                        Result = "0";
                                    }
                                    else
                                    {
                                        Common.WriteEventLog("Valid tag within " + Convert.ToDateTime(objTag.TransTime).Subtract(Convert.ToDateTime(objTag_old.TransTime)).TotalMinutes + " minutes , TagID=" + objTag.TagID, "ValidateTag");
                                        Result = "1";
                                    }

                                }
                                // Only an accepted read moves the stored row forward, so the
                                // window is always measured from the last accepted read, not the
                                // last rejected one.
                                if (Result == "1")
                                {
                                    objTag_old.LaneID = objTag.LaneID;
                                    objTag_old.Direction = objTag.Direction;
                                    objTag_old.TransTime = objTag.TransTime;
                                    objDB.Update(objTag_old);
                                    objDB.SaveChanges();
                                }
                                else
                                {
                                    // On a repeat, data is replaced with the stored read so the
                                    // caller sees the earlier lane, direction and time.
                                    data = objTag_old.TagID + "$" + objTag_old.Direction + "$" + objTag_old.LaneID + "$" + objTag_old.TransTime.ToString();
                                }
                            }
                            else
                            {
                                // A first read of this tag is stored and accepted without any
                                // window check.
                                objDB.tblTags.Add(objTag);
                                objDB.SaveChanges();
                                Common.WriteEventLog("Added TagID=" + objTag.TagID, "ValidateTag");
                                Result = "1";
                            }
                        }

                    }
                }
                else
                {
                    Result = "1";
                }
            }
            catch (Exception exp)
            {
                data = exp.Message;
                Common.WriteErrorLog(exp.Message, "ValidateTag");
            }
            return Result + "$" + data;
        }

        /// <summary>
        /// Adds one MLFF row; a TRANS_ID already stored breaks the key, and every failure, locks
        /// included, is logged and returns false.
        /// </summary>
        public static bool SaveMLFFTag(MLFFTagDetails pd)
        {
            bool Result = false;
            try
            {
                using (SQLiteDBContext objDB = new SQLiteDBContext())
                {
                    objDB.tblMLFFData.Add(pd);
                    objDB.SaveChanges();
                }
                Result = true;
            }
            catch (Exception exp)
            {
                Common.WriteErrorLog("SaveMLFFTag() " + exp.ToString(), "SqlLiteDB");
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Returns every stored tag, or an empty list if the read fails.
        /// </summary>
        public static List<tblTag> GetAllTagDetails()
        {
            List<tblTag> lstTag = new List<tblTag>();
            try
            {
                using (var objDB = new SQLiteDBContext())
                {
                    lstTag = objDB.tblTags.ToList();
                }
            }
            catch (Exception exp)
            {
                Common.WriteErrorLog("GetAllTagDetails() " + exp.ToString(), "SqlLiteDB");
            }
            return lstTag;
        }

        /// <summary>
        /// Reports true only for a SqliteException mentioning "database is locked"; any other
        /// failure reports false, so the caller goes on to try its write. The answer can be stale
        /// by the time that write runs.
        /// </summary>
        public bool IsDatabaseLocked()
        {
            try
            {
                using (SQLiteDBContext objDB = new SQLiteDBContext())
                {
                    // Attempt a basic query to check if the database is locked
                    objDB.Database.ExecuteSqlRaw("SELECT 1");
                    return false; // Query executed successfully, the database is not locked
                }
            }
            catch (SqliteException ex)
            {
                if (ex.Message.Contains("database is locked"))
                {
                    return true; // Database is locked
                }
                return false; // Other exceptions
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error while checking database lock: " + ex.Message);
                return false; // Other exceptions
            }
        }
    }
}
