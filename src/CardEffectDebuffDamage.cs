/*
 * Lowers the attack damage of each valid target by a configured amount and shows a popup
 * notification per target. TestEffectOnTarget decides validity. The pyre heart counts unless, in
 * preview, a non-pyre room is selected; other characters must be alive and able to attack.
 * ApplyEffect stores the amount in a field so GetActivatedDescription can report it, shown as a
 * negative number.
 */
using System.Collections;

[SearchWindowPath("Buff")]
public sealed class CardEffectDebuffDamage : CardEffectBase
{
    int debuffAmount;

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
        SaveManager saveManager = coreGameManagers.GetSaveManager();

        // Stored on the instance because GetActivatedDescription, called per target below, reads
        // this field.
        debuffAmount = cardEffectState.GetIntInRange();
        
        foreach (CharacterState target in cardEffectParams.targets)
        {
            // Targets rejected by the same check TestEffect uses are skipped here.
            if (!TestEffectOnTarget(cardEffectState, cardEffectParams, target, coreGameManagers))
            {
                continue;
            }
            
            target.DebuffDamage(debuffAmount);

            NotifyHealthEffectTriggered(saveManager, sysManagers.GetPopupNotificationManager(), GetActivatedDescription(cardEffectState), target.GetCharacterUI());

            // The pyre attack display is only refreshed outside preview, whenever the pyre heart
            // is a target.
            if (!saveManager.PreviewMode && target.IsPyreHeart())
            {
                saveManager.pyreAttackChangedSignal.Dispatch(saveManager.GetDisplayedPyreAttack(), saveManager.GetDisplayedPyreNumAttacks());
            }
        }

        yield break;
    }

    private static readonly string ActivatedKey = "CardEffectBuffDamage_Activated";
    private const string PositiveEffectKey = "TextFormat_Add";
    private const string NegativeEffectKey = "TextFormat_Default";

    public override string GetActivatedDescription(CardEffectState cardEffectState)
    {
        // Negated, so a debuff of 3 is formatted as -3 and takes the negative pattern in
        // GetNotificationText.
        return GetNotificationText(-debuffAmount);
    }

    public static string GetNotificationText(int amount)
    {
        if (ActivatedKey.HasTranslation())
        {
            // Zero and positive amounts use the Add pattern, and negative ones the Default
            // pattern. The amount is formatted into that pattern, and the result into the
            // activated text.
            string pattern = amount >= 0 ? PositiveEffectKey : NegativeEffectKey;
            return string.Format(ActivatedKey.Localize(), string.Format(pattern.Localize(), amount));
        }
        // Without a translation for the activated key, the notification text is empty.
        return string.Empty;
    }

    public override bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        // Returns true as soon as any single target passes.
        foreach (CharacterState character in cardEffectParams.targets)
        {
            if (TestEffectOnTarget(cardEffectState, cardEffectParams, character, coreGameManagers))
            {
                return true;
            }
        }

        return false;
    }

    public override bool TestEffectOnTarget(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        CharacterState target, ICoreGameManagers coreGameManagers)
    {
        if (target.IsPyreHeart())
        {
            // In preview, the pyre heart only qualifies when the selected room is the pyre room.
            // With no selected room, it still qualifies.
            if (coreGameManagers.GetSaveManager().PreviewMode)
            {
                RoomState previewRoom = cardEffectParams.GetSelectedRoom(coreGameManagers.GetRoomManager());
                if (previewRoom != null && !previewRoom.GetIsPyreRoom())
                    return false;
            }
            
            return true;
        }

        if (target.IsAlive && target.GetCanAttack())
        {
            return true;
        }

        return false;
    }
}
