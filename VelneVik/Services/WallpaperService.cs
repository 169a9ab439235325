/*
 * Shows a borderless full-screen wallpaper window that steps through a list of image and video
 * files, and decides when and where it appears from the display mode string. Start checks the
 * mode. In "自助端模式" it shows a topmost window on the primary screen and polls idle time every
 * second. In "扩展模式" it shows the window only when a secondary screen exists, embeds it in the
 * desktop layer and clips the cursor to the primary screen. The _window field is the shared state:
 * null means nothing is shown, and ShowWindow, the idle tick and the cycling code all test it.
 * Static images advance on the cycle timer, while videos advance when playback ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VelneVik.Helpers;
using VelneVik.Views;

namespace VelneVik.Services;

public class WallpaperService : IDisposable
{
    /// <summary>
    /// CloseWindow always resets this to null, which lets ShowWindow create a fresh window next
    /// time.
    /// </summary>
    private WallpaperWindow? _window;
    private List<string> _imageFiles = [];
    /// <summary>
    /// Position in _imageFiles of the file on screen. SetWallpaperFiles resets it to 0 and
    /// NextImage wraps it.
    /// </summary>
    private int _currentIndex;
    private DispatcherTimer? _cycleTimer;
    private DispatcherTimer? _idleTimer;
    private int _idleDelaySeconds = 180;
    private bool _showQR;
    /// <summary>
    /// Only "自助端模式" and "扩展模式" are acted on. With any other value, Start stores its settings but
    /// opens no window and starts no timer.
    /// </summary>
    private string _displayMode = "扩展模式";
    /// <summary>
    /// Set by ManualClose to stop the idle tick from reopening the window. Only Start clears it.
    /// </summary>
    private bool _manualClosed;
    private int _cycleIntervalSeconds = 10;
    private bool _mute = true;
    /// <summary>
    /// Kept as a string and mapped to a WPF Stretch value when applied. Unrecognised values become
    /// Stretch.Fill.
    /// </summary>
    private string _stretch = "Fill";

    // Win32 API declarations
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr FindWindow(string? lpClassName, string? lpWindowName);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string? className, string? windowText);

    [DllImport("user32.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    private const int SW_SHOW = 5;

    public void Start(int idleDelaySeconds = 180, bool showQR = false, string displayMode = "扩展模式")
    {
        // A delay of zero or less falls back to 180, so Start(0) behaves like Start(180).
        _idleDelaySeconds = idleDelaySeconds > 0 ? idleDelaySeconds : 180;
        _showQR = showQR;
        _displayMode = displayMode;
        _manualClosed = false;

        // 如果图片列表为空，尝试提取默认内置壁纸
        if (_imageFiles.Count == 0)
        {
            // Runs only when no files were supplied. The extracted file then stays in the list
            // across Restart, because Stop does not clear it.
            string? defaultWallpaper = ExtractDefaultWallpaper();
            if (defaultWallpaper != null)
            {
                _imageFiles = new List<string> { defaultWallpaper };
            }
        }

        // 如果没有图片，无法启动
        if (_imageFiles.Count == 0)
            return;

        if (_displayMode == "自助端模式")
        {
            // 自助端模式：始终全屏显示壁纸
            ShowWindow();

            // The timer and its handler are created once and reused, so repeated Start calls never
            // attach OnIdleCheckTick twice.
            if (_idleTimer == null)
            {
                _idleTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _idleTimer.Tick += OnIdleCheckTick;
            }

            // 定时检测空闲，壁纸被关闭后重新显示
            _idleTimer.Start();
        }
        else if (_displayMode == "扩展模式")
        {
            // 扩展模式：有副屏时才全屏显示壁纸
            var secondaryScreen = ScreenHelper.GetSecondaryScreen(true);
            // Without a secondary screen, nothing is shown and no idle timer is started in this
            // mode.
            if (secondaryScreen != null)
            {
                // 启动时直接显示壁纸（不需要空闲检测）
                ShowWindow();
            }
        }
    }

    /// <summary>
    /// Stops idle polling and cycling, closes the window and releases the cursor clip. The file
    /// list and settings are kept for the next Start.
    /// </summary>
    public void Stop()
    {
        _idleTimer?.Stop();
        StopCycling();
        CloseWindow();
        UnclipCursor();
    }

    /// <summary>
    /// 手动关闭壁纸（用户手动关闭后不再自动显示，直到下次手动重启）
    /// </summary>
    public void ManualClose()
    {
        // The idle timer keeps running, so IsRunning can stay true. The flag only blocks the
        // tick's reopen branch.
        _manualClosed = true;
        CloseWindow();
        UnclipCursor();
    }

    public void Restart(int idleDelaySeconds = 180, bool showQR = false, string displayMode = "扩展模式")
    {
        Stop();
        Start(idleDelaySeconds, showQR, displayMode);
    }

    public void UpdateInterval(int seconds)
    {
        // Zero or less becomes 10. An existing timer takes the new interval at once; otherwise
        // StartCycling reads the field when it first creates the timer.
        _cycleIntervalSeconds = seconds > 0 ? seconds : 10;
        if (_cycleTimer != null)
            _cycleTimer.Interval = TimeSpan.FromSeconds(_cycleIntervalSeconds);
    }

    public void SetMute(bool mute)
    {
        _mute = mute;
        // The stored value is also applied to windows that ShowWindow creates later.
        if (_window != null)
            _window.VideoPlayer.IsMuted = mute;
    }

    public void SetStretch(string stretch)
    {
        _stretch = stretch;
        if (_window != null)
        {
            // Same mapping as in ShowWindow, e.g. "Uniform" gives Stretch.Uniform and "Center"
            // gives Stretch.Fill.
            var s = stretch switch
            {
                "UniformToFill" => Stretch.UniformToFill,
                "Uniform" => Stretch.Uniform,
                _ => Stretch.Fill
            };
            _window.VideoPlayer.Stretch = s;
            _window.ImageA.Stretch = s;
            _window.ImageB.Stretch = s;
        }
    }

    public void SetWallpaperFiles(List<string> files)
    {
        // Null becomes an empty list. The open window is not redrawn here, so the next advance
        // shows index 1, or index 0 for a one-item list. With an empty list, NextImage and
        // ShowCurrentImage return without change.
        _imageFiles = files ?? new();
        _currentIndex = 0;
    }

    /// <summary>
    /// 热更新配置，无需重启窗口（修复副屏切换后配置不生效的问题）
    /// </summary>
    public void UpdateConfig(int idleDelaySeconds, bool showQR, string displayMode)
    {
        // Values are stored as given, without the 180 fallback. When neither a window nor the idle
        // timer is active, nothing restarts.
        _idleDelaySeconds = idleDelaySeconds;
        _showQR = showQR;
        _displayMode = displayMode;

        // 如果窗口正在运行，重启以应用新配置
        if (_idleTimer?.IsEnabled == true || _window != null)
        {
            Restart(idleDelaySeconds, showQR, displayMode);
        }
    }

    private void OnIdleCheckTick(object? sender, EventArgs e)
    {
        var lii = new Win32Helper.LASTINPUTINFO();
        // GetLastInputInfo needs cbSize set to the struct size before the call.
        lii.cbSize = (uint)Marshal.SizeOf(typeof(Win32Helper.LASTINPUTINFO));
        if (Win32Helper.GetLastInputInfo(ref lii))
        {
            var lastInputTick = lii.dwTime;
            // Example: TickCount 500000 with last input at 440000 gives 60 seconds, below the
            // default 180, so no window opens.
            var idleTime = (uint)(Environment.TickCount - (int)lastInputTick) / 1000.0;

            if (idleTime >= _idleDelaySeconds)
            {
                // 空闲超过阈值，显示壁纸（值守状态）
                if (!_manualClosed && _window == null)
                {
                    // The null check means a run of ticks past the threshold opens the window only
                    // once.
                    ShowWindow();
                }
            }
            else if (_window != null && idleTime < 2)
            {
                // 用户刚有活动（空闲不足2秒）：关闭壁纸
                // 自助端模式保持壁纸显示
                if (_displayMode != "自助端模式")
                {
                    // Idle time under 2 seconds counts as fresh activity, and only then does the
                    // window close.
                    CloseWindow();
                }
            }
        }
    }

    /// <summary>
    /// The order matters: size the window in DIPs, configure it, Show it so the HWND exists, set
    /// device pixels, embed it, then start the content.
    /// </summary>
    private void ShowWindow()
    {
        if (_window != null) return;
        if (_imageFiles.Count == 0) return;

        _window = new WallpaperWindow
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false
        };

        // 获取目标屏幕
        var targetScreen = GetTargetScreen();
        // 先用未缩放的逻辑坐标定位，避免多屏下尺寸再次变形
        var dpi = VisualTreeHelper.GetDpi(_window);
        // Screen bounds are device pixels while WPF positions use device-independent units, so
        // each is divided by the DPI scale. For example, 3840 px at scale 1.5 gives 2560.
        _window.Left = targetScreen.Bounds.Left / dpi.DpiScaleX;
        _window.Top = targetScreen.Bounds.Top / dpi.DpiScaleY;
        _window.Width = targetScreen.Bounds.Width / dpi.DpiScaleX;
        _window.Height = targetScreen.Bounds.Height / dpi.DpiScaleY;

        // 自助端模式：Topmost 覆盖在桌面图标上
        // 扩展模式：保持嵌入桌面下方
        if (_displayMode == "自助端模式")
        {
            _window.Topmost = true;
        }

        // 加载二维码
        if (_showQR)
        {
            // The QR image is read from the Documents folder. A missing file leaves the image
            // collapsed.
            var qrPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "YswQRCode.bmp");
            if (File.Exists(qrPath))
            {
                _window.QRCodeImage.Source = new BitmapImage(new Uri(qrPath));
                _window.QRCodeImage.Visibility = Visibility.Visible;
            }
            else
            {
                _window.QRCodeImage.Visibility = Visibility.Collapsed;
            }
        }
        else
        {
            _window.QRCodeImage.Visibility = Visibility.Collapsed;
        }

        // 应用静音和拉伸设置
        _window.VideoPlayer.IsMuted = _mute;
        // Subscribed for each window and removed in CloseWindow. A finished video moves on to the
        // next file through this handler.
        _window.VideoPlayer.MediaEnded += OnVideoEnded;

        var stretch = _stretch switch
        {
            "UniformToFill" => Stretch.UniformToFill,
            "Uniform" => Stretch.Uniform,
            _ => Stretch.Fill
        };
        _window.VideoPlayer.Stretch = stretch;
        _window.ImageA.Stretch = stretch;
        _window.ImageB.Stretch = stretch;

        // 先显示窗口，确保 HWND 有效，再嵌入桌面
        _window.Show();

        // 明确设置窗口尺寸为目标屏幕的设备像素
        var windowHandle = new WindowInteropHelper(_window).Handle;
        // Needs the HWND that only exists after Show. It sets the exact device-pixel rectangle of
        // the target screen, whatever the DIP placement gave.
        MoveWindow(windowHandle, targetScreen.Bounds.Left, targetScreen.Bounds.Top,
            targetScreen.Bounds.Width, targetScreen.Bounds.Height, true);

        // 窗口显示后再嵌入桌面（确保 HWND 已创建）
        if (_displayMode != "自助端模式")
        {
            EmbedInDesktop();
        }

        if (_displayMode == "自助端模式")
        {
            // 自助端模式需要壁纸窗口显示标题与操作步骤
            _window.ShowGuide(true);
        }

        // 启动轮播定时器（如果有多张静态图片）；当前为视频时 ShowCurrentImage 会再停止它
        if (HasMultipleStaticImages())
        {
            // Cycling starts before the first file is shown. If that file is a video,
            // ShowCurrentImage stops the timer again.
            StartCycling();
        }

        ShowCurrentImage();

        // 扩展模式：锁定鼠标到主屏内，防止移入副屏
        if (_displayMode == "扩展模式")
        {
            // ClipCursorToPrimaryScreen also checks the mode itself.
            ClipCursorToPrimaryScreen();
        }
    }

    private Screen GetTargetScreen()
    {
        var allScreens = Screen.AllScreens;
        if (_displayMode == "自助端模式")
        {
            // Falls back to the first screen when PrimaryScreen is null.
            return Screen.PrimaryScreen ?? allScreens[0];
        }

        // Tries the secondary screen, then the primary, then the first screen with a positive
        // size, then the first screen.
        return ScreenHelper.GetSecondaryScreen(true)
               ?? Screen.PrimaryScreen
               ?? allScreens.FirstOrDefault(s => s.Bounds.Width > 0 && s.Bounds.Height > 0)
               ?? allScreens[0];
    }

    /// <summary>
    /// Counts files whose extension, lowercased, is not .mp4, .wmv or .avi, and returns at the
    /// second. Example: [a.jpg, b.mp4] gives false, [a.jpg, b.PNG] gives true.
    /// </summary>
    private bool HasMultipleStaticImages()
    {
        int staticCount = 0;
        foreach (var file in _imageFiles)
        {
            var ext = Path.GetExtension(file).ToLower();
            if (ext != ".mp4" && ext != ".wmv" && ext != ".avi")
            {
                staticCount++;
                if (staticCount > 1)
                    return true;
            }
        }
        return false;
    }

    private void OnVideoEnded(object? sender, RoutedEventArgs e)
    {
        // 视频播放完毕后切换到下一张
        NextImage();
    }

    private void CloseWindow()
    {
        StopCycling();
        if (_window != null)
        {
            // Detached before closing, so the closed window's player keeps no handler pointing
            // into this service.
            _window.VideoPlayer.MediaEnded -= OnVideoEnded;
            _window.Close();
        }
        // Reset even when already null.
        _window = null;
    }

    private void StartCycling()
    {
        if (_cycleTimer == null)
        {
            _cycleTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(_cycleIntervalSeconds)
            };
            // The handler is attached once, when the timer is created. Ticks go through NextImage,
            // which ignores them while no window is open.
            _cycleTimer.Tick += (s, e) => NextImage();
        }
        _cycleTimer.Start();
    }

    private void StopCycling()
    {
        _cycleTimer?.Stop();
    }

    private void NextImage()
    {
        if (_imageFiles.Count == 0 || _window == null) return;

        // With 3 files at index 2, the next index is 0. A single file wraps to itself, so a lone
        // video replays.
        _currentIndex = (_currentIndex + 1) % _imageFiles.Count;
        ShowCurrentImage();
    }

    private void ShowCurrentImage()
    {
        if (_imageFiles.Count == 0 || _window == null) return;

        var file = _imageFiles[_currentIndex];
        var ext = Path.GetExtension(file).ToLower();

        // Only these three extensions play as video; every other file goes to SetWallpaper.
        if (ext is ".mp4" or ".wmv" or ".avi")
        {
            // 停止循环播放，视频播放结束后由 OnVideoEnded 触发下一张
            StopCycling();

            // 视频模式：显示视频播放器，隐藏图片
            _window.VideoPlayer.Visibility = Visibility.Visible;
            _window.ImageA.Visibility = Visibility.Collapsed;
            _window.ImageB.Visibility = Visibility.Collapsed;

            _window.VideoPlayer.Source = new Uri(file);
            _window.VideoPlayer.Play();
        }
        else
        {
            // 图片模式
            _window.VideoPlayer.Stop();
            _window.VideoPlayer.Visibility = Visibility.Collapsed;
            _window.ImageA.Visibility = Visibility.Visible;
            _window.ImageB.Visibility = Visibility.Visible;

            _window.SetWallpaper(file);

            // 图片显示模式恢复循环
            if (HasMultipleStaticImages())
            {
                // The null-conditional is needed because the timer exists only after StartCycling
                // has run.
                _cycleTimer?.Start();
            }
            else
            {
                StopCycling();
            }
        }
    }

    /// <summary>
    /// True while a window is shown or idle polling is enabled.
    /// </summary>
    public bool IsRunning => _window != null || (_idleTimer?.IsEnabled == true);

    /// <summary>
    /// 将鼠标限制在主屏幕范围内（扩展模式：防止鼠标移入副屏）
    /// </summary>
    public void ClipCursorToPrimaryScreen()
    {
        // The rectangle is the primary screen's device-pixel bounds, and the pointer stays inside
        // it until UnclipCursor.
        if (_displayMode != "扩展模式") return;
        var primary = Screen.PrimaryScreen;
        if (primary == null) return;
        Win32Helper.RECT rect = new()
        {
            Left = primary.Bounds.Left,
            Top = primary.Bounds.Top,
            Right = primary.Bounds.Right,
            Bottom = primary.Bounds.Bottom
        };
        Win32Helper.ClipCursor(ref rect);
    }

    /// <summary>
    /// 解除鼠标范围限制（关闭壁纸时调用）
    /// </summary>
    public void UnclipCursor()
    {
        // Passing a null rectangle removes the restriction whatever the mode.
        Win32Helper.ClipCursor(IntPtr.Zero);
    }

    /// <summary>
    /// 将窗口嵌入 Windows 桌面图标层下方
    /// </summary>
    private void EmbedInDesktop()
    {
        if (_window == null) return;

        try
        {
            var windowHandle = new WindowInteropHelper(_window).Handle;

            // 查找 Progman 窗口
            var progman = FindWindow("Progman", null);
            if (progman == IntPtr.Zero)
            {
                return;
            }

            // 发送 0x052C 消息，使 WorkerW 窗口创建
            SendMessage(progman, 0x052C, IntPtr.Zero, IntPtr.Zero);

            // 查找不包含桌面图标（SHELLDLL_DefView）的 WorkerW，作为壁纸承载层
            var workerw = IntPtr.Zero;
            var hwnd = IntPtr.Zero;
            // With parent zero, each call returns the next top-level WorkerW after hwnd. The loop
            // stops at the first one with no SHELLDLL_DefView child.
            while ((hwnd = FindWindowEx(IntPtr.Zero, hwnd, "WorkerW", null)) != IntPtr.Zero)
            {
                var shellDefView = FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
                if (shellDefView == IntPtr.Zero) // 该 WorkerW 不包含桌面图标，是壁纸层
                {
                    workerw = hwnd;
                    break;
                }
            }

            var screen = GetTargetScreen();
            // Progman becomes the parent when no such WorkerW was found.
            var parent = workerw != IntPtr.Zero ? workerw : progman;
            Win32Helper.RECT parentRect;
            // Reparents only when the parent's rectangle covers the whole target screen. Otherwise
            // the window stays top-level at screen coordinates.
            if (parent != IntPtr.Zero && Win32Helper.GetWindowRect(parent, out parentRect) &&
                parentRect.Left <= screen.Bounds.Left &&
                parentRect.Top <= screen.Bounds.Top &&
                parentRect.Right >= screen.Bounds.Right &&
                parentRect.Bottom >= screen.Bounds.Bottom)
            {
                // The offset is relative to the parent. Example: a parent at (0,0,3840,1080) and a
                // screen at Left 1920, Top 0 place the child at (1920,0), sized 1920x1080.
                var left = screen.Bounds.Left - parentRect.Left;
                var top = screen.Bounds.Top - parentRect.Top;
                var width = screen.Bounds.Width;
                var height = screen.Bounds.Height;

                SetParent(windowHandle, parent);
                MoveWindow(windowHandle, left, top, width, height, true);
                ShowWindow(windowHandle, SW_SHOW);
                ScreenHelper.LogWallpaper($"[WallpaperService] 已嵌入桌面层: Screen={screen.DeviceName} " +
                    $"Bounds={screen.Bounds}, Parent=0x{parent.ToInt64():X}, " +
                    $"ParentBounds=({parentRect.Left},{parentRect.Top},{parentRect.Right},{parentRect.Bottom})");
            }
            else
            {
                MoveWindow(windowHandle, screen.Bounds.Left, screen.Bounds.Top,
                    screen.Bounds.Width, screen.Bounds.Height, true);
                ShowWindow(windowHandle, SW_SHOW);
                ScreenHelper.LogWallpaper($"[WallpaperService] 桌面层未覆盖副屏，使用 Win7 顶层窗口回退: " +
                    $"Screen={screen.DeviceName}, Bounds={screen.Bounds}, " +
                    $"Parent=0x{parent.ToInt64():X}");
            }

            // 锁定鼠标到主屏，防止移入副屏
            ClipCursorToPrimaryScreen();
        }
        catch (Exception ex)
        {
            // Failures are only logged. The window stays as already shown and ShowWindow carries
            // on.
            ScreenHelper.LogWallpaper("[WallpaperService] 嵌入桌面失败: " + ex.Message);
        }
    }

    private static string? ExtractDefaultWallpaper()
    {
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            // Takes the first manifest resource whose name contains the PNG name.
            var resName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("提示.png") || n.Contains("提示.png"));

            if (resName == null) return null;

            var tempDir = Path.Combine(Path.GetTempPath(), "VelneVik");
            Directory.CreateDirectory(tempDir);

            var version = asm.GetName().Version?.ToString() ?? "1.0.0";
            // Putting the assembly version in the name lets runs of the same build reuse a
            // non-empty copy. A different version writes a new file.
            var destPath = Path.Combine(tempDir, $"default_wallpaper_{version}.png");

            if (File.Exists(destPath) && new FileInfo(destPath).Length > 0)
            {
                return destPath;
            }

            // Removes copies left by other versions. Delete failures are ignored so extraction can
            // still continue.
            foreach (var oldFile in Directory.GetFiles(tempDir, "default_wallpaper_*.png"))
            {
                if (oldFile != destPath)
                {
                    try { File.Delete(oldFile); } catch { }
                }
            }

            using var stream = asm.GetManifestResourceStream(resName);
            if (stream == null) return null;

            using (var fs = new FileStream(destPath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fs);
            }

            // Returns null when the copy is empty or any step throws, and Start then returns
            // without showing anything.
            return File.Exists(destPath) && new FileInfo(destPath).Length > 0 ? destPath : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose()
    {
        // _disposed is set only after Stop, so repeated calls are no-ops.
        if (_disposed) return;
        Stop();
        _disposed = true;
    }

    private bool _disposed;
}
