/// <summary>
/// Relic effect that maps the previous damage dealt to a new value; targetCharacter is optional and
/// defaults to null.
/// </summary>
public interface ITowerDamageDealtModifiedRelicEffect : IRelicEffect
{
    int ApplyModifiedDamageDealt(int previousDamage, RelicEffectParams relicEffectParams, bool notifyTriggered, CharacterState targetCharacter = null);
}
