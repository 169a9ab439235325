using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using Xunit;

namespace VelneVik.Tests;

[CollectionDefinition("AdminServer")]
public class AdminServerCollection : ICollectionFixture<AdminServerFixture>
{
}

/// <summary>
/// Starts the admin server stand-in (stubs/AdminServer) once on a free 127.0.0.1 port, with its
/// releases and updater folders in a temporary folder that the tests may write into.
/// </summary>
public sealed class AdminServerFixture : IDisposable
{
    private readonly Process _server;
    private readonly string _root = Path.Combine(Path.GetTempPath(), "VelneVikTests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpClient _http = new();

    public string Url { get; }
    public string ReleasesDir => Path.Combine(_root, "releases");
    public string UpdaterDir => Path.Combine(_root, "updater");

    public AdminServerFixture()
    {
        Directory.CreateDirectory(ReleasesDir);
        Directory.CreateDirectory(UpdaterDir);
        // Port 0 asks the OS for a free loopback port. The listener is stopped so the server can
        // bind the same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { FindServerDll(), "--urls", Url, "--ReleasesDir=" + ReleasesDir, "--UpdaterDir=" + UpdaterDir })
            startInfo.ArgumentList.Add(arg);
        _server = Process.Start(startInfo)!;
        // The handlers are empty, but reading is started so the redirected output and error pipes
        // keep draining and the server never blocks on a full pipe.
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();

        // Polls every 200 ms for up to 30 s, using the voices endpoint as the readiness probe. A
        // refused connection surfaces from .Result as an AggregateException and is retried.
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
        {
            try
            {
                if (_http.GetAsync(Url + "/api/tts/voices").Result.IsSuccessStatusCode) break;
            }
            catch (AggregateException)
            {
            }
            // Stops waiting as soon as the server process has exited, rather than sitting out the
            // full 30 s.
            if (DateTime.UtcNow > deadline || _server.HasExited) throw new InvalidOperationException("管理后台替身未能启动");
        }
    }

    public async Task SendCommandAsync(string hwid, string command, string? argument = null)
    {
        var response = await _http.PostAsJsonAsync(Url + "/api/admin/command", new { hwid, command, argument });
        response.EnsureSuccessStatusCode();
    }

    public async Task<string?> GetClientNameAsync(string hwid)
    {
        // Escaping keeps any hwid a single path segment.
        var response = await _http.GetAsync($"{Url}/api/admin/clients/{Uri.EscapeDataString(hwid)}");
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        return (await response.Content.ReadFromJsonAsync<ClientName>())?.Name;
    }

    public void Dispose()
    {
        // Kill(true) also ends child processes. It throws if the process has already exited, which
        // is ignored here.
        try { _server.Kill(true); } catch { }
        _server.Dispose();
        _http.Dispose();
        // Files that are still locked leave the folder behind rather than failing teardown.
        try { Directory.Delete(_root, true); } catch { }
    }

    private static string FindServerDll()
    {
        // Walks up from the test output folder until one holds stubs/AdminServer/bin.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var bin = Path.Combine(dir.FullName, "stubs", "AdminServer", "bin");
            if (Directory.Exists(bin))
                return Directory.GetFiles(bin, "AdminServer.dll", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc).First();
        }
        throw new FileNotFoundException("stubs/AdminServer 未构建");
    }

    private sealed record ClientName(string Hwid, string Name);
}
