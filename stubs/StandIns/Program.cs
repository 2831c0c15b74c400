// Stand-in host: one small web app on 127.0.0.1 that serves the outside services this project
// talks to (MLFF server, Paytm gateway, tag-detail bank API, UPI banks and IDFC's token endpoint).
// None of them is the real service; each file beside this one says what it stands in for.
namespace StandIns
{
    public static class StandInHost
    {
        public static WebApplication Build(string url)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            app.MapGet("/", () => "stand-ins");
            Mlff.Map(app);
            PaytmGateway.Map(app);
            TagDetailBank.Map(app);
            JsonBanks.Map(app);
            XmlBanks.Map(app);
            return app;
        }

        public static void Main(string[] args)
        {
            Build("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5090")).Run();
        }
    }
}
