/*
 * Applies a random permanent upgrade to a drawn card, using an enhancer pool set in the relic
 * effect data. Initialize reads the pool, plus a flag that is only exposed to callers through
 * ApplyToSingleRandomCard. UpgradeCard gathers every choice in the pool and drops each enhancer
 * that has an effect for another card type or an upgrade filter the card fails. It then picks one
 * surviving enhancer with the rewards RNG, applies its upgrade to the card permanently and shows
 * the relic notification.
 */
using System.Collections.Generic;

public sealed class RelicEffectAddStartingUpgradeToCardDrafts : RelicEffectBase, IAddStartingUpgradeToCardDrafts
{
    private EnhancerPool enhancerPool;
    private bool applyToSingleRandomCard;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        PropDescriptions propDescriptions = 
            new PropDescriptions {
                [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamEnhancerPool)] = new PropDescription ("Enhancer Rewards"),
                [RelicEffectFieldNamesHelper.GetFieldName(RelicEffectFieldNames.ParamBool)] = new PropDescription ("Apply to Single Random Card"),
            };
        return propDescriptions;
    }

    public override void Initialize(RelicState relicState, RelicData relicData, RelicEffectData relicEffectData)
    {
        base.Initialize(relicState, relicData, relicEffectData);
        enhancerPool = relicEffectData.GetParamEnhancerPool();
        applyToSingleRandomCard = relicEffectData.GetParamBool();
    }

    public bool ApplyToSingleRandomCard => applyToSingleRandomCard;

    public void UpgradeCard(CardDrawnRelicEffectParams relicEffectParams)
    {        
        // Early out if no pool on this
        if (enhancerPool == null)
        {
            // With no pool configured, the card is left unchanged and no notification fires.
            return;
        }

        CardState cardState = relicEffectParams.cardState;

        // The pooled list is given back when this block ends, including on the early return below.
        using (LansaLix.GenericPools.GetList(out List<EnhancerData> allChoices))
        {
            enhancerPool.GetAllChoices(allChoices);

            // Filter out options based on the card params
            for (int i = allChoices.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so that RemoveAt(i) does not shift entries still to be
                // checked. Each effect of enhancer i must match the card's type and pass every
                // filter of its upgrade data, or the whole enhancer is removed.
                var effectList = allChoices[i].GetEffects();
                foreach (var effect in effectList)
                {
                    // Looking for a valid effect data
                    if (effect.GetParamCardType() != relicEffectParams.cardState.GetCardType())
                    {
                        // After a removal, index i refers to a different enhancer or lies past the
                        // end, so the effect loop must stop here.
                        allChoices.RemoveAt(i);
                        break;
                    }
                    var upgradeParam = effect.GetParamCardUpgradeData();
                    if (upgradeParam != null)
                    {
                        // This lets a filter failure found in the inner loop also end the effect
                        // loop, because enhancer i is already gone.
                        bool filteredOut = false;
                        foreach (CardUpgradeMaskData condition in upgradeParam.GetFilters())
                        {
                            if (!condition.FilterCard(cardState, relicEffectParams.relicManager))
                            {
                                allChoices.RemoveAt(i);
                                filteredOut = true;
                                break;
                            }
                        }
                        if (filteredOut)
                        {
                            break;
                        }
                    }
                }
            }

            // Early out if none of the choices available are appropriate.
            if (allChoices.Count <= 0)
            {
                // No enhancer suits this card, so nothing is applied.
                return;
            }

            // Grab the CardUpgradeData
            CardUpgradeData cardUpgradeData = allChoices.RandomElement(RngId.Rewards).GetEffects()[0].GetParamCardUpgradeData();

            // Create the state and apply the permanent upgrade, then save.
            CardUpgradeState cardUpgradeState = new CardUpgradeState();
            // The upgrade comes only from the first effect of the chosen enhancer. For example,
            // with three surviving enhancers, each has a one-in-three chance on the rewards RNG.
            cardUpgradeState.Setup(cardUpgradeData, false, false);
            // The save manager from the params is passed along with the upgrade state built just
            // above.
            relicEffectParams.cardState.ApplyPermanentUpgrade(cardUpgradeState, relicEffectParams.saveManager, true, null);
            
            // This is reached only after an upgrade was applied, so the early returns never
            // notify.
            NotifyRelicTriggeredScreenCenter(relicEffectParams.relicManager, 0f);
        }
    }
}
