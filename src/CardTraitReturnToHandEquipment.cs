/*
 * Trait with no behavior of its own; its inspector descriptions are DisplayNone.
 */
using UnityEngine;

public class CardTraitReturnToHandEquipment : CardTraitState
{
    public override PropDescriptions CreateEditorInspectorDescriptions() => PropDescriptions.DisplayNone;
}
