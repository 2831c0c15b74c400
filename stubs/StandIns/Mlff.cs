// Stand-in for the MLFF server (free-flow lane tag passages, status updates, rear plates): not the real service.
using System.Globalization;
using System.Text.Json;

namespace StandIns
{
    /// <summary>
    /// POST /mlff/passages: holds the passages a run or test posts (MLFFTagDetails fields, one object or a list;
    /// TRANS_ID and LANE_ID needed, PASSAGE_TIME "yyyy-MM-dd HH:mm:ss" defaults to now).
    /// POST /mlff/tags (MLFFApi) {"start_time","end_time"[,"token"]}: the passages with start_time &lt;= PASSAGE_TIME &lt; end_time, oldest first.
    /// POST /mlff/status (MLFFStatusApi) {"PLATE","TAG","PASSAGE_TIME","STATUS"}: recorded, GET /mlff/status lists them.
    /// POST /mlff/qual (MLFFQualApi) with a lane in the body ("L01", or its number "1"): the latest rear plate of that lane, as text.
    /// </summary>
    public static class Mlff
    {
        public class Passage
        {
            public string TRANS_ID { get; set; }
            public string LANE_ID { get; set; }
            public string PLAZA_NAME { get; set; }
            public string RE_VEH_PLATE { get; set; }
            public string PASSAGE_TIME { get; set; }
            public string VEH_IMG_OCR { get; set; }
            public string PLATE_IMG_OCR { get; set; }
            public string MODE { get; set; }
            public string BLACKLIST { get; set; }
            public string TAGID { get; set; }
            public string TID { get; set; }
            public string TAG_CLASS { get; set; }
        }

        static readonly List<Passage> passages = new List<Passage>();
        static readonly List<Dictionary<string, string>> updates = new List<Dictionary<string, string>>();
        static readonly JsonSerializerOptions plain = new JsonSerializerOptions(); // keeps the field names as the caller spells them

        static bool Time(string s, out DateTime t) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t);

        static DateTime At(Passage p) { Time(p.PASSAGE_TIME, out DateTime t); return t; }

        static bool SameLane(string id, string lane) => id == lane
            || (int.TryParse(lane, out int n) && int.TryParse(string.Concat(id.SkipWhile(c => !char.IsDigit(c))), out int m) && n == m);

        static async Task<T> Read<T>(HttpRequest req)
        {
            try { return JsonSerializer.Deserialize<T>(await new StreamReader(req.Body).ReadToEndAsync(), plain); }
            catch (JsonException) { return default; }
        }

        public static void Map(WebApplication app)
        {
            app.MapPost("/mlff/passages", async (HttpRequest req) =>
            {
                string body = await new StreamReader(req.Body).ReadToEndAsync();
                List<Passage> list;
                try { list = body.TrimStart().StartsWith("[") ? JsonSerializer.Deserialize<List<Passage>>(body, plain) : new List<Passage> { JsonSerializer.Deserialize<Passage>(body, plain) }; }
                catch (JsonException e) { return Results.BadRequest(e.Message); }
                foreach (var p in list)
                {
                    if (string.IsNullOrEmpty(p?.TRANS_ID) || string.IsNullOrEmpty(p.LANE_ID)) return Results.BadRequest("TRANS_ID and LANE_ID are needed");
                    p.PASSAGE_TIME ??= DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    if (!Time(p.PASSAGE_TIME, out _)) return Results.BadRequest("PASSAGE_TIME unreadable: " + p.PASSAGE_TIME);
                }
                lock (passages) passages.AddRange(list);
                return Results.Json(list, plain);
            });

            app.MapPost("/mlff/tags", async (HttpRequest req) =>
            {
                var q = await Read<Dictionary<string, string>>(req);
                if (q == null || !q.TryGetValue("start_time", out string s) || !q.TryGetValue("end_time", out string e) || !Time(s, out DateTime from) || !Time(e, out DateTime to))
                    return Results.Json(new { success = "false", msg = "start_time and end_time are needed", num_items = "0", data = new Passage[0] }, plain, statusCode: 400);
                List<Passage> found;
                lock (passages) found = passages.Where(p => At(p) >= from && At(p) < to).OrderBy(At).ToList();
                return Results.Json(new { success = "true", msg = found.Count + " passages from " + s + " to " + e, num_items = found.Count.ToString(), data = found }, plain);
            });

            app.MapPost("/mlff/status", async (HttpRequest req) =>
            {
                var u = await Read<Dictionary<string, string>>(req);
                if (u == null || (string.IsNullOrEmpty(u.GetValueOrDefault("PLATE")) && string.IsNullOrEmpty(u.GetValueOrDefault("TAG"))))
                    return Results.Json(new { success = "false", msg = "PLATE or TAG is needed" }, plain, statusCode: 400);
                u["RECEIVED"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                lock (updates) updates.Add(u);
                return Results.Json(new { success = "true", msg = "status " + u.GetValueOrDefault("STATUS") + " recorded for " + u.GetValueOrDefault("PLATE") + "/" + u.GetValueOrDefault("TAG") }, plain);
            });
            app.MapGet("/mlff/status", () => { lock (updates) return Results.Json(updates.ToList(), plain); });

            app.MapPost("/mlff/qual", async (HttpRequest req) =>
            {
                string lane = (await new StreamReader(req.Body).ReadToEndAsync()).Trim().Trim('"');
                Passage last;
                lock (passages) last = passages.Where(p => SameLane(p.LANE_ID, lane) && !string.IsNullOrEmpty(p.RE_VEH_PLATE)).OrderBy(At).LastOrDefault();
                return Results.Text(last?.RE_VEH_PLATE ?? "");
            });
        }
    }
}
