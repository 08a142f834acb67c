/*
 * Shows a fixed status panel with the device code, bound room and server, plus a button that runs
 * the testBroadcast callback. The text is rebuilt from the shared Config on every visibility
 * change, so showing the panel again picks up later edits to that Config.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClassBroadcast
{
    /// <summary>
    /// 主面板：设备码、绑定教室、服务器，以及测试播报按钮。
    /// </summary>
    public class MainPanelForm : Form
    {
        private readonly Label _state = new Label { Location = new Point(20, 20), Size = new Size(380, 90) };

        public MainPanelForm(Config cfg, Action testBroadcast)
        {
            Text = "教室语音播报接收端";
            ClientSize = new Size(420, 170);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            Button test = new Button { Text = "测试播报", Location = new Point(20, 120), Size = new Size(100, 32) };
            test.Click += delegate { testBroadcast(); };
            Controls.Add(_state);
            Controls.Add(test);
            // 每次显示时刷新状态，绑定可能已在面板关闭期间完成
            VisibleChanged += delegate
            {
                // In demo mode the server line says so instead of showing the URL, which is never
                // contacted.
                _state.Text = "设备码：" + cfg.DeviceCode
                    + "\n绑定教室：" + (cfg.Bound ? cfg.RoomName : "未绑定")
                    + "\n服务器：" + (cfg.Demo ? "演示模式" : cfg.ServerUrl);
            };
        }
    }
}
