/// <summary>
/// Adds equipment slots to characters.
/// </summary>
public interface IAddEquipmentLimitRelicEffect : IRelicEffect
{
    int GetAdditionalEquipmentSlots(CharacterState character);
}
