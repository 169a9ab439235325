/*
 * Pure functions that map update-check flags to actions, where an important update overrides user
 * preferences.
 */
namespace RendaVik;

public static class UpdatePolicy
{
    public static UpdateAction Decide(
        bool hasUpdate,
        bool isImportant,
        bool skipNormal,
        bool promptNormal)
    {
        if (!hasUpdate)
        {
            return UpdateAction.None;
        }

        if (isImportant)
        {
            return UpdateAction.Automatic;
        }

        // A normal update prompts only when skipNormal is false and promptNormal is true; every
        // other pair gives None.
        return !skipNormal && promptNormal ? UpdateAction.Prompt : UpdateAction.None;
    }

    public static bool ShouldAutoStart(bool isImportant, bool autoStart)
    {
        return isImportant || autoStart;
    }

    public static bool ShouldCheckForUpdates(UpdateCheckTrigger trigger)
    {
        return trigger == UpdateCheckTrigger.Startup;
    }
}
