/*
 * Holds one relic's state and fills its Tooltips list through TooltipGenerator, using the relic
 * manager taken from a status effect manager. The list is rebuilt when a relic state or status
 * effect manager is set, and on language change; it stays empty until both the state and the
 * manager exist. Setting only RelicData wraps it in a fresh RelicState.
 */
using System.Collections.Generic;
using UnityEngine;
using LansaLix;

public class RelicTooltipProvider : MonoBehaviour, ITooltipProvider, IGameUISubComponent, IDataView<RelicState>, IDataView<RelicData>
{
    private const int firstTooltipIndex = 0;

    protected RelicData srcRelicData;
    protected RelicState srcRelicState;
    protected StatusEffectManager statusEffectManager;
    private string currentLanguage;

    public virtual TooltipSide TooltipSide => TooltipSide.HorizontalAuto;
    public virtual float TooltipSidePivot => 0.5f;
    public virtual float TooltipAdditionalOffset => 0.0f;
    public virtual float TooltipDelay => 0.0f;
    protected virtual TooltipGenerator.OptionalFlags tooltipFlags => TooltipGenerator.OptionalFlags.Lore;

    /// <summary>
    /// RelicData's ID is preferred, the state's data ID is the fallback, and the result is null
    /// when neither is set.
    /// </summary>
    public string CurrentRelicId => srcRelicData?.GetID() ?? srcRelicState?.GetRelicDataID();

    private LansaLix.IGameUIComponent _selectableUI;
    public LansaLix.IGameUIComponent SelectableUI => _selectableUI ??= GetComponent<LansaLix.IGameUIComponent>();

    protected void OnEnable()
    {
        CoreSignals.LanguageChanged.AddListener(OnLanguageChanged);
        // The listener is attached only while enabled, so a language change made while disabled is
        // caught here by comparing with the language recorded in the last SetupTooltips.
        if (currentLanguage != LocalizationUtil.CurrentLanguage)
        {
            OnLanguageChanged();
        }
    }

    protected void OnDisable()
    {
        CoreSignals.LanguageChanged.RemoveListener(OnLanguageChanged);
    }

    protected virtual void SetupTooltips()
    {
        Tooltips.Clear();
        // The language is recorded before the null check, so a list left empty for missing inputs
        // still counts as current for that language.
        currentLanguage = LocalizationUtil.CurrentLanguage;

        if (srcRelicState == null || statusEffectManager == null)
        {
            return;
        }

        var relicManager = statusEffectManager.GetRelicManager();

        TooltipGenerator.GetRelicTooltips(Tooltips, srcRelicState, statusEffectManager, relicManager, tooltipFlags);
    }

    public void SetStatusEffectManager(StatusEffectManager setStatusEffectManager)
    {
        statusEffectManager = setStatusEffectManager;
        SetupTooltips();
    }

    public void SetDataOnExistingRelicState(RelicData setRelicData, int index = 0)
    {
        if (setRelicData != null)
        {
            srcRelicData = setRelicData;
            // The existing srcRelicState is reused; if it is null, Set does nothing and only
            // srcRelicData changes.
            Set(srcRelicState, index);
        }
    }

    public void Set(RelicData setRelicData, int index = 0)
    {
        if (setRelicData != null)
        {
            srcRelicData = setRelicData;
            var newRelicState = new RelicState();
            newRelicState.Setup(setRelicData);
            Set(newRelicState, index);
        }
    }

    private void OnLanguageChanged()
    {
        SetupTooltips();
    }

    public virtual void Clear()
    {
        srcRelicState = null;
        srcRelicData = null;
        // currentLanguage is kept, so re-enabling in the same language does not rebuild the empty
        // list.
        Tooltips.Clear();
    }

    public virtual void Set(RelicState setRelicState, int index)
    {
        if (setRelicState != null)
        {
            srcRelicState = setRelicState;
            SetupTooltips();
        }
    }

    public RelicState GetRelicState()
    {
        return srcRelicState;
    }

    public virtual bool TooltipsEnabled { get; set; } = true;

    /// <summary>
    /// The same list instance lives for the whole lifetime and is cleared and refilled in place, so
    /// anyone holding it sees each rebuild.
    /// </summary>
    public List<TooltipContent> Tooltips { get; } = new List<TooltipContent>();

    public Signal ClearTooltipsSignal { get; } = new Signal();
}
