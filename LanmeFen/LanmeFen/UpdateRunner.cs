using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using RendaVik;

namespace LanmeFen;

/// <summary>
/// 更新流程：检查新版本、等待旺牛助手退出、下载并校验文件、替换、删除多余文件、重新启动旺牛助手。
/// appDir is the folder LanmeFen.exe runs from, which is also the client's folder; nothing outside
/// it is written or deleted. No WPF types, so the window and the silent run share it.
/// </summary>
public class UpdateRunner : IDisposable
{
    private readonly string _appDir;
    private readonly HttpClient _client;

    /// <summary>
    /// 进度（0-100）与状态文字。Raised on the thread that continues the update, which is the UI
    /// thread when the window awaits it.
    /// </summary>
    public event Action<int, string>? ProgressChanged;

    /// <summary>
    /// The BaseAddress ends in "/" so relative request paths are appended to it, as in the
    /// client's PrepareUpdaterAsync. Each request may take up to 60 s.
    /// </summary>
    public UpdateRunner(string appDir, string serverUrl, string? token)
    {
        _appDir = Path.GetFullPath(appDir);
        _client = new HttpClient
        {
            BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60)
        };
        if (!string.IsNullOrEmpty(token))
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken)
    {
        var result = await _client.GetFromJsonAsync<UpdateCheckResult>(
            $"api/version/check?currentVersion={Uri.EscapeDataString(currentVersion)}", cancellationToken);
        return result ?? throw new InvalidDataException("服务器返回的更新信息无效");
    }

    /// <summary>
    /// Every added and modified file is downloaded into a temporary file beside its target and
    /// checked (md5) before any file is replaced, so a bad download leaves the installed
    /// version as it was. All paths are checked to stay inside appDir before anything is written.
    /// </summary>
    public async Task ApplyAsync(UpdateCheckResult result, CancellationToken cancellationToken)
    {
        var downloads = (result.Files?.Added ?? []).Concat(result.Files?.Modified ?? [])
            .Select(file => (File: file, Target: UpdateFileTransfer.ResolvePath(_appDir, file.FilePath)))
            .ToList();
        var deletions = (result.Files?.Deleted ?? [])
            .Select(file => UpdateFileTransfer.ResolvePath(_appDir, file.FilePath))
            .ToList();

        ProgressChanged?.Invoke(0, "正在等待旺牛助手退出...");
        await WaitForClientExitAsync(cancellationToken);

        var totalSize = Math.Max(1, downloads.Sum(d => d.File.FileSize));
        long doneSize = 0;
        await UpdateFileTransfer.ReplaceVerifiedAsync(downloads.Select(d => d.Target).ToList(),
            async (i, temp) =>
            {
                var file = downloads[i].File;
                ProgressChanged?.Invoke((int)(doneSize * 90 / totalSize), $"正在下载 {file.FilePath}（{i + 1}/{downloads.Count}）");
                await UpdateFileTransfer.DownloadVerifiedAsync(_client,
                    $"api/version/file?version={Uri.EscapeDataString(result.LatestVersion)}&path={Uri.EscapeDataString(file.FilePath)}",
                    temp, file.FilePath, file.Md5, cancellationToken);
                doneSize += file.FileSize;
            },
            () =>
            {
                // 全部校验通过后再替换
                ProgressChanged?.Invoke(90, "正在安装更新...");
                return Task.CompletedTask;
            });

        foreach (var path in deletions)
        {
            if (File.Exists(path)) File.Delete(path);
        }
        ProgressChanged?.Invoke(100, $"已更新到 {result.LatestVersion}");
    }

    /// <summary>
    /// 重新启动旺牛助手（与更新器同一目录）：更新完成后不带参数；未完成更新时带 --skip-update-check。
    /// </summary>
    public void StartClient(params string[] arguments)
    {
        var client = Path.Combine(_appDir, "VelneVik.exe");
        if (!File.Exists(client))
            throw new FileNotFoundException("未找到旺牛助手主程序", client);
        var startInfo = new ProcessStartInfo
        {
            FileName = client,
            WorkingDirectory = _appDir,
            UseShellExecute = false
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo);
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    /// <summary>
    /// The client shuts itself down right after starting the updater. Polls every 250 ms for at
    /// most 30 s; a client still running then fails the update, since its files are in use.
    /// </summary>
    private static async Task WaitForClientExitAsync(CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var running = Process.GetProcessesByName("VelneVik");
            var hasClient = running.Length > 0;
            foreach (var process in running) process.Dispose();
            if (!hasClient) return;
            if (DateTime.UtcNow >= deadline)
                throw new IOException("旺牛助手仍在运行，无法完成更新，请关闭后重试");
            await Task.Delay(250, cancellationToken);
        }
    }
}
