/*
 * Looks for a newer receiver build on the server, downloads it to the temp folder and, from Loop,
 * starts it and ends this process. Loop checks once at once and then every 4 hours. Any error is
 * logged and retried at the next round. DownloadNewer returns null when the server's version is
 * missing, empty or not greater than this assembly's version.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;

namespace ClassBroadcast
{
    /// <summary>
    /// 启动时及此后每隔几小时检查新版本；有更新的版本就下载、启动它并退出本程序。
    /// </summary>
    public static class AutoUpdater
    {
        public static void Loop(string serverUrl)
        {
            while (true)
            {
                try
                {
                    string file = DownloadNewer(serverUrl);
                    if (file != null)
                    {
                        ApiClient.Log("启动新版本并退出: " + file);
                        Process.Start(file);
                        // Ends the whole process, not only this loop, so the freshly started build
                        // takes over.
                        Environment.Exit(0);
                    }
                }
                catch (Exception ex) { ApiClient.Log("自动更新失败: " + ex.Message); }
                Thread.Sleep(TimeSpan.FromHours(4));
            }
        }

        /// <summary>
        /// Downloads the server's newest version into the temp folder when it is newer than this
        /// assembly, and gives its path; otherwise null.
        /// </summary>
        public static string DownloadNewer(string serverUrl)
        {
            Uri root = new Uri(serverUrl.TrimEnd('/') + "/");
            using (WebClient wc = new WebClient())
            {
                var info = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, string>>(wc.DownloadString(new Uri(root, "api/receiver/version")));
                Version current = typeof(AutoUpdater).Assembly.GetName().Version;
                // new Version throws on a malformed string; Loop catches and logs that like any
                // other failure.
                if (!info.TryGetValue("version", out string v) || string.IsNullOrEmpty(v) || new Version(v) <= current) return null;
                Uri url = new Uri(root, info["url"]);
                // Keeps the server's file name, e.g. receiver-9.9.9.exe, and overwrites a file of
                // that name already in the temp folder.
                string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
                ApiClient.Log("发现新版本 " + v + "（当前 " + current + "），下载 " + url);
                wc.DownloadFile(url, path);
                return path;
            }
        }
    }
}
