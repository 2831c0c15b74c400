/*
 * Describes one tag record for a lane, with a processing flag and timestamps.
 */
using System;

namespace ValleBex.SqlLiteDB
{
    public class Tag
    {
        public string LaneID { get; set; }
        public string TagID { get; set; }
        public string LoginUser { get; set; }
        public Boolean IsProcessed { get; set; }
        public DateTime TagAddTime { get; set; }
        public DateTime LaneUpTime { get; set; }
    }
}
