/*
 * Grants energy once the player has played both a main-clan card and a sub-clan card. Each card
 * play sets a flag for its clan. When both flags are set, the ember amount is added, and a further
 * flag blocks repeats; TestEffectOnCardPlayed checks that flag too. All three flags are cleared
 * only by the end-of-combat handler, so the grant happens at most once between those resets.
 */
using System.Collections;
using UnityEngine;

public sealed class RelicEffectGainEmberAfterEachClanPlayed : RelicEffectBase, ICardPlayedRelicEffect, ITurnPhaseEndOfCombatRelicEffect
{
  /// <summary>
  /// The default of 1 is replaced by the int parameter in Initialize.
  /// </summary>
  [SerializeField] private int emberAmount = 1;
  private bool hasPlayedMainClan;
  private bool hasPlayedSubClan;

  private bool hasAddedEmberThisTurn;

  public override PropDescriptions CreateEditorInspectorDescriptions() => new()
  {
    { RelicEffectFieldNames.ParamInt.GetFieldName(), new PropDescription("Ember Amount") },
  };

  public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
  {
    base.Initialize(relicState, relicData, relicEffectData);

    this.emberAmount = relicEffectData.GetParamInt();
  }
  
  public bool TestEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    return true;
  }

  public IEnumerator ApplyEffectEndOfCombat(EndOfTurnRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    // Resetting here lets the next combat start with no clans counted and the grant available
    // again.
    this.hasPlayedSubClan = false;
    this.hasPlayedMainClan = false;
    this.hasAddedEmberThisTurn = false;
    yield break;
  }


  public bool TestEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams, ICoreGameManagers coreGameManagers)
  {
    return !this.hasAddedEmberThisTurn;
  }

  public IEnumerator ApplyEffectOnCardPlayed(CardPlayedRelicEffectParams relicEffectParams,
    ICoreGameManagers coreGameManagers)
  {
    if (this.hasAddedEmberThisTurn)
    {
      yield break;
    }

    var playerManager = coreGameManagers.GetPlayerManager();
    var saveManager = coreGameManagers.GetSaveManager();
    if (saveManager == null || playerManager == null)
    {
      yield break;
    }

    var cardClanId = relicEffectParams.cardState.GetLinkedClassID();
    var mainClan = saveManager.GetMainClass().GetID();
    var subClan = saveManager.GetSubClass().GetID();

    // The two checks are independent, so a card whose clan matches both IDs sets both flags at
    // once.
    if (cardClanId == mainClan)
    {
      this.hasPlayedMainClan = true;
    }

    if (cardClanId == subClan)
    {
      this.hasPlayedSubClan = true;
    }

    // For example, a main-clan card followed by a sub-clan card: the second play completes the
    // pair and adds emberAmount.
    if (this.hasPlayedMainClan && this.hasPlayedSubClan)
    {
      playerManager.AddEnergy(this.emberAmount);
      this.hasAddedEmberThisTurn = true;
    }
  }
}
