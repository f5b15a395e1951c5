/*
 * Fills a compendium panel with one enemy's model, stats and ability text. Set records the entry
 * and destroys any character instance it made before. It places and scales the container from the
 * entry, then asks the compendium screen to create the new instance, which the panel owns until it
 * is replaced or Clear runs. A discovered enemy goes through SetAdditionalUI, which builds the sin
 * and ability text with the two static helpers and fills in the stats. An undiscovered enemy, or a
 * cleared panel, goes through ClearAdditionalUI instead.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CompendiumEnemyDetailsUI : MonoBehaviour
{
	public GameObject CharacterContainer
	{
		get
		{
			return this.characterContainer;
		}
	}

	public GameObject MissingCharacterPrefab
	{
		get
		{
			return this.missingCharacterPrefab;
		}
	}

	/// <summary>
	/// Resets to the empty state. Passing true and false shows the placeholder sprite and leaves
	/// the name, details and lore labels blank rather than showing the undiscovered text.
	/// </summary>
	public void Clear()
	{
		this.SortData = null;
		this.CharacterEntry = null;
		if (this.existingCharacterInstanceState != null)
		{
			UnityEngine.Object.Destroy(this.existingCharacterInstanceState.gameObject);
			this.existingCharacterInstanceState = null;
		}
		this.ClearAdditionalUI(true, false);
	}

	private void ClearAdditionalUI(bool isPlaceholderCharacterActive, bool isUndiscovered)
	{
		// The undiscovered text fills only the name, details and lore labels. The sin, stat and
		// attribution labels are always blanked here.
		string text = isUndiscovered ? this.undiscoveredKey.Localize(null) : string.Empty;
		this.nameLabel.SetTextSafe(text, true);
		this.sinDetailsLabel.SetTextSafe(string.Empty, true);
		this.sinContainer.SetActive(false);
		this.detailsLabel.SetTextSafe(text, true);
		this.loreLabel.SetTextSafe(text, true);
		this.attackDamageLabel.SetTextSafe(string.Empty, true);
		this.healthLabel.SetTextSafe(string.Empty, true);
		this.armorLabel.SetTextSafe(string.Empty, true);
		this.artistAttributionRoot.SetActive(false);
		this.artistAttribution.SetTextSafe(string.Empty, true);
		// The placeholder sprite and the character render texture are always toggled as opposites,
		// so exactly one of them is visible.
		this.placeholderCharacterSprite.SetActive(isPlaceholderCharacterActive);
		this.characterRenderTexture.SetActive(!isPlaceholderCharacterActive);
		this.armorContainer.SetActive(false);
		this.statsContainer.SetActive(false);
	}

	/// <summary>
	/// A null entry turns this into Clear. A non-null data overrides the entry's own CharacterData
	/// for both the model and the stats. The four modify values only reach the attack and health
	/// numbers.
	/// </summary>
	public void Set(EnemyLogbookSortData sortData, EnemyLogbookSortData.LogbookEnemyEntry entry, bool isDiscovered, CompendiumScreen compendiumScreen, AllGameManagers allGameManagers, CharacterData data, int modifyHealth, int modifyAttack, int modifyHealthPercent, int modifyAttackPercent, CovenantData covenantData = null, int difficultyTier = 1)
	{	
		if (entry == null)
		{
			this.Clear();
			return;
		}

		this.SortData = sortData;
		this.CharacterEntry = entry;
		// The previous instance must be destroyed first, or each call would leave another model
		// under the container.
		if (this.existingCharacterInstanceState != null)
		{
			UnityEngine.Object.Destroy(this.existingCharacterInstanceState.gameObject);
			this.existingCharacterInstanceState = null;
		}
		Vector2 offset = entry.Offset;
		this.characterContainer.transform.SetLocalPosition(offset.x, offset.y, float.NaN);
		float scale = entry.Scale;
		this.characterContainer.transform.SetScale(scale, scale, scale);
		CharacterData characterData = data == null ? entry.CharacterData : data;
		this.existingCharacterInstanceState = compendiumScreen.InstantiateCharacter(characterData, this.characterContainer.transform, !isDiscovered, this.missingCharacterPrefab, this.characterRimLights, null);
		this.existingCharacterInstanceState.gameObject.SetLayerRecursively(this.characterContainer);
		if (isDiscovered)
		{
			this.SetAdditionalUI(this.existingCharacterInstanceState, allGameManagers, characterData, modifyHealth, modifyAttack, modifyHealthPercent, modifyAttackPercent, covenantData);
			return;
		}
		// An undiscovered enemy keeps its instantiated model visible through the render texture,
		// but its labels show the undiscovered text.
		this.ClearAdditionalUI(false, true);
	}

	private void SetAdditionalUI(CharacterState characterInstanceState, AllGameManagers allGameManagers, CharacterData characterData, int modifyHealth, int modifyAttack, int modifyHealthPercent, int modifyAttackPercent, CovenantData covenantData = null)
	{
		StatusEffectManager statusEffectManager = allGameManagers.GetStatusEffectManager();
		SaveManager saveManager = allGameManagers.GetSaveManager();
		// The setup enumerator is stepped to the end within this call, so its work is done before
		// armor stacks and tooltips are read below. Only the outer enumerator is stepped: any
		// nested enumerator it yields is not run by MoveNext.
		IEnumerator enumerator = characterInstanceState.SetupForLogbook();
		while (enumerator.MoveNext())
		{
		}

		LanguageManager languageManager = allGameManagers.GetLanguageManager();
		var triggerDatas = new List<CharacterTriggerData>();
		
		// Looks for covenant effects of the add-trigger kind whose parameter characters include
		// this character. The break leaves only the inner loop, so a later matching effect
		// replaces the list taken from an earlier one.
		if (covenantData != null)
		{
			foreach (RelicEffectData relicEffect in covenantData.GetEffects())
			{
				if (relicEffect.GetEffectClassOrStateName() == "RelicEffectAddTrigger")
				{
					List<CharacterData> paramCharacters = relicEffect.GetParamCharacters();
					foreach (CharacterData pC in paramCharacters)
					{
						if (characterData == pC)
						{
							triggerDatas = relicEffect.GetTriggers();
							break;
						}
					}
				}
			}
		}
		
		bool isHealer = characterData.IsHealer();
		string name = characterData.GetName();
		string characterSinDetails = CompendiumEnemyDetailsUI.GetCharacterSinDetails(characterInstanceState);
		// An empty trigger list is passed as null, so GetCharacterDetails skips its trigger
		// section.
		string characterDetails = CompendiumEnemyDetailsUI.GetCharacterDetails(characterInstanceState, statusEffectManager, saveManager, languageManager, triggerDatas.IsNullOrEmpty() ? null : triggerDatas, covenantData);
		// Only the first lore key is shown. With no keys, the empty string is localized.
		string loreKey = characterData.GetCharacterLoreTooltipKeys().FirstOrDefault<string>() ?? string.Empty;
		int attackDamage = 0;
		int healAmount = 0;
		// For a healer, attack damage stays 0 and the heal amount comes from the healer effect's
		// integer parameter, with no modifiers applied.
		if (isHealer)
		{
			healAmount = characterData.GetHealerEffect().GetParamInt();
		}
		else
		{
			// The flat modifier is added before the percentage is applied, and the result is
			// rounded up. For example, attack 7, modifyAttack 0 and modifyAttackPercent 10 give 7
			// × 1.1 = 7.7, which becomes 8. A percent of -100 gives 0.
			attackDamage = Mathf.CeilToInt((characterData.GetAttackDamage() + modifyAttack) * ((100f + modifyAttackPercent) / 100f));
		}
		int health = Mathf.CeilToInt((characterData.GetHealth() + modifyHealth) * ((100f + modifyHealthPercent) / 100f));
		// Armor is read from the instance after logbook setup, not from the data, so setup-applied
		// armor is counted.
		int statusEffectStacks = characterInstanceState.GetStatusEffectStacks("armor");
		this.nameLabel.SetTextSafe(name, true);

		
		// The sin icon row appears only for outer-train or companion bosses with non-blank sin
		// text. The sin label below is filled in either way.
		if (!string.IsNullOrWhiteSpace(characterSinDetails) && (characterData.IsOuterTrainBoss() || characterData.IsCompanionBoss()))
		{
			this.sinContainer.SetActive(true);
			this.sinIcon.sprite = characterData.GetEnemyRelicData().GetIconSmall();
		}
		else
		{
			this.sinContainer.SetActive(false);
		}
		this.sinDetailsLabel.SetTextSafe(characterSinDetails, true);
		// Falls back to the localized no-special-abilities text when nothing was built.
		this.detailsLabel.SetTextSafe((!string.IsNullOrWhiteSpace(characterDetails)) ? characterDetails : this.noSpecialAbilitiesKey.Localize(null), true);
		this.loreLabel.SetTextSafe(loreKey.Localize(null), true);
		this.attackDamageLabel.SetTextSafe(attackDamage.ToString(), true);
		this.healAmountLabel.SetTextSafe(healAmount.ToString(), true);
		this.healthLabel.SetTextSafe(health.ToString(), true);
		// Zero or negative armor leaves the label blank, and the armor container is hidden further
		// down.
		this.armorLabel.SetTextSafe((statusEffectStacks <= 0) ? string.Empty : statusEffectStacks.ToString(), true);
		if (characterData.GetArtistAttribution() == string.Empty)
		{
			// Deactivate the artst if the artist is empty
			artistAttributionRoot.SetActive(false);
		}
		else
		{
			artistAttributionRoot.SetActive(true);
		}
		this.artistAttribution.SetTextSafe(characterData.GetArtistAttribution(), true);
		this.placeholderCharacterSprite.SetActive(false);
		this.characterRenderTexture.SetActive(true);
		// The heal and attack containers are shown as opposites, based on the same healer check
		// used for the numbers.
		if (isHealer)
		{
			this.healContainer.SetActive(true);
			this.attackContainer.SetActive(false);
		}
		else
		{
			this.attackContainer.SetActive(true);
			this.healContainer.SetActive(false);
		}
		this.armorContainer.SetActive(statusEffectStacks > 0);
		this.statsContainer.SetActive(true);
	}

	/// <summary>
	/// Builds the ability text: the character's additional tooltip contents first, then tooltips
	/// for any covenant triggers. The builder comes from a pool and goes back when the using block
	/// is disposed, so the string must be made before leaving the block.
	/// </summary>
	private static string GetCharacterDetails(CharacterState characterState, StatusEffectManager statusEffectManager, SaveManager saveManager, LanguageManager languageManager, List<CharacterTriggerData> triggerDatas = null, CovenantData covenantData = null)
	{
		StringBuilder stringBuilder;
		using (UsingGenericPoolObject<StringBuilder> usingPoolItem = GenericPools.GetStringBuilder(out stringBuilder))
		{
			List<TextInLanguage> list = (from lang in languageManager.SupportedLanguages
										 orderby lang.languageCode.GetDisplayOrder()
										 select new TextInLanguage(lang)).ToList<TextInLanguage>();
			// This is the current language's position in display order. When it falls among the
			// last four, each title gets an extra blank line. For example, with 10 languages the
			// positions 6 to 9 get it. If the language is not found the index is -1, which matches
			// only when there are three or fewer languages.
			int highlightTranslationIndex = list.FindIndex((TextInLanguage lang) => lang.language == LocalizationUtil.CurrentLanguage);

			// Each entry is written as title, body, then a blank separator line. The tuple's bool
			// is ignored.
			foreach ((TooltipContent tooltipContent, bool _) in CharacterTooltipHelper.GetAdditionalTooltipContents(characterState, true, statusEffectManager, saveManager, covenantData))
			{
				string title = tooltipContent.title;
				if (!string.IsNullOrEmpty(title))
				{
					stringBuilder.AppendLine(title);
					if (highlightTranslationIndex >= list.Count - 4)
					{
						stringBuilder.AppendLine();
					}
				}
				string body = tooltipContent.body;
				if (!string.IsNullOrEmpty(body))
				{
					stringBuilder.AppendLine(body);
				}
				stringBuilder.AppendLine();
			}
			// Generate trigger text similar to GetAdditionalTooltipContents
			if (!triggerDatas.IsNullOrEmpty())
			{
				int triggerIndex = 0;
				foreach (CharacterTriggerData characterTrigger in triggerDatas)
				{
					var targetTooltipContents = new List<TooltipContent>();
					// triggerIndex counts every trigger in the list, including ones whose text is
					// skipped below.
					TooltipGenerator.GetCharacterTriggerTooltip(statusEffectManager, characterTrigger, triggerIndex, "compendiumpreview", targetTooltipContents, null);
					foreach (TooltipContent tooltipContent in targetTooltipContents)
					{
						var title = tooltipContent.title;
						var body = tooltipContent.body;
						// A trigger tooltip is skipped only when its title and body are both
						// non-empty and each already appears somewhere in the text built so far.
						// They do not have to appear in the same entry.
						if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(body) || !stringBuilder.ToString().Contains(title) || !stringBuilder.ToString().Contains(body))
						{
							if (!string.IsNullOrEmpty(title))
							{
								stringBuilder.AppendLine(title);
								if (highlightTranslationIndex >= list.Count - 4)
								{
									stringBuilder.AppendLine();
								}
							}
							if (!string.IsNullOrEmpty(body))
							{
								stringBuilder.AppendLine(body);
							}
							stringBuilder.AppendLine();
						}
					}
					triggerIndex++;
				}
			}
			return stringBuilder.ToString();
		}
	}

	/// <summary>
	/// Returns the enemy relic's name and description on separate lines. With no relic it returns
	/// an empty string, which the caller treats as no sin.
	/// </summary>
	private static string GetCharacterSinDetails(CharacterState characterState)
	{
		StringBuilder stringBuilder;
		using (UsingGenericPoolObject<StringBuilder> usingPoolItem = GenericPools.GetStringBuilder(out stringBuilder))
		{
			RelicData enemyRelicData = characterState.GetSourceCharacterData().GetEnemyRelicData();
			if (enemyRelicData != null)
			{
				stringBuilder.AppendLine(enemyRelicData.GetName());
				stringBuilder.AppendLine(enemyRelicData.GetDescription());
				return stringBuilder.ToString();
			}
			return string.Empty;
		}
	}

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI nameLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI sinDetailsLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI detailsLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI loreLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI attackDamageLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI healAmountLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI healthLabel;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI armorLabel;

	[SerializeField]
	[AssertNotNull]
	private GameObject artistAttributionRoot;

	[SerializeField]
	[AssertNotNull]
	private TextMeshProUGUI artistAttribution;

	[SerializeField]
	[AssertNotNull]
	private GameObject sinContainer;

	[SerializeField]
	[AssertNotNull]
	private Image sinIcon;

	[SerializeField]
	[AssertNotNull]
	private GameObject placeholderCharacterSprite;

	[SerializeField]
	[AssertNotNull]
	private GameObject missingCharacterPrefab;

	[SerializeField]
	[AssertNotNull]
	private GameObject characterRenderTexture;

	[SerializeField]
	[AssertNotNull]
	private GameObject characterContainer;

	[SerializeField]
	[AssertNotNull]
	private GameObject attackContainer;

	[SerializeField]
	[AssertNotNull]
	private GameObject healContainer;

	[SerializeField]
	[AssertNotNull]
	private GameObject armorContainer;

	[SerializeField]
	[AssertNotNull]
	private GameObject statsContainer;

	/// <summary>
	/// Passed to the compendium screen each time a character is instantiated.
	/// </summary>
	[SerializeField]
	[AssertNotNull]
	private List<RimLight> characterRimLights = new List<RimLight>();

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string undiscoveredKey = string.Empty;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string noSpecialAbilitiesKey = string.Empty;

	/// <summary>
	/// The instance made by the last Set. This panel destroys it before replacing it and in Clear.
	/// </summary>
	private CharacterState existingCharacterInstanceState;

	public EnemyLogbookSortData SortData { get; private set; }

	public EnemyLogbookSortData.LogbookEnemyEntry CharacterEntry { get; private set; }

	public bool IsDiscovered { get; private set; }
}
