using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using VelneVik.Helpers;

namespace VelneVik.Views
{
    /// <summary>
    /// 壁纸大图预览：the image or the video at 80% of the work area; a click or Esc closes it.
    /// </summary>
    public partial class WallpaperPreviewWindow : Window
    {
        public WallpaperPreviewWindow(string file)
        {
            InitializeComponent();
            Width = SystemParameters.WorkArea.Width * 0.8;
            Height = SystemParameters.WorkArea.Height * 0.8;

            if (FileHelper.IsVideoFile(file))
            {
                PreviewImage.Visibility = Visibility.Collapsed;
                PreviewVideo.Visibility = Visibility.Visible;
                PreviewVideo.Source = new Uri(file);
            }
            else
            {
                // The window size in device pixels bounds the decode.
                var dpi = VisualTreeHelper.GetDpi(this);
                PreviewImage.Source = BoundedBitmapLoader.Load(file,
                    (int)(Width * dpi.DpiScaleX), (int)(Height * dpi.DpiScaleY));
            }
        }

        private void OnPreviewClick(object sender, MouseButtonEventArgs e) => Close();

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }
    }
}
