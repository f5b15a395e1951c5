using UnityEngine;

/// Intended to be a non-functional layer type for storing the modification values.
/// The cards are forced to have this layer patched on when played, and then the entire layer removed
/// once their final calculation is done
public class RelicEffectModifyCardPlayedCostStat : RelicEffectBase
{
	/// <summary>
	/// Only the amount is exposed; no behaviour runs in this class.
	/// </summary>
	public override PropDescriptions CreateEditorInspectorDescriptions ()
	{
		PropDescriptions	propDescriptions = new PropDescriptions ();
		propDescriptions [RelicEffectFieldNamesHelper.GetFieldName (RelicEffectFieldNames.ParamInt)] =
			new PropDescription ("Modifier Amount", "");
		return propDescriptions;
	}

	/// <summary>
	/// Read from the effect data each call rather than cached at initialisation.
	/// </summary>
	public int GetModifier()
	{
		return SourceRelicEffectData.GetParamInt();
	}
}
