// Stand-in for the IDFC (with its token endpoint), IDBI and Kotak UPI banks: not the real service.
namespace StandIns
{
    public static class JsonBanks
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
