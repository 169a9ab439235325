/*
 * Enforces a single running instance with a named, system-wide mutex taken in OnStartup, then
 * applies the theme, ensures a desktop shortcut exists and hooks unhandled-exception handlers. The
 * mutex lives in a static field and is released by OnExit or by ReleaseMutexAndShutdown. The
 * shortcut is created through a COM shell object, and any failure there is ignored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using VelneVik.Helpers;

namespace VelneVik;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Set only while this process owns the mutex; a second instance resets it to null, so its exit
    /// path releases nothing.
    /// </summary>
    private static Mutex? _mutex;

    /// <summary>
    /// 释放互斥锁并退出应用程序（更新时调用）
    /// </summary>
    public static void ReleaseMutexAndShutdown()
    {
        // Releasing before exit lets the next process that starts acquire the mutex instead of
        // quitting at the createdNew check.
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        Environment.Exit(0);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // 单例检测：防止多开
        _mutex = new Mutex(true, @"Global\VelneVik_SingleInstance", out bool createdNew);
        // createdNew is false when another process already holds this name; the Global prefix
        // makes it visible across sessions.
        if (!createdNew)
        {
            // 已有旺牛助手实例在运行，直接退出
            System.Windows.MessageBox.Show("旺牛助手已经在运行中！\n请查看系统托盘区域。",
                "旺牛助手", MessageBoxButton.OK, MessageBoxImage.Information);
            _mutex = null; // 不要Dispose，由第一个实例持有
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // 应用主题（必须在所有窗口创建前）
        ThemeManager.ApplyToResources();

        // 启动时自动创建桌面图标
        CreateDesktopShortcut();

        this.DispatcherUnhandledException += (s, args) =>
        {
            RuntimeDiagnostics.WriteException(args.Exception);
            System.Windows.MessageBox.Show($"发生未处理的异常：\n\n{args.Exception.Message}\n\n{args.Exception.StackTrace}",
                "旺牛助手 - 运行时错误", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the dispatcher running after the message box.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            // ExceptionObject need not be an Exception, so ex can be null and the message then
            // shows blank details.
            Exception? ex = args.ExceptionObject as Exception;
            if (ex != null)
            {
                RuntimeDiagnostics.WriteException(ex);
            }

            System.Windows.MessageBox.Show($"发生严重错误：\n\n{ex?.Message}\n\n{ex?.StackTrace}",
                "旺牛助手 - 致命错误", MessageBoxButton.OK, MessageBoxImage.Error);
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        base.OnExit(e);
    }
    /// <summary>
    /// 创建桌面快捷方式（通过COM接口）
    /// </summary>
    private static void CreateDesktopShortcut()
    {
        try
        {
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string shortcutPath = Path.Combine(desktopPath, "旺牛助手.lnk");

            string? exePath = Process.GetCurrentProcess().MainModule?.FileName ?? Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath)) return;

            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return;

            dynamic? shell = Activator.CreateInstance(shellType);
            try
            {
                var shortcut = shell.CreateShortcut(shortcutPath);
                // CreateShortcut loads an existing .lnk if one is present, so TargetPath reads its
                // current target, or empty for a new one.
                string existingTarget = shortcut.TargetPath ?? "";

                // Rewrites only when the file is missing or its target differs, compared
                // case-insensitively; a moved executable gets its shortcut retargeted.
                if (!File.Exists(shortcutPath) ||
                    !string.Equals(existingTarget, exePath, StringComparison.OrdinalIgnoreCase))
                {
                    shortcut.TargetPath = exePath;
                    shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
                    shortcut.Description = "旺牛助手";
                    shortcut.IconLocation = $"{exePath},0";
                    shortcut.Save();
                }

                Marshal.FinalReleaseComObject(shortcut);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
        catch (Exception)
        {
            // 创建快捷方式失败不影响软件运行
        }
    }
}
