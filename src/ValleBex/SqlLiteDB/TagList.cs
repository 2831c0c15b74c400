/*
 * Keeps a single static list of Tag records shared process-wide.
 */
using System.Collections.Generic;

namespace ValleBex.SqlLiteDB
{
    public class TagList
    {
         public static List<Tag> lstTags = new List<Tag>();
    }
}
