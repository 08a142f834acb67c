/*
 * Holds the device settings as public fields and stores them as JSON in config.json next to the
 * executable. Load falls back to defaults when the file is missing or cannot be read or parsed,
 * logging the failure. Save writes every field except Demo, does nothing in demo mode and logs
 * instead of throwing.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace ClassBroadcast
{
    /// <summary>
    /// 设备配置，保存在程序旁的 config.json。
    /// </summary>
    public class Config
    {
        private static readonly string FilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        /// <summary>
        /// Used when config.json is missing or has no ServerUrl.
        /// </summary>
        public string ServerUrl = "http://127.0.0.1:3232";
        public string Uuid;
        public string DeviceCode;
        public string DeviceToken;
        public string RoomName;
        public bool Bound;
        public long LastMsgId;
        // Set from --demo only; never written, and a demo run leaves config.json as it was.
        [ScriptIgnore]
        public bool Demo;

        public static Config Load()
        {
            try
            {
                // Fields missing from the JSON keep their initial values, because the serializer
                // fills a newly constructed Config.
                if (File.Exists(FilePath)) return Js.Deserialize<Config>(File.ReadAllText(FilePath)) ?? new Config();
            }
            catch (Exception ex) { ApiClient.Log("读取 config.json 失败: " + ex.Message); }
            return new Config();
        }

        public void Save()
        {
            if (Demo) return;
            // Locks the shared static serializer so that Saves from different threads write the
            // file one at a time.
            lock (Js)
            {
                try { File.WriteAllText(FilePath, Js.Serialize(this)); }
                catch (Exception ex) { ApiClient.Log("保存 config.json 失败: " + ex.Message); }
            }
        }
    }
}
