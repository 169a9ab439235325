using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelneVik.Helpers;
using VelneVik.Services;

namespace VelneVik.Views
{
    /// <summary>
    /// 副屏同步窗口：shows the customer a live copy of the recognition dialog on the secondary
    /// screen in extend mode, where the cursor is clipped to the primary screen and the customer
    /// cannot see the operator's screen.
    /// </summary>
    public partial class FaceSyncHUD : Window
    {
        private readonly RenZiXingService _service;
        private readonly DispatcherTimer _captureTimer;
        private IntPtr _target;

        public FaceSyncHUD(IntPtr target, RenZiXingService service)
        {
            InitializeComponent();
            _target = target;
            _service = service;

            _captureTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };
            _captureTimer.Tick += (s, e) => CaptureFrame();

            PlaceOnSecondaryScreen();
            Loaded += (s, e) =>
            {
                CaptureFrame();
                _captureTimer.Start();
            };
        }

        /// <summary>
        /// Called on every detection (the dialog appeared, moved or was resized): the new handle
        /// and size are picked up at once instead of on the next tick.
        /// </summary>
        public void SyncTargetWindow(IntPtr target, bool show)
        {
            _target = target;
            if (!show) return;
            PlaceOnSecondaryScreen();
            if (!IsVisible) Show();
            CaptureFrame();
            _captureTimer.Start();
        }

        protected override void OnClosed(EventArgs e)
        {
            _captureTimer.Stop();
            base.OnClosed(e);
        }

        /// <summary>
        /// The screen bounds are device pixels; WPF places windows in device-independent units,
        /// so they are divided by the DPI scale as WallpaperService does.
        /// </summary>
        private void PlaceOnSecondaryScreen()
        {
            var bounds = ScreenHelper.GetSecondaryScreenBounds();
            if (bounds.IsEmpty) return;
            var dpi = VisualTreeHelper.GetDpi(this);
            Left = bounds.Left / dpi.DpiScaleX;
            Top = bounds.Top / dpi.DpiScaleY;
            Width = bounds.Width / dpi.DpiScaleX;
            Height = bounds.Height / dpi.DpiScaleY;
        }

        /// <summary>
        /// PrintWindow with PW_RENDERFULLCONTENT also copies the camera preview the host draws
        /// with DirectX; where that flag is unknown (Win7) the plain call is the fallback. The
        /// size is checked first so a bogus rectangle never allocates a huge bitmap.
        /// </summary>
        private void CaptureFrame()
        {
            if (!_service.IsAuthenticated || _target == IntPtr.Zero) return;
            if (!IsWindow(_target) || !IsWindowVisible(_target) || IsIconic(_target)) return;

            IntPtr screenDc = IntPtr.Zero, memoryDc = IntPtr.Zero, bitmap = IntPtr.Zero;
            try
            {
                if (!Win32Helper.GetWindowRect(_target, out var rect)) return;
                int width = rect.Right - rect.Left;
                int height = rect.Bottom - rect.Top;
                if (!RenderResourceLimits.IsSafeCapture(width, height)) return;

                screenDc = GetDC(IntPtr.Zero);
                memoryDc = CreateCompatibleDC(screenDc);
                bitmap = CreateCompatibleBitmap(screenDc, width, height);
                var previous = SelectObject(memoryDc, bitmap);
                bool printed = PrintWindow(_target, memoryDc, PW_RENDERFULLCONTENT) || PrintWindow(_target, memoryDc, 0);
                // 转换前先取消选入，GetDIBits 要求位图不在任何 DC 中
                SelectObject(memoryDc, previous);
                if (!printed) return;

                var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                ImageMirror.Source = source;
                TxtWaiting.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                RuntimeDiagnostics.WriteException(ex);
            }
            finally
            {
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
                if (screenDc != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screenDc);
            }
        }

        // Win32 API declarations
        private const uint PW_RENDERFULLCONTENT = 0x00000002;

        [DllImport("user32.dll")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int cx, int cy);

        [DllImport("gdi32.dll")]
        private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr ho);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);
    }
}
