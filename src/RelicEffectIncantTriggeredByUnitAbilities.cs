/// <summary>
/// An effect marker with no parameters, so its inspector description set is empty.
/// </summary>
public sealed class RelicEffectIncantTriggeredByUnitAbilities : RelicEffectBase
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions();
	}
}
