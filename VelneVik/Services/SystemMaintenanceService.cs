using System;
using Microsoft.Win32;

namespace VelneVik.Services;

/// <summary>系统维护：开机自启动</summary>
public class SystemMaintenanceService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "旺牛助手";

    /// <summary>
    /// Adds or removes this executable in the current user's Run key. Failures are ignored, as
    /// the setting itself is still saved.
    /// </summary>
    public void SetAutoStart(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (key == null) return;
            if (enable)
            {
                var exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath)) key.SetValue(RunValueName, $"\"{exePath}\"");
            }
            else
            {
                key.DeleteValue(RunValueName, false);
            }
        }
        catch (Exception)
        {
        }
    }
}
