using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using ValleBex.SqlLiteDB;
using Xunit;

namespace ValleBex.Tests
{
    /// <summary>
    /// Starts the service as Program joins it (its Startup, appsettings.json and controllers) with what
    /// it needs beside it: the SQLite file made from its schema, the test certificates under obtero/
    /// and the stand-ins of stubs/. MariaDB is started by scripts/mariadb.sh before the tests run.
    /// VALLEBEX_DB and VALLEBEX_STANDINS_PORT move the database and the stand-ins for a parallel run.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly WebApplicationFactory<Program> Factory;
        public readonly HttpClient Client;
        public readonly string StandIns;
        private readonly WebApplication standIns;

        public ServiceFixture()
        {
            var settings = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
            // The password is wrapped in double quotes so it reaches the script as one argument
            // even if it contains spaces. A failing script throws here, so no test starts.
            Run(Path.Combine(Root, "stubs", "make-certs.sh"), AppContext.BaseDirectory + " \"" + settings["PrivatekeyPwd"] + "\"");
            // The folder setting is joined to the file name by plain concatenation, so it must end
            // with a separator. A relative setting resolves against the current directory.
            string dbFile = Path.GetFullPath(settings["SqliteDBPath"] + "RALDALINPassValidateDB.db");
            Directory.CreateDirectory(Path.GetDirectoryName(dbFile));
            using (var connection = new SqliteConnection("Data Source=" + dbFile))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = File.ReadAllText(Path.Combine(Root, "src", "ValleBex", "Database", "sqlite.sql"));
                command.ExecuteNonQuery();
            }

            string port = Environment.GetEnvironmentVariable("VALLEBEX_STANDINS_PORT") ?? "5090";
            StandIns = "http://127.0.0.1:" + port;
            standIns = global::StandIns.StandInHost.Build(StandIns);
            standIns.StartAsync().GetAwaiter().GetResult();

            Factory = new WebApplicationFactory<Program>();
            Client = Factory.CreateClient();
            string db = Environment.GetEnvironmentVariable("VALLEBEX_DB");
            // Replace matches only this exact text, so a connection string written with other
            // spacing or case keeps its database. With no port variable the port stays 5090 and
            // the replacements below change nothing.
            if (db != null) Config.ServerConString = Config.ServerConString.Replace("database=vallebex;", "database=" + db + ";");
            Config.MLFFApi = Config.MLFFApi.Replace("127.0.0.1:5090", "127.0.0.1:" + port);
            Config.MLFFQualApi = Config.MLFFQualApi.Replace("127.0.0.1:5090", "127.0.0.1:" + port);
            Config.MLFFStatusApi = Config.MLFFStatusApi.Replace("127.0.0.1:5090", "127.0.0.1:" + port);
        }

        public async Task<(int Status, string Body)> Post(string path, string body, string mediaType = "text/plain", Dictionary<string, string> headers = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, System.Text.Encoding.UTF8, mediaType) };
            // Headers the request collection refuses, such as content headers, are dropped without
            // error. The media type travels through StringContent instead.
            foreach (var h in headers ?? new Dictionary<string, string>()) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
            var response = await Client.SendAsync(request);
            return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public static string Run(string file, string args)
        {
            var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true });
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(file + " failed: " + output);
            return output;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "ValleBex.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        public void Dispose()
        {
            Factory.Dispose();
            standIns.StopAsync().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// xUnit builds one ServiceFixture for all classes marked with this collection, passes it to
    /// their constructors and runs their tests one at a time rather than in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
