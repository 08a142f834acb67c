/*
 * Runs ApiClient, Config and the two socket clients against the shared stub server and checks the
 * outcome through the stub's /stub/ endpoints. Most tests register their own device with its own
 * room, so their messages and counters stay apart. WithSocket connects a client and waits until
 * the stub counts it online before running the checks. Every wait goes through WaitFor, which
 * gives up after about 10 seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ClassBroadcast.Tests
{
    [Collection("stub")]
    public class ReceiverTests
    {
        private readonly StubServer _stub;

        public ReceiverTests(StubServer stub) { _stub = stub; }

        /// <summary>
        /// Polls every 100 ms, at most 100 times, then asserts once more, so a condition that turns
        /// true during the last sleep still passes.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        [Fact]
        public void Registration_SameUuidKeepsCodeAndToken()
        {
            // Activate sends no token, so a config holding only ServerUrl is enough.
            ApiClient api = new ApiClient(new Config { ServerUrl = _stub.Url });
            ActivateResp first = api.Activate("uuid-registration");
            ActivateResp again = api.Activate("uuid-registration");
            Assert.False(string.IsNullOrEmpty(first.device_code));
            Assert.False(string.IsNullOrEmpty(first.device_token));
            Assert.Equal(first.device_code, again.device_code);
            Assert.Equal(first.device_token, again.device_token);
            Assert.False(first.bound);
        }

        [Fact]
        public void NoServer_ActivateGivesNull()
        {
            // Nothing is expected to listen on port 1, so the request fails, Call logs it and
            // Activate returns null.
            Assert.Null(new ApiClient(new Config { ServerUrl = "http://127.0.0.1:1" }).Activate("uuid-none"));
        }

        [Fact]
        public void BindRequest_RejectLeavesUnbound_ApproveBindsToRoom()
        {
            Config cfg;
            ApiClient api = _stub.NewDevice(null, out cfg);
            _stub.Post("/stub/bind-request", new { device_code = cfg.DeviceCode, nickname = "王老师", room_name = "一年级1班" });
            PendingBindItem asked = api.PendingBinds().binds.Single();
            Assert.Equal("王老师", asked.nickname);
            Assert.Equal("一年级1班", asked.room_name);
            // After a reject the device stays unbound and the request no longer counts as pending.
            api.BindReply(asked.request_id, "reject");
            Assert.False(api.Activate(cfg.Uuid).bound);
            Assert.Empty(api.PendingBinds().binds);

            _stub.Post("/stub/bind-request", new { device_code = cfg.DeviceCode, nickname = "王老师", room_name = "二年级3班" });
            // A second request is a new one; approving it binds the room, which Activate then
            // reports through bound and room_name.
            api.BindReply(api.PendingBinds().binds.Single().request_id, "approve");
            ActivateResp a = api.Activate(cfg.Uuid);
            Assert.True(a.bound);
            Assert.Equal("二年级3班", a.room_name);
        }

        [Fact]
        public void Pull_GivesOnlyLaterIdsInOrder()
        {
            Config cfg;
            ApiClient api = _stub.NewDevice("补拉班", out cfg);
            long[] ids = Enumerable.Range(1, 3).Select(i => Convert.ToInt64(_stub.Post("/stub/send", new { room_name = "补拉班", content = "m" + i })["id"])).ToArray();
            // A message to another room checks that Pull filters by room as well as by id.
            _stub.Post("/stub/send", new { room_name = "别的班", content = "other" });
            // If the three ids are 4, 5 and 6, Pull(4) must give exactly [5, 6] in that order.
            Assert.Equal(new[] { ids[1], ids[2] }, api.Pull(ids[0]).messages.Select(m => m.id));
        }

        [Fact]
        public void ConfirmAndHeartbeat_ReachServer()
        {
            Config cfg;
            ApiClient api = _stub.NewDevice("确认班", out cfg);
            api.Heartbeat();
            api.Confirm(42, "read");
            Assert.Equal(1, _stub.Device(cfg.DeviceCode)["heartbeats"]);
            Assert.Contains(_stub.StateList("confirms"),
                c => (string)c["device_code"] == cfg.DeviceCode && Convert.ToInt64(c["id"]) == 42 && (string)c["action"] == "read");
        }

        /// <summary>Starts a socket client of a device bound to <paramref name="room"/>, waits until the
        /// stub sees it online, then runs <paramref name="check"/> with the messages it got so far.</summary>
        private void WithSocket(string room, Func<string, string, Action<MessageDto>, Action, IWsClient> make, Action<List<MessageDto>, string, IWsClient> check)
        {
            Config cfg;
            ApiClient api = _stub.NewDevice(room, out cfg);
            List<MessageDto> got = new List<MessageDto>();
            ManualResetEvent connected = new ManualResetEvent(false);
            // Each message the client delivers goes into got under its lock; the last callback
            // signals connected.
            IWsClient ws = make(api.WsUrl(), cfg.DeviceToken, m => { lock (got) got.Add(m); }, () => connected.Set());
            ws.Start();
            try
            {
                // First the client must report a connection within 10 s, then the stub must list
                // one open socket for this device.
                Assert.True(connected.WaitOne(10000));
                WaitFor(() => Convert.ToInt32(_stub.Device(cfg.DeviceCode)["online"]) == 1);
                check(got, cfg.DeviceCode, ws);
            }
            finally { ws.Stop(); }
        }

        [Fact]
        public void WsClient_GetsPushedMessage_AnswersPing_CallsOnReconnected()
        {
            WithSocket("直播班", (u, t, m, r) => new WsClient(u, t, m, r), (got, code, ws) =>
            {
                // Every MessageDto field is set so that the check below covers the whole JSON
                // mapping; the voice URLs are never fetched here.
                _stub.Post("/stub/send", new { room_name = "直播班", sender = "张老师", content = "集合", msg_type = "text", voice_file = "http://x/v.wav", voice_duration = 3, tts_file = "http://x/t.wav", priority = 2 });
                WaitFor(() => { lock (got) return got.Count == 1; });
                MessageDto msg = got[0];
                Assert.True(msg.id > 0);
                Assert.Equal(new object[] { "张老师", "集合", "text", "http://x/v.wav", 3, "http://x/t.wav", 2 },
                    new object[] { msg.sender, msg.content, msg.msg_type, msg.voice_file, msg.voice_duration, msg.tts_file, msg.priority });

                _stub.Post("/stub/ping", new { });
                // A rising pong count shows that the client answered the server's ping.
                WaitFor(() => Convert.ToInt32(_stub.Device(code)["pongs"]) >= 1);

                // After a restart only the new loop connects, so the next message comes once.
                ws.Stop();
                ws.Start();
                // The 3 s pause lets the restarted loop reconnect before the next send; a leftover
                // loop would deliver a third message.
                Thread.Sleep(3000);
                _stub.Post("/stub/send", new { room_name = "直播班", content = "再集合" });
                WaitFor(() => { lock (got) return got.Count >= 2; });
                // The extra 500 ms lets any duplicate arrive before got is counted.
                Thread.Sleep(500);
                Assert.Equal(2, got.Count);
            });
        }

        [Fact]
        public void WsClientSharp_GetsPushedMessage()
        {
            WithSocket("备用班", (u, t, m, r) => new WsClientSharp(u, t, m, r), (got, code, ws) =>
            {
                _stub.Post("/stub/send", new { room_name = "备用班", sender = "李老师", content = "放学" });
                WaitFor(() => { lock (got) return got.Count == 1; });
                Assert.Equal("放学", got[0].content);
            });
        }

        [Fact]
        public void WsClientSharp_RestartDuringBackoff_LeavesOneLoop()
        {
            // A server that drops every connection counts the client's attempts.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int attempts = 0;
            // Each connection is closed at once and then counted; the thread ends when server.Stop
            // makes AcceptTcpClient throw.
            new Thread(() => { try { while (true) { server.AcceptTcpClient().Close(); Interlocked.Increment(ref attempts); } } catch { } }) { IsBackground = true }.Start();
            // No callbacks are given, since no connection ever succeeds.
            WsClientSharp ws = new WsClientSharp("ws://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/ws", "t", null, null);
            ws.Start();
            // Waiting for the first attempt makes Stop land while that loop sleeps in its backoff.
            WaitFor(() => attempts == 1);
            ws.Stop();
            ws.Start();
            Thread.Sleep(2500);
            ws.Stop();
            server.Stop();
            // The new loop tries at once and 1 s later; the stopped one, asleep in its backoff, no more.
            Assert.Equal(3, attempts);
        }

        [Fact]
        public void DemoConfig_IsNeverWritten()
        {
            // Overwrites config.json next to the test binary, the same path Config reads and
            // writes.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            File.WriteAllText(path, "{\"ServerUrl\":\"http://127.0.0.1:3232\"}");
            Config cfg = Config.Load();
            cfg.Demo = true;
            cfg.Uuid = "changed";
            // With Demo set, Save must write nothing, so the file keeps its exact text although
            // Uuid changed.
            cfg.Save();
            Assert.Equal("{\"ServerUrl\":\"http://127.0.0.1:3232\"}", File.ReadAllText(path));
        }
    }
}
