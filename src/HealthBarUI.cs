/*
 * Displays a character's health, armor and a preview of a pending health change. Setup and
 * ApplyStateToUI read HP, max HP and armor stacks from a CharacterState, and ApplyStateToUI also
 * caches three status-effect flags that choose the heart icon. SetHealth formats the text, toggles
 * the armor badge, sets the fill bar and swaps the icons, skipping text writes when nothing
 * changed. SetModifiable(false) freezes both SetHealth and SetCurrentHealthColor.
 * EnableHealthPreview turns preview parameters into one localized message and a colour taken from
 * a shared static colour table.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using LansaLix;

public sealed class HealthBarUI : MonoBehaviour
{
    /// <summary>
    /// damageDealt is signed: EnableHealthPreview shows a positive value as healing and a negative
    /// one as damage.
    /// </summary>
    public struct HealthPreviewParameters
    {
        public int damageDealt;
        public bool willDie;
        public bool willDespawn;
        public bool willBeEaten;
        public bool willBurnout;
        public bool willBeSacrifice;
        public bool stateHasChanged;

        /// <summary>
        /// Copies every field into out variables so a caller can unpack them in one statement.
        /// </summary>
        public void Extract(out int damageDealt, out bool willDie, out bool willDespawn, out bool willBeEaten, out bool willBurnout, out bool willBeSacrifice, out bool stateHasChanged)
        {
            damageDealt = this.damageDealt;
            willDie = this.willDie;
            willDespawn = this.willDespawn;
            willBeEaten = this.willBeEaten;
            willBurnout = this.willBurnout;
            willBeSacrifice = this.willBeSacrifice;
            stateHasChanged = this.stateHasChanged;
        }
    }

    public enum HealthColor
    {
        Normal,
        Damage,
        Heal,
        NoChange,
        Dead,
        Despawn,
        Eaten,
        Burnout
    }

    [SerializeField]
    private Image fillImage = default;

    /// <summary>
    /// The enum's int value is the index passed to each SpriteSwapper, so the order of the values
    /// is the sprite order.
    /// </summary>
    private enum HealthSpriteIcon
    {
        Default, // normal heart
        Damaged, // heart with cracks, used when < max hp
        Heartless,
        Fragile,
        Untouchable
    }

    /// <summary>
    /// Every entry gets the same sprite index.
    /// </summary>
    [SerializeField]
    private List<SpriteSwapper> swappableImages;

    [SerializeField]
    private TextMeshProUGUI currentHealthText;

    [SerializeField]
    private GameObject textContainer;

    [SerializeField]
    private TextMeshProUGUI armorText;

    [SerializeField]
    private GameObject armorContainer;

    [SerializeField]
    private TooltipProviderComponent armorTooltipProvider = default;

    [SerializeField]
    private TextMeshProUGUI healthPreviewText = default;

    [SerializeField]
    private GameObject healthPreviewContainer;

    /// <summary>
    /// Format keys that receive {0} as the current HP and {1} as the max HP; healthMaxHpKey is used
    /// while showMaxHP is set.
    /// </summary>
    [HeaderAttribute("Health Key Strings")]
    [SerializeField]
    [LocalizedTextKey]
    string healthStandardKey;

    [SerializeField]
    [LocalizedTextKey]
    string healthMaxHpKey;

    /// <summary>
    /// Shared by all instances and built once, by the first Setup call, from that instance's
    /// colours. Colour fields on later instances do not change it, and it stays null until some
    /// Setup runs.
    /// </summary>
    private static Dictionary<HealthColor, Color> HealthColorToColor;

    [HeaderAttribute("Preview Colors")]
    [SerializeField]
    private Color defaultColor = Color.white;

    [SerializeField]
    private Color damageColor = Color.white;

    [SerializeField]
    private Color healColor = Color.white;

    [SerializeField]
    private Color noChangeColor = Color.white;

    [SerializeField]
    private Color deadColor = Color.red;

    [SerializeField]
    private Color despawnColor = Color.cyan;

    [SerializeField]
    private Color eatenColor = Color.cyan;

    [SerializeField]
    private Color burnoutColor = Color.cyan;

    [HeaderAttribute("Preview Strings")]
    [SerializeField]
    [LocalizedTextKey]
    string previewNoChangeString;

    [SerializeField]
    [LocalizedTextKey]
    string previewWillDieString;

    [SerializeField]
    [LocalizedTextKey]
    string previewWillDespawnString;

    [SerializeField]
    [LocalizedTextKey]
    string previewWillHealString;

    [SerializeField]
    [LocalizedTextKey]
    string previewWillDamageString;

    [SerializeField]
    [LocalizedTextKey]
    string previewWillBeEatenString;

    [SerializeField]
    [LocalizedTextKey]
    string previewWillBurnoutString;

    /// <summary>
    /// These cached values let SetShowMaxHp redraw without a CharacterState.
    /// </summary>
    private int cachedHealth;
    private int cachedMaxHp;
    private int cachedArmor;
    private bool showMaxHP;
    /// <summary>
    /// When false, SetHealth and SetCurrentHealthColor return at once, keeping the shown values and
    /// the cached numbers.
    /// </summary>
    private bool modifiable = true;
    private bool cachedIsHeartless;
    private bool cachedIsFragile;
    private bool cachedIsUntouchable;
    /// <summary>
    /// The last strings written, kept so unchanged text skips SetTextSafe.
    /// </summary>
    private string cachedCurrentHealthText;
    private string cachedArmorText;

    /// <summary>
    /// The ??= builds the table only on the first call of any instance. Unlike ApplyStateToUI, this
    /// keeps the previously cached status flags for the icon choice.
    /// </summary>
    public void Setup(CharacterState characterState)
    {
        HealthColorToColor ??= new Dictionary<HealthColor, Color>()
        {
            { HealthColor.Normal, defaultColor },
            { HealthColor.Damage, damageColor },
            { HealthColor.Heal, healColor },
            { HealthColor.NoChange, noChangeColor },
            { HealthColor.Dead, deadColor },
            { HealthColor.Despawn, despawnColor },
            { HealthColor.Eaten, eatenColor },
            { HealthColor.Burnout, burnoutColor },
        };

        SetHealth(characterState.GetHP(), characterState.GetStatusEffectStacks("armor"), characterState.GetMaxHP());

        RefreshArmorTooltip(characterState);
    }

    public void ApplyStateToUI(CharacterState characterState)
    {
        // The flags are read before SetHealth so the icon picked in this same call uses them.
        cachedIsHeartless = characterState.HasStatusEffect("heal immunity");
        cachedIsFragile = characterState.HasStatusEffect("fragile");
        cachedIsUntouchable = characterState.HasStatusEffect("untouchable");
        SetHealth(characterState.GetHP(), characterState.GetStatusEffectStacks("armor"), characterState.GetMaxHP());

        RefreshArmorTooltip(characterState);
    }

    /// <summary>
    /// Redraws from the cached numbers with the new format; keepArmorIfNoStacks is passed through.
    /// </summary>
    public void SetShowMaxHp(bool value, bool keepArmorIfNoStacks = false)
    {
        showMaxHP = value;
        SetHealth(cachedHealth, cachedArmor, cachedMaxHp, keepArmorIfNoStacks);
    }

    /// <summary>
    /// A key missing from the table falls back to defaultColor.
    /// </summary>
    public void SetCurrentHealthColor(HealthColor healthColorKey, HealthColor armorColorKey)
    {
        if (!modifiable)
            return;

        if (HealthColorToColor.TryGetValue(healthColorKey, out var healthColor))
        {
            currentHealthText.color = healthColor;
        }
        else
        {
            currentHealthText.color = defaultColor;
        }

        if (HealthColorToColor.TryGetValue(armorColorKey, out var armorColor))
        {
            armorText.color = armorColor;
        }
        else
        {
            armorText.color = defaultColor;
        }
    }

    public void SetModifiable(bool modifiable)
    {
        this.modifiable = modifiable;
    }

    public void SetHealth(int health, int armor, int maxHp = 0, bool keepArmorIfNoStacks = false)
    {
        if (!modifiable)
            return;

        // The numbers are cached first so later redraws and getters reuse them.
        cachedHealth = health;
        cachedMaxHp = maxHp;
        cachedArmor = armor;

        string currentHealthTextString = string.Format((showMaxHP ? healthMaxHpKey : healthStandardKey).Localize(), cachedHealth, cachedMaxHp);

        if (currentHealthTextString != cachedCurrentHealthText)
        {
            currentHealthText.SetTextSafe(currentHealthTextString);
            cachedCurrentHealthText = currentHealthTextString;
        }

        // The badge shows for positive armor. With keepArmorIfNoStacks, a badge that is already
        // active stays on at 0 armor.
        bool isArmorContainerActive = cachedArmor > 0;
        if (keepArmorIfNoStacks)
        {
            isArmorContainerActive |= armorContainer.activeSelf;
        }
        armorContainer.SetActive(isArmorContainerActive);

        string armorTextString = string.Format("{0}", cachedArmor);

        if (armorTextString != cachedArmorText)
        {
            armorText.SetTextSafe(armorTextString);
            cachedArmorText = armorTextString;
        }

        if (fillImage)
        {
            // For example, 15 of 20 HP gives a fill of 0.75.
            float percent = (float)cachedHealth / cachedMaxHp;
            fillImage.fillAmount = percent;
        }

        if (swappableImages.IsNullOrEmpty() == false)
        {
            foreach (var image in swappableImages)
            {
                // Later checks overwrite earlier ones, so Untouchable beats Fragile, which beats
                // Heartless, which beats Damaged or Default. For example, fragile plus heartless
                // gives Fragile.
                var spriteIcon = cachedHealth < cachedMaxHp ? HealthSpriteIcon.Damaged : HealthSpriteIcon.Default;

				if (cachedIsHeartless)
                {
                    spriteIcon = HealthSpriteIcon.Heartless;
                }

                if (cachedIsFragile)
                {
                    spriteIcon = HealthSpriteIcon.Fragile;
                }

                if (cachedIsUntouchable)
                {
                    spriteIcon = HealthSpriteIcon.Untouchable;
                }

                image.SetSprite((int)spriteIcon);
            }
        }
    }

    public int GetCachedHealth()
    {
        return cachedHealth;
    }

    public int GetCachedArmor()
    {
        return cachedArmor;
    }

    /// <summary>
    /// Shows an ellipsis placeholder in the default colour with autosizing on.
    /// </summary>
    public void ShowDefaultHealthPreview()
    {
        healthPreviewText.color = defaultColor;
        healthPreviewText.SetTextSafe("…", true);

        healthPreviewText.enableAutoSizing = true;

        healthPreviewContainer.SetActive(true);
    }

    /// <summary>
    /// The first matching case wins, in this order: eaten, burnout, die, despawn, positive amount,
    /// negative amount, state changed; otherwise the no-change text shows. For example, damageDealt
    /// -4 with no flags gives the Damage colour and the damage string formatted with -4.
    /// </summary>
    public void EnableHealthPreview(HealthPreviewParameters healthPreviewParameters)
    {

        healthPreviewParameters.Extract(out int damageDealt, out bool willDie, out bool willDespawn, out bool willBeEaten, out bool willBurnout, out bool willBeSacrifice, out bool stateHasChanged);

        string text = previewNoChangeString.Localize();

        Color color = Color.white;

        var colorKey = HealthColor.NoChange;

        if (willBeEaten)
        {
            colorKey = HealthColor.Eaten;
            text = previewWillBeEatenString.Localize();
        }
        else if (willBurnout)
        {
            colorKey = HealthColor.Burnout;
            text = previewWillBurnoutString.Localize();
        }
        else if (willDie)
        {
            colorKey = HealthColor.Dead;
            // A dying sacrifice shows the despawn text but keeps the Dead colour.
            text = willBeSacrifice ? previewWillDespawnString.Localize() : previewWillDieString.Localize();
        }
        else if (willDespawn)
        {
			colorKey = HealthColor.Despawn;
			text = previewWillDespawnString.Localize();
		}
        else if (damageDealt > 0)
        {
			colorKey = HealthColor.Heal;
            text = string.Format(previewWillHealString.Localize(), damageDealt);
        }
        else if (damageDealt < 0)
        {
			colorKey = HealthColor.Damage;
            text = string.Format(previewWillDamageString.Localize(), damageDealt);
        }
        else if (stateHasChanged)
        {
            // A changed state with a zero amount keeps the NoChange colour but uses the damage
            // string with 0.
            text = string.Format(previewWillDamageString.Localize(), 0);
        }

        if (HealthColorToColor.TryGetValue(colorKey, out var c))
        {
            color = c;
        }

        healthPreviewText.color = color;
        healthPreviewText.SetTextSafe(text);

        // Death and despawn messages use the maximum font size with autosizing off; every other
        // message autosizes.
        if (willDie || willDespawn)
        {
            healthPreviewText.enableAutoSizing = false;
            healthPreviewText.fontSize = healthPreviewText.fontSizeMax;
        }
        else
        {
            healthPreviewText.enableAutoSizing = true;
        }

        healthPreviewContainer.SetActive(true);
    }

    public void DisableHealthPreview()
    {
		healthPreviewContainer.SetActive(false);
	}

    /// <summary>
    /// Rebuilds the tooltips from scratch. The armor entry is added only when the effect exists,
    /// has stacks and is not hidden, and nothing happens without a provider.
    /// </summary>
    public void RefreshArmorTooltip(CharacterState characterState)
    {
        if (armorTooltipProvider)
        {
            armorTooltipProvider.ClearTooltips();

            StatusEffectState armorStatusEffectState = characterState.GetStatusEffect("armor");

            int armorStacks = characterState.GetStatusEffectStacks("armor");

            if (armorStatusEffectState != null && armorStacks > 0 && armorStatusEffectState.IsHidden() == false)
            {
                armorTooltipProvider.AddTooltip(TooltipUI.GetStatusEffectCharacterContent(armorStatusEffectState, armorStacks, StatusEffectManager.Instance, characterState));
            }
        }
    }

    public RectTransform GetHealthPreviewTransform()
    {
        // The as cast gives null if the container's transform is not a RectTransform.
        return healthPreviewContainer.transform as RectTransform;
    }
}
