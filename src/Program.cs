/*
 * Runs the receiver as a single instance. A named mutex detects a running copy. That copy is
 * signalled through a named event to show its panel, and this process then exits. The first
 * instance loads the config, sets demo mode from a --demo argument and runs the tray context until
 * the application exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ClassBroadcast
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            bool first;
            // The using block holds the owned mutex for all of Application.Run, so every later
            // start sees first as false.
            using (Mutex single = new Mutex(true, "ClassBroadcastReceiver_Single", out first))
            {
                if (!first)
                {
                    // 已有实例在运行：让它打开主面板，本进程退出
                    try { EventWaitHandle.OpenExisting("ClassBroadcastReceiver_ShowPanel").Set(); } catch { }
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Config cfg = Config.Load();
                // Demo is set after Load because it is never stored in the file.
                cfg.Demo = Array.IndexOf(args, "--demo") >= 0;
                ApiClient.Log("启动" + (cfg.Demo ? "（演示模式）" : "") + "，服务器: " + cfg.ServerUrl);
                Application.Run(new TrayAppContext(cfg));
            }
        }
    }
}
