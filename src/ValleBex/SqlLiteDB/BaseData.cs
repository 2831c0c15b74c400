/*
 * Process-wide static settings, starting empty, false or zero, which any code may read or
 * overwrite.
 */
namespace ValleBex.SqlLiteDB
{
    public class BaseData
    {
        public static string PlazaID = "";
        public static string ServiceRunningOn = "";
        public static string PlazaServicePath = "";
        public static bool IsCentralServerUp = false;
        public static int ExpiredBarcodeDeleteTime = 0;
    }
}
