// 管理后台替身（stand-in for the admin server）: a plain local replacement of the café admin server,
// the licence server that also commands the clients. It serves the protocol that 旺牛助手 and LanmeFen
// speak, on 127.0.0.1 with the port from --urls. Its licence check ALWAYS refuses: it issues no
// licence and no token. Releases and updater files are served from the folders named by the
// settings ReleasesDir and UpdaterDir (appsettings.json or --ReleasesDir=... on the command line).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.SignalR;

// appsettings.json is read from the program's own folder, whatever folder it is started in.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.Services.AddSignalR();
var app = builder.Build();

var releasesDir = Path.GetFullPath(app.Configuration["ReleasesDir"] ?? "releases");
var updaterDir = Path.GetFullPath(app.Configuration["UpdaterDir"] ?? "updater");
var voices = app.Configuration.GetSection("Voices").Get<List<ServerVoice>>() ?? new();
var names = new ConcurrentDictionary<string, string>();

// --- 授权 ---
app.MapPost("/api/client/auth", (AuthRequest request) =>
{
    return Results.Json(new
    {
        success = false,
        message = "授权验证未通过：本地替身服务器不签发授权",
        token = "",
        expireTime = (DateTime?)null,
        netbarName = "",
        isNewNetbar = false
    });
});

app.MapPost("/api/client/name", (NameRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Hwid) || string.IsNullOrWhiteSpace(request.Name))
        return Results.BadRequest(new { success = false, message = "名称或机器码为空" });
    names[request.Hwid] = request.Name;
    return Results.Json(new { success = true });
});

// --- 版本更新 ---
app.MapGet("/api/version/check", (string? currentVersion) =>
{
    var current = ParseVersion(currentVersion);
    var releases = ListReleases(releasesDir);
    var latest = releases.LastOrDefault();
    if (current == null || latest == null || latest.Version <= current)
        return Results.Json(new { hasUpdate = false, latestVersion = latest?.Name ?? currentVersion ?? "", isImportant = false });

    var newer = releases.Where(r => r.Version > current).Reverse().ToList();
    var notes = newer.Select(r => ReadNote(releasesDir, r.Name)).ToList();
    var oldFiles = Manifest(Path.Combine(releasesDir, currentVersion!.Trim()));
    var newFiles = Manifest(Path.Combine(releasesDir, latest.Name));
    var added = newFiles.Where(f => !oldFiles.ContainsKey(f.Key)).Select(f => f.Value).ToList();
    var modified = newFiles.Where(f => oldFiles.TryGetValue(f.Key, out var old) && old.Md5 != f.Value.Md5).Select(f => f.Value).ToList();
    var deleted = oldFiles.Keys.Where(path => !newFiles.ContainsKey(path)).Select(path => new { filePath = path }).ToList();
    return Results.Json(new
    {
        hasUpdate = true,
        latestVersion = latest.Name,
        isImportant = notes.Any(n => n.IsImportant),
        releaseNotes = notes,
        files = new { added, modified, deleted },
        totalSize = added.Concat(modified).Sum(f => f.FileSize)
    });
});

app.MapGet("/api/version/file", (string version, string path) =>
    ServeFile(releasesDir, version + "/" + path));

app.MapGet("/api/updater/manifest", () => Results.Json(Manifest(updaterDir).Values));
app.MapGet("/api/updater/file", (string path) => ServeFile(updaterDir, path));

// --- 语音合成 ---
app.MapGet("/api/tts/voices", () => Results.Json(voices));

app.MapPost("/api/tts/synthesize", (SynthesizeRequest request) =>
{
    if (string.IsNullOrWhiteSpace(request.Text) || voices.All(v => v.VoiceName != request.VoiceName))
        return Results.BadRequest(new { success = false, message = "文本为空或音色不存在" });
    return Results.File(ToneWave(request.Text, request.Volume, request.Rate), "audio/wav");
});

// --- 远程指令 ---
app.MapHub<ClientHub>("/hubs/client");

app.MapPost("/api/admin/command", async (CommandRequest request, IHubContext<ClientHub> hub) =>
{
    var clients = hub.Clients.Group(request.Hwid ?? "");
    switch (request.Command)
    {
        case "LicenseUpdated":
            // 授权替身不签发授权：只转发已经过去的到期时间
            if (!DateTime.TryParse(request.Argument, out var expireTime) || expireTime >= DateTime.Now)
                return Results.BadRequest(new { success = false, message = "替身只转发已过期的到期时间" });
            await clients.SendAsync(request.Command, request.Argument);
            break;
        case "NameUpdated":
        case "ForceUpdate":
            await clients.SendAsync(request.Command, request.Argument ?? "");
            break;
        case "RestartClient":
        case "Kick":
            await clients.SendAsync(request.Command);
            break;
        default:
            return Results.BadRequest(new { success = false, message = "未知指令" });
    }
    return Results.Json(new { success = true });
});

app.MapGet("/api/admin/clients/{hwid}", (string hwid) =>
    names.TryGetValue(hwid, out var name) ? Results.Json(new { hwid, name }) : Results.NotFound());

app.Run();

static Version? ParseVersion(string? text) =>
    Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var version) ? version : null;

/// <summary>Release folders are named by version; oldest first.</summary>
static List<Release> ListReleases(string root)
{
    if (!Directory.Exists(root)) return new();
    return Directory.GetDirectories(root)
        .Select(dir => Path.GetFileName(dir))
        .Select(name => new Release(name, ParseVersion(name)!))
        .Where(r => r.Version != null)
        .OrderBy(r => r.Version)
        .ToList();
}

/// <summary>Release notes come from &lt;version&gt;.json beside the release folder, when present.</summary>
static ReleaseNote ReadNote(string root, string version)
{
    var path = Path.Combine(root, version + ".json");
    var note = File.Exists(path)
        ? System.Text.Json.JsonSerializer.Deserialize<ReleaseNote>(File.ReadAllText(path), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))
        : null;
    return (note ?? new ReleaseNote()) with { Version = version };
}

/// <summary>Every file under root by its relative '/' path, with size and md5.</summary>
static Dictionary<string, FileEntry> Manifest(string root)
{
    var files = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
    if (!Directory.Exists(root)) return files;
    foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
    {
        var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
        using var stream = File.OpenRead(file);
        files[relative] = new FileEntry(relative, stream.Length, Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant());
    }
    return files;
}

/// <summary>A path that leaves the folder is refused.</summary>
static IResult ServeFile(string root, string relative)
{
    var rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
    var full = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('\\', '/')));
    if (!full.StartsWith(rootFull, StringComparison.Ordinal) || !File.Exists(full)) return Results.NotFound();
    return Results.File(File.ReadAllBytes(full), "application/octet-stream");
}

/// <summary>
/// A plain stand-in voice: one short tone a character (16 kHz, mono, 16-bit PCM), its pitch taken
/// from the character, its length from the rate (-10..10) and its loudness from the volume (0..100).
/// </summary>
static byte[] ToneWave(string text, int volume, int rate)
{
    const int sampleRate = 16000;
    var samplesPerChar = (int)(sampleRate * 0.15 * Math.Pow(0.95, Math.Clamp(rate, -10, 10)));
    var amplitude = short.MaxValue * Math.Clamp(volume, 0, 100) / 100.0 * 0.5;
    var samples = new short[text.Length * samplesPerChar];
    for (int i = 0; i < text.Length; i++)
    {
        var frequency = 300 + text[i] % 500;
        for (int n = 0; n < samplesPerChar; n++)
            samples[i * samplesPerChar + n] = (short)(amplitude * Math.Sin(2 * Math.PI * frequency * n / sampleRate));
    }
    using var stream = new MemoryStream();
    using var writer = new BinaryWriter(stream);
    writer.Write("RIFF"u8); writer.Write(36 + samples.Length * 2); writer.Write("WAVE"u8);
    writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
    writer.Write(sampleRate); writer.Write(sampleRate * 2); writer.Write((short)2); writer.Write((short)16);
    writer.Write("data"u8); writer.Write(samples.Length * 2);
    foreach (var sample in samples) writer.Write(sample);
    writer.Flush();
    return stream.ToArray();
}

/// <summary>Each client joins the group of its hwid, so a command reaches that machine.</summary>
class ClientHub : Hub
{
    public override async Task OnConnectedAsync()
    {
        var hwid = Context.GetHttpContext()?.Request.Query["hwid"].ToString();
        if (!string.IsNullOrEmpty(hwid)) await Groups.AddToGroupAsync(Context.ConnectionId, hwid);
        await base.OnConnectedAsync();
    }
}

record AuthRequest(string? UserName, string? Hwid, string? Version);
record NameRequest(string? Name, string? Hwid);
record SynthesizeRequest(string? Text, string? VoiceName, int Volume, int Rate);
record CommandRequest(string? Hwid, string? Command, string? Argument);
record ServerVoice(string DisplayName, string VoiceName, int ProviderId, string ProviderVoiceId);
record Release(string Name, Version Version);
record FileEntry(
    [property: JsonPropertyName("filePath")] string FilePath,
    [property: JsonPropertyName("fileSize")] long FileSize,
    [property: JsonPropertyName("md5")] string Md5);
record ReleaseNote
{
    public string Version { get; init; } = "";
    public string ReleaseDate { get; init; } = "";
    public string Content { get; init; } = "";
    public bool IsImportant { get; init; }
}
