/// <summary>
/// What a win-condition relic effect gets: the battle's managers, the shared relic params, and
/// the relic and effect being run.
/// </summary>
public sealed class RelicEffectSatisfyWinConditionParams
{
	public CardManager cardManager;
	public CombatManager combatManager;
	public RoomManager roomManager;
	public MonsterManager monsterManager;
	public HeroManager heroManager;
	public PlayerManager playerManager;
	public SaveManager saveManager;
	public RelicManager relicManager;
	public RelicEffectParams relicEffectParams;
	public RelicState relicState;
	public IRelicEffect sourceRelicEffect;
}
