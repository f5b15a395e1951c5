/*
 * Lowers the max HP of each target by a configured amount, showing a notification before each
 * reduction. ApplyEffect stores the amount in a field so GetActivatedDescription can report it.
 * Unlike the damage debuff, there is no per-target validity check: every listed target is
 * affected.
 */
using System.Collections;

[SearchWindowPath("Buff")]
public sealed class CardEffectDebuffMaxHealth : CardEffectBase
{
    int reducedHealth;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt),
                new PropDescription("Debuff Amount", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange),
                new PropDescription("Use Range For Debuff Amount", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt),
                new PropDescription("Min Debuff Amount", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt),
                new PropDescription("Max Debuff Amount", "")
            },
            {
                CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier),
                new PropDescription("Range Multiplier", "")
            }
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // A null target list ends the coroutine before the amount is even read.
        if (cardEffectParams.targets == null)
        {
            yield break;
        }

        // Resolved once per application and shared by every target.
        reducedHealth = cardEffectState.GetIntInRange();

        foreach (CharacterState target in cardEffectParams.targets)
        {
            // The notification is shown before the reduction coroutine runs.
            NotifyHealthEffectTriggered(coreGameManagers.GetSaveManager(), sysManagers.GetPopupNotificationManager(),
                GetActivatedDescription(cardEffectState), target.GetCharacterUI());

            // Each reduction is awaited before moving to the next target.
            yield return target.DebuffMaxHP(reducedHealth);
        }
    }

    private static readonly string ActivatedKey = "CardEffectDebuffMaxHealth_Activated";
    
    public override string GetActivatedDescription(CardEffectState cardEffectState)
    {
        return GetNotificationText(reducedHealth);
    }

    public static string GetNotificationText(int reducedHealth)
    {
        // Without a translation the text is empty. Otherwise the amount is inserted as a positive
        // number.
        if (!ActivatedKey.HasTranslation())
        {
            return string.Empty;
        }
        return string.Format(ActivatedKey.Localize(), reducedHealth);
    }
}
