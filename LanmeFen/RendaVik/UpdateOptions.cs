namespace RendaVik;

/// <summary>
/// Which event started an update check.
/// </summary>
public enum UpdateCheckTrigger
{
    Startup,
    RuntimeTimer
}

/// <summary>
/// How a found update is handled.
/// </summary>
public enum UpdateAction
{
    None,
    Prompt,
    Automatic
}
