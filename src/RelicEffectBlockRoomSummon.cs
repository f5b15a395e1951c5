///////////////////////////////////////////////////////////////////////////////
// RelicEffect_BlockRoomSummon
///////////////////////////////////////////////////////////////////////////////
public class RelicEffectBlockRoomSummon : RelicEffectBase, IBlockRoomSummonRelicEffect
{
	/// <summary>
	/// Bit n stands for room index n: Bottom is index 0, Middle is 1 and Top is 2, matching the
	/// shift in GetIsRoomSummonBlocked.
	/// </summary>
	[System.Flags]
	public enum Rooms : int
	{
		Bottom = 1 << 0,
		Middle = 1 << 1,
		Top    = 1 << 2,
		
	}
	
	/// <summary>
	/// The empty mask means every room, so a relic with no room bits set blocks summons in all
	/// rooms.
	/// </summary>
	private const Rooms AllRooms = 0;
	
	private bool onlyDuringDeploymentPhase;
	private Rooms rooms;

	public override
		PropDescriptions CreateEditorInspectorDescriptions
		()
	{
		return new PropDescriptions
		{
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription("Only During Deployment Phase", "", null, false),
			[RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamInt)] = new PropDescription("Rooms", "", typeof(Rooms), false)
		};
	}

	public override void Initialize
	(
		RelicState relicState,
		RelicData relicData,
		RelicEffectData relicEffectData
	)
	{
		base.Initialize(relicState, relicData, relicEffectData);

		onlyDuringDeploymentPhase = relicEffectData.GetParamBool();
		
		int roomsInt = relicEffectData.GetParamInt();
		if (roomsInt == 7)
		{
			// legacy value of "All" should be re-interpretted as "0"
			roomsInt = 0;
		}
		rooms = (Rooms)roomsInt;
	}

	public bool GetIsRoomSummonBlocked(int roomIndex, CombatManager combatManager)
	{
		// Indexes outside 0 to 2 are never blocked, even when all rooms are selected.
		if (roomIndex < 0 || roomIndex > 2)
			return false;

		// For rooms Middle|Top (value 6), index 1 gives 6 & 2 = 2 and is blocked, while index 0
		// gives 6 & 1 = 0 and is not.
		bool isRelicEffectActive = rooms == AllRooms || ((rooms & (Rooms)(1 << roomIndex)) != 0);
		
		if (onlyDuringDeploymentPhase && !combatManager.IsPlacementPhase)
		{
			isRelicEffectActive = false;
		}

		return isRelicEffectActive;
	}
}
