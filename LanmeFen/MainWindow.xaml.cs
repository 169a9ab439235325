using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RendaVik;

namespace LanmeFen;

public partial class MainWindow : Window
{
    private readonly string _currentVersion;
    private readonly bool _autoStart;
    private readonly UpdateRunner _runner;
    private UpdateCheckResult? _result;
    private bool _updated;

    public MainWindow(string currentVersion, string serverUrl, string? token, bool autoStart)
    {
        InitializeComponent();
        _currentVersion = currentVersion;
        _autoStart = autoStart;
        _runner = new UpdateRunner(AppContext.BaseDirectory, serverUrl, token);
        _runner.ProgressChanged += OnProgressChanged;
    }

    /// <summary>
    /// Checks once when shown. An important update, or a start with --auto, begins at once;
    /// otherwise the user starts it with 立即更新.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        TxtStatus.Text = "正在检查更新...";
        try
        {
            _result = await _runner.CheckAsync(_currentVersion, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ShowError($"检查更新失败：{ex.Message}");
            return;
        }

        // 服务端未返回 releaseNotes 时为 null
        ListReleaseNotes.ItemsSource = (_result.ReleaseNotes ?? []).Select(note => new ReleaseNoteItem
        {
            Version = note.Version,
            DateText = note.ReleaseDate,
            Content = note.Content,
            ImportantVisible = note.IsImportant ? Visibility.Visible : Visibility.Collapsed
        }).ToList();

        if (!_result.HasUpdate)
        {
            TxtStatus.Text = $"当前已是最新版本（{_currentVersion}）";
            return;
        }

        TxtStatus.Text = $"发现新版本 {_result.LatestVersion}（当前 {_currentVersion}），共 {_result.TotalSize / 1024.0 / 1024.0:F1} MB";
        BtnUpdate.IsEnabled = true;
        if (UpdatePolicy.ShouldAutoStart(_result.IsImportant, _autoStart))
            await RunUpdateAsync();
    }

    private async void OnStartUpdate(object sender, RoutedEventArgs e)
    {
        await RunUpdateAsync();
    }

    /// <summary>
    /// A failed update replaced nothing, so the button comes back for another try. After a
    /// successful one the client is started and the updater exits.
    /// </summary>
    private async Task RunUpdateAsync()
    {
        if (_result == null) return;
        BtnUpdate.IsEnabled = false;
        TxtStatus.ClearValue(TextBlock.ForegroundProperty);
        try
        {
            await _runner.ApplyAsync(_result, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ShowError($"更新失败：{ex.Message}");
            BtnUpdate.IsEnabled = true;
            return;
        }

        _updated = true;

        try
        {
            TxtStatus.Text = "更新完成，正在启动旺牛助手...";
            _runner.StartClient();
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            ShowError($"更新已完成，但启动旺牛助手失败：{ex.Message}");
        }
    }

    private void OnProgressChanged(int percent, string status)
    {
        Dispatcher.Invoke(() =>
        {
            ProgressUpdate.Value = percent;
            TxtStatus.Text = status;
        });
    }

    private void ShowError(string message)
    {
        TxtStatus.Text = message;
        TxtStatus.Foreground = Brushes.OrangeRed;
    }

    /// <summary>
    /// The client shut itself down when it started the updater: closed without a completed
    /// update, it is started again with --skip-update-check.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        if (!_updated)
        {
            try { _runner.StartClient("--skip-update-check"); } catch { }
        }
        _runner.ProgressChanged -= OnProgressChanged;
        _runner.Dispose();
    }
}
