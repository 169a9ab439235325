using VelneVik.Models;
using VelneVik.Services;
using Xunit;

namespace VelneVik.Tests;

public class AppConfigTests
{
    /// <summary>
    /// A fresh file per test, so tests never read each other's values.
    /// </summary>
    private static string NewIniName() => $"test-{Guid.NewGuid():N}.ini";

    [Fact]
    public void Yes_no_flags_and_clamped_numbers_keep_their_defaults()
    {
        var file = NewIniName();
        var empty = new AppConfig(file);
        Assert.True(empty.AdultVoice);        // 未写入：除非“否”，否则开启
        Assert.False(empty.StartMinimized);   // 未写入：只有“是”才开启
        Assert.Equal(60, empty.WidgetOpacity);

        // Values are written through one instance and read through new ones, so they come from the
        // file, not from memory.
        var writer = new AppConfig(file);
        writer.Write("config", "语音提醒", "否");
        // Anything other than the yes value leaves StartMinimized off, including this other word.
        writer.Write("config", "启动最小化", "开");
        // Opacity is clamped to 10..100: 150 reads back as 100 and 5 as 10.
        writer.Write("widget", "透明度", "150");
        var fresh = new AppConfig(file);
        Assert.False(fresh.AdultVoice);
        Assert.False(fresh.StartMinimized);
        Assert.Equal(100, fresh.WidgetOpacity);

        writer.Write("widget", "透明度", "5");
        Assert.Equal(10, new AppConfig(file).WidgetOpacity);
    }

    [Fact]
    public void Server_address_is_read_from_the_key_its_setter_writes()
    {
        var file = NewIniName();
        // This is the value when the key has never been written.
        Assert.Equal("https://admin.server.example", new AppConfig(file).ServerUrl);
        // The initializer runs the setter, which writes the file. The instance itself is dropped.
        new AppConfig(file) { ServerUrl = "http://127.0.0.1:5080" };
        Assert.Equal("http://127.0.0.1:5080", new AppConfig(file).ServerUrl);
    }

    [Fact]
    public void Scene_text_follows_the_custom_switches()
    {
        var file = NewIniName();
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
        // Complete has stored text but no per-scene switch, so the built-in text is used.
        Assert.Equal("识别完成", config.GetTextByScene(VoiceScene.Complete));
        Assert.Equal("警告：检测到未成年人违规上机，请立即核对身份信息！", config.GetTextByScene(VoiceScene.MinorWarning));
        // An empty custom text falls back to the built-in one.
        Assert.Equal("请注视摄像头后眨眼", config.GetTextByScene(VoiceScene.CardReminder));

        // The global switch uses every stored text, the minor warning's included.
        config.UseCustomVoice = true;
        Assert.Equal("好了", config.GetTextByScene(VoiceScene.Complete));
        Assert.Equal("未成年请离开", config.GetTextByScene(VoiceScene.MinorWarning));
        // InfoError has no stored text, so the built-in one is used even under the global switch.
        Assert.Equal("请输入完整信息后点击人脸比对", config.GetTextByScene(VoiceScene.InfoError));
    }
}
