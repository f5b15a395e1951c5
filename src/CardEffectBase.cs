/*
 * Forms the base for card effects. Subclasses must supply ApplyEffect, a coroutine that carries
 * out the effect, and the inspector descriptions that label their parameters. Every other member
 * is a virtual default that a subclass overrides when its effect differs: tests pass, play is
 * allowed in each listed situation, the effect applies once, and texts are empty. Protected
 * helpers share target filtering and popup notifications. Both notification helpers show nothing
 * in preview mode.
 */
#region

using LansaLix.Logging;
using LansaLix.Loading;
using System.Collections;
using System.Collections.Generic;

#endregion

public abstract class CardEffectBase : ICardEffect, IOverridesEditorInspectorDescriptions
{
    public abstract IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers);

    /// <summary>
    /// Maps parameter field names to the labels and hints the editor shows; each subclass lists
    /// only the fields it reads.
    /// </summary>
    public abstract PropDescriptions CreateEditorInspectorDescriptions();

    /// <summary>
    /// The default passes. CardEffectBuffDamage overrides it to need at least one target that
    /// passes TestEffectOnTarget.
    /// </summary>
    public virtual bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    /// <summary>
    /// The default accepts every target; subclasses narrow this per target.
    /// </summary>
    public virtual bool TestEffectOnTarget(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        CharacterState target, ICoreGameManagers coreGameManagers)
    {
        return true;
    }

    public virtual bool CanPlayAfterBossDead
    {
        get { return true; }
    }

    public virtual bool CanApplyInPreviewMode
    {
        get { return true; }
    }

    public virtual bool CanPlayInEngineRoom
    {
        get { return true; }
    }

    public virtual bool CanRandomizeTargetMode
    {
        get { return true; }
    }

    public virtual bool CanPlayWhenHandFull
    {
        get { return true; }
    }

    public virtual bool DoesPlayVfxManually
    {
        get { return false; }
    }

    public virtual CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey
    {
        get { return CommonSelectionBehavior.SelectionError.InvalidTarget; }
    }

    /// <summary>
    /// The default is one application per use of the effect.
    /// </summary>
    public virtual int GetEffectApplicationCount(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        return 1;
    }

    public virtual string GetCardText(CardEffectState cardEffectState, RelicManager relicManager = null)
    {
        return string.Empty;
    }

    public virtual string GetHintText(CardEffectState cardEffectState, CharacterState selfTarget)
    {
        return string.Empty;
    }

    public virtual void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList)
    {
    }
    
    /// <summary>
    /// The list-based overload below returns false by default; CardEffectBalatroConvertCard
    /// overrides it to add one entry and return true.
    /// </summary>
    public virtual void CreateAdditionalTooltips(CardEffectState cardEffectState, TooltipContainer tooltipContainer, SaveManager saveManager)
    {
    }
    
    public virtual bool CreateAdditionalTooltips(CardEffectData cardEffectData, List<TooltipContent> content, SaveManager saveManager, CardState sourceCardState = null)
    {
        return false;
    }

    /// <summary>
    /// The key is built from the runtime class name, so for CardEffectAttackWithUnit it is
    /// "CardEffectAttackWithUnit_Activated". With no translation for that key, the text is empty.
    /// </summary>
    public virtual string GetActivatedDescription(CardEffectState cardEffectState)
    {
        string key = $"{GetType().Name}_Activated";

        if (!key.HasTranslation())
        {
            return string.Empty;
        }

        return key.Localize();
    }

    public virtual string GetDescriptionAsTrait(CardEffectState cardEffectState)
    {
        return string.Empty;
    }

    public virtual void Setup(CardEffectState cardEffectState)
    {
    }

    public virtual bool IsTriggerStackable
    {
        get { return false; }
    }

    /// <summary>
    /// Random targeting is read from the effect's target mode, not from the combat manager.
    /// </summary>
    public virtual bool HasRandomTarget(CardEffectState cardEffectState, CombatManager combatManager)
    {
        return cardEffectState.GetTargetMode().GetIsRandomTargeting();
    }

    /// <summary>
    /// A target fails in two cases: the subtype check is requested and fails, or bosses are ignored
    /// and the target is an outer train boss or a miniboss. All other targets pass.
    /// </summary>
    protected bool IsTargetValid(CardEffectState cardEffectState, CharacterState target, bool doSubtypeCheck = false)
    {
        // The subtype is checked only when doSubtypeCheck is true, so the default call skips it.
        if (doSubtypeCheck && !target.GetCharacterManager().DoesCharacterPassSubtypeCheck(target, cardEffectState.GetParamSubtype()))
        {
            return false;
        }

        if (cardEffectState.GetTargetIgnoreBosses())
        {
            if (target.IsOuterTrainBoss() || target.IsMiniboss())
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// This helper is static, so it takes every manager it uses as an argument. The null-manager
    /// check comes first and logs a warning, even in preview mode.
    /// </summary>
    protected static void NotifyHealthEffectTriggered(SaveManager saveManager,
        PopupNotificationManager popupNotificationManager, string text, CharacterUI source)
    {
        if (popupNotificationManager == null)
        {
            Log.Warning(LogGroups.Gameplay, "Failed to show card effect notification, missing dependencies.");
            return;
        }

        // Empty or null text means the effect has no activated description, so no popup is shown.
        if (saveManager.PreviewMode || text.IsNullOrEmpty())
        {
            return;
        }

        // Every popup from this helper forces the count label and uses the default colour and the
        // general source.
        PopupNotificationUI.NotificationData notification = new PopupNotificationUI.NotificationData
        {
            text = text,
            colorType = ColorDisplayData.ColorType.Default,
            source = PopupNotificationUI.Source.General,
            forceUseCountLabel = true
        };

        popupNotificationManager.ShowNotification(notification, source);
    }

    /// <summary>
    /// The pyre notification is shown only when three things hold: the state asks for it, preview
    /// mode is off, and a manager exists. characterTarget may stay null.
    /// </summary>
    protected void ShowPyreNotification(CardEffectState cardEffectState, SaveManager saveManager,
        PopupNotificationManagerBase popupNotificationManager, CharacterUI characterTarget = null)
    {
        if (!cardEffectState.ShoulShowPyreNotification())
        {
            return;
        }

        if (saveManager.PreviewMode)
        {
            return;
        }

        if (popupNotificationManager == null)
        {
            Log.Warning(LogGroups.Gameplay, "Failed to show card effect pyre notification, missing dependencies.");
            return;
        }

        popupNotificationManager.ShowPyreNotification(0.0f, characterTarget);
    }
}
