using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NAudio.CoreAudioApi;
using VelneVik.Helpers;
using VelneVik.Models;

namespace VelneVik.Services;

/// <summary>
/// 识别窗口监控。Polls for the real-name client's recognition dialog on a background thread and
/// raises the events MainWindow turns into the HUD, the control panel, the soft keyboard and the
/// voice prompts. Every event is raised on the polling thread; the handlers marshal to the UI.
/// </summary>
public class RenZiXingService
{
    /// <summary>
    /// The recognition dialog as the host creates it. MainWindow.OnSettingChanged and the soft
    /// keyboard look it up by the same pair.
    /// </summary>
    internal const string DialogClass = "#32770";
    internal const string DialogTitle = "请如实核对上网人本人有效证件后激活证件号码";

    private const int PollIntervalMs = 300;
    /// <summary>
    /// An operator's pause ends by itself after this long, so a forgotten pause does not leave
    /// the automatic handling off for the rest of the day.
    /// </summary>
    private static readonly TimeSpan PauseDuration = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The host's own message boxes, matched by their text. The first keyword found wins, so the
    /// more specific ones come first (e.g. "请输入完整信息或刷身份证激活" is an information error).
    /// </summary>
    private static readonly (string Keyword, VoiceScene Scene)[] MessageBoxScenes =
    {
        ("已激活", VoiceScene.CardActivated),
        ("完整信息", VoiceScene.InfoError),
        ("刷身份证", VoiceScene.FirstCard)
    };

    /// <summary>Texts of the dialog's confirm button (确定 / 确认 / 激活 ...).</summary>
    private static readonly string[] ConfirmTexts = { "确定", "确认", "激活" };

    // GB 11643 校验码：前17位加权求和模11
    private static readonly int[] IdWeights = { 7, 9, 10, 5, 8, 4, 2, 1, 6, 3, 7, 9, 10, 5, 8, 4, 2 };
    private const string IdCheckCodes = "10X98765432";

    private readonly AppConfig _config;
    private CancellationTokenSource? _monitorCts;
    private volatile bool _isAuthenticated;
    private volatile bool _minorDecision;
    /// <summary>0 when not paused, else the tick count (DateTime.Now.Ticks) at which the pause ends.</summary>
    private long _pausedUntilTicks;

    // 以下状态只在轮询线程中读写
    private IntPtr _dialog;
    private Win32Helper.RECT _lastRect;
    private uint _hostProcessId;
    private readonly HashSet<string> _checkedIds = new();
    private string? _confirmId;
    private readonly HashSet<IntPtr> _handledBoxes = new();

    public event Action<IntPtr>? OnFaceRecognitionDetected;
    public event Action? OnFaceRecognitionClosed;
    public event Action? OnShowControlWindow;
    public event Action? OnHideControlWindow;
    public event Action? OnStatusAutoResumed;
    public event Action<VoiceScene>? OnVoiceRequest;
    public event Action<string>? OnMinorDetected;

    public RenZiXingService(AppConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// Set by MainWindow from the licence gate. While false the poll does nothing: no events, no
    /// clicks, no muting.
    /// </summary>
    public bool IsAuthenticated { get => _isAuthenticated; set => _isAuthenticated = value; }

    /// <summary>True while the operator has paused the automatic handling (no auto-confirm).</summary>
    public bool IsPaused => Volatile.Read(ref _pausedUntilTicks) != 0;

    // ====================================================
    // 【监控启停】
    // ====================================================

    /// <summary>
    /// Does nothing when already running. The thread is never joined: a poll may be blocked in
    /// MainWindow's Dispatcher.Invoke (the minor warning is modal), and waiting for it from the UI
    /// thread would deadlock.
    /// </summary>
    public void StartMonitoring()
    {
        if (_monitorCts != null) return;
        var cts = new CancellationTokenSource();
        _monitorCts = cts;
        var thread = new Thread(() => MonitorLoop(cts))
        {
            IsBackground = true,
            Name = "RenZiXingMonitor"
        };
        thread.Start();
    }

    public void StopMonitoring()
    {
        var cts = _monitorCts;
        if (cts == null) return;
        _monitorCts = null;
        cts.Cancel();
    }

    /// <summary>
    /// Starts from a clean state, so a dialog already open when monitoring (re)starts is
    /// reported again and MainWindow rebuilds the windows it closed on stop.
    /// </summary>
    private void MonitorLoop(CancellationTokenSource cts)
    {
        ResetDialogState();
        while (!cts.IsCancellationRequested)
        {
            try
            {
                PollOnce();
            }
            catch (Exception ex)
            {
                RuntimeDiagnostics.WriteException(ex);
            }
            cts.Token.WaitHandle.WaitOne(PollIntervalMs);
        }
        cts.Dispose();
    }

    // ====================================================
    // 【操作员暂停 / 未成年决定】
    // ====================================================

    public void Pause()
    {
        Volatile.Write(ref _pausedUntilTicks, (DateTime.Now + PauseDuration).Ticks);
    }

    public void Resume()
    {
        Volatile.Write(ref _pausedUntilTicks, 0);
    }

    /// <summary>
    /// MainWindow's answer to OnMinorDetected, given before that event returns. True: the
    /// operator took the warning and this ID is not auto-confirmed.
    /// </summary>
    public void SetMinorDecision(bool takeWarning)
    {
        _minorDecision = takeWarning;
    }

    // ====================================================
    // 【轮询】
    // ====================================================

    private void PollOnce()
    {
        if (!IsAuthenticated)
        {
            ResetDialogState();
            return;
        }

        var hWnd = Win32Helper.FindWindow(DialogClass, DialogTitle);
        bool open = hWnd != IntPtr.Zero && IsWindowVisible(hWnd);

        // A hidden dialog counts as closed; a different handle is a new appearance.
        if (_dialog != IntPtr.Zero && (!open || hWnd != _dialog))
            HandleDialogClosed();

        if (open)
        {
            if (_dialog == IntPtr.Zero) HandleDialogAppeared(hWnd);
            else FollowDialog(hWnd);
            CheckIdNumber(hWnd);
        }

        CheckHostMessageBoxes();
        CheckPauseExpired();
    }

    private void HandleDialogAppeared(IntPtr hWnd)
    {
        _dialog = hWnd;
        GetWindowThreadProcessId(hWnd, out _hostProcessId);
        KeepLockedPosition(hWnd);
        Win32Helper.GetWindowRect(hWnd, out _lastRect);
        SyncAudioMutePreference();

        OnFaceRecognitionDetected?.Invoke(hWnd);
        OnShowControlWindow?.Invoke();
        OnVoiceRequest?.Invoke(VoiceScene.CardReminder);
    }

    /// <summary>
    /// With the position locked, a moved dialog is put back first, so only a size change (or a
    /// move the lock did not undo) re-syncs the HUD.
    /// </summary>
    private void FollowDialog(IntPtr hWnd)
    {
        KeepLockedPosition(hWnd);
        if (!Win32Helper.GetWindowRect(hWnd, out var rect) || rect.Equals(_lastRect)) return;
        _lastRect = rect;
        OnFaceRecognitionDetected?.Invoke(hWnd);
    }

    /// <summary>
    /// A pause ends with the dialog it was taken for. The control window is hidden before the
    /// closed event so the panel does not outlive the HUD.
    /// </summary>
    private void HandleDialogClosed()
    {
        ResetDialogState();
        OnHideControlWindow?.Invoke();
        OnFaceRecognitionClosed?.Invoke();
        OnVoiceRequest?.Invoke(VoiceScene.Complete);
    }

    /// <summary>
    /// Forgets the dialog and ends a pause. The message boxes already voiced stay known: each
    /// check forgets those that are gone.
    /// </summary>
    private void ResetDialogState()
    {
        _dialog = IntPtr.Zero;
        _lastRect = default;
        _checkedIds.Clear();
        _confirmId = null;
        Resume();
    }

    private void CheckPauseExpired()
    {
        var until = Volatile.Read(ref _pausedUntilTicks);
        if (until == 0 || DateTime.Now.Ticks < until) return;
        Resume();
        OnStatusAutoResumed?.Invoke();
    }

    private void KeepLockedPosition(IntPtr hWnd)
    {
        if (!_config.LockPosition) return;
        if (!Win32Helper.GetWindowRect(hWnd, out var rect)) return;
        int left = _config.PosLeft, top = _config.PosTop;
        if (rect.Left == left && rect.Top == top) return;
        SetWindowPos(hWnd, IntPtr.Zero, left, top, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE);
    }

    // ====================================================
    // 【证件号码检查与自动确认】
    // ====================================================

    /// <summary>
    /// Each number is judged once per dialog appearance; the click waits in _confirmId until it
    /// is allowed (auto-confirm on, not paused), then happens once.
    /// </summary>
    private void CheckIdNumber(IntPtr hWnd)
    {
        var id = ReadIdNumber(hWnd);
        if (id == null) return;

        if (_checkedIds.Add(id))
        {
            if (!IsValidIdCard(id))
            {
                OnVoiceRequest?.Invoke(VoiceScene.IdError);
                return;
            }
            if (IsMinor(id) && _config.AdultVoice)
            {
                _minorDecision = false;
                OnVoiceRequest?.Invoke(VoiceScene.MinorWarning);
                OnMinorDetected?.Invoke(id);
                // 操作员已接收警告：此号码不自动确认
                if (_minorDecision) return;
            }
            _confirmId = id;
        }

        if (_confirmId == id && _config.AutoConfirm && !IsPaused && IsAuthenticated && ClickConfirmButton(hWnd))
            _confirmId = null;
    }

    /// <summary>
    /// The first edit box holding at least 18 ID characters (digits or X): a number still being
    /// typed is left alone, a complete one is returned upper-cased.
    /// </summary>
    private static string? ReadIdNumber(IntPtr hWnd)
    {
        foreach (var edit in GetChildWindows(hWnd, "Edit"))
        {
            if (!IsWindowVisible(edit)) continue;
            var text = ReadText(edit).Trim().ToUpperInvariant();
            if (text.Length >= 18 && text.All(c => char.IsAsciiDigit(c) || c == 'X'))
                return text;
        }
        return null;
    }

    private static bool IsValidIdCard(string id)
    {
        if (id.Length != 18) return false;
        int sum = 0;
        for (int i = 0; i < 17; i++)
        {
            if (!char.IsAsciiDigit(id[i])) return false;
            sum += (id[i] - '0') * IdWeights[i];
        }
        if (id[17] != IdCheckCodes[sum % 11]) return false;
        return TryGetBirthDate(id, out var birth) && birth.Year >= 1900 && birth <= DateTime.Today;
    }

    private static bool TryGetBirthDate(string id, out DateTime birth) =>
        DateTime.TryParseExact(id.Substring(6, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out birth);

    /// <summary>Under 18 until the 18th birthday itself.</summary>
    private static bool IsMinor(string id) =>
        TryGetBirthDate(id, out var birth) && birth.AddYears(18) > DateTime.Today;

    /// <summary>
    /// The click is posted as the button's WM_COMMAND/BN_CLICKED to its parent instead of sending
    /// BM_CLICK: BM_CLICK can fail while the dialog is not active, and a sent click would block
    /// this thread for as long as any message box the host opens in response stays up.
    /// </summary>
    private static bool ClickConfirmButton(IntPtr hWnd)
    {
        foreach (var button in GetChildWindows(hWnd, "Button"))
        {
            if (!IsWindowVisible(button) || !IsWindowEnabled(button)) continue;
            var text = ReadText(button).Replace("&", "").Trim();
            if (text.Contains("取消") || !ConfirmTexts.Any(text.Contains)) continue;
            int controlId = GetDlgCtrlID(button);
            // BN_CLICKED 为 0，高位字即为 0
            return PostMessage(GetParent(button), WM_COMMAND, (IntPtr)(controlId & 0xFFFF), button);
        }
        return false;
    }

    // ====================================================
    // 【宿主提示框】
    // ====================================================

    /// <summary>
    /// Visible "#32770" windows of the host's process other than the recognition dialog are its
    /// message boxes. Each is voiced once; handles that are gone are forgotten so a reused handle
    /// counts again. The host process is known once the dialog has been seen.
    /// </summary>
    private void CheckHostMessageBoxes()
    {
        if (_hostProcessId == 0) return;

        var boxes = new List<IntPtr>();
        EnumWindows((h, _) =>
        {
            if (h != _dialog && IsWindowVisible(h) && GetClass(h) == DialogClass)
            {
                GetWindowThreadProcessId(h, out var pid);
                if (pid == _hostProcessId) boxes.Add(h);
            }
            return true;
        }, IntPtr.Zero);

        _handledBoxes.IntersectWith(boxes);
        foreach (var box in boxes)
        {
            if (!_handledBoxes.Add(box)) continue;
            var text = string.Concat(GetChildWindows(box, "Static").Select(ReadText));
            foreach (var (keyword, scene) in MessageBoxScenes)
            {
                if (!text.Contains(keyword)) continue;
                OnVoiceRequest?.Invoke(scene);
                break;
            }
        }
    }

    // ====================================================
    // 【宿主静音】
    // ====================================================

    /// <summary>
    /// Mutes or unmutes the host process's sessions on the default render device per
    /// MuteRenZiXingVoice. Called from the settings page (UI thread) and on each detection (poll
    /// thread); before the dialog was ever seen the host process is unknown and nothing is done.
    /// </summary>
    public void SyncAudioMutePreference()
    {
        if (!IsAuthenticated) return;
        try
        {
            uint pid = _hostProcessId;
            if (pid == 0) return;

            bool mute = _config.MuteRenZiXingVoice;
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return;
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var sessions = device.AudioSessionManager.Sessions;
            for (int i = 0; i < sessions.Count; i++)
            {
                using var session = sessions[i];
                if (session.GetProcessID == pid)
                    session.SimpleAudioVolume.Mute = mute;
            }
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.WriteException(ex);
        }
    }

    // ====================================================
    // 【窗口枚举与文本】
    // ====================================================

    /// <summary>
    /// All descendants whose class name contains classPart ("Edit" also finds RichEdit/TEdit).
    /// The soft keyboard finds the dialog's edit boxes through it too.
    /// </summary>
    internal static List<IntPtr> GetChildWindows(IntPtr parent, string classPart)
    {
        var result = new List<IntPtr>();
        EnumChildWindows(parent, (h, _) =>
        {
            if (GetClass(h).Contains(classPart, StringComparison.OrdinalIgnoreCase)) result.Add(h);
            return true;
        }, IntPtr.Zero);
        return result;
    }

    private static string GetClass(IntPtr hWnd)
    {
        var sb = new StringBuilder(256);
        return GetClassName(hWnd, sb, sb.Capacity) > 0 ? sb.ToString() : string.Empty;
    }

    /// <summary>
    /// WM_GETTEXT rather than GetWindowText: GetWindowText cannot read a control of another
    /// process.
    /// </summary>
    private static string ReadText(IntPtr hWnd)
    {
        int length = SendMessage(hWnd, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero).ToInt32();
        if (length <= 0) return string.Empty;
        var sb = new StringBuilder(length + 1);
        SendMessage(hWnd, WM_GETTEXT, (IntPtr)sb.Capacity, sb);
        return sb.ToString();
    }

    // Win32 API declarations
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    internal static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowEnabled(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetParent(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int GetDlgCtrlID(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, StringBuilder lParam);

    [DllImport("user32.dll")]
    internal static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    private const uint WM_GETTEXT = 0x000D;
    private const uint WM_GETTEXTLENGTH = 0x000E;
    private const uint WM_COMMAND = 0x0111;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;
}
