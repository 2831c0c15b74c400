/*
 * Batches pass rows for SQLite on a background loop: ContinousDataAdd queues a row under a lock,
 * and SqlLiteThread, which loops forever, takes the whole queue at once and inserts it outside the
 * lock so producers are not held up by disk writes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.EntityFrameworkCore;

namespace ValleBex.SqlLiteDB
{
    public class SqlliteThreading
    {
        public static List<PassData> PassDataList = new List<PassData>();
        public static List<PassData> ThreadPassDataList = new List<PassData>();

        private static readonly object LockObject = new object();
        public void SqlLiteThread()
        {
            try
            {
                int Seconds = 0;
                while (true)
                {
                    List<PassData> passDataList = new List<PassData>();

                    lock (LockObject)
                    {
                        // Checked once per 20-second pass: more than 10 queued rows flush at once,
                        // otherwise a smaller queue waits until Seconds reaches 3, about a minute
                        // after the last flush. Seconds keeps rising while the queue is empty, so
                        // a row arriving after a quiet spell goes on the next pass.
                        if (PassDataList.Count > 10 || (PassDataList.Count > 0 && Seconds >= 3))
                        {
                            try
                            {
                                passDataList.AddRange(PassDataList);
                                PassDataList.Clear();
                                Seconds = 0;
                            }
                            catch (Exception) { }
                        }
                    }

                    try
                    {
                        if (passDataList.Count > 0)
                        {
                            using (SQLiteDBContext objDB = new SQLiteDBContext())
                            {
                                foreach (var passData in passDataList)
                                {
                                    try
                                    {
                                        objDB.tblBarcodeDetails.Add(passData);
                                        objDB.SaveChanges();
                                    }
                                    catch (Exception exp)
                                    {
                                        // Detaching the failed row stops it being retried by the
                                        // next SaveChanges in this loop.
                                        objDB.Entry(passData).State = EntityState.Detached;
                                        Common.WriteErrorLog($"Failed to add data: {passData.BarcodeData}. Error: {exp}", "SqlLiteDB");
                                    }
                                }

                                // Each row is saved on its own: a row that fails, for example on a
                                // duplicate BarcodeData, is logged and dropped (never re-queued)
                                // and the other rows are kept, so this leaves nothing to write.
                                objDB.SaveChangesAsync().GetAwaiter().GetResult();
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        Common.WriteErrorLog("SaveBarcodeDetails() " + exp.ToString(), "SqlLiteDB");
                    }
                    // Seconds counts passes, not seconds: each pass sleeps 20000 ms.
                    Seconds += 1;
                    Thread.Sleep(20000);
                }
            }
            catch (Exception exp)
            {
                // Reached only if something escapes the inner handlers; the loop has then ended
                // and queued rows are no longer written.
                Common.WriteErrorLog("SqlLiteThread() Insertion " + exp.ToString(), "SqlLiteDB");
            }
        }

        public void ContinousDataAdd(PassData pd)
        {
            lock (LockObject)
            {
                PassDataList.Add(pd); 
            }
        }
    }
}
