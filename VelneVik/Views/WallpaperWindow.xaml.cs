using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using VelneVik.Helpers;
// 避免 WinForms 与 WPF 命名冲突
using WinForms = System.Windows.Forms;

namespace VelneVik.Views
{
    /// <summary>
    /// 副屏壁纸窗口。WallpaperService places, embeds and closes it and plays VideoPlayer; the
    /// window itself cross-fades the images and shows the QR code and the self-service guide.
    /// </summary>
    public partial class WallpaperWindow : Window
    {
        private static readonly Duration FadeDuration = new(TimeSpan.FromMilliseconds(800));

        /// <summary>
        /// The image on top. The next wallpaper goes on the other one, which is then raised and
        /// faded in over it.
        /// </summary>
        private Image _frontImage;

        public WallpaperWindow()
        {
            InitializeComponent();
            _frontImage = ImageA;
        }

        /// <summary>
        /// Decoded no larger than the screen the window is on (device pixels). A file that
        /// cannot be read keeps the current wallpaper.
        /// </summary>
        public void SetWallpaper(string path)
        {
            BitmapImage bitmap;
            try
            {
                var bounds = WinForms.Screen.FromHandle(new WindowInteropHelper(this).Handle).Bounds;
                bitmap = BoundedBitmapLoader.Load(path, bounds.Width, bounds.Height);
            }
            catch (Exception ex)
            {
                ScreenHelper.LogWallpaper($"[WallpaperWindow] 壁纸加载失败: {path} {ex.Message}");
                return;
            }

            var oldFront = _frontImage;
            var newFront = oldFront == ImageA ? ImageB : ImageA;
            newFront.Source = bitmap;
            Panel.SetZIndex(oldFront, 0);
            Panel.SetZIndex(newFront, 1);
            _frontImage = newFront;

            var fade = new DoubleAnimation(0, 1, FadeDuration);
            fade.Completed += (s, e) =>
            {
                // 淡入完成后释放被盖住的旧图；期间又换了图则不动
                if (_frontImage == newFront) oldFront.Source = null;
            };
            newFront.BeginAnimation(OpacityProperty, fade);
        }

        public void ShowGuide(bool show)
        {
            GuidePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Esc 手动关闭：goes through MainWindow.CloseWallpaper, so the service marks it manually
        /// closed and does not show it again on idle.
        /// </summary>
        private void OnWallpaperKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            (Application.Current.MainWindow as MainWindow)?.CloseWallpaper();
        }
    }
}
