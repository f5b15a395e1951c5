/*
 * Grants a relic whose effects change the deck, by opening the deck screen in the mode those
 * effects call for. The grant counts as given once the player picks a card on that screen.
 */
using LansaLix.Logging;
public sealed class DeckModifierRewardData : RelicRewardData
{
  public override bool IsCompendiumAccesible => false;
  public override bool CanBeGranted(SaveManager saveManager)
  {
    return true;
  }

  public override void GrantReward(GrantParams grantParams)
  {
    DeckScreen.Mode deckScreenMode;
    // If the relic's effects don't call for the deck screen, this logs an error and returns
    // without firing any callback.
    if (!ShouldOpenDeckScreen(GetRelicData(), out deckScreenMode))
    {
      Log.Error(LogGroups.Gameplay, $"Cannot grant {nameof(DeckModifierRewardData)} for RelicData: {GetRelicData()} because its RelicEffects don't modify the deck");
      return;
    }

    // Cancel is offered outside events, and inside them only when _showCancelOverride is set.
    DoUIScreenConfirmationFlow(ScreenName.Deck, grantParams, (screen, screenSetupConfirmation) =>
    {
      DeckScreen deckScreen = screen as DeckScreen;
      
      (screen as DeckScreen).Setup(new DeckScreen.Params {
        mode = deckScreenMode,
        relicData = GetRelicData(),
        showCancel = grantParams.source != Source.Event || this._showCancelOverride,
        rewardSource = grantParams.source,
        confirmCost = grantParams.displayedCost,
        sourceRewardState = grantParams.correspondingReward
      });
      
      deckScreen.AddDeckScreenCardChosenDelegate(_ => screenSetupConfirmation(new GrantResult(GetRelicData().GetID(), GetRelicData().GetAssetKey(), "DeckModifier")));
    }, RewardGrantedCallbackTiming.OnItemChosen);
  }
}
