/// <summary>
/// A card effect that enchants: while its unit (the enchanter) lives, it grants statuses to the
/// other units around it, and the grant follows units as they come and go.
/// </summary>
public interface ICardEffectEnchant : ICardEffect
{
    void SetEnchanterCharacter(CharacterState enchanter, ICoreGameManagers coreGameManagers);

    /// <summary>
    /// Grants the statuses to the units that should have them now and takes them back from the
    /// units that no longer should.
    /// </summary>
    void OnUpdateEnchantments();

    /// <summary>
    /// The enchanter has entered preview: what the preview grants is kept apart and dropped when
    /// the preview ends.
    /// </summary>
    void PrepareForPreview();
}
