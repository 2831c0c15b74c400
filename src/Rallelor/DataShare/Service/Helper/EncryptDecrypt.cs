/*
 * Prepares per-session key material in static fields for other code to read. GenerateKey first
 * reloads the key path list from the database. It then makes a fresh AES key string and wraps it
 * with the public key of the first certificate in the configured MSI file. Finally it publishes
 * the wrapped and plain forms along with the source ID. A failed call is logged and leaves the
 * earlier values in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ValleBex.SqlLiteDB;

namespace Rallelor.DataShare.Service.Helper
{
    public class EncryptDecrypt
    {
        /// <summary>
        /// Rebuilt on each GetPrivateKeyPath call, with one entry per active row.
        /// </summary>
        public static List<Apipath> Apath = new List<Apipath>();
        public class Apipath
        {
            public string BankSFTPPublicKey { get; set; }
            public string RallelorAPIPublicKeyPath { get; set; }
            public string PrivateKeypath { get; set; }
            public string PrivateKeypwd { get; set; }
        }
        /// <summary>
        /// aes256Key holds the plain 32-character hex string and secureKey holds its RSA-wrapped
        /// Base64 form. Both are set only after wrapping succeeds, so they always describe the same
        /// key.
        /// </summary>
        public static string aes256Key;
        public static string secureKey;
        public static string secureSignedContent;
        public static string SourceID;

        public static void GenerateKey()
        {
            try
            {
                Common.WriteErrorLog("GenrateKey(), Going to get Rallelor Private Key Path from DB.", "PendingTrxn");
                GetPrivateKeyPath();
                string newKey = AES256Encryption.Generate256BitHexKey();

                string CertificatePath = Config.MSICertificatePath;

                Common.WriteErrorLog("Get MSI CertificatePath " + CertificatePath + " from Configuration.", "PendingTrxn");
                X509Certificate2Collection col = new X509Certificate2Collection();
                col.Import(CertificatePath);
                // Only the first certificate in the file is used. An empty collection throws here,
                // and the catch below logs it.
                X509Certificate2 x509 = col[0];
                using (RSA rsa = (RSA)x509.PublicKey.Key)
                {
                    // Hex characters are ASCII, one byte each, so 32 bytes are wrapped. The OAEP
                    // SHA-1 padding must match what the receiving side uses to unwrap.
                    byte[] originalData = Encoding.Default.GetBytes(newKey);
                    byte[] encryptedData = rsa.Encrypt(
                    originalData, RSAEncryptionPadding.OaepSHA1);
                    secureKey = Convert.ToBase64String(encryptedData);
                    aes256Key = newKey;
                    Common.WriteErrorLog("Secure key Generated successfully. Secure key(" + secureKey + ")", "PendingTrxn");

                }
                // SourceID is refreshed only when every earlier step has succeeded.
                SourceID = Config.MSISourceID;                
                Common.WriteErrorLog("Get SourceID " + SourceID + " from Configuration.", "PendingTrxn");

            }
            catch (Exception ex)
            {
                Common.WriteErrorLog($"GenerateKey() Failed to Generate key Error: {ex.ToString()}", "PendingTrxn");
            }
        }

        public static void GetPrivateKeyPath()
        {
            try
            {
                // The list is cleared before querying, so a failed query leaves it empty rather
                // than holding old entries.
                Apath.Clear();
                string query = "select RallelorAPIPrivateKeyPath,PrivateKeypwd from mfastagbank where Active=1;";
                DataTable dt = MySqlHelper.GetDataTableByQuery(query);              
                // Convert.ToString turns DBNull column values into empty strings, so a missing
                // path or password arrives as an empty string, not null.
                foreach (DataRow dr in dt.Rows)
                {
                    Apipath apipath = new Apipath();
                    apipath.RallelorAPIPublicKeyPath = Convert.ToString(dr["RallelorAPIPrivateKeyPath"]);
                    apipath.PrivateKeypwd = Convert.ToString(dr["PrivateKeypwd"]);
                    Apath.Add(apipath);

                    Common.WriteErrorLog("Get Rallelor Private Key Path from DB (Query : " + query + ")", "PendingTrxn");
                }
            }
            catch (Exception ex)
            {
                Common.WriteErrorLog($"GetPrivateKeyPath(), Failed to Get Rallelor Private Key Path from DB Error: {ex.ToString()}", "PendingTrxn");
            }
        }
    }
}
