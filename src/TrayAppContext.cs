/*
 * Runs a tray-icon application that registers the device with the server, lets the user bind it to
 * a room, then receives broadcast messages and shows them one popup at a time. The constructor
 * starts Bootstrap on the thread pool. Bootstrap activates the device (skipped in Demo mode),
 * starts the four-second poll for bind requests, shows the activation dialog while unbound, and
 * then calls StartRuntimeIfBound. Live WebSocket messages and offline pulls pass through
 * OnWsMessage, which posts them to the UI thread; there EnqueueAndPlay and PlayNext work on
 * _queue, _inflight and _playing. The id of each played message is saved as LastMsgId, so a later
 * pull resumes after it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ClassBroadcast
{
    public class TrayAppContext : ApplicationContext
    {
        private readonly Config _cfg;
        private readonly ApiClient _api;
        private readonly SynchronizationContext _ui;

        private NotifyIcon _tray;
        private IWsClient _ws;
        private ActivateForm _activateForm;
        private MainPanelForm _panel;
        private EventWaitHandle _showEvent;
        /// <summary>
        /// Highest message id played so far, mirrored into _cfg.LastMsgId; PullOffline asks the
        /// server for messages after it.
        /// </summary>
        private long _lastId;
        private readonly Queue<MessageDto> _queue = new Queue<MessageDto>();
        /// <summary>
        /// Ids that are queued or playing; a copy arriving meanwhile (for example by WebSocket and
        /// again by pull) is dropped. An id is removed once its popup ends.
        /// </summary>
        private readonly HashSet<long> _inflight = new HashSet<long>();
        /// <summary>
        /// Set by the UI-thread tick and cleared in the background task's finally, so bind polls
        /// never overlap.
        /// </summary>
        private bool _bindChecking;
        /// <summary>
        /// ShowDialog in PlayNext runs a nested message loop, so EnqueueAndPlay can be re-entered
        /// while a popup is open; this flag makes it only enqueue, and the running loop plays the
        /// new item.
        /// </summary>
        private bool _playing;

        public TrayAppContext(Config cfg)
        {
            _cfg = cfg;
            _api = new ApiClient(cfg);
            // Ensures that _ui.Post/Send from background threads run on the thread that builds
            // this context, which owns the forms.
            if (SynchronizationContext.Current == null) SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _ui = SynchronizationContext.Current;
            _lastId = cfg.LastMsgId;

            InitTray();

            // 显示总控面板信号
            StartShowSignalListener();
            // Bootstrap makes blocking network calls, so it runs off the UI thread.
            Task.Run(Bootstrap);
            Task.Run(() => AutoUpdater.Loop(cfg.ServerUrl));
        }

        private void StartShowSignalListener()
        {
            try
            {
                // Named, so any process opening the same name can Set it to bring up the panel;
                // AutoReset means each Set releases one WaitOne.
                _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "ClassBroadcastReceiver_ShowPanel");
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            _showEvent.WaitOne();
                            // This is a background thread, so the form work is posted to the UI
                            // thread.
                            _ui.Post(delegate { ShowPanel(); }, null);
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
            }
            catch (Exception ex) { ApiClient.Log("显示信号监听启动失败: " + ex.Message); }
        }

        private void InitTray()
        {
            _tray = new NotifyIcon();
            _tray.Icon = LoadTrayIcon();
            _tray.Visible = true;
            _tray.Text = "教室语音播报接收端";

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("打开主面板", null, delegate { ShowPanel(); });
            menu.Items.Add("显示设备码", null, delegate { ShowActivate(); });
            menu.Items.Add("-");
            menu.Items.Add("退出", null, delegate { Quit(); });
            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += delegate { ShowPanel(); };
            UpdateTrayText();
        }

        /// <summary>
        /// Falls back to the default application icon when receiver.ico is missing or fails to
        /// load.
        /// </summary>
        private static Icon LoadTrayIcon()
        {
            try
            {
                string p = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "receiver.ico");
                if (System.IO.File.Exists(p)) return new Icon(p);
            }
            catch { }
            return SystemIcons.Application;
        }

        private void UpdateTrayText()
        {
            try
            {
                // Setting NotifyIcon.Text can throw when the string is too long; the catch then
                // leaves the previous text in place.
                _tray.Text = _cfg.Bound ? ("教室语音播报 · " + _cfg.RoomName) : ("教室语音播报 · 未绑定(" + _cfg.DeviceCode + ")");
            }
            catch { }
        }

        private void ShowBalloon(string title, string text)
        {
            try { _tray.ShowBalloonTip(5000, title, text, ToolTipIcon.Info); } catch { }
        }

        private void ShowPanel()
        {
            // Reuses the panel unless it was never built or has been disposed by closing.
            if (_panel == null || _panel.IsDisposed)
                _panel = new MainPanelForm(_cfg, () => TestBroadcast());
            _panel.Show();
            _panel.Activate();
        }

        private void ShowActivate()
        {
            // A bound device gets only a balloon showing its code and room.
            if (_cfg.Bound) { ShowBalloon("设备码", _cfg.DeviceCode + "（已绑定: " + _cfg.RoomName + "）"); return; }
            if (_activateForm == null || _activateForm.IsDisposed)
            {
                _activateForm = new ActivateForm(_cfg, _api);
                // Binding may have succeeded inside the dialog, so closing it refreshes the tray
                // text and starts the runtime if now bound.
                _activateForm.FormClosed += delegate { UpdateTrayText(); StartRuntimeIfBound(); };
            }
            _activateForm.ShowFromTray();
        }

        private void Quit()
        {
            try { if (_ws != null) _ws.Stop(); } catch { }
            try { _tray.Visible = false; } catch { }
            Environment.Exit(0);
        }

        // ---------- 启动：校验设备 → 激活 → 运行时 ----------

        private void Bootstrap()
        {
            // The Uuid is generated once and saved, so activation sends the same identity on every
            // start.
            if (string.IsNullOrEmpty(_cfg.Uuid)) { _cfg.Uuid = Guid.NewGuid().ToString("N"); _cfg.Save(); }

            if (!_cfg.Demo)
            {
                ActivateResp a = _api.Activate(_cfg.Uuid);
                // Without a device code, Bootstrap returns before the bind poll and runtime are
                // started.
                if (a == null || string.IsNullOrEmpty(a.device_code))
                {
                    ApiClient.Log("激活失败：无法连接服务器 " + _cfg.ServerUrl);
                    _ui.Post(delegate { ShowBalloon("无法连接服务器", "请检查 config.json 的 ServerUrl，或先用 --demo 演示模式运行"); }, null);
                    return;
                }
                _cfg.DeviceCode = a.device_code;
                // Keeps the stored token when the response carries none.
                _cfg.DeviceToken = a.device_token ?? _cfg.DeviceToken;
                _cfg.Save();
            }

            // 启动绑定申请轮询（每 4 秒）
            _ui.Post(delegate
            {
                // A WinForms timer ticks on the thread that created it, which is why it is built
                // inside Post; CheckPendingBinds therefore starts on the UI thread.
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = 4000;
                t.Tick += delegate { CheckPendingBinds(); };
                t.Start();
            }, null);

            if (!_cfg.Bound)
            {
                // Send blocks this pool thread until the dialog closes, so StartRuntimeIfBound
                // below runs only after the user is done.
                _ui.Send(delegate
                {
                    _activateForm = new ActivateForm(_cfg, _api);
                    _activateForm.FormClosed += delegate { UpdateTrayText(); StartRuntimeIfBound(); };
                    _activateForm.ShowDialog();
                }, null);
            }
            StartRuntimeIfBound();
        }

        private void StartRuntimeIfBound()
        {
            // The _ws check stops a second WebSocket from being opened when this is called again,
            // e.g. from both the FormClosed handler and Bootstrap.
            if (_cfg.Bound && _ws == null) StartRuntime();
            _ui.Post(delegate { UpdateTrayText(); }, null);
        }

        private void StartRuntime()
        {
            if (_cfg.Demo)
            {
                ApiClient.Log("演示模式运行，不连接服务器");
                _ui.Post(delegate { ShowBalloon("演示模式", "设备码 " + _cfg.DeviceCode + "，6 秒后模拟一条消息"); DemoMessageLater(); }, null);
                return;
            }
            string wsUrl = _api.WsUrl();
            // With no URL, neither the connection nor the heartbeat and pull timers are started.
            if (string.IsNullOrEmpty(wsUrl)) return;

            _ws = new WsClient(wsUrl, _cfg.DeviceToken, OnWsMessage, OnWsReconnected);
            _ws.Start();
            ApiClient.Log("运行时启动，设备: " + _cfg.DeviceCode);

            // StartRuntime can run on the thread pool (from Bootstrap), so the timers are created
            // on the UI thread, where their ticks are delivered.
            _ui.Post(delegate
            {
                System.Windows.Forms.Timer hb = new System.Windows.Forms.Timer();
                hb.Interval = 60 * 1000;
                // Heartbeat every 60 s on the pool; the pull every 5 minutes catches messages the
                // WebSocket missed.
                hb.Tick += delegate { Task.Run(_api.Heartbeat); };
                hb.Start();

                System.Windows.Forms.Timer pull = new System.Windows.Forms.Timer();
                pull.Interval = 5 * 60 * 1000;
                pull.Tick += delegate { PullOffline(); };
                pull.Start();
            }, null);
        }

        private void OnWsReconnected() { PullOffline(); }

        private void PullOffline()
        {
            // _lastId is read on the calling thread; the results go through OnWsMessage, so they
            // are filtered and deduplicated exactly like live messages.
            long last = _lastId;
            Task.Run(() =>
            {
                PullResp r = _api.Pull(last);
                if (r == null || r.messages == null) return;
                foreach (MessageDto m in r.messages) OnWsMessage(m);
            });
        }

        private void OnWsMessage(MessageDto msg)
        {
            // Ids of 0 or below are rejected here, so the local test message enters through
            // EnqueueAndPlay directly.
            if (msg == null || msg.id <= 0) return;
            _ui.Post(delegate { EnqueueAndPlay(msg); }, null);
        }

        // 必须在 UI 线程调用
        private void EnqueueAndPlay(MessageDto msg)
        {
            if (_inflight.Contains(msg.id)) return;
            // At 200 queued messages the new one is logged and dropped without being marked in
            // _inflight.
            if (_queue.Count >= 200) { ApiClient.Log("消息队列已满，本条改由下次补拉重投 #" + msg.id); return; }
            _inflight.Add(msg.id);
            _queue.Enqueue(msg);
            if (!_playing) PlayNext();
        }

        private void PlayNext()
        {
            if (_playing) return;
            _playing = true;
            while (_queue.Count > 0)
            {
                MessageDto msg = _queue.Dequeue();
                try
                {
                    ApiClient.Log("收到消息 #" + msg.id + ": " + msg.content);
                    // ShowDialog holds this loop until the popup closes; the callback passes the
                    // user's action to ReportDone.
                    using (PopupForm f = new PopupForm(msg, delegate(string action) { ReportDone(msg, action); }))
                        f.ShowDialog();
                }
                catch (Exception ex) { ApiClient.Log("弹播异常 #" + msg.id + " : " + ex.Message); }
                finally
                {
                    _inflight.Remove(msg.id);
                    // Runs even if the popup threw. _lastId only rises: with _lastId 41, message
                    // 42 saves 42, while a test message with id 0 changes nothing.
                    if (msg.id > _lastId) { _lastId = msg.id; _cfg.LastMsgId = _lastId; _cfg.Save(); }
                }
            }
            _playing = false;
        }

        private void ReportDone(MessageDto msg, string action)
        {
            // Confirmation is sent from the pool so the UI thread does not wait on the network.
            Task.Run(() => _api.Confirm(msg.id, action));
        }

        private void CheckPendingBinds()
        {
            if (_bindChecking || _cfg.Demo) return;
            _bindChecking = true;
            Task.Run(delegate
            {
                try
                {
                    PendingBindsResp r = _api.PendingBinds();
                    if (r == null || r.binds == null || r.binds.Count == 0) return;
                    ApiClient.Log("收到 " + r.binds.Count + " 条绑定申请，等待审批");
                    // Send keeps _bindChecking true until every dialog is answered, so ticks
                    // during that time skip instead of showing the same requests again.
                    _ui.Send(delegate {
                        foreach (PendingBindItem b in r.binds)
                        {
                            // Demo is checked again because it may have changed since the poll
                            // started.
                            if (_cfg.Demo) break;
                            using (BindRequestForm f = new BindRequestForm(b.nickname, b.room_name))
                            {
                                DialogResult dr = f.ShowDialog();
                                // Any result other than Yes or No sends no reply.
                                if (dr == DialogResult.Yes) Task.Run(() => _api.BindReply(b.request_id, "approve"));
                                else if (dr == DialogResult.No) Task.Run(() => _api.BindReply(b.request_id, "reject"));
                            }
                        }
                    }, null);
                }
                catch (Exception ex) { ApiClient.Log("绑定申请检查异常: " + ex.Message); }
                finally { _bindChecking = false; }
            });
        }

        private void TestBroadcast()
        {
            if (_panel != null) _panel.Hide();
            // The test message takes id 0, which no server message has, so it neither moves
            // _lastId past a real message nor shares a real message's id.
            EnqueueAndPlay(new MessageDto { id = 0, sender = "本机测试", content = "【测试】这是一条测试播报，弹屏和语音都正常的话，单击屏幕关闭。", tts_file = null });
        }

        // 演示模式：6 秒后自动弹一条教室通知
        private void DemoMessageLater()
        {
            // Created on the UI thread, so the tick and EnqueueAndPlay run there; it stops on the
            // first tick, so only one demo message appears. Using _lastId + 1 keeps the id above
            // every played id.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 6 * 1000;
            t.Tick += delegate
            {
                t.Stop();
                EnqueueAndPlay(new MessageDto { id = _lastId + 1, sender = "演示账号(张老师)", content = "请三年级2班同学迅速到操场集合，参加升旗仪式。", tts_file = null });
            };
            t.Start();
        }
    }
}
