/// <summary>
/// Which cards a forge effect upgrades.
/// </summary>
public enum ForgeTargetMode
{
    ChooseFromHand,
    RandomFromHand,
    RandomFromHandOrDeck,
    AllInHand,
    AllInHandAndDeck,
    HandOnly,
    HandPreferred,
    DeckPreferred,
    LockIn,
    AdjustForgePoints
}
