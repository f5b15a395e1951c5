/// <summary>
/// When a card's trigger effects run.
/// </summary>
public enum CardTriggerType
{
    OnCast,
    OnDiscard,
    OnExhausted,
    OnUnplayedNegative,
    OnUnplayedPositive,
    OnKill,
    OnMonsterDeath,
    OnAnyMonsterDeathOnFloor,
    OnAnyHeroDeathOnFloor,
    OnAnyUnitDeathOnFloor,
    OnPlayCard,
    OnPlayerDamageTaken,
    OnHealed,
    OnFeed,
    OnForge,
    OnTreasure,
    Spawn,
    Activated
}
