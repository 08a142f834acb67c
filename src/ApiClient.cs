/*
 * Wraps the server's JSON HTTP API and a shared log file. Each public request goes through Call.
 * Call builds the URL from ServerUrl and adds the device token as a Bearer header when one is set.
 * It sends a GET when there is no body and otherwise uploads the serialized body with the given
 * method, then deserializes the reply. Any exception is logged and turned into null, so callers
 * must treat null as a failed request.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ClassBroadcast
{
    /// <summary>
    /// 广播服务器的 HTTP 接口。网络失败时记日志并返回 null。
    /// </summary>
    public class ApiClient
    {
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "receiver.log");
        private static readonly object LogLock = new object();
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
        private readonly Config _cfg;

        public ApiClient(Config cfg) { _cfg = cfg; }

        public static void Log(string line)
        {
            // The lock keeps lines from the UI thread and worker threads from interleaving; write
            // errors are swallowed, so logging cannot throw.
            lock (LogLock)
            {
                try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine); }
                catch { }
            }
        }

        public ActivateResp Activate(string uuid)
        {
            return Call<ActivateResp>("POST", "/api/device/activate", new { uuid = uuid });
        }

        public string WsUrl()
        {
            string url = (_cfg.ServerUrl ?? "").TrimEnd('/');
            if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + url.Substring(8) + "/ws";
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + url.Substring(7) + "/ws";
            return null;
        }

        public void Heartbeat()
        {
            // The empty object serializes to {} and makes Call use UploadString, so this goes out
            // as a POST; the reply is ignored.
            Call<object>("POST", "/api/device/heartbeat", new { });
        }

        public PullResp Pull(long afterId)
        {
            // A null body makes Call use DownloadString, which is how GET requests are made; only
            // messages after afterId are asked for.
            return Call<PullResp>("GET", "/api/device/pull?after_id=" + afterId, null);
        }

        public void Confirm(long id, string action)
        {
            Call<object>("POST", "/api/device/confirm", new { id = id, action = action });
        }

        public PendingBindsResp PendingBinds()
        {
            return Call<PendingBindsResp>("GET", "/api/device/pending-binds", null);
        }

        public void BindReply(int requestId, string action)
        {
            Call<object>("POST", "/api/device/bind-reply", new { request_id = requestId, action = action });
        }

        private T Call<T>(string method, string path, object body) where T : class
        {
            try
            {
                using (WebClient wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    if (!string.IsNullOrEmpty(_cfg.DeviceToken)) wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + _cfg.DeviceToken;
                    string url = (_cfg.ServerUrl ?? "").TrimEnd('/') + path;
                    // UploadString sends the given method with the JSON body; no method other than
                    // GET can be sent without a body.
                    string text = body == null ? wc.DownloadString(url) : wc.UploadString(url, method, Js.Serialize(body));
                    // An empty reply gives null without deserializing; callers of Call<object>
                    // ignore the result anyway.
                    return string.IsNullOrEmpty(text) ? null : Js.Deserialize<T>(text);
                }
            }
            catch (Exception ex)
            {
                Log(method + " " + path + " 失败: " + ex.Message);
                return null;
            }
        }
    }
}
