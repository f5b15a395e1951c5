/*
 * Adjusts the dragons hoard cap in the save data by the integer parameter when the trait is added
 * to the deck. The tooltip shows that amount.
 */
using System.Collections;
using LansaLix;

public sealed class CardTraitModifyDragonsHoardCap : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new("Adjust Dragons Hoard Cap") },
		}.Add(CreateStatValueDataInspectorDescriptions());
	}

	public override IEnumerator OnTraitAddedToDeck(ICoreGameManagers coreGameManagers)
	{
		int paramInt = GetParamInt();
		SaveManager saveManager = coreGameManagers.GetSaveManager();
		// The cap changes once for each call of this deck hook.
		saveManager.AdjustDragonsHoardCap(paramInt);
		yield break;
	}

	/// <summary>
	/// This override has an empty body, so adding the trait to a single card runs no base
	/// behaviour. The cap changes only in the deck hook.
	/// </summary>
	public override void OnTraitAdded(CardState cardState, ICoreGameManagers coreGameManagers)
	{
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitAddHoardCap_CardText");
	}

	public override string GetCardTooltipTitle()
	{
		return LocalizeTraitKey("CardTraitAddHoardCap_TooltipTitle");
	}

	public override string GetCardTooltipText()
	{
		return string.Format("CardTraitAddHoardCap_TooltipText".Localize(), GetParamInt());
	}
}
