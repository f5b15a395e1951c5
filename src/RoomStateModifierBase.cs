/*
 * Base state for room modifiers: Initialize copies keys, icon, tooltip settings and the numeric,
 * subtype, trigger and upgrade parameters out of a RoomModifierData, and the getters serve them to
 * subclasses and UI. Localization uses the same data: parameter names are parsed into tokens, and
 * room-modifier tokens resolve to paramInt, optionally made absolute, formatted as text.
 * CopyBaseStateForPreview clones this state into another instance, and the attachment and
 * owner-death hooks do nothing unless overridden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public abstract class RoomStateModifierBase : IRoomStateModifier, ILocalizationParamInt, ILocalizationParameterContext
{
	private string overrideTitleKey = string.Empty;

	private string descriptionKey = string.Empty;

	private string descriptionKeyInPlay = string.Empty;

	private string extraTooltipTitleKey = string.Empty;

	private string extraTooltipBodyKey = string.Empty;

	private Sprite icon;

	private List<AdditionalTooltipData> additionalTooltips = new List<AdditionalTooltipData>();

	private bool tooltipsSuppressed;

	private int paramInt;

	private int paramInt2;

	private float paramFloat;

	private SubtypeData paramSubtype = SubtypeData.None;

	private CharacterTriggerData.Trigger paramTrigger;

	private CardUpgradeData paramCardUpgradeData;

	private RoomModifierData roomModifierData;

	public bool DisallowedInDeploymentPhase { get; private set; }

	public RoomModifierData GetRoomModifierData()
	{
		return roomModifierData;
	}

	public virtual Sprite GetIcon()
	{
		return icon;
	}

	public virtual string GetTitleKey()
	{
		// A title override is used only when it has a translation; otherwise the data's class name
		// serves as the key, or an empty string if no data is stored.
		if (!overrideTitleKey.HasTranslation())
		{
			if (roomModifierData != null)
			{
				return roomModifierData.GetRoomStateModifierClassName();
			}
			return string.Empty;
		}
		return overrideTitleKey;
	}

	public virtual string GetDescriptionKey()
	{
		return descriptionKey;
	}

	public virtual string GetDescriptionKeyInPlay()
	{
		return descriptionKeyInPlay;
	}

	public string GetExtraTooltipTitleKey()
	{
		return extraTooltipTitleKey;
	}

	public string GetExtraTooltipBodyKey()
	{
		return extraTooltipBodyKey;
	}

	public List<AdditionalTooltipData> GetAdditionalTooltips()
	{
		return additionalTooltips;
	}

	/// <summary>
	/// The base value is 0; subclasses override this to supply a per-character number.
	/// </summary>
	public virtual int GetDynamicInt(CharacterState characterContext)
	{
		return 0;
	}

	public int GetParamInt()
	{
		return paramInt;
	}

	public int GetParamInt2()
	{
		return paramInt2;
	}

	public float GetParamFloat()
	{
		return paramFloat;
	}

	public CharacterTriggerData.Trigger GetParamTrigger()
	{
		return paramTrigger;
	}

	public SubtypeData GetParamSubtype()
	{
		return paramSubtype;
	}

	public CardUpgradeData GetParamCardUpgradeData()
	{
		return paramCardUpgradeData;
	}

	public virtual void Initialize(RoomModifierData setRoomModifierData, SaveManager saveManager)
	{
		// On null data the error is logged and all fields keep their defaults, so getters return
		// empty keys, zero parameters and a null icon.
		if (setRoomModifierData == null)
		{
			Log.Error(LogGroups.Engine, "[RoomStateModifier.Initialize] Expected setRoomModifierData to be valid");
			return;
		}
		roomModifierData = setRoomModifierData;
		overrideTitleKey = roomModifierData.GetOverrideTitleKey();
		descriptionKey = roomModifierData.GetDescriptionKey();
		descriptionKeyInPlay = roomModifierData.GetDescriptionKeyInPlay();
		extraTooltipTitleKey = roomModifierData.GetExtraTooltipTitleKey();
		extraTooltipBodyKey = roomModifierData.GetExtraTooltipBodyKey();
		// Entries are appended to the existing list rather than replacing it.
		foreach (AdditionalTooltipData additionalTooltip in roomModifierData.GetAdditionalTooltips())
		{
			additionalTooltips.Add(additionalTooltip);
		}
		tooltipsSuppressed = roomModifierData.GetTooltipsSuppressed();
		DisallowedInDeploymentPhase = setRoomModifierData.DisallowedInDeploymentPhase;
		paramInt = roomModifierData.GetParamInt();
		paramInt2 = roomModifierData.GetParamInt2();
		paramFloat = roomModifierData.GetParamFloat();
		paramSubtype = roomModifierData.GetParamSubtype();
		paramCardUpgradeData = roomModifierData.GetParamCardUpgradeData();
		paramTrigger = roomModifierData.GetParamTrigger();
		icon = setRoomModifierData.GetIcon();
	}

	public virtual void OnRoomModifierAttachedToOwner(CharacterState ownerCharacterState)
	{
	}

	public virtual IEnumerator OnRoomModifierOwnerKilled(CharacterState ownerCharacterState, ICoreGameManagers coreGameManagers)
	{
		yield break;
	}

	public void CopyBaseStateForPreview(RoomStateModifierBase dest)
	{
		dest.icon = icon;
		dest.overrideTitleKey = overrideTitleKey;
		dest.descriptionKey = descriptionKey;
		dest.descriptionKeyInPlay = descriptionKeyInPlay;
		dest.extraTooltipTitleKey = extraTooltipTitleKey;
		dest.extraTooltipBodyKey = extraTooltipBodyKey;
		dest.additionalTooltips.Clear();
		foreach (AdditionalTooltipData additionalTooltip in additionalTooltips)
		{
			dest.additionalTooltips.Add(additionalTooltip);
		}
		dest.tooltipsSuppressed = tooltipsSuppressed;
		dest.paramInt = paramInt;
		dest.paramInt2 = paramInt2;
		dest.paramFloat = paramFloat;
		dest.paramSubtype = paramSubtype;
		dest.paramCardUpgradeData = paramCardUpgradeData;
		dest.roomModifierData = roomModifierData;
	}

	public TranslationToken ParseLocalizationParameter(string param)
	{
		// String-style parameters are tried first; only if that yields nothing is the name parsed
		// as an integer parameter against the modifier data.
		TranslationToken translationToken = CardTextReplacements.ParseCardTextReplacementStringParam(param);
		if (translationToken == null)
		{
			translationToken = CardTextReplacements.ParseCardTextReplacementIntegerParam(roomModifierData, param);
		}
		return translationToken;
	}

	public string GetLocalizationParameterValue(TranslationToken token)
	{
		return GetTextReplacementValue(this, token);
	}

	public int? GetLocalizationParameterPluralAmount(TranslationToken token)
	{
		return GetTextReplacementIntegerValue(this, token);
	}

	public static TranslationToken ParseTextReplacementParam(string param)
	{
		// Matching ignores case, so ParamIntAbs and paramintabs give the same token; unknown names
		// return null.
		param = param.ToLowerInvariant();
		if (param == "paramintabs")
		{
			return new TranslationTokenRoomModifier(TranslationTokenRoomModifier.ParamType.ParamIntAbs);
		}
		if (param == "paramint")
		{
			return new TranslationTokenRoomModifier(TranslationTokenRoomModifier.ParamType.ParamInt);
		}
		return null;
	}

	public static string GetTextReplacementValue(ILocalizationParamInt roomModifier, TranslationToken token)
	{
		int? textReplacementIntegerValue = GetTextReplacementIntegerValue(roomModifier, token);
		if (!textReplacementIntegerValue.HasValue)
		{
			return null;
		}
		int valueOrDefault = textReplacementIntegerValue.GetValueOrDefault();
		// Negative values are wrapped in nobr tags so the minus sign is not wrapped apart from the
		// digits: -3 becomes <nobr>-3</nobr>, while 3 stays 3.
		string nobrOpen = ((valueOrDefault < 0) ? "<nobr>" : string.Empty);
		string nobrClose = ((valueOrDefault < 0) ? "</nobr>" : string.Empty);
		return $"{nobrOpen}{valueOrDefault}{nobrClose}";
	}

	public static int? GetTextReplacementIntegerValue(ILocalizationParamInt roomModifier, TranslationToken token)
	{
		// Tokens of other types yield null; a RoomModifier token must be a
		// TranslationTokenRoomModifier, since it is cast without a check.
		if (token.type != TranslationToken.Type.RoomModifier)
		{
			return null;
		}
		int num = roomModifier.GetParamInt();
		// With paramInt -2, ParamInt gives -2 and ParamIntAbs gives 2.
		if (((TranslationTokenRoomModifier)token).paramType == TranslationTokenRoomModifier.ParamType.ParamIntAbs)
		{
			num = Math.Abs(num);
		}
		return num;
	}

	public virtual bool GetShowTooltip()
	{
		// Tooltips show unless the data suppressed them; subclasses can override this.
		return !tooltipsSuppressed;
	}

	public IEnumerator ShowTriggeredVFX(RoomState room, ICoreGameManagers coreGameManagers)
	{
		// Requires Initialize to have stored data, since the VFX comes from it.
		yield return coreGameManagers.GetRoomManager().GetRoomUI().ShowRoomAttachmentTriggeredVFX(room, roomModifierData.GetTriggeredVFX());
	}
}
