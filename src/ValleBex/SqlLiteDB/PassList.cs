using System.Collections.Generic;
using Newtonsoft.Json;

namespace ValleBex.SqlLiteDB
{
    /// <summary>
    /// Process-wide lists shared by all requests. The pass lists and the two retry lists are
    /// searched, copied and changed only under LockObject.
    /// </summary>
    public static class PassList
    {
        public static readonly object LockObject = new object();
        public static List<PassData> lstValidatedPassData = new List<PassData>();
        public static List<PassData> lstIssuePassData = new List<PassData>();

        public static List<string> lstIssuePassDataFailed = new List<string>();
        public static List<string> lstValidatedPassDataFailed = new List<string>();

        public static List<MLFFQualTag> lstMLFFData = new List<MLFFQualTag>();

        /// <summary>
        /// Keeps the latest state of a validated pass, once per barcode, for /api/GetValidatedPass. It is
        /// a copy, so that job marks it synced per plaza apart from the issue pass.
        /// </summary>
        public static void AddValidatedPass(PassData pd)
        {
            PassData copy = JsonConvert.DeserializeObject<PassData>(JsonConvert.SerializeObject(pd));
            copy.SychPlazaID = "";
            lock (LockObject)
            {
                lstValidatedPassData.RemoveAll(p => p.BarcodeData == copy.BarcodeData);
                lstValidatedPassData.Add(copy);
            }
        }
    }
}
