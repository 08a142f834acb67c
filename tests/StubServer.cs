/*
 * Starts the built stub server as a child `dotnet` process for the tests and wraps its HTTP API.
 * The constructor finds the server DLL by walking up from the test output folder and picks a free
 * loopback port. It gives the server a fresh temporary files folder, then polls `/stub/state`
 * until the server answers. `Post`, `State`, `StateList` and `Device` exchange JSON through
 * `WebClient` and `JavaScriptSerializer`. `NewDevice` activates a client and can bind it to a room
 * through the stub. One instance is shared as the xUnit "stub" collection fixture, and `Dispose`
 * kills the process and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

namespace ClassBroadcast.Tests
{
    /// <summary>Starts the built stubs/server on a free loopback port, with its own files folder.</summary>
    public sealed class StubServer : IDisposable
    {
        public readonly string Url;
        public readonly string FilesDir;
        private readonly Process _proc;
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer();

        public StubServer()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "server"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'));
            // Searches every build configuration under `bin`; `First` throws if no build exists.
            string dll = Directory.GetFiles(Path.Combine(dir, "stubs", "server", "bin"), "StubServer.dll", SearchOption.AllDirectories).First();
            // Port 0 makes the OS assign a free port, and the listener is stopped so the server
            // can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            FilesDir = Path.Combine(Path.GetTempPath(), "stub-files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(FilesDir);
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" --urls " + Url + " --files \"" + FilesDir + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
            _proc = Process.Start(psi);
            // Up to 150 tries, 200 ms apart, gives roughly 30 seconds; `State` throws until the
            // server accepts connections.
            for (int i = 0; i < 150; i++)
            {
                try { State(); return; } catch { Thread.Sleep(200); }
            }
            throw new Exception("stub server did not start at " + Url);
        }

        public Dictionary<string, object> Post(string path, object body)
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                // `UploadString` sends a POST, and the JSON reply is read as a flat dictionary.
                return Js.Deserialize<Dictionary<string, object>>(wc.UploadString(Url + path, Js.Serialize(body)));
            }
        }

        public Dictionary<string, object> State()
        {
            using (WebClient wc = new WebClient { Encoding = Encoding.UTF8 })
                return Js.Deserialize<Dictionary<string, object>>(wc.DownloadString(Url + "/stub/state"));
        }

        /// <summary>One list of /stub/state: devices, confirms or bind_replies.</summary>
        public IEnumerable<Dictionary<string, object>> StateList(string name)
        {
            // The serializer returns a JSON array as a non-generic sequence of dictionaries, so
            // each element is cast.
            return ((System.Collections.IEnumerable)State()[name]).Cast<Dictionary<string, object>>();
        }

        public Dictionary<string, object> Device(string code)
        {
            // `Single` throws unless exactly one device has this code.
            return StateList("devices").Single(d => (string)d["device_code"] == code);
        }

        /// <summary>A registered device, bound to <paramref name="room"/> through a bind request it approves.</summary>
        public ApiClient NewDevice(string room, out Config cfg)
        {
            // A new UUID per call makes each device distinct on the shared server.
            cfg = new Config { ServerUrl = Url, Uuid = Guid.NewGuid().ToString("N") };
            ApiClient api = new ApiClient(cfg);
            ActivateResp a = api.Activate(cfg.Uuid);
            cfg.DeviceCode = a.device_code;
            cfg.DeviceToken = a.device_token;
            if (room != null)
            {
                Post("/stub/bind-request", new { device_code = cfg.DeviceCode, nickname = "张老师", room_name = room });
                // Assumes the bind request just posted is the only pending one for this device.
                api.BindReply(api.PendingBinds().binds.Single().request_id, "approve");
            }
            return api;
        }

        public void Dispose()
        {
            // Errors are ignored so disposal still reaches the folder cleanup.
            try { _proc.Kill(); _proc.WaitForExit(5000); } catch { }
            try { Directory.Delete(FilesDir, true); } catch { }
        }
    }

    /// <summary>
    /// One `StubServer` is shared by every test class in this collection, and xUnit runs those
    /// tests one after another.
    /// </summary>
    [CollectionDefinition("stub")]
    public class StubCollection : ICollectionFixture<StubServer> { }
}
