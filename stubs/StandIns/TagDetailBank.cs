// Stand-in for the bank's FASTag tag-detail API (ReqTagDetails -> RespTagDetails): not the real service.
namespace StandIns
{
    public static class TagDetailBank
    {
        public static void Map(WebApplication app)
        {
        }
    }
}
