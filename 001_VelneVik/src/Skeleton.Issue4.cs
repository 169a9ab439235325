// TEMPORARY compile skeleton (branch wip only): the helper of this issue deletes this file and writes the real classes.
#pragma warning disable CS0067
using System.Windows;
using System.Windows.Controls;
using VelneVik.Models;
using VelneVik.Services;

namespace VelneVik.Services
{
    public class AuthResult
    {
        public bool IsAuthenticated { get; set; }
        public bool IsAuthoritative { get; set; }
        public DateTime ExpireTime { get; set; }
        public string Token { get; set; } = "";
        public string NetbarName { get; set; } = "";
        public bool IsNewNetbar { get; set; }
        public string? Message { get; set; }
    }
    public class AuthService
    {
        public AuthService(string serverUrl) { }
        public Task<AuthResult?> CheckAuthorizationAsync(string userName, string? hwid) => throw new NotImplementedException();
        public string GetServerUrl() => throw new NotImplementedException();
        public Task UpdateNetbarNameAsync(string name, string hwid) => throw new NotImplementedException();
    }
    public class SignalRService
    {
        public SignalRService(string serverUrl, string hwid, string? token) { }
        public event Action<string>? OnNameUpdated;
        public event Action<string>? OnLicenseUpdated;
        public event Action<string>? OnForceUpdate;
        public event Action? OnRestartClient;
        public event Action? OnKick;
        public Task StartAsync() => throw new NotImplementedException();
        public Task StopAsync() => throw new NotImplementedException();
        public Task RestartAsync() => throw new NotImplementedException();
        public void UpdateToken(string token) => throw new NotImplementedException();
    }
}

namespace VelneVik.Views
{
    public class UserNameWindow : Window
    {
        public UserNameWindow(string userName, string? hint) { }
        public string UserName { get; set; } = "";
    }
}
