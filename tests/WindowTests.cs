/*
 * Exercises the client's WinForms windows in-process, closing each modal dialog from a `Shown`
 * handler or a timer so that `ShowDialog` returns and its results can be asserted. Non-public
 * members (`OnClick`, `ShowPanel`) are reached through reflection. Only the activation test talks
 * to the shared stub server; the tray test points at an unreachable address so that no server data
 * arrives.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ClassBroadcast.Tests
{
    // Forms open under xvfb-run; they run in the stub collection, one at a time.
    [Collection("stub")]
    public class WindowTests
    {
        private readonly StubServer _stub;

        public WindowTests(StubServer stub) { _stub = stub; }

        private static Button FindButton(Form f, string text)
        {
            // Searches only the form's direct child controls and throws unless exactly one button
            // has this text.
            return f.Controls.OfType<Button>().Single(b => b.Text == text);
        }

        [Fact]
        public void BindRequestForm_AgreeIsYes_RejectIsNo()
        {
            // Each pair is a button text and the dialog result that clicking it must produce.
            foreach (var pair in new[] { Tuple.Create("同意", DialogResult.Yes), Tuple.Create("拒绝", DialogResult.No) })
            {
                using (BindRequestForm f = new BindRequestForm("张老师", "三年级2班"))
                {
                    // The click waits for `Shown` because `ShowDialog` blocks; it must close the
                    // dialog, or the test would hang.
                    f.Shown += delegate { FindButton(f, pair.Item1).PerformClick(); };
                    Assert.Equal(pair.Item2, f.ShowDialog());
                }
            }
        }

        [Fact]
        public void PopupForm_ClickReportsReadOnceAndCloses()
        {
            int calls = 0;
            string action = null;
            PopupForm f = new PopupForm(new MessageDto { id = 7, sender = "张老师", content = "集合" }, a => { calls++; action = a; });
            // `OnClick` is protected on `Control`, so reflection raises a click on the form
            // surface itself.
            MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            f.Shown += delegate
            {
                click.Invoke(f, new object[] { EventArgs.Empty });
                // The second click checks that the read callback fires only once.
                click.Invoke(f, new object[] { EventArgs.Empty });
            };
            f.ShowDialog();
            Assert.Equal(1, calls);
            Assert.Equal("read", action);
            Assert.False(f.Visible);
        }

        [Fact]
        public void TrayTestBroadcast_ShowsPopup_KeepsPullPosition()
        {
            // With no server, only the panel's local test broadcast plays.
            Config cfg = new Config { ServerUrl = "http://127.0.0.1:1", Uuid = "uuid-tray", DeviceCode = "123456", Bound = true, RoomName = "测试班", LastMsgId = 40 };
            TrayAppContext tray = new TrayAppContext(cfg);
            int shown = 0;
            // Every 200 ms, this closes and counts any open popup, keeping the test from blocking
            // on it.
            Timer close = new Timer { Interval = 200 };
            close.Tick += delegate { foreach (PopupForm p in Application.OpenForms.OfType<PopupForm>().ToList()) { shown++; p.Close(); } };
            close.Start();
            typeof(TrayAppContext).GetMethod("ShowPanel", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, null);
            using (MainPanelForm panel = Application.OpenForms.OfType<MainPanelForm>().Single())
                FindButton(panel, "测试播报").PerformClick();
            close.Stop();
            Assert.Equal(1, shown);
            // The test message is no server message, so the pull position stays.
            Assert.Equal(40, cfg.LastMsgId);
        }

        [Fact]
        public void ActivateForm_ClosesBoundOnceServerBindsDevice()
        {
            Config cfg;
            // Passing a null room leaves the device activated but unbound, so the form starts
            // waiting for a bind.
            ApiClient api = _stub.NewDevice(null, out cfg);
            using (ActivateForm f = new ActivateForm(cfg, api))
            {
                Timer bind = new Timer { Interval = 1000 };
                bind.Tick += delegate
                {
                    // Stopping first makes this tick run only once.
                    bind.Stop();
                    _stub.Post("/stub/bind-request", new { device_code = cfg.DeviceCode, nickname = "张老师", room_name = "激活班" });
                    api.BindReply(api.PendingBinds().binds.Single().request_id, "approve");
                };
                Timer giveUp = new Timer { Interval = 20000 };
                // After 20 s the form is closed so a failed bind ends in assertion failures
                // instead of a hang.
                giveUp.Tick += delegate { giveUp.Stop(); f.Close(); };
                f.Shown += delegate { bind.Start(); giveUp.Start(); };
                f.ShowDialog();
                giveUp.Stop();
            }
            // The form is expected to update the same `Config` object when the server reports the
            // bind.
            Assert.True(cfg.Bound);
            Assert.Equal("激活班", cfg.RoomName);
        }
    }
}
