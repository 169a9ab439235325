// TEMPORARY compile skeleton (branch wip only): the helper of this issue deletes this file and writes the real classes.
#pragma warning disable CS0067
using System.Windows;
using System.Windows.Controls;
using VelneVik.Models;
using VelneVik.Services;

namespace VelneVik.Views
{
    public class WallpaperWindow : Window
    {
        public Image ImageA { get; } = new();
        public Image ImageB { get; } = new();
        public Image QRCodeImage { get; } = new();
        public MediaElement VideoPlayer { get; } = new();
        public void SetWallpaper(string path) => throw new NotImplementedException();
        public void ShowGuide(bool show) => throw new NotImplementedException();
    }
    public class WallpaperPreviewWindow : Window { public WallpaperPreviewWindow(string file) { } }
}
