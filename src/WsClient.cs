/*
 * Keeps a WebSocket connection to the server on a background task, reconnecting after growing
 * delays, and turns each JSON text message into a MessageDto for the callback. Start creates a
 * cancellation source and launches RunLoop. RunLoop connects with the token in the query string,
 * calls the reconnect callback after every successful connect, and runs ReceiveLoop until the
 * socket closes or fails. Stop cancels the source, which aborts a pending receive, connect or
 * back-off wait and ends the loop. Ping messages are answered with a pong and not passed on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ClassBroadcast
{
    /// <summary>
    /// 基于 .NET 内置 ClientWebSocket 的 WebSocket 客户端，断线后按退避间隔自动重连。
    /// </summary>
    public class WsClient : IWsClient
    {
        private readonly string _url;
        private readonly string _token;
        private readonly Action<MessageDto> _onMessage;
        private readonly Action _onReconnected;
        /// <summary>
        /// Replaced on each Start; Stop cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _cts;
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        public WsClient(string url, string token, Action<MessageDto> onMessage, Action onReconnected)
        {
            _url = url;
            _token = token;
            _onMessage = onMessage;
            _onReconnected = onReconnected;
        }

        public void Start()
        {
            _cts = new CancellationTokenSource();
            Task.Run(RunLoop);
        }

        public void Stop()
        {
            try { if (_cts != null) _cts.Cancel(); } catch { }
        }

        private async Task RunLoop()
        {
            // Delays in seconds. Successive failures wait 1, 2, 5, 10, 30, 60, then 60 each time;
            // idx returns to 0 after a successful connect.
            int[] backoff = { 1, 2, 5, 10, 30, 60 };
            int idx = 0;
            // This loop's own source: after Stop and a new Start, _cts is the new loop's, and this
            // loop still sees its own cancelled and ends.
            CancellationTokenSource cts = _cts;

            while (cts != null && !cts.IsCancellationRequested)
            {
                try
                {
                    using (ClientWebSocket ws = new ClientWebSocket())
                    {
                        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
                        using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                        {
                            // The connect attempt is limited to 10 s, and being linked to cts,
                            // Stop also aborts it.
                            timeoutCts.CancelAfter(10_000);
                            await ws.ConnectAsync(new Uri(_url + "?token=" + Uri.EscapeDataString(_token)), timeoutCts.Token);
                        }

                        idx = 0;
                        ApiClient.Log("WS 已连接: " + _url);
                        // Called after the first connect too, so TrayAppContext pulls anything
                        // missed while disconnected.
                        if (_onReconnected != null) _onReconnected();

                        await ReceiveLoop(ws);

                        ApiClient.Log("WS 连接已关闭，准备自动重连");
                    }
                }
                catch (Exception ex)
                {
                    ApiClient.Log("WS 断开: " + ex.Message);
                }

                // After Stop the loop ends at once instead of waiting out a delay.
                if (cts == null || cts.IsCancellationRequested) break;

                int wait = backoff[Math.Min(idx, backoff.Length - 1)];
                if (idx < backoff.Length - 1) idx++;
                // Stop cancels the delay, which throws and breaks the loop.
                try { await Task.Delay(wait * 1000, cts.Token); }
                catch { break; }
            }
        }

        private async Task ReceiveLoop(ClientWebSocket ws)
        {
            // Reads at most 16 KB at a time; longer messages take several reads.
            byte[] buffer = new byte[16384];
            // A cancelled ReceiveAsync throws; RunLoop catches it, logs it and then sees the
            // cancellation.
            while (ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                MemoryStream bytes = new MemoryStream();
                WebSocketReceiveResult result = null;
                // A message can arrive in several frames. Their bytes are joined until EndOfMessage
                // and decoded once, so a character split across frames stays whole.
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Answers the server's close; returning lets RunLoop reconnect.
                        try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", _cts.Token); } catch { }
                        return;
                    }
                    bytes.Write(buffer, 0, result.Count);
                }
                while (result != null && !result.EndOfMessage);

                string text = Encoding.UTF8.GetString(bytes.ToArray());
                if (text.Length == 0) continue;

                try
                {
                    // JavaScriptSerializer yields a Dictionary<string, object> for a JSON object;
                    // an array or scalar gives null and is skipped.
                    Dictionary<string, object> dict = Js.Deserialize<object>(text) as Dictionary<string, object>;
                    if (dict == null) continue;

                    string type = dict.TryGetValue("type", out object value) ? Convert.ToString(value) : "";
                    if (type == "ping")
                    {
                        byte[] pong = Encoding.UTF8.GetBytes("{\"type\":\"pong\"}");
                        await ws.SendAsync(new ArraySegment<byte>(pong), WebSocketMessageType.Text, true, _cts.Token);
                        continue;
                    }

                    MessageDto m = new MessageDto();
                    // A value that Convert cannot turn into a number throws, so the whole message
                    // is logged and dropped.
                    if (dict.TryGetValue("id", out value)) m.id = Convert.ToInt64(value);
                    if (dict.TryGetValue("sender", out value)) m.sender = Convert.ToString(value);
                    if (dict.TryGetValue("content", out value)) m.content = Convert.ToString(value);
                    if (dict.TryGetValue("msg_type", out value)) m.msg_type = Convert.ToString(value);
                    if (dict.TryGetValue("voice_file", out value)) m.voice_file = Convert.ToString(value);
                    if (dict.TryGetValue("voice_duration", out value)) m.voice_duration = Convert.ToInt32(value);
                    if (dict.TryGetValue("tts_file", out value)) m.tts_file = Convert.ToString(value);
                    if (dict.TryGetValue("priority", out value)) m.priority = Convert.ToInt32(value);
                    // Messages without a positive id are not passed on.
                    if (m.id > 0 && _onMessage != null) _onMessage(m);
                }
                catch (Exception ex)
                {
                    ApiClient.Log("WS 消息解析失败: " + ex.Message);
                }
            }
        }
    }
}
