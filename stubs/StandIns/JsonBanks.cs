// Stand-in for the IDFC (with its token endpoint), IDBI and Kotak UPI banks: not the real service.
// Written from the callers in src/ValleBex (Controllers/IDFCUPI.cs, UPI/IDBIUPI.cs, UPI/KotakUPI.cs): the same
// bodies and ciphers, keyed by the settings IdfcSecretKey, IdfcMcHmac, KeyIv and KeyIvYesAven of the
// appsettings.json in the working folder (else the copies below). Every order stays pending until
// POST /<bank>/mark-paid (body: order id) marks it paid; that answers the callback body the bank would post.
// The IDFC token's client assertion must name the client (iss, sub) and this token endpoint's URL (aud).
// Routes: /idfc/token, /idfc/qr, /idfc/upi (MerchantCheckTxnStatus, MerchantRefund), /idfc/refunds/{order},
// /idbi/qr, /idbi/status, /idbi/qr/{paymentId}.png, /kotak/qr, /kotak/status.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using QRCoder;

namespace StandIns
{
    public static class JsonBanks
    {
        class Order
        {
            public string Bank, Id, BankTxn, Rrn, Payee, Note, Mid, User, AppKey, Intent, KeyIv;
            public decimal Amount, TollFee, PenFee;
            public bool Paid;
            public DateTimeOffset Created = DateTimeOffset.Now;
            public JsonArray Refunds = new JsonArray();
        }

        static readonly ConcurrentDictionary<string, Order> orders = new();
        static readonly ConcurrentDictionary<string, (string Client, string Scope, DateTime Expires)> tokens = new();
        static IConfiguration cfg;

        static string Setting(string name, string copy) => string.IsNullOrWhiteSpace(cfg?[name]) ? copy : cfg[name];
        static byte[] IdfcKey => Convert.FromHexString(Setting("IdfcSecretKey", "e5301533b93c52cbe7c7f7b806a31d9fd98dc850bf8c430f1aa8f6e37a25311f").Trim());
        static string[] McHmac => Setting("IdfcMcHmac", "vallebex-test-credential|vallebex-test-hmac").Split('|');
        static string[] KeyIvs => new[] { Setting("KeyIv", "d/e9KjY4AQuCUHYS4rJLiFADkA+pQY3eGV/wHwOZghI=|s1be1yjN+81MAbZW"),
                                          Setting("KeyIvYesAven", "S597oesVgO2gSF0y5XjJhZ545DCH1EF0MJLJOs/OERM=|embwo1jGKZMpXiQL") };

        public static void Map(WebApplication app)
        {
            cfg = app.Configuration;

            // IDFC token endpoint: a bearer token for a client-assertion JWT (RFC 7523) naming the client it is sent for.
            app.MapPost("/idfc/token", async (HttpRequest r) =>
            {
                var f = await r.ReadFormAsync();
                string client = f["client_id"], error = null;
                JsonNode jwt = null, head = null;
                var parts = ((string)f["client_assertion"] ?? "").Split('.');
                try { head = JsonNode.Parse(B64Url(parts[0])); jwt = JsonNode.Parse(B64Url(parts[1])); } catch { }
                // The signature part of the assertion is only checked for being non-empty and is
                // never verified against a key, unlike RFC 7523, under which the server rejects a
                // JWT whose signature is invalid.
                if (f["grant_type"] != "client_credentials" || f["client_assertion_type"] != "urn:ietf:params:oauth:client-assertion-type:jwt-bearer") error = "unsupported grant or assertion type";
                else if (jwt == null || parts.Length != 3 || parts[2].Length == 0 || S(head, "alg") != "RS256") error = "client_assertion is not a signed JWT";
                else if (string.IsNullOrEmpty(client) || S(jwt, "iss") != client || S(jwt, "sub") != client) error = "iss/sub do not name client_id";
                else if (S(jwt, "aud") != r.Scheme + "://" + r.Host + r.Path) error = "aud is not this token endpoint";
                else if (!long.TryParse(S(jwt, "exp"), out long exp) || DateTimeOffset.FromUnixTimeSeconds(exp) < DateTimeOffset.UtcNow) error = "client_assertion expired";
                if (error != null) return Results.Json(new JsonObject { ["error"] = "invalid_client", ["error_description"] = error }, statusCode: 401);
                string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                tokens[token] = (client, (string)f["scope"], DateTime.UtcNow.AddMinutes(5));
                return Text(new JsonObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 300, ["scope"] = (string)f["scope"] });
            });

            // IDFC dynamic QR: body Base64(IV || AES-CBC(QrRequest)) with IdfcSecretKey, answered the same way.
            app.MapPost("/idfc/qr", async (HttpRequest r) =>
            {
                if (Unauthorized(r, "acquirer-merchant-fetch-dynamic-qr") is IResult denied) return denied;
                var q = JsonNode.Parse(CbcDecrypt(await Body(r)));
                string reqId = S(q["header"], "reqId"), id = S(q, "qrRefId"), vpa = S(q, "virPayAddr");
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(vpa) || !Dec(S(q["amount"], "value"), out decimal amt) || amt <= 0)
                    return Results.Text(CbcEncrypt(new JsonObject { ["status"] = 400, ["message"] = "FAILURE", ["error"] = "qrRefId, virPayAddr and a positive amount are required", ["reqId"] = reqId }));
                var o = orders.GetOrAdd("idfc:" + id, _ => new Order { Bank = "idfc", Id = id, BankTxn = "IDFB" + Digits(20), Rrn = Digits(12), Payee = vpa, Note = S(q, "qrNote"), Amount = amt });
                o.Intent = $"upi://pay?pa={Uri.EscapeDataString(vpa)}&am={o.Amount:0.00}&tr={Uri.EscapeDataString(o.BankTxn)}&tn={Uri.EscapeDataString(o.Note ?? "")}&cu=INR";
                return Results.Text(CbcEncrypt(new JsonObject { ["status"] = 200, ["message"] = "SUCCESS", ["timestamp"] = Now, ["reqId"] = reqId,
                    ["qrImage"] = Convert.ToBase64String(Png(o.Intent)), ["qrData"] = o.Intent, ["qrTxnId"] = o.BankTxn, ["qrRefId"] = id }));
            });

            // IDFC merchant UPI services: MerchantCheckTxnStatus and MerchantRefund, encrypted like the QR.
            app.MapPost("/idfc/upi", async (HttpRequest r) =>
            {
                if (Unauthorized(r, "merchant-upi-services-fin") is IResult denied) return denied;
                var q = JsonNode.Parse(CbcDecrypt(await Body(r)));
                string op = S(q, "OperationName"), org = S(q, "OrgTxnId");
                var a = new JsonObject { ["OperationName"] = op, ["TxnId"] = S(q, "TxnId"), ["TimeStamp"] = Now };
                var o = orders.Values.FirstOrDefault(x => x.Bank == "idfc" && !string.IsNullOrEmpty(org) && (x.Id == org || x.BankTxn == org));
                if (S(q, "MerchantCredential") != McHmac[0] || S(q, "HMAC") != McHmac.ElementAtOrDefault(1)) Code(a, "401", "Invalid merchant credential");
                else if (o == null) Code(a, "111", "Original transaction not found");
                else if (op == "MerchantCheckTxnStatus")
                {
                    Code(a, "000", o.Paid ? "Transaction successful" : "Transaction pending");
                    a["OrgTxnType"] = "PAY"; a["OrgTxnId"] = o.BankTxn; a["OrgTxnRefId"] = o.Id; a["OrgCustRefId"] = o.Rrn;
                    a["OrgTxnPayeeAddr"] = o.Payee; a["OrgTxnAmount"] = o.Amount.ToString("0.00", CultureInfo.InvariantCulture); a["OrgTxnRemarks"] = o.Note;
                    a["OrgTxnStatus"] = o.Paid ? "SUCCESS" : "PENDING"; a["OrgResCode"] = o.Paid ? "000" : "01"; a["OrgResDesc"] = S(a, "ResDesc");
                    a["OrgTxnTimeStamp"] = o.Created.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
                }
                else if (op == "MerchantRefund")
                {
                    decimal refunded = o.Refunds.Sum(x => decimal.Parse(S(x, "Amount"), CultureInfo.InvariantCulture));
                    if (!o.Paid) Code(a, "112", "Original transaction is not successful");
                    else if (!Dec(S(q, "Amount"), out decimal amt) || amt <= 0 || amt > o.Amount - refunded) Code(a, "113", "Refund amount exceeds what is left to refund");
                    else
                    {
                        Code(a, "000", "Refund successful");
                        a["TxnRefId"] = "IDFR" + Digits(20); a["CustRefId"] = Digits(12);
                        o.Refunds.Add(new JsonObject { ["TxnId"] = S(a, "TxnId"), ["TxnRefId"] = S(a, "TxnRefId"), ["CustRefId"] = S(a, "CustRefId"),
                            ["Amount"] = amt.ToString("0.00", CultureInfo.InvariantCulture), ["Remarks"] = S(q, "Remarks"), ["TimeStamp"] = Now });
                    }
                }
                else Code(a, "400", "Unknown OperationName");
                a["HMAC"] = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(McHmac.Last()), Encoding.UTF8.GetBytes(S(a, "TxnId") + "|" + S(a, "ResCode"))));
                return Results.Text(CbcEncrypt(a));
            });
            app.MapGet("/idfc/refunds/{id}", (string id) => orders.TryGetValue("idfc:" + id, out var o) ? Text(o.Refunds) : Results.NotFound());
            app.MapPost("/idfc/mark-paid", async (HttpRequest r) => MarkPaid("idfc", await Body(r), o => Text(new JsonObject
            {
                ["OperationName"] = "MerchantStatusUpdate", ["HMAC"] = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(McHmac.Last()), Encoding.UTF8.GetBytes(o.BankTxn + "|000"))),
                ["TimeStamp"] = Now, ["TxnId"] = o.BankTxn, ["PayerRespCode"] = "00", ["PayerRespDesc"] = "Approved", ["TxnType"] = "PAY",
                ["OrgTxnId"] = o.BankTxn, ["OrgCustRefId"] = o.Rrn, ["OrgTxnRefId"] = o.Id, ["OrgTxnTimeStamp"] = o.Created.ToString("yyyy-MM-dd'T'HH:mm:sszzz"),
                ["PayerVirAddr"] = "payer@upi", ["PayeeVirAddr"] = o.Payee, ["StatusUpdateRetryCount"] = "0",
                ["Amount"] = o.Amount.ToString("0.00", CultureInfo.InvariantCulture), ["Remarks"] = o.Note, ["ResCode"] = "000", ["ResDesc"] = "SUCCESS"
            })));

            // IDBI: {mid, custRef, req: hex(AES-GCM(json) || tag)} with KeyIv (or KeyIvYesAven), answered as {mid, custRef, response}.
            app.MapPost("/idbi/qr", async (HttpRequest r) =>
            {
                var (env, q, keyIv) = GcmOpen(await Body(r));
                if (q == null) return Results.BadRequest(new JsonObject { ["message"] = "request cannot be decrypted" });
                string id = S(q, "custRef"), mid = S(q, "mid");
                Dec(S(q, "tollFee"), out decimal toll); Dec(S(q, "penFee"), out decimal pen);
                if (string.IsNullOrEmpty(id) || id != S(env, "custRef") || mid != S(env, "mid") || !Dec(S(q, "amt"), out decimal amt) || amt <= 0)
                    return GcmSeal(env, new JsonObject { ["status"] = "FAILURE", ["message"] = "mid, custRef and a positive amt are required", ["custRef"] = id }, keyIv);
                var o = orders.GetOrAdd("idbi:" + id, _ => new Order { Bank = "idbi", Id = id, Mid = mid, BankTxn = "IDBP" + Digits(16), Rrn = Digits(12), Amount = amt, TollFee = toll, PenFee = pen, Note = S(q, "mName") });
                o.KeyIv = keyIv;
                o.Intent = $"upi://pay?pa={Uri.EscapeDataString(mid.ToLowerInvariant())}@idbi&pn={Uri.EscapeDataString(o.Note ?? "")}&tr={o.BankTxn}&am={o.Amount:0.00}&cu=INR";
                return GcmSeal(env, new JsonObject
                {
                    ["qr"] = o.Intent, ["vehClass"] = S(q, "mvc"), ["mid"] = mid, ["tollFee"] = toll, ["penFee"] = pen, ["totalFee"] = o.Amount,
                    ["paymentUrl"] = o.Intent, ["bankrefID"] = o.Rrn, ["message"] = "QR generated", ["txnDateTime"] = Now,
                    ["token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)), ["plazaId"] = S(q, "plazaId"), ["vehNo"] = S(q, "vehNo"), ["paymentId"] = o.BankTxn,
                    ["qrPath"] = $"{r.Scheme}://{r.Host}/idbi/qr/{o.BankTxn}.png", ["custRef"] = id, ["mName"] = o.Note, ["qrIntent"] = o.Intent, ["payStatus"] = "PENDING", ["status"] = "SUCCESS"
                }, keyIv);
            });
            app.MapGet("/idbi/qr/{file}", (string file) =>
            {
                var o = orders.Values.FirstOrDefault(x => x.Bank == "idbi" && x.BankTxn + ".png" == file);
                return o == null ? Results.NotFound() : Results.File(Png(o.Intent), "image/png");
            });
            app.MapPost("/idbi/status", async (HttpRequest r) =>
            {
                var (env, q, keyIv) = GcmOpen(await Body(r));
                if (q == null) return Results.BadRequest(new JsonObject { ["message"] = "request cannot be decrypted" });
                orders.TryGetValue("idbi:" + S(q, "custRef"), out var o);
                if (o == null || o.Mid != S(q, "mid") || (!string.IsNullOrEmpty(S(q, "paymentId")) && S(q, "paymentId") != o.BankTxn))
                    return GcmSeal(env, new JsonObject { ["custRef"] = S(q, "custRef"), ["respCode"] = "00404", ["respMessage"] = "Transaction not found", ["payStatus"] = "NOT FOUND" }, keyIv);
                return GcmSeal(env, IdbiStatus(o), keyIv);
            });
            app.MapPost("/idbi/mark-paid", async (HttpRequest r) => MarkPaid("idbi", await Body(r), o => GcmSeal(new JsonObject { ["mid"] = o.Mid, ["custRef"] = o.Id }, IdbiStatus(o), o.KeyIv)));

            // Kotak: plain JSON; the QR request carries username/appKey, which the status request must repeat.
            app.MapPost("/kotak/qr", async (HttpRequest r) =>
            {
                var q = JsonNode.Parse(await Body(r));
                string id = S(q, "externalRefNumber"), user = S(q, "username"), appKey = S(q, "appKey");
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(appKey) || !Dec(S(q, "amount"), out decimal amt) || amt <= 0)
                    return Text(new JsonObject { ["success"] = false, ["errorCode"] = "INVALID_REQUEST", ["errorMessage"] = "username, appKey, externalRefNumber and a positive amount are required" });
                var o = orders.GetOrAdd("kotak:" + id, _ => new Order { Bank = "kotak", Id = id, BankTxn = "KTK" + Digits(16), Amount = amt, User = user, AppKey = appKey, Note = S(q, "deviceSerial") });
                o.Intent = $"upi://pay?pa=merchant@kotak&tr={o.BankTxn}&am={o.Amount:0.00}&cu=INR&tn={Uri.EscapeDataString(id)}";
                var a = KotakTxn(o); a["qrCode"] = o.Intent; a["qrCodeUri"] = $"data:image/png;base64,{Convert.ToBase64String(Png(o.Intent))}";
                return Text(a);
            });
            app.MapPost("/kotak/status", async (HttpRequest r) =>
            {
                var q = JsonNode.Parse(await Body(r));
                string txn = S(q, "txnId");
                var o = orders.Values.FirstOrDefault(x => x.Bank == "kotak" && !string.IsNullOrEmpty(txn) && (x.BankTxn == txn || x.Id == txn));
                if (o == null || o.User != S(q, "username") || o.AppKey != S(q, "appKey"))
                    return Text(new JsonObject { ["success"] = false, ["errorCode"] = "EZETAP_0000078", ["errorMessage"] = o == null ? "Transaction not found" : "Invalid username or appKey" });
                return Text(KotakTxn(o));
            });
            app.MapPost("/kotak/mark-paid", async (HttpRequest r) => MarkPaid("kotak", await Body(r), o => Text(KotakTxn(o))));
        }

        static JsonObject IdbiStatus(Order o) => new JsonObject
        {
            ["mid"] = o.Mid, ["custRef"] = o.Id, ["paymentId"] = o.BankTxn, ["bankRefId"] = o.Rrn, ["txnDateTime"] = Now,
            ["payStatus"] = o.Paid ? "SUCCESS" : "PENDING", ["tollFee"] = o.TollFee, ["penFee"] = o.PenFee, ["totalFee"] = o.Amount,
            ["respCode"] = o.Paid ? "00000" : "00001", ["respMessage"] = o.Paid ? "Transaction Successful" : "Transaction Pending"
        };

        static JsonObject KotakTxn(Order o) => new JsonObject
        {
            ["success"] = true, ["username"] = o.User, ["txnId"] = o.BankTxn, ["externalRefNumber"] = o.Id, ["amount"] = o.Amount, ["amountOriginal"] = o.Amount,
            ["currencyCode"] = "INR", ["paymentMode"] = "UPI", ["txnType"] = "REMOTE_PAY", ["deviceSerial"] = o.Note, ["createdTime"] = o.Created.ToUnixTimeMilliseconds(),
            ["status"] = o.Paid ? "AUTHORIZED" : "PENDING", ["settlementStatus"] = o.Paid ? "SETTLED" : "PENDING", ["states"] = new JsonArray(o.Paid ? "AUTHORIZED" : "PENDING")
        };

        static IResult MarkPaid(string bank, string id, Func<Order, IResult> callback)
        {
            if (!orders.TryGetValue(bank + ":" + id.Trim(), out var o)) return Results.NotFound(new JsonObject { ["message"] = "unknown order " + id });
            o.Paid = true;
            return callback(o);
        }

        static IResult Unauthorized(HttpRequest r, string scope)
        {
            string auth = r.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth[7..], out var t) || t.Expires < DateTime.UtcNow) return Results.Json(new JsonObject { ["error"] = "invalid_token" }, statusCode: 401);
            if (r.Headers["Scope"] != scope || !(t.Scope ?? "").Split(' ').Contains(scope)) return Results.Json(new JsonObject { ["error"] = "insufficient_scope" }, statusCode: 403);
            return null;
        }

        static string CbcEncrypt(JsonNode json)
        {
            using var aes = Aes.Create();
            aes.Key = IdfcKey;
            byte[] iv = RandomNumberGenerator.GetBytes(16);
            return Convert.ToBase64String(iv.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes(json.ToJsonString(Plain)), iv)).ToArray());
        }

        static string CbcDecrypt(string base64)
        {
            byte[] p = Convert.FromBase64String(base64.Trim());
            using var aes = Aes.Create();
            aes.Key = IdfcKey;
            return Encoding.UTF8.GetString(aes.DecryptCbc(p[16..], p[..16]));
        }

        // Opens an IDBI envelope with whichever of the two key settings authenticates it.
        static (JsonNode Env, JsonNode Inner, string KeyIv) GcmOpen(string body)
        {
            JsonNode env = null;
            try { env = JsonNode.Parse(body); } catch { }
            foreach (string keyIv in KeyIvs)
                try
                {
                    var (key, iv) = (Convert.FromBase64String(keyIv.Split('|')[0].Trim()), Convert.FromBase64String(keyIv.Split('|')[1].Trim()));
                    byte[] data = Convert.FromHexString(S(env, "req")), plain = new byte[data.Length - 16];
                    using var gcm = new AesGcm(key, 16);
                    gcm.Decrypt(iv, data[..^16], data[^16..], plain);
                    return (env, JsonNode.Parse(plain), keyIv);
                }
                catch { }
            return (env, null, null);
        }

        static IResult GcmSeal(JsonNode env, JsonNode answer, string keyIv)
        {
            var (key, iv) = (Convert.FromBase64String(keyIv.Split('|')[0].Trim()), Convert.FromBase64String(keyIv.Split('|')[1].Trim()));
            byte[] plain = Encoding.UTF8.GetBytes(answer.ToJsonString(Plain)), cipher = new byte[plain.Length], tag = new byte[16];
            using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(iv, plain, cipher, tag);
            return Text(new JsonObject { ["mid"] = S(env, "mid"), ["custRef"] = S(env, "custRef"), ["response"] = Convert.ToHexStringLower(cipher.Concat(tag).ToArray()) });
        }

        static byte[] Png(string text)
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            return new PngByteQRCode(data).GetGraphic(4);
        }

        static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static IResult Text(JsonNode json) => Results.Text(json.ToJsonString(Plain), "application/json");
        static void Code(JsonObject a, string code, string desc) { a["ResCode"] = code; a["ResDesc"] = desc; }
        static string S(JsonNode n, string key) => n is JsonObject o && o[key] is JsonNode v ? v.ToString() : null;
        static bool Dec(string s, out decimal d) => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
        static string Digits(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
        static string Now => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");
        static string B64Url(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '=')));
        static async Task<string> Body(HttpRequest r) => await new StreamReader(r.Body).ReadToEndAsync();
    }
}
