// Stand-in for the classroom broadcast server: the device side of the server contract in
// DESIGN.md, kept in memory, plus a /stub/ teacher side for tries and tests. Files (voice and
// tts WAV, updates named receiver-<version>.exe) are served from one folder, --files (default files/).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string filesDir = Path.GetFullPath(app.Configuration["files"] ?? "files");
Directory.CreateDirectory(filesDir);
app.UseWebSockets();
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(filesDir), RequestPath = "/files", ServeUnknownFileTypes = true });

var gate = new object();
var devices = new Dictionary<string, Device>();        // by uuid
var binds = new List<BindRequest>();
var messages = new List<(long Id, string Room, JsonObject Body)>();
var confirms = new List<object>();
var bindReplies = new List<object>();
var sockets = new List<(Device Device, WebSocket Socket, SemaphoreSlim Lock)>();

Device Auth(HttpContext ctx)
{
    string h = ctx.Request.Headers.Authorization.ToString();
    string token = h.StartsWith("Bearer ") ? h.Substring(7) : ctx.Request.Query["token"].ToString();
    lock (gate) return devices.Values.FirstOrDefault(d => d.Token == token && token != "");
}

async Task Push(Func<Device, bool> to, string json)
{
    List<(Device Device, WebSocket Socket, SemaphoreSlim Lock)> targets;
    lock (gate) targets = sockets.Where(s => to(s.Device)).ToList();
    foreach (var s in targets)
    {
        await s.Lock.WaitAsync();
        try { await s.Socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, default); }
        catch { }
        finally { s.Lock.Release(); }
    }
}

app.MapPost("/api/device/activate", (JsonObject body) =>
{
    string uuid = (string)body["uuid"];
    if (string.IsNullOrEmpty(uuid)) return Results.BadRequest();
    lock (gate)
    {
        if (!devices.TryGetValue(uuid, out var d))
            devices[uuid] = d = new Device { Uuid = uuid, Code = (100000 + devices.Count * 7919 % 900000).ToString(), Token = Guid.NewGuid().ToString("N") };
        return Results.Json(new { device_code = d.Code, device_token = d.Token, bound = d.Room != null, room_name = d.Room });
    }
});

app.MapGet("/api/device/pending-binds", (HttpContext ctx) =>
{
    var d = Auth(ctx);
    if (d == null) return Results.Unauthorized();
    lock (gate)
        return Results.Json(new { binds = binds.Where(b => b.Device == d && b.Reply == null).Select(b => new { request_id = b.Id, nickname = b.Nickname, room_name = b.Room }).ToList() });
});

app.MapPost("/api/device/bind-reply", (HttpContext ctx, JsonObject body) =>
{
    var d = Auth(ctx);
    if (d == null) return Results.Unauthorized();
    int id = (int)body["request_id"];
    string action = (string)body["action"];
    lock (gate)
    {
        var b = binds.FirstOrDefault(x => x.Id == id && x.Device == d && x.Reply == null);
        if (b == null) return Results.NotFound();
        b.Reply = action;
        if (action == "approve") d.Room = b.Room;
        bindReplies.Add(new { request_id = id, device_code = d.Code, action });
    }
    return Results.Json(new { ok = true });
});

app.MapPost("/api/device/heartbeat", (HttpContext ctx) =>
{
    var d = Auth(ctx);
    if (d == null) return Results.Unauthorized();
    lock (gate) d.Heartbeats++;
    return Results.Json(new { ok = true });
});

app.MapPost("/api/device/confirm", (HttpContext ctx, JsonObject body) =>
{
    var d = Auth(ctx);
    if (d == null) return Results.Unauthorized();
    lock (gate) confirms.Add(new { device_code = d.Code, id = (long)body["id"], action = (string)body["action"] });
    return Results.Json(new { ok = true });
});

app.MapGet("/api/device/pull", (HttpContext ctx, long after_id) =>
{
    var d = Auth(ctx);
    if (d == null) return Results.Unauthorized();
    lock (gate)
        return Results.Json(new { messages = messages.Where(m => m.Room == d.Room && m.Id > after_id).OrderBy(m => m.Id).Select(m => m.Body).ToList() });
});

app.MapGet("/api/receiver/version", () =>
{
    var newest = Directory.GetFiles(filesDir, "receiver-*.exe")
        .Select(f => Path.GetFileName(f))
        .Select(n => (Name: n, Ok: Version.TryParse(n.Substring(9, n.Length - 13), out var v), Version: v))
        .Where(x => x.Ok).OrderByDescending(x => x.Version).FirstOrDefault();
    return newest.Name == null ? Results.NotFound(new { error = "no update held" })
        : Results.Json(new { version = newest.Version.ToString(), url = "/files/" + newest.Name });
});

app.Map("/ws", async (HttpContext ctx) =>
{
    var d = Auth(ctx);
    if (!ctx.WebSockets.IsWebSocketRequest || d == null) { ctx.Response.StatusCode = 401; return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    var entry = (d, ws, new SemaphoreSlim(1));
    lock (gate) sockets.Add(entry);
    var buf = new byte[4096];
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var r = await ws.ReceiveAsync(buf, default);
            if (r.MessageType == WebSocketMessageType.Close) break;
            if (Encoding.UTF8.GetString(buf, 0, r.Count).Contains("\"pong\"")) lock (gate) d.Pongs++;
        }
    }
    catch { }
    lock (gate) sockets.Remove(entry);
});

// ---------- teacher side, for tries and tests ----------

app.MapPost("/stub/bind-request", (JsonObject body) =>
{
    lock (gate)
    {
        var d = devices.Values.FirstOrDefault(x => x.Code == (string)body["device_code"]);
        if (d == null) return Results.NotFound();
        var b = new BindRequest { Id = binds.Count + 1, Device = d, Nickname = (string)body["nickname"], Room = (string)body["room_name"] };
        binds.Add(b);
        return Results.Json(new { request_id = b.Id });
    }
});

app.MapPost("/stub/send", async (JsonObject body) =>
{
    string room = (string)body["room_name"];
    if (string.IsNullOrEmpty(room)) return Results.BadRequest(new { error = "room_name is required" });
    body.Remove("room_name");
    long id;
    lock (gate)
    {
        id = messages.Count + 1;
        body["id"] = id;
        messages.Add((id, room, body));
    }
    await Push(d => d.Room == room, body.ToJsonString());
    return Results.Json(new { id });
});

app.MapPost("/stub/ping", async () => { await Push(d => true, "{\"type\":\"ping\"}"); return Results.Json(new { ok = true }); });

app.MapGet("/stub/state", () =>
{
    lock (gate)
        return Results.Json(new
        {
            devices = devices.Values.Select(d => new { uuid = d.Uuid, device_code = d.Code, room_name = d.Room, heartbeats = d.Heartbeats, pongs = d.Pongs, online = sockets.Count(s => s.Device == d) }).ToList(),
            confirms,
            bind_replies = bindReplies,
        });
});

// The server pings every open socket now and then, as the device expects.
_ = Task.Run(async () => { while (true) { await Task.Delay(30000); await Push(d => true, "{\"type\":\"ping\"}"); } });

app.Run();

class Device
{
    public string Uuid, Code, Token, Room;
    public int Heartbeats, Pongs;
}

class BindRequest
{
    public int Id;
    public Device Device;
    public string Nickname, Room, Reply;
}
