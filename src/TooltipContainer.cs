/*
 * Shows a stack of tooltips for whatever object is hovered, splitting them across a primary and a
 * secondary container when they grow too tall, and keeps them on screen. Tooltip UIs come from one
 * static pool that all containers share. InstantiateTooltip reuses UIs that are waiting to be
 * released, records each id to block duplicates, applies design, width and scale, and usually lays
 * out again. UpdateLayout sorts and measures the tooltips and may move some into the secondary
 * container, then FitOnScreen scales and shifts the containers. Cleared UIs are returned to the
 * pool a frame at a time, and the save, screen and input managers arrive later through DepInjector
 * callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class TooltipContainer : MonoBehaviour, IClient
{
    /// <summary>
    /// Entries are produced by nameof, so a lookup matches only the exact class-name string, and
    /// renaming one of these classes updates its entry here.
    /// </summary>
    private static readonly HashSet<string> TraitsSupportedInTooltips = new HashSet<string>
    {
        // Currently only a whitelist of basic traits are supported.
        // The tooltip design for these traits have hyphenated descriptions strings for consistency with complex traits.
        // Without the hyphen, the standard indent would be too wide above the first bullet point trait.
        // If additional traits are desired to support tooltips, simply add the ids to the list below and consider reformatting the description.
        nameof(CardTraitAddCardUpgradeOnMoonPhase),
        nameof(CardTraitCopyOnPlay),
        nameof(CardTraitCorruptRestricted),
        nameof(CardTraitCorruptState),
        nameof(CardTraitDamageOverflow),
        nameof(CardTraitDrawInDeploymentPhase),
        nameof(CardTraitEphemeral),
        nameof(CardTraitExhaustState),
        nameof(CardTraitFreeze),
        nameof(CardTraitHeavy),
        nameof(CardTraitIgnoreArmor),
        nameof(CardTraitInfusion),
        nameof(CardTraitInscryptionCorpseEater),
        nameof(CardTraitIntrinsicState),
        nameof(CardTraitJuice),
        nameof(CardTraitJuice3),
        nameof(CardTraitJuice4),
        nameof(CardTraitLimitedRange),
        nameof(CardTraitMagneticState),
        nameof(CardTraitModifyDragonsHoardCap),
        nameof(CardTraitPermafrost),
        nameof(CardTraitPersistent),
        nameof(CardTraitRetain),
        nameof(CardTraitScalingAddDamagePerCard),
        nameof(CardTraitScalingCardDrawCountPerPile),
        nameof(CardTraitScalingStatusEffectPerPile),
        nameof(CardTraitSelfPurge),
        nameof(CardTraitSpellAffinity),
        nameof(CardTraitStrongerMagicPower),
        nameof(CardTraitTrample),
        nameof(CardTraitTreasure),
        nameof(CardTraitUnplayable),
        nameof(CardTraitUnpurgable),
        nameof(CardTraitSalvage),
        nameof(CardTraitRefine),
        nameof(CardTraitDistinct),
        nameof(CardTraitModifyArmorOnHit)
    };

    /// <summary>
    /// A List rather than a set, so Contains scans it linearly.
    /// </summary>
    private static readonly List<string> StatesSupportedInTooltips = new List<string>
    {
        nameof(CardEffectBalatroConvertCard)
        // If additional states are desired to support tooltips, simply add the ids to the list below
    };

    public static bool TraitSupportedInTooltips(string traitName)
    {
        // Case-sensitive exact match; a null name returns false rather than throwing.
        return TraitsSupportedInTooltips.Contains(traitName);
    }

    public static bool StateSupportedInTooltips(string stateName)
    {
        return StatesSupportedInTooltips.Contains(stateName);
    }

    [SerializeField]
    private GameObject tooltipsPrefab;

    /// <summary>
    /// Compared against the summed rect heights of the primary tooltips in UpdateLayout; above it,
    /// eligible tooltips move to the secondary container.
    /// </summary>
    [SerializeField]
    private float secondaryTooltipThreshold = 400;

    [SerializeField]
    private bool allowSecondaryTooltips = true;

    /// <summary>
    /// Applied to every tooltip's local position, multiplied by layoutDirection, so a direction of
    /// -1 mirrors the offset.
    /// </summary>
    [SerializeField]
    private float horizontalPadding = 5f;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    protected string additionalTooltipsKey = "Additional_Tooltips_Prompt";

    [SerializeField]
    [LocalizedTextKey(false, true)]
    protected string additionalTooltipsGamepadKey = "Additional_Tooltips_Gamepad_Prompt";

    [SerializeField]
    protected TooltipDesigner tooltipDesigner;

    [SerializeField]
    protected Transform tooltipsContainer;

    [SerializeField]
    protected Transform secondaryTooltipsContainer;

    [SerializeField]
    private GameObject shadow;

    /// <summary>
    /// When true, FitOnScreen only shifts the container and never shrinks it.
    /// </summary>
    [SerializeField]
    private bool disableScaleToFit = false;

    protected SaveManager _saveManager;
    protected InputManager _inputManager;
    protected ScreenManager _screenManager;

    /// <summary>
    /// Non-null while a release coroutine runs, which keeps ClearTooltipUIs from starting a second
    /// one.
    /// </summary>
    private Coroutine _releaseTooltipsCoroutine;
    /// <summary>
    /// Found in Awake on this object or its first child, and decides whether Enable and
    /// DisableTooltips toggle the canvas or the GameObject.
    /// </summary>
    private Canvas _containerCanvas;

    /// <summary>
    /// Also held in tooltipUIs, but it is left out of height sums and of the reparenting back to
    /// the primary container in UpdateLayout.
    /// </summary>
    private TooltipUI secondaryTooltipPrompt;
    private List<TooltipUI> tooltipUIs = new List<TooltipUI>();
    /// <summary>
    /// UIs taken off screen but not yet returned to the pool; InstantiateTooltip takes from here
    /// first, so clearing and showing again in one frame reuses them.
    /// </summary>
    private Queue<TooltipUI> _tooltipUIsToRelease = new Queue<TooltipUI>();
    /// <summary>
    /// Raw ids of the tooltips on display, used to drop duplicates and to answer HasTooltip; it is
    /// cleared together with tooltipUIs.
    /// </summary>
    private HashSet<string> addedTooltipKeys = new HashSet<string>();
    private int layoutDirection = 1;

    protected virtual bool containerSuppressAutomaticRelayout => false;

    protected virtual float defaultScale => 1f;

    /// <summary>
    /// Static state shared by every container: the pool is built only once, from the prefab of
    /// whichever container starts first.
    /// </summary>
    private static bool poolInitialized = false;
    private static ObjectPoolPrefabs<TooltipUI> tooltipPool = null;
    private static Transform tooltipPoolContainer;

    /// <summary>
    /// Reset at the start of each secondary-placement pass and read by ToggleSecondaryTooltips to
    /// refuse showing an empty secondary container.
    /// </summary>
    private bool hasSecondaryTooltips = false;
    private Coroutine delayedFitOnScreenCoroutine = null;

    private RectTransform _tooltipsContainerRectTransform;
    private RectTransform _secondaryTooltipsContainerRectTransform;
    private Canvas _canvas;

    /// <summary>
    /// Looked up on first access and cached after that.
    /// </summary>
    protected RectTransform tooltipsContainerRectTransform => _tooltipsContainerRectTransform ??= tooltipsContainer.GetComponent<RectTransform>();
    protected RectTransform secondaryTooltipsContainerRectTransform => _secondaryTooltipsContainerRectTransform ??= secondaryTooltipsContainer.GetComponent<RectTransform>();
    /// <summary>
    /// Searches the parents of tooltipsContainer, and yields null without a lookup when
    /// tooltipsContainer is unassigned.
    /// </summary>
    public Canvas canvas => _canvas ??= tooltipsContainer?.GetComponentInParent<Canvas>();

    protected virtual void Awake()
    {
        _containerCanvas = GetComponent<Canvas>();
        if (_containerCanvas == null && transform.childCount > 0)
        {
            // Covers the layout where the canvas sits on the first child rather than on the
            // container itself.
            _containerCanvas = transform.GetChild(0).OrNull()?.GetComponent<Canvas>();
        }
        // The shadow stays hidden until the first tooltip is instantiated.
        ToggleShadow(false);
    }

    protected virtual void Start()
    {
        // The managers stay null until NewProviderAvailable maps them, which is why
        // InstantiateTooltip reads them through null-conditional access.
        DepInjector.AddClient(this);
        // The pool is created here in Start, so it exists only after some container has started.
        if (!poolInitialized)
        {
            InitStaticPool();
        }

        CoreSignals.HideAllTooltips.AddListener(HandleHideAllTooltipsSignal);
        CoreSignals.LanguageChanged.AddListener(OnLanguageChanged);
        CoreSignals.ShowSecondaryTooltips.AddListener(ToggleSecondaryTooltips);
    }

    protected virtual void OnDestroy()
    {
        DepInjector.Remove(this);
        CoreSignals.HideAllTooltips.RemoveListener(HandleHideAllTooltipsSignal);
        CoreSignals.LanguageChanged.RemoveListener(OnLanguageChanged);
        CoreSignals.ShowSecondaryTooltips.RemoveListener(ToggleSecondaryTooltips);

        // The coroutine runs on GlobalMonoBehavior, which outlives this object, so it has to be
        // stopped explicitly.
        KillDelayedTooltipCoroutine();
        // Hands every UI back to the pool right away instead of waiting for the per-frame
        // coroutine.
        ClearAndReleaseTooltipUIs();
    }

    private void InitStaticPool()
    {
        if (tooltipPoolContainer == null)
        {
            // An inactive, scene-persistent parent keeps pooled UIs hidden and alive across scene
            // loads.
            tooltipPoolContainer = new GameObject().transform;
            tooltipPoolContainer.gameObject.name = "TooltipPool";
            tooltipPoolContainer.gameObject.SetActive(false);
            DontDestroyOnLoad(tooltipPoolContainer);
        }

        if (tooltipPool == null)
        {
            tooltipPool = new ObjectPoolPrefabs<TooltipUI>(
                tooltipsPrefab.GetComponent<TooltipUI>(),
                tooltipPoolContainer,
                12);
        }

        poolInitialized = true;
    }

    public virtual void EnableTooltips()
    {
        // Pending UIs left over from earlier clears go straight back to the pool before the
        // container is shown.
        ReleaseTooltipUIs();

        // in the case of TooltipPreviewContainer, this container and the canvas are the same GameObject so we need to do it differently
        if (_containerCanvas != null)
        {
            _containerCanvas.enabled = true;
        }
        else
        {
            gameObject.SetActive(true);
        }

        // likewise, if the whole container is disabled we need to enable it but 
        // enabling the canvas alone won't re-enable the tooltips which might have been turned off by the parent
        if (!transform.gameObject.activeSelf)
        {
            transform.gameObject.SetActive(true);
        }

        // Each enable resets the view to the primary container, so a secondary view left showing
        // by ShowSecondaryTooltips does not carry over.
        tooltipsContainer.gameObject.SetActive(true);
        secondaryTooltipsContainer.gameObject.SetActive(false);
    }

    public virtual void DisableTooltips()
    {
        if (_containerCanvas != null)
        {
            _containerCanvas.enabled = false;
        }
        else
        {
            this.OrNull()?.gameObject.OrNull()?.SetActive(false);
        }

        // Unity's overloaded comparison makes this false for a destroyed component, and in that
        // case the coroutine is not touched.
        if (this != null)
        {
            KillDelayedTooltipCoroutine();
        }

        // Only queues the UIs for release; the pool receives them later on.
        ClearTooltipUIs();
    }

    public void EnableLockedTooltip(int level)
    {
        ClearTooltipUIs();
        // Putting the level in the id makes each level a distinct key, so the duplicate check
        // can't hide one behind another.
        TooltipUI tooltip = InstantiateTooltip($"Locked_{level}", TooltipDesigner.TooltipDesignType.Default, false);
        // The level is formatted into the localized body text; the title is passed as a key.
        string text = string.Format("CardLocked_TooltipText".Localize(), level);
        tooltip?.InitCardExplicitTooltip("CardLocked_TooltipTitle", text);

        EnableTooltips();
    }

    public int GetNumTooltipsDisplayed()
    {
        return tooltipUIs.Count;
    }

    public TooltipUI InstantiateTooltip(string tooltipId, TooltipDesigner.TooltipDesignType designType = TooltipDesigner.TooltipDesignType.Default, bool allowDuplicates = false, bool allowSecondaryPlacement = false, bool suppressRelayout = false)
    {
        // tooltipIds can have a "_CardText" suffix, which is used to indicate that the tooltip is descriptive of a card entry key
        // but it's basically synonymous. so people designing tooltips don't need to be overworked
        string tooltipPlainText = tooltipId?.Replace("_CardText", "");
        // Checks both the raw id and the id with "_CardText" removed, but only the raw id is
        // recorded. So "X" blocks a later "X_CardText", while "X_CardText" does not block a later
        // "X".
        if ((addedTooltipKeys.Contains(tooltipId) || addedTooltipKeys.Contains(tooltipPlainText)) && !allowDuplicates)
        {
            return null;
        }

        // Any id containing "EmptyString" anywhere is rejected, as is a null id.
        if (tooltipId == null || tooltipId.Contains("EmptyString"))
        {
            return null;
        }

        TooltipUI tooltipUI = null;

        // A reused UI still carries its old state; the steps below reset its transform, font,
        // design, width and scale.
        if (_tooltipUIsToRelease.Count > 0)
        {
            tooltipUI = _tooltipUIsToRelease.Dequeue();
        }
        else
        {
            tooltipUI = tooltipPool.Retrieve();
        }

        tooltipUI.SetAllowSecondaryPlacement(allowSecondaryPlacement);
        // The local transform is reset right after, so where the UI sat in the world before
        // reparenting makes no difference.
        tooltipUI.transform.SetParent(tooltipsContainer);
        tooltipUIs.Add(tooltipUI);
        addedTooltipKeys.Add(tooltipId);

        Transform transform = tooltipUI.GetComponent<RectTransform>();
        transform.localScale = Vector3.one;
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;

        tooltipUI.ResetFont();

        TooltipDesigner.TooltipDesignData tooltipDesignData = tooltipDesigner.GetTooltipDesignData(designType);

        tooltipUI.SetDesignData(tooltipDesignData, _saveManager?.GetPreferencesManager()?.GetAccessibilityColors());

        // The card details screen forces the default scale and a fixed CardDetails width;
        // otherwise the scale comes from the virtual GetTooltipScale.
        bool cardDetailsScreenActive = _screenManager?.GetScreenActive(ScreenName.CardDetails) ?? false;
        PreferencesManager.UIScaleMode uiScaleMode = cardDetailsScreenActive ? PreferencesManager.UIScaleMode.Default : GetTooltipScale();
        TooltipDesigner.TooltipWidth? oneOffWidthOverride = cardDetailsScreenActive ? TooltipDesigner.TooltipWidth.CardDetails : null;
        tooltipUI.SetWidth(tooltipDesigner.GetWidth(tooltipDesignData, uiScaleMode, oneOffWidthOverride));
        tooltipUI.SetUIScale(uiScaleMode);

        ToggleShadow(true);

        tooltipUI.gameObject.SetActive(true);
        // Without suppression, every added tooltip triggers a full layout and fit; batch callers
        // suppress this and lay out once at the end.
        if (!suppressRelayout && !containerSuppressAutomaticRelayout)
        {
            UpdateLayoutAndPosition();
        }
        return tooltipUI;
    }

    protected virtual PreferencesManager.UIScaleMode GetTooltipScale()
    {
        return PreferencesManager.Instance.GetUIScaleMode();
    }

    public TooltipUI InstantiateTooltipTrigger(CharacterTriggerData characterTriggerData, StatusEffectManager statusEffectManager, bool allowDuplicates = false)
    {
        CharacterTriggerData.Trigger trigger = characterTriggerData.GetTrigger();

        // AfterSpawnEnchant takes its design type from the status effect's display category, and
        // allowDuplicates is not passed on, so it is always false.
        if (trigger == CharacterTriggerData.Trigger.AfterSpawnEnchant)
        {
            CharacterTriggerData.DisplayCategory displayCategory = statusEffectManager.GetDisplayCategory(characterTriggerData);
            TooltipDesigner.TooltipDesignType tooltipDesignType = TooltipDesigner.GetTooltipDesignType(displayCategory);
            return InstantiateTooltip(trigger.ToString(), tooltipDesignType);
        }

        TooltipDesigner.TooltipDesignType designType = statusEffectManager.GetTooltipDesignType(trigger);
        return InstantiateTooltipTrigger(trigger.ToString(), designType, allowDuplicates);
    }

    public TooltipUI InstantiateTooltipTrigger(string triggerName, TooltipDesigner.TooltipDesignType tooltipDesignType, bool allowDuplicates = false)
    {
        return InstantiateTooltip(triggerName, tooltipDesignType, allowDuplicates);
    }

    public TooltipUI InstantiateTooltipEquipment(CardState equipmentCardState)
    {
        return InstantiateTooltip(equipmentCardState.GetID());
    }

    public TooltipUI InstantiateTooltipStatusEffect(string statusId, StatusEffectManager statusEffectManager)
    {
        StatusEffectData statusEffectData = statusEffectManager.GetStatusEffectDataById(statusId);

        // When no content is found, null is returned before any tooltip state changes.
        if (!CardTooltipHelper.TryGetStatusEffectTooltipContent(statusId, statusEffectManager, out TooltipContent tooltipContent))
        {
            return null;
        }

        // A status effect id that resolves to no data disables secondary placement.
        return InstantiateTooltip(tooltipContent.tooltipId, tooltipContent.designType, false, statusEffectData?.GetAllowSecondaryTooltipPlacement() ?? false);
    }

    public virtual  void AddTooltipsCardUpgrade(CardState cardState, CardUpgradeState upgradeState, SaveManager saveManager)
    {
        // custom code can override
    }

    public virtual void AddTooltipsUpgradedCardTraits(CardUpgradeState upgrade)
    {
        // custom code can override
    }

    public void SetPosition(Vector3 position)
    {
        // Both containers move together; FitOnScreen then copies the primary's fitted position,
        // pivot and scale onto the secondary.
        tooltipsContainerRectTransform.position = position;
        secondaryTooltipsContainerRectTransform.position = position;
        FitOnScreen();
    }

    public void ShowNewTooltip(TooltipContent content)
    {
        // Clearing first queues the old UIs, and ShowTooltip dequeues them again for reuse;
        // EnableTooltips then releases whatever is left to the pool.
        ClearTooltipUIs();
        ShowTooltip(content, true);
        UpdateLayoutAndPosition();
        EnableTooltips();
    }

    public void ShowNewTooltips(List<TooltipContent> tooltips)
    {
        ClearTooltipUIs();
        // Every tooltip is added with relayout suppressed, and one layout pass follows; ids
        // repeated within the list are dropped.
        for (int i = 0, l = tooltips.Count; i < l; i++)
        {
            TooltipContent tooltip = tooltips[i];
            ShowTooltip(tooltip, true);
        }
        UpdateLayoutAndPosition();
        EnableTooltips();
    }

    public void ShowTooltip(TooltipContent tooltipContent, bool suppressRelayout = false, bool allowDuplicates = false)
    {
        string id = tooltipContent.tooltipId;
        if (string.IsNullOrEmpty(id))
        {
            // fall back to title, then body if no id is defined
            id = string.IsNullOrEmpty(tooltipContent.title) ? tooltipContent.body : tooltipContent.title;
        }
        InstantiateTooltip(id, tooltipContent.designType, allowDuplicates, tooltipContent.allowSecondaryPlacement, suppressRelayout)
        ?.Set(tooltipContent.title, tooltipContent.body, tooltipContent.icon, tooltipContent.iconPosition, tooltipContent.autoSizeTitle);

        tooltipsContainer.gameObject.SetActive(true);
        secondaryTooltipsContainer.gameObject.SetActive(false);
    }

    public bool HasTooltip(string tooltipID)
    {
        // Matches the exact recorded id only, without stripping "_CardText".
        return addedTooltipKeys?.Contains(tooltipID) ?? false;
    }

    public void ClearAndReleaseTooltipUIs()
    {
        ClearTooltipUIs();
        ReleaseTooltipUIs();
    }

    public virtual void ClearTooltipUIs()
    {
        foreach (var t in tooltipUIs)
        {
            // The UIs stay active under their current parent until they are released, so callers
            // should disable or hide the container.
            _tooltipUIsToRelease.Enqueue(t);
        }

        tooltipUIs.Clear();
        secondaryTooltipPrompt = null;
        addedTooltipKeys.Clear();
        ToggleShadow(false);

        // The coroutine runs on GlobalMonoBehavior, so it keeps running even while this container
        // is inactive.
        if (_releaseTooltipsCoroutine == null && _tooltipUIsToRelease.Count > 0)
        {
            _releaseTooltipsCoroutine = GlobalMonoBehavior.Inst.StartCoroutine(ReleaseTooltipUIsCoroutine());
        }
    }

    public void OverrideTooltipsFontSize(int titleSize, int bodySize)
    {
        foreach (var t in tooltipUIs)
        {
            t.SetTooltipFontSize(titleSize, bodySize);
        }
    }

    private void ReleaseTooltipUIs()
    {
        while (_tooltipUIsToRelease.Count > 0)
        {
            tooltipPool.Release(_tooltipUIsToRelease.Dequeue());
        }
    }

    private IEnumerator ReleaseTooltipUIsCoroutine()
    {
        // Waits one frame before releasing, then returns one UI per frame: five queued UIs are
        // released over the next five frames. Anything InstantiateTooltip dequeues in the meantime
        // shortens the loop.
        yield return null;
        while (_tooltipUIsToRelease.Count > 0)
        {
            tooltipPool.Release(_tooltipUIsToRelease.Dequeue());
            yield return null;
        }

        _releaseTooltipsCoroutine = null;
    }

    private void HandleHideAllTooltipsSignal()
    {
        DisableTooltips();
    }

    protected void UpdateLayoutDirection(int direction = 1)
    {
        layoutDirection = direction;
    }

    public void ForceUpdateLayoutAndPosition()
    {
        UpdateLayoutAndPosition();
    }

    protected virtual void UpdateLayoutAndPosition()
    {
        // The reset to defaultScale lets FitOnScreen's scale-down check, which needs localScale.x
        // to equal defaultScale, run again; without it a shrunk container would never be measured
        // again.
        tooltipsContainer.SetScale(defaultScale, defaultScale, float.NaN);
        secondaryTooltipsContainer.SetScale(defaultScale, defaultScale, float.NaN);
        UpdateLayout();
        FitOnScreen();
    }

    private void UpdateLayout()
    {
        // Ascending priority; List.Sort is not stable, so tooltips with equal priority may swap
        // places.
        tooltipUIs.Sort(delegate (TooltipUI tooltipA, TooltipUI tooltipB)
        {
            return tooltipA.GetTooltipSortingPriority().CompareTo(tooltipB.GetTooltipSortingPriority());
        });

        bool hasBossTooltip = false;
        int numTooltipsAllowingSecondaryPlacement = 0;

        foreach (TooltipUI tooltip in tooltipUIs)
        {
            if (tooltip.TooltipDesignType == TooltipDesigner.TooltipDesignType.BossTitle || tooltip.TooltipDesignType == TooltipDesigner.TooltipDesignType.Boss)
            {
                hasBossTooltip = true;
            }

            if (tooltip.allowSecondaryPlacement)
            {
                numTooltipsAllowingSecondaryPlacement++;
            }

            // Parking every tooltip in the secondary container and then reparenting them back one
            // by one makes each the last child, so the primary container's children follow the
            // sorted order.
            tooltip.transform.SetParent(secondaryTooltipsContainer);
        }

        foreach (TooltipUI tooltip in tooltipUIs)
        {
            if (tooltip != secondaryTooltipPrompt)
            {
                tooltip.transform.SetParent(tooltipsContainer);
            }
        }

        // Rebuilds immediately so the rect heights summed below reflect the new content.
        LayoutRebuilder.ForceRebuildLayoutImmediate(tooltipsContainerRectTransform);

        float containerHeight = 0;
        foreach (TooltipUI tooltipUI in tooltipUIs)
        {
            if (tooltipUI != secondaryTooltipPrompt)
            {
                containerHeight += tooltipUI.rectTransform.rect.height;
            }
        }

        hasSecondaryTooltips = false;

        // displace upgrade and then effect/trait tooltips to the secondary tooltips container, if threshold exceeded (and allowed)
        if (allowSecondaryTooltips && !hasBossTooltip && containerHeight > secondaryTooltipThreshold && numTooltipsAllowingSecondaryPlacement > 1)
        {
            foreach (TooltipUI tooltipUI in tooltipUIs)
            {
                // upgrade tooltips have priority, so if any of those are still available, they are moved first
                if (tooltipUI.allowSecondaryPlacement && tooltipUI.IsCardUpgradeTooltip)
                {
                    if (MoveTooltipToSecondaryContainer(tooltipUI, ref containerHeight))
                    {
                        break;
                    }
                }
            }

            if (containerHeight > secondaryTooltipThreshold)
            {
                foreach (TooltipUI tooltipUI in tooltipUIs)
                {
                    // then effect and trait tooltips are moved if necessary (which NEVER could be forcefully moved)
                    if (tooltipUI.allowSecondaryPlacement && !tooltipUI.IsCardUpgradeTooltip)
                    {
                        if (MoveTooltipToSecondaryContainer(tooltipUI, ref containerHeight))
                        {
                            break;
                        }
                    }
                }
            }

            if (hasSecondaryTooltips)
            {
                if (secondaryTooltipPrompt == null)
                {
                    string locKey = GetAdditionalTooltipLocalizedKey();
                    // Called without suppressRelayout, so this re-enters UpdateLayoutAndPosition
                    // before secondaryTooltipPrompt is assigned; the nested pass's own attempt
                    // returns null because the key is already recorded.
                    secondaryTooltipPrompt = InstantiateTooltip(locKey, TooltipDesigner.TooltipDesignType.Tip);
                    if (secondaryTooltipPrompt != null)
                    {
                        secondaryTooltipPrompt.InitCardExplicitTooltip(string.Empty, locKey);
                    }                    
                }
                else
                {
                    // An existing prompt was parked in the secondary container by the first loop,
                    // and this moves it back to the end of the primary list.
                    secondaryTooltipPrompt.transform.SetParent(tooltipsContainer);
                }
            }
        }

        float tooltipWidth = 0;
        foreach (TooltipUI tooltipUI in tooltipUIs)
        {
            tooltipUI.transform.SetLocalPosition(horizontalPadding * layoutDirection);
            // Both containers get the widest tooltip's width, so they line up when swapped.
            tooltipWidth = Mathf.Max(tooltipWidth, tooltipUI.width);
        }

        tooltipsContainerRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tooltipWidth);
        secondaryTooltipsContainerRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, tooltipWidth);

        LayoutRebuilder.ForceRebuildLayoutImmediate(tooltipsContainerRectTransform);
        LayoutRebuilder.ForceRebuildLayoutImmediate(secondaryTooltipsContainerRectTransform);
    }

    private bool MoveTooltipToSecondaryContainer(TooltipUI tooltip, ref float containerHeight)
    {
        hasSecondaryTooltips = true;
        // Only tooltips still in the primary container reduce the height; the flag is set even
        // when nothing moves.
        if (tooltip.transform.parent == tooltipsContainer)
        {
            containerHeight -= tooltip.rectTransform.rect.height;
            tooltip.transform.SetParent(secondaryTooltipsContainer, false);
            // Returns true only when this move brings the height to or below the threshold, which
            // ends the caller's loop.
            if (containerHeight <= secondaryTooltipThreshold)
            {
                return true;
            }
        }
        return false;
    }

    private string GetAdditionalTooltipLocalizedKey()
    {
        string locKey;

        // The gamepad prompt is chosen only when the input manager is known and in gamepad mode;
        // otherwise the default prompt is used.
        if (_inputManager != null && _inputManager.currentInputDeviceMode == InputDeviceType.Gamepad)
        {
            locKey = additionalTooltipsGamepadKey;
        }
        else
        {
            locKey = additionalTooltipsKey;
        }
        
        locKey = locKey.GetLocKeyForPlatform();
        return locKey;
    }

    private float GetMaxContainerHeight()
    {
        Camera mainCamera = Camera.main;

        // Both points sit at the near clip plane, so the difference in y is the screen height,
        // mapped through the root canvas camera when one exists.
        Vector3 topScreenCorner = new Vector3(0, Screen.height, mainCamera.nearClipPlane);
        Vector3 bottomScreenCorner = new Vector3(0, 0, mainCamera.nearClipPlane);

        if (canvas.rootCanvas.worldCamera != null)
        {
            topScreenCorner = canvas.rootCanvas.worldCamera.WorldToScreenPoint(mainCamera.ScreenToWorldPoint(topScreenCorner));
            bottomScreenCorner = canvas.rootCanvas.worldCamera.WorldToScreenPoint(mainCamera.ScreenToWorldPoint(bottomScreenCorner));
        }

        return (topScreenCorner - bottomScreenCorner).y;
    }

    private void FitOnScreen()
    {
        FitElementOnScreen(tooltipsContainerRectTransform, tooltipsContainer);
        if (secondaryTooltipsContainerRectTransform != null)
        {
            // The secondary container is not fitted itself; it copies the primary's result so both
            // appear in the same place.
            secondaryTooltipsContainerRectTransform.localScale = tooltipsContainerRectTransform.localScale;
            secondaryTooltipsContainerRectTransform.position = tooltipsContainerRectTransform.position;
            secondaryTooltipsContainerRectTransform.pivot = tooltipsContainerRectTransform.pivot;
        }

        void FitElementOnScreen(RectTransform rectTransformToFit, Transform tooltipContainerToFit)
        {
            Vector3[] corners = new Vector3[4];
            rectTransformToFit.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so indices 0
            // and 2 give a positive containerHeight below.
            Vector3 topLeft = corners[0];
            Vector3 bottomRight = corners[2];

            Camera cam = canvas?.worldCamera;
            // Without a camera, the world corners are used directly as screen coordinates.
            if (cam)
            {
                topLeft = cam.WorldToScreenPoint(topLeft);
                bottomRight = cam.WorldToScreenPoint(bottomRight);
            }

            float screenHeight = Screen.height;
            screenHeight -= GetTopOffset();
            float containerHeight = bottomRight.y - topLeft.y;

            // Scaling runs only while the scale still equals defaultScale. Example: with 1000
            // usable pixels and a 1250-pixel container, the scale becomes 0.8 (or MinimumScale if
            // that is larger). The recursive call then measures again and only shifts.
            if (!disableScaleToFit && tooltipContainerToFit.localScale.x == defaultScale && containerHeight > screenHeight)
            {
                float newScale = Mathf.Max(screenHeight / containerHeight, tooltipDesigner.MinimumScale);
                tooltipContainerToFit.SetScale(newScale, newScale, float.NaN); // just scale on X and Y, maxing out at the maximum scale
                FitElementOnScreen(rectTransformToFit, tooltipContainerToFit);
                return;
            }

            Vector3 correction = new Vector3(
                GetCorrection(topLeft.x, bottomRight.x, Screen.width),
                GetCorrection(topLeft.y, bottomRight.y, screenHeight)
            );

            if (cam)
            {
                // we have to convert to a screen position in order to adjust the tooltips to fit on screen,
                // then convert back to a world position if we're a UI Camera style canvas since they don't play well with GameObjectUtil
                Vector3 screenPosition = cam.WorldToScreenPoint(rectTransformToFit.position);
                screenPosition += correction;
                rectTransformToFit.position = cam.ScreenToWorldPoint(screenPosition);
            }
            else
            {
                GameObjectUtil.AdjustPosition(rectTransformToFit, correction.x, correction.y);
            }
        }
    }

    protected virtual float GetTopOffset()
    {
        // The HUD height is subtracted only for containers placed under the HUD.
        if (_screenManager != null && _screenManager.IsObjectUnderHud(gameObject))
        {
            if (_screenManager.GetScreen(ScreenName.Hud) is Hud hud)
            {
               return hud.GetHudScreenHeight();
            }
        }

        return 0f;
    }

    private static float GetCorrection(float min, float max, float limit)
    {
        // When max is over the limit, the shift is back inside: min 10, max 1100, limit 1080 gives
        // -20. When min is negative, the shift is up by -min but never past the limit: min -30,
        // max 500, limit 1080 gives 30. If both edges overflow, the max edge wins.
        if(max > limit)
        {
            return limit - max;
        }
        else if(min < 0)
        {
            return Mathf.Min(-min, limit - max);
        }
        return 0;
    }

    protected virtual void OnLanguageChanged()
    {
        // A language change hides the tooltips instead of localizing them again.
        DisableTooltips();
    }

    protected void ToggleShadow(bool show)
    {
        shadow.OrNull()?.SetActive(show);
    }

    public virtual void NewProviderAvailable(IProvider newProvider)
    {
        // Each call fills only the field whose type matches the new provider.
        DepInjector.MapProvider(newProvider, ref _saveManager);
        DepInjector.MapProvider(newProvider, ref _screenManager);
        DepInjector.MapProvider(newProvider, ref _inputManager);
    }

    private void ToggleSecondaryTooltips(bool isShown)
    {
        // The secondary view is refused when nothing was moved there or when secondary tooltips
        // are disabled; exactly one of the two containers ends up active.
        if ((isShown && !hasSecondaryTooltips) || !allowSecondaryTooltips)
        {
            isShown = false;
        }

        if (secondaryTooltipsContainer.gameObject.activeSelf != isShown)
        {
            secondaryTooltipsContainer.gameObject.SetActive(isShown);
        }

        if (tooltipsContainer.gameObject.activeSelf != !isShown)
        {
            tooltipsContainer.gameObject.SetActive(!isShown);
        }

        // The fit is deferred because the newly activated container has not been laid out yet.
        DoDelayedFitOnScreen();
    }

    private void DoDelayedFitOnScreen()
    {
        KillDelayedTooltipCoroutine();
        // Any pending fit is stopped first, so only the latest toggle gets measured.
        delayedFitOnScreenCoroutine = GlobalMonoBehavior.Inst.StartCoroutine(DelayedFitOnScreen());
    }

    private void KillDelayedTooltipCoroutine()
    {
        if (delayedFitOnScreenCoroutine != null)
        {
            GlobalMonoBehavior.Inst.StopCoroutine(delayedFitOnScreenCoroutine);
            delayedFitOnScreenCoroutine = null;
        }
    }

    private IEnumerator DelayedFitOnScreen()
    {
        yield return new WaitForEndOfFrame();
        // Measuring waits until two end-of-frame points have passed after activation.
        yield return new WaitForEndOfFrame();

        FitOnScreen();
    }

    /// <summary>
    /// no-op, here so the usings don't have to be changed in subclasses
    /// <br>
    /// didn't want to use the where constraint since that would break overrides in subclasses
    /// some of those subclasses do get dispose correctly so they can't all be changed easily 
    /// to implement the new version of IClient
    /// </br>
    /// </summary>
    public virtual void ProviderRemoved(IProvider removeProvider)
    {
        
    }

    /// <summary>
    /// no-op, here so the usings don't have to be changed in subclasses
    /// <br>
    /// didn't want to use the where constraint since that would break overrides in subclasses
    /// some of those subclasses do get dispose correctly so they can't all be changed easily 
    /// to implement the new version of IClient
    /// </br>
    /// </summary>
    public void NewProviderFullyInstalled(IProvider newProvider)
    {
        
    }
}
