/*
 * Tag read stored in SQLite tblTags, keyed on ID; TransTime is kept as text.
 */
namespace ValleBex.SqlLiteDB
{
    public class tblTag
    {
        public string ID { get; set; }
        public string TagID { get; set; }
        public int Direction { get; set; }
        public int LaneID { get; set; }
        public string TransTime { get; set; }
    }
}
