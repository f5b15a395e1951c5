/*
 * Raises each target's max HP by an amount read once per application and shows a popup for each
 * target. The amount is stored in additionalHealth so that GetActivatedDescription, called inside
 * the loop, can format it. When the upgrade lifetime is zero and preview mode is off, the bonus is
 * also recorded on the spawner card's temporary modifiers.
 */
#region

using LansaLix.Loading;
using System.Collections;

#endregion

[SearchWindowPath("Buff")]
public sealed class CardEffectBuffMaxHealth : CardEffectBase
{
    private int additionalHealth;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Buff Amount", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Buff Amount", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Buff Amount", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Buff Amount", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.AdditionalParamInt1), new PropDescription("Upgrade Lifetime", CardUpgradeHelper.UpgradeLifetimeTempOnlyEditorTooltip, typeof(UnitUpgradeLifetimeTempOnly))}
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        // A null target list ends the effect, while an empty one just runs the loop zero times.
        if (cardEffectParams.targets == null)
        {
            yield break;
        }

        SaveManager saveManager = coreGameManagers.GetSaveManager();
        // The amount is read once, so every target gets the same bonus.
        additionalHealth = cardEffectState.GetIntInRange();

        foreach (CharacterState target in cardEffectParams.targets)
        {
            NotifyHealthEffectTriggered(coreGameManagers.GetSaveManager(), sysManagers.GetPopupNotificationManager(),
                GetActivatedDescription(cardEffectState), target.GetCharacterUI());
            
            // AdditionalParamInt1 is the Upgrade Lifetime chosen in the inspector. Only the value
            // 0 records the HP on the spawner card.
            if (!saveManager.PreviewMode && cardEffectState.GetAdditionalParamInt1() == 0)
            {
                // A unit without a spawner card skips this step through the null-conditional.
                target.GetSpawnerCard()?.GetTemporaryCardStateModifiers().IncrementAdditionalHP(additionalHealth);
            }
            
            yield return target.BuffMaxHP(additionalHealth, false, null, true);
        }
    }

    public override string GetActivatedDescription(CardEffectState cardEffectState)
    {
        return GetNotificationText(additionalHealth);
    }

    /// <summary>
    /// With 4, the localized activated text is formatted with 4; without a translation the result
    /// is empty.
    /// </summary>
    public static string GetNotificationText(int additionalHealth)
    {
        string notificationKey = "CardEffectBuffMaxHealth_Activated";

        if (!notificationKey.HasTranslation())
        {
            return string.Empty;
        }

        return string.Format(notificationKey.Localize(), additionalHealth);
    }
}
