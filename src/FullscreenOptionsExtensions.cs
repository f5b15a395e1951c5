/// <summary>
/// Builds a localization key by appending the fullscreen option's enum name to a fixed prefix.
/// </summary>
public static class FullscreenOptionsExtensions
{
    public static string GetLocKey(this GraphicsSettingsManager.FullscreenOptions fullscreenOption)
    {
        return $"ScreenSettings_Fullscreen_{fullscreenOption}";
    }
}
