/*
 * Shows one message full-screen on top of everything, plays its audio and reports read through
 * onDone when the user clicks. Play runs once the form is shown. Without a file it speaks the
 * text. Otherwise a pool thread downloads the file to a temp WAV named by the message id, and a
 * SoundPlayer starts back on the UI thread. Done and FormClosed both stop the sound. _done limits
 * Done to one callback and stops a download that ends after the click from starting playback.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Net;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ClassBroadcast
{
    /// <summary>
    /// 全屏弹出一条广播并播放语音（voice_file，其次 tts_file，都没有则朗读正文）；单击任意处关闭。
    /// </summary>
    public class PopupForm : Form
    {
        private readonly MessageDto _msg;
        private readonly Action<string> _onDone;
        private SoundPlayer _player;
        private SpeechSynthesizer _speech;
        /// <summary>
        /// Touched only on the UI thread, from click handlers and the BeginInvoke callback.
        /// </summary>
        private bool _done;

        public PopupForm(MessageDto msg, Action<string> onDone)
        {
            _msg = msg;
            _onDone = onDone;
            Text = "教室广播";
            FormBorderStyle = FormBorderStyle.None;
            // 覆盖整个屏幕；没有窗口管理器时 Maximized 不生效，所以直接给出屏幕边界
            StartPosition = FormStartPosition.Manual;
            Bounds = Screen.PrimaryScreen.Bounds;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(0, 70, 140);
            ForeColor = Color.White;

            Controls.Add(new Label { Text = msg.content, Font = new Font(Font.FontFamily, 40, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill });
            Controls.Add(new Label { Text = msg.sender, Font = new Font(Font.FontFamily, 28), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = 120 });
            Controls.Add(new Label { Text = "单击屏幕关闭", Font = new Font(Font.FontFamily, 14), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Bottom, Height = 60 });
            // The labels cover the form, so clicks mostly land on them; each label and the form
            // itself are wired to Done.
            foreach (Control c in Controls) c.Click += delegate { Done(); };
            Click += delegate { Done(); };
            Shown += delegate { Play(); };
            FormClosed += delegate { StopSound(); };
        }

        private void Play()
        {
            // voice_file wins when it is non-empty; with voice_file empty and tts_file set,
            // tts_file is played.
            string file = string.IsNullOrEmpty(_msg.voice_file) ? _msg.tts_file : _msg.voice_file;
            if (string.IsNullOrEmpty(file))
            {
                _speech = new SpeechSynthesizer();
                _speech.SpeakAsync(_msg.content);
                return;
            }
            Task.Run(() =>
            {
                try
                {
                    // The name depends only on the id, so the same message reuses and overwrites
                    // one temp file.
                    string path = Path.Combine(Path.GetTempPath(), "broadcast_" + _msg.id + ".wav");
                    using (WebClient wc = new WebClient()) wc.DownloadFile(file, path);
                    BeginInvoke((Action)delegate
                    {
                        // A click while the download was running has already set _done, so nothing
                        // plays.
                        if (_done) return;
                        _player = new SoundPlayer(path);
                        _player.Play();
                    });
                }
                catch (Exception ex) { ApiClient.Log("语音播放失败 #" + _msg.id + ": " + ex.Message); }
            });
        }

        private void StopSound()
        {
            try
            {
                if (_player != null) _player.Stop();
                // The synthesizer is cancelled, disposed and cleared, so the second StopSound
                // (Done, then FormClosed) skips it; the player is only stopped again.
                if (_speech != null) { _speech.SpeakAsyncCancelAll(); _speech.Dispose(); _speech = null; }
            }
            catch { }
        }

        private void Done()
        {
            if (_done) return;
            _done = true;
            StopSound();
            // Called before Close and only here, so closing the form without a click stops the
            // sound but never reports read.
            if (_onDone != null) _onDone("read");
            Close();
        }
    }
}
