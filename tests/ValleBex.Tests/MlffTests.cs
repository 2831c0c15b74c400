/*
 * Tests the MLFF routes: passages are posted to the MLFF server under service.StandIns through a
 * separate HttpClient, then the service's lane routes are asked about them. Every lane answer must
 * be 202, with the found/not-found flag in the Location header and the data in the body.
 * Config.LaneName and Config.FilterDate are process-wide and are restored in finally. mlff_data
 * writes to the SQLite file at Config.DBFilePath, which the last test reads directly and cleans
 * up.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using ValleBex.SqlLiteDB;
using Xunit;

namespace ValleBex.Tests
{
    /// <summary>MLFF jobs 36-41, with the MLFF stand-in holding the passages each test posts to it.</summary>
    [Collection("service")]
    public class MlffTests
    {
        private readonly ServiceFixture service;
        public MlffTests(ServiceFixture service) { this.service = service; }

        static readonly HttpClient standIn = new HttpClient();   // service.Client reaches only the in-process service

        /// <summary>
        /// Local time in the text form the passages use; a negative minutes value gives an earlier
        /// passage, so one lane can hold an order.
        /// </summary>
        static string Now(int minutes = 0) => DateTime.Now.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>
        /// A FASTag passage gets TAGID, TID and class derived from the trans id; with fastag false
        /// only MODE is added, and the lane answer then has empty tag fields.
        /// </summary>
        static string Passage(string trans, string lane, string plate, string time, bool fastag = true) =>
            "{\"TRANS_ID\":\"" + trans + "\",\"LANE_ID\":\"" + lane + "\",\"PLAZA_NAME\":\"P1\",\"RE_VEH_PLATE\":\"" + plate + "\",\"PASSAGE_TIME\":\"" + time
            + "\",\"MODE\":\"" + (fastag ? "FASTag\",\"BLACKLIST\":\"false\",\"TAGID\":\"TAG" + trans + "\",\"TID\":\"TID" + trans + "\",\"TAG_CLASS\":\"4\"}" : "ANPR\"}");

        async Task Give(params string[] passages)
        {
            var r = await standIn.PostAsync(service.StandIns + "/mlff/passages", new StringContent("[" + string.Join(",", passages) + "]", Encoding.UTF8, "application/json"));
            Assert.True(r.IsSuccessStatusCode);
        }

        // The lane reads the outcome from the Location header ("1" found / "0" not) and the data from the body.
        async Task<(string Flag, string Body)> Call(string path, string body)
        {
            var r = await service.Client.PostAsync(path, new StringContent(body, Encoding.UTF8, "text/plain"));
            // 202 is required even when nothing is found, because the outcome travels in the
            // Location header.
            Assert.Equal(202, (int)r.StatusCode);
            return (r.Headers.Location?.OriginalString, await r.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task GetMLLFTag_answers_fastag_and_plate_only_forms_for_the_lane()
        {
            await Give(Passage("T3601", "L61", "KA01AB3601", Now(-2)), Passage("T3602", "L62", "KA01AB3602", Now(-1), fastag: false),
                       Passage("T3603", "L61", "KA01AB3603", Now()));
            // Lane "61" matches L61 and the newest passage there (T3603) wins over T3601; the
            // answer is class/tag/tid/plate/blacklist/trans, surrounding whitespace in " 62\n" is
            // ignored, and the ANPR passage leaves the first three fields empty.
            Assert.Equal(("1", "4/TAGT3603/TIDT3603/KA01AB3603/false/T3603"), await Call("/api/GetMLLFTag", "61"));
            Assert.Equal(("1", "///KA01AB3602/false/T3602"), await Call("/api/GetMLLFTag", " 62\n"));
            Assert.Equal(("0", ""), await Call("/api/GetMLLFTag", "63"));
        }

        [Fact]
        public async Task GetMLLFTag_without_LaneName_takes_the_latest_passage_of_any_lane()
        {
            string laneName = Config.LaneName;
            try
            {
                await Give(Passage("T3611", "L67", "KA01AB3611", Now()), Passage("T3612", "X68", "KA01AB3612", Now(), fastag: false));
                Config.LaneName = "";
                // With an empty LaneName the latest passage of any lane is answered, here T3612
                // from X68, even though lane 67 was asked.
                Assert.Equal(("1", "///KA01AB3612/false/T3612"), await Call("/api/GetMLLFTag", "67"));
                Config.LaneName = "X";
                // With prefix "X" the lane becomes X67, which holds no passage.
                Assert.Equal(("0", ""), await Call("/api/GetMLLFTag", "67"));
            }
            finally { Config.LaneName = laneName; }
        }

        [Fact]
        public async Task GetMLLFTag_asks_for_today_or_the_FilterDate_range()
        {
            string filter = Config.FilterDate;
            try
            {
                await Give(Passage("T3621", "L64", "KA01AB3621", "2021-03-04 10:00:00"), Passage("T3622", "L64", "KA01AB3622", "2021-03-05 09:00:00"));
                // Both passages are dated in the past, and without FilterDate only today is
                // searched, so nothing is found.
                Assert.Equal(("0", ""), await Call("/api/GetMLLFTag", "64"));
                Config.FilterDate = "2021-03-04|2021-03-05";
                // A "from|to" range finds the older passage first; the second form with a time in
                // "from" must also find one.
                Assert.Equal(("1", "4/TAGT3621/TIDT3621/KA01AB3621/false/T3621"), await Call("/api/GetMLLFTag", "64"));
                Config.FilterDate = "2021-03-04 00:00:00|2021-03-06";
                Assert.Equal("1", (await Call("/api/GetMLLFTag", "64")).Flag);
                Config.FilterDate = "20210304";   // no "|": ignored, today is asked
                Assert.Equal(("0", ""), await Call("/api/GetMLLFTag", "64"));
            }
            finally { Config.FilterDate = filter; }
        }

        [Fact]
        public async Task UpdateMLLFTag_posts_the_status_and_refuses_a_short_body()
        {
            // The body is plate|tag|time|status; a three-part body is refused with flag 0 and an
            // empty body.
            Assert.Equal(("1", "ok"), await Call("/api/UpdateMLLFTag", "KA01AB3701|TAG3701|" + Now() + "|PAID"));
            string held = await standIn.GetStringAsync(service.StandIns + "/mlff/status");
            Assert.Contains("\"PLATE\":\"KA01AB3701\",\"TAG\":\"TAG3701\"", held);
            Assert.Contains("\"STATUS\":\"PAID\"", held);
            Assert.Equal(("0", ""), await Call("/api/UpdateMLLFTag", "KA01AB3702|TAG3702|PAID"));
        }

        [Fact]
        public async Task Lpr_reads_are_handed_out_oldest_first_then_empty()
        {
            foreach (string plate in new[] { "KA01AB3801", "KA01AB3802" })
            {
                // Each read is queued, and GetQualLpr hands them out oldest first, then an empty
                // body; malformed JSON gets 400.
                var r = await service.Post("/api/lprdata", "{\"TRANS_ID\":\"Q" + plate + "\",\"TIME_STAMP\":\"" + Now() + "\",\"PLATE\":\"" + plate + "\"}", "application/json");
                Assert.Equal(200, r.Status);
            }
            Assert.Equal((200, "KA01AB3801"), await service.Post("/api/GetQualLpr", "1"));
            Assert.Equal((200, "KA01AB3802"), await service.Post("/api/GetQualLpr", "1"));
            Assert.Equal((200, ""), await service.Post("/api/GetQualLpr", "1"));
            Assert.Equal(400, (await service.Post("/api/lprdata", "{PLATE", "application/json")).Status);
        }

        [Fact]
        public async Task GetRearPlateNumber_answers_the_latest_rear_plate_of_the_lane()
        {
            await Give(Passage("T4001", "L65", "KA01AB4001", Now(-3)), Passage("T4002", "L65", "KA01AB4002", Now(-1), fastag: false),
                       Passage("T4003", "L66", "KA01AB4003", Now()));
            // The newest passage of lane 65 is answered whatever its mode, and the newer T4003 on
            // lane 66 is ignored.
            Assert.Equal(("1", "KA01AB4002"), await Call("/api/GetRearPlateNumber", "65"));
            Assert.Equal(("0", ""), await Call("/api/GetRearPlateNumber", "69"));
        }

        [Fact]
        public async Task Mlff_data_stores_passages_once_per_TRANS_ID()
        {
            using var db = new SqliteConnection("Data Source=" + Config.DBFilePath);
            db.Open();
            long Count(string trans) { var c = db.CreateCommand(); c.CommandText = "SELECT count(*) FROM tblMLFFData WHERE TRANS_ID=$t"; c.Parameters.AddWithValue("$t", trans); return (long)c.ExecuteScalar(); }
            try
            {
                string body = "{\"success\":\"true\",\"msg\":\"\",\"num_items\":\"2\",\"data\":[" + Passage("T4101", "L61", "KA01AB4101", Now()) + "," + Passage("T4102", "L62", "KA01AB4102", Now(), false) + "]}";
                // mlff_data answers flag "0" with an empty body even when it stores rows.
                Assert.Equal(("0", ""), await Call("/api/mlff_data", body));
                Assert.Equal((1L, 1L), (Count("T4101"), Count("T4102")));
                var c = db.CreateCommand(); c.CommandText = "SELECT MODE || '/' || TAGID || '/' || RE_VEH_PLATE FROM tblMLFFData WHERE TRANS_ID='T4101'";
                Assert.Equal("FASTag/TAGT4101/KA01AB4101", c.ExecuteScalar());
                // T4101 again with a new lane and plate must not add a row or overwrite the stored
                // plate, while the new T4103 is added.
                body = "{\"success\":\"true\",\"data\":[" + Passage("T4101", "L63", "KA01AB9999", Now()) + "," + Passage("T4103", "L63", "KA01AB4103", Now()) + "]}";
                Assert.Equal(("0", ""), await Call("/api/mlff_data", body));
                Assert.Equal((1L, 1L), (Count("T4101"), Count("T4103")));
                c.CommandText = "SELECT RE_VEH_PLATE FROM tblMLFFData WHERE TRANS_ID='T4101'";
                Assert.Equal("KA01AB4101", c.ExecuteScalar());
                // A batch with success "false" is not stored.
                Assert.Equal(("0", ""), await Call("/api/mlff_data", "{\"success\":\"false\",\"data\":[" + Passage("T4104", "L63", "KA01AB4104", Now()) + "]}"));
                Assert.Equal(0L, Count("T4104"));
            }
            finally { var d = db.CreateCommand(); d.CommandText = "DELETE FROM tblMLFFData WHERE TRANS_ID IN ('T4101','T4102','T4103','T4104')"; d.ExecuteNonQuery(); }
        }
    }
}
