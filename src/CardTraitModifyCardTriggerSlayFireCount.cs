/// <summary>
/// Changes how many times a kill trigger fires when the dying character is on one of the configured
/// teams and passes the subtype check. When the boolean parameter is set, matching kills fire zero
/// times. Otherwise they fire the current count plus the integer parameter, so 1 plus 2 gives 3.
/// Other trigger types, and null or non-matching dying characters, keep the current count.
/// </summary>
public sealed class CardTraitModifyCardTriggerSlayFireCount : CardTraitState, ICardTriggerModifierCardTrait, ICardTraitDataOrState
{
	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamInt), new("Bonus Fire Count") },
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamBool), new("Suppress Firing Trigger", "If TRUE, 'Bonus Fire Count' param is ignored") },
			{ CardTraitFieldNamesHelper.GetFieldName(CardTraitFieldNames.ParamTeamType), new("Team") },
		}.Add(CreateStatValueDataInspectorDescriptions());
	}

	public int GetModifiedCardTriggerFireCount(CardTriggerType triggerType, int currentFireCount, CardState playedCard, CharacterState triggeredCharacter, CharacterState dyingCharacter)
	{
		if (triggerType != CardTriggerType.OnKill)
		{
			return currentFireCount;
		}
		if (dyingCharacter == null || !GetParamTeamType().HasFlag(dyingCharacter.GetTeamType()) || !dyingCharacter.GetCharacterManager().DoesCharacterPassSubtypeCheck(dyingCharacter, GetParamSubtype()))
		{
			return currentFireCount;
		}
		if (GetParamBool())
		{
			return 0;
		}
		return currentFireCount + GetParamInt();
	}
}
