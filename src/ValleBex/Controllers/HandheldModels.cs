/*
 * Data shapes exchanged with handheld devices by HandheldController. The lowercase property names
 * must match the JSON keys exactly, because the controller deserializes with System.Text.Json
 * defaults.
 */
namespace ValleBex.Controllers
{
    public class User
    {
        public string name { get; set; }
        public string password { get; set; }
        /// <summary>
        /// ValidateUser leaves -1 here on any failure and sets the user's UserInfoID on success.
        /// </summary>
        public int userinfoid { get; set; }
        public string msg { get; set; }
    }

    public class EtcTransaction
    {
        public long PlazaLaneTransactionNumber { get; set; }
        public long OperationCollectionNumber { get; set; }
        public long ReceiptNumber { get; set; }
        public string TagID { get; set; }
        public int TagClassID { get; set; }
        public int LaneID { get; set; }
        public int LaneDirectionID { get; set; }
    }

    public class Transaction
    {
        public string laneid { get; set; }
        public string classid { get; set; }
        public string mop { get; set; }
        public string platenumber { get; set; }
        public string fare { get; set; }
        public string receiptnumber { get; set; }
        /// <summary>
        /// CashTransaction fills this with the ID returned by the insert procedure.
        /// </summary>
        public string transactionnumber { get; set; }
        public string userinfoid { get; set; }
    }
}
