/// <summary>
/// Builds a tooltip key from the moon phase's enum name and localizes it.
/// </summary>
public static class MoonPhaseExtensions
{
    public static string LocalizedName(this PlayerManager.MoonPhase phase)
    {
        return string.Format("HudTooltip_MoonPhase_{0}", phase).Localize();
    }
}
