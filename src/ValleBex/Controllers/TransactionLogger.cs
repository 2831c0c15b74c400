/*
 * Three static helpers: a random 16-hex-character key generator, a text logger that appends
 * TransactionData fields or a free message to hourly files, and a converter from timestamp text to
 * MySQL datetime(6) text. The logger builds its folder from Config.Drive and Config.Seperator and
 * swallows every error, so a logging failure never reaches the caller. ToMySqlDateTime6 likewise
 * returns null instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using ValleBex.Controllers;
using ValleBex.SqlLiteDB;

namespace ValleBex.Controllers
{
public static class TransactionLogger
    {
        /// <summary>
        /// Hashes 32 random bytes with SHA-256 and keeps the first 16 uppercase hex characters,
        /// which is 8 bytes, so every call gives a new value that the time does not tell.
        /// </summary>
        public static string GenerateSecretKey()
        {
            string input = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            string strSecretKey = "";
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                // BitConverter writes bytes as "AB-CD-…", so the dashes are removed first. The
                // 32-byte hash then gives 64 hex characters, of which the first 16 are kept.
                strSecretKey  = BitConverter.ToString(hashBytes).Replace("-", "").Substring(0, 16);
            }
            return strSecretKey;
        }

    /// <summary>
    /// Writes one block per call. With isdataLog false, it writes every TransactionData field,
    /// showing blank optional ones as "00.00" or "NA". With isdataLog true, it writes only a
    /// timestamp and itemDescription and never reads data, so data may then be null. Any exception,
    /// including a null data in the first mode or an I/O failure, is swallowed and the entry is not
    /// written.
    /// </summary>
    public static void LogToTextFile(TransactionData data, string itemDescription,bool isdataLog=false)
        {
            try
            {
                // Drive is used as a plain prefix to "BelroTo", so it must end with a separator.
                string baseFolder = (Config.Drive == null ? @"D:\\" : Config.Drive) + "BelroTo" + Config.Seperator + "Log" + Config.Seperator + "RALDALINPassValidate";

                // Folders are split by local date and files by local hour without zero padding, so
                // 9 AM writes to 9.txt and 9 PM to 21.txt.
                string folderPath = Path.Combine(baseFolder, "UpiLog", DateTime.Now.ToString("yyyy-MM-dd"));

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // File: <baseFolder>\UpiLog\<yyyy-MM-dd>\<hour>.txt
                string filePath = Path.Combine(folderPath, DateTime.Now.Hour.ToString() + ".txt");

                StringBuilder logContent = new StringBuilder();
                logContent.AppendLine("---------------------------------------------------");

                 if(!isdataLog)
                {
                    // 1 - QR Creation, 2 - Transaction Status, 3 - Initiate Refund, 4 - Refund Status
                    logContent.AppendLine($"Type                             : {data.Type}");
                    logContent.AppendLine("Item Description                 : " + itemDescription);
                    logContent.AppendLine("Transaction ID                   : " + data.TransactionId);
                    logContent.AppendLine("Merchant ID                      : " + data.MID);
                    logContent.AppendLine("Order ID                         : " + data.OrderId);
                    // Amount falls back to "00.00" when blank, but RefundAmount is printed as is,
                    // so a missing refund amount shows only the rupee sign.
                    logContent.AppendLine("Amount                           : ₹ " + (string.IsNullOrWhiteSpace(data.Amount) ? "00.00" : data.Amount));
                    logContent.AppendLine("Reference Refund ID              : " + data.RefId);
                    logContent.AppendLine("Refund ID                        : " + data.RefundId);
                    logContent.AppendLine("Request Refund Amount            : ₹ " + data.RefundAmount);
                    logContent.AppendLine("Total Refund Amount              : " + (string.IsNullOrWhiteSpace(data.TotalRefundAmount) ? "00.00" : data.TotalRefundAmount));
                    logContent.AppendLine("Accept Refund Status             : " + (string.IsNullOrWhiteSpace(data.AcceptRefundStatus) ? "NA" : data.AcceptRefundStatus));
                    logContent.AppendLine("Refund Credit Expected Date      : " + (string.IsNullOrWhiteSpace(data.UserCreditExpectedDate) ? "NA" : data.UserCreditExpectedDate));
                    logContent.AppendLine("User Credit Initiate Status      : " + (string.IsNullOrWhiteSpace(data.userCreditInitiateStatus) ? "NA" : data.userCreditInitiateStatus));
                    logContent.AppendLine("Result Code                      : " + data.ResultCode);
                    logContent.AppendLine("Result Status                    : " + data.ResultStatus);
                    logContent.AppendLine("Result Message                   : " + data.resultMsg);
                    logContent.AppendLine("Txn Date                         : " + (string.IsNullOrWhiteSpace(data.txnDate) ? "NA" : data.txnDate));
                    logContent.AppendLine($"Date                             : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                }
                else
                {
                    logContent.AppendLine($"Date Time : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    logContent.AppendLine("-- :  " + itemDescription);
                }

                logContent.AppendLine();

                // AppendAllText creates the hour's file on its first write and appends to it
                // afterwards.
                File.AppendAllText(filePath, logContent.ToString());
            }
            catch (Exception)
            {
            }
        }

    /// <summary>
    /// Converts a timestamp string to UTC text with six fractional digits. For example, a time of
    /// 10:15:30.5+05:30 becomes 04:45:30.500000 after the date part. DateTimeOffset.Parse follows
    /// the current culture and treats text without an offset as local time. Null, blank or
    /// unparseable input returns null rather than throwing.
    /// </summary>
    public static string ToMySqlDateTime6(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return null;

        try
        {
            // Parse the ISO 8601 format string
            DateTimeOffset dto = DateTimeOffset.Parse(input);

            // Convert to UTC
            DateTime dt = dto.UtcDateTime;

            // Format to MySQL-compatible datetime(6)
            return dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff");
        }
        catch
        {
            return null;
        }
    }
}
}
