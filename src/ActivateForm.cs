/*
 * Shows this device's code and polls the server every 3 seconds until a teacher has bound it to a
 * room, then stores the room in the shared Config, saves it and closes. On a pool thread, each
 * poll calls Activate, and BeginInvoke carries the reply back to the UI thread. There the _polling
 * flag is cleared, so only one request is pending at a time. In demo mode no request is made: the
 * first timer tick, 3 seconds after the form appears, binds a fixed room.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ClassBroadcast
{
    /// <summary>
    /// 显示设备码，等待老师在服务器上绑定本机；绑定后保存教室并关闭。
    /// </summary>
    public class ActivateForm : Form
    {
        private readonly Config _cfg;
        private readonly ApiClient _api;
        private readonly Label _code;
        private readonly Timer _poll = new Timer();
        /// <summary>
        /// Read and written only on the UI thread: set before Task.Run, cleared in the BeginInvoke
        /// callback, so ticks that arrive while a request is pending are skipped.
        /// </summary>
        private bool _polling;

        public ActivateForm(Config cfg, ApiClient api)
        {
            _cfg = cfg;
            _api = api;
            // 演示模式没有服务器，使用本地演示设备码
            if (cfg.Demo && string.IsNullOrEmpty(cfg.DeviceCode)) cfg.DeviceCode = "DEMO01";

            Text = "设备激活";
            ClientSize = new Size(420, 220);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            _code = new Label { Text = cfg.DeviceCode, Font = new Font(Font.FontFamily, 36, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
            Label hint = new Label { Text = "请老师在管理端输入此设备码，绑定本教室", TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Bottom, Height = 50 };
            Controls.Add(_code);
            Controls.Add(hint);

            _poll.Interval = 3000;
            _poll.Tick += delegate { Poll(); };
            // 演示模式在第一次轮询时绑定，先让设备码显示一会儿
            Shown += delegate { _poll.Start(); if (!_cfg.Demo) Poll(); };
            FormClosed += delegate { _poll.Stop(); };
        }

        public void ShowFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        private void Poll()
        {
            if (_cfg.Demo) { Bind("三年级2班"); return; }
            if (_polling) return;
            _polling = true;
            Task.Run(() =>
            {
                ActivateResp a = _api.Activate(_cfg.Uuid);
                BeginInvoke((Action)delegate
                {
                    _polling = false;
                    // A null reply means the request failed and ApiClient has logged it; the next
                    // tick simply tries again.
                    if (a == null) return;
                    // A new code from the server updates the label and Config in memory only; it
                    // reaches config.json when Bind calls Save.
                    if (!string.IsNullOrEmpty(a.device_code)) _code.Text = _cfg.DeviceCode = a.device_code;
                    if (a.bound) Bind(a.room_name);
                });
            });
        }

        private void Bind(string room)
        {
            // In demo mode Save returns without writing, so a demo binding lives only in this
            // run's Config.
            _cfg.Bound = true;
            _cfg.RoomName = room;
            _cfg.Save();
            ApiClient.Log("设备已绑定教室: " + room);
            Close();
        }
    }
}
