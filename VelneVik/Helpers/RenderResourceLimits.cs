using System;

namespace VelneVik.Helpers;

/// <summary>Pure sizing/safety checks for rendering.</summary>
public static class RenderResourceLimits
{
    public static (int Width, int Height) Fit(int width, int height, int maxWidth, int maxHeight)
    {
        if (width <= 0 || height <= 0 || maxWidth <= 0 || maxHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "图像尺寸必须为正数");
        // Never scales up. For 4000x3000 into 1920x1080 the scale is 0.36, giving 1440x1080. Sizes
        // are truncated and are at least 1.
        var scale = Math.Min(1d, Math.Min(maxWidth / (double)width, maxHeight / (double)height));
        return (Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)));
    }

    /// <summary>
    /// Long arithmetic avoids overflow. The area cap equals 4096x2048, so 4096x4096 fails.
    /// </summary>
    public static bool IsSafeCapture(long width, long height) =>
        width > 0 && height > 0 && width <= 4096 && height <= 4096 && width * height <= 8_388_608;
}
