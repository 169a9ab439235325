using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace RendaVik;

/// <summary>
/// 更新文件的下载与校验，客户端的 UpdaterRelay 与更新器 LanmeFen 共用（LanmeFen 以链接方式编译本文件）。
/// </summary>
public static class UpdateFileTransfer
{
    /// <summary>
    /// Paths from the server use '/' separators. A path that resolves outside the folder (rooted
    /// or climbing with "..") is refused before anything is written.
    /// </summary>
    public static string ResolvePath(string root, string relativePath)
    {
        var full = string.IsNullOrWhiteSpace(relativePath) ? root : Path.GetFullPath(Path.Combine(root, relativePath));
        var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        if (full.Length <= prefix.Length || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"更新文件路径无效：{relativePath}");
        return full;
    }

    /// <summary>
    /// Each target is first downloaded (download(index, temp)) into a temporary file beside it;
    /// only when all of them are in does beforeReplace run and each temp file move over its target.
    /// 失败时清理未移动的临时文件，已安装的文件保持不变。
    /// </summary>
    public static async Task ReplaceVerifiedAsync(IReadOnlyList<string> targets,
        Func<int, string, Task> download, Func<Task> beforeReplace)
    {
        var staged = new List<(string Temp, string Target)>();
        try
        {
            for (var i = 0; i < targets.Count; i++)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targets[i])!);
                var temp = targets[i] + ".download";
                staged.Add((temp, targets[i]));
                await download(i, temp);
            }

            await beforeReplace();
            foreach (var (temp, target) in staged)
                File.Move(temp, target, true);
            staged.Clear();
        }
        finally
        {
            foreach (var (temp, _) in staged)
            {
                try { File.Delete(temp); } catch { }
            }
        }
    }

    /// <summary>
    /// Downloads into temp and checks its md5; a mismatch throws, so the caller replaces nothing.
    /// </summary>
    public static async Task DownloadVerifiedAsync(HttpClient client, string requestUri, string temp,
        string filePath, string md5, CancellationToken cancellationToken)
    {
        using (var response = await client.GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var output = File.Create(temp);
            await source.CopyToAsync(output, cancellationToken);
        }

        if (!string.Equals(ComputeMd5(temp), md5, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"文件校验失败：{filePath}");
    }

    public static string ComputeMd5(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(MD5.HashData(stream));
    }
}
