/*
 * Shows one player's avatar and level as a marker placed by column and vertical offset, with a
 * tooltip naming the player. Set stores the Data object, drops the old texture, runs RefreshAvatar
 * and RefreshLevel, then positions the transform. SetLevel, SetAvatar and SetSocialData later
 * write into that same Data object and rerun the matching refresh. Platform support for
 * placeholder avatars decides visibility: with support the marker shows and a placeholder covers a
 * missing texture, and without it the marker shows only once a texture is on the image.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class AvatarProgressIndicator : MonoBehaviour, IDataView<AvatarProgressIndicator.Data>
{
	/// <summary>
	/// Held by reference after Set, so the setters below also change the caller's object.
	/// </summary>
	public class Data
	{
		public Texture2D avatarTexture;

		public string playerId;

		public string playerFriendlyName;

		public int level;

		public bool isAboveMaxLevel;

		/// <summary>
		/// column is multiplied by xOffsetPerColumn to give local x, and yLevelOffset is used
		/// directly as local y.
		/// </summary>
		public int column;

		public float yLevelOffset;
	}

	[SerializeField]
	private RawImage avatarImage;

	[SerializeField]
	private Image avatarPlaceholder;

	[SerializeField]
	private TMP_Text label;

	[SerializeField]
	private Image maxLevelIcon;

	[SerializeField]
	private TooltipProviderComponent tooltipProviderComponent;

	[SerializeField]
	private float xOffsetPerColumn;

	[SerializeField]
	private GameUISelectableButton button;

	[Space]
	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipLevelFormatKey;

	[SerializeField]
	[LocalizedTextKey(false, true)]
	private string tooltipMaxLevelKey;

	public Data data { get; private set; }

	public void Clear()
	{
		base.gameObject.SetActive(false);
	}

	public void Set(Data data, int index = 0)
	{
		if (data == null)
		{
			Clear();
			return;
		}
		// This turns the marker on only when placeholders are supported; otherwise RefreshAvatar
		// decides visibility once it knows whether a texture exists.
		base.gameObject.SetActive(AppManager.PlatformServices.SupportsFeature(PlatformFeature.PlaceholderAvatars));
		this.data = data;
		// A reused marker drops the previous player's avatar before showing this player's.
		avatarImage.texture = null;
		RefreshAvatar();
		RefreshLevel();
		// For example, column 2 with xOffsetPerColumn 30 puts the marker at local x 60.
		GameObjectUtil.SetLocalPosition(base.transform, data.column * xOffsetPerColumn, data.yLevelOffset);
	}

	public void SetLevel(int level)
	{
		data.level = level;
		RefreshLevel();
	}

	/// <summary>
	/// Shows either the max-level icon or the numeric label, never both, then rebuilds the tooltip
	/// because its body depends on the level.
	/// </summary>
	private void RefreshLevel()
	{
		maxLevelIcon.gameObject.SetActive(data.isAboveMaxLevel);
		label.gameObject.SetActive(!data.isAboveMaxLevel);
		if (!data.isAboveMaxLevel)
		{
			TextMeshProHelper.SetTextSafe(label, LocalizationUtil.FormatNumber(data.level));
		}
		RefreshTooltip();
	}

	private void RefreshTooltip()
	{
		// Until a friendly name is known no tooltip is set; SetSocialData supplies the name and
		// calls this again.
		if (tooltipProviderComponent && data.playerFriendlyName != null)
		{
			TooltipDesigner.TooltipDesignType tooltipDesignType = TooltipDesigner.TooltipDesignType.DefaultWide;
			string tooltipBody = (data.isAboveMaxLevel ? LocalizationExtensions.Localize(tooltipMaxLevelKey) : LocalizationUtil.LocalizeWithNumber(tooltipLevelFormatKey, data.level));
			string tooltipTitle = "<nobr>" + data.playerFriendlyName + "</nobr>";
			TooltipProviderComponent component = GameObjectUtil.OrNull(tooltipProviderComponent);
			component?.SetTooltipLocalized(tooltipTitle, tooltipBody, tooltipDesignType);
		}
	}

	public void SetAvatar(Texture2D avatarTexture)
	{
		// Calls made before the first Set are ignored.
		if (data != null)
		{
			data.avatarTexture = avatarTexture;
			RefreshAvatar();
		}
	}

	private void RefreshAvatar()
	{
		avatarPlaceholder.gameObject.SetActive(data.avatarTexture == null && AppManager.PlatformServices.SupportsFeature(PlatformFeature.PlaceholderAvatars));
		// A null texture leaves this player's earlier avatar texture in place rather than blanking it.
		if (data.avatarTexture != null)
		{
			avatarImage.texture = data.avatarTexture;
		}
		// Without placeholder support, the marker stays hidden until the image holds a texture,
		// whether new or kept from earlier.
		if (!AppManager.PlatformServices.SupportsFeature(PlatformFeature.PlaceholderAvatars))
		{
			base.gameObject.SetActive(avatarImage.texture != null);
		}
	}

	public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		// A marker with no data declines the trigger without asking the button.
		return data != null && button.TryTrigger(mapping, triggeredUI, triggeredMappingID);
	}

	/// <summary>
	/// Requires Set to have supplied data first.
	/// </summary>
	public void SetSocialData(Texture2D avatarTexture, string playerFriendlyName)
	{
		data.avatarTexture = avatarTexture;
		data.playerFriendlyName = playerFriendlyName;
		RefreshAvatar();
		RefreshTooltip();
	}
}
