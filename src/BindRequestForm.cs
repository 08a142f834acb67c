/*
 * Builds a fixed-size, topmost dialog whose two buttons set DialogResult Yes or No and close it
 * when it is shown modally. AcceptButton makes Enter mean Yes; no CancelButton is set, so Esc does
 * nothing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ClassBroadcast
{
    /// <summary>
    /// 询问是否允许某位老师把本机绑定到某个教室：同意为 Yes，拒绝为 No，直接关闭两者都不是。
    /// </summary>
    public class BindRequestForm : Form
    {
        public BindRequestForm(string nickname, string roomName)
        {
            Text = "绑定申请";
            ClientSize = new Size(400, 160);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            TopMost = true;

            Controls.Add(new Label { Text = "老师「" + nickname + "」申请将本设备绑定到教室「" + roomName + "」，是否同意？", Location = new Point(20, 20), Size = new Size(360, 60) });
            Button yes = new Button { Text = "同意", DialogResult = DialogResult.Yes, Location = new Point(200, 100), Size = new Size(80, 32) };
            Button no = new Button { Text = "拒绝", DialogResult = DialogResult.No, Location = new Point(300, 100), Size = new Size(80, 32) };
            Controls.Add(yes);
            Controls.Add(no);
            AcceptButton = yes;
        }
    }
}
