/*
 * Exercises the handheld, lane-login, blacklist, user, manual-transaction and parking routes,
 * mixing HTTP calls through ServiceFixture with direct MySQL setup and cleanup. Sql binds its
 * values by position as @p0, @p1 and so on, and returns the first column of the first row. Lane
 * state is created by posting to /Live and lives in the static TagList.lstTags, so each test
 * removes its own lanes. Test users all share UserRoleID 4401, which lets RemoveUsers clear them
 * in one call. The static fields of MySqlHelper (VbSql) outlive a request, so the limit test saves
 * and restores them.
 */
using System.Globalization;
using MySql.Data.MySqlClient;
using ValleBex.SqlLiteDB;
using Xunit;
using VbSql = ValleBex.SqlLiteDB.MySqlHelper;

namespace ValleBex.Tests
{
    /// <summary>Jobs 22-35 (handheld, parking, manual-transaction limit) and the rules they rest on.</summary>
    [Collection("service")]
    public class HandheldTests
    {
        private readonly ServiceFixture service;
        public HandheldTests(ServiceFixture service) { this.service = service; }

        private static object Sql(string sql, params object[] values)
        {
            using var c = new MySqlConnection(Config.ServerConString);
            c.Open();
            var cmd = new MySqlCommand(sql, c);
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// INSERT IGNORE lets every user add the shared role row again without a duplicate-key
        /// error; the password is stored as Common.Encrypt(password, key), with the key kept in
        /// SecurityKey.
        /// </summary>
        private static void AddUser(string name, string password, string key, int st = 0, int locked = 0, int active = 1, int approved = 1, int login = 0)
        {
            Sql("INSERT IGNORE INTO muserrole (UserRoleID, RoleName) VALUES (4401, 'hh4 test')");
            Sql("INSERT INTO muserinfo (UserID, Password, SecurityKey, UserRoleID, STTypeid, ReasonofST, Locked, Active, IsApproved, LoginStatus) VALUES (@p0, @p1, @p2, 4401, @p3, 'Suspended', @p4, @p5, @p6, @p7)",
                name, Common.Encrypt(password, key), key, st, locked, active, approved, login);
        }

        /// <summary>
        /// Deletes the test users before the role row they point at.
        /// </summary>
        private static void RemoveUsers() { Sql("DELETE FROM muserinfo WHERE UserRoleID = 4401; DELETE FROM muserrole WHERE UserRoleID = 4401"); }

        /// <summary>
        /// Accepts either 200 or 202, since routes differ; a failure message carries the path,
        /// status and body.
        /// </summary>
        private async Task<string> Ok(string path, string body, string type = "text/plain")
        {
            var (status, text) = await service.Post(path, body, type);
            Assert.True(status == 202 || status == 200, path + " answered " + status + ": " + text);
            return text;
        }

        [Fact]
        public async Task PushTag_hands_the_tag_to_the_lane_once()
        {
            // The first /Live poll from lane 4401 must return the pushed fields joined by "/", and
            // the second must not contain the tag, so a tag is handed out only once.
            await Ok("/api/PushTag", "4401,HH4TAG01,2");
            Assert.Equal("4401/HH4TAG01/2", await Ok("/Live", "4401/1/hh4u01/0"));
            Assert.DoesNotContain("HH4TAG01", await Ok("/Live", "4401/1/hh4u01/0"));
            TagList.lstTags.RemoveAll(x => x.LaneID == "4401");
        }

        [Fact]
        public async Task GetLaneStatus_accepts_a_lane_that_is_up()
        {
            await Ok("/Live", "4402/1/hh4u02/0");
            // A lane that has just reported on /Live gets 202; a lane that never reported gets
            // 400.
            Assert.Equal(202, (await service.Post("/api/GetLaneStatus", "4402")).Status);
            Assert.Equal(400, (await service.Post("/api/GetLaneStatus", "4499")).Status);
            TagList.lstTags.RemoveAll(x => x.LaneID == "4402");
        }

        [Fact]
        public async Task GetLoginStatus_gives_the_lane_of_a_user_while_it_is_up()
        {
            await Ok("/Live", "4403/1/hh4u03/0");
            await Ok("/Live", "4404/0/hh4u04/0");
            // The user name is matched regardless of case; lane 4404 reported 0 as its second
            // /Live field, so its user gets "0" instead of a lane.
            Assert.Equal("4403", await Ok("/api/GetLoginStatus", "HH4U03"));
            Assert.Equal("0", await Ok("/api/GetLoginStatus", "hh4u04"));
            TagList.lstTags.RemoveAll(x => x.LaneID == "4403" || x.LaneID == "4404");
        }

        [Fact]
        public async Task GetUserLoginList_gives_one_user_or_all()
        {
            await Ok("/Live", "4405/1/hh4u05/0");
            Assert.Contains("\"laneID\":\"4405\"", await Ok("/api/GetUserLoginList", "hh4u05"));
            // "0" asks for every logged-in user, and the answer must be a JSON array.
            Assert.StartsWith("[", await Ok("/api/GetUserLoginList", "0"));
            TagList.lstTags.RemoveAll(x => x.LaneID == "4405");
        }

        [Fact]
        public async Task GetHHStatus_answers() => await Ok("/api/GetHHStatus", "");

        [Fact]
        public async Task GetBlacklistStatus_refuses_a_listed_tag_only()
        {
            Sql("INSERT INTO ihmclblacklistfinaltagdetails (TagID, Status, ReasonCode) VALUES ('HH4BLACK01', 'B', 'LowBalance')");
            try
            {
                // Only a TagID present in the blacklist table is refused with 400; any other tag
                // gets 202.
                Assert.Equal(400, (await service.Post("/api/GetBlacklistStatus", "HH4BLACK01")).Status);
                Assert.Equal(202, (await service.Post("/api/GetBlacklistStatus", "HH4CLEAN01")).Status);
            }
            finally { Sql("DELETE FROM ihmclblacklistfinaltagdetails WHERE TagID = 'HH4BLACK01'"); }
        }

        [Fact]
        public async Task GetTagStatus_gives_the_listed_row_or_valid()
        {
            Sql("INSERT INTO ihmclblacklistfinaltagdetails (TagID, Status, ReasonCode, EffectiveDate) VALUES ('HH4BLACK02', 'B', 'Hotlisted', '2025-02-01 08:00:00')");
            try
            {
                // A listed tag comes back as TagID, Status, ReasonCode and EffectiveDate joined by
                // commas; an unlisted tag comes back as R,Valid followed by a value the test does
                // not check.
                Assert.Equal("HH4BLACK02,B,Hotlisted,2025-02-01 08:00:00", await Ok("/api/GetTagStatus", "HH4BLACK02"));
                Assert.StartsWith("HH4CLEAN02,R,Valid,", await Ok("/api/GetTagStatus", "HH4CLEAN02"));
            }
            finally { Sql("DELETE FROM ihmclblacklistfinaltagdetails WHERE TagID = 'HH4BLACK02'"); }
        }

        [Fact]
        public async Task GetBOLoginStatus_reads_the_user_row()
        {
            AddUser("hh4bo", "pw", Guid.NewGuid().ToString(), login: 1);
            try
            {
                Assert.Equal("1", await Ok("/api/GetBOLoginStatus", "hh4bo"));
                // An unknown user gets 404, not an empty body.
                Assert.Equal(404, (await service.Post("/api/GetBOLoginStatus", "hh4nobody")).Status);
            }
            finally { RemoveUsers(); }
        }

        [Fact]
        public async Task ValidateUser_accepts_the_stored_password()
        {
            AddUser("hh4good", "s3cret", Guid.NewGuid().ToString());
            try
            {
                string id = Sql("SELECT UserInfoID FROM muserinfo WHERE UserID = 'hh4good'").ToString();
                Assert.Contains("\"userinfoid\":" + id + ",\"msg\":\"Success\"", await Ok("/api/ValidateUser", "{\"name\":\"hh4good\",\"password\":\"s3cret\"}", "application/json"));
            }
            finally { RemoveUsers(); }
        }

        /// <summary>
        /// Each row breaks one rule; the ST-2 row is also locked but expects "User has Suspended",
        /// so suspension is checked before the lock; every refusal still answers 200 or 202 with
        /// userinfoid -1.
        /// </summary>
        [Theory]
        [InlineData("wrong", "guid", 0, 0, 1, 1, "Username and Password are not match !")]
        [InlineData("s3cret", "not-a-guid", 0, 0, 1, 1, "Username and Password are not match !")]
        [InlineData("s3cret", "guid", 2, 1, 1, 1, "User has Suspended")]
        [InlineData("s3cret", "guid", 0, 1, 1, 1, "User has locked.")]
        [InlineData("s3cret", "guid", 0, 0, 0, 1, "User is not active.")]
        [InlineData("s3cret", "guid", 0, 0, 1, 0, "Invalid Username !")]
        public async Task ValidateUser_login_and_lock_checks(string sent, string key, int st, int locked, int active, int approved, string msg)
        {
            // The literal "guid" becomes a fresh GUID key, and any other text is stored as the key
            // itself; the "not-a-guid" row expects the same mismatch message as a wrong password.
            AddUser("hh4rule", "s3cret", key == "guid" ? Guid.NewGuid().ToString() : key, st, locked, active, approved);
            try
            {
                string text = await Ok("/api/ValidateUser", "{\"name\":\"hh4rule\",\"password\":\"" + sent + "\"}", "application/json");
                Assert.Contains("\"userinfoid\":-1,\"msg\":\"" + msg + "\"", text);
            }
            finally { RemoveUsers(); }
        }

        /// <summary>
        /// Notes the highest LaneTransactionNumber first, then counts only rows above it that are
        /// manual and dated today, so rows left by earlier work do not count; cleanup deletes only
        /// new manual rows with a null ProjectID, so rows with a ProjectID are never touched here.
        /// </summary>
        private static async Task<(string Answer, long NewRows, string Values)> RecordsOneManualRow(Func<Task<string>> call, string columns)
        {
            long max = Convert.ToInt64(Sql("SELECT IFNULL(MAX(LaneTransactionNumber), 0) FROM lanetransactions"));
            string answer = await call();
            string after = " FROM lanetransactions WHERE LaneTransactionNumber > @p0 AND IsManual = 1 AND TDateTime >= CURDATE()";
            long rows = Convert.ToInt64(Sql("SELECT COUNT(*)" + after, max));
            string values = Convert.ToString(Sql("SELECT CONCAT_WS(',', " + columns + ")" + after, max));
            Sql("DELETE FROM lanetransactions WHERE LaneTransactionNumber > @p0 AND IsManual = 1 AND ProjectID IS NULL", max);
            return (answer, rows, values);
        }

        [Fact]
        public async Task GetHHTransaction_records_a_row_with_its_values()
        {
            // TagID must land in CardID and TagClassID in ClassID; the other JSON fields go to
            // columns of the same name, and the answer is "done".
            var (answer, rows, values) = await RecordsOneManualRow(() => Ok("/api/GetHHTransaction", "{\"PlazaLaneTransactionNumber\":9001,\"OperationCollectionNumber\":12,\"ReceiptNumber\":3301,\"TagID\":\"HH4TAG30\",\"TagClassID\":4,\"LaneID\":5,\"LaneDirectionID\":1}", "application/json"),
                "PlazaLaneTransactionNumber, OperationCollectionNumber, ReceiptNumber, CardID, ClassID, LaneID, LaneDirectionID");
            Assert.Equal("done", answer);
            Assert.Equal(1, rows);
            Assert.Equal("9001,12,3301,HH4TAG30,4,5,1", values);
        }

        [Fact]
        public async Task CashTransaction_records_a_row_with_its_values()
        {
            // An empty transactionnumber comes back as "1" in the answer, and the fare 85 is read
            // back as 85.00.
            var (answer, rows, values) = await RecordsOneManualRow(() => Ok("/api/CashTransaction", "{\"laneid\":\"5\",\"classid\":\"4\",\"mop\":\"1\",\"platenumber\":\"HH4PL31\",\"fare\":\"85\",\"receiptnumber\":\"3302\",\"transactionnumber\":\"\",\"userinfoid\":\"1\"}", "application/json"),
                "LaneID, ClassID, MOP, VehicleNumber, ReceiptNumber, Fare");
            Assert.Contains("\"transactionnumber\":\"1\"", answer);
            Assert.Equal(1, rows);
            Assert.Equal("5,4,1,HH4PL31,3302,85.00", values);
        }

        [Fact]
        public async Task CashTransaction_refuses_a_body_it_cannot_read_or_save()
        {
            // Both truncated JSON and a non-numeric laneid give 400.
            Assert.Equal(400, (await service.Post("/api/CashTransaction", "{\"laneid\":\"5\",", "application/json")).Status);
            Assert.Equal(400, (await service.Post("/api/CashTransaction", "{\"laneid\":\"five\",\"classid\":\"4\",\"mop\":\"1\",\"platenumber\":\"HH4PL32\",\"fare\":\"85\",\"receiptnumber\":\"3303\"}", "application/json")).Status);
        }

        [Fact]
        public async Task CheckTransactionLimit_answers_0_or_1_and_0_for_a_bad_body()
        {
            // A three-part comma body answers 0 or 1 depending on existing data; a body split by
            // spaces, or one with only two parts, answers "0" instead of an error.
            Assert.Contains(await Ok("/api/CheckTransactionLimit", "5,44,4432"), new[] { "0", "1" });
            Assert.Equal("0", await Ok("/api/CheckTransactionLimit", "5 44 4432"));
            Assert.Equal("0", await Ok("/api/CheckTransactionLimit", "5,44"));
        }

        [Fact]
        public async Task Manual_limit_percentage_and_first_call_of_the_day()
        {
            // These statics persist across requests, so they are put back in finally for later
            // tests.
            var saved = (VbSql.PreviousTotalManualTranx, VbSql.DailyManualTranxLimit, VbSql.CountCheckDt);
            string limit = Sql("SELECT DefaultValue1 FROM msettings WHERE SettingName = 'DailyManualTranxLimit'").ToString();
            string rows = "INSERT INTO lanetransactions (ProjectID, PlazaID, LaneID, TDateTime, IsManual) VALUES ";
            // Eight manual rows at noon yesterday; today two manual rows count, while the
            // non-manual row and the row for plaza 4499 are extra and must not count.
            Sql(rows + string.Join(",", Enumerable.Repeat("(44, 4433, 5, CURDATE() - INTERVAL 1 DAY + INTERVAL 12 HOUR, 1)", 8)));
            Sql(rows + "(44, 4433, 5, NOW(), 1), (44, 4433, 5, NOW(), 1), (44, 4433, 5, NOW(), 0), (44, 4499, 5, NOW(), 1)");
            try
            {
                long prev, today;
                using (var c = new MySqlConnection(Config.ServerConString))
                {
                    c.Open();
                    using var r = new MySqlCommand("CALL USP_GetManualTranxCount('5', '44', '4433', '0')", c).ExecuteReader();
                    r.Read();
                    (prev, today) = (Convert.ToInt64(r["TotalTranPrevious"]), Convert.ToInt64(r["TotalTranToday"]));
                }
                // Other rows may already exist, so only lower bounds are checked, and the
                // procedure's own totals drive the percentage.
                Assert.True(prev >= 8 && today >= 2);
                // Today's count as a percentage of yesterday's, rounded to two places; with 2 and
                // 8 it gives 25.00.
                double per = Math.Round((double)today / prev * 100, 2);
                async Task<string> Check(double l)
                {
                    Sql("UPDATE msettings SET DefaultValue1 = @p0 WHERE SettingName = 'DailyManualTranxLimit'", l.ToString(CultureInfo.InvariantCulture));
                    return await Ok("/api/CheckTransactionLimit", "5,44,4433");
                }
                // Moving CountCheckDt back a day forces the first-call-of-the-day path, which
                // reloads the previous total and stamps today's date.
                VbSql.CountCheckDt = DateTime.Now.AddDays(-1);
                // A limit equal to the percentage answers "1", and a limit 0.01 higher answers
                // "0", so "1" means the limit has been reached.
                Assert.Equal("1", await Check(per));
                Assert.Equal(DateTime.Now.Date, VbSql.CountCheckDt); // Operation "1" went once, today
                Assert.Equal(prev, VbSql.PreviousTotalManualTranx);
                Assert.Equal("0", await Check(per + 0.01));
                Assert.Equal(DateTime.Now.Date, VbSql.CountCheckDt);
                Assert.Equal("0", await Check(0)); // a zero limit keeps the last one
                // Compared to six decimal places, since the value passes through text in
                // msettings.
                Assert.Equal(per + 0.01, VbSql.DailyManualTranxLimit, 6);
            }
            finally
            {
                // Removes the rows of both plazas, including those with a ProjectID that
                // RecordsOneManualRow would leave behind.
                Sql("DELETE FROM lanetransactions WHERE ProjectID = 44 AND PlazaID IN (4433, 4499)");
                Sql("UPDATE msettings SET DefaultValue1 = @p0 WHERE SettingName = 'DailyManualTranxLimit'", limit);
                (VbSql.PreviousTotalManualTranx, VbSql.DailyManualTranxLimit, VbSql.CountCheckDt) = saved;
            }
        }

        [Fact]
        public async Task GetParkingPass_finds_the_last_row_by_plate_or_card()
        {
            Sql("INSERT INTO lanetransactions (LaneID, LaneDirectionID, TDateTime, CardID, VehicleNumber, ATTRIBUTE_14) VALUES (3, 1, NOW() - INTERVAL 1 HOUR, 'HH4CARD33', 'HH4PL33', 'P1')");
            try
            {
                string id = Sql("SELECT LaneTransactionNumber FROM lanetransactions WHERE CardID = 'HH4CARD33'").ToString();
                // "1,plate" searches by vehicle number regardless of case, and "0,card" by card
                // id; both return the same row as id, card, plate, direction, ATTRIBUTE_14 and a
                // trailing 0.
                Assert.Equal(id + ",HH4CARD33,HH4PL33,1,P1,0", await Ok("/api/GetParkingPass", "1,hh4pl33"));
                Assert.Equal(id + ",HH4CARD33,HH4PL33,1,P1,0", await Ok("/api/GetParkingPass", "0,HH4CARD33"));
                // A body with no comma is refused with 400.
                Assert.Equal(400, (await service.Post("/api/GetParkingPass", "HH4CARD33")).Status);
            }
            finally { Sql("DELETE FROM lanetransactions WHERE CardID = 'HH4CARD33'"); }
        }

        [Fact]
        public async Task Check24hrTransaction_tells_within_from_past_24_hours()
        {
            Sql("INSERT INTO lanetransactions (TDateTime, CardID) VALUES (NOW() - INTERVAL 1 HOUR, 'HH4CARD35'), (NOW() - INTERVAL 30 HOUR, 'HH4CARD36')");
            try
            {
                // A passage one hour old answers "1", and one 30 hours old answers "0"; a card
                // with no rows gets 400 with body "0".
                Assert.Equal("1", await Ok("/api/Check24hrTransaction", "HH4CARD35"));
                Assert.Equal("0", await Ok("/api/Check24hrTransaction", "HH4CARD36"));
                Assert.Equal((400, "0"), await service.Post("/api/Check24hrTransaction", "HH4"));
            }
            finally { Sql("DELETE FROM lanetransactions WHERE CardID IN ('HH4CARD35', 'HH4CARD36')"); }
        }
    }
}
