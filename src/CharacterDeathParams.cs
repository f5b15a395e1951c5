using UnityEngine;
/// <summary>
/// Data blob that is passed to the game when triggering deaths via the Damage Effect
/// </summary>
public sealed class CharacterDeathParams
{
    /// <summary>
    /// All fields are set by the caller; none get default values here.
    /// </summary>
    public CharacterState deadCharacter;
    public CharacterState attackingCharacter;
    public CardState attackingCard;
    public PopupNotificationManager popupNotificationManager;
    public ICoreGameManagers coreGameManagers;
}
