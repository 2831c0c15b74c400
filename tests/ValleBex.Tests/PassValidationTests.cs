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

        private static string U() => "PV" + Guid.NewGuid().ToString("N").Substring(0, 16);
        private static string Lane() => "L" + Random.Shared.Next(100000, 999999);
        private static PassData Mem(string barcode) => PassList.lstIssuePassData.LastOrDefault(p => p.BarcodeData == barcode);

        private static string Row(string barcode)
        {
            using var c = new SqliteConnection("Data Source=" + Config.DBFilePath);
            c.Open();
            var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT FisrtOut || ',' || SecondIn || ',' || FinalOut FROM tblBarcodeDetails WHERE BarcodeData = $b";
            cmd.Parameters.AddWithValue("$b", barcode);
            return cmd.ExecuteScalar() as string;
        }

        private async Task<string> Issue(string barcode, int validateType = 1, int plaza = 5)
        {
            var (status, body) = await service.Post("/StoreIssuePassData", $"{plaza},{barcode},1,1,{validateType},KA{barcode}");
            Assert.Equal(202, status);
            return body;
        }

        [Fact]
        public async Task GetServerTime_answers_the_clock()
        {
            string time = await service.Client.GetStringAsync("/GetServerTime");
            Assert.True(Math.Abs((DateTime.Parse(time) - DateTime.Now).TotalMinutes) < 1);
        }

        [Fact]
        public async Task Live_registers_lanes_and_hands_a_pushed_tag_once()
        {
            string lane = Lane();
            Assert.Equal(202, (await service.Post("/Live", lane + "/1/op1/6")).Status);
            Assert.Contains(TagList.lstTags, t => t.LaneID == lane && t.LoginUser == "op1");
            await service.Post("/api/PushTag", lane + ",TAG1,CLS4");
            Assert.Equal(lane + "/TAG1/CLS4", (await service.Post("/Live", lane + "/1/op1/6")).Body);
            Assert.DoesNotContain("TAG1", (await service.Post("/Live", lane + "/1/op1/6")).Body);
            string few = Lane();
            Assert.Equal(202, (await service.Post("/Live", few + "/1")).Status);
            Assert.DoesNotContain(TagList.lstTags, t => t.LaneID == few);
        }

        [Fact]
        public async Task Live_answers_R1_only_when_the_reversible_lane_is_up()
        {
            string a = Lane(), b = Lane();
            await service.Post("/Live", $"{a}/1/op1/{b}");
            Assert.Equal("R1", (await service.Post("/Live", $"{b}/0/op2/{a}")).Body);
            Assert.Equal("R0", (await service.Post("/Live", $"{a}/0/op1/{b}")).Body); // b went down just now
            Assert.Equal("R0", (await service.Post("/Live", $"{b}/0/op2/{Lane()}")).Body); // unknown lane
        }

        [Fact]
        public async Task ReversableStatus_answers_per_lane()
        {
            string up = Lane(), down = Lane();
            await service.Post("/Live", up + "/1/op1/0");
            await service.Post("/Live", down + "/0/op1/0");
            Assert.Equal("R1", (await service.Post("/api/ReversableStatus", up)).Body);
            Assert.Equal("R0", (await service.Post("/api/ReversableStatus", down)).Body);
            Assert.Equal("R0", (await service.Post("/api/ReversableStatus", Lane())).Body);
        }

        [Fact]
        public async Task IssuePassDetails_keeps_the_pass_in_memory_and_sqlite()
        {
            string bc = U();
            Assert.Equal("1/1/1/1", (await service.Post("/IssuePassDetails", $"5,{bc},1,2,1,MH12AB1")).Body);
            Assert.Equal("MH12AB1", Mem(bc).PlateNumber);
            Assert.Equal("0,0,0", Row(bc));
        }

        [Fact]
        public async Task StoreIssuePassData_stores_once_and_refuses_a_short_body()
        {
            string bc = U();
            Assert.Equal("1/1", await Issue(bc));
            Assert.Equal("1/1", await Issue(bc));
            Assert.Single(PassList.lstIssuePassData, p => p.BarcodeData == bc);
            Assert.Equal("0", (await service.Post("/StoreIssuePassData", "0")).Body);
        }

        [Fact]
        public async Task StoreIssuePassList_stores_a_json_list()
        {
            string a = U(), b = U(), now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            string json = $"[{{\"PlazaID\":5,\"BarcodeData\":\"{a}\",\"BarcodeType\":1,\"dtValidity\":\"{now}\",\"Direction\":1,\"ValidateType\":1,\"SychPlazaID\":\"5,\",\"PlateNumber\":\"P1\"}}," +
                          $"{{\"PlazaID\":5,\"BarcodeData\":\"{b}\",\"BarcodeType\":1,\"dtValidity\":\"{now}\",\"Direction\":1,\"ValidateType\":2,\"SychPlazaID\":\"5,\",\"PlateNumber\":\"P2\"}}]";
            Assert.Equal("1/1", (await service.Post("/api/StoreIssuePassList", json, "application/json")).Body);
            Assert.Equal(2, Mem(b).ValidateType);
            Assert.Equal("0,0,0", Row(a));
        }

        [Fact]
        public async Task AddValidatedPassDetails_updates_memory_sqlite_and_the_validated_list()
        {
            string bc = U();
            await Issue(bc, 2);
            Assert.Equal("1", (await service.Post("/AddValidatedPassDetails", bc + ",1,0,0")).Body);
            Assert.Equal(1, Mem(bc).FisrtOut);
            Assert.Equal("1,0,0", Row(bc));
            Assert.Equal(1, PassList.lstValidatedPassData.Single(p => p.BarcodeData == bc).FisrtOut);
        }

        [Fact]
        public async Task StoreValidatedPassData_takes_known_passes_only()
        {
            string bc = U();
            Assert.Equal("0", (await service.Post("/StoreValidatedPassData", bc + ",1,0,0")).Body);
            await Issue(bc);
            Assert.Equal("1", (await service.Post("/StoreValidatedPassData", bc + ",1,0,1")).Body);
            Assert.Equal("1,0,1", Row(bc));
            Assert.Contains(PassList.lstValidatedPassData, p => p.BarcodeData == bc && p.FinalOut == 1);
        }

        [Fact]
        public async Task StoreValidatedPassList_updates_the_pass()
        {
            string bc = U();
            await Issue(bc, 2);
            Assert.Equal("1", (await service.Post("/StoreValidatedPassList", bc + ",1,1,1")).Body);
            Assert.Equal(1, Mem(bc).SecondIn);
            Assert.Single(PassList.lstValidatedPassData, p => p.BarcodeData == bc);
        }

        [Fact]
        public async Task GetValidatedPassDetails_answers_valid_expired_or_none()
        {
            string bc = U();
            await Issue(bc);
            Assert.Equal("1", (await service.Post("/GetValidatedPassDetails", bc)).Body);
            await service.Post("/StoreValidatedPassData", bc + ",1,0,1");
            Assert.Equal("2", (await service.Post("/GetValidatedPassDetails", bc)).Body);
            Assert.Equal("0", (await service.Post("/GetValidatedPassDetails", U())).Body);
        }

        [Fact]
        public async Task GetValidatedPassByPlateNumner_answers_status_and_barcode()
        {
            string bc = U();
            await Issue(bc);
            Assert.Equal("1," + bc, (await service.Post("/GetValidatedPassByPlateNumner", "ka" + bc)).Body);
            Assert.Equal("0", (await service.Post("/GetValidatedPassByPlateNumner", "NOPLATE" + bc)).Body);
        }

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
            Assert.Equal(entry, (await service.Post("/GetIssueEntryValidated", bc)).Body);
            Assert.Equal(returnLane, (await service.Post("/GetIssueRJInValidated", bc)).Body);
            Assert.Equal("0", (await service.Post("/GetIssueRJInValidated", U())).Body);
        }

        [Fact]
        public async Task GetAllIssuePassData_hands_each_pass_once_per_plaza()
        {
            string bc = U(), plaza = Random.Shared.Next(1000, 9999).ToString();
            await Issue(bc);
            Assert.Contains(bc, await service.Client.GetStringAsync("/api/GetPassData/GetAllIssuePassData?id=" + plaza));
            var again = await service.Client.GetAsync("/api/GetPassData/GetAllIssuePassData?id=0," + plaza);
            Assert.DoesNotContain(bc, await again.Content.ReadAsStringAsync());
            Assert.Contains(bc, await service.Client.GetStringAsync("/api/GetPassData/GetAllIssuePassData?id=1," + plaza));
        }

        [Fact]
        public async Task GetValidatedPass_hands_validated_passes_once_per_plaza()
        {
            string bc = U(), plaza = Random.Shared.Next(1000, 9999).ToString();
            await Issue(bc, 1, 5);
            await service.Post("/StoreValidatedPassData", bc + ",1,0,0");
            Assert.Contains(bc, await service.Client.GetStringAsync("/api/GetValidatedPass?id=0," + plaza));
            Assert.DoesNotContain(bc, await (await service.Client.GetAsync("/api/GetValidatedPass?id=0," + plaza)).Content.ReadAsStringAsync());
            Assert.DoesNotContain(bc, await (await service.Client.GetAsync("/api/GetValidatedPass?id=1,5")).Content.ReadAsStringAsync());
            Assert.Contains(bc, await service.Client.GetStringAsync("/api/GetValidatedPass?id=1," + plaza));
        }

        [Fact]
        public async Task GetValidateTag_rejects_reads_inside_the_direction_windows()
        {
            string tag = U();
            DateTime t0 = DateTime.Today.AddHours(DateTime.Now.Hour);
            string Read(int dir, int minutes) => $"{tag}${dir}$7${t0.AddMinutes(minutes):yyyy-MM-dd HH:mm:ss}";
            Assert.Equal("1$" + Read(1, 0), (await service.Post("/api/GetValidateTag", Read(1, 0))).Body);
            Assert.Equal("0$" + Read(1, 0), (await service.Post("/api/GetValidateTag", Read(1, 4))).Body); // same direction, 5 min
            Assert.StartsWith("1$", (await service.Post("/api/GetValidateTag", Read(1, 6))).Body);
            Assert.Equal("0$" + Read(1, 6), (await service.Post("/api/GetValidateTag", Read(2, 7))).Body); // other direction, 2 min
            Assert.StartsWith("1$", (await service.Post("/api/GetValidateTag", Read(2, 9))).Body);
        }

        [Fact]
        public async Task TestData_and_GetBarcodeDetails_count_requests()
        {
            string json = $"{{\"BarcodeData\":\"{U()}\",\"PlateNumber\":\"P\"}}";
            int first = int.Parse((await service.Post("/api/TestData", json, "application/json")).Body);
            Assert.Equal(first + 1, int.Parse((await service.Post("/api/GetBarcodeDetails", json, "application/json")).Body));
        }

        [Fact]
        public async Task Batch_writer_stores_queued_passes()
        {
            var passes = Enumerable.Range(0, 11).Select(i => new PassData { PlazaID = 5, BarcodeData = U(), BarcodeType = 1, dtValidity = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Direction = 1, ValidateType = 1, SychPlazaID = "5,", PlateNumber = "BW" + i }).ToList();
            var writer = new SqlliteThreading();
            passes.ForEach(writer.ContinousDataAdd);
            for (int i = 0; i < 60 && Row(passes[10].BarcodeData) == null; i++) await Task.Delay(500); // the loop wakes every 20 s
            Assert.All(passes, p => Assert.Equal("0,0,0", Row(p.BarcodeData)));
        }

        [Fact]
        public async Task Plaza_forwards_to_central_keeps_failures_for_retry_and_syncs_from_it()
        {
            string dir = Directory.CreateTempSubdirectory("central").FullName;
            string central = $"http://127.0.0.1:{FreePort()}/", dead = $"http://127.0.0.1:{FreePort()}/";
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            settings["ServerDb"]["AppPort"] = new Uri(central).Port;
            settings["ServiceRunningOn"] = 3;
            File.WriteAllText(Path.Combine(dir, "appsettings.json"), settings.ToJsonString());
            using (var c = new SqliteConnection("Data Source=" + Path.Combine(dir, "RALDALINPassValidateDB.db")))
            {
                c.Open(); var cmd = c.CreateCommand();
                cmd.CommandText = File.ReadAllText(Path.Combine(ServiceFixture.Root, "src", "ValleBex", "Database", "sqlite.sql"));
                cmd.ExecuteNonQuery();
            }
            var cs = new HttpClient { BaseAddress = new Uri(central) };
            async Task<string> Central(string path, string body) => await (await cs.PostAsync(path, new StringContent(body))).Content.ReadAsStringAsync();
            var saved = (gBaseDta.ServiceRunningOn, gBaseDta.PlazaServicePath, gBaseDta.IsCentralServerUp, gBaseDta.PlazaID, Config.CentralServerPath);
            var process = await StartCentral(dir, cs);
            try
            {
                (gBaseDta.ServiceRunningOn, gBaseDta.PlazaServicePath, gBaseDta.IsCentralServerUp, gBaseDta.PlazaID, Config.CentralServerPath) = ("2", central, true, "4711", central);
                string a = U(), b = U(), c = U(), d = U();
                Assert.Equal("1/1/1/1", (await service.Post("/IssuePassDetails", $"5,{a},1,1,1,PA")).Body);
                await service.Post("/AddValidatedPassDetails", a + ",1,0,1");
                Assert.Equal("2", await Central("GetIssueEntryValidated", a));

                gBaseDta.PlazaServicePath = dead; // central unreachable: both are kept
                Assert.Equal("1/1/0", (await service.Post("/IssuePassDetails", $"5,{b},1,1,1,PB")).Body);
                Assert.Contains($"5,{b},1,1,1,PB", PassList.lstIssuePassDataFailled);
                await service.Post("/AddValidatedPassDetails", b + ",1,0,1");
                Assert.Contains(b + ",1,0,1", await service.Client.GetStringAsync("/GetValidatedFailledData"));

                gBaseDta.PlazaServicePath = central; // back: the next calls carry the kept ones
                await service.Post("/IssuePassDetails", $"5,{c},1,1,1,PC");
                Assert.DoesNotContain($"5,{b},1,1,1,PB", PassList.lstIssuePassDataFailled);
                await service.Post("/AddValidatedPassDetails", c + ",1,0,0");
                Assert.Equal("2", await Central("GetIssueEntryValidated", b));
                Assert.DoesNotContain(b, await service.Client.GetStringAsync("/GetValidatedFailledData"));

                Assert.Equal("1/1", await Central("StoreIssuePassData", $"9,{d},1,1,1,PD"));
                Assert.Equal(202, (await service.Post("/SynchDataFromCS", "0")).Status);
                Assert.Equal("PD", Mem(d).PlateNumber);
                Assert.Equal("0,0,0", Row(d));

                process.Kill(); process.WaitForExit(); // restart: passes come back from SQLite on the first heartbeat
                process = await StartCentral(dir, cs);
                Assert.Equal("0", await Central("GetIssueEntryValidated", a));
                await Central("Live", "1/1/op1/2");
                Assert.Equal("2", await Central("GetIssueEntryValidated", a));
                Assert.Equal("1", await Central("GetIssueEntryValidated", d));
            }
            finally
            {
                (gBaseDta.ServiceRunningOn, gBaseDta.PlazaServicePath, gBaseDta.IsCentralServerUp, gBaseDta.PlazaID, Config.CentralServerPath) = saved;
                process.Kill(); process.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        private static async Task<Process> StartCentral(string dir, HttpClient cs)
        {
            string dll = Path.Combine(ServiceFixture.Root, "src", "ValleBex", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "ValleBex.dll");
            var p = Process.Start(new ProcessStartInfo("dotnet", dll) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true });
            p.OutputDataReceived += (s, e) => { }; p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            for (int i = 0; i < 120; i++)
            {
                try { if ((await cs.GetAsync("/")).IsSuccessStatusCode) return p; } catch (HttpRequestException) { }
                await Task.Delay(250);
            }
            p.Kill();
            throw new Exception("central server did not start");
        }
    }
}
