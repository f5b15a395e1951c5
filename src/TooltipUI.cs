/*
 * Fills a tooltip prefab with a title, a body, optional icons and styling for many kinds of game
 * elements: card traits, triggers, upgrades, status effects, room modifiers, equipment and
 * healers. The static Get...Content methods build a TooltipContent value (title, body and design
 * type) without touching the UI, and the matching Init... methods pass that text to Set. Set
 * strips formatting, replaces the relative-size marker and shows or hides each text and icon
 * object depending on whether it has content. SetDesignData stores the relative size that Set puts
 * in place of the marker, so it needs to run before Set for that size to apply. The one instance
 * StringBuilder is shared by the instance methods and cleared before each use.
 */
using System;
using System.Text;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class TooltipUI : MonoBehaviour {
    /// <summary>
    /// Chooses which Image receives the icon in the icon overload of Set; None shows no icon even
    /// when a sprite is passed.
    /// </summary>
    public enum IconPosition {
        None,
        Title,
        Content,
    }

    /// <summary>
    /// Normal puts the status name in the title with its icon; Inline folds the name into the body
    /// and leaves the title null, so Set hides the title object.
    /// </summary>
    public enum TitleStyle
    {
        Normal,
        Inline
    }

    /// <summary>
    /// Swapped in for the design's own background sprite only when the player picked a non-default
    /// accessibility color for this design type; see SetDesignData.
    /// </summary>
    [SerializeField]
    private Sprite recolorableBackgroundSprite;

    [SerializeField]
    private Image titleIcon;

    [SerializeField]
    private Image contentIcon;

    [SerializeField]
    private TextMeshProUGUI titleText;

    [SerializeField]
    [AssertNotNull]
    private TextMeshProUGUI bodyText;

    [SerializeField]
    private Image tooltipBackground;

    [SerializeField]
    private LayoutGroup contentLayout;

    /// <summary>
    /// Looks up the RectTransform on first access and caches it in the backing field, so later
    /// reads skip GetComponent.
    /// </summary>
    public RectTransform rectTransform {
        get {
            return _rectTransform ?? (_rectTransform = GetComponent<RectTransform>());
        }
    }
    private RectTransform _rectTransform;

    /// <summary>
    /// Only stored by SetWidth; nothing in this class applies it to the layout.
    /// </summary>
    public float width { get; private set; }

    /// <summary>
    /// Set by SetDesignData and written into body text in place of the size marker. It stays 0
    /// until SetDesignData has run, so a marker replaced before then becomes "&lt;size=0%&gt;".
    /// </summary>
    public uint additionalTextRelativeSize { get; private set; }

    public bool allowSecondaryPlacement { get; private set; }

    /// <summary>
    /// True only after InitCardUpgrade; every other Init method that sets it sets it to false.
    /// </summary>
    public bool IsCardUpgradeTooltip { get; private set; }

    /// <summary>
    /// Copied from the design data in SetDesignData and read by GetTooltipSortingPriority.
    /// </summary>
    public TooltipDesigner.TooltipDesignType TooltipDesignType { get; private set; }

    /// <summary>
    /// Placeholder written inside &lt;size={0}%&gt; tags by the trigger content builders. Set
    /// replaces it with the same literal text, so the two strings have to stay identical.
    /// </summary>
    private const string ADDITIONAL_TEXT_SIZE_MARKER = "ADDITIONAL_TEXT_SIZE";

    /// <summary>
    /// Localization key of the hint that InitCardUpgrade adds for healing upgrades on cards with
    /// the stronger-magic-power trait, used only when the key has a translation.
    /// </summary>
    private const string ATTUNED_MAGIC_POWER_HINT_KEY = "TooltipHint_AttunedMagicPower";

    /// <summary>
    /// Maps the current design type to a fixed rank from 0 (BossTitle) up to 13 (Tip). The three
    /// Lore types share rank 12, and any type without its own case falls to 14. For example, a
    /// Keyword tooltip returns 7 and a Negative one returns 10.
    /// </summary>
    public int GetTooltipSortingPriority() {
        TooltipDesigner.TooltipDesignType tooltipDesignType = TooltipDesignType;
        switch (tooltipDesignType) {
            case TooltipDesigner.TooltipDesignType.BossTitle:
                return 0;

            case TooltipDesigner.TooltipDesignType.Title:
                return 1;

            case TooltipDesigner.TooltipDesignType.RelicTitle:
                return 2;

            case TooltipDesigner.TooltipDesignType.Equipment:
                return 3;

            case TooltipDesigner.TooltipDesignType.Ability:
                return 4;

            case TooltipDesigner.TooltipDesignType.Trigger:
                return 5;

            case TooltipDesigner.TooltipDesignType.StateModifier:
                return 6;

            case TooltipDesigner.TooltipDesignType.Keyword:
                return 7;

            case TooltipDesigner.TooltipDesignType.Persistent:
                return 8;

            case TooltipDesigner.TooltipDesignType.Positive:
                return 9;

            case TooltipDesigner.TooltipDesignType.Negative:
                return 10;

            case TooltipDesigner.TooltipDesignType.Default:
                return 11;

            case TooltipDesigner.TooltipDesignType.LoreHerzal:
            case TooltipDesigner.TooltipDesignType.LoreMalicka:
            case TooltipDesigner.TooltipDesignType.LoreHeph:
                return 12;

            case TooltipDesigner.TooltipDesignType.Tip:
                return 13;

            default:
                return 14;
        }
    }

    /// <summary>
    /// Logs an assertion for each of the four serialized references that Set and SetDesignData
    /// dereference without null checks.
    /// </summary>
    private void Start() {
        Log.Assert(titleIcon != null, LogGroups.UI, "Tooltip title icon object must be set.", LogOptions.None);
        Log.Assert(titleText != null, LogGroups.UI, "Tooltip title text object must be set.", LogOptions.None);
        Log.Assert(bodyText != null, LogGroups.UI, "Tooltip body text object must be set.", LogOptions.None);
        Log.Assert(tooltipBackground != null, LogGroups.UI, "Tooltip background object must be set.", LogOptions.None);
    }

    /// <summary>
    /// Base setter used by every Init method. It hides both icons first, so a later icon overload
    /// can turn on just the one it needs. Title and body objects are shown only when their string
    /// is non-empty, so passing null or "" hides that element.
    /// </summary>
    public void Set(string title, string body, bool autosizeTitle = false)
    {
        // Only the title has bold removed here; callers that want a body without bold, such as
        // InitCardTrait, strip it before calling.
        title = CardTextHelper.RemoveBold(title);
        body = CardTextHelper.ScrubUpgradeHighlights(body);
        this.titleIcon.gameObject.SetActive(false);
        this.contentIcon.gameObject.SetActive(false);
        this.titleText.enableAutoSizing = autosizeTitle;
        TextMeshProHelper.SetTextSafe(this.titleText, title);
        this.titleText.gameObject.SetActive(!string.IsNullOrEmpty(title));
        if (!string.IsNullOrEmpty(body))
        {
            // Puts the current additionalTextRelativeSize in place of the marker. With a relative
            // size of 75, "<size=ADDITIONAL_TEXT_SIZE%>" becomes "<size=75%>". The guard skips
            // Replace on a null body.
            body = body.Replace("ADDITIONAL_TEXT_SIZE", additionalTextRelativeSize.ToString());
            TextMeshProHelper.SetTextSafe(this.bodyText, body);
        }
        this.bodyText.gameObject.SetActive(!string.IsNullOrEmpty(body));
        // Runs after the title text and active state are set, and is given the already scrubbed
        // title.
        ArabicTooltipLayout.Apply(this.titleText, title);
    }

    /// <summary>
    /// Sets the text through the base overload, then shows at most one icon. A null icon, or
    /// IconPosition.None, leaves both icons hidden by that base call.
    /// </summary>
    public void Set(string title, string body, Sprite icon, IconPosition iconPosition = IconPosition.Content, bool autosizeTitle = false)
    {
        Set(title, body, autosizeTitle);
        if (icon != null)
        {
            if (iconPosition != TooltipUI.IconPosition.Title)
            {
                if (iconPosition == TooltipUI.IconPosition.Content)
                {
                    this.contentIcon.sprite = icon;
                    this.contentIcon.gameObject.SetActive(true);
                }
            }
            else
            {
                this.titleIcon.sprite = icon;
                this.titleIcon.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Takes the title and body from the trait state and falls back to localization keys built from
    /// the trait's runtime class name when either is empty. The body fallback is localized with the
    /// trait's card data so its values fill the text.
    /// </summary>
    public void InitCardTrait(CardTraitState cardTraitState)
    {
        IsCardUpgradeTooltip = false;
        string title = cardTraitState.GetCardTooltipTitle();
        if (string.IsNullOrEmpty(title))
        {
            title = CardTraitData.GetTraitCardTextLocalizationKey(cardTraitState.GetType().Name).Localize();
        }
        string body = cardTraitState.GetCardTooltipText();
        if (string.IsNullOrEmpty(body))
        {
            body = CardTraitData.GetTraitTooltipTextLocalizationKey(cardTraitState.GetType().Name).Localize(
                new CardEffectLocalizationContext(cardTraitState.GetCardTraitData()));
        }
        // Removes bold from both strings. Set removes it from the title again, but only here is
        // bold removed from the body.
        if (!string.IsNullOrEmpty(title))
        {
            title = CardTextHelper.RemoveBold(title);
        }
        if (!string.IsNullOrEmpty(body))
        {
            body = CardTextHelper.RemoveBold(body);
        }
        Set(title, body);
    }

    /// <summary>
    /// Passes the shared instance builder to the static builder, which clears it before and after
    /// use, so nothing from an earlier call leaks into the body.
    /// </summary>
    public void InitCardTrigger(CardTriggerEffectState trigger, bool includeTriggerEffects)
    {
        IsCardUpgradeTooltip = false;
        var tooltipContent = GetCardTriggerTooltipContent(trigger, includeTriggerEffects, stringBuilder);
        Set(tooltipContent.title, tooltipContent.body);
    }

    /// <summary>
    /// Builds trigger tooltip text without touching any UI, so it can be called without a TooltipUI
    /// instance. When no builder is given it allocates one. The design type is always Trigger, and
    /// the trigger's name string is passed as context data.
    /// </summary>
    public static TooltipContent GetCardTriggerTooltipContent(CardTriggerEffectState trigger, bool includeTriggerEffects, StringBuilder stringBuilder = null) {
        stringBuilder = stringBuilder ?? new StringBuilder();
        stringBuilder.Clear();

        var triggerType = trigger.GetTrigger();

        string title;
        triggerType.GetLocalizedName(out title);

        string tooltips;
        triggerType.GetLocalizedTooltipText(out tooltips);
        
        // Only triggers that have a matching character trigger get the sprite-tag icon in front of
        // the title; the rest keep the plain localized name.
        if(triggerType.HasAssociatedCharacterTrigger())
            title = FormatTitleWithIcon(title, StatusEffectManager.Instance.GetTMPSpriteTag(triggerType));

        var tooltipContent = new TooltipContent(
                title, // Title
                null, // Body - Will be filled in below
                TooltipDesigner.TooltipDesignType.Trigger, // TooltipDesignType
                trigger.GetTrigger().ToString(), // AdditionalContextlDataForProperDesignType
                false,
                false
                );
        // With effects included, the trigger's own tooltip becomes a small italic line whose size
        // is still the marker, so Set later turns it into the design's relative size. The card's
        // description follows on a new line only when its key has a translation. Without effects
        // the body is just the plain tooltip text.
        if (includeTriggerEffects) {
            stringBuilder.AppendFormat("<size={0}%><i>{1}</i></size>", ADDITIONAL_TEXT_SIZE_MARKER, tooltips);
            string additionalDescriptionKey = trigger.GetDescriptionKey();
            //  Include the description if there is a valid translation
            if (additionalDescriptionKey.HasTranslation()) {
                stringBuilder.Append(Environment.NewLine);
                stringBuilder.Append(additionalDescriptionKey.Localize(
                    new CardEffectLocalizationContext(trigger)));
            }
        } else {
            stringBuilder.Append(tooltips);
        }
        tooltipContent.body = stringBuilder.ToString();
        // Cleared again so a shared builder passed in by the caller holds no leftover text.
        stringBuilder.Clear();
        return tooltipContent;
    }

    /// <summary>
    /// Sets IsCardUpgradeTooltip before the null check, so a null upgrade changes only that flag
    /// and leaves the displayed text as it was.
    /// </summary>
    public void InitCardUpgrade(CardUpgradeState upgrade, CardState cardState, SaveManager saveManager)
    {
        IsCardUpgradeTooltip = true;
        if (upgrade != null)
        {
            stringBuilder.Clear();
            // The body stays empty unless the description key has a translation and the upgrade
            // data is found by id. An empty body makes Set hide the body object, while the title
            // and icon are still shown.
            if (upgrade.GetUpgradeDescriptionKey().HasTranslation())
            {
                string upgradeId = upgrade.GetCardUpgradeDataId();
                CardUpgradeData cardUpgradeData = saveManager.GetAllGameData().FindCardUpgradeData(upgradeId);
                if (cardUpgradeData != null)
                {
                    CardEffectLocalizationContext locContext = new CardEffectLocalizationContext(cardUpgradeData, null, cardState);
                    // AppendLine ends each line with a newline, so the body carries a trailing
                    // line break.
                    stringBuilder.AppendLine(upgrade.GetUpgradeDescriptionKey().Localize(locContext));
                    // The hint is added only when all three hold: the upgrade adds healing, the
                    // card has CardTraitStrongerMagicPower, and the hint key is translated.
                    if(upgrade.GetAdditionalHeal() > 0 
                       && cardState.HasTrait(typeof(CardTraitStrongerMagicPower))
                       && ATTUNED_MAGIC_POWER_HINT_KEY.HasTranslation())
                        stringBuilder.AppendLine(ATTUNED_MAGIC_POWER_HINT_KEY.Localize());
                }
            }            
            Set(upgrade.GetUpgradeTitle(), stringBuilder.ToString(), upgrade.GetUpgradeIcon());
        }
    }

    /// <summary>
    /// Appends the localized text, used as a format string with the value as {0}, only when the
    /// value is non-zero, the builder exists and the key is translated. The return value tells
    /// whether anything was appended.
    /// </summary>
    private bool TryAddUpgradeText(StringBuilder builder, string textKey, int value)
    {
        if (value != 0 && builder != null && textKey.HasTranslation())
        {
            builder.AppendFormat(textKey.Localize(), value);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same as the overload below with no body-append callback.
    /// </summary>
    public void InitStatusEffect(string statusId, StatusEffectManager statusEffectManager, TitleStyle style = TitleStyle.Normal)
    {
        InitStatusEffect(statusId, statusEffectManager, null, style);
    }

    public void InitStatusEffect(string statusId, StatusEffectManager statusEffectManager, Func<string, string> appendToBodyFn, TitleStyle style = TitleStyle.Normal)
    {
        IsCardUpgradeTooltip = false;

        GetStatusEffectTooltipContents(statusId, statusEffectManager, appendToBodyFn, out var title, out var body, style);
        Set(title, body);
    }

    /// <summary>
    /// Uses the status effect's body but replaces its title with the ability card's localized name,
    /// still prefixed by the status icon. This also drops the Inline case's null title.
    /// </summary>
    public void InitUnitAbilityFromStatus(string statusId, CardData abilityCardData, StatusEffectManager statusEffectManager, Func<string, string> appendToBodyFn, TitleStyle style = TitleStyle.Normal)
    {
        IsCardUpgradeTooltip = false;

        GetStatusEffectTooltipContents(statusId, statusEffectManager, appendToBodyFn, out var title, out var body, style);

        //  Set the title using the card's name rather than the status name.
        title = FormatTitleWithIcon(abilityCardData.GetNameKey().Localize(), statusEffectManager.GetTMPSpriteTag(statusId));
        
        Set(title, body);
    }

    public static void GetStatusEffectTooltipContents(string statusId, StatusEffectManager statusEffectManager, out string title, out string body, TitleStyle style = TitleStyle.Normal)
    {
        GetStatusEffectTooltipContents(statusId, statusEffectManager, null, out title, out body, style);
    }

    /// <summary>
    /// Works out a title and body for a status id. The magnitude starts at 1 when no manager
    /// exists; otherwise it is the status data's int parameter plus any relic bonus per stack. For
    /// example, a parameter of 2 and a relic bonus of 1 give 3, which is passed to the tooltip text
    /// as its integer. The append callback, when given, runs last on the finished body.
    /// </summary>
    public static void GetStatusEffectTooltipContents(string statusId, StatusEffectManager statusEffectManager, Func<string, string> appendToBodyFn, out string title, out string body, TitleStyle style = TitleStyle.Normal)
    {
        title = StatusEffectManager.GetLocalizedName(statusId);
        body = "";
        string idForKey = StatusEffectManager.GetLocalizedCardTooltipTextKey(statusId);
        int magnitude = 1;
        // Unity's bool conversion on the manager is false for null, so the default magnitude of 1
        // stays when no manager is passed.
        if (statusEffectManager)
        {
            magnitude = statusEffectManager.GetStatusEffectDataById(statusId, expectToFind: true).GetParamInt();
            if (statusEffectManager.GetRelicManager())
            {
                magnitude += statusEffectManager.GetRelicManager().GetModifiedStatusMagnitudePerStack(statusId, Team.Type.None);
            }
        }
        // In Inline style the highlighted-colon format gets "b" as its first argument, then the
        // name and the localized description. The title is then cleared, so Set shows only the
        // body.
        if (style == TitleStyle.Inline)
        {
            body = string.Format("TextFormat_Colon_Highlighted".Localize(), "b", title, idForKey.Localize(new LocalizedInteger(magnitude)));
            title = null;
        }
        else
        {
            if (statusEffectManager != null)
            {
                title = FormatTitleWithIcon(title, statusEffectManager.GetTMPSpriteTag(statusId));
            }
            else
            {
                Log.Warning(LogGroups.Gameplay, "Failed at status icon retreival, status effect manager required.");
            }
        }
        // In Normal style the body is still empty at this point and is filled with the description
        // alone. In Inline style it is filled only if the formatted text came out empty.
        if (body == "")
        {
            body = idForKey.Localize(new LocalizedInteger(magnitude));
        }
        if (appendToBodyFn != null)
        {
            body = appendToBodyFn(body);
        }
    }

    /// <summary>
    /// Builds the content with no covenant data, so covenant stacks are never added on this path.
    /// </summary>
    public void InitStatusEffectCharacter(StatusEffectState statusEffectState, int stacks, StatusEffectManager statusEffectManager, CharacterState characterState)
    {
        IsCardUpgradeTooltip = false;

        TooltipContent tooltipContent = GetStatusEffectCharacterContent(statusEffectState, stacks, statusEffectManager, characterState);
        Set(tooltipContent.title, tooltipContent.body);
    }

    /// <summary>
    /// Builds a character's status tooltip. The title holds the name with its icon and, if the
    /// status shows stacks, a space and the stack count. The body is the character tooltip text
    /// with four integers filled in: effect magnitude, magnitude per stack, and their secondary
    /// pair. The design type comes from the status data's display category and falls back to
    /// Default when no data is found.
    /// </summary>
    public static TooltipContent GetStatusEffectCharacterContent(StatusEffectState statusEffectState, int stacks, StatusEffectManager statusEffectManager, CharacterState characterState, CovenantData covenantData = null)
    {
        TooltipDesigner.TooltipDesignType designType = TooltipDesigner.TooltipDesignType.Default;

        // The null-conditional call lets this run without a manager, in which case the design type
        // stays Default.
        var data = statusEffectManager?.GetStatusEffectDataById(statusEffectState.GetStatusId(), true);
        if (data != null)
        {
            designType = TooltipDesigner.GetTooltipDesignType(data.GetDisplayCategory());
        }

        StringBuilder stringBuilder = new StringBuilder();
        if (statusEffectManager)
        {
            stringBuilder.Append(FormatTitleWithIcon(StatusEffectManager.GetLocalizedName(statusEffectState.GetStatusId()), statusEffectManager.GetTMPSpriteTag(statusEffectState.GetStatusId())));
        }
        else
        {
            stringBuilder.Append(StatusEffectManager.GetLocalizedName(statusEffectState.GetStatusId()));
            Log.Warning(LogGroups.Gameplay, "Failed at status icon retreival, status effect manager required.");
        }

        // Covenant stacks are added to the stacks variable itself, so the stack count shown and
        // every magnitude computed below use the raised count.
        if (statusEffectState.ShowStackCount())
        {
            if (covenantData != null)
            {
                stacks += TooltipGenerator.GetStatusEffectStacksAddedByCovenant(statusEffectState.GetStatusId(), covenantData, characterState?.GetSourceCharacterData());
            }
            stringBuilder.AppendFormat(" {0}", stacks);
        }
        int magnitudePerStack = statusEffectState.GetMagnitudePerStack();
        int effectMagnitude = statusEffectState.GetEffectMagnitude(stacks);
        int secondaryMagnitudePerStack = statusEffectState.GetSecondaryMagnitudePerStack();
        int secondaryEffectMagnitude = statusEffectState.GetSecondaryEffectMagnitude(stacks);
        // A room bonus per stack is added only when a manager, its relic manager and a spawn point
        // all exist. The effect total grows by that bonus times the stacks: with 3 stacks and a
        // bonus of 1, the per-stack value rises by 1 and the effect total by 3. The secondary
        // magnitudes are not adjusted.
        if (statusEffectManager && statusEffectManager.GetRelicManager())
        {
            //  Status does not apply (i.e., recalled chracters)  
            if (characterState?.GetSpawnPoint() != null)
            {
                //  We may have a relic that changes the per-stack amount, so we'll need to review the description data.
                int additionalMagnitudePerStack = characterState.GetCurrentRoom().GetRoomStateStatusEffectModification(statusEffectState.GetStatusId(), characterState);
                magnitudePerStack += additionalMagnitudePerStack;
                effectMagnitude += additionalMagnitudePerStack * stacks;
            }
        }

        // The argument order matches the description template: effect total, per stack, secondary
        // total, secondary per stack.
        string body = StatusEffectManager.GetLocalizedCharacterTooltipTextKey(statusEffectState.GetStatusId()).Localize(
            new LocalizedIntegers(effectMagnitude, magnitudePerStack, secondaryEffectMagnitude, secondaryMagnitudePerStack));

        //  Special case for the unit's ability, when that unit has an ability (resonant
        //  character mechanics inflict an ability but they do not have the parent card
        //  provide the correct portrait display).
        if (statusEffectState is StatusEffectUnitAbilityState && characterState != null && characterState.HasUnitAbility())
        {
            // The title built above, including any stack count, is discarded, and the ability's
            // name takes its place.
            string nameKey = characterState.GetUnitAbility().GetNameKey();

            stringBuilder.Clear();
            // Without a manager the title is shown without an icon, as with the title built above.
            stringBuilder.Append(FormatTitleWithIcon(nameKey.Localize(), statusEffectManager ? statusEffectManager.GetTMPSpriteTag(statusEffectState.GetStatusId()) : null));

            //  Extend the description to include the ability description.
            body = AppendUnitAbilityDescToStatusEffectBody(body, characterState.GetUnitAbilityCardState(), characterState);
        }

        return new TooltipContent(
            stringBuilder.ToString(), // Title
            body, // Body
            designType, // TooltipDesignType
            statusEffectState.GetStatusId(), // AdditionalContextlDataForProperDesignType
            false,
            false
        );
    }

    /// <summary>
    /// Adds a Unit ability description to status effect body desscription.
    /// </summary>
    /// <param name="body"></param>
    /// <param name="abilityCardState"></param>
    /// <param name="characterState"></param>
    /// <param name="parentCardState">
    /// Used for generated cards.
    /// </param>
    /// <returns></returns>
    public static string AppendUnitAbilityDescToStatusEffectBody(string body, CardState abilityCardState, CharacterState characterState = null, CardState parentCardState = null)
    {
        // Returns the status body, then a blank line, an optional cooldown line, and the ability
        // card's own body text. When the body is empty the separator is skipped, so the text
        // starts with the cooldown or the card text. abilityCardState is dereferenced
        // unconditionally, so it must not be null.
        StringBuilder stringBuilder = new StringBuilder();

        if(!string.IsNullOrEmpty(body)) 
        {
            stringBuilder.Append(body);
            stringBuilder.AppendLine();
            stringBuilder.AppendLine();
        }

        string cooldownDescKey = "StatusEffect_Cooldown_Stack_CardText";
        CardData abilityCardData = null;
        if (AllGameManagers.Instance != null && AllGameManagers.Instance.GetAllGameData() != null)
        {
            abilityCardData = AllGameManagers.Instance.GetAllGameData().FindCardData(abilityCardState.GetCardDataID());
        }

        // The cooldown line is written when the ability does not remove itself, or when its card
        // data could not be found. It also needs a cooldown source: the character's current
        // cooldown is used first, then the card data's value. With neither source no cooldown line
        // appears.
        if (abilityCardData == null || !abilityCardData.DoesAbilityRemoveSelf())
        {
            if (abilityCardData != null || characterState != null)
            {
                //  The Unit ability does not remove itself when completed, so we'll calculate cooldown here.
                int cooldown = characterState != null
                    ? characterState.GetUnitAbilityCooldown()
                    : abilityCardData.GetCooldownAfterActivated();

                stringBuilder.AppendFormat(cooldownDescKey.Localize(), cooldown);
                stringBuilder.AppendLine();
            }
        }

        //  Append the body.
        abilityCardState.GenerateCardBodyText(out string abilityCardStateBody, false, "", characterState, parentCardState);
        // Upgrade highlights are removed so the ability text matches the plain style of the status
        // body.
        abilityCardStateBody = CardTextHelper.ScrubUpgradeHighlights(abilityCardStateBody);

        stringBuilder.Append(abilityCardStateBody);

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns the description for grafted equipment.
    /// </summary>
    /// <param name="graftedEquipment"></param>
    /// <param name="parentCardState"></param>
    public static string GetGraftedEquipmentDescription(CardState graftedEquipment, CardState parentCardState)
    {
        // Builds three parts: an italic cost and card type line, an attack/health line, and the
        // graft body text. The cost line appears only when AllGameManagers.Instance exists.
        StringBuilder stringBuilder = new StringBuilder();

        //  Try to get the total ember cost.
        if (AllGameManagers.Instance != null)
        {
            var graftedEquipmentData = AllGameManagers.Instance.GetAllGameData().FindCardData(graftedEquipment.GetCardDataID());
            // Starts from the base cost in the data and, once main-scene managers are up, replaces
            // it with the state's cost computed with card statistics, monsters and relics.
            int totalCost = graftedEquipmentData.GetCost();

            if (AllGameManagers.Instance.AreMainSceneOnlyManagersInitialized())
            {
                ICoreGameManagers coreGameManagers = AllGameManagers.Instance.GetCoreManagers();
                totalCost = graftedEquipment.GetCost(coreGameManagers.GetCardStatistics(), coreGameManagers.GetMonsterManager(), coreGameManagers.GetRelicManager());
            }

            string divider = "TextFormat_SpaceBetweenItems".Localize();
            stringBuilder.Append("<i>");
            stringBuilder.AppendFormat("EmberFormat".Localize(), totalCost);
            stringBuilder.Append(divider);
            stringBuilder.Append(graftedEquipment.GetCardType().GetCardText());
            stringBuilder.Append("</i>");
            stringBuilder.AppendLine();
        }

        //  Append the stats.
        stringBuilder.AppendFormat("AttackHealthFormat".Localize(), graftedEquipment.GetTotalAttackDamage(), Mathf.RoundToInt(graftedEquipment.GetHealth()));
        stringBuilder.AppendLine();

        string graftedEquipmentBody = null;
        // With a parent card the text comes from the parent's graft text; otherwise it is the
        // equipment card's own body.
        if (parentCardState != null)
        {
            graftedEquipmentBody = parentCardState.GenerateGraftText();
        }
        else
        {
            graftedEquipment.GenerateCardBodyText(out graftedEquipmentBody);
        }
        graftedEquipmentBody = CardTextHelper.ScrubUpgradeHighlights(graftedEquipmentBody);
        stringBuilder.Append(graftedEquipmentBody);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Puts the icon in front of the keyword only for triggers that are also shown on characters;
    /// the body is the trigger's tooltip text.
    /// </summary>
    public void InitCharacterTriggerOnCard(CharacterTriggerData characterTriggerData, StatusEffectManager statusEffectManager)
    {
        //since we are not interested in the count, just show the icons in front of the trigger keywords
        string titleText = characterTriggerData.GetKeywordText();
        if (CharacterTriggerData.ShouldDisplayOnCharacter(characterTriggerData.GetTrigger()))
            titleText = FormatTitleWithIcon(characterTriggerData.GetKeywordText(), statusEffectManager.GetTMPSpriteTag(characterTriggerData));
        Set(titleText, characterTriggerData.GetTooltipText());
    }

    /// <summary>
    /// A null key gives a null string through the null-conditional call, and Set then hides that
    /// part.
    /// </summary>
    public void InitCardExplicitTooltip(string titleKey, string descriptionKey)
    {
        //  This will result in a blank entry for a null or non-existent key.
        this.Set(titleKey?.Localize(),
                 descriptionKey?.Localize());
    }

    /// <summary>
    /// A null or None subtype returns without calling Set, so the tooltip keeps whatever it showed
    /// before. Otherwise only the title is shown, because a null body is hidden.
    /// </summary>
    public void InitSubtypeOnCard(SubtypeData subtype)
    {
        if (subtype != null && !subtype.IsNone)
        {
            Set(subtype.LocalizedName, null);
        }
    }

    public void InitCharacterTriggerOnCharacter(CharacterState characterState, CharacterTriggerState characterTriggerState, StatusEffectManager statusEffectManager, RelicManager relicManager, SaveManager saveManager)
    {
        IsCardUpgradeTooltip = false;

        var tooltipContent = GetTriggerOnCharacterContent(characterState, characterTriggerState, statusEffectManager, relicManager, saveManager);
        Set(tooltipContent.title, tooltipContent.body);
    }

    /// <summary>
    /// The design type comes from the manager for this trigger. AfterSpawnEnchant instead uses the
    /// design type of its display category.
    /// </summary>
    public static TooltipContent GetTriggerOnCharacterContent(CharacterState characterState, CharacterTriggerState characterTriggerState, StatusEffectManager statusEffectManager, RelicManager relicManager, SaveManager saveManager)
    {
        CharacterTriggerData triggerData = characterTriggerState.GetTriggerData();
        TooltipDesigner.TooltipDesignType tooltipDesignType = statusEffectManager.GetTooltipDesignType(triggerData.GetTrigger());
        switch(triggerData.GetTrigger())
        {
            case CharacterTriggerData.Trigger.AfterSpawnEnchant:
                tooltipDesignType = TooltipDesigner.GetTooltipDesignType(statusEffectManager.GetDisplayCategory(triggerData));
                break;
        }
        string titleText = FormatTitleWithIcon(characterTriggerState.GetKeywordText(), statusEffectManager.GetTMPSpriteTag(characterTriggerState));

        var stringBuilder = new StringBuilder();
        // When the description is translated and a title exists, the body starts with the
        // trigger's generic tooltip in small italics, its size given by the marker, then a newline
        // and a reset to 100%. The localized description follows unless the trigger came from
        // equipment.
        if (characterTriggerState.GetDescriptionKey().HasTranslation())
        {
            if (!string.IsNullOrEmpty(titleText))
            {
                stringBuilder.AppendFormat("<size={0}%><i>{1}</i>{2}<size=100%>", ADDITIONAL_TEXT_SIZE_MARKER,
                                                          characterTriggerState.GetTriggerData().GetTooltipText(),
                                                          Environment.NewLine);
            }
            
            if (!characterTriggerState.IsFromEquipment)
            {
                stringBuilder.Append(characterTriggerState.GetDescriptionKey().Localize(
                new CardEffectLocalizationContext(characterTriggerState, characterState)));

            }
            
        }
        // The hint is added after a space when the trigger asks to display it and the hint text is
        // non-empty.
        if (characterTriggerState.GetDisplayEffectHintText())
        {
            string effectHintText = characterTriggerState.GetEffectHintText(characterState);
            if (effectHintText.Length > 0)
            {
                stringBuilder.AppendFormat(" {0}", effectHintText);
            }
        }

        return new TooltipContent(
            titleText, // Title
            stringBuilder.ToString(), // Body
            tooltipDesignType, // TooltipDesignType
            characterTriggerState.GetTrigger().ToString(), // AdditionalContextlDataForProperDesignType
            false,
            false
        );
    }

    public void InitRoomModifierOnCharacter(IRoomStateModifier roomStateModifier, CharacterState characterState, StatusEffectManager statusEffectManager)
    {
        IsCardUpgradeTooltip = false;

        var tooltipContent = GetRoomModifierOnCharacterContent(roomStateModifier, characterState, statusEffectManager);
        Set(tooltipContent.title, tooltipContent.body);
    }

    /// <summary>
    /// Localizes the title and description with one context built from the modifier data, the
    /// character and the modifier itself. The design type comes from the manager, and the
    /// modifier's class name is passed as context data.
    /// </summary>
    public static TooltipContent GetRoomModifierOnCharacterContent(IRoomStateModifier roomStateModifier, CharacterState characterState, StatusEffectManager statusEffectManager)
    {
        CardEffectLocalizationContext locContext = new CardEffectLocalizationContext(roomStateModifier.GetRoomModifierData(), characterState, null, roomStateModifier);

        string titleText = FormatTitleWithIcon(roomStateModifier.GetTitleKey().Localize(locContext), statusEffectManager.GetTMPSpriteTag(roomStateModifier));
        
        //  We try to appended a "(in play)" key, if available, that will modify
        //  a generic tooltip.  For example, it is undesireable to see "While here," when reviewing
        //  "Forest Hunter" in-play where we want to indicate "While standing in the forest."

        string keyToUse = string.Empty;
        // The in-play wording is used only for a character that is present and only when it has a
        // translation. Otherwise the generic description key is used, and an untranslated key
        // leaves the body empty.
        if (characterState != null)
        {
            string inPlayKey = roomStateModifier.GetDescriptionKeyInPlay();
            if(inPlayKey.HasTranslation())
                keyToUse = inPlayKey;
        }
        //  Fall back on the generic version.
        if (keyToUse == string.Empty)
            keyToUse = roomStateModifier.GetDescriptionKey();

        string bodyText = string.Empty;
        if (keyToUse.HasTranslation())
        {
            bodyText = keyToUse.Localize(locContext);
        }

        var tooltipDesignType = statusEffectManager.GetTooltipDesignType(roomStateModifier.GetRoomModifierData());

        return new TooltipContent(
            titleText, // Title
            bodyText, // Body
            tooltipDesignType, // TooltipDesignType
            roomStateModifier.GetType().Name, // AdditionalContextlDataForProperDesignType
            false,
            false
        );
    }

    /// <summary>
    /// Without fullDescription the body is empty and only the title is filled, with "" standing in
    /// for a null title. With it, the body gets an italic cost and type line (when card data is
    /// found), a stats line, and the scrubbed card text.
    /// </summary>
    public static TooltipContent GetEquipmentContent(CardState equipmentCardState, bool fullDescription = false)
    {
        string title = equipmentCardState.GetTitle() ?? "";
        StringBuilder stringBuilder = new StringBuilder();

        if(fullDescription)
        {
            //  Get the cost of the equipment.
            var equipmentData = AllGameManagers.Instance.GetAllGameData().FindCardData(equipmentCardState.GetCardDataID());

            if (equipmentData != null)
            {
                int totalCost = equipmentData.GetCost();
                // As in the grafted description, the state's modified cost replaces the data's
                // base cost only once main-scene managers are initialized.
                if(AllGameManagers.Instance.AreMainSceneOnlyManagersInitialized())
                {
                    ICoreGameManagers coreGameManagers = AllGameManagers.Instance.GetCoreManagers();
                    totalCost = equipmentCardState.GetCost(coreGameManagers.GetCardStatistics(), coreGameManagers.GetMonsterManager(), coreGameManagers.GetRelicManager());
                }

                string divider = "TextFormat_SpaceBetweenItems".Localize();
                stringBuilder.Append("<i>");
                stringBuilder.AppendFormat("EmberFormat".Localize(), totalCost);
                stringBuilder.Append(divider);
                stringBuilder.Append(equipmentCardState.GetCardType().GetCardText());
                stringBuilder.Append("</i>");
                stringBuilder.AppendLine();
            }

            int attackTotalDamage = equipmentCardState.GetTotalAttackDamage();
            int healthTotal = Mathf.FloorToInt(equipmentCardState.GetHealth());
            // Health is floored, and the stats line is skipped when attack and health are both
            // zero.
            if (attackTotalDamage != 0 || healthTotal != 0)
            {
                stringBuilder.AppendFormat("AttackHealthFormat".Localize(), attackTotalDamage, healthTotal);
                stringBuilder.AppendLine();
            }

            //  Get the description
            equipmentCardState.GenerateCardBodyText(out string description);
            description = CardTextHelper.ScrubUpgradeHighlights(description);
            stringBuilder.Append(description);
        }
        // When the primary upgrade has an icon, it is put in the title position; otherwise content
        // without an icon is returned.
        if (equipmentCardState.TryGetPrimaryUpgradeForEquipment(out var primaryUpgrade) && primaryUpgrade.GetUpgradeIcon() != null)
        {
            return new TooltipContent(
                title, // Title
                stringBuilder.ToString(), // Body
                primaryUpgrade.GetUpgradeIcon(),
                TooltipUI.IconPosition.Title,
                TooltipDesigner.TooltipDesignType.Equipment, // TooltipDesignType
                null, // AdditionalContextlDataForProperDesignType
                false,
                false
            );
        }
        return new TooltipContent(
                title, // Title
                stringBuilder.ToString(), // Body
                TooltipDesigner.TooltipDesignType.Equipment, // TooltipDesignType
                null, // AdditionalContextlDataForProperDesignType
                false,
                false
            );
    }

    /// <summary>
    /// Returns true with healer content only for a CardEffectHeal effect; otherwise it returns
    /// false and value is the default. The heal amount is the effect's int parameter, put into the
    /// tooltip text.
    /// </summary>
    public static bool TryGetCharacterHealerContent(CardEffectState cardEffectState, StatusEffectManager statusEffectManager, out TooltipContent value)
    {
        bool success = false;
        value = default;

        if(cardEffectState.GetCardEffect() is CardEffectHeal)
        {
            string titleText = FormatTitleWithIcon("CharacterAbility_CardEffectHeal_CardText".Localize(), statusEffectManager.GetTMPSpriteTag(cardEffectState.GetSourceCardEffectData()));
            string bodyText = "CharacterAbility_CardEffectHeal_TooltipText".Localize(new LocalizedIntegers(cardEffectState.GetParamInt()));

            value = new TooltipContent(
                titleText, // Title
                bodyText, // Body
                TooltipDesigner.TooltipDesignType.Default // TooltipDesignType
            );

            success = true;            
        }
        return success;
    }

    /// <summary>
    /// Matches the heal effect by its state name string; for any other effect it clears the upgrade
    /// flag and leaves the text unchanged.
    /// </summary>
    public void InitCharacterHealer(CardEffectData cardEffectData, StatusEffectManager statusEffectManager)
    {
        IsCardUpgradeTooltip = false;

        if (cardEffectData.GetEffectStateName() == "CardEffectHeal")
        {
            string titleText = FormatTitleWithIcon("CharacterAbility_CardEffectHeal_CardText".Localize(), statusEffectManager.GetTMPSpriteTag(cardEffectData));
            string bodyText = "CharacterAbility_CardEffectHeal_TooltipText".Localize(new LocalizedIntegers(cardEffectData.GetParamInt()));
            Set(titleText, bodyText);
        }
    }

    /// <summary>
    /// A null design leaves every visual and the design type unchanged. Otherwise it applies
    /// background, font style and colors, the relative text size and padding.
    /// </summary>
    public void SetDesignData(TooltipDesigner.TooltipDesignData designData, PreferencesManager.AccessibilityColors accessibilityColors)
    {
        if (designData == null)
        {
            return;
        }
        TooltipDesignType = designData.tooltipDesignType;

        Sprite backgroundSprite = designData.backgroundSprite;
        Color backgroundColor = Color.white;
        // Enable recolorable tooltip background on accessibility colors
        if (accessibilityColors != null && TooltipDesigner.DesignTypeToColorType.TryGetValue(designData.tooltipDesignType, out var colorType))
        {
            var userColor = accessibilityColors.GetColor(colorType);
            var defaultColor = accessibilityColors.GetDefaultColor(colorType);
            if(userColor != defaultColor)
            {
                backgroundSprite = recolorableBackgroundSprite;
                backgroundColor = userColor;
            }
        }

        this.tooltipBackground.sprite = backgroundSprite;
        this.tooltipBackground.color = backgroundColor;
        this.bodyText.fontStyle = designData.fontStyle;
        this.titleText.color = designData.fontColor;
        this.bodyText.color = designData.fontColor;
        this.additionalTextRelativeSize = designData.additionalTextRelativeSize;
        Vector2Int contentPadding = designData.contentPadding;
        // RectOffset takes left, right, top, bottom, so x pads both sides and y pads top and
        // bottom: a padding of (8, 4) gives 8 left and right and 4 top and bottom.
        this.contentLayout.padding = new RectOffset(contentPadding.x, contentPadding.x, contentPadding.y, contentPadding.y);
    }

    public void SetWidth(int width)
    {
        this.width = width;
    }

    /// <summary>
    /// Only the body text's localize component is reset; the title font is left as it is.
    /// </summary>
    public void ResetFont()
    {
        TextMeshProHelper.GetLocalizeComponent(bodyText).ResetFont();
    }

    public void SetTooltipFontSize(int titleSize, int bodySize)
    {
        this.titleText.fontSize = titleSize;
        this.bodyText.fontSize = bodySize;
    }

    /// <summary>
    /// Passing true also reaches inactive children, so hidden icons and texts get the new scale
    /// before they are shown.
    /// </summary>
    public void SetUIScale(PreferencesManager.UIScaleMode uiScaleMode)
    {
        foreach(UIScaleSwapper component in GetComponentsInChildren<UIScaleSwapper>(true))
        {
            component.SetUIScaleMode(uiScaleMode);
        }       
    }

    /// <summary>
    /// Format a title with the passed icon
    /// </summary>
    public static string FormatTitleWithIcon(string title, string icon)
    {
        // Returns the title unchanged when either part is empty, so an empty title never turns
        // into a lone icon. Otherwise the spaced-items format gets the icon as {0} and the title
        // as {1}.
        if(string.IsNullOrEmpty(icon))
        {
            return title;
        }
        if(string.IsNullOrEmpty(title))
        {
            return title;
        }

        return string.Format("TextFormat_SpacedItems".Localize(), icon, title);
    }
    
    public void SetAllowSecondaryPlacement(bool setAllowSecondaryPlacement)
    {
        this.allowSecondaryPlacement = setAllowSecondaryPlacement;
    }

    /// <summary>
    /// Shared by InitCardTrigger and InitCardUpgrade, each of which clears it first; 80 is only the
    /// starting capacity.
    /// </summary>
    private StringBuilder stringBuilder = new StringBuilder(80);
}
