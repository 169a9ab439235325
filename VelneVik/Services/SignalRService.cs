using System;
using System.Threading;
using System.Threading.Tasks;
using VelneVik.Helpers;
using Microsoft.AspNetCore.SignalR.Client;

namespace VelneVik.Services;

/// <summary>
/// 远程指令通道：管理服务端通过 hubs/client 向本机下发改名、续费、强制更新、重启、踢下线。
/// The events are raised on SignalR's receive thread, not the UI thread.
/// </summary>
public class SignalRService
{
    // 连接失败或断开后的重试间隔
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);

    private readonly string _serverUrl;
    private readonly string _hwid;
    private string? _token;
    private HubConnection? _connection;
    private CancellationTokenSource? _stopCts;

    public event Action<string>? OnNameUpdated;
    public event Action<string>? OnLicenseUpdated;
    public event Action<string>? OnForceUpdate;
    public event Action? OnRestartClient;
    public event Action? OnKick;

    public SignalRService(string serverUrl, string hwid, string? token)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _hwid = hwid;
        _token = token;
    }

    /// <summary>
    /// Waits for the first connection attempt only. If the server cannot be reached, this
    /// returns without throwing and the connection keeps being tried in the background until
    /// StopAsync, so startup is never held up or broken by the command channel.
    /// </summary>
    public async Task StartAsync()
    {
        var stopCts = new CancellationTokenSource();
        HubConnection connection;
        try
        {
            connection = BuildConnection();
        }
        catch (Exception ex)
        {
            // 服务端地址无效
            RuntimeDiagnostics.WriteException(ex);
            return;
        }
        _stopCts = stopCts;
        _connection = connection;

        // Closed is raised only after a connection that had been established is lost (or
        // stopped); a failed start does not raise it.
        connection.Closed += error =>
        {
            if (!stopCts.IsCancellationRequested) _ = KeepConnectingAsync(connection, stopCts.Token);
            return Task.CompletedTask;
        };

        if (!await TryConnectAsync(connection, stopCts.Token))
        {
            _ = KeepConnectingAsync(connection, stopCts.Token);
        }
    }

    public async Task StopAsync()
    {
        _stopCts?.Cancel();
        var connection = _connection;
        _connection = null;
        if (connection == null) return;
        try
        {
            await connection.DisposeAsync();
        }
        catch { }
    }

    /// <summary>
    /// A running connection keeps the token it connected with, so the token given to
    /// UpdateToken takes effect only through a new connection.
    /// </summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    public void UpdateToken(string token)
    {
        _token = token;
    }

    private HubConnection BuildConnection()
    {
        var connection = new HubConnectionBuilder()
            .WithUrl($"{_serverUrl}/hubs/client?hwid={Uri.EscapeDataString(_hwid)}", options =>
            {
                // 每次连接时读取最新 Token
                options.AccessTokenProvider = () => Task.FromResult(_token);
            })
            .Build();

        connection.On<string>("NameUpdated", name => OnNameUpdated?.Invoke(name));
        connection.On<string>("LicenseUpdated", expireDate => OnLicenseUpdated?.Invoke(expireDate));
        connection.On<string>("ForceUpdate", serverUrl => OnForceUpdate?.Invoke(serverUrl));
        connection.On("RestartClient", () => OnRestartClient?.Invoke());
        connection.On("Kick", () => OnKick?.Invoke());
        return connection;
    }

    private static async Task<bool> TryConnectAsync(HubConnection connection, CancellationToken token)
    {
        try
        {
            await connection.StartAsync(token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Retries every few seconds until connected or stopped. Only one such loop runs per
    /// connection: it is started after a failed start or after a drop, and a drop can only follow
    /// a successful connect, which ends the loop.
    /// </summary>
    private static async Task KeepConnectingAsync(HubConnection connection, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(RetryDelay, token);
            }
            catch
            {
                return;
            }
            if (await TryConnectAsync(connection, token)) return;
        }
    }
}
