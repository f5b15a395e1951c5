using System.Collections;
using System.Collections.Generic;

/// <summary>
/// The contract every card effect implements. The test methods decide playability, and ApplyEffect
/// performs the effect as a coroutine.
/// </summary>
public interface ICardEffect
{
    public bool TestEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers);

    public bool TestEffectOnTarget(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        CharacterState target, ICoreGameManagers coreGameManagers);

    public IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers);

    CommonSelectionBehavior.SelectionError FailedEffectErrorMessageKey { get; }

    /// <summary>
    /// When false, the card cannot be played after the boss is dead.
    /// </summary>
    public bool CanPlayAfterBossDead { get; }
    
    /// <summary>
    /// Determines whether the effect can be applied in preview mode, otherwise it will simply be skipped.
    /// </summary>
    public bool CanApplyInPreviewMode { get; }
    public bool CanPlayInEngineRoom { get; }
    public bool CanPlayWhenHandFull { get; }
    public bool CanRandomizeTargetMode { get; }
    /// <summary>
    /// When true, the effect triggers its own VFX instead of relying on the shared playback.
    /// </summary>
    public bool DoesPlayVfxManually { get; }

    public string GetActivatedDescription(CardEffectState cardEffectState);
    public void Setup(CardEffectState cardEffectState);
    public string GetCardText(CardEffectState cardEffectState, RelicManager relicManager = null);
    public string GetHintText(CardEffectState cardEffectState, CharacterState selfTarget);
    public string GetDescriptionAsTrait(CardEffectState cardEffectState);

    public bool IsTriggerStackable { get; }

    public void GetTooltipsStatusList(CardEffectState cardEffectState, ref List<string> outStatusIdList);

    public bool HasRandomTarget(CardEffectState cardEffectState, CombatManager combatManager);
    
    /// <summary>
    /// Deprecated, DO NOT USE.
    /// The new CreateAdditionalTooltips(CardEffectData cardEffectData, List&lt;TooltipContent&gt; content, CardState sourceCardState = null)
    /// can be used instead
    /// </summary>
    public void CreateAdditionalTooltips(CardEffectState cardEffectState, TooltipContainer tooltipContainer, SaveManager saveManager);
    
    /// <summary>
    /// Called when creating descriptions of individual cards in UI. Actual effect parameter values are not available
    /// here, so only card data-based values are used, or else a default effect is used. If the content list is
    /// populated by the function then this method should return true.
    /// </summary>
    /// <param name="sourceCardState">Optional available card instance to help produce more accurate tooltips</param>
    /// <returns>true if any content was created, false otherwise</returns>
    public bool CreateAdditionalTooltips(CardEffectData cardEffectData, List<TooltipContent> content, SaveManager saveManager, CardState sourceCardState = null);

    /// <summary>
    /// Returns the number of times this effect was applied on the target. 
    /// </summary>
    public virtual int GetEffectApplicationCount(CardEffectState cardEffectState, CardEffectParams cardEffectParams,
        ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        return 1;
    }
}
