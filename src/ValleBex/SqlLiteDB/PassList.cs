using System.Collections.Generic;

namespace ValleBex.SqlLiteDB
{
    /// <summary>
    /// Process-wide lists with no locking here, so concurrent callers must coordinate their own
    /// access.
    /// </summary>
    public static class PassList
    {
        public static List<PassData> lstValidatedPassData = new List<PassData>();
        public static List<PassData> lstIssuePassData = new List<PassData>();

        public static List<string> lstIssuePassDataFailled = new List<string>();
        public static List<string> lstValidatedPassDataFilled = new List<string>();

        public static List<MLFFQualTag> lstMLLFData = new List<MLFFQualTag>();
    }
}
