/// <summary>
/// Relic state for a covenant, built from CovenantData with or without mutable rules, and both
/// constructors share one Initialize that runs the base Setup and then copies the covenant's unlock
/// level and ascension level; any level above 0 counts as ascension.
/// </summary>
[System.Serializable]
public sealed class CovenantState : RelicState
{
    public int UnlockLevel { get; private set; }
    public int AscensionLevel { get; private set; }

    public bool IsAscension => AscensionLevel > 0;

    public CovenantState(CovenantData covenantData)
    {
        Initialize(covenantData, null);
    }

    public CovenantState(CovenantData covenantData, MutableRules mutableRules)
    {
        Initialize(covenantData, mutableRules);
    }

    private void Initialize(CovenantData covenantData, MutableRules mutableRules)
    {
        Setup(covenantData, mutableRules);
        UnlockLevel = covenantData.GetUnlockLevel();
        AscensionLevel = covenantData.AscensionLevel;
    }

    public override string ToString()
    {
        return $"{GetAssetName()} {{{nameof(CovenantState)}}}";
    }
}
