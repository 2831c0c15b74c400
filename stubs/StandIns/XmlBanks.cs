// Stand-in for the Airtel, ICICI, JIO and YES UPI banks (signed XML): not the real service.
namespace StandIns
{
    public static class XmlBanks
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
