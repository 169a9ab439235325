using System;
using System.IO;

namespace VelneVik.Helpers;

/// <summary>将配置中的安装目录文件转换为可随目录迁移的格式。</summary>
public static class PortablePath
{
    private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>保存安装目录内文件时使用相对路径；安装目录外文件保持兼容地保存绝对路径。</summary>
    public static string ToStored(string path)
    {
        // Blank input is returned as is.
        if (string.IsNullOrWhiteSpace(path)) return path;
        var full = Path.GetFullPath(ToAbsolute(path));
        var baseFull = Path.GetFullPath(BaseDir);
        // Inside the base directory the stored form is relative: base C:\App\ with
        // C:\App\img\a.png gives img\a.png. The prefix match ignores case.
        return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)
            ? full.Substring(baseFull.Length).TrimStart('\\', '/')
            : full;
    }

    /// <summary>读取时将相对路径还原到当前安装目录。</summary>
    public static string ToAbsolute(string storedPath)
    {
        if (string.IsNullOrWhiteSpace(storedPath)) return storedPath;
        // Rooted paths are returned unchanged. Relative ones resolve against the current base
        // directory.
        return Path.IsPathRooted(storedPath)
            ? storedPath
            : Path.Combine(BaseDir, storedPath);
    }
}
