// Stand-in for the Paytm payment gateway: not the real service.
namespace StandIns
{
    public static class PaytmGateway
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
