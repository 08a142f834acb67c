/*
 * Keeps a WebSocket connection to a server open, passing the token as an escaped query parameter
 * and reconnecting with increasing delays whenever it drops. Start launches a background loop
 * thread and Stop sets a flag and closes the socket. The loop builds a fresh socket on each
 * attempt, then polls until the socket is no longer open. Incoming JSON text is answered with a
 * pong if it is a ping; otherwise it becomes a MessageDto for the callback, but only when it has a
 * positive id.
 */
using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading;
using System.Web.Script.Serialization;
using WebSocketSharp;

namespace ClassBroadcast
{
    public interface IWsClient
    {
        void Start();
        void Stop();
    }

    /// <summary>
    /// 基于 websocket-sharp 的 WebSocket 客户端。
    ///
    /// Start() 在后台线程里循环 connect + 等待断开,断开后按退避间隔自动重连;OnMessage 在后台线程
    /// 回调,必须 BeginInvoke 到 UI 线程。
    /// </summary>
    public class WsClientSharp : IWsClient
    {
        private readonly string _url;            // 不含 token 的基准地址(如 ws://host:3232/ws)
        private readonly string _token;
        private readonly Action<MessageDto> _onMessage;
        private readonly Action _onReconnected;

        private volatile bool _stopping;
        private volatile Thread _thread;         // 当前的重连循环线程;旧线程醒来后见到不是自己即退出
        private WebSocket _ws;

        public WsClientSharp(string url, string token,
                             Action<MessageDto> onMessage, Action onReconnected)
        {
            _url = url;
            _token = token;
            _onMessage = onMessage;
            _onReconnected = onReconnected;
        }

        public void Start()
        {
            // Clearing the flag lets Start run again after Stop; otherwise the new loop would exit
            // at once.
            _stopping = false;
            var t = new Thread(RunLoop);
            t.IsBackground = true;
            // Replacing _thread makes any earlier loop fail its identity check and end, so only
            // the newest loop keeps reconnecting.
            _thread = t;
            t.Start();
        }

        public void Stop()
        {
            _stopping = true;
            // Closing the socket ends the ReadyState polling loop, so the loop thread sees
            // _stopping promptly instead of waiting on an open connection.
            try { if (_ws != null) _ws.Close(); } catch { }
        }

        private void RunLoop()
        {
            // 重连退避:1,2,5,10,30,60s,封顶 60
            int[] backoff = { 1, 2, 5, 10, 30, 60 };
            // The backoff index is shared with the OnOpen handler, which resets it to 0. After any
            // successful connection, the next retry therefore waits 1s again.
            int step = 0;

            while (!_stopping && _thread == Thread.CurrentThread)
            {
                try
                {
                    _ws = new WebSocket(_url + "?token=" + Uri.EscapeDataString(_token));
                    // 关闭库内日志
                    _ws.Log.Level = LogLevel.Fatal;

                    if (_url.StartsWith("wss", StringComparison.OrdinalIgnoreCase))
                    {
                        // This applies only to wss URLs; plain ws sockets leave the SSL settings
                        // untouched.
                        _ws.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                    }

                    _ws.OnOpen += delegate { step = 0; ApiClient.Log("WS 已连接: " + _url); if (_onReconnected != null) _onReconnected(); };
                    _ws.OnMessage += delegate(object sender, MessageEventArgs e)
                    {
                        if (e.IsText) HandleText(e.Data);
                    };
                    _ws.OnError += delegate(object sender, ErrorEventArgs e) { ApiClient.Log("WS 错误: " + e.Message); };
                    _ws.OnClose += delegate(object sender, CloseEventArgs e) { ApiClient.Log("WS 连接已关闭(code=" + e.Code + ")，准备自动重连"); };

                    _ws.Connect();
                    // 等待直到断开
                    while (!_stopping && _ws.ReadyState == WebSocketState.Open) Thread.Sleep(500);
                }
                catch (Exception ex)
                {
                    ApiClient.Log("WS 断开: " + ex.Message);
                }

                // Checked again after the catch so Stop() during a connect attempt exits without
                // sleeping, and a loop replaced by a later Start() ends.
                if (_stopping || _thread != Thread.CurrentThread) break;
                // The index is capped at the last slot. Failures with no successful open in
                // between wait 1, 2, 5, 10, 30, then 60s for every further attempt.
                int wait = backoff[Math.Min(step, backoff.Length - 1)];
                if (step < backoff.Length - 1) step++;
                // An interrupted sleep ends the loop rather than retrying.
                try { Thread.Sleep(wait * 1000); } catch { break; }
            }
        }

        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        private void HandleText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                // JSON objects deserialize to Dictionary<string, object>. Arrays or scalars give
                // null and are ignored.
                Dictionary<string, object> d = Js.Deserialize<object>(text) as Dictionary<string, object>;
                if (d == null) return;
                object t;
                // A missing type becomes an empty string, which is treated as an ordinary message.
                string type = d.TryGetValue("type", out t) ? Convert.ToString(t) : "";

                // 心跳:ping 原样 pong
                if (type == "ping")
                {
                    try { _ws.Send("{\"type\":\"pong\"}"); } catch { }
                    return;
                }

                MessageDto m = new MessageDto();
                // Any field that fails to convert throws, so the whole message is dropped and
                // logged.
                if (d.TryGetValue("id", out t)) m.id = Convert.ToInt64(t);
                if (d.TryGetValue("sender", out t)) m.sender = Convert.ToString(t);
                if (d.TryGetValue("content", out t)) m.content = Convert.ToString(t);
                if (d.TryGetValue("msg_type", out t)) m.msg_type = Convert.ToString(t);
                if (d.TryGetValue("voice_file", out t)) m.voice_file = Convert.ToString(t);
                if (d.TryGetValue("voice_duration", out t)) m.voice_duration = Convert.ToInt32(t);
                if (d.TryGetValue("tts_file", out t)) m.tts_file = Convert.ToString(t);
                if (d.TryGetValue("priority", out t)) m.priority = Convert.ToInt32(t);

                // Messages without an id keep the default 0 and are never delivered.
                if (m.id > 0 && _onMessage != null) _onMessage(m);
            }
            catch (Exception ex)
            {
                ApiClient.Log("WS 消息解析失败: " + ex.Message);
            }
        }
    }
}
