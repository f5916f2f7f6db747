// A stand-in for the Cappy server: accounts, bearer tokens, uploads and the latest release, all in
// memory, on 127.0.0.1 only. Every account is free; only SetPlan, called in-process, makes one pro.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CappyServer {
    /// <summary>
    /// Answers a JSON HTTP API through one HttpListener. Start runs Loop, which hands each request
    /// to its own task. Answer reads the whole body, then runs Route under the single gate lock,
    /// the same lock SetPlan and SetRelease take, so the users, tokens and images dictionaries
    /// change one call at a time. A thrown Fail becomes its status with error and message, and any
    /// other exception becomes 500. When Route returns a byte array it is sent raw, as image/png
    /// under /i/, and anything else is serialized as JSON. An upload takes three calls: POST
    /// /api/uploads returns an id and key, PUT /storage/id with that key stores the bytes, and POST
    /// /api/uploads/id/complete marks it done, with a seven-day expiry for a non-pro account.
    /// </summary>
    public class Server : IDisposable {
        const int FreeLimit = 5;
        static readonly TimeSpan FreeLinkLife = TimeSpan.FromDays(7);

        class User { public string Email, Password, Plan = "free"; }
        class Image { public User Owner; public string Key; public byte[] Data; public DateTime? Expires; public bool Done; }

        // Answered as the status with {"error","message"}, what the app's ServerApi reads.
        class Fail : Exception {
            public readonly int Status;
            public readonly string Code;
            public Fail(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly Dictionary<string, User> users = new Dictionary<string, User>();
        readonly Dictionary<string, User> tokens = new Dictionary<string, User>();
        readonly Dictionary<string, Image> images = new Dictionary<string, Image>();
        string releaseVersion, releaseFile;

        public string Url { get; private set; }

        public Server(int port) {
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
        }

        public void Start() {
            listener.Start();
            Task.Run(Loop);
        }

        public void Stop() { listener.Close(); }

        public void Dispose() { Stop(); }

        // The purchase is not part of the stand-in: a test makes its account pro here.
        public void SetPlan(string email, string plan) {
            lock (gate) users[email.Trim().ToLowerInvariant()].Plan = plan;
        }

        public void SetRelease(string version, string file) {
            lock (gate) { releaseVersion = version; releaseFile = Path.GetFullPath(file); }
        }

        async Task Loop() {
            while (true) {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; } // stopped
                var ignored = Task.Run(() => Answer(context));
            }
        }

        void Answer(HttpListenerContext context) {
            HttpListenerRequest req = context.Request;
            int status = 200;
            object answer;
            try {
                byte[] body;
                using (var mem = new MemoryStream()) { req.InputStream.CopyTo(mem); body = mem.ToArray(); }
                lock (gate) answer = Route(req, body);
            } catch (Fail f) {
                status = f.Status;
                answer = new { error = f.Code, message = f.Message };
            } catch (Exception ex) {
                status = 500;
                answer = new { error = "server_error", message = "サーバーでエラーが起きました: " + ex.Message };
            }
            byte[] data = answer as byte[];
            string type = data == null ? "application/json; charset=utf-8"
                : req.Url.AbsolutePath.StartsWith("/i/") ? "image/png" : "application/octet-stream";
            if (data == null) data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(answer));
            try {
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            } catch (Exception) {} // the client went away
        }

        object Route(HttpListenerRequest req, byte[] body) {
            string method = req.HttpMethod, path = req.Url.AbsolutePath;
            string[] part = path.Trim('/').Split('/');
            Image img;
            if (method == "POST" && (path == "/api/signup" || path == "/api/login")) {
                string email = Field(body, "email").Trim().ToLowerInvariant(), password = Field(body, "password");
                User user;
                if (path == "/api/login") {
                    if (!users.TryGetValue(email, out user) || user.Password != password)
                        throw new Fail(401, "invalid_credentials", "メールアドレスまたはパスワードが違います");
                } else {
                    if (!email.Contains("@")) throw new Fail(400, "invalid_email", "メールアドレスが正しくありません");
                    if (password.Length < 8) throw new Fail(400, "weak_password", "パスワードは8文字以上にしてください");
                    if (users.ContainsKey(email)) throw new Fail(409, "email_taken", "このメールアドレスは登録済みです");
                    users[email] = user = new User { Email = email, Password = password };
                }
                string token = NewId();
                tokens[token] = user;
                var session = Me(user);
                session["token"] = token;
                return session;
            }
            if (method == "GET" && path == "/api/releases/latest") {
                if (releaseVersion == null) return new Dictionary<string, object>();
                return new { version = releaseVersion, url = Url + "/releases/" + releaseVersion + "/" + Path.GetFileName(releaseFile) };
            }
            if (method == "GET" && part.Length == 3 && part[0] == "releases" && part[1] == releaseVersion && part[2] == Path.GetFileName(releaseFile))
                return File.ReadAllBytes(releaseFile);
            if (method == "GET" && part.Length == 2 && part[0] == "i" && images.TryGetValue(part[1], out img) && Live(img))
                return img.Data;
            // The storage link: no bearer token, only the key handed out with it.
            if (method == "PUT" && part.Length == 2 && part[0] == "storage" && images.TryGetValue(part[1], out img) && !img.Done) {
                if (req.Headers["X-Upload-Key"] != img.Key) throw new Fail(403, "bad_signature", "アップロード先の署名が違います");
                img.Data = body;
                return new Dictionary<string, object>();
            }
            if (part[0] == "api") {
                string auth = req.Headers["Authorization"] ?? "", token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
                User user;
                if (!tokens.TryGetValue(token, out user))
                    throw new Fail(401, "unauthorized", "ログインの有効期限が切れました。もう一度ログインしてください");
                if (method == "GET" && path == "/api/me") return Me(user);
                if (method == "POST" && path == "/api/logout") {
                    tokens.Remove(token);
                    return new Dictionary<string, object>();
                }
                if (method == "POST" && path == "/api/uploads") {
                    if (user.Plan != "pro" && Count(user) >= FreeLimit)
                        throw new Fail(402, "limit_reached", "無料プランのクラウド保存は" + FreeLimit + "枚までです");
                    string id = NewId(), key = NewId();
                    images[id] = new Image { Owner = user, Key = key };
                    return new { id, uploadUrl = Url + "/storage/" + id, uploadHeaders = new Dictionary<string, string> { { "X-Upload-Key", key } } };
                }
                if (method == "POST" && part.Length == 4 && part[1] == "uploads" && part[3] == "complete"
                    && images.TryGetValue(part[2], out img) && img.Owner == user) {
                    if (img.Data == null) throw new Fail(409, "not_uploaded", "画像がまだ届いていません");
                    if (!img.Done) {
                        img.Done = true;
                        // Pro links do not expire.
                        if (user.Plan != "pro") img.Expires = DateTime.UtcNow + FreeLinkLife;
                    }
                    var done = new Dictionary<string, object> { { "url", Url + "/i/" + part[2] }, { "usage", Usage(user) } };
                    if (img.Expires != null) done["expiresAt"] = new DateTimeOffset(img.Expires.Value).ToUnixTimeMilliseconds();
                    return done;
                }
            }
            throw new Fail(404, "not_found", "見つかりません");
        }

        Dictionary<string, object> Me(User user) {
            return new Dictionary<string, object> {
                { "email", user.Email }, { "plan", user.Plan }, { "planName", user.Plan == "pro" ? "Pro" : "Free" }, { "usage", Usage(user) }
            };
        }

        // A null limit is what the app shows as unlimited.
        object Usage(User user) {
            return new Dictionary<string, object> { { "count", Count(user) }, { "limit", user.Plan == "pro" ? null : (object)FreeLimit } };
        }

        // Expired links no longer count against the free limit.
        int Count(User user) { return images.Values.Count(i => i.Owner == user && Live(i)); }

        static bool Live(Image img) { return img.Done && (img.Expires == null || img.Expires > DateTime.UtcNow); }

        static string NewId() { return Guid.NewGuid().ToString("N"); }

        static string Field(byte[] body, string key) {
            object value = null;
            try { new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body)).TryGetValue(key, out value); }
            catch (Exception) {} // no body or not a JSON object: the field is empty
            return Convert.ToString(value);
        }
    }
}
