/// <summary>
/// The moments at which a character may say a chatter line.
/// </summary>
public enum ChatterExpressionType
{
    CharacterAdded,
    CharacterAttacking,
    CharacterSlayed,
    CharacterTrigger,
    CharacterIdle
}
