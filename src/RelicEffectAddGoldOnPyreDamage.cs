/*
 * Grants gold each time the pyre takes positive damage. It shows the relic notification on the
 * pyre room only while a battle is running with initialized core managers.
 */
using LansaLix;

public sealed class RelicEffectAddGoldOnPyreDamage : RelicEffectBase, ITowerDamageTakenRelicEffect, IRelicEffect
{
	private int goldAmount;

	public override bool CanApplyInPreviewMode => true;

	public override PropDescriptions CreateEditorInspectorDescriptions()
	{
		return new PropDescriptions
		{
			{
				RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt),
				new PropDescription("Gold Amount")
			}
		};
	}

	public override void Initialize(RelicState relicState, RelicData srcRelicData, RelicEffectData relicEffectData)
	{
		base.Initialize(relicState, srcRelicData, relicEffectData);
		goldAmount = relicEffectData.GetParamInt();
	}

	public void TriggerEffectOnDamage(int damage, IGameRunManagers gameRunManagers)
	{
		// Zero or negative damage adds nothing.
		if (damage <= 0)
		{
			return;
		}
		SaveManager saveManager = gameRunManagers.GetSaveManager();
		RelicManager relicManager = gameRunManagers.GetRelicManager();
		// The configured amount is added as it is, with no GetAdjustedGoldAmount step.
		saveManager.AdjustGold(goldAmount);
		// Outside battle, or before the core managers are ready, the gold is still granted; only
		// the notification is skipped.
		if (saveManager.IsInBattle() && gameRunManagers is ICoreGameManagers coreGameManagers && coreGameManagers.IsInitialized())
		{
			RoomManager roomManager = coreGameManagers.GetRoomManager();
			NotifyRelicTriggered(relicManager, roomManager.GetPyreRoom());
		}
	}
}
