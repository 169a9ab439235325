using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace RendaVik;

/// <summary>
/// 更新器中转：把服务端发布的更新器文件（LanmeFen）同步到客户端目录。
/// Every changed file is downloaded into a temporary file beside its target and checked first;
/// only when all of them are complete does it wait for the old updater to exit and move them into
/// place, so a failed download leaves the current updater untouched.
/// </summary>
public class UpdaterRelay
{
    private readonly string _baseDir;
    private readonly HttpClient _client;
    private readonly Func<CancellationToken, Task> _waitForUpdaterExit;

    public UpdaterRelay(string baseDir, HttpClient client, Func<CancellationToken, Task> waitForUpdaterExit)
    {
        _baseDir = baseDir;
        _client = client;
        _waitForUpdaterExit = waitForUpdaterExit;
    }

    /// <summary>
    /// Request paths are relative, so they are appended to the client's BaseAddress. Files whose
    /// local md5 already matches are skipped; when nothing differs, nothing is replaced and the
    /// wait for the old updater is not needed.
    /// </summary>
    public async Task ApplyAsync(CancellationToken cancellationToken)
    {
        var manifest = await _client.GetFromJsonAsync<List<UpdaterFile>>("api/updater/manifest", cancellationToken)
            ?? [];

        var root = Path.GetFullPath(_baseDir);
        var changed = manifest
            .Select(file => (File: file, Target: UpdateFileTransfer.ResolvePath(root, file.FilePath)))
            .Where(d => !File.Exists(d.Target) || !string.Equals(UpdateFileTransfer.ComputeMd5(d.Target), d.File.Md5, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (changed.Count == 0) return;

        // 先下载到同目录的临时文件，校验通过后，旧更新器退出才能覆盖它的文件
        await UpdateFileTransfer.ReplaceVerifiedAsync(changed.Select(d => d.Target).ToList(),
            (i, temp) => UpdateFileTransfer.DownloadVerifiedAsync(_client,
                $"api/updater/file?path={Uri.EscapeDataString(changed[i].File.FilePath)}",
                temp, changed[i].File.FilePath, changed[i].File.Md5, cancellationToken),
            () => _waitForUpdaterExit(cancellationToken));
    }

    private sealed class UpdaterFile
    {
        [JsonPropertyName("filePath")]
        public string FilePath { get; set; } = "";

        [JsonPropertyName("fileSize")]
        public long FileSize { get; set; }

        [JsonPropertyName("md5")]
        public string Md5 { get; set; } = "";
    }
}
