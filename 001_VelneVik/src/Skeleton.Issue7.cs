// TEMPORARY compile skeleton (branch wip only): the helper of this issue deletes this file and writes the real classes.
#pragma warning disable CS0067
using System.Windows;
using System.Windows.Controls;
using VelneVik.Models;
using VelneVik.Services;

namespace VelneVik.Services
{
    public class RenZiXingService
    {
        public RenZiXingService(AppConfig config) { }
        public bool IsAuthenticated { get; set; }
        public event Action<IntPtr>? OnFaceRecognitionDetected;
        public event Action? OnFaceRecognitionClosed;
        public event Action? OnShowControlWindow;
        public event Action? OnHideControlWindow;
        public event Action? OnStatusAutoResumed;
        public event Action<VoiceScene>? OnVoiceRequest;
        public event Action<string>? OnMinorDetected;
        public void StartMonitoring() => throw new NotImplementedException();
        public void StopMonitoring() => throw new NotImplementedException();
        public void SetMinorDecision(bool takeWarning) => throw new NotImplementedException();
        public void SyncAudioMutePreference() => throw new NotImplementedException();
    }
}

namespace VelneVik.Views
{
    public class FaceSyncHUD : Window
    {
        public FaceSyncHUD(IntPtr target, RenZiXingService service) { }
        public void SyncTargetWindow(IntPtr target, bool show) => throw new NotImplementedException();
    }
    public class RecognitionControlWindow : Window
    {
        public RecognitionControlWindow(RenZiXingService? service) { }
        public void UpdateStatus() => throw new NotImplementedException();
    }
    public class SoftKeyboardWindow : Window { }
    public class WarningWindow : Window { public WarningWindow(AppConfig? config) { } }
}
