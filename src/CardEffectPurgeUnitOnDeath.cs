/*
 * Asks the card manager to purge the played card and awaits that coroutine. It stops early when
 * there is no played card, when the game is in preview mode, or when the self target has the
 * "cardless" status.
 */
using System.Collections;

[SearchWindowPath("Misc")]
public sealed class CardEffectPurgeUnitOnDeath : CardEffectBase
{
    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return PropDescriptions.DisplayNone;
    }
    
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var card = cardEffectParams.playedCard;
        var saveManager = coreGameManagers.GetSaveManager();
        // Checked first, so preview mode and effects without a played card never reach the purge.
        if (card == null || saveManager.PreviewMode) { yield break; }
        
        // check if self target has cardless status effect
        if (cardEffectParams.selfTarget != null && cardEffectParams.selfTarget.HasStatusEffect("cardless"))
        {
            yield break;
        }
        
        var cardManager = coreGameManagers.GetCardManager();
        yield return cardManager.PurgeCard(card, true);
    }
}
