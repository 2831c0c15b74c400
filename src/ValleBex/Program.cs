/*
 * Starts the web host, with Startup doing the service setup. The port is read as an integer from
 * ServerDb:AppPort in appsettings.json in the current working directory, a file that must exist,
 * and the host listens over plain HTTP on every interface at that port.
 */
using System.IO;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace ValleBex
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            var configurationBuilder = new ConfigurationBuilder()
               .SetBasePath(Directory.GetCurrentDirectory())
               .AddJsonFile("appsettings.json", optional: false);
            var configuration = configurationBuilder.Build();

            var appPort = configuration.GetValue<int>("ServerDb:AppPort");

            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder
                        .UseStartup<Startup>()
                        .UseUrls("http://*:" + appPort);
                });
        }
    }
}
