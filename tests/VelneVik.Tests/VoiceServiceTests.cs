using VelneVik.Services;
using Xunit;

namespace VelneVik.Tests;

[Collection("AdminServer")]
public class VoiceServiceTests
{
    private readonly AdminServerFixture _fixture;

    public VoiceServiceTests(AdminServerFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Server_voices_come_after_ConfigureServerTts()
    {
        // Not disposed: Dispose stops the desktop framework's SoundPlayer, which Linux lacks.
        var service = new VoiceService();
        // With no server configured the list is empty.
        Assert.Empty(await service.GetServerVoicesAsync());

        service.ConfigureServerTts(_fixture.Url + "/", "token");
        var voices = await service.GetServerVoicesAsync();
        Assert.Contains(new ServerVoice("标准女声", "standard-female", 1, "female-01"), voices);
        // The server offers exactly two voices. Contains compares through ServerVoice's equality,
        // so all four values must match.
        Assert.Equal(2, voices.Count);
    }
}
