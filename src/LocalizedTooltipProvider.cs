/*
 * Builds one tooltip from localized title and body keys. When the input mode does not use
 * navigation, the title also shows the display name of the key bound to this element's click
 * control. That control is looked up once in Start from an IGameUIComponent, and the tooltip is
 * rebuilt on each control-mapping, input-mode or language signal. Callers can override the title
 * or body text, or attach one extra tooltip that survives every rebuild.
 */
using UnityEngine;
using LansaLix;

public class LocalizedTooltipProvider : TooltipProviderComponent
{
    [SerializeField] private TooltipDesigner.TooltipDesignType style;
    [SerializeField][LocalizedTextKeyAttribute(false, true)] private string tooltipTitleKey;
    [SerializeField][LocalizedTextKeyAttribute(false, true)] private string tooltipBodyKey;
    private string titleOverrideText = string.Empty;
    private string bodyOverrideText = string.Empty;

    private InputManager.Controls _mappingID;
    private string _keyMappedToControl;
    /// <summary>
    /// Until AddTooltip is called this holds the default struct, whose null fields make IsEmpty
    /// true, so RefreshTooltip adds nothing extra.
    /// </summary>
    private TooltipContent additionalTooltip;
    private bool additionalTooltipDisplayFirst;
    private bool hasTitleOverrideText = false;
    private bool hasBodyOverrideText = false;

    void Start()
    {
        _mappingID = FindMappingID();
        _keyMappedToControl = FindKeyMappedToControl(_mappingID);
        RefreshTooltip();

        CoreSignals.ControlMappingChanged.AddListener(OnControlMappingChanged);
        CoreSignals.InputModeChanged.AddListener(OnInputModeChanged);
        CoreSignals.LanguageChanged.AddListener(OnLanguageChanged);
    }

    void OnDestroy()
    {
        CoreSignals.ControlMappingChanged.RemoveListener(OnControlMappingChanged);
        CoreSignals.InputModeChanged.RemoveListener(OnInputModeChanged);
        CoreSignals.LanguageChanged.RemoveListener(OnLanguageChanged);
    }

    private TooltipContent CreateTooltipContent()
    {
        var titleKey = tooltipTitleKey.GetLocKeyForPlatform();
        var bodyKey = tooltipBodyKey.GetLocKeyForPlatform();

        // An enabled override replaces the whole title, key-mapping suffix included, even when the
        // override text is empty.
        var title = hasTitleOverrideText ? titleOverrideText : FormatTitleAndKeyMapping(titleKey.Localize(), GetKeyMappingText());
        var body = hasBodyOverrideText ? bodyOverrideText : bodyKey.Localize();

        return new TooltipContent(title, body, style);
    }

    private string FormatTitleAndKeyMapping(string title, string keyMapping)
    {
        // The bare title is returned under navigation input or when no key name was found;
        // otherwise the localized format string receives the title as argument 0 and the key name
        // as argument 1.
        if (InputManager.Inst.currentInputModeUsesNavigation || string.IsNullOrEmpty(keyMapping))
        {
            return title;
        }

        return string.Format(("TooltipFormat_TitleAndKeyMapping").Localize(), title, keyMapping);
    }

    private InputManager.Controls FindMappingID()
    {
        // This GameObject and its children are searched before its parents; returning NONE means
        // no key text is ever added.
        var gameUIComponent = GetComponentInChildren<IGameUIComponent>();
        if (gameUIComponent == null)
        {
            gameUIComponent = GetComponentInParent<IGameUIComponent>();
        }

        if (gameUIComponent == null)
        {
            return InputManager.Controls.NONE;
        }

        return gameUIComponent.GetOnClickedMappingID();
    }

    private string GetKeyMappingText()
    {
        // _keyMappedToControl can be null when no control or bound key was found; a null KeyDef
        // yields empty text, and FormatTitleAndKeyMapping then shows only the title.
        UserKeyMappingHelper.KeyDef keyDef = InputManager.Inst.GetUserKeyMappingHelper().GetKeyDef(_keyMappedToControl);
        if (keyDef == null)
        {
            return string.Empty;
        }

        return keyDef.GetDisplayName();
    }

    private static string FindKeyMappedToControl(InputManager.Controls mappingID)
    {
        if (mappingID == InputManager.Controls.NONE)
        {
            return null;
        }

        var currentMappedKeys = InputManager.Inst.GetUserKeyMappingHelper().GetKeysMappedToControl(mappingID);
        if (currentMappedKeys.Count == 0)
        {
            return null;
        }

        // When several keys are bound to the control, only the first one's name is used.
        return currentMappedKeys[0].name;
    }

    private void OnControlMappingChanged()
    {
        string newMappingKey = FindKeyMappedToControl(_mappingID);
        // _mappingID is fixed after Start, so only the bound key is re-read, and the tooltip is
        // rebuilt only when that key changed.
        if (newMappingKey != _keyMappedToControl)
        {
            _keyMappedToControl = newMappingKey;
            RefreshTooltip();
        }
    }

    private void OnInputModeChanged(InputDeviceType newDeviceId, InputDeviceType previousDeviceId)
    {
        RefreshTooltip();
    }

    private void OnLanguageChanged()
    {
        RefreshTooltip();
    }

    public void RefreshTooltip()
    {
        ClearTooltips();
        // The base method is called directly because this class's override would overwrite
        // additionalTooltip and call RefreshTooltip again.
        base.AddTooltip(CreateTooltipContent());
        if (!additionalTooltip.IsEmpty())
        {
            base.AddTooltip(additionalTooltip, additionalTooltipDisplayFirst);
        }
    }

    /// <summary>
    /// This replaces rather than appends: a second call discards the previous extra tooltip, and
    /// passing an empty TooltipContent removes it at the next rebuild.
    /// </summary>
    public override void AddTooltip(TooltipContent tooltip, bool displayFirst = false)
    {
        additionalTooltip = tooltip;
        additionalTooltipDisplayFirst = displayFirst;
        
        RefreshTooltip();
    }

    /// <summary>
    /// Passing enable as false restores the localized title; the stored text is kept but ignored.
    /// </summary>
    public void SetTitleOverrideText(bool enable, string text)
    {
        hasTitleOverrideText = enable;
        titleOverrideText = text;
        RefreshTooltip();
    }

    public void SetBodyOverrideText(bool enable, string text)
    {
        hasBodyOverrideText = enable;
        bodyOverrideText = text;
        RefreshTooltip();
    }
}
