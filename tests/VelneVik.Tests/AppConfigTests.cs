using VelneVik.Models;
using Xunit;

namespace VelneVik.Tests;

public class AppConfigTests
{
    private static string NewIniName() => $"test-{Guid.NewGuid():N}.ini";

    [Fact]
    public void Written_value_is_read_back_by_a_fresh_config()
    {
        var file = NewIniName();
        new AppConfig(file) { VoiceName = "标准男C", WallpaperDelay = 45, StartMinimized = true };
        var fresh = new AppConfig(file);
        Assert.Equal("标准男C", fresh.VoiceName);
        Assert.Equal(45, fresh.WallpaperDelay);
        Assert.True(fresh.StartMinimized);
    }

    [Fact]
    public void Yes_no_flags_and_clamped_numbers_keep_their_defaults()
    {
        var file = NewIniName();
        var empty = new AppConfig(file);
        Assert.True(empty.AdultVoice);        // 未写入：除非“否”，否则开启
        Assert.False(empty.StartMinimized);   // 未写入：只有“是”才开启
        Assert.Equal(60, empty.WidgetOpacity);

        var writer = new AppConfig(file);
        writer.Write("config", "语音提醒", "否");
        writer.Write("config", "启动最小化", "开");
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
        Assert.Equal("https://admin.server.example", new AppConfig(file).ServerUrl);
        new AppConfig(file) { ServerUrl = "http://127.0.0.1:5080" };
        Assert.Equal("http://127.0.0.1:5080", new AppConfig(file).ServerUrl);
    }
}
