using System.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Speech.Synthesis;
using VelneVik.Helpers;
using VelneVik.Models;

namespace VelneVik.Services;

/// <summary>
/// 语音播报。A server voice is synthesized by the admin server; any other voice is rendered by
/// jTTS, and SAPI speaks it when jTTS cannot. Only one prompt sounds at a time: a new prompt
/// stops the one before it.
/// </summary>
public class VoiceService : IDisposable
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly object _playLock = new();
    private string? _serverUrl;
    private string? _serverToken;
    /// <summary>
    /// The last list fetched from the server, null until fetched. SpeakSmartAsync reads it, so a
    /// prompt does not wait for a request each time it is spoken.
    /// </summary>
    private List<ServerVoice>? _serverVoices;
    private SoundPlayer? _player;
    private SpeechSynthesizer? _synthesizer;
    /// <summary>
    /// Raised by every new prompt and by Stop. A prompt whose number is no longer current when
    /// its audio is ready is dropped instead of played.
    /// </summary>
    private int _promptId;

    /// <summary>
    /// Installed SAPI voice names. Empty where SAPI is unavailable.
    /// </summary>
    public List<string> GetInstalledVoices()
    {
        var voices = new List<string>();
        try
        {
            using var synthesizer = new SpeechSynthesizer();
            foreach (var voice in synthesizer.GetInstalledVoices())
            {
                if (voice.Enabled) voices.Add(voice.VoiceInfo.Name);
            }
        }
        catch { }
        return voices;
    }

    /// <summary>
    /// 服务器音色列表。Empty before ConfigureServerTts and on any failure.
    /// </summary>
    public async Task<List<ServerVoice>> GetServerVoicesAsync()
    {
        var serverUrl = _serverUrl;
        var token = _serverToken;
        if (serverUrl == null || token == null) return [];
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/api/tts/voices");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var voices = await response.Content.ReadFromJsonAsync<List<ServerVoice>>() ?? [];
            _serverVoices = voices;
            return voices;
        }
        catch
        {
            _serverVoices = [];
            return [];
        }
    }

    /// <summary>
    /// Called once the client has a token. The cached voice list is dropped, so the next prompt
    /// asks the new server.
    /// </summary>
    public void ConfigureServerTts(string serverUrl, string token)
    {
        _serverUrl = serverUrl.TrimEnd('/');
        _serverToken = token;
        _serverVoices = null;
    }

    /// <summary>
    /// Speaks and returns once playback ends or is stopped. Failures are logged, never thrown:
    /// a prompt that cannot sound must not break the caller.
    /// </summary>
    public async Task SpeakSmartAsync(string text, string voiceName, int volume, int rate)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        int promptId = BeginPrompt();
        try
        {
            string? wavPath = null;
            // 服务器音色：服务端合成（失败则走本地合成）
            if (await IsServerVoiceAsync(voiceName))
            {
                wavPath = await SynthesizeOnServerAsync(text, voiceName, volume, rate);
            }
            // 本地 jTTS 合成
            if (wavPath == null)
            {
                var path = NewTempWavPath();
                if (await Task.Run(() => JttsVoiceEngine.TryRender(text, voiceName, volume, rate, path)))
                    wavPath = path;
                else
                    TryDelete(path);
            }

            if (wavPath != null)
            {
                try { await PlayWavAsync(wavPath, promptId); }
                finally { TryDelete(wavPath); }
            }
            else
            {
                // jTTS 不可用 → SAPI
                await SpeakWithSapiAsync(text, voiceName, volume, rate, promptId);
            }
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.WriteException(ex);
        }
    }

    /// <summary>
    /// 待办提醒播报：no config here, so full volume and normal rate.
    /// </summary>
    public Task SpeakAsync(string text, string voiceName) => SpeakSmartAsync(text, voiceName, 100, 0);

    /// <summary>
    /// The master switch and the scene's own switch must both be on. CardActivated has no switch
    /// of its own.
    /// </summary>
    public async Task PlayVoiceBySceneAsync(VoiceScene scene, AppConfig config)
    {
        if (!config.VoiceTotalSwitch) return;
        bool enabled = scene switch
        {
            VoiceScene.FirstCard => config.VoiceFirstCard,
            VoiceScene.IdError => config.VoiceIdError,
            VoiceScene.InfoError => config.VoiceInfoError,
            VoiceScene.Complete => config.VoiceComplete,
            VoiceScene.CardReminder => config.VoiceCardReminder,
            VoiceScene.MinorWarning => config.VoiceMinorWarning,
            _ => true
        };
        if (!enabled) return;
        await SpeakSmartAsync(config.GetTextByScene(scene), config.VoiceName, config.VoiceVolume, config.VoiceRate);
    }

    /// <summary>
    /// Ends the WAV playback and SAPI speech, and drops prompts still being synthesized.
    /// </summary>
    public void Stop()
    {
        lock (_playLock)
        {
            _promptId++;
            StopPlayback();
        }
    }

    public void Dispose()
    {
        Stop();
        JttsVoiceEngine.Shutdown();
        _httpClient.Dispose();
    }

    private int BeginPrompt()
    {
        lock (_playLock)
        {
            StopPlayback();
            return ++_promptId;
        }
    }

    /// <summary>
    /// Caller holds _playLock. SoundPlayer.Stop also ends a PlaySync running on another thread.
    /// </summary>
    private void StopPlayback()
    {
        try { _player?.Stop(); } catch { }
        try { _synthesizer?.SpeakAsyncCancelAll(); } catch { }
    }

    private async Task<bool> IsServerVoiceAsync(string voiceName)
    {
        if (_serverUrl == null || string.IsNullOrWhiteSpace(voiceName)) return false;
        var voices = _serverVoices ?? await GetServerVoicesAsync();
        return voices.Any(v => v.VoiceName == voiceName);
    }

    /// <summary>
    /// Returns the WAV file the server sent, or null when the request fails.
    /// </summary>
    private async Task<string?> SynthesizeOnServerAsync(string text, string voiceName, int volume, int rate)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/tts/synthesize")
            {
                Content = JsonContent.Create(new { text, voiceName, volume, rate })
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _serverToken);
            using var response = await _httpClient.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync();
            if (bytes.Length == 0) return null;
            var path = NewTempWavPath();
            await File.WriteAllBytesAsync(path, bytes);
            return path;
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.WriteException(ex);
            return null;
        }
    }

    private async Task PlayWavAsync(string wavPath, int promptId)
    {
        var player = new SoundPlayer(wavPath);
        lock (_playLock)
        {
            // 已被新的播报或 Stop 取代
            if (promptId != _promptId) { player.Dispose(); return; }
            _player = player;
        }
        try
        {
            await Task.Run(player.PlaySync);
        }
        finally
        {
            lock (_playLock)
            {
                if (_player == player) _player = null;
            }
            player.Dispose();
        }
    }

    /// <summary>
    /// An unknown voice name keeps SAPI's default voice. Volume is 0..100 and rate -10..10.
    /// </summary>
    private async Task SpeakWithSapiAsync(string text, string voiceName, int volume, int rate, int promptId)
    {
        var synthesizer = new SpeechSynthesizer();
        try
        {
            try { synthesizer.SelectVoice(voiceName); } catch { }
            synthesizer.Volume = Math.Clamp(volume, 0, 100);
            synthesizer.Rate = Math.Clamp(rate, -10, 10);
            // Continuations run apart from SpeakCompleted, so the synthesizer is not disposed
            // inside its own event.
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            synthesizer.SpeakCompleted += (_, _) => completed.TrySetResult();
            lock (_playLock)
            {
                if (promptId != _promptId) return;
                _synthesizer = synthesizer;
                synthesizer.SpeakAsync(text);
            }
            await completed.Task;
        }
        finally
        {
            lock (_playLock)
            {
                if (_synthesizer == synthesizer) _synthesizer = null;
            }
            synthesizer.Dispose();
        }
    }

    private static string NewTempWavPath()
    {
        var dir = Path.Combine(Path.GetTempPath(), "VelneVik");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, $"voice_{Guid.NewGuid():N}.wav");
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
