/// <summary>
/// Holds the redcrown status id and always reports an empty display name, whatever inBold is.
/// </summary>
public class StatusEffectRedCrownState : StatusEffectState

{
    public const string StatusId = "redcrown";

    public override string GetDisplayName(bool inBold = false)
    {
        return string.Empty;
    }
}
