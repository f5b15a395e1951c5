/// <summary>
/// The groups that status effects are listed under in the editor's search window.
/// </summary>
public enum StatusEffectCategories
{
    Core,
    Clan,
    Other
}
