/*
 * Pass row stored in SQLite tblBarcodeDetails, keyed on BarcodeData so each barcode has one row;
 * dtValidity is text, and validations overwrite only FisrtOut, SecondIn, FinalOut and SychPlazaID.
 */
namespace ValleBex.SqlLiteDB
{
    public class PassData
    {
        public int PlazaID { get; set; }
        public string BarcodeData { get; set; }
        public int BarcodeType { get; set; }
        public string dtValidity { get; set; }
        public int Direction { get; set; }
        public int ValidateType { get; set; }
        public string SychPlazaID { get; set; }
        public string PlateNumber { get; set; }
        public int FisrtOut { get; set; }
        public int SecondIn { get; set; }
        public int FinalOut { get; set; }

    }
}
