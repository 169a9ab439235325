namespace VelneVik.Services;

/// <summary>
/// 语音播报场景（AppConfig.GetTextByScene 取文本）
/// </summary>
public enum VoiceScene
{
    FirstCard,
    IdError,
    InfoError,
    Complete,
    CardReminder,
    MinorWarning,
    CardActivated
}
