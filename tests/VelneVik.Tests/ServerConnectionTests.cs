using System.Net;
using System.Net.Sockets;
using VelneVik.Services;
using Xunit;

namespace VelneVik.Tests;

[Collection("AdminServer")]
public class ServerConnectionTests
{
    private readonly AdminServerFixture _fixture;

    public ServerConnectionTests(AdminServerFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Licence_refusal_is_authoritative_with_the_server_message()
    {
        // A new hwid per test keeps tests that share the server apart.
        var result = await new AuthService(_fixture.Url).CheckAuthorizationAsync("测试网吧", "HW-" + Guid.NewGuid().ToString("N"));

        Assert.NotNull(result);
        Assert.True(result.IsAuthoritative);
        Assert.False(result.IsAuthenticated);
        // The message is the server's own text, passed through unchanged.
        Assert.Equal("授权验证未通过：本地替身服务器不签发授权", result.Message);
    }

    [Fact]
    public async Task Unreachable_server_gives_the_retried_network_message()
    {
        // The port is taken and released, so nothing listens on it and the connection is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var result = await new AuthService($"http://127.0.0.1:{port}").CheckAuthorizationAsync("测试网吧", "HW-1");

        Assert.NotNull(result);
        Assert.False(result.IsAuthoritative);
        // Only the network part of the text is checked.
        Assert.Contains("网络连接失败", result.Message);
    }

    [Fact]
    public async Task Name_update_reaches_the_server()
    {
        var hwid = "HW-" + Guid.NewGuid().ToString("N");
        await new AuthService(_fixture.Url).UpdateNetbarNameAsync("星光网咖", hwid);

        // The name is read back through the admin API.
        Assert.Equal("星光网咖", await _fixture.GetClientNameAsync(hwid));
    }

    [Theory]
    [InlineData("NameUpdated", "星光网咖")]
    [InlineData("LicenseUpdated", "2020-01-01 00:00:00")]
    [InlineData("ForceUpdate", "http://127.0.0.1:5000")]
    [InlineData("RestartClient", null)]
    [InlineData("Kick", null)]
    public async Task Remote_command_raises_its_event(string command, string? argument)
    {
        var hwid = "HW-" + Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing the task never runs the test's code
        // inline on the connection's callback.
        var raised = new TaskCompletionSource<(string Command, string? Argument)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var service = new SignalRService(_fixture.Url, hwid, null);
        // TrySetResult lets repeats of the resent command arrive after completion without
        // throwing.
        service.OnNameUpdated += name => raised.TrySetResult(("NameUpdated", name));
        service.OnLicenseUpdated += expireDate => raised.TrySetResult(("LicenseUpdated", expireDate));
        service.OnForceUpdate += serverUrl => raised.TrySetResult(("ForceUpdate", serverUrl));
        service.OnRestartClient += () => raised.TrySetResult(("RestartClient", null));
        service.OnKick += () => raised.TrySetResult(("Kick", null));
        try
        {
            await service.StartAsync();
            // The server joins the client to its hwid group just after the handshake, so the
            // command is sent again until it arrives.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); !raised.Task.IsCompleted && DateTime.UtcNow < deadline;)
            {
                await _fixture.SendCommandAsync(hwid, command, argument);
                // Each send waits at most 500 ms for the event, and the loop stops at the 10 s
                // deadline.
                await Task.WhenAny(raised.Task, Task.Delay(500));
            }

            Assert.True(raised.Task.IsCompleted, $"{command} 未收到");
            Assert.Equal((command, argument), await raised.Task);
        }
        finally
        {
            // The connection is stopped even when an assertion fails, so the shared server keeps
            // no stale client.
            await service.StopAsync();
        }
    }
}
