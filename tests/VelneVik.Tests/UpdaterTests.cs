extern alias lanmefen;
using lanmefen::LanmeFen;
using RendaVik;
using Xunit;

namespace VelneVik.Tests;

public class UpdatePolicyTests
{
    [Fact]
    public void Update_policy_decisions()
    {
        // A false first argument gives None. A true second argument gives Automatic whatever
        // follows. Otherwise a true third or a false fourth argument gives None, and only false,
        // true gives Prompt.
        Assert.Equal(UpdateAction.None, UpdatePolicy.Decide(false, true, false, true));
        // 重要更新总是自动安装，忽略跳过和提示设置
        Assert.Equal(UpdateAction.Automatic, UpdatePolicy.Decide(true, true, true, false));
        Assert.Equal(UpdateAction.Prompt, UpdatePolicy.Decide(true, false, false, true));
        Assert.Equal(UpdateAction.None, UpdatePolicy.Decide(true, false, true, true));
        Assert.Equal(UpdateAction.None, UpdatePolicy.Decide(true, false, false, false));

        // True when either argument is true.
        Assert.True(UpdatePolicy.ShouldAutoStart(true, false));
        Assert.True(UpdatePolicy.ShouldAutoStart(false, true));
        Assert.False(UpdatePolicy.ShouldAutoStart(false, false));

        // Only startup triggers a check; the runtime timer does not.
        Assert.True(UpdatePolicy.ShouldCheckForUpdates(UpdateCheckTrigger.Startup));
        Assert.False(UpdatePolicy.ShouldCheckForUpdates(UpdateCheckTrigger.RuntimeTimer));
    }
}

[Collection("AdminServer")]
public class UpdaterTests : IDisposable
{
    private readonly AdminServerFixture _fixture;
    // The app folder sits in a folder of its own, so "../" from it stays inside the test's folders.
    private readonly string _appDir = Path.Combine(Path.GetTempPath(), "UpdaterTests-" + Guid.NewGuid().ToString("N"), "app");

    public UpdaterTests(AdminServerFixture fixture)
    {
        _fixture = fixture;
        Directory.CreateDirectory(_appDir);
    }

    public void Dispose()
    {
        // Other tests share the stand-in's folders: leave no release or updater file behind.
        foreach (var dir in new[] { Path.GetDirectoryName(_appDir)!, Path.Combine(_fixture.ReleasesDir, "9.1.0"), Path.Combine(_fixture.ReleasesDir, "9.2.0"), Path.Combine(_fixture.UpdaterDir, "lang") })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // File.Delete does not throw for a missing file, so this runs even when a test created
        // none of them.
        File.Delete(Path.Combine(_fixture.ReleasesDir, "9.2.0.json"));
        File.Delete(Path.Combine(_fixture.UpdaterDir, "LanmeFen.exe"));
        File.Delete(Path.Combine(_fixture.UpdaterDir, "LanmeFen.dll"));
    }

    [Fact]
    public async Task Relay_brings_changed_updater_files_after_the_wait_and_leaves_unchanged_ones()
    {
        // The exe differs, the dll matches, and lang/zh.txt is missing locally.
        Write(_fixture.UpdaterDir, "LanmeFen.exe", "new updater");
        Write(_fixture.UpdaterDir, "LanmeFen.dll", "same library");
        Write(_fixture.UpdaterDir, "lang/zh.txt", "中文");
        Write(_appDir, "LanmeFen.exe", "old updater");
        Write(_appDir, "LanmeFen.dll", "same library");
        // An old timestamp on the matching dll shows whether the relay rewrote it: a rewrite would
        // change the time.
        var unchangedTime = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Path.Combine(_appDir, "LanmeFen.dll"), unchangedTime);

        var waits = new List<string>();
        using var client = new HttpClient { BaseAddress = new Uri(_fixture.Url + "/") };
        // The callback runs before any replacement and records what the local exe holds at that
        // moment.
        var relay = new UpdaterRelay(_appDir, client, _ =>
        {
            // 记录等待时本地文件的内容：此时还不应被替换
            waits.Add(File.ReadAllText(Path.Combine(_appDir, "LanmeFen.exe")));
            return Task.CompletedTask;
        });
        await relay.ApplyAsync(CancellationToken.None);

        // There is exactly one wait, and it came before the exe was replaced.
        Assert.Equal(["old updater"], waits);
        Assert.Equal("new updater", File.ReadAllText(Path.Combine(_appDir, "LanmeFen.exe")));
        Assert.Equal("中文", File.ReadAllText(Path.Combine(_appDir, "lang", "zh.txt")));
        Assert.Equal(unchangedTime, File.GetLastWriteTimeUtc(Path.Combine(_appDir, "LanmeFen.dll")));

        // Nothing differs any more: no replacement and no wait.
        await relay.ApplyAsync(CancellationToken.None);
        Assert.Single(waits);
    }

    [Fact]
    public async Task Runner_turns_an_older_folder_into_the_newer_release()
    {
        WriteReleases();
        // This note file supplies the release note and marks 9.2.0 as important.
        Write(_fixture.ReleasesDir, "9.2.0.json", """{"isImportant":true,"releaseDate":"2025-03-01","content":"修复识别窗口"}""");

        using var runner = new UpdateRunner(_appDir, _fixture.Url, "token");
        var result = await runner.CheckAsync("9.1.0", CancellationToken.None);
        Assert.True(result.HasUpdate);
        var note = Assert.Single(result.ReleaseNotes);
        Assert.Equal(("9.2.0", "2025-03-01", "修复识别窗口", true), (note.Version, note.ReleaseDate, note.Content, note.IsImportant));

        await runner.ApplyAsync(result, CancellationToken.None);

        // The result must equal 9.2.0 exactly: old.txt removed, config.txt changed, new.png added,
        // the dll untouched.
        Assert.Equal(Snapshot(Path.Combine(_fixture.ReleasesDir, "9.2.0")), Snapshot(_appDir));
    }

    [Fact]
    public async Task Runner_refuses_a_wrong_md5_or_a_path_outside_its_folder_and_changes_nothing()
    {
        WriteReleases();
        using var runner = new UpdateRunner(_appDir, _fixture.Url, "token");
        var result = await runner.CheckAsync("9.1.0", CancellationToken.None);

        // Changed on the server after the check: same size, other md5.
        Write(_fixture.ReleasesDir, "9.2.0/config.txt", "mode=X");
        await Assert.ThrowsAsync<InvalidDataException>(() => runner.ApplyAsync(result, CancellationToken.None));
        // The folder still equals 9.1.0, so nothing was applied in part.
        Assert.Equal(Snapshot(Path.Combine(_fixture.ReleasesDir, "9.1.0")), Snapshot(_appDir));

        Write(Path.GetDirectoryName(_appDir)!, "outside.txt", "keep");
        var outside = new UpdateCheckResult
        {
            LatestVersion = "9.2.0",
            Files = new UpdateFiles { Deleted = [new DeletedFile { FilePath = "../outside.txt" }] }
        };
        // A path leading out of the app folder is refused before anything changes.
        await Assert.ThrowsAsync<InvalidDataException>(() => runner.ApplyAsync(outside, CancellationToken.None));
        Assert.True(File.Exists(Path.Combine(_appDir, "..", "outside.txt")));
        Assert.Equal(Snapshot(Path.Combine(_fixture.ReleasesDir, "9.1.0")), Snapshot(_appDir));
    }

    /// <summary>9.1.0 is installed in the app folder; 9.2.0 adds, modifies and deletes a file.</summary>
    private void WriteReleases()
    {
        foreach (var dir in new[] { Path.Combine(_fixture.ReleasesDir, "9.1.0"), _appDir })
        {
            Write(dir, "VelneVik.dll", "same");
            Write(dir, "config.txt", "mode=A");
            Write(dir, "old.txt", "obsolete");
        }
        var latest = Path.Combine(_fixture.ReleasesDir, "9.2.0");
        Write(latest, "VelneVik.dll", "same");
        Write(latest, "config.txt", "mode=B");
        Write(latest, "Resources/new.png", "png");
    }

    private static void Write(string dir, string relative, string text)
    {
        var path = Path.Combine(dir, relative);
        // Creates parent folders for nested paths such as lang/zh.txt.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Keys use '/', so the comparison does not depend on the OS separator. Values are compared as
    /// text.
    /// </summary>
    private static Dictionary<string, string> Snapshot(string dir) =>
        Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .ToDictionary(file => Path.GetRelativePath(dir, file).Replace('\\', '/'), File.ReadAllText);
}
