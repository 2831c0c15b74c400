/*
 * Static wrappers over MySQL: each call opens its own connection from Config.ServerConString, runs
 * one text query or stored procedure, and disposes everything before returning. Failures never
 * reach the caller; they are logged under HHTransaction and the method returns an empty table, an
 * empty set or zero, so callers cannot tell an error from an empty result.
 * GetOrCalculateDailyManualTranxPC builds on GetDataTableByProcedure and keeps its counters in
 * static fields shared by every caller, so the figures persist between calls for the life of the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;

namespace ValleBex.SqlLiteDB
{
    public class MySqlHelper
    {
        #region Properties and Veriables
        /// <summary>
        /// Counters and limit from the last GetOrCalculateDailyManualTranxPC call; a zero read from
        /// the database keeps the value already held here.
        /// </summary>
        public static int TodayTotalManualTranx;
        public static int PreviousTotalManualTranx = 0;
        /// <summary>
        /// Fallback divisor used when no non-zero previous-day total has been seen, so the
        /// percentage never divides by zero.
        /// </summary>
        public static int DefaultPreviousTotalManualTranx = 10000;
        public static double DailyManualTranxLimit = 0;
        public static int isAlreadyGetData = 0;
        /// <summary>
        /// Starts a day in the past, so the first check after start-up always sends Operation 1.
        /// </summary>
        public static DateTime CountCheckDt = DateTime.Now.AddDays(-1);
        #endregion
        /// <summary>
        /// Return an DataTable filled with values from the query.
        /// </summary>
        public static DataTable GetDataTableByQuery(string query, int type = 0)
        {
            DataTable dataTable = new DataTable();
            try
            {
                // The query text is run exactly as given, with no parameters; the caller supplies
                // the whole SQL.
                using (MySqlConnection connection = new MySqlConnection(Config.ServerConString))
                {
                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.CommandType = CommandType.Text;
                        using (MySqlDataAdapter dataAdapter = new MySqlDataAdapter(command))
                        {
                            dataAdapter.Fill(dataTable);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteErrorLog("GetDataTableByQuery(), Err=" + e.Message, "HHTransaction");
            }

            return dataTable;
        }

        /// <summary>
        /// Return an DataSet (Which can have more than 1 Datatable) filled with values from the procedure.
        /// </summary>
        public static DataSet GetDataTableByProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0)
        {
            // A DataSet rather than a table because a procedure can return several result sets;
            // each becomes one table, in order.
            DataSet dataTable = new DataSet();
            try
            {
                using (MySqlConnection connection = new MySqlConnection(Config.ServerConString))
                {
                    using (MySqlCommand command = new MySqlCommand(ProcedureName, connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        if (prams != null && prams.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> KVP in prams)
                            {
                                // Keys must be the parameter names the procedure declares; every
                                // value is sent as a string and MySQL converts it to the declared
                                // type.
                                command.Parameters.AddWithValue(KVP.Key, KVP.Value);
                            }
                        }

                        using (MySqlDataAdapter dataAdapter = new MySqlDataAdapter(command))
                        {
                            dataAdapter.Fill(dataTable);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteErrorLog("GetDataTableByProcedure(), Err=" + e.Message, "HHTransaction");
            }

            return dataTable;
        }

        /// <summary>
        /// Insert or Update DB data using procedures.
        /// </summary>
        public static long ExecuteProcedure(Dictionary<string, string> prams, string ProcedureName, int type = 0, string MyOutParam = "")
        {
            long result = 0;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(Config.ServerConString))
                {
                    using (MySqlCommand command = new MySqlCommand(ProcedureName, connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        if (prams != null && prams.Count > 0)
                        {
                            foreach (KeyValuePair<string, string> KVP in prams)
                            {
                                command.Parameters.AddWithValue(KVP.Key, KVP.Value);
                            }
                            // Switches that key, which must be present in prams, to an output
                            // parameter so the procedure can write it back; this applies only when
                            // prams holds entries.
                            if (MyOutParam.Length > 0)
                            {
                                command.Parameters[MyOutParam].Direction = ParameterDirection.Output;
                            }
                        }

                        if (connection.State.Equals(ConnectionState.Closed))
                        {
                            connection.Open();
                        }
                        // Without an output parameter the result stays the affected-row count from
                        // ExecuteNonQuery.
                        result = command.ExecuteNonQuery();

                        if (MyOutParam.Length > 0)
                        {
                            result = Convert.ToInt64(command.Parameters[MyOutParam].Value);
                        }

                        if (connection.State.Equals(ConnectionState.Open))
                        {
                            connection.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteErrorLog("ExecuteProcedure(), Err=" + e.Message, "HHTransaction");
            }
            return result;
        }

        /// <summary>
        /// Insert or Update DB data using Queries.
        /// </summary>
        public static int ExecuteIUQuery(string Query, int type = 0)
        {
            int result = 0;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(Config.ServerConString))
                {
                    using (MySqlCommand command = new MySqlCommand(Query, connection))
                    {
                        command.CommandType = CommandType.Text;

                        if (connection.State.Equals(ConnectionState.Closed))
                        {
                            connection.Open();
                        }
                        // Returns the affected-row count; 0 is also what any failure returns.
                        result = command.ExecuteNonQuery();

                        if (connection.State.Equals(ConnectionState.Open))
                        {
                            connection.Close();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Common.WriteErrorLog("ExecuteIUQuery(), Err=" + e.Message, "HHTransaction");
            }

            return result;
        }
        #region [GetOrCalculateDailyManualTranxPC]
        /// <summary>
        /// Decides whether today's manual-transaction share has reached the daily limit. tagData
        /// must hold at least three comma-separated fields, lane, project and plaza, in that order;
        /// input without a comma returns false, and fewer than three fields throw inside the try
        /// and also return false.
        /// </summary>
        public static bool GetOrCalculateDailyManualTranxPC(string tagData)
        {
            bool AddTollPlusHold = false;
            try
            {
                if (tagData.Contains(","))
                {
                    Common.WriteErrorLog("Comming to check Manual Transaction Limit for , Data  = " + tagData, "Transaction");
                    string[] MyArray = tagData.Split(",");
                    Dictionary<string, string> sqlParam = new Dictionary<string, string>();
                    sqlParam.Add("_LaneID", MyArray[0]);
                    sqlParam.Add("_ProjectID", MyArray[1]);
                    sqlParam.Add("_PlazaID", MyArray[2]);
                    // Operation becomes 1 only on the first call of each calendar day, and
                    // CountCheckDt moves to today so later calls that day send 0.
                    string Operation = "0";
                    if (DateTime.Now.Date != CountCheckDt.Date)
                    {
                        Operation = "1";
                        CountCheckDt = DateTime.Now.Date;
                    }
                    sqlParam.Add("_Operation", Operation);

                    // The procedure must return a first table with TotalTranPrevious,
                    // DefaultValue1 and TotalTranToday in its first row; a null in any of them
                    // throws and the method returns false.
                    DataSet ds = MySqlHelper.GetDataTableByProcedure(sqlParam, "USP_GetManualTranxCount");
                    if (ds != null && ds.Tables.Count > 0)
                    {
                        DataTable dt = ds.Tables[0];
                        if (dt.Rows.Count > 0)
                        {
                            // A zero previous total or zero limit from the database keeps the last
                            // value held in the static field.
                            PreviousTotalManualTranx = (Convert.ToInt32(dt.Rows[0]["TotalTranPrevious"]) == 0 ? PreviousTotalManualTranx : Convert.ToInt32(dt.Rows[0]["TotalTranPrevious"]));
                            DailyManualTranxLimit = (Convert.ToDouble(dt.Rows[0]["DefaultValue1"].ToString()) == 0 ? DailyManualTranxLimit : Convert.ToDouble(dt.Rows[0]["DefaultValue1"].ToString()));
                            // If no non-zero previous total has ever been read,
                            // DefaultPreviousTotalManualTranx becomes the divisor and stays in the
                            // field.
                            PreviousTotalManualTranx = PreviousTotalManualTranx > 0 ? PreviousTotalManualTranx : DefaultPreviousTotalManualTranx;
                            TodayTotalManualTranx = Convert.ToInt32(dt.Rows[0]["TotalTranToday"]);
                            double Quient = TodayTotalManualTranx;
                            double Total = PreviousTotalManualTranx;
                            // Example: 150 today over 10000 previous gives 1.5 after rounding to
                            // two places; with a limit of 1.5 or lower the result is true.
                            double per = (Quient / Total) * 100;
                            double Per = Math.Round(per, 2);
                            Common.WriteErrorLog("Get Manual Transaction Limit for , Data  TotalPreviousDay = " + PreviousTotalManualTranx.ToString() + ", TodayManual = " + TodayTotalManualTranx.ToString() + ", Per = " + Per.ToString() + ", Daily Limit = " + DailyManualTranxLimit.ToString(), "Transaction");
                            // A limit of zero or below turns the check off whatever the
                            // percentage.
                            if (Per >= DailyManualTranxLimit && DailyManualTranxLimit > 0)
                            {
                                AddTollPlusHold = true;
                            }
                        }
                    }
                }
                else
                {
                    AddTollPlusHold = false;
                }
            }
            catch (Exception ExpBAL)
            {
                AddTollPlusHold = false;
                Common.WriteErrorLog("GetOrCalculateDailyManualTranxPC() , TranxNo = "
                                                   + "," + tagData +
                                                   " , Err=" + ExpBAL.Message
                                                    , "Transaction");
            }
            return AddTollPlusHold;
        }

        #endregion
    }
}
