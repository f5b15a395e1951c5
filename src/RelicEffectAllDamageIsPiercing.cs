/// <summary>
/// Adds no behavior to the base class and shows no editor fields.
/// </summary>
public sealed class RelicEffectAllDamageIsPiercing : RelicEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return PropDescriptions.DisplayNone;
	}
}
