namespace VelneVik.Services;

/// <summary>
/// 来自 TTS 服务器的音色描述
/// </summary>
/// <param name="DisplayName">用户可见名称，如 "标准男C"</param>
/// <param name="VoiceName">内部标识，如 "zezeC"</param>
/// <param name="ProviderId">服务商 ID</param>
/// <param name="ProviderVoiceId">服务商原始音色 ID</param>
public sealed record ServerVoice(string DisplayName, string VoiceName, int ProviderId, string ProviderVoiceId);
