/*
 * Plain string-valued data shapes: MLFFTag carries a success flag, message, item count and a list
 * of MLFFTagDetails rows, while MLFFQualTag holds one plate read with image fields.
 */
using System.Collections.Generic;

namespace ValleBex.SqlLiteDB
{
    public class MLFFTag
    {
		public string success { get; set; }
		public string msg { get; set; }
		public string num_items { get; set; }
		public List<MLFFTagDetails> data { get; set; }
	}

	public class MLFFQualTag
	{
		public string TRANS_ID { get; set; }
		public string TIME_STAMP { get; set; }
		public string PLATE { get; set; }
		public string OCR_IMG { get; set; }
		public string VEH_IMG { get; set; }
	}

	/// <summary>
	/// Also the SQLite entity for tblMLFFData, keyed on TRANS_ID, so a repeated id fails to save.
	/// </summary>
	public class MLFFTagDetails
	{
		public string TRANS_ID { get; set; }
		public string LANE_ID { get; set; }
		public string PLAZA_NAME { get; set; }
		public string RE_VEH_PLATE { get; set; }
		public string PASSAGE_TIME { get; set; }
		public string VEH_IMG_OCR { get; set; }
		public string PLATE_IMG_OCR { get; set; }
		public string MODE { get; set; }
		public string BLACKLIST { get; set; }
		public string TAGID { get; set; }
		public string TID { get; set; }
		public string TAG_CLASS { get; set; }
    }
}
