/// <summary>
/// Adds attack to characters.
/// </summary>
public interface IAddAttackRelicEffect : IRelicEffect
{
    int GetAdditionalAttack(CharacterState character);
}
