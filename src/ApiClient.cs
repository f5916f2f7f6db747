/*
 * Calls the server over HTTP with WebClient, returning JSON objects as dictionaries and turning
 * HTTP, network and unreadable-response failures into ApiException. Json serializes a payload and
 * hands it to Call. UploadImage chains three steps: POST /api/uploads for an id and upload URL,
 * PUT the PNG to that URL, then POST the completion. The static constructor enables TLS before the
 * first call. Str and Obj read values tolerantly, and DescribeAccount formats /api/me for display.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Cappy
{
    // サーバーの HTTP エラー。error コードを伝える。
    internal class ApiException : Exception
    {
        /// <summary>
        /// HTTP status; 0 when no response arrived, 200 when a success response could not be read.
        /// </summary>
        public int Status { get; private set; }

        /// <summary>
        /// The response's "error" field, "network" or "upload_failed" for client-side failures, or
        /// empty.
        /// </summary>
        public string Code { get; private set; }

        public ApiException(int status, string code, string message)
            : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    // サーバーの API を HTTP で呼ぶ。
    internal static class ServerApi
    {
        static ServerApi()
        {
            // Runs before any ServerApi member is first used, so every request here goes out with
            // the added TLS versions.
            NetSetup.EnsureModernTls();
        }

        // body が null なら空で送る。戻りは JSON オブジェクト（無ければ空）。
        public static async Task<Dictionary<string, object>> Call(string server, string method, string path,
            string token, byte[] body, string contentType)
        {
            string url = server.TrimEnd('/') + path;
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                // The Bearer header is added only when a token is given; otherwise the request is
                // sent without credentials.
                if (!String.IsNullOrEmpty(token)) client.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                if (contentType != null) client.Headers[HttpRequestHeader.ContentType] = contentType;
                try
                {
                    byte[] data;
                    // GET sends no body; every other method uploads one, an empty array when body
                    // is null.
                    if (method == "GET")
                    {
                        data = await client.DownloadDataTaskAsync(url);
                    }
                    else
                    {
                        data = await client.UploadDataTaskAsync(url, method, body ?? new byte[0]);
                    }
                    Dictionary<string, object> result;
                    // A success body that is not a JSON object (a proxy's page, say) fails like any
                    // other server error, so the callers that catch ApiException stay up.
                    try { result = Parse(data); }
                    catch (Exception ex) { throw new ApiException(200, "", "サーバーの応答を読めません: " + ex.Message); }
                    // An empty body parses to null and becomes an empty dictionary, so callers
                    // never receive null.
                    return result ?? new Dictionary<string, object>();
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    // No HTTP response at all (refused, unreachable, timed out) gives status 0.
                    if (response == null) throw new ApiException(0, "network", "サーバーに接続できません: " + ex.Message);
                    Dictionary<string, object> error = null;
                    try
                    {
                        using (Stream stream = response.GetResponseStream())
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            stream.CopyTo(buffer);
                            // Error bodies are read as JSON to pull out the "error" and "message"
                            // fields.
                            error = Parse(buffer.ToArray());
                        }
                    }
                    catch (Exception) {}
                    string code = error != null && error.ContainsKey("error") ? Convert.ToString(error["error"]) : "";
                    string message = error != null && error.ContainsKey("message") ? Convert.ToString(error["message"]) : ex.Message;
                    throw new ApiException((int)response.StatusCode, code, message);
                }
            }
        }

        // 受け取り口を作り、画像を送り、完了を知らせる。戻りは完了の応答。
        public static async Task<Dictionary<string, object>> UploadImage(string server, string token, byte[] png)
        {
            Dictionary<string, object> created = await Json(server, "POST", "/api/uploads", token, new { contentType = "image/png" });
            string id = Str(created, "id");
            string uploadUrl = Str(created, "uploadUrl");
            // A separate client with no Authorization header: the upload URL gets only the content
            // type and the headers the server listed, which are set afterwards and can replace it.
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "image/png";
                Dictionary<string, object> headers = Obj(created, "uploadHeaders");
                if (headers != null)
                {
                    foreach (KeyValuePair<string, object> header in headers)
                        client.Headers[header.Key] = Convert.ToString(header.Value);
                }
                try
                {
                    await client.UploadDataTaskAsync(uploadUrl, "PUT", png);
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    // Status 0 when the PUT got no response.
                    throw new ApiException(response != null ? (int)response.StatusCode : 0, "upload_failed",
                        "画像の送信に失敗しました: " + ex.Message);
                }
            }
            return await Json(server, "POST", "/api/uploads/" + id + "/complete", token, null);
        }

        // payload を JSON にして送る。
        public static Task<Dictionary<string, object>> Json(string server, string method, string path,
            string token, object payload)
        {
            // A null payload sends an empty body instead of "null".
            byte[] body = payload == null ? null : Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload));
            return Call(server, method, path, token, body, "application/json");
        }

        private static Dictionary<string, object> Parse(byte[] data)
        {
            // Null or empty input returns null, which Call turns into an empty dictionary.
            if (data == null || data.Length == 0) return null;
            // JavaScriptSerializer returns nested objects as Dictionary<string, object>, which Obj
            // relies on.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
        }

        public static string Str(Dictionary<string, object> d, string key)
        {
            object value;
            // A missing key and a JSON null both yield null.
            if (d == null || !d.TryGetValue(key, out value) || value == null) return null;
            return Convert.ToString(value);
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object value;
            if (d == null || !d.TryGetValue(key, out value)) return null;
            // Null when the value is not a JSON object.
            return value as Dictionary<string, object>;
        }

        // /api/me の応答を、設定画面に出す一行にする。
        public static string DescribeAccount(Dictionary<string, object> me)
        {
            if (me == null) return "";
            // Free plans have no cloud storage, so usage is not read.
            if (Str(me, "plan") == "free") return Str(me, "planName") + "プラン（ローカル保存のみ）";
            Dictionary<string, object> usage = Obj(me, "usage");
            // For example, count 12 and limit 50 give "… · クラウド 12 / 50 枚"; with no limit the
            // count is labelled unlimited.
            string count = Str(usage, "count") ?? "0";
            string limit = Str(usage, "limit");
            return Str(me, "planName") + "プラン · クラウド " + count + (limit != null ? " / " + limit + " 枚" : " 枚（無制限）");
        }
    }
}
