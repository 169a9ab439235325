using System.IO;
using System.Windows.Media.Imaging;

namespace VelneVik.Helpers;

/// <summary>
/// 统一使用 DecodePixel，避免扩展屏高分辨率图片按原始像素进入显存和内存。
/// </summary>
public static class BoundedBitmapLoader
{
    public static BitmapImage Load(string path, int maxWidth, int maxHeight)
    {
        using var stream = File.OpenRead(path);
        // DelayCreation reads only the header to learn the pixel size.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
        var frame = decoder.Frames[0];
        var (decodeWidth, decodeHeight) = RenderResourceLimits.Fit(frame.PixelWidth, frame.PixelHeight, maxWidth, maxHeight);
        // The decoder moved the stream, so it is rewound for BitmapImage to read from the start.
        stream.Position = 0;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes during EndInit, so the stream can close on return. Freeze lets other
        // threads use the image.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.DecodePixelWidth = decodeWidth;
        bitmap.DecodePixelHeight = decodeHeight;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
