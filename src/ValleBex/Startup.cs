/*
 * Reads the application's settings once, in the Startup constructor, into static members of
 * Config, then logs whether the SQLite database file exists and starts the SQLite worker on a
 * background task. The ASP.NET Core runtime then calls ConfigureServices to register the HTTP
 * client factory and controllers with XML formatting, and Configure to build a pipeline of
 * routing, authorization and controller endpoints. The Config values set here hold their
 * configured contents only after this constructor has run.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using ValleBex.SqlLiteDB;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ValleBex
{
    public class Startup
    {
        public static int countTest;

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;

            // The settings are kept on the static Config so code without dependency injection can
            // read them; every lookup below in this constructor goes through it.
            Config.Configuration = Configuration;

            var getconfigserver = Config.Configuration.GetSection("ServerDb");
            // This is the nested key ServerDb:Connection; its value is a format string that is
            // completed further down.
            Config.ServerConString = getconfigserver.GetSection("Connection").Value;

            var getconfigdrive = Config.Configuration.GetSection("Drive");
            var SqliteDBPath = Config.Configuration.GetSection("SqliteDBPath").Value;

            Config.Drive = getconfigdrive.Value;

            // A key read with Trim throws NullReferenceException when it is missing from
            // configuration, and Convert.ToInt32 throws FormatException on non-numeric text, so
            // each of these keys must be present and valid.
            Config.ServiceRunningOn = Convert.ToInt32(Config.Configuration.GetSection("ServiceRunningOn").Value.Trim());
            Config.CentralServerPath = Config.Configuration.GetSection("CentralServerPath").Value.Trim();
            // This plaza's id, by which the central server marks the passes it has synced here.
            Config.PlazaID = Convert.ToInt32(Config.Configuration.GetSection("PlazaID").Value);
            Config.ExpiredBarcodeDeleteTime = Convert.ToInt32(Config.Configuration.GetSection("ExpiredBarcodeDeleteTime").Value.Trim());
            Config.ExpiredTagsDeleteTime = Convert.ToInt32(Config.Configuration.GetSection("ExpiredTagsDeleteTime").Value.Trim());
            Config.SameDirection = Convert.ToInt32(Config.Configuration.GetSection("SameDirection").Value.Trim());
            Config.OtherDirection = Convert.ToInt32(Config.Configuration.GetSection("OtherDirection").Value.Trim());
            // The separator is a forward slash only on Linux; every other OS, macOS included, gets
            // a backslash.
            Config.IsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            Config.Seperator = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? @"/" : @"\";
            // SqliteDBPath must end with a separator, because the file name is appended directly:
            // "/data/" gives "/data/RALDALINPassValidateDB.db".
            Config.DBFilePath = SqliteDBPath + "RALDALINPassValidateDB.db";
            // The configured connection string must hold {0} and {1} format slots for the user
            // name and password; any other brace in it makes string.Format throw FormatException.
            Config.ServerConString = string.Format(Config.ServerConString, "<db-user>", "<db-password>");
            Config.LaneName = Config.Configuration.GetSection("LaneName").Value.Trim();
            Config.Token = Config.Configuration.GetSection("Token").Value.Trim();
            Config.MLFFApi = Config.Configuration.GetSection("MLFFApi").Value.Trim();
            Config.MLFFQualApi = Config.Configuration.GetSection("MLFFQualApi").Value.Trim();
            Config.MLFFStatusApi = Config.Configuration.GetSection("MLFFStatusApi").Value.Trim();
            Config.FilterDate = Config.Configuration.GetSection("FilterDate").Value.Trim();

            Config.ApiCertificatePath = Config.Configuration.GetSection("ApiCertificatePath").Value;
            Config.ReqFilePath = Config.Configuration.GetSection("ReqFilePath").Value;
            Config.OrgID = Config.Configuration.GetSection("OrgID").Value;
            Config.SSLCertificatePath = Config.Configuration.GetSection("SSLCertificatePath").Value;
            Config.ClientID = Config.Configuration.GetSection("ClientID").Value;
            Config.ClientSecret = Config.Configuration.GetSection("ClientSecret").Value;
            Config.PrivatekeyPwd = Config.Configuration.GetSection("PrivatekeyPwd").Value;
            Config.MSIApi = Config.Configuration.GetSection("MSIApi").Value;
            Config.MSISourceID = Config.Configuration.GetSection("MSISourceID").Value;
            Config.MSICertificatePath = Config.Configuration.GetSection("MSICertificatePath").Value;
            Config.SICertificatePath = Config.Configuration.GetSection("RallelorCertificatePath").Value;
            Config.SIPassword = Config.Configuration.GetSection("RallelorCertificatePassword").Value;
            Config.MidKey = Config.Configuration.GetSection("PaytmKey").Value;
            Config.KeyIv = Config.Configuration.GetSection("KeyIv").Value;
            Config.IdfcSecretKey = Config.Configuration.GetSection("IdfcSecretKey").Value;
            Config.KeyIvYesAven = Config.Configuration.GetSection("KeyIvYesAven").Value;
            Config.IdfcMcHmac = Config.Configuration.GetSection("IdfcMcHmac").Value;
            Config.IdfcSource = Config.Configuration.GetSection("IdfcSource").Value;
            Config.IsDualAPI = Config.Configuration.GetSection("IsDualAPI").Value;
            Config.TagDetailURL = Config.Configuration.GetSection("TagDetailURL").Value;
            // This key is read without Trim, so a missing TimeOutInSec gives a null Value, which
            // Convert.ToInt32 turns into 0 instead of throwing.
            Config.TimeOutInSec =Convert.ToInt32(Config.Configuration.GetSection("TimeOutInSec").Value); 

            // The file's existence is only logged; it is not created here, and startup continues
            // in both cases.
            FileInfo fInfo = new FileInfo(Config.DBFilePath);
            if (fInfo.Exists == false)
            {
                Common.WriteEventLog("File not exists. " + Config.DBFilePath, "Startup");
            }
            else
            {
                Common.WriteEventLog("File exists. " + Config.DBFilePath, "Startup");

            }

            // The worker runs on a thread-pool task that is neither awaited nor stored, so the
            // constructor returns at once and the worker starts before any request is served.
            SqlliteThreading sl = new SqlliteThreading();
            Task.Run(async () =>
            {
                sl.SqlLiteThread();
            });




        }

        public IConfiguration Configuration { get;}

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddHttpClient(); // Added for get detail http calls
            // The XML serializer formatters let controllers answer in XML when the client's Accept
            // header asks for it, with JSON staying available.
            services.AddControllers().AddXmlSerializerFormatters(); // Added for giving result in XML form
            services.AddControllers();

        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // The detailed exception page is shown only in the Development environment.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            app.UseRouting();

            // Authorization must sit between UseRouting and UseEndpoints, because it needs the
            // endpoint that routing has matched.
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
