/*
 * Drives the pass-validation service end to end through the shared ServiceFixture. Each test posts
 * slash-, comma- or dollar-separated bodies to a route, then checks three things: the answer, the
 * in-memory lists in PassList and TagList, and the tblBarcodeDetails row in the SQLite file named
 * by Config.DBFilePath. Fresh barcodes and lane ids from U and Lane keep tests that share one
 * running service apart. The central-server tests rewrite BaseData and Config statics so this
 * service acts as a plaza pointed at a second process or at a socket that never answers, and they
 * restore those statics in finally blocks.
 */
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using ValleBex.SqlLiteDB;
using Xunit;

namespace ValleBex.Tests
{
    /// <summary>Jobs 1-21 and 76: passes, lanes, tags and the central server.</summary>
    [Collection("service")]
    public class PassValidationTests
    {
        private readonly ServiceFixture service;
        public PassValidationTests(ServiceFixture service) { this.service = service; }

        /// <summary>
        /// Builds "PV" plus the first 16 hex digits of a new GUID, an 18-character barcode that no
        /// other test or earlier run is expected to have stored.
        /// </summary>
        private static string U() => "PV" + Guid.NewGuid().ToString("N").Substring(0, 16);
        /// <summary>
        /// Draws a six-digit number after "L"; the tests assume the lane has not been registered
        /// before, so collisions are only unlikely, not ruled out.
        /// </summary>
        private static string Lane() => "L" + Random.Shared.Next(100000, 999999);
        /// <summary>
        /// Builds a pass for the JSON list route and the batch writer: plaza 5, validity set to the
        /// current local time in "yyyy-MM-dd HH:mm:ss", and plate "P" plus the barcode.
        /// </summary>
        private static PassData NewPass(string bc, int validateType) => new PassData { PlazaID = 5, BarcodeData = bc, BarcodeType = 1, dtValidity = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Direction = 1, ValidateType = validateType, SychPlazaID = "5,", PlateNumber = "P" + bc };
        /// <summary>
        /// Takes the last matching entry, so a barcode stored twice is checked by its latest copy;
        /// answers null when the barcode is absent.
        /// </summary>
        private static PassData Mem(string barcode) => PassList.lstIssuePassData.LastOrDefault(p => p.BarcodeData == barcode);

        /// <summary>
        /// Joins the three marks into one string such as "1,0,1", or answers null when no row
        /// exists, which the batch-writer test polls on.
        /// </summary>
        private static string Row(string barcode) => Sql(Config.DBFilePath, "SELECT FisrtOut || ',' || SecondIn || ',' || FinalOut FROM tblBarcodeDetails WHERE BarcodeData = $b", barcode);
        /// <summary>
        /// Opens a new connection on every call and always binds $b, even for SQL that does not use
        /// it; the result is null unless the first column of the first row is text.
        /// </summary>
        private static string Sql(string file, string sql, string b = "")
        {
            using var c = new SqliteConnection("Data Source=" + file);
            c.Open(); var cmd = c.CreateCommand(); cmd.CommandText = sql; cmd.Parameters.AddWithValue("$b", b);
            return cmd.ExecuteScalar() as string;
        }

        /// <summary>
        /// Posts "5,barcode,1,1,validateType,KA" plus the barcode, so every pass issued this way
        /// has the plate "KA"+barcode, which the plate lookup test relies on.
        /// </summary>
        private async Task<string> Issue(string bc, int validateType = 1) => await Body("/StoreIssuePassData", $"5,{bc},1,1,{validateType},KA{bc}");
        /// <summary>
        /// Keeps only the answer text and drops the status code; tests that need the status call
        /// service.Post directly.
        /// </summary>
        private async Task<string> Body(string path, string body, string type = "text/plain") => (await service.Post(path, body, type)).Body;
        private async Task<string> Get(string url) => await (await service.Client.GetAsync(url)).Content.ReadAsStringAsync();

        /// <summary>
        /// The answer must parse as a DateTime within one minute of the test host's clock.
        /// </summary>
        [Fact]
        public async Task GetServerTime_answers_the_clock() =>
            Assert.True(Math.Abs((DateTime.Parse(await Get("/GetServerTime")) - DateTime.Now).TotalMinutes) < 1);

        /// <summary>
        /// A four-part heartbeat "lane/status/user/x" registers the lane with its login user. A tag
        /// pushed as "lane,tag,class" comes back once as "lane/tag/class" and is gone on the next
        /// heartbeat. A two-part body still gets 202 but registers nothing.
        /// </summary>
        [Fact]
        public async Task Live_registers_lanes_and_hands_a_pushed_tag_once()
        {
            string lane = Lane();
            Assert.Equal(202, (await service.Post("/Live", lane + "/1/op1/6")).Status);
            Assert.Contains(TagList.lstTags, t => t.LaneID == lane && t.LoginUser == "op1");
            await service.Post("/api/PushTag", lane + ",TAG1,CLS4");
            Assert.Equal(lane + "/TAG1/CLS4", await Body("/Live", lane + "/1/op1/6"));
            Assert.DoesNotContain("TAG1", await Body("/Live", lane + "/1/op1/6"));
            string few = Lane();
            Assert.Equal(202, (await service.Post("/Live", few + "/1")).Status);
            Assert.DoesNotContain(TagList.lstTags, t => t.LaneID == few);
        }

        /// <summary>
        /// The fourth part names the partner lane, and the answer is R1 only when that partner's
        /// last heartbeat said 1. Trace: a posts 1 naming b, so b's query answers R1; b has now
        /// stored 0, so a's query answers R0.
        /// </summary>
        [Fact]
        public async Task Live_answers_R1_only_when_the_reversible_lane_is_up()
        {
            string a = Lane(), b = Lane();
            await service.Post("/Live", $"{a}/1/op1/{b}");
            Assert.Equal("R1", await Body("/Live", $"{b}/0/op2/{a}"));
            Assert.Equal("R0", await Body("/Live", $"{a}/0/op1/{b}")); // b went down just now
            Assert.Equal("R0", await Body("/Live", $"{b}/0/op2/{Lane()}")); // unknown lane
        }

        /// <summary>
        /// Each lane answers the status of its own latest heartbeat; a lane that never sent one
        /// answers R0.
        /// </summary>
        [Fact]
        public async Task ReversableStatus_answers_per_lane()
        {
            string up = Lane(), down = Lane();
            await service.Post("/Live", up + "/1/op1/0");
            await service.Post("/Live", down + "/0/op1/0");
            Assert.Equal("R1", await Body("/api/ReversableStatus", up));
            Assert.Equal("R0", await Body("/api/ReversableStatus", down));
            Assert.Equal("R0", await Body("/api/ReversableStatus", Lane()));
        }

        /// <summary>
        /// The answer has four parts, each "1"; the plate is kept in memory and the SQLite row
        /// starts with all marks at 0.
        /// </summary>
        [Fact]
        public async Task IssuePassDetails_keeps_the_pass_in_memory_and_sqlite()
        {
            string bc = U();
            Assert.Equal("1/1/1/1", await Body("/IssuePassDetails", $"5,{bc},1,2,1,MH12AB1"));
            Assert.Equal("MH12AB1", Mem(bc).PlateNumber);
            Assert.Equal("0,0,0", Row(bc));
        }

        /// <summary>
        /// Storing the same barcode twice still answers "1/1" but leaves one entry; a body with too
        /// few fields answers "0".
        /// </summary>
        [Fact]
        public async Task StoreIssuePassData_stores_once_and_refuses_a_short_body()
        {
            string bc = U();
            Assert.Equal("1/1", await Issue(bc));
            Assert.Equal("1/1", await Issue(bc));
            Assert.Single(PassList.lstIssuePassData, p => p.BarcodeData == bc);
            Assert.Equal("0", await Body("/StoreIssuePassData", "0"));
        }

        /// <summary>
        /// Both passes of the serialized array are stored, and ValidateType 2 of the second one
        /// comes through unchanged.
        /// </summary>
        [Fact]
        public async Task StoreIssuePassList_stores_a_json_list()
        {
            string a = U(), b = U();
            string json = System.Text.Json.JsonSerializer.Serialize(new[] { NewPass(a, 1), NewPass(b, 2) });
            Assert.Equal("1/1", await Body("/api/StoreIssuePassList", json, "application/json"));
            Assert.Equal(2, Mem(b).ValidateType);
            Assert.Equal("0,0,0", Row(a));
        }

        /// <summary>
        /// The body is "barcode,FisrtOut,SecondIn,FinalOut"; one call must update the in-memory
        /// pass, the SQLite row and lstValidatedPassData.
        /// </summary>
        [Fact]
        public async Task AddValidatedPassDetails_updates_memory_sqlite_and_the_validated_list()
        {
            string bc = U();
            await Issue(bc, 2);
            Assert.Equal("1", await Body("/AddValidatedPassDetails", bc + ",1,0,0"));
            Assert.Equal(1, Mem(bc).FisrtOut);
            Assert.Equal("1,0,0", Row(bc));
            Assert.Equal(1, PassList.lstValidatedPassData.Single(p => p.BarcodeData == bc).FisrtOut);
        }

        /// <summary>
        /// An unknown barcode answers "0" and stores nothing; once the pass is issued, the same
        /// call answers "1".
        /// </summary>
        [Fact]
        public async Task StoreValidatedPassData_takes_known_passes_only()
        {
            string bc = U();
            Assert.Equal("0", await Body("/StoreValidatedPassData", bc + ",1,0,0"));
            await Issue(bc);
            Assert.Equal("1", await Body("/StoreValidatedPassData", bc + ",1,0,1"));
            Assert.Equal("1,0,1", Row(bc));
            Assert.Contains(PassList.lstValidatedPassData, p => p.BarcodeData == bc && p.FinalOut == 1);
        }

        /// <summary>
        /// Updating through the list route must leave exactly one lstValidatedPassData entry for
        /// the barcode.
        /// </summary>
        [Fact]
        public async Task StoreValidatedPassList_updates_the_pass()
        {
            string bc = U();
            await Issue(bc, 2);
            Assert.Equal("1", await Body("/StoreValidatedPassList", bc + ",1,1,1"));
            Assert.Equal(1, Mem(bc).SecondIn);
            Assert.Single(PassList.lstValidatedPassData, p => p.BarcodeData == bc);
        }

        /// <summary>
        /// The body is a flat run of four-field groups. When one group names an unknown barcode,
        /// the answer is "0", yet the known pass a earlier in the list is still updated, so its row
        /// reads "1,1,0".
        /// </summary>
        [Fact]
        public async Task StoreValidatedPassList_updates_every_pass_of_the_list()
        {
            string a = U(), b = U();
            await Issue(a, 2); await Issue(b, 2);
            Assert.Equal("1", await Body("/StoreValidatedPassList", $"{a},1,0,0,{b},1,1,1"));
            Assert.Equal("1,1,1", Row(b));
            Assert.Equal("0", await Body("/StoreValidatedPassList", $"{a},1,1,0,{U()},1,1,1")); // one pass unknown
            Assert.Equal("1,1,0", Row(a));
        }

        /// <summary>
        /// The test expects "1" for an issued pass with no marks, "2" once FinalOut is 1, and "0"
        /// for a barcode never issued.
        /// </summary>
        [Fact]
        public async Task GetValidatedPassDetails_answers_valid_expired_or_none()
        {
            string bc = U();
            await Issue(bc);
            Assert.Equal("1", await Body("/GetValidatedPassDetails", bc));
            await service.Post("/StoreValidatedPassData", bc + ",1,0,1");
            Assert.Equal("2", await Body("/GetValidatedPassDetails", bc));
            Assert.Equal("0", await Body("/GetValidatedPassDetails", U()));
        }

        /// <summary>
        /// The lookup sends lower-case "ka" while the pass was stored with "KA", so the match must
        /// ignore case; a hit answers "1," plus the barcode.
        /// </summary>
        [Fact]
        public async Task GetValidatedPassByPlateNumner_answers_status_and_barcode()
        {
            string bc = U();
            await Issue(bc);
            Assert.Equal("1," + bc, await Body("/GetValidatedPassByPlateNumner", "ka" + bc));
            Assert.Equal("0", await Body("/GetValidatedPassByPlateNumner", "NOPLATE" + bc));
        }

        /// <summary>
        /// Marks other than all zeros are stored before the two verdicts are asked for. For
        /// example, ValidateType 2 with marks "1,0,0" expects "0" from the entry lane and "1" from
        /// the return lane.
        /// </summary>
        [Theory] // jobs 13 and 14: ValidateType 1 single, 2 return; "firstOut,finalOut" marks
        [InlineData(1, "0,0,0", "1", "0")]
        [InlineData(1, "1,0,0", "1", "0")]
        [InlineData(1, "0,0,1", "2", "0")]
        [InlineData(2, "0,0,0", "1", "3")]
        [InlineData(2, "1,0,0", "0", "1")]
        [InlineData(2, "1,1,1", "2", "2")]
        public async Task Entry_and_return_lane_verdicts(int validateType, string marks, string entry, string returnLane)
        {
            string bc = U();
            await Issue(bc, validateType);
            if (marks != "0,0,0") await service.Post("/StoreValidatedPassData", bc + "," + marks);
            Assert.Equal(entry, await Body("/GetIssueEntryValidated", bc));
            Assert.Equal(returnLane, await Body("/GetIssueRJInValidated", bc));
            Assert.Equal("0", await Body("/GetIssueRJInValidated", U()));
        }

        /// <summary>
        /// A plaza id drawn at random has fetched nothing yet. Asking with the bare id or with "1,"
        /// returns the pass, while "0," after a fetch no longer does.
        /// </summary>
        [Fact]
        public async Task GetAllIssuePassData_hands_each_pass_once_per_plaza()
        {
            string bc = U(), plaza = Random.Shared.Next(1000, 9999).ToString();
            await Issue(bc);
            Assert.Contains(bc, await Get("/api/GetPassData/GetAllIssuePassData?id=" + plaza));
            Assert.DoesNotContain(bc, await Get("/api/GetPassData/GetAllIssuePassData?id=0," + plaza));
            Assert.Contains(bc, await Get("/api/GetPassData/GetAllIssuePassData?id=1," + plaza));
        }

        /// <summary>
        /// "0," with a fresh plaza returns the validated pass once and not again; "1,5" omits it,
        /// while "1," with the fresh plaza still returns it.
        /// </summary>
        [Fact]
        public async Task GetValidatedPass_hands_validated_passes_once_per_plaza()
        {
            string bc = U(), plaza = Random.Shared.Next(1000, 9999).ToString();
            await Issue(bc);
            await service.Post("/StoreValidatedPassData", bc + ",1,0,0");
            Assert.Contains(bc, await Get("/api/GetValidatedPass?id=0," + plaza));
            Assert.DoesNotContain(bc, await Get("/api/GetValidatedPass?id=0," + plaza));
            Assert.DoesNotContain(bc, await Get("/api/GetValidatedPass?id=1,5"));
            Assert.Contains(bc, await Get("/api/GetValidatedPass?id=1," + plaza));
        }

        /// <summary>
        /// A read is "tag$direction$7$time", and the answer is "1$" plus the read when accepted or
        /// "0$" plus the last accepted read when refused. Same direction 4 minutes later is refused
        /// and 6 minutes later accepted; the other direction 1 minute after that is refused and 3
        /// minutes after is accepted.
        /// </summary>
        [Fact]
        public async Task GetValidateTag_rejects_reads_inside_the_direction_windows()
        {
            string tag = U();
            // Truncated to the start of the current hour, so every read carries whole-minute
            // times.
            DateTime t0 = DateTime.Today.AddHours(DateTime.Now.Hour);
            string Read(int dir, int minutes) => $"{tag}${dir}$7${t0.AddMinutes(minutes):yyyy-MM-dd HH:mm:ss}";
            Assert.Equal("1$" + Read(1, 0), await Body("/api/GetValidateTag", Read(1, 0)));
            Assert.Equal("0$" + Read(1, 0), await Body("/api/GetValidateTag", Read(1, 4))); // same direction, 5 min
            Assert.StartsWith("1$", await Body("/api/GetValidateTag", Read(1, 6)));
            Assert.Equal("0$" + Read(1, 6), await Body("/api/GetValidateTag", Read(2, 7))); // other direction, 2 min
            Assert.StartsWith("1$", await Body("/api/GetValidateTag", Read(2, 9)));
        }

        /// <summary>
        /// The second answer must be exactly one more than the first. This holds only because tests
        /// in the "service" collection run one at a time, so no other request moves the counter in
        /// between.
        /// </summary>
        [Fact]
        public async Task TestData_and_GetBarcodeDetails_count_requests()
        {
            string json = $"{{\"BarcodeData\":\"{U()}\",\"PlateNumber\":\"P\"}}";
            int first = int.Parse(await Body("/api/TestData", json, "application/json"));
            Assert.Equal(first + 1, int.Parse(await Body("/api/GetBarcodeDetails", json, "application/json")));
        }

        /// <summary>
        /// passes[0] is saved directly first, so its row in the batch fails. The test expects the
        /// other ten to be written anyway and the earlier row to stay as it was.
        /// </summary>
        [Fact]
        public async Task Batch_writer_stores_queued_passes_beside_one_already_stored()
        {
            var passes = Enumerable.Range(0, 11).Select(i => NewPass(U(), 1)).ToList();
            new SqlLiteLogic().SaveBarcodeDetails(passes[0]); // its row fails in the batch; the others are kept
            var writer = new SqlliteThreading();
            passes.ForEach(writer.ContinousDataAdd);
            // Polls every 500 ms for at most 60 rounds, about 30 s, until the last queued pass
            // appears.
            for (int i = 0; i < 60 && Row(passes[10].BarcodeData) == null; i++) await Task.Delay(500); // the loop wakes every 20 s
            Assert.All(passes, p => Assert.Equal("0,0,0", Row(p.BarcodeData)));
        }

        /// <summary>
        /// Builds a central server in a temp folder with copied settings, a schema-initialised
        /// SQLite file and its own process. This service then acts as plaza "4711" through
        /// forwarding, refusal, offline keeping, replay, pulling with SynchDataFromCS, and a
        /// central restart.
        /// </summary>
        [Fact]
        public async Task Plaza_forwards_to_central_keeps_failures_for_retry_and_syncs_from_it()
        {
            string dir = Directory.CreateTempSubdirectory("central").FullName;
            string central = $"http://127.0.0.1:{FreePort()}/", dead = $"http://127.0.0.1:{FreePort()}/";
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            // The central listens on the port FreePort chose, and ServiceRunningOn 3 is written
            // into its settings file, while this service is switched to "2" below.
            settings["ServerDb"]["AppPort"] = new Uri(central).Port;
            settings["ServiceRunningOn"] = 3;
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), settings.ToJsonString());
            // Creating the central's database by running the schema script; the result of Sql is
            // ignored here.
            Sql(Path.Combine(dir, "RALDALINPassValidateDB.db"), File.ReadAllText(ServiceFixture.Root + "/src/ValleBex/Database/sqlite.sql"));
            var cs = new HttpClient { BaseAddress = new Uri(central) };
            async Task<string> Central(string path, string body) => await (await cs.PostAsync(path, new StringContent(body))).Content.ReadAsStringAsync();
            // Saves every static the test overwrites, so the finally block can put them back even
            // when an assertion fails.
            var saved = (BaseData.ServiceRunningOn, BaseData.PlazaServicePath, BaseData.IsCentralServerUp, BaseData.PlazaID, Config.CentralServerPath);
            var process = await StartCentral(dir, cs);
            try
            {
                (BaseData.ServiceRunningOn, BaseData.PlazaServicePath, BaseData.IsCentralServerUp, BaseData.PlazaID, Config.CentralServerPath) = ("2", central, true, "4711", central);
                string a = U(), b = U(), c = U(), d = U();
                Assert.Equal("1/1/1/1", await Body("/IssuePassDetails", $"5,{a},1,1,1,PA"));
                await service.Post("/AddValidatedPassDetails", a + ",1,0,1");
                Assert.Equal("2", await Central("GetIssueEntryValidated", a));
                // A body the central refuses answers "0/0" and must not be kept for retry, unlike
                // a body the central never received.
                Assert.Equal("0/0", await Body("/IssuePassDetails", "2,BADPASS00000001,x,1,1,KA1")); // refused by the central: not kept
                Assert.DoesNotContain("2,BADPASS00000001,x,1,1,KA1", PassList.lstIssuePassDataFailed);

                // Nothing listens on this second free port, so the forward fails; the pass answers
                // "1/1/0" and both bodies wait in the failed lists.
                BaseData.PlazaServicePath = dead; // central unreachable: both are kept
                Assert.Equal("1/1/0", await Body("/IssuePassDetails", $"5,{b},1,1,1,PB"));
                Assert.Contains($"5,{b},1,1,1,PB", PassList.lstIssuePassDataFailed);
                await service.Post("/AddValidatedPassDetails", b + ",1,0,1");
                Assert.Contains(b + ",1,0,1", await Get("/GetValidatedFailledData"));

                // The next issue and validation calls must carry the kept bodies along, so b
                // reaches the central and leaves both failed lists.
                BaseData.PlazaServicePath = central; // back: the next calls carry the kept ones
                await service.Post("/IssuePassDetails", $"5,{c},1,1,1,PC");
                Assert.DoesNotContain($"5,{b},1,1,1,PB", PassList.lstIssuePassDataFailed);
                await service.Post("/AddValidatedPassDetails", c + ",1,0,0");
                Assert.Equal("2", await Central("GetIssueEntryValidated", b));
                Assert.DoesNotContain(b, await Get("/GetValidatedFailledData"));

                Assert.Equal("1/1", await Central("StoreIssuePassData", $"9,{d},1,1,1,PD"));
                Assert.Equal(202, (await service.Post("/SynchDataFromCS", "0")).Status);
                Assert.Equal("PD", Mem(d).PlateNumber);
                Assert.Equal("0,0,0", Row(d));

                // After a restart the central answers "0" for a until a first Live heartbeat,
                // after which the passes are loaded back from its SQLite file.
                process.Kill(); process.WaitForExit(); // restart: passes come back from SQLite on the first heartbeat
                process = await StartCentral(dir, cs);
                Assert.Equal("0", await Central("GetIssueEntryValidated", a));
                await Central("Live", "1/1/op1/2");
                Assert.Equal("2", await Central("GetIssueEntryValidated", a));
                Assert.Equal("1", await Central("GetIssueEntryValidated", d));
            }
            finally
            {
                (BaseData.ServiceRunningOn, BaseData.PlazaServicePath, BaseData.IsCentralServerUp, BaseData.PlazaID, Config.CentralServerPath) = saved;
                process.Kill(); process.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task Plaza_does_not_resend_kept_validations_to_a_central_that_did_not_answer()
        {
            // Port 0 lets the OS pick a free loopback port, read back from LocalEndpoint below.
            var down = new TcpListener(IPAddress.Loopback, 0); // takes each connection and closes it unanswered
            down.Start();
            int posts = 0;
            // Counts every accepted connection and closes it without a reply; the loop runs for
            // the life of the process.
            _ = Task.Run(async () => { while (true) { using var s = await down.AcceptSocketAsync(); Interlocked.Increment(ref posts); } });
            var saved = (BaseData.ServiceRunningOn, BaseData.PlazaServicePath, BaseData.IsCentralServerUp);
            string body = U() + ",1,0,1";
            try
            {
                (BaseData.ServiceRunningOn, BaseData.PlazaServicePath, BaseData.IsCentralServerUp) = ("2", $"http://127.0.0.1:{((IPEndPoint)down.LocalEndpoint).Port}/", true);
                await service.Post("/AddValidatedPassDetails", body);
                Assert.Contains(body, PassList.lstValidatedPassDataFailed);
                // Exactly one connection proves the kept validation was not sent again in the same
                // call.
                Assert.Equal(1, posts);
            }
            finally
            {
                (BaseData.ServiceRunningOn, BaseData.PlazaServicePath, BaseData.IsCentralServerUp) = saved;
                // Removes the kept body so later tests do not find it in
                // lstValidatedPassDataFailed.
                PassList.lstValidatedPassDataFailed.Remove(body);
                down.Stop();
            }
        }

        /// <summary>
        /// Asks the OS for a free port and releases it at once; another process could take it
        /// before the caller binds.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        /// <summary>
        /// Starts the built service assembly with dotnet in dir, so it reads the appsettings.json
        /// written there. The build folder is chosen by the name of the test output's parent
        /// directory. It then polls "/" every 250 ms for up to 120 tries, about 30 s, and kills the
        /// process if the server never answers.
        /// </summary>
        private static async Task<Process> StartCentral(string dir, HttpClient cs)
        {
            string dll = $"{ServiceFixture.Root}/src/ValleBex/bin/{new DirectoryInfo(AppContext.BaseDirectory).Parent.Name}/net10.0/ValleBex.dll";
            var p = Process.Start(new ProcessStartInfo("dotnet", dll) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true });
            // Reading both redirected streams asynchronously keeps the child process from blocking
            // on full output buffers.
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            for (int i = 0; i < 120; i++, await Task.Delay(250))
                try { if ((await cs.GetAsync("/")).IsSuccessStatusCode) return p; } catch (HttpRequestException) { }
            p.Kill();
            throw new Exception("central server did not start");
        }
    }
}
