using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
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
        var staged = new List<(string Temp, string Target)>();
        try
        {
            foreach (var file in manifest)
            {
                var target = ResolvePath(root, file.FilePath);
                if (File.Exists(target) && string.Equals(ComputeMd5(target), file.Md5, StringComparison.OrdinalIgnoreCase))
                    continue;

                // 先下载到同目录的临时文件，校验通过后再替换
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var temp = target + ".download";
                staged.Add((temp, target));
                using (var response = await _client.GetAsync(
                    $"api/updater/file?path={Uri.EscapeDataString(file.FilePath)}",
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                    await using var output = File.Create(temp);
                    await source.CopyToAsync(output, cancellationToken);
                }

                if (new FileInfo(temp).Length != file.FileSize ||
                    !string.Equals(ComputeMd5(temp), file.Md5, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"更新器文件校验失败：{file.FilePath}");
            }

            if (staged.Count == 0) return;

            // 旧更新器退出后才能覆盖它的文件
            await _waitForUpdaterExit(cancellationToken);
            foreach (var (temp, target) in staged)
                File.Move(temp, target, true);
            staged.Clear();
        }
        finally
        {
            // 失败时清理未移动的临时文件
            foreach (var (temp, _) in staged)
            {
                try { File.Delete(temp); } catch { }
            }
        }
    }

    /// <summary>
    /// Manifest paths use '/' separators. A path that resolves outside the base folder (rooted or
    /// climbing with "..") is refused before anything is written.
    /// </summary>
    private static string ResolvePath(string root, string relativePath)
    {
        var full = string.IsNullOrWhiteSpace(relativePath) ? root : Path.GetFullPath(Path.Combine(root, relativePath));
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (full.Length <= prefix.Length || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"更新器清单中的路径无效：{relativePath}");
        return full;
    }

    private static string ComputeMd5(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(MD5.HashData(stream));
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
