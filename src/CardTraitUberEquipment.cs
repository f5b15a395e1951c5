/// <summary>
/// Marks equipment that, when equipped, also spawns or upgrades a linked clone of its unit (see
/// CharacterState.AddEquipment).
/// </summary>
public sealed class CardTraitUberEquipment : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
}
