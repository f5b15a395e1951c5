/// <summary>
/// Trait with a settable Severed flag that OnTraitStateReset clears to false.
/// </summary>
public class CardTraitGraftedEquipment : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;

    public bool Severed { get; set; }

    public override void OnTraitStateReset()
    {
        Severed = false;
    }
}
