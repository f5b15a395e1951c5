/*
 * Holds the maximum armor lost per hit in its integer parameter and shows it in card text and
 * tooltip. The tooltip title carries a status-effect icon when a manager instance exists.
 */
using LansaLix;

public sealed class CardTraitModifyArmorOnHit : CardTraitState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		PropDescriptions editorInspectorDescriptions = new PropDescriptions
		{
			{
				CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt),
				new PropDescription("Max armor loss OnHit")
			},
			{
				CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamDescription),
				new PropDescription("Description")
			},
		};
		return editorInspectorDescriptions;
	}

	public int GetMaxArmorLossOnHit()
	{
		return GetParamInt();
	}

	public override string GetCardText()
	{
		return LocalizeTraitKey("CardTraitModifyArmorOnHit_CardText");
	}

	public override string GetCardTooltipTitle()
	{
		// Without a live manager instance, the title falls back to the localized text without an
		// icon.
		StatusEffectManager statusEffectManager = GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetStatusEffectManager();
		if (statusEffectManager == null)
		{
			return "CardTraitModifyArmorOnHit_CardText".Localize();
		}
		// The icon data is looked up with this trait and turned into a sprite tag embedded in the
		// title.
		string tMPSpriteTag = StatusEffectsDisplayData.GetTMPSpriteTag(statusEffectManager.GetIconDisplayData(this));
		return TooltipUI.FormatTitleWithIcon("CardTraitModifyArmorOnHit_CardText".Localize(), tMPSpriteTag);
	}

	public override string GetCardTooltipText()
	{
		// The integer parameter fills the tooltip's format placeholder.
		return string.Format("CardTraitModifyArmorOnHit_TooltipText".Localize(), GetParamInt());
	}

	public override string GetCharacterDisplayDataIdentifier()
	{
		return "CardTraitModifyArmorOnHit";
	}
}
