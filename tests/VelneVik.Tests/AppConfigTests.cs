using VelneVik.Models;
using Xunit;

namespace VelneVik.Tests;

public class AppConfigTests
{
    [Fact]
    public void Written_value_is_read_back_by_a_fresh_config()
    {
        var file = $"test-{Guid.NewGuid():N}.ini";
        new AppConfig(file) { VoiceName = "标准男C", WallpaperDelay = 45, StartMinimized = true };
        var fresh = new AppConfig(file);
        Assert.Equal("标准男C", fresh.VoiceName);
        Assert.Equal(45, fresh.WallpaperDelay);
        Assert.True(fresh.StartMinimized);
    }
}
