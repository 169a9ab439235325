using VelneVik.Models;
using VelneVik.Services;
using Xunit;

namespace VelneVik.Tests;

[Collection("AdminServer")]
public class Issue5VoiceTests(AdminServerFixture fixture)
{
    [Fact]
    public async Task Server_voices_come_after_ConfigureServerTts()
    {
        // Not disposed: Dispose stops the desktop framework's SoundPlayer, which Linux lacks.
        var service = new VoiceService();
        Assert.Empty(await service.GetServerVoicesAsync());

        service.ConfigureServerTts(fixture.Url + "/", "token");
        var voices = await service.GetServerVoicesAsync();
        Assert.Contains(new ServerVoice("标准女声", "standard-female", 1, "female-01"), voices);
        Assert.Equal(2, voices.Count);
    }

    [Fact]
    public void Scene_text_follows_the_custom_switches()
    {
        var file = $"test-{Guid.NewGuid():N}.ini";
        new AppConfig(file)
        {
            VoiceIdErrorCustom = true,
            VoiceIdErrorText = "号码不对",
            VoiceCompleteText = "好了",
            VoiceMinorWarningText = "未成年请离开",
            VoiceCardReminderCustom = true,
            VoiceCardReminderText = ""
        };
        var config = new AppConfig(file);

        // Per-scene switch: only the switched scene uses its stored text.
        Assert.Equal("号码不对", config.GetTextByScene(VoiceScene.IdError));
        Assert.Equal("识别完成", config.GetTextByScene(VoiceScene.Complete));
        Assert.Equal("警告：检测到未成年人违规上机，请立即核对身份信息！", config.GetTextByScene(VoiceScene.MinorWarning));
        // An empty custom text falls back to the built-in one.
        Assert.Equal("请注视摄像头后眨眼", config.GetTextByScene(VoiceScene.CardReminder));

        // The global switch uses every stored text, the minor warning's included.
        config.UseCustomVoice = true;
        Assert.Equal("好了", config.GetTextByScene(VoiceScene.Complete));
        Assert.Equal("未成年请离开", config.GetTextByScene(VoiceScene.MinorWarning));
        Assert.Equal("请输入完整信息后点击人脸比对", config.GetTextByScene(VoiceScene.InfoError));
    }
}
