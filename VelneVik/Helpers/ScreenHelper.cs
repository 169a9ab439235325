using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;

namespace VelneVik.Helpers;

/// <summary>副屏探测与壁纸日志</summary>
public static class ScreenHelper
{
    /// <summary>
    /// The first non-primary screen with a real size. With requireRealSize false a screen that
    /// reports an empty size also counts.
    /// </summary>
    public static Screen? GetSecondaryScreen(bool requireRealSize)
    {
        return Screen.AllScreens.FirstOrDefault(s => !s.Primary &&
            (!requireRealSize || (s.Bounds.Width > 0 && s.Bounds.Height > 0)));
    }

    /// <summary>副屏区域（设备像素），没有副屏时为 Rect.Empty。</summary>
    public static Rect GetSecondaryScreenBounds()
    {
        var screen = GetSecondaryScreen(true);
        if (screen == null) return Rect.Empty;
        return new Rect(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height);
    }

    /// <summary>Appends one timestamped line to wallpaper.log beside RuntimeDiagnostics' runtime.log.</summary>
    public static void LogWallpaper(string message) => RuntimeDiagnostics.AppendLog("wallpaper.log", message);
}
