// Stand-in for the MLFF server (free-flow lane tag passages, status updates, rear plates): not the real service.
namespace StandIns
{
    public static class Mlff
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
