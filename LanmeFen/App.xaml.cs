using System.Windows;
using RendaVik;

namespace LanmeFen;

/// <summary>
/// 旺牛助手更新程序。Started by the client's LaunchUpdaterAsync with
/// --version V --server URL --token T [--silent] [--auto]; the client exits right after.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        string? version = null, server = null, token = null;
        bool silent = false, autoStart = false;
        for (var i = 0; i < e.Args.Length; i++)
        {
            // A value option at the end without its value is ignored.
            switch (e.Args[i].ToLowerInvariant())
            {
                case "--version" when i + 1 < e.Args.Length: version = e.Args[++i]; break;
                case "--server" when i + 1 < e.Args.Length: server = e.Args[++i]; break;
                case "--token" when i + 1 < e.Args.Length: token = e.Args[++i]; break;
                case "--silent": silent = true; break;
                case "--auto": autoStart = true; break;
            }
        }

        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(server))
        {
            if (!silent)
                MessageBox.Show("缺少更新参数，请从旺牛助手启动更新程序。", "旺牛助手更新",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }

        if (silent)
        {
            // 静默模式：不显示窗口，更新完成或失败后直接退出
            await RunSilentAsync(version, server, token, autoStart);
            Shutdown();
            return;
        }

        new MainWindow(version, server, token, autoStart).Show();
    }

    /// <summary>
    /// Installs only when UpdatePolicy.ShouldAutoStart allows, since there is no button. Ending
    /// without a completed update, the client is started with --skip-update-check.
    /// </summary>
    private static async Task RunSilentAsync(string version, string server, string? token, bool autoStart)
    {
        using var runner = new UpdateRunner(AppContext.BaseDirectory, server, token);
        var updated = false;
        try
        {
            var result = await runner.CheckAsync(version, CancellationToken.None);
            if (result.HasUpdate && UpdatePolicy.ShouldAutoStart(result.IsImportant, autoStart))
            {
                await runner.ApplyAsync(result, CancellationToken.None);
                updated = true;
            }
        }
        catch
        {
            // 静默模式没有界面，失败即结束本次更新
        }

        try
        {
            if (updated) runner.StartClient();
            else runner.StartClient("--skip-update-check");
        }
        catch
        {
            // 没有界面，启动失败不提示
        }
    }
}
