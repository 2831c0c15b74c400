using System;
using ValleBex.SqlLiteDB;

namespace ValleBex.Controllers
{
    public enum TagLogLevel { DEBUG, INFO, WARN, ERROR }

    /// <summary>
    /// Stage log of the tag-detail pipeline, written through Common's log into the TagDetails folder.
    /// An elapsed time below zero is left out of the line.
    /// </summary>
    public static class TagLogger
    {
        public static void Write(TagLogLevel level, string txn, string stage, string message, long elapsedMs)
        {
            string line = level + " | txn=" + txn + " | " + stage + " | " + message + (elapsedMs >= 0 ? " | " + elapsedMs + "ms" : "");
            if (level == TagLogLevel.ERROR)
                Common.WriteErrorLog(line, "TagDetails");
            else
                Common.WriteEventLog(line, "TagDetails");
        }

        public static void Error(string txn, string stage, Exception ex, long elapsedMs)
        {
            Write(TagLogLevel.ERROR, txn, stage, ex.ToString(), elapsedMs);
        }
    }
}
