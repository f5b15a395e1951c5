/// <summary>
/// Which unit a card selects first when it is aimed with the keyboard or a gamepad.
/// </summary>
public enum CardInitialKeyboardTarget
{
    None,
    FrontFriendly,
    FrontEnemy,
    BackFriendly,
    BackEnemy
}
