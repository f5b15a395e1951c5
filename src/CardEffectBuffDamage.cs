/*
 * Raises the attack damage of each target that passes TestEffectOnTarget, after running the amount
 * through the parent card's traits. The base amount is read once per application. The buffAmount
 * field holds the current target's final amount, and GetActivatedDescription reads it to format
 * that target's popup. Outside preview mode, a pyre heart target also refreshes the displayed pyre
 * attack.
 */
#region

using LansaLix.Loading;
using System.Collections;

#endregion

[SearchWindowPath("Buff")]
public sealed class CardEffectBuffDamage : CardEffectBase
{
    private const string PositiveEffectKey = "TextFormat_Add";
    private const string NegativeEffectKey = "TextFormat_Default";
    
    /// <summary>
    /// This field is shared between ApplyEffect and GetActivatedDescription. The popup text is
    /// therefore only right when built just after this target's buff is worked out.
    /// </summary>
    private int buffAmount;

    public override PropDescriptions CreateEditorInspectorDescriptions()
    {
        return new PropDescriptions
        {
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamInt), new PropDescription("Buff Amount", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.UseIntRange), new PropDescription("Use Range For Buff Amount", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMinInt), new PropDescription("Min Buff Amount", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMaxInt), new PropDescription("Max Buff Amount", "")},
            { CardEffectFieldNamesHelper.GetFieldName(CardEffectFieldNames.ParamMultiplier), new PropDescription("Range Multiplier", "")}
        };
    }

    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        SaveManager saveManager = coreGameManagers.GetSaveManager();
        // The amount is read once, so every target in this application starts from the same base
        // amount.
        int baseBuffAmount = cardEffectState.GetIntInRange();
        buffAmount = baseBuffAmount;

        foreach (CharacterState target in cardEffectParams.targets)
        {
            if (TestEffectOnTarget(cardEffectState, cardEffectParams, target, coreGameManagers))
            {
                buffAmount = baseBuffAmount;
                CardState card = cardEffectState.GetParentCardState();

                if (card != null)
                {
                    var applyingDamageParameters = new CardTraitState.ApplyingDamageParameters
                    {
                        damage = buffAmount,
                        damageType = Damage.Type.Default
                    };

                    // Each trait takes the output of the one before. buffAmount is reset to the
                    // base amount for each target, so trait changes do not pile up across targets.
                    foreach (CardTraitState trait in card.GetTraitStates())
                    {
                        // Traits are chained. For example, with base 5, a trait that doubles gives
                        // 10, and a next trait that adds 1 is then given 10 and returns 11.
                        applyingDamageParameters.damage = buffAmount;
                        buffAmount = trait.OnApplyingBuffDamageToUnit(applyingDamageParameters, coreGameManagers);
                    }
                }

                target.BuffDamage(buffAmount);
                // This comes after the trait loop and BuffDamage, so GetActivatedDescription
                // formats this target's final amount.
                NotifyHealthEffectTriggered(saveManager, sysManagers.GetPopupNotificationManager(),
                    GetActivatedDescription(cardEffectState), target.GetCharacterUI());

                if (!saveManager.PreviewMode)
                {
                    if (target.IsPyreHeart())
                    {
                        // The pyre attack display is refreshed whenever the pyre heart is a
                        // target.
                        saveManager.pyreAttackChangedSignal.Dispatch(saveManager.GetDisplayedPyreAttack(),
                            saveManager.GetDisplayedPyreNumAttacks());
                    }
                }
            }
        }

        yield break;
    }

    private static readonly string ActivatedKey = "CardEffectBuffDamage_Activated";
    public override string GetActivatedDescription(CardEffectState cardEffectState)
    {
        return GetNotificationText(buffAmount);
    }

    /// <summary>
    /// An amount of 3 uses the positive add format and -2 uses the default format; zero counts as
    /// positive. The formatted amount is then placed in the activated text. The result is empty
    /// when the activated key has no translation.
    /// </summary>
    public static string GetNotificationText(int amount)
    {
        if (ActivatedKey.HasTranslation())
        {
            string addSubtractKey = amount >= 0 ? PositiveEffectKey : NegativeEffectKey;
            return string.Format(ActivatedKey.Localize(), string.Format(addSubtractKey.Localize(), amount));
        }

        return string.Empty;
    }

    /// <summary>
    /// Passes as soon as one target passes; with an empty target list it fails.
    /// </summary>
    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        foreach (CharacterState target in cardEffectParams.targets)
        {
            if (TestEffectOnTarget(cardEffectState, cardEffectParams, target, coreGameManagers))
            {
                return true;
            }
        }

        return false;
    }

    public override bool TestEffectOnTarget(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        CharacterState target, ICoreGameManagers coreGameManagers)
    {
        // A pyre heart passes, except in preview mode when a selected room exists and is not the
        // pyre room.
        if (target.IsPyreHeart())
        {
            if (coreGameManagers.GetSaveManager().PreviewMode)
            {
                RoomState roomState = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());

                if (roomState != null && !roomState.GetIsPyreRoom())
                {
                    return false;
                }
            }

            return true;
        }
        else
        {
            // Every other target must be alive and able to attack.
            if (target.IsAlive && target.GetCanAttack())
            {
                return true;
            }
        }

        return false;
    }
}
