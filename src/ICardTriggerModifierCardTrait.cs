/// <summary>
/// A trait that changes how many times its card's triggers fire.
/// </summary>
public interface ICardTriggerModifierCardTrait : ICardTraitDataOrState
{
    int GetModifiedCardTriggerFireCount(CardTriggerType triggerType, int currentFireCount, CardState playedCard, CharacterState triggeredCharacter, CharacterState dyingCharacter);
}
