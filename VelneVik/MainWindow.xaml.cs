/*
 * Runs the main WPF window of a client that must hold a server licence before its features start.
 * The constructor calls InitializeSystem, which builds the services from config.ini, checks the
 * monitors and retries the server until it grants or refuses access. It then starts wallpaper and
 * recognition monitoring, a one-minute heartbeat and a SignalR command channel.
 * AuthorizationFeatureGate decides whether features may run, and _featuresRunning records whether
 * they are on. Update checks prepare and launch a separate updater process, then shut the app
 * down, and a set of flags blocks overlapping runs. Closing normally only hides the window to the
 * tray; it exits only when _forceExit or _exitConfirmed is set.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using VelneVik.Helpers;
using VelneVik.Models;
using VelneVik.Services;
using VelneVik.Views;
using RendaVik;
// 避免 WinForms 与 WPF 命名冲突
using WinForms = System.Windows.Forms;

namespace VelneVik
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Blocks overlapping runs of CheckForUpdatesAsync. It is set before the request is sent
        /// and cleared in the finally block, so a failed check still allows the next one.
        /// </summary>
        private bool _updateCheckInProgress;
        /// <summary>
        /// Set once the updater process has started. After that, update checks, updater preparation
        /// and heartbeat ticks all return at once, and the startup loop leaves InitializeSystem
        /// early.
        /// </summary>
        private bool _updaterLaunched;
        /// <summary>
        /// True while PrepareUpdaterAsync runs from either BootstrapUpdaterAsync or
        /// LaunchUpdaterAsync. Both methods check it first, so only one preparation can run at a
        /// time.
        /// </summary>
        private bool _updaterPreparing;
        /// <summary>
        /// Starts true so that each heartbeat tick retries BootstrapUpdaterAsync until a
        /// preparation succeeds. A failed preparation or launch sets it back to true.
        /// </summary>
        private bool _updaterBootstrapPending = true;
        /// <summary>
        /// Every video thumbnail extraction goes through this SerialMediaWork.RunAsync instance
        /// rather than being started directly.
        /// </summary>
        private readonly SerialMediaWork _thumbnailWork = new();
        /// <summary>
        /// Replaced each time RefreshWallpaperList runs. Cancelling the old source drops thumbnail
        /// work for cards that have already been removed from the panel.
        /// </summary>
        private CancellationTokenSource _thumbnailCancellation = new();
        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon creates in InitializeTrayIcon. It is
        /// called after the tray has a cloned copy of the icon.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Tab keys. They are also compared against Border.Tag in OnWallpaperTabClick and saved to
        /// the config as WallpaperTab.
        /// </summary>
        private const string TAB_STATIC = "Static";
        private const string TAB_DYNAMIC = "Dynamic";
        /// <summary>
        /// Display mode labels. They are compared both with config DisplayMode and with the Content
        /// of the display-mode radio buttons, so they must match the XAML text exactly.
        /// </summary>
        private const string MODE_EXTEND = "扩展模式";
        private const string MODE_CLONE = "复制模式";
        private const string MODE_KIOSK = "自助端模式";

        // ====================================================
        // 【基础配置与服务实例】
        // ====================================================
        private RenZiXingService? _rzxService;
        /// <summary>
        /// All services are created in InitializeSystem and stay null until then, which is why the
        /// event handlers check them for null.
        /// </summary>
        private AppConfig? _config;
        private AuthService? _authService;
        private WallpaperService? _wallpaperService;
        private VoiceService? _voiceService;
        private SignalRService? _signalRService;
        private SystemMaintenanceService? _maintenanceService;

        // ====================================================
        // 【UI窗口实例】
        // ====================================================
        private FaceSyncHUD? _currentHUD;
        /// <summary>
        /// Each of these windows is created on demand. DisableAuthorizedFeatures closes it and sets
        /// the field to null, so the next use creates a fresh one.
        /// </summary>
        private RecognitionControlWindow? _controlWin;
        private SoftKeyboardWindow? _softKeyboard;
        private DesktopWidget? _desktopWidget;

        // ====================================================
        // 【托盘图标 WinForms 实例】
        // ====================================================
        private WinForms.NotifyIcon? _notifyIcon;

        // 退出标志：只有关机/托盘退出菜单才真正退出
        private bool _exitConfirmed = false;
        // 强制退出标志：远程发送"退出客户端"指令时使用
        private bool _forceExit = false;

        // 初始化标志，防止 XAML 加载期间 SelectionChanged 被误触发
        private bool _isInitializing = true;    // 从 true 开始，初始化完成后改为 false
        /// <summary>
        /// Bearer token from the most recent successful authorization. It is sent with update
        /// checks and updater downloads and passed on the updater command line.
        /// MaybeRefreshTokenAsync replaces it.
        /// </summary>
        private string _clientToken = string.Empty; // SignalR JWT Token
        private string _currentWallpaperTab = TAB_STATIC; // 当前壁纸标签
        /// <summary>
        /// Placeholder name. InitializeSystem and ShowUserNameDialog treat this exact value, like a
        /// blank name, as meaning no name has been set.
        /// </summary>
        private string _userName = "未命名用户"; // 本机注册用户名称
        /// <summary>
        /// Read once from the command line in the constructor and passed to UpdatePolicy.Decide on
        /// every check.
        /// </summary>
        private bool _skipStartupUpdateCheck; // true 时跳过本次启动自动更新检测
        /// <summary>
        /// Starts at MinValue. InitializeSystem sets it to the time the heartbeat starts, so the
        /// first token refresh happens twelve hours later rather than on the first tick.
        /// </summary>
        private DateTime _lastTokenRefresh = DateTime.MinValue; // 上次Token刷新时间

        public MainWindow()
        {
            // InitializeComponent must run first so the named controls exist before
            // InitializeSystem writes to them.
            InitializeComponent();
            // Matches the switch exactly, ignoring case. A variant with a value appended, such as
            // "--skip-update-check=1", does not match.
            _skipStartupUpdateCheck = Environment.GetCommandLineArgs()
                .Any(arg => string.Equals(arg, "--skip-update-check", StringComparison.OrdinalIgnoreCase));

            // Loads the window icon from the first embedded resource whose name contains the
            // fragment. Any failure is ignored and the window keeps its default icon.
            try
            {
                var names = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
                var name = names.FirstOrDefault(n => n.Contains("w.ico"));
                if (name != null)
                {
                    using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
                    if (stream != null)
                    {
                        // BitmapCacheOption.OnLoad decodes the frames right away, so the icon
                        // still works after the resource stream is disposed at the end of the
                        // using block.
                        var decoder = new System.Windows.Media.Imaging.IconBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                        Icon = decoder.Frames.FirstOrDefault();
                    }
                }
            }
            catch (Exception)
            {
            }

            // InitializeSystem is async void. The constructor does not wait for it, so the window
            // can appear while the server connection loop is still running.
            InitializeSystem();
        }


        /// <summary>
        /// Asked before every feature action and every window opened by a service event. It
        /// reflects only the gate's current state.
        /// </summary>
        private bool CanUseAuthorizedFeatures => _featureGate.CanUseFeatures;
        private readonly AuthorizationFeatureGate _featureGate = new(2);

        /// <summary>
        /// Gives the new expiry to the gate, then passes the gate's result to
        /// ApplyFeatureAuthorization as its shouldStop argument.
        /// </summary>
        private void UpdateFeatureAuthorization(DateTime expireTime, bool activateWhenAuthorized)
        {
            var shouldActivate = _featureGate.UpdateAuthorization(expireTime);
            ApplyFeatureAuthorization(shouldActivate, activateWhenAuthorized);
        }

        /// <summary>
        /// Copies the gate's state to RenZiXingService. If features are not allowed, it tears them
        /// down when shouldStop is true or they are still running. If they are allowed, it starts
        /// them only when activateWhenAuthorized is true. StartAuthorizedFeatures returns early if
        /// features are already running, so calling this again does not start them twice.
        /// </summary>
        private void ApplyFeatureAuthorization(bool shouldStop, bool activateWhenAuthorized)
        {
            if (_rzxService != null) _rzxService.IsAuthenticated = CanUseAuthorizedFeatures;
            if (!CanUseAuthorizedFeatures)
            {
                if (shouldStop || _featuresRunning) DisableAuthorizedFeatures();
                return;
            }
            if (activateWhenAuthorized) StartAuthorizedFeatures();
        }

        /// <summary>
        /// Heartbeat ticks are async, so a slow server reply could let the next tick start a second
        /// check. This flag makes that tick return.
        /// </summary>
        private bool _authorizationCheckInProgress;

        /// <summary>
        /// Runs on each heartbeat tick. It feeds the server's answer to the gate and updates the
        /// authorization labels. Exceptions are swallowed, and the finally block always clears the
        /// guard.
        /// </summary>
        private async Task RecheckAuthorizationAsync(string? hwid)
        {
            if (_authorizationCheckInProgress || _authService == null) return;
            _authorizationCheckInProgress = true;
            try
            {
                var authResult = await _authService.CheckAuthorizationAsync(_userName, hwid);
                // A null result counts as non-authoritative and unauthenticated, with an expiry of
                // MinValue. How repeated failures add up is decided inside the gate.
                var wasAuthorized = _featureGate.ApplyServerCheck(
                    authResult?.IsAuthoritative == true,
                    authResult?.IsAuthenticated == true,
                    authResult?.ExpireTime ?? DateTime.MinValue);
                // A non-authoritative reply, such as a failed request, changes the UI only when
                // the gate returns true. In that case features are stopped and a warning appears;
                // otherwise nothing changes.
                if (authResult?.IsAuthoritative != true)
                {
                    if (wasAuthorized)
                    {
                        ApplyFeatureAuthorization(true, false);
                        TxtAuthStatus.Text = "授权验证中断";
                        TxtExpireWarning.Text = "⚠ 连续无法验证授权，全部功能已停用";
                        TxtExpireWarning.Visibility = Visibility.Visible;
                    }
                    return;
                }

                // An authoritative reply allows reactivation, so renewing the licence on the
                // server brings the features back on the next tick.
                ApplyFeatureAuthorization(wasAuthorized, true);
                TxtAuthStatus.Text = CanUseAuthorizedFeatures ? "已授权" : "授权已过期";
                // The expiry label is left unchanged when the server sends no expiry.
                if (authResult.ExpireTime > DateTime.MinValue) TxtExpireDate.Text = $"到期: {authResult.ExpireTime:yyyy-MM-dd HH:mm}";
                if (!CanUseAuthorizedFeatures)
                {
                    TxtExpireWarning.Text = "⚠ 授权已过期，全部功能已停用";
                    TxtExpireWarning.Visibility = Visibility.Visible;
                }
            }
            catch { }
            finally { _authorizationCheckInProgress = false; }
        }

        /// <summary>
        /// Tracks whether StartAuthorizedFeatures has taken effect. InitializeSystem also sets it
        /// directly, because it starts the same services step by step.
        /// </summary>
        private bool _featuresRunning;

        /// <summary>
        /// Does nothing when features are not allowed, are already running or there is no config.
        /// Otherwise it starts monitoring, restarts the wallpaper (which checks authorization
        /// again) and refreshes the desktop widget, in that order.
        /// </summary>
        private void StartAuthorizedFeatures()
        {
            if (!CanUseAuthorizedFeatures || _featuresRunning || _config == null) return;
            _rzxService?.StartMonitoring();
            RestartWallpaperService();
            UpdateDesktopWidgetVisibility();
            _featuresRunning = true;
        }

        /// <summary>
        /// Stops every service. Each feature window is closed and its field set to null so that
        /// later events create new windows. The log line is written before the widget closes,
        /// because the widget is its target.
        /// </summary>
        private void DisableAuthorizedFeatures()
        {
            _rzxService?.StopMonitoring();
            _voiceService?.Stop();
            _wallpaperService?.Stop();
            _desktopWidget?.AddLog("⚠ 授权已过期，全部功能已停用");
            _desktopWidget?.Close();
            _desktopWidget = null;
            _currentHUD?.Close();
            _currentHUD = null;
            _controlWin?.Close();
            _controlWin = null;
            _softKeyboard?.Close();
            _softKeyboard = null;
            _featuresRunning = false;
        }

        // ====================================================
        // 【拖拽移动】
        // ====================================================
        private void OnWindowContentDrag(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element. If any ancestor is an input control, a scroller,
            // an image or a Border with a hand cursor (such as the add-wallpaper card), the click
            // is left to that control and no window drag starts. A source that is not a
            // FrameworkElement skips the walk and always drags.
            if (e.OriginalSource is FrameworkElement element)
            {
                DependencyObject? dep = element;
                while (dep != null)
                {
                    if (dep is Button || dep is RadioButton || dep is CheckBox ||
                        dep is TextBox || dep is Slider || dep is ComboBox ||
                        dep is ScrollViewer || dep is Image)
                        return;
                    if (dep is Border b && b.Cursor == Cursors.Hand) return;
                    dep = VisualTreeHelper.GetParent(dep);
                }
            }
            DragMove();
        }

        // ====================================================
        // 【系统初始化】
        // ====================================================
        private async void InitializeSystem()
        {
            // Startup order: create services, detect screens, fill voices, loop on authorization,
            // start wallpaper, wire recognition events, start monitoring, load the UI, set up the
            // tray, start the heartbeat, then SignalR. Any exception shows an error box, and the
            // steps already finished stay in effect.
            try
            {
                // The config path is relative, so it resolves against the process working
                // directory.
                _config = new AppConfig("config.ini");
                _authService = new AuthService(_config.ServerUrl);
                _maintenanceService = new SystemMaintenanceService();
                _rzxService = new RenZiXingService(_config);
                _wallpaperService = new WallpaperService();
                _voiceService = new VoiceService();

                // Shows the placeholder name until the server returns the registered one.
                TxtNetbarName.Text = _userName;
                // 1. 获取硬件标识并探测显示器
                var hwid = HardwareHelper.GetHardwareId();

                // Runs before connecting because it may rewrite DisplayMode and WindowMode, which
                // the wallpaper start below reads.
                DetectAndSetupMonitors();

                // 2. 填充声音下拉框
                foreach (var v in _voiceService.GetInstalledVoices()) ComboVoices.Items.Add(v);

                // 3. 首次请求 API 获取授权到期时间
                bool isAuth = false;
                // Kept separately from _clientToken so the SignalR service gets null when the loop
                // ended without authorization.
                string? globalToken = null;
                // Loops until authorization succeeds (break), fails with a network or timeout
                // message (retry after 5 seconds, with no limit), or fails for any other reason
                // (show a message and break). Leaving with return means the updater launched and
                // the app is shutting down.
                while (true)
                {
                    TxtServerStatus.Text = "正在连接服务器...";
                    var authResult = await _authService.CheckAuthorizationAsync(_userName, hwid);
                    if (authResult != null && authResult.IsAuthenticated)
                    {
                        isAuth = true;
                        globalToken = authResult.Token;
                        // Stored in both token fields, because later heartbeat and update code
                        // reads only _clientToken.
                        _clientToken = authResult.Token;
                        if (!string.IsNullOrWhiteSpace(authResult.Token))
                        {
                            _voiceService?.ConfigureServerTts(_config.ServerUrl, authResult.Token);
                        }
                        // Reloaded after server TTS is configured, so the server voice list can be
                        // fetched with the new token.
                        await ReloadVoiceListAsync();
                        
                        TxtServerStatus.Text = "已连接";
                        TxtServerStatus.Foreground = ThemeManager.Current.ColorCyan;
                        StatusDot.Fill = TxtServerStatus.Foreground;
                        StatusText.Text = "守护中";
                        
                        // Passes false so nothing starts here. Wallpaper and monitoring are
                        // started explicitly further down.
                        UpdateFeatureAuthorization(authResult.ExpireTime, false);
                        TxtAuthStatus.Text = CanUseAuthorizedFeatures ? "已授权" : "授权已过期";
                        // DateTime.MinValue means the server sent no expiry, so no date or
                        // reminder is shown.
                        if (authResult?.ExpireTime > DateTime.MinValue)
                        {
                            TxtExpireDate.Text = $"到期: {authResult.ExpireTime:yyyy-MM-dd HH:mm}";
                            // 授权到期提醒（15天）
                            var daysLeft = (int)(authResult.ExpireTime - DateTime.Now).TotalDays;
                            // The cast truncates toward zero. 15.9 days gives 15 and shows a
                            // warning; 16.2 gives 16 and shows none. Half a day past expiry gives
                            // 0 and still reads as "0 days left"; only after a full day past
                            // expiry does the expired text appear.
                            if (daysLeft <= 15 && daysLeft >= 0)
                            {
                                TxtExpireWarning.Text = $"⚠ 授权将在 {daysLeft} 天后到期，请及时续费！";
                                TxtExpireWarning.Visibility = Visibility.Visible;
                                // The message box is modal, so the startup loop waits here until
                                // the user dismisses it.
                                MessageBox.Show($"您的授权即将到期（剩余 {daysLeft} 天），为保障服务不中断，请尽快联系代理商续费。", "续费提醒", MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            else if (daysLeft < 0)
                            {
                                TxtExpireWarning.Text = "⚠ 授权已过期";
                                TxtExpireWarning.Visibility = Visibility.Visible;
                            }
                        }

                        // 更新网吧名称（用户可能已注册但名字为空）
                        if (!string.IsNullOrEmpty(authResult?.NetbarName))
                        {
                            // A non-empty server name replaces the local one. An empty server name
                            // keeps the placeholder, which then triggers the name dialog below.
                            _userName = authResult.NetbarName;
                            TxtNetbarName.Text = authResult.NetbarName;
                        }

                        // 新注册用户或名称为空时弹窗提示输入
                        if ((authResult?.IsNewNetbar == true) || string.IsNullOrWhiteSpace(_userName) || _userName == "未命名用户")
                        {
                            // ShowUserNameDialog is async void and not awaited. Startup continues
                            // to the updater steps once the dialog returns.
                            ShowUserNameDialog();
                        }

                        // Prepares the updater as soon as a token exists. On failure the pending
                        // flag stays set and the heartbeat retries.
                        await BootstrapUpdaterAsync(authResult?.Token);

                        await CheckForUpdatesAsync(UpdateCheckTrigger.Startup);
                        // If the update check launched the updater, Shutdown has already been
                        // requested, so the rest of startup is skipped.
                        if (_updaterLaunched) return;

                        break;
                    }
                    else if (authResult != null && (authResult.Message?.Contains("网络连接失败") == true ||
                                                      authResult.Message?.Contains("连接超时") == true))
                    {
                        // Chosen only by matching substrings of the auth service's message text.
                        // Any other wording falls through to the failure branch.
                        TxtServerStatus.Text = "连接失败，5秒后重试...";
                        TxtServerStatus.Foreground = ThemeManager.Current.ColorRed;
                        StatusDot.Fill = ThemeManager.Current.ColorRed;
                        StatusText.Text = "连接异常";
                        await Task.Delay(5000);
                        continue;
                    }
                    else
                    {
                        // A null result also lands here and shows the fallback text.
                        MessageBox.Show(authResult?.Message ?? "未知授权错误", "授权失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                        TxtAuthStatus.Text = "授权无效";
                        // 授权验证不通过，禁用壁纸切换
                        if (_rzxService != null) _rzxService.IsAuthenticated = false;
                        // Leaves the loop unauthorized. The steps below still run, but the gate
                        // keeps wallpaper, monitoring and the widget off.
                        break;
                    }
                }

                // 4. 启动壁纸（服务端授权通过后才启动）
                if (CanUseAuthorizedFeatures && _config.UseWallpaper && _config.DisplayMode != MODE_CLONE)
                {
                    // 只加载格式与当前标签匹配的文件
                    var paths = GetSelectedWallpaperFiles(null);
                    // This is the startup-only wallpaper start, skipped in clone mode. At this
                    // point _currentWallpaperTab still holds its initial static value, because
                    // LoadUIStates reads the saved tab only later.
                    _wallpaperService.SetWallpaperFiles(paths);
                    _wallpaperService.UpdateInterval(_config.WallpaperInterval);
                    _wallpaperService.SetMute(_config.WallpaperMute);
                    _wallpaperService.SetStretch(_config.WallpaperStretch);
                    _wallpaperService.Start(_config.WallpaperDelay, _config.ShowQRCode, _config.DisplayMode);
                }

                // 5. 绑定事件到 UI 主循环
                _rzxService.OnFaceRecognitionDetected += OnFaceRecognitionDetected;
                // These service callbacks are wired whether or not access was granted. Each
                // handler rechecks CanUseAuthorizedFeatures and moves its work onto the
                // dispatcher.
                _rzxService.OnFaceRecognitionClosed += OnFaceRecognitionClosed;
                _rzxService.OnShowControlWindow += OnShowControlWindow;
                _rzxService.OnStatusAutoResumed += OnStatusAutoResumed;
                _rzxService.OnHideControlWindow += OnHideControlWindow;
                _rzxService.OnVoiceRequest += OnVoiceRequest;
                _rzxService.OnMinorDetected += OnMinorDetected;

                // 授权通过后启动监控服务
                if (CanUseAuthorizedFeatures)
                {
                    // Started directly rather than through StartAuthorizedFeatures.
                    // _featuresRunning is synced at the end of this method.
                    _rzxService.StartMonitoring();
                }

                // 6. 初始化 UI 界面数据
                _isInitializing = true;
                // _isInitializing is raised so that setting control values in LoadUIStates does
                // not fire OnSettingChanged and the other handlers, which would write the values
                // straight back into the config.
                LoadUIStates();
                _isInitializing = false;

                // Minimizing fires OnStateChanged, which hides the window, so startup ends in the
                // tray.
                if (_config.StartMinimized)
                {
                    // 任务栏托盘引擎常驻
                    WindowState = WindowState.Minimized;
                }

                // 初始化托盘
                InitializeTrayIcon();

                // 7. 启动心跳定时器（每 60 秒复查授权）
                var hbTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(1)
                };
                // The tick runs on the UI thread. It retries a pending updater bootstrap, stops if
                // the updater has launched, and then rechecks authorization and possibly refreshes
                // the token.
                hbTimer.Tick += async (s, e) =>
                {
                    if (_updaterBootstrapPending)
                    {
                        await BootstrapUpdaterAsync(_clientToken);
                    }
                    if (_updaterLaunched) return;

                    await RecheckAuthorizationAsync(hwid);
                    await MaybeRefreshTokenAsync(hwid);
                };
                hbTimer.Start();
                // Sets the baseline for MaybeRefreshTokenAsync's twelve-hour rule.
                _lastTokenRefresh = DateTime.Now;

                // 7.5 启动 SignalR 长连接（远程指令通道）
                _signalRService = new SignalRService(_config.ServerUrl, hwid, globalToken);
                // SignalR callbacks arrive off the UI thread, so each handler moves its work onto
                // the dispatcher before touching controls or fields.
                _signalRService.OnNameUpdated += newName =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (!string.IsNullOrEmpty(newName))
                        {
                            _userName = newName;
                            TxtNetbarName.Text = newName;
                        }
                    });
                };
                _signalRService.OnLicenseUpdated += expireDateStr =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // The date is parsed with the current culture, and unparseable text is
                        // ignored without effect. Activation is allowed, so a renewal pushed from
                        // the server restarts stopped features at once.
                        if (DateTime.TryParse(expireDateStr, out DateTime expireTime))
                        {
                            TxtExpireDate.Text = $"到期: {expireTime:yyyy-MM-dd HH:mm}";
                            UpdateFeatureAuthorization(expireTime, true);
                            if (expireTime > DateTime.Now)
                                TxtAuthStatus.Text = "已授权";
                            else
                                TxtAuthStatus.Text = "授权已过期";
                            // 续费后到期提醒刷新
                            var remain = (int)(expireTime - DateTime.Now).TotalDays;
                            // Uses the same truncated day count as at startup. Unlike startup, a
                            // count above 15 here hides an existing warning.
                            if (remain <= 15 && remain >= 0)
                            {
                                TxtExpireWarning.Text = $"⚠ 授权将在 {remain} 天后到期，请及时续费！";
                                TxtExpireWarning.Visibility = Visibility.Visible;
                            }
                            else if (remain < 0)
                            {
                                TxtExpireWarning.Text = "⚠ 授权已过期";
                                TxtExpireWarning.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                TxtExpireWarning.Visibility = Visibility.Collapsed;
                            }
                        }
                    });
                };
                _signalRService.OnForceUpdate += serverUrl =>
                {
                    // InvokeAsync does not block the SignalR thread while the updater is prepared
                    // and launched. The server URL comes from the message itself.
                    Dispatcher.InvokeAsync(async () =>
                    {
                        await LaunchUpdaterAsync(false, null, serverUrl, autoStart: true);
                    });
                };
                _signalRService.OnRestartClient += () =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // _forceExit is set before Shutdown so that OnClosing lets the window
                        // close instead of hiding it. The new process is started before this one
                        // exits.
                        _forceExit = true;
                        Process.Start(Environment.ProcessPath!);
                        System.Windows.Application.Current.Shutdown();
                    });
                };
                _signalRService.OnKick += () =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // The same exit path as restart, without starting a new process.
                        _forceExit = true;
                        System.Windows.Application.Current.Shutdown();
                    });
                };
                // An exception here reaches the outer catch and shows the error box, but all the
                // earlier steps have already taken effect.
                await _signalRService.StartAsync();

                // 8. 启动时刷新桌面功能面板显示
                UpdateDesktopWidgetVisibility();
                // Records the state of the piecemeal starts above, so later calls to
                // ApplyFeatureAuthorization and StartAuthorizedFeatures see the truth.
                _featuresRunning = CanUseAuthorizedFeatures;

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("初始化失败：" + ex.Message + "\n\n" + ex.StackTrace,
                    "旺牛助手 - 错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        // ====================================================
        // 【双窗口 UI 导航控制】
        private void OnNavClick(object sender, RoutedEventArgs e)
        {
            // The clicked button is disabled to mark the current page, and each page shows only
            // for its own button. A sender that is not one of the five leaves every button enabled
            // and every page collapsed.
            if (sender is Button btn)
            {
                Button[] btns = { BtnOverview, BtnVoice, BtnWallpaper, BtnWidget, BtnAbout };
                foreach (var b in btns)
                {
                    bool isSelected = b == btn;
                    b.IsEnabled = !isSelected; // 当前选中按钮锁定（禁用），其余可用
                }
                PageOverview.Visibility = btn == BtnOverview ? Visibility.Visible : Visibility.Collapsed;
                PageVoice.Visibility = btn == BtnVoice ? Visibility.Visible : Visibility.Collapsed;
                PageWallpaper.Visibility = btn == BtnWallpaper ? Visibility.Visible : Visibility.Collapsed;
                PageWidget.Visibility = btn == BtnWidget ? Visibility.Visible : Visibility.Collapsed;
                PageAbout.Visibility = btn == BtnAbout ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnEditNetbarName(object sender, RoutedEventArgs e)
        {
            ShowUserNameDialog();
        }

        /// <summary>
        /// async void. The hint appears only while the name is blank or the placeholder. The owner
        /// is set only when the main window is visible, since at startup it may be hidden in the
        /// tray. A blank entry or a cancel changes nothing; otherwise the name changes locally
        /// before the server call, and that call's result is not checked.
        /// </summary>
        private async void ShowUserNameDialog()
        {
            string? hint = null;
            if (string.IsNullOrWhiteSpace(_userName) || _userName == "未命名用户")
            {
                hint = "检测到您还未设置用户名称，请填写后保存，方便管理员识别您的网吧。";
            }
            var dlg = new UserNameWindow(_userName, hint);
            if (this.IsVisible) { dlg.Owner = this; dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.UserName))
            {
                _userName = dlg.UserName;
                TxtNetbarName.Text = dlg.UserName;
                // 上报服务器保存
                if (_authService != null)
                {
                    // Gets the hardware id again here rather than reusing the value read at
                    // startup.
                    await _authService.UpdateNetbarNameAsync(dlg.UserName, HardwareHelper.GetHardwareId());
                }
            }
        }

        // ====================================================
        // 【托盘图标 WinForms】
        // ====================================================
        private void InitializeTrayIcon()
        {
            // Creates the tray icon with a restore-on-double-click action and a context menu. The
            // menu's exit item is the only path in this method that sets _exitConfirmed.
            _notifyIcon = new WinForms.NotifyIcon();

            // 从窗口图标创建 WinForms 图标
            try
            {
                // If the packed logo is missing or fails to load, the system shield icon is used
                // instead.
                var resource = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/logo.png"));
                if (resource != null)
                {
                    using var bmp = new System.Drawing.Bitmap(resource.Stream);
                    var hIcon = bmp.GetHicon();
                    using var icon = System.Drawing.Icon.FromHandle(hIcon);
                    // Clones the icon so the tray owns a copy that does not depend on the native
                    // handle destroyed on the next line.
                    _notifyIcon.Icon = (System.Drawing.Icon)icon.Clone();
                    DestroyIcon(hIcon);
                }
                else
                {
                    _notifyIcon.Icon = System.Drawing.SystemIcons.Shield;
                }
            }
            catch
            {
                _notifyIcon.Icon = System.Drawing.SystemIcons.Shield;
            }
            _notifyIcon.Visible = true;
            _notifyIcon.Text = "旺牛助手 - 正在后台守护";

            // 双击托盘图标打开主窗口
            _notifyIcon.DoubleClick += (s, e) =>
            {
                // Show comes before restoring the state because OnStateChanged hides the window
                // whenever it is minimized.
                Show();
                WindowState = WindowState.Normal;
                Activate();
            };

            // 右键菜单
            var contextMenu = new WinForms.ContextMenuStrip();
            contextMenu.Items.Add("打开旺牛助手", null, (s, e) =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            });
            contextMenu.Items.Add("-");
            contextMenu.Items.Add("退出程序", null, (s, e) =>
            {
                // _exitConfirmed makes OnClosing clean up and allow the close. The tray icon is
                // hidden first so it does not linger after exit.
                _exitConfirmed = true;
                if (_notifyIcon != null) _notifyIcon.Visible = false;
                System.Windows.Application.Current.Shutdown();
            });
            _notifyIcon.ContextMenuStrip = contextMenu;
        }

        // ====================================================
        // 【双屏显示探测】
        // ====================================================
        private void DetectAndSetupMonitors()
        {
            // With a second screen, any mode except kiosk is forced to extend with two windows,
            // and the cursor is confined to the primary screen. With one screen, the window mode
            // becomes single and the confinement is released. DisplayMode is left alone in that
            // case.
            if (_config == null) return;

            var secondaryScreen = ScreenHelper.GetSecondaryScreen(true);
            if (secondaryScreen != null)
            {
                // Kiosk mode is kept even when a second screen appears.
                if (_config.DisplayMode != MODE_KIOSK)
                {
                    _config.DisplayMode = MODE_EXTEND;
                    _config.WindowMode = "扩展模式双窗口";
                }

                // 主窗口限制鼠标在主屏
                WinForms.Screen? primaryScreen = WinForms.Screen.PrimaryScreen;
                if (primaryScreen != null)
                {
                    var primaryRect = new Win32Helper.RECT
                    {
                        Left = primaryScreen.Bounds.Left,
                        Top = primaryScreen.Bounds.Top,
                        Right = primaryScreen.Bounds.Right,
                        Bottom = primaryScreen.Bounds.Bottom
                    };
                    // Confines the cursor to the primary screen's pixel bounds, so users cannot
                    // move it onto the second display.
                    Win32Helper.ClipCursor(ref primaryRect);
                }
            }
            else
            {
                _config.WindowMode = "扩展模式单窗口";
                // Passing a zero pointer removes any existing cursor confinement.
                Win32Helper.ClipCursor(IntPtr.Zero);
            }
        }

        // ====================================================
        // 【版本更新检测】
        // ====================================================
        private async Task CheckForUpdatesAsync(
            UpdateCheckTrigger trigger,
            bool promptNormal = true)
        {
            // The policy decides whether this trigger checks at all. Then a check is skipped while
            // another check runs, while the updater is preparing or launched, or while the app is
            // being force-closed.
            if (!UpdatePolicy.ShouldCheckForUpdates(trigger)) return;
            if (_updateCheckInProgress || _updaterLaunched || _updaterPreparing || _forceExit) return;
            _updateCheckInProgress = true;
            try
            {
                // ToString(3) keeps Major.Minor.Build, for example "2.1.4". A built-in string is
                // used if the assembly has no version.
                var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.3";

                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                if (!string.IsNullOrEmpty(_clientToken))
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _clientToken);

                // The trailing slash is trimmed so the query path is joined with exactly one
                // slash.
                var server = (_config?.ServerUrl ?? "https://admin.example").TrimEnd('/');
                using var response = await client.GetAsync($"{server}/api/version/check?currentVersion={Uri.EscapeDataString(currentVersion)}");
                // A non-success status throws. The catch below logs it and the check ends quietly.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A missing property counts as false or null. A property that is not a JSON
                // boolean makes GetBoolean throw, and the catch handles that too.
                var hasUpdate = root.TryGetProperty("hasUpdate", out var hasProp) && hasProp.GetBoolean();
                var latest = root.TryGetProperty("latestVersion", out var latestProp) ? latestProp.GetString() : null;
                var isImportant = root.TryGetProperty("isImportant", out var importantProp) && importantProp.GetBoolean();

                // An update counts as available only when the server reports one, names a
                // non-empty version, and IsNewerVersion confirms it is newer than the running
                // version.
                var action = UpdatePolicy.Decide(
                    hasUpdate && !string.IsNullOrWhiteSpace(latest) && IsNewerVersion(latest!, currentVersion),
                    isImportant,
                    _skipStartupUpdateCheck,
                    promptNormal);
                // Checked again after the awaits, because a kick or another launch may have
                // happened while the request was in flight.
                if (action == UpdateAction.None || _forceExit || _updaterLaunched) return;
                if (action == UpdateAction.Automatic)
                {
                    // Automatic updates pass autoStart, which adds the "--auto" argument for the
                    // updater.
                    await LaunchUpdaterAsync(false, currentVersion, server, autoStart: true);
                    return;
                }

                var result = MessageBox.Show(
                    $"检测到新版本 {latest}，当前版本为 {currentVersion}。\n\n是否立即更新？",
                    "旺牛助手更新",
                    MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.Yes)
                {
                    // After the user agrees, this path passes the untrimmed config URL and no
                    // autoStart flag.
                    await LaunchUpdaterAsync(false, currentVersion, _config?.ServerUrl ?? "https://admin.example");
                }
            }
            catch (Exception ex)
            {
                // 网络异常或无 Token 时静默失败
                RuntimeDiagnostics.WriteException(ex);
            }
            finally
            {
                // Cleared on every path, including early returns and exceptions, so the next
                // trigger can check again.
                _updateCheckInProgress = false;
            }
        }

        private async Task BootstrapUpdaterAsync(string? token)
        {
            // Skipped when there is no token or when a preparation or launch is already under way.
            // The pending flag then keeps its value, so the heartbeat tries again.
            if (string.IsNullOrWhiteSpace(token) || _updaterPreparing || _updaterLaunched) return;
            _updaterPreparing = true;
            try
            {
                await PrepareUpdaterAsync(_config?.ServerUrl ?? "https://admin.example", token);
                // Only a completed preparation clears the pending flag.
                _updaterBootstrapPending = false;
            }
            catch (Exception ex)
            {
                RuntimeDiagnostics.WriteException(ex);
                _updaterBootstrapPending = true;
            }
            finally { _updaterPreparing = false; }
        }

        private async Task PrepareUpdaterAsync(string serverUrl, string token)
        {
            // Without a token the download cannot be authorized, so it fails early with a clear
            // message instead of a server rejection.
            if (string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException("缺少更新器下载授权，请重新连接服务器");
            // The base address ends in a slash so that relative request paths are added after the
            // server path rather than replacing its last segment. Each request may take 60
            // seconds; the whole relay is capped at five minutes.
            using var client = new HttpClient
            {
                BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(60)
            };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            // UpdaterRelay gets the install directory, the authorized client and a callback that
            // waits for an older updater to exit.
            var relay = new UpdaterRelay(
                AppContext.BaseDirectory,
                client,
                WaitForUpdaterExitAsync);
            await relay.ApplyAsync(timeout.Token);
        }

        /// <summary>
        /// Polls every 250 ms for processes named LanmeFen and returns once there are none. After
        /// 45 seconds it throws an IOException so the preparation fails and is retried later. Each
        /// Process object is disposed after it is counted.
        /// </summary>
        private static async Task WaitForUpdaterExitAsync(CancellationToken token)
        {
            var deadline = DateTime.UtcNow.AddSeconds(45);
            while (true)
            {
                var running = Process.GetProcessesByName("LanmeFen");
                var hasOldUpdater = running.Length > 0;
                foreach (var process in running) process.Dispose();
                if (!hasOldUpdater) return;
                if (DateTime.UtcNow >= deadline)
                    throw new IOException("旧更新器仍在运行，本次升级稍后重试");
                await Task.Delay(250, token);
            }
        }

        /// <summary>
        /// Removes whitespace and a leading v or V. If both strings parse as Version, they are
        /// compared numerically: "v2.10.0" against "2.9.1" is newer, where text ordering would say
        /// it is not. If either fails to parse, any case-insensitive difference counts as newer, so
        /// "2.1-beta" against "2.1.0" gives true.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            var latestIsSemantic = Version.TryParse(latest.Trim().TrimStart('v', 'V'), out var latestVersion);
            var currentIsSemantic = Version.TryParse(current.Trim().TrimStart('v', 'V'), out var currentVersion);
            if (latestIsSemantic && currentIsSemantic)
                return latestVersion! > currentVersion!;

            return !string.Equals(latest.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private async Task LaunchUpdaterAsync(
            bool silent,
            string? currentVersion = null,
            string? serverUrl = null,
            bool autoStart = false)
        {
            // Returns at once if the updater is already launched or is being prepared.
            if (_updaterLaunched || _updaterPreparing) return;
            _updaterPreparing = true;
            try
            {
                var preparedServer = serverUrl ?? _authService?.GetServerUrl() ?? "https://admin.example";
                // The updater files are always prepared again before launching, even after a
                // bootstrap succeeded, so a newly fetched package is in place.
                await PrepareUpdaterAsync(preparedServer, _clientToken);
                _updaterBootstrapPending = false;

                var appDir = AppContext.BaseDirectory;
                var updater = Path.Combine(appDir, "LanmeFen.exe");
                // Missing updater files throw here. The catch below shows the failure and sets the
                // bootstrap to retry.
                if (!File.Exists(updater))
                    throw new FileNotFoundException("更新器不存在，无法完成自动升级", updater);

                var version = currentVersion
                    ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
                    ?? "2.0.3";
                // Each argument goes through ArgumentList without the shell, so values such as the
                // server URL or token are quoted one by one.
                var startInfo = new ProcessStartInfo
                {
                    FileName = updater,
                    WorkingDirectory = appDir,
                    UseShellExecute = false
                };
                startInfo.ArgumentList.Add("--version");
                startInfo.ArgumentList.Add(version);
                startInfo.ArgumentList.Add("--server");
                startInfo.ArgumentList.Add(preparedServer);
                if (!string.IsNullOrEmpty(_clientToken))
                {
                    // The token is passed only when one exists.
                    startInfo.ArgumentList.Add("--token");
                    startInfo.ArgumentList.Add(_clientToken);
                }
                if (silent) startInfo.ArgumentList.Add("--silent");
                if (autoStart) startInfo.ArgumentList.Add("--auto");

                // Disposing the Process object only releases this app's handle; the started
                // updater keeps running.
                using var process = Process.Start(startInfo)
                    ?? throw new InvalidOperationException("无法启动更新器");
                _updaterLaunched = true;
                // _forceExit is set before Shutdown so OnClosing lets the window close instead of
                // sending it to the tray.
                _forceExit = true;
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                RuntimeDiagnostics.WriteException(ex);
                // The failure is shown in the server status label, and the heartbeat retries
                // preparation.
                TxtServerStatus.Text = "更新准备失败，请检查网络或更新包";
                _updaterBootstrapPending = true;
            }
            finally { _updaterPreparing = false; }
        }

        // ====================================================
        // 【Token 刷新】每 12 小时重新登录一次，确保 Token 不过期
        // ====================================================
        private async Task MaybeRefreshTokenAsync(string? hwid)
        {
            // Called on every one-minute tick but acts at most once per twelve hours. If the last
            // refresh was at 08:00, a tick at 19:59 returns and one at 20:00 goes ahead.
            if (DateTime.Now - _lastTokenRefresh < TimeSpan.FromHours(12)) return;
            // The timestamp moves forward before the request, so a failed refresh waits another
            // twelve hours.
            _lastTokenRefresh = DateTime.Now;
            try
            {
                var authResult = await _authService.CheckAuthorizationAsync(_userName, hwid);
                if (authResult != null && authResult.IsAuthenticated && !string.IsNullOrEmpty(authResult.Token))
                {
                    // SignalR gets the new token and then reconnects. Any failure is swallowed and
                    // the old token stays in place.
                    _clientToken = authResult.Token;
                    // 用新 Token 重启 SignalR
                    _signalRService?.UpdateToken(authResult.Token);
                    await (_signalRService?.RestartAsync() ?? Task.CompletedTask);
                }
            }
            catch { }
        }

        // ====================================================
        // 【声音方案管理】
        // ====================================================
        private async void OnTestVoiceScene(object sender, RoutedEventArgs e)
        {
            // The button's Tag picks which text box to read. An unknown tag or empty text means
            // nothing is spoken. Voice, volume and rate come from the config, which
            // OnSettingChanged keeps in step with the controls.
            if (!CanUseAuthorizedFeatures || _voiceService == null || _config == null) return;
            if (sender is Button btn && btn.Tag is string tag)
            {
                string text = tag switch
                {
                    "CardReminder" => TxtCardReminder.Text,
                    "Complete" => TxtVoiceComplete.Text,
                    "FirstCard" => TxtVoiceFirstCard.Text,
                    "IdError" => TxtVoiceIdError.Text,
                    _ => ""
                };
                if (!string.IsNullOrEmpty(text))
                {
                    // 用户主动试听
                    await _voiceService.SpeakSmartAsync(text, _config.VoiceName, _config.VoiceVolume, _config.VoiceRate);
                }
            }
        }

        private void OnSaveVoiceConfig(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Reloads both installed and server voices.
        /// </summary>
        private async void OnRefreshVoices(object sender, RoutedEventArgs e)
        {
            await ReloadVoiceListAsync();
        }

        /// <summary>
        /// Lists installed voices only. The previous selection is restored if it is still in the
        /// list; otherwise the selection falls back to the configured voice name.
        /// </summary>
        private void ReloadVoiceList()
        {
            if (_voiceService == null) return;
            var currentSelection = GetSelectedVoiceValue();
            ComboVoices.Items.Clear();
            foreach (var v in _voiceService.GetInstalledVoices())
            {
                ComboVoices.Items.Add(v);
            }
            if (currentSelection != null && ComboVoices.Items.Contains(currentSelection))
            {
                ComboVoices.SelectedItem = currentSelection;
            }
            else if (_config != null)
            {
                ComboVoices.SelectedItem = _config.VoiceName;
            }
        }

        /// <summary>
        /// Remembers the current choice (or the configured voice), then lists installed voices
        /// followed by server voices wrapped in VoiceOption. The choice is restored by matching
        /// VoiceOption.Value first and displayed text second.
        /// </summary>
        private async Task ReloadVoiceListAsync()
        {
            if (_voiceService == null) return;
            var current = GetSelectedVoiceValue() ?? _config?.VoiceName;
            ComboVoices.Items.Clear();
            foreach (var v in _voiceService.GetInstalledVoices())
                ComboVoices.Items.Add(v);
            // While this await is pending, the combo box shows only the installed voices.
            var serverVoices = await _voiceService.GetServerVoicesAsync();
            foreach (var voice in serverVoices)
                ComboVoices.Items.Add(new VoiceOption(voice.VoiceName, voice.DisplayName));
            if (!string.IsNullOrWhiteSpace(current))
            {
                var localVoice = ComboVoices.Items.OfType<VoiceOption>().FirstOrDefault(x => x.Value == current);
                ComboVoices.SelectedItem = localVoice ?? ComboVoices.Items.Cast<object>().FirstOrDefault(x => x.ToString() == current);
            }
        }

        // ====================================================
        // 【模式 & 配置交互事件】
        // ====================================================
        private string? GetSelectedVoiceValue() => ComboVoices.SelectedItem is VoiceOption voice ? voice.Value : ComboVoices.SelectedItem?.ToString();

        /// <summary>
        /// Pairs a server voice identifier with its label. ToString returns the label, so the combo
        /// box shows the label while the config stores Value.
        /// </summary>
        private sealed class VoiceOption
        {
            public string Value { get; }
            public string Label { get; }
            public VoiceOption(string value, string label) { Value = value; Label = label; }
            public override string ToString() => Label;
        }

        private void OnDisplayModeChange(object sender, RoutedEventArgs e)
        {
            // Skipped during initialization, and also for the Unchecked event of the radio button
            // being left.
            if (_isInitializing) return;
            if (sender is RadioButton rb && rb.IsChecked == true)
            {
                var mode = rb.Content.ToString();

                try
                {
                    // Runs the Windows display switcher with the argument for the chosen mode. If
                    // it cannot start, the error is ignored and the config is still saved.
                    if (mode == MODE_EXTEND) Process.Start("DisplaySwitch.exe", "/extend");
                    else if (mode == MODE_CLONE) Process.Start("DisplaySwitch.exe", "/clone");
                    else if (mode == MODE_KIOSK) Process.Start("DisplaySwitch.exe", "/internal");
                }
                catch { }

                SaveDisplayConfig();
                // The wallpaper restarts once at background priority and again after 1.5 seconds.
                // The second restart picks up screens that appear only after the display change
                // has settled.
                Dispatcher.BeginInvoke(() => RestartWallpaperService(), System.Windows.Threading.DispatcherPriority.Background);
                // 显示模式切换后重新拉起壁纸，等显示设置变化稳定后再重跑一次
                var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                // The timer stops itself on its first tick, so it fires exactly once.
                timer.Tick += (s, args) => { timer.Stop(); RestartWallpaperService(); };
                timer.Start();
            }
        }

        private void OnOpenWallpaperDir(object sender, RoutedEventArgs e)
        {
            // Creates the img folder if needed so Explorer opens an existing directory.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            Process.Start("explorer.exe", dir);
        }

        private void OnSaveDisplayConfig(object sender, RoutedEventArgs e)
        {
            SaveDisplayConfig();
        }

        /// <summary>
        /// Reads the mode from the radio buttons; if neither extend nor clone is checked, the
        /// result is kiosk. WindowMode is always set to the dual-window value here. Delay text that
        /// is not a number leaves the stored delay unchanged.
        /// </summary>
        private void SaveDisplayConfig()
        {
            if (_config == null) return;
            _config.DisplayMode = RadioExtend.IsChecked == true ? MODE_EXTEND :
                               RadioClone.IsChecked == true ? MODE_CLONE : MODE_KIOSK;
            _config.WindowMode = "扩展模式双窗口";
            if (int.TryParse(TxtWallpaperDelay.Text, out int delay)) _config.WallpaperDelay = delay;
        }

        /// <summary>
        /// Stops the wallpaper when features are not allowed, in clone mode, or when wallpaper is
        /// switched off. Otherwise it reloads the selected files for the current tab and restarts
        /// with the configured delay, QR option and display mode.
        /// </summary>
        private void RestartWallpaperService()
        {
            if (_wallpaperService == null || _config == null) return;
            if (!CanUseAuthorizedFeatures)
            {
                _wallpaperService.Stop();
                return;
            }

            // 克隆模式：强制停止壁纸
            if (_config.DisplayMode == MODE_CLONE)
            {
                _wallpaperService.Stop();
                return;
            }

            var paths = GetSelectedWallpaperFiles(null);
            _wallpaperService.SetWallpaperFiles(paths);

            if (_config.UseWallpaper)
            {
                _wallpaperService.Restart(_config.WallpaperDelay, _config.ShowQRCode, _config.DisplayMode);
            }
            else
            {
                _wallpaperService.Stop();
            }
        }

        // ====================================================
        // 【界面状态统一加载】
        // ====================================================
        private void LoadUIStates()
        {
            // 版本号动态显示（始终刷新，不依赖 _config）
            if (TxtAboutVersion != null)
            {
                // The version label is set before the config check so the About page shows it even
                // without a config.
                var currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.3";
                TxtAboutVersion.Text = "版本：V " + currentVersion + " ";
            }

            if (_config == null) return;

            // Copies config values into the controls. It runs inside the _isInitializing window,
            // so these writes are not saved back.
            CheckAutoStart.IsChecked = _config.AutoStart;
            CheckStartMinimized.IsChecked = _config.StartMinimized;
            // The adult-voice box shows unchecked whenever SkipMinorWarning is on, whatever
            // AdultVoice holds.
            CheckAdultVoice.IsChecked = _config.AdultVoice && !_config.SkipMinorWarning;
            CheckLockPosition.IsChecked = _config.LockPosition;
            CheckAutoConfirm.IsChecked = _config.AutoConfirm;
            CheckMuteRenZiXingVoice.IsChecked = _config.MuteRenZiXingVoice;

            // 功能面板配置
            CheckShowDesktopWidget.IsChecked = _config.ShowDesktopWidget;
            CheckWidgetShowQuickLaunch.IsChecked = _config.WidgetShowQuickLaunch;
            CheckWidgetShowToDo.IsChecked = _config.WidgetShowToDo;
            CheckWidgetVoiceReminder.IsChecked = _config.WidgetVoiceReminder;
            // These items are appended, not replaced, so the combo boxes are filled by this call
            // from startup.
            ComboWidgetFontSize.Items.Add("小"); ComboWidgetFontSize.Items.Add("中"); ComboWidgetFontSize.Items.Add("大");
            // Sizes of 12 or less show the first item, 16 or more the third, anything between the
            // second. So 14 shows index 1, and OnSettingChanged maps the indices back to 12, 14
            // and 16.
            ComboWidgetFontSize.SelectedIndex = _config.WidgetFontSize <= 12 ? 0 : _config.WidgetFontSize >= 16 ? 2 : 1;
            ComboWidgetTheme.Items.Add("云白极简"); ComboWidgetTheme.Items.Add("毛玻璃"); ComboWidgetTheme.Items.Add("霓虹暗夜");
            // An unknown theme name shows the first item and is saved as CloudWhite on the next
            // settings change.
            ComboWidgetTheme.SelectedIndex = _config.WidgetTheme switch { "Glass" => 1, "NeonNoir" => 2, _ => 0 };
            CheckVoiceTotal.IsChecked = _config.VoiceTotalSwitch;
            CheckCardReminder.IsChecked = _config.VoiceCardReminder;
            CheckCardReminderCustom.IsChecked = _config.VoiceCardReminderCustom;
            TxtCardReminder.Text = _config.VoiceCardReminderText;
            CheckVoiceComplete.IsChecked = _config.VoiceComplete;
            CheckVoiceCompleteCustom.IsChecked = _config.VoiceCompleteCustom;
            TxtVoiceComplete.Text = _config.VoiceCompleteText;
            CheckVoiceFirstCard.IsChecked = _config.VoiceFirstCard;
            CheckVoiceFirstCardCustom.IsChecked = _config.VoiceFirstCardCustom;
            TxtVoiceFirstCard.Text = _config.VoiceFirstCardText;
            CheckVoiceIdError.IsChecked = _config.VoiceIdError;
            CheckVoiceIdErrorCustom.IsChecked = _config.VoiceIdErrorCustom;
            TxtVoiceIdError.Text = _config.VoiceIdErrorText;

            // Matches a server VoiceOption by its identifier first, then any item by its displayed
            // text. No match clears the selection.
            ComboVoices.SelectedItem = ComboVoices.Items.Cast<object>().FirstOrDefault(x => x is VoiceOption option && option.Value == _config.VoiceName)
                ?? ComboVoices.Items.Cast<object>().FirstOrDefault(x => x.ToString() == _config.VoiceName);
            SliderVolume.Value = _config.VoiceVolume;
            SliderRate.Value = _config.VoiceRate;
            TxtVolumeValue.Text = ((int)SliderVolume.Value).ToString();
            TxtRateValue.Text = ((int)SliderRate.Value).ToString();

            RadioExtend.IsChecked = _config.DisplayMode == MODE_EXTEND;
            RadioClone.IsChecked = _config.DisplayMode == MODE_CLONE;
            RadioInternal.IsChecked = _config.DisplayMode == MODE_KIOSK;

            CheckUseWallpaper.IsChecked = _config.UseWallpaper;
            TxtWallpaperDelay.Text = _config.WallpaperDelay.ToString();

            // 切换间隔下拉框
            ComboWallpaperInterval.Items.Add("5秒"); ComboWallpaperInterval.Items.Add("10秒");
            ComboWallpaperInterval.Items.Add("30秒"); ComboWallpaperInterval.Items.Add("1分钟");
            ComboWallpaperInterval.Items.Add("5分钟");
            // Maps seconds to list positions. Any other stored value, such as 45, shows "10
            // seconds" and is saved as 10 the next time wallpaper settings change.
            ComboWallpaperInterval.SelectedIndex = _config.WallpaperInterval switch
            {
                5 => 0, 10 => 1, 30 => 2, 60 => 3, 300 => 4, _ => 1
            };

            // 静音开关
            CheckWallpaperMute.IsChecked = _config.WallpaperMute;
            // 拉伸模式
            var stretch = _config.WallpaperStretch;
            // If the stored stretch is none of the three values, no radio is checked, and
            // ApplyWallpaperSettings falls back to Fill.
            RadioStretchUniform.IsChecked = stretch == "Uniform";
            RadioStretchUniformToFill.IsChecked = stretch == "UniformToFill";
            RadioStretchFill.IsChecked = stretch == "Fill";
            PanelStretchMode.Visibility = Visibility.Visible;

            // Any stored tab other than Dynamic becomes Static.
            _currentWallpaperTab = _config.WallpaperTab == TAB_DYNAMIC ? TAB_DYNAMIC : TAB_STATIC;
            UpdateWallpaperTabVisuals();
            // RefreshWallpaperList clears _isInitializing when it finishes, so the guard ends here
            // as well as in the caller.
            RefreshWallpaperList();
        }

        private void OnSettingChanged(object sender, RoutedEventArgs e)
        {
            // One handler shared by many controls. Any change copies the state of every control
            // back into the config, not just the one that changed.
            if (_config == null || _isInitializing) return;

            _config.AutoStart = CheckAutoStart.IsChecked == true;
            // Applies the auto-start choice to the system right away, not only to the config.
            _maintenanceService?.SetAutoStart(_config.AutoStart);
            _config.StartMinimized = CheckStartMinimized.IsChecked == true;
            _config.AdultVoice = CheckAdultVoice.IsChecked == true;
            // Turning adult voice on clears the skip flag, matching LoadUIStates, which shows the
            // box unchecked while the flag is set.
            if (_config.AdultVoice) _config.SkipMinorWarning = false;

            // 窗口位置锁定：开启时记录识别窗口坐标
            if (CheckLockPosition.IsChecked == true && !_config.LockPosition)
            {
                // 开启锁定时保存当前位置
                var hWnd = Win32Helper.FindWindow(RenZiXingService.DialogClass, RenZiXingService.DialogTitle);
                // Records the recognition dialog's position only when locking is switched on, not
                // on every save. If the dialog is not open, the previously saved coordinates are
                // kept.
                if (hWnd != IntPtr.Zero && Win32Helper.GetWindowRect(hWnd, out var rect))
                {
                    _config.PosLeft = rect.Left;
                    _config.PosTop = rect.Top;
                }
            }
            _config.LockPosition = CheckLockPosition.IsChecked == true;
            _config.AutoConfirm = CheckAutoConfirm.IsChecked == true;
            _config.MuteRenZiXingVoice = CheckMuteRenZiXingVoice.IsChecked == true;
            // Runs after the mute flag is written so the service reads the new value.
            _rzxService?.SyncAudioMutePreference();
            _config.ShowDesktopWidget = CheckShowDesktopWidget.IsChecked == true;
            _config.WidgetShowQuickLaunch = CheckWidgetShowQuickLaunch.IsChecked == true;
            _config.WidgetShowToDo = CheckWidgetShowToDo.IsChecked == true;
            _config.WidgetVoiceReminder = CheckWidgetVoiceReminder.IsChecked == true;
            _config.WidgetFontSize = ComboWidgetFontSize.SelectedIndex switch { 0 => 12, 2 => 16, _ => 14 };
            string theme = ComboWidgetTheme.SelectedIndex switch { 1 => "Glass", 2 => "NeonNoir", _ => "CloudWhite" };
            // The theme is switched only when it changes, so unrelated setting changes do not
            // reapply it.
            if (_config.WidgetTheme != theme)
            {
                _config.WidgetTheme = theme;
                ThemeManager.SwitchTheme(ThemeManager.ThemeTypeFromConfig(theme));
            }
            // The widget's visibility is updated before the voice settings below are copied.
            UpdateDesktopWidgetVisibility();
            _config.VoiceTotalSwitch = CheckVoiceTotal.IsChecked == true;
            _config.VoiceCardReminder = CheckCardReminder.IsChecked == true;
            _config.VoiceCardReminderCustom = CheckCardReminderCustom.IsChecked == true;
            _config.VoiceComplete = CheckVoiceComplete.IsChecked == true;
            _config.VoiceCompleteCustom = CheckVoiceCompleteCustom.IsChecked == true;
            _config.VoiceFirstCard = CheckVoiceFirstCard.IsChecked == true;
            _config.VoiceFirstCardCustom = CheckVoiceFirstCardCustom.IsChecked == true;
            _config.VoiceIdError = CheckVoiceIdError.IsChecked == true;
            _config.VoiceIdErrorCustom = CheckVoiceIdErrorCustom.IsChecked == true;

            // A null selection leaves VoiceName unchanged. Server voices store their identifier
            // and installed voices their display text.
            if (ComboVoices.SelectedItem is VoiceOption selectedVoice)
                _config.VoiceName = selectedVoice.Value;
            else if (ComboVoices.SelectedItem is not null)
                _config.VoiceName = ComboVoices.SelectedItem.ToString();
            _config.VoiceVolume = (int)SliderVolume.Value;
            _config.VoiceRate = (int)SliderRate.Value;

            TxtVolumeValue.Text = _config.VoiceVolume.ToString();
            TxtRateValue.Text = _config.VoiceRate.ToString();

            _config.VoiceCardReminderText = TxtCardReminder.Text;
            _config.VoiceCompleteText = TxtVoiceComplete.Text;
            _config.VoiceFirstCardText = TxtVoiceFirstCard.Text;
            _config.VoiceIdErrorText = TxtVoiceIdError.Text;

            SaveDisplayConfig();
        }

        /// <summary>
        /// Copies all four reminder texts on every keystroke in any of them. Unlike
        /// OnSettingChanged, it does not save the display settings.
        /// </summary>
        private void OnVoiceTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_config == null || _isInitializing) return;
            _config.VoiceCardReminderText = TxtCardReminder.Text;
            _config.VoiceCompleteText = TxtVoiceComplete.Text;
            _config.VoiceFirstCardText = TxtVoiceFirstCard.Text;
            _config.VoiceIdErrorText = TxtVoiceIdError.Text;
        }

        // ====================================================
        // 【壁纸管理】
        // ====================================================
        private BitmapSource? LoadCachedThumbnail(string videoPath)
        {
            // Returns the cached PNG, scaled to fit 140×140, or null when there is no cache or it
            // cannot be read. Null sends the caller on to extract a new thumbnail.
            var cache = GetVideoThumbnailPath(videoPath);
            if (File.Exists(cache))
            {
                try { return BoundedBitmapLoader.Load(cache, 140, 140); } catch { }
            }
            return null;
        }

        /// <summary>
        /// Opens the video muted and waits up to three seconds for it to open. It then seeks to the
        /// one-second mark (when the video is longer than that), plays for 300 ms and pauses so a
        /// frame is ready, and draws that frame into a bitmap that fits 140×140. Cancellation is
        /// rethrown; any other failure returns null. The player is always closed and its handlers
        /// removed.
        /// </summary>
        private async Task<BitmapSource?> ExtractVideoThumbnailAsync(string videoPath, CancellationToken token)
        {
            // 优先从缓存加载
            var cached = LoadCachedThumbnail(videoPath);
            if (cached != null) return cached;

            var player = new MediaPlayer();
            // RunContinuationsAsynchronously keeps the awaiting code from running inside the
            // MediaOpened or MediaFailed event handler.
            var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler onOpened = (_, _) => opened.TrySetResult(true);
            EventHandler<ExceptionEventArgs> onFailed = (_, _) => opened.TrySetResult(false);
            player.MediaOpened += onOpened;
            player.MediaFailed += onFailed;

            try
            {
                player.Volume = 0;
                player.IsMuted = true;
                token.ThrowIfCancellationRequested();
                player.Open(new Uri(videoPath));

                // MediaFailed produces false and returns null, as does a video without dimensions.
                // A timeout throws TimeoutException, and the general catch below turns it into
                // null.
                if (!await opened.Task.WaitAsync(TimeSpan.FromSeconds(3), token) ||
                    player.NaturalVideoWidth <= 0 || player.NaturalVideoHeight <= 0)
                {
                    return null;
                }

                if (player.NaturalDuration.HasTimeSpan &&
                    player.NaturalDuration.TimeSpan.TotalSeconds > 1)
                    player.Position = TimeSpan.FromSeconds(1);
                player.Play();
                // The short play gives the player time to decode a frame at the current position
                // before it is drawn.
                await Task.Delay(300, token);
                player.Pause();

                // RenderResourceLimits.Fit works out the output width and height within the
                // 140×140 box.
                var (w, h) = RenderResourceLimits.Fit(player.NaturalVideoWidth, player.NaturalVideoHeight, 140, 140);
                var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                var drawingVisual = new DrawingVisual();
                using (var ctx = drawingVisual.RenderOpen())
                    ctx.DrawVideo(player, new Rect(0, 0, w, h));
                bitmap.Render(drawingVisual);
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();

                // 保存缓存
                try
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    // The cache write is best effort; failure only means the next load extracts
                    // the frame again.
                    using var fs = new FileStream(GetVideoThumbnailPath(videoPath), FileMode.Create);
                    encoder.Save(fs);
                }
                catch { }

                return bitmap;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch { }
            finally
            {
                player.MediaOpened -= onOpened;
                player.MediaFailed -= onFailed;
                player.Close();
            }
            return null;
        }

        private void OnWallpaperTabClick(object sender, MouseButtonEventArgs e)
        {
            // The Border's Tag names the tab. It is stored in the config and the list is rebuilt
            // for that tab.
            if (sender is Border border && border.Tag is string tab)
            {
                _currentWallpaperTab = tab;
                if (_config != null) _config.WallpaperTab = tab;
                UpdateWallpaperTabVisuals();
                RefreshWallpaperList();
            }
        }

        private void UpdateWallpaperTabVisuals()
        {
            // Colours come from the current theme each time, so tabs redrawn after a theme switch
            // pick up the new colours.
            var activeBg = ThemeManager.Current.BgAccent;
            var inactiveBg = ThemeManager.Current.BgCardInner;
            var inactiveFg = ThemeManager.Current.InactiveText;

            if (_currentWallpaperTab == TAB_STATIC)
            {
                TabStatic.Background = activeBg;
                TabStaticText.Foreground = Brushes.White;
                TabDynamic.Background = inactiveBg;
                TabDynamicText.Foreground = inactiveFg;

                // The static tab shows the change-interval panel; the dynamic tab shows the mute
                // switch instead. Stretch is visible on both.
                PanelStaticInterval.Visibility = Visibility.Visible;
                PanelMuteSwitch.Visibility = Visibility.Collapsed;
                PanelStretchMode.Visibility = Visibility.Visible;
            }
            else
            {
                TabDynamic.Background = activeBg;
                TabDynamicText.Foreground = Brushes.White;
                TabStatic.Background = inactiveBg;
                TabStaticText.Foreground = inactiveFg;

                PanelStaticInterval.Visibility = Visibility.Collapsed;
                PanelMuteSwitch.Visibility = Visibility.Visible;
                PanelStretchMode.Visibility = Visibility.Visible;
            }
        }

        private void RefreshWallpaperList()
        {
            // The panel may still be missing before the XAML finishes loading.
            if (WallpaperListPanel == null) return;

            // Cancelling first means thumbnail loads started for the old cards stop writing into
            // controls that are no longer shown.
            _thumbnailCancellation.Cancel();
            _thumbnailCancellation.Dispose();
            _thumbnailCancellation = new CancellationTokenSource();
            var thumbnailToken = _thumbnailCancellation.Token;

            // Raised while the cards are built so their CheckBox events do not rewrite the saved
            // selection.
            _isInitializing = true;
            WallpaperListPanel.Children.Clear();

            // 确保img目录存在
            var imgDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img");
            if (!Directory.Exists(imgDir)) Directory.CreateDirectory(imgDir);
            var allFiles = Directory.GetFiles(imgDir, "*.*").Where(FileHelper.IsMediaFile).ToList();
            // Stored paths are turned into absolute form so they can match the full paths returned
            // by Directory.GetFiles in the HashSet. The HashSet's default comparer is
            // case-sensitive.
            var selectedSet = (_config?.WallpaperSelectedFiles ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries)
                .Select(PortablePath.ToAbsolute).ToHashSet();

            // 根据当前标签过滤文件格式
            bool showStatic = _currentWallpaperTab == TAB_STATIC;
            // Each tab lists only its own media type: images on the static tab, videos on the
            // dynamic one.
            var list = allFiles.Where(f => { bool isV = FileHelper.IsVideoFile(f); return showStatic ? !isV : isV; }).ToList();

            foreach (var file in list)
            {
                string fileName = Path.GetFileName(file);
                bool isVideo = FileHelper.IsVideoFile(file);
                bool isSelected = selectedSet.Contains(file);

                // ===== 卡片容器 =====
                var card = new Border
                {
                    Width = 140, Height = 110, Margin = new Thickness(6),
                    CornerRadius = new CornerRadius(10),
                    Background = ThemeManager.Current.BgCardInner,
                    BorderBrush = isSelected ? ThemeManager.Current.BgAccent : ThemeManager.Current.BorderCard,
                    BorderThickness = new Thickness(isSelected ? 2 : 1),
                    Tag = file
                };

                // Child order matters: the thumbnail or placeholder goes first, so the CheckBox
                // and file name added later draw on top of it.
                var grid = new Grid();

                // ===== 左上勾选框（唯一能设置启用状态的地方）=====
                var checkBox = new CheckBox
                {
                    IsChecked = isSelected,
                    Margin = new Thickness(6, 4, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Tag = file
                };
                // Handlers are attached after IsChecked is set in the initializer, so the initial
                // state does not fire them.
                checkBox.Checked += OnWallpaperItemCheckChanged;
                checkBox.Unchecked += OnWallpaperItemCheckChanged;

                // 缩略图或图标
                if (!isVideo)
                {
                    var img = new Image
                    {
                        Width = 120, Height = 70, Stretch = Stretch.UniformToFill,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 8, 0, 0)
                    };
                    try
                    {
                        // Images load scaled to fit 140×140. If loading fails, the card stays
                        // without a picture.
                        img.Source = BoundedBitmapLoader.Load(file, 140, 140);
                    }
                    catch { }
                    grid.Children.Add(img);
                }
                else
                {
                    var previewImg = new Image
                    {
                        Width = 120, Height = 70, Stretch = Stretch.UniformToFill,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 8, 0, 0)
                    };
                    // Videos use a cached thumbnail when one exists; otherwise a placeholder
                    // stands in while extraction runs.
                    var cached = LoadCachedThumbnail(file);
                    if (cached != null)
                    {
                        previewImg.Source = cached;
                        grid.Children.Add(previewImg);
                    }
                    else
                    {
                        // 先显示视频图标占位
                        var placeholder = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                        placeholder.Children.Add(new TextBlock { Text = "🎬", FontSize = 28, HorizontalAlignment = HorizontalAlignment.Center });
                        placeholder.Children.Add(new TextBlock { Text = "加载中...", Foreground = ThemeManager.Current.TextMuted, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,2,0,0) });
                        // The load runs fire-and-forget with this refresh's token, so a later
                        // refresh can cancel it.
                        grid.Children.Add(placeholder);
                        // 异步提取视频缩略图
                        _ = LoadVideoThumbnailAsync(file, grid, placeholder, previewImg, thumbnailToken);
                    }
                }

                // 文件名
                var nameLabel = new TextBlock
                {
                    Text = fileName, Foreground = ThemeManager.Current.InactiveText, FontSize = 10,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(4, 0, 4, 4)
                };

                grid.Children.Add(checkBox);
                grid.Children.Add(nameLabel);
                card.Child = grid;

                // 双击（或快速连点两次）打开大预览；Click 不切换启用状态
                DateTime lastCardClick = DateTime.MinValue;
                // Each card keeps its own last-press time. Two presses within 350 ms open the
                // preview, and the time then resets, so a third press starts a new pair. For
                // example, presses at 0 ms and 200 ms preview; a press at 300 ms is the first of a
                // new pair. Presses on the CheckBox are ignored.
                card.MouseLeftButtonDown += (s, ev) =>
                {
                    if (IsWithinCheckBox(ev.OriginalSource)) return;
                    var now = DateTime.Now;
                    if ((now - lastCardClick).TotalMilliseconds < 350)
                    {
                        lastCardClick = DateTime.MinValue;
                        ev.Handled = true;
                        PreviewWallpaperFile(file);
                    }
                    else
                        lastCardClick = now;
                };

                // 右键删除
                card.MouseRightButtonUp += (s, ev) =>
                {
                    // After confirmation, the file and its cached thumbnail are deleted, ignoring
                    // errors, and the list is rebuilt. A deleted path still saved in the config is
                    // removed by the File.Exists filter in GetSelectedWallpaperFiles.
                    if (MessageBox.Show($"确定删除壁纸 \"{fileName}\"？", "删除壁纸",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        try { File.Delete(file); } catch { }
                        try { var tp = GetVideoThumbnailPath(file); if (File.Exists(tp)) File.Delete(tp); } catch { }
                        RefreshWallpaperList();
                    }
                };

                WallpaperListPanel.Children.Add(card);
            }

            // ===== "+ 添加壁纸" 卡片（最后面）=====
            var addCard = new Border
            {
                Width = 140, Height = 110, Margin = new Thickness(6),
                CornerRadius = new CornerRadius(10),
                Background = ThemeManager.Current.BgCardInner,
                BorderBrush = ThemeManager.Current.BorderCard,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            // The hand cursor on this card also makes OnWindowContentDrag leave its clicks alone.
            var addGrid = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            addGrid.Children.Add(new TextBlock { Text = "+", Foreground = ThemeManager.Current.TextMuted, FontSize = 36, FontWeight = FontWeights.Light, HorizontalAlignment = HorizontalAlignment.Center });
            addGrid.Children.Add(new TextBlock { Text = "添加壁纸", Foreground = ThemeManager.Current.TextMuted, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center });
            addCard.Child = addGrid;
            addCard.MouseLeftButtonUp += OnAddWallpaper;
            WallpaperListPanel.Children.Add(addCard);

            // Clearing the flag here also ends the startup suppression when this method is called
            // from LoadUIStates.
            _isInitializing = false;
        }

        /// <summary>
        /// Depth-first search of the visual tree; the first T found is returned.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Recursion goes depth-first, so a T nested inside an earlier child is returned before
            // a later sibling.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

        /// <summary>
        /// True when the event source or any visual ancestor is a CheckBox. Card presses use this
        /// so ticking a box does not count toward a double-click.
        /// </summary>
        private static bool IsWithinCheckBox(object source)
        {
            for (var dep = source as DependencyObject; dep != null; dep = VisualTreeHelper.GetParent(dep))
                if (dep is CheckBox) return true;
            return false;
        }

        /// <summary>
        /// Shown modally, owned by the main window only when that window is visible. Errors are
        /// ignored.
        /// </summary>
        private void PreviewWallpaperFile(string file)
        {
            try
            {
                new WallpaperPreviewWindow(file)
                {
                    Owner = IsVisible ? this : null
                }.ShowDialog();
            }
            catch { }
        }

        /// <summary>
        /// Task.Yield lets the card list finish building before extraction starts. SerialMediaWork
        /// then runs the extraction. The token is checked again afterwards so results meant for a
        /// replaced list are dropped.
        /// </summary>
        private async Task LoadVideoThumbnailAsync(
            string file,
            Grid grid,
            StackPanel placeholder,
            Image previewImg,
            CancellationToken token)
        {
            try
            {
                await Task.Yield();
                var thumbnail = await _thumbnailWork.RunAsync(
                    () => ExtractVideoThumbnailAsync(file, token), token);
                token.ThrowIfCancellationRequested();
                if (thumbnail != null)
                {
                    // The placeholder is swapped for the image at index 0, so the CheckBox and
                    // label stay above it. Containment checks stop the image from being inserted
                    // twice.
                    previewImg.Source = thumbnail;
                    if (grid.Children.Contains(placeholder)) grid.Children.Remove(placeholder);
                    if (!grid.Children.Contains(previewImg)) grid.Children.Insert(0, previewImg);
                }
                else
                {
                    // On failure only the loading text changes; the video icon stays on the card.
                    foreach (var child in placeholder.Children)
                    {
                        if (child is TextBlock tb && tb.Text == "加载中...")
                            tb.Text = "动态壁纸";
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        private void OnAddWallpaper(object sender, MouseButtonEventArgs e)
        {
            // The dialog filter follows the active tab, but the "all files" option lets any file
            // through. The media-type check in the loop rejects files of the wrong kind.
            bool isStatic = _currentWallpaperTab == TAB_STATIC;
            string filter = isStatic
                ? "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*"
                : "视频文件|*.mp4;*.wmv;*.avi|所有文件|*.*";

            var dlg = new OpenFileDialog
            {
                Filter = filter, Multiselect = true,
                Title = isStatic ? "选择图片壁纸" : "选择视频壁纸"
            };
            if (dlg.ShowDialog() != true) return;

            var imgDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img");
            try
            {
                // The folder is created inside a try so an error can be reported; the per-file
                // copies below never run in that case.
                Directory.CreateDirectory(imgDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法创建图片文件夹：{ex.Message}", "添加壁纸");
                return;
            }

            int added = 0;
            var errors = new List<string>();
            foreach (var file in dlg.FileNames)
            {
                try
                {
                    bool isVid = FileHelper.IsVideoFile(file);
                    if (isStatic && isVid) { errors.Add($"{file}（不是图片文件）"); continue; }
                    if (!isStatic && !isVid) { errors.Add($"{file}（不是视频文件）"); continue; }
                    var dest = Path.Combine(imgDir, Path.GetFileName(file));
                    // Files are copied into img under their own names, so a file with the same
                    // name overwrites the one already there.
                    File.Copy(file, dest, overwrite: true);
                    added++;
                }
                catch (Exception ex) { errors.Add($"{file}（{ex.Message}）"); }
            }
            // The list is rebuilt before the summary, so new files appear, unchecked, while the
            // message box is open.
            RefreshWallpaperList();
            if (errors.Count > 0)
                MessageBox.Show($"成功添加 {added} 个文件。\n\n以下文件未能添加：\n{string.Join("\n", errors)}", "添加壁纸");
            else if (added > 0)
                MessageBox.Show($"已添加 {added} 个壁纸文件到 img 文件夹", "添加壁纸");
        }

        /// <summary>
        /// Ticking a file of one type removes every saved file of the other type, so images and
        /// videos are never active together. Unticking skips that step. Either way the on-screen
        /// selection is then saved.
        /// </summary>
        private void OnWallpaperItemCheckChanged(object sender, RoutedEventArgs e)
        {
            if (_config == null || _isInitializing) return;
            if (sender is CheckBox cb)
            {
                // 勾选时清除其他标签（格式不同）的已选中项
                if (cb.IsChecked == true)
                {
                    var file = cb.Tag as string;
                    if (file != null)
                    {
                        bool isVideo = FileHelper.IsVideoFile(file);
                        // 检查是否有现有选中项属于其他标签（格式不同）
                        var existing = (_config.WallpaperSelectedFiles ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
                        var otherTab = existing.Where(f => { bool o = FileHelper.IsVideoFile(f); return isVideo ? !o : o; }).ToList();
                        if (otherTab.Count > 0)
                        {
                            // 清除其他标签已选中的项目，只保留当前标签已选中的
                            var kept = existing.Where(f => { bool o = FileHelper.IsVideoFile(f); return isVideo ? o : !o; }).ToList();
                            // For example, saved "a.jpg|b.mp4" with c.mp4 ticked on the video tab
                            // leaves "b.mp4". SaveWallpaperSelection then writes b.mp4 and c.mp4,
                            // if both boxes are ticked.
                            _config.WallpaperSelectedFiles = string.Join("|", kept);
                        }
                    }
                }
            }
            SaveWallpaperSelection();
        }

        /// <summary>
        /// Collects ticked cards from the panel. The add card has no Tag and is skipped. Saved
        /// entries of the other media type, which are not on screen, are kept. Everything is
        /// written back in stored form and the wallpaper settings are applied.
        /// </summary>
        private void SaveWallpaperSelection()
        {
            if (_config == null) return;
            // 收集全部标签的选中项：保留当前标签内的选中，保留其他标签的历史选中
            var paths = new List<string>();
            foreach (var child in WallpaperListPanel.Children)
            {
                if (child is Border card)
                {
                    var f = card.Tag as string;
                    if (f != null)
                    {
                        // Finds the CheckBox inside the card's visual tree.
                        var cbCheck = FindVisualChild<CheckBox>(card);
                        if (cbCheck?.IsChecked == true)
                            paths.Add(f);
                    }
                }
            }
            var existing = (_config.WallpaperSelectedFiles ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
            bool isStatic = _currentWallpaperTab == TAB_STATIC;
            // 保留其他标签的选中项（视频 tab 时保留图片，静态 tab 时保留视频）
            var others = existing.Where(f => { bool isVideo = FileHelper.IsVideoFile(f); return isStatic ? isVideo : !isVideo; }).ToList();
            // Entries of the other type come first, followed by this tab's ticked files in panel
            // order.
            var combined = others.Concat(paths).ToList();
            _config.WallpaperSelectedFiles = string.Join("|", combined.Select(PortablePath.ToStored));
            ApplyWallpaperSettings();
        }

        // ====================================================
        // 【缩略图缓存】
        // ====================================================
        private string GetThumbnailDir()
        {
            // The thumbnail folder is created when first used, so callers always get an existing
            // directory.
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "img", "thumbnails");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }

        private string GetVideoThumbnailPath(string videoPath)
        {
            // Keyed only by file name without extension, so img/intro.mp4 is cached as
            // thumbnails/intro.png.
            var name = Path.GetFileNameWithoutExtension(videoPath);
            return Path.Combine(GetThumbnailDir(), $"{name}.png");
        }

        private void OnWallpaperSettingChanged(object sender, RoutedEventArgs e)
        {
            // Not applied while the UI is being loaded.
            if (_config == null || _isInitializing) return;
            ApplyWallpaperSettings();
        }

        /// <summary>
        /// Reads every wallpaper control into the config and pushes the same values to the running
        /// service. The wallpaper restarts when it is enabled and not in clone mode, and stops
        /// otherwise.
        /// </summary>
        private void ApplyWallpaperSettings()
        {
            if (_config == null) return;

            _config.UseWallpaper = CheckUseWallpaper.IsChecked == true;
            // An indeterminate mute box counts as muted.
            _config.WallpaperMute = CheckWallpaperMute.IsChecked ?? true;

            if (int.TryParse(TxtWallpaperDelay.Text, out int delay)) _config.WallpaperDelay = delay;

            // The reverse of the mapping in LoadUIStates: list positions back to seconds. No
            // selection gives 10.
            int interval = ComboWallpaperInterval.SelectedIndex switch
            {
                0 => 5, 1 => 10, 2 => 30, 3 => 60, 4 => 300, _ => 10
            };
            _config.WallpaperInterval = interval;

            // 拉伸模式
            string stretch = "Fill";
            // Fill is the default when no stretch radio is checked.
            if (RadioStretchUniform.IsChecked == true)
                stretch = "Uniform";
            else if (RadioStretchUniformToFill.IsChecked == true)
                stretch = "UniformToFill";
            else if (RadioStretchFill.IsChecked == true)
                stretch = "Fill";
            _config.WallpaperStretch = stretch;

            // Also saves the display mode and delay, so the restart below uses the current radio
            // choice.
            SaveDisplayConfig();

            if (_wallpaperService != null)
            {
                _wallpaperService.UpdateInterval(interval);
                _wallpaperService.SetMute(_config.WallpaperMute);
                _wallpaperService.SetStretch(stretch);
                var paths = GetSelectedWallpaperFiles(null);
                _wallpaperService.SetWallpaperFiles(paths);
                if (_config.UseWallpaper && _config.DisplayMode != MODE_CLONE)
                    _wallpaperService.Restart(_config.WallpaperDelay, _config.ShowQRCode, _config.DisplayMode);
                else
                    _wallpaperService.Stop();
            }
        }

        /// <summary>
        /// Turns the saved paths into absolute form and keeps only files of the tab's media type
        /// that still exist. Passing null uses the tab on screen. With one saved image and one
        /// saved video, the static tab returns just the image, if it is still on disk.
        /// </summary>
        private List<string> GetSelectedWallpaperFiles(string? tab = null)
        {
            if (_config == null) return new List<string>();
            var files = (_config.WallpaperSelectedFiles ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries)
                .Select(PortablePath.ToAbsolute).ToList();
            var activeTab = tab ?? _currentWallpaperTab;
            bool isStatic = activeTab == TAB_STATIC;
            return files.Where(f => { bool isVideo = FileHelper.IsVideoFile(f); return isStatic ? !isVideo : isVideo; })
                        .Where(File.Exists).ToList();
        }

        // ====================================================
        // 【桌面功能面板】
        // ====================================================
        private void UpdateDesktopWidgetVisibility()
        {
            // Does nothing while features are not allowed. When the widget is turned on, it is
            // created on first use and refreshed after that; turning it off closes it and sets the
            // field to null.
            if (_config == null || !CanUseAuthorizedFeatures) return;
            if (_config.ShowDesktopWidget)
            {
                if (_desktopWidget == null)
                {
                    // The widget keeps a reference to the same config object, so settings changed
                    // here are visible to it.
                    _desktopWidget = new DesktopWidget(_config, _voiceService!);
                    _desktopWidget.PanelVisibilityChanged += OnWidgetPanelVisibilityChanged;
                    _desktopWidget.Show();
                }
                else
                {
                    _desktopWidget.RefreshUI();
                }
            }
            else
            {
                _desktopWidget?.Close();
                _desktopWidget = null;
            }
        }

        private void OnWidgetPanelVisibilityChanged(string panelName, bool isVisible)
        {
            // Moved onto the dispatcher because the widget may raise this from another context.
            // Panel names other than the two handled ones are ignored.
            Dispatcher.Invoke(() =>
            {
                switch (panelName)
                {
                    case "快捷启动":
                        if (CheckWidgetShowQuickLaunch != null) CheckWidgetShowQuickLaunch.IsChecked = isVisible;
                        break;
                    case "待办便签":
                        if (CheckWidgetShowToDo != null) CheckWidgetShowToDo.IsChecked = isVisible;
                        break;
                }
            });
        }

        // ====================================================
        // 【系统托盘交互】
        // ====================================================
        private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        /// <summary>
        /// The close button only minimizes and hides; the app keeps running in the tray.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e) { WindowState = WindowState.Minimized; Hide(); }

        /// <summary>
        /// The window really closes only when _forceExit or _exitConfirmed is set. Then the tray
        /// icon is removed and the services are stopped and disposed. Any other close is cancelled
        /// and the window is hidden to the tray.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (_forceExit || _exitConfirmed)
            {
                // 真正关机时释放托盘图标和 WinForms 资源
                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                _rzxService?.StopMonitoring();
                _wallpaperService?.Dispose();
                _voiceService?.Dispose();
                return;
            }
            e.Cancel = true;
            WindowState = WindowState.Minimized;
            Hide();
        }

        public void ToggleSoftKeyboard()
        {
            // Runs through the dispatcher so callers on other threads can use it. The keyboard
            // window is created on first use, then shown and brought to the front, or hidden if it
            // is already visible.
            Dispatcher.Invoke(() =>
            {
                if (!CanUseAuthorizedFeatures) return;
                if (_softKeyboard == null) _softKeyboard = new SoftKeyboardWindow();
                if (_softKeyboard.Visibility != Visibility.Visible)
                {
                    _softKeyboard.Show();
                    _softKeyboard.Activate();
                    _softKeyboard.Topmost = true;
                    _softKeyboard.Focus();
                }
                else
                {
                    _softKeyboard.Hide();
                }
            });
        }

        public void CloseWallpaper()
        {
            // Runs through the dispatcher so other threads can ask the wallpaper service to close
            // the wallpaper.
            Dispatcher.Invoke(() =>
            {
                _wallpaperService?.ManualClose();
            });
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Minimizing hides the window, so it leaves the taskbar and is reached only from the
            // tray.
            if (WindowState == WindowState.Minimized)
            {
                Hide();
            }
            base.OnStateChanged(e);
        }

        protected override async void OnClosed(EventArgs e)
        {
            // Cancels pending thumbnail work before the services are torn down.
            _thumbnailCancellation.Cancel();
            _rzxService?.StopMonitoring();
            if (_signalRService != null) await _signalRService.StopAsync();
            _notifyIcon?.Dispose();
            _wallpaperService?.Dispose();
            _voiceService?.Dispose();
            base.OnClosed(e);
        }

        // ====================================================
        // 【服务事件响应（确保在UI主线程）】
        // ====================================================
        private void OnFaceRecognitionDetected(IntPtr handle)
        {
            // Runs on the UI thread. With a second screen in extend mode, dual-window mode reuses
            // or creates the HUD and syncs it to the dialog handle, while single-window mode
            // closes the HUD. Kiosk mode makes sure the soft keyboard is shown. Any other case
            // closes the HUD.
            Dispatcher.Invoke(() =>
            {
                if (!CanUseAuthorizedFeatures) return;
                _desktopWidget?.AddLog("检测到人脸识别窗口");
                if (_rzxService != null && _config != null)
                {
                    // Screens are checked again at each event, not taken from the startup
                    // detection.
                    bool hasSecondary = ScreenHelper.GetSecondaryScreenBounds() != Rect.Empty;
                    if (hasSecondary && _config.DisplayMode == MODE_EXTEND)
                    {
                        if (_config.WindowMode == "扩展模式双窗口")
                        {
                            // A closed window reports IsLoaded as false, so a HUD that was closed
                            // is replaced with a new one.
                            if (_currentHUD == null || !_currentHUD.IsLoaded)
                            {
                                _currentHUD = new FaceSyncHUD(handle, _rzxService);
                                _currentHUD.Show();
                            }
                            _currentHUD.SyncTargetWindow(handle, true);
                        }
                        else if (_config.WindowMode == "扩展模式单窗口")
                        {
                            _currentHUD?.Close(); _currentHUD = null;
                        }
                    }
                    else if (_config.DisplayMode == MODE_KIOSK)
                    {
                        if (_softKeyboard == null || !_softKeyboard.IsLoaded)
                        {
                            _softKeyboard = new SoftKeyboardWindow();
                            _softKeyboard.Show();
                        }
                    }
                    else
                    {
                        _currentHUD?.Close(); _currentHUD = null;
                    }
                }
            });
        }

        private void OnFaceRecognitionClosed()
        {
            // Closes the HUD when the recognition dialog goes away. Other windows stay open.
            Dispatcher.Invoke(() =>
            {
                if (!CanUseAuthorizedFeatures) return;
                _desktopWidget?.AddLog("识别窗口已关闭");
                _currentHUD?.Close();
                _currentHUD = null;
            });
        }

        private void OnShowControlWindow()
        {
            // Creates the control window if it is missing or closed; otherwise it only refreshes
            // the existing window's status.
            Dispatcher.Invoke(() =>
            {
                if (!CanUseAuthorizedFeatures) return;
                if (_controlWin == null || !_controlWin.IsLoaded)
                {
                    _controlWin = new RecognitionControlWindow(_rzxService);
                    _controlWin.Show();
                }
                else
                {
                    _controlWin.UpdateStatus();
                }
            });
        }

        /// <summary>
        /// Only refreshes the status of an open control window; nothing new is created.
        /// </summary>
        private void OnStatusAutoResumed()
        {
            Dispatcher.Invoke(() => _controlWin?.UpdateStatus());
        }

        private void OnHideControlWindow()
        {
            // The field is set to null so the next show request builds a new window.
            Dispatcher.Invoke(() => { _controlWin?.Close(); _controlWin = null; });
        }

        private void OnVoiceRequest(VoiceScene scene)
        {
            // Invoke returns when the lambda reaches its first await, so the calling service
            // thread does not wait for playback to finish.
            Dispatcher.Invoke(async () =>
            {
                if (CanUseAuthorizedFeatures && _voiceService != null && _config != null)
                {
                    await _voiceService.PlayVoiceBySceneAsync(scene, _config);
                }
            });
        }

        private void OnMinorDetected(string idCard)
        {
            // Invoke blocks the calling thread until this finishes, so the service receives its
            // decision only after the dialog closes.
            Dispatcher.Invoke(() =>
            {
                // 检查常驻免提示开关
                if (_config != null && _config.SkipMinorWarning)
                {
                    // With the skip flag on, the service gets false at once and no dialog is
                    // shown.
                    _rzxService!.SetMinorDecision(false);
                    return;
                }

                var win = new WarningWindow(_config);
                var confirmed = win.ShowDialog() == true;
                // Closing the dialog any way other than confirming counts as false.
                _rzxService!.SetMinorDecision(confirmed);
                // If the dialog turned the skip flag on, the adult-voice box is unticked to match
                // how LoadUIStates shows that flag.
                if (_config != null && _config.SkipMinorWarning)
                {
                    CheckAdultVoice.IsChecked = false;
                }
            });
        }
    }
}
