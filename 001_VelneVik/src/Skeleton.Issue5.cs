// TEMPORARY compile skeleton (branch wip only): the helper of this issue deletes this file and writes the real classes.
#pragma warning disable CS0067
using System.Windows;
using System.Windows.Controls;
using VelneVik.Models;
using VelneVik.Services;

namespace VelneVik.Services
{
    public class VoiceService : IDisposable
    {
        public List<string> GetInstalledVoices() => throw new NotImplementedException();
        public Task<List<ServerVoice>> GetServerVoicesAsync() => throw new NotImplementedException();
        public void ConfigureServerTts(string serverUrl, string token) => throw new NotImplementedException();
        public Task SpeakSmartAsync(string text, string voiceName, int volume, int rate) => throw new NotImplementedException();
        public Task SpeakAsync(string text, string voiceName) => throw new NotImplementedException();
        public Task PlayVoiceBySceneAsync(VoiceScene scene, AppConfig config) => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
}
