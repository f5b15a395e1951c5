/*
 * Shows control hints for an up/down pair of actions. When both mappings resolve to the same
 * sprite and action name, a single shared hint with arrows is shown; otherwise separate up and
 * down hints are shown. In non-navigation input modes with a mouse mapping set, the shared hint
 * shows that mapping instead. RefreshMappings decides whether the mappings match, and
 * RefreshVisible turns that and the enabled directions into active hints, arrow visibility and the
 * root's state. Input-mode changes and, once a ScreenManager is provided, screen changes trigger
 * these refreshes, with everything hidden on the Deck and RunOpening screens.
 */
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class BidirectionalButtonHint : MonoBehaviour, IClient
{
    [SerializeField]
    private InputManager.Controls upMapping;

    [SerializeField]
    private InputManager.Controls downMapping;

    [SerializeField]
    private InputManager.Controls mouseMapping;

    [Space]
    [SerializeField]
    private GameObject contentRoot;

    [SerializeField]
    private Image upArrow;

    [SerializeField]
    private Image downArrow;

    [Space]
    [SerializeField]
    private GameUIControlMapping sharedHint;

    [SerializeField]
    private GameUIControlMapping individualUpHint;

    [SerializeField]
    private GameUIControlMapping individualDownHint;

    private bool showingSharedHint;

    private bool showingIndividualHints;

    /// <summary>
    /// Starts false, so until RefreshMappings runs in Start, RefreshVisible treats the two mappings
    /// as different.
    /// </summary>
    private bool mappingsMatch;

    private bool upEnabled = true;

    private bool downEnabled = true;

    private ScreenManager screenManager;

    private void Awake()
    {
        // Each hint gets its mapping before any refresh; RefreshVisible later switches the shared
        // hint between upMapping and mouseMapping.
        GameObjectUtil.OrNull(sharedHint)?.SetDefaultMapping(upMapping);
        GameObjectUtil.OrNull(individualUpHint)?.SetDefaultMapping(upMapping);
        GameObjectUtil.OrNull(individualDownHint)?.SetDefaultMapping(downMapping);
    }

    private void Start()
    {
        // Screen-change listening is attached in NewProviderAvailable once a ScreenManager is
        // mapped, not here.
        DepInjector.AddClient(this);
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
        RefreshMappings();
    }

    private void OnDestroy()
    {
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
        // Null-conditional because a ScreenManager may never have been provided.
        screenManager?.screenChangedSignal.RemoveListener(HandleScreenChanged);
        DepInjector.Remove(this);
    }

    /// <summary>
    /// Returns whether any hint ended up shown after the change.
    /// </summary>
    public bool EnableDirections(bool upEnabled, bool downEnabled)
    {
        this.upEnabled = upEnabled;
        this.downEnabled = downEnabled;
        return RefreshVisible();
    }

    protected void OnInputModeChanged(InputDeviceType deviceID, InputDeviceType previousdeviceID)
    {
        RefreshMappings();
    }

    public void RefreshMappings()
    {
        // In non-navigation modes a nonzero mouseMapping forces the shared hint, so the mappings
        // count as matching without being compared.
        if (!InputManager.Inst.currentInputModeUsesNavigation && mouseMapping != 0)
        {
            mappingsMatch = true;
        }
        else
        {
            InputManager.Inst.GetSpriteAndLabelForMapping(upMapping, out var upSprite, out var _, out var upActionName);
            InputManager.Inst.GetSpriteAndLabelForMapping(downMapping, out var downSprite, out var _, out var downActionName);
            // A match needs both the same sprite and the same action name; the discarded middle
            // outputs are not compared.
            mappingsMatch = upSprite == downSprite && upActionName == downActionName;
        }
        RefreshVisible();
    }

    private bool RefreshVisible()
    {
        bool flag = upEnabled || downEnabled;
        // Example: up enabled, down disabled, mappings matching gives the shared hint with only
        // the up arrow; mappings differing gives only the individual up hint and both arrows off.
        if (!InputManager.Inst.currentInputModeUsesNavigation && mouseMapping != 0)
        {
            showingSharedHint = true;
            GameObjectUtil.OrNull(sharedHint)?.SetDefaultMapping(mouseMapping);
            GameObjectUtil.OrNull(sharedHint)?.SetActive(active: true);
        }
        else
        {
            GameObjectUtil.OrNull(sharedHint)?.SetDefaultMapping(upMapping);
            // The shared hint's SetActive result becomes showingSharedHint; with no shared hint
            // assigned this is false.
            showingSharedHint = GameObjectUtil.OrNull(sharedHint)?.SetActive(mappingsMatch && flag) ?? false;
        }
        showingIndividualHints = false;
        if (individualUpHint)
        {
            showingIndividualHints |= individualUpHint.SetActive(!mappingsMatch && upEnabled);
        }
        if (individualDownHint)
        {
            showingIndividualHints |= individualDownHint.SetActive(!mappingsMatch && downEnabled);
        }
        bool anyHintShown = showingSharedHint || showingIndividualHints;
        // The root is hidden when no hint is shown.
        GameObjectUtil.OrNull(contentRoot)?.SetActive(anyHintShown);
        if (upArrow)
        {
            upArrow.enabled = showingSharedHint && upEnabled;
        }
        if (downArrow)
        {
            downArrow.enabled = showingSharedHint && downEnabled;
        }
        return anyHintShown;
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        if (DepInjector.MapProvider(newProvider, ref screenManager))
        {
            screenManager.screenChangedSignal.AddListener(HandleScreenChanged);
        }
    }

    private void HandleScreenChanged()
    {
        // Only the root is hidden here; on any other screen RefreshVisible restores it.
        if (screenManager.GetScreenActive(ScreenName.Deck) || screenManager.GetScreenActive(ScreenName.RunOpening))
        {
            GameObjectUtil.OrNull(contentRoot)?.SetActive(value: false);
        }
        else
        {
            RefreshVisible();
        }
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
        // The listener is removed through the removed provider itself, cast to ScreenManager.
        if (DepInjector.UnmapProvider(removeProvider, ref screenManager))
        {
            (removeProvider as ScreenManager).screenChangedSignal.RemoveListener(HandleScreenChanged);
        }
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }
}
