/*
 * Shows one popup. It picks a style of duration, rise distance, font size and optional colour by
 * source. It places itself at the point a popup source reports and chooses an icon, the count
 * label or the message label. Update then animates scale, alpha and vertical rise over normalised
 * time and invokes the completion callback once. SetAccessibilityColors must be called before a
 * text popup is shown, because the label colour is looked up from it. The style table is static,
 * so every instance shares it.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed class PopupNotificationUI : MonoBehaviour
{
	[SerializeField]
	private float _fontSize = 0.7f;
	[SerializeField]
	private float _negativeFontSizeMultiplier = 0.75f;
	[SerializeField]
	private float _iconOnlyZPositionOffset = 0.1f;
	[Space]
	[SerializeField]
	private float _durationDamageHeal = 0.6f; 
	[SerializeField]
	private float _durationStatusEffect = 0.8f; 
	[SerializeField]
	private float _durationTriggerBlessing = 1.2f;
	[SerializeField]
	private float _durationIconOnly = 0.9f;
	[SerializeField]
	private float _durationRoom = 1f;
	[SerializeField]
	private float _durationPyreActivated = 1f;
	[Space]
	[SerializeField]
	private float _distanceDamageHeal = 1; 
	[SerializeField]
	private float _distanceStatusEffect = 1; 
	[SerializeField]
	private float _distanceTriggerBlessing = 1;
	[SerializeField]
	private float _distanceIconOnly;
	[SerializeField]
	private float _distanceRoom;
	[SerializeField]
	private float _distancePyreActivated;
	[Space]
	[SerializeField]
	private float _fontMultiplierScreenSpace = 10;
	[SerializeField]
	private float _fontMultiplierDamageHeal = 1; 
	[SerializeField]
	private float _fontMultiplierStatusEffect = 1; 
	[SerializeField]
	private float _fontMultiplierTriggerBlessing = 1;
	[SerializeField]
	private float _fontMultiplierRoom = 1;
	[SerializeField]
	private float _fontMultiplierPyreActivated = 1;

	[SerializeField] 
	private AnimationCurve _scaleCurve = null;
	[SerializeField] 
	private AnimationCurve _alphaCurve = null;
	[SerializeField] 
	private AnimationCurve _yAbsolutePositionCurve = null;

	[Space]
	[SerializeField]
	private Image _icon = null;
	[SerializeField]
	private TMP_Text _countLabel = null;
	[SerializeField]
	private TMP_Text _messageLabel = null;
	[SerializeField]
	[AssertNotNull]
	private Transform _vfxContainer;
	
	/// <summary>
	/// A struct, so assigning or returning it copies every field.
	/// </summary>
	public struct NotificationData
	{
		public string text;
		public Sprite sprite;
		public Source source;
		public ColorDisplayData.ColorType colorType;
		public bool outerTrainBoss;
		public bool isNegative;
		public bool forceUseCountLabel;
		public GameObject vfxPrefab;
		public Source? iconDurationOverride; //added for the pyre heart popup

		/// <summary>
		/// If this data is going to a notification source not supporting the source enum in this Notification, transform it to an expected source.
		/// </summary>
		public NotificationData TransformSource(Source goalSource)
		{
			// Changing the copy leaves the caller's value untouched; only the source differs.
			NotificationData transformedData = this;
			transformedData.source = goalSource;
			return transformedData;
		}
	}

	public enum Source
	{
		DamageHeal,	    // Combat damage type text
		General,		// Enemy event problems (full intentions buffer board)
		Trigger,	    // Persistent or event triggers
		IconOnly,       // Used for things like status effect icons
		Room,           // Used for room info 
		PyreActivated,  //Used for pyre heart activated
	}

	/// <summary>
	/// A set colorType overrides the notification's own colour. IconOnly leaves fontSize at 0.
	/// </summary>
	private struct Mapping
	{
		public ColorDisplayData.ColorType? colorType;
		public float duration;
		public float distance;
		public float fontSize;
	}
	/// <summary>
	/// Built once, from the serialized values of whichever instance first reads StyleMapping. Later
	/// instances reuse that table even when their inspector values differ.
	/// </summary>
	private static Dictionary<Source, Mapping> _styleMapping;
	private Dictionary<Source, Mapping> StyleMapping
	{
		get
		{
			if (_styleMapping == null)
			{
				_styleMapping = new Dictionary<Source, Mapping>();
				_styleMapping[Source.DamageHeal] = new Mapping { duration = _durationDamageHeal, distance = _distanceDamageHeal, fontSize = _fontSize * _fontMultiplierDamageHeal };
				_styleMapping[Source.General] = new Mapping { duration = _durationStatusEffect, distance = _distanceStatusEffect, fontSize = _fontSize * _fontMultiplierStatusEffect };
				_styleMapping[Source.Trigger] = new Mapping { colorType = ColorDisplayData.ColorType.Trigger, duration = _durationTriggerBlessing, distance = _distanceTriggerBlessing, fontSize = _fontSize * _fontMultiplierTriggerBlessing };
				_styleMapping[Source.IconOnly] = new Mapping { duration = _durationIconOnly, distance = _distanceIconOnly };
				_styleMapping[Source.Room] = new Mapping { duration = _durationRoom, distance = _distanceRoom, fontSize = _fontSize * _fontMultiplierRoom };
                _styleMapping[Source.PyreActivated] = new Mapping { duration = _durationPyreActivated, distance = _distancePyreActivated, fontSize = _fontSize * _fontMultiplierPyreActivated };
            }
			return _styleMapping;
		}
	}

	private NotificationData notificationData;
	private Action onCompleteAction;
	/// <summary>
	/// Counts down in Update; the animation only advances once it reaches zero or below.
	/// </summary>
	private float delay;
	private bool runAnimation = false;

	/// <summary>
	/// Normalised animation time: 0 at the start and at least 1 when finished.
	/// </summary>
	private float updateTime = 0;
	private float moveDuration;
	private float moveDistance;
	private Vector3 startingLocalPosition;

	private PreferencesManager.AccessibilityColors accessibilityColors;

	public void SetAccessibilityColors(PreferencesManager.AccessibilityColors accessibilityColors)
	{
		this.accessibilityColors = accessibilityColors;
	}

	public void ShowNotification(NotificationData notificationData, IPopupNotificationSource source, float delay, Action onCompleteAction)
	{
		this.notificationData = notificationData;
		this.onCompleteAction = onCompleteAction;
		this.delay = delay;

		// The position is read once; the popup does not follow the source afterwards.
		SetupNotification(source.GetPopupNotificationPosition());
	}

	private void SetupNotification(Vector3 parentPosition)
	{
		Source source = notificationData.source;
		// Icon Only uses notificationData.iconDurationOverride as the actual source.
		if (source == Source.IconOnly && notificationData.iconDurationOverride.HasValue)
		{
			source = notificationData.iconDurationOverride.Value;
		}

		// Every enum value is mapped, so only values outside the enum return here. They return
		// before any animation state is reset.
		if (!StyleMapping.TryGetValue(source, out var mapping))
		{
			return;
		}

		transform.localScale = Vector3.one;
		transform.position = parentPosition;

		// Uses the original source, not the override, so only real icon popups move forward in z.
		if (notificationData.source == Source.IconOnly)
		{
			transform.position = new Vector3(transform.position.x, transform.position.y, transform.position.z + _iconOnlyZPositionOffset);
		}

		startingLocalPosition = transform.localPosition;

		// The icon is shown only for IconOnly data that carries a sprite.
		_icon.enabled = (notificationData.sprite != null) && (notificationData.source == Source.IconOnly);
		if (_icon.enabled)
		{
			_icon.color = Color.white;
			_icon.sprite = notificationData.sprite;
		}

		// Removes any effect left by an earlier call before an effect is added for an enabled
		// icon.
		GameObjectUtil.DestroyAllChildren(_vfxContainer);
		if (_icon.enabled && notificationData.vfxPrefab != null)
		{
			Instantiate(notificationData.vfxPrefab, _vfxContainer);
		}

		bool hasText = !string.IsNullOrEmpty(notificationData.text);
		_countLabel.enabled = false;
		_messageLabel.enabled = false;
		TMP_Text textUI = null;
		if (hasText)
		{
			// DamageHeal or forced text goes to the count label. Other sources use the message
			// label. IconOnly text without the force flag shows no label.
			if (notificationData.source == Source.DamageHeal || notificationData.forceUseCountLabel)
			{
				textUI = _countLabel;
			}
			else if (notificationData.source != Source.IconOnly)
			{
				textUI = _messageLabel;
			}
		}
		if (textUI != null)
		{
			textUI.enabled = true;
			textUI.SetTextSafe(notificationData.text);

			// The mapping colour wins, so Trigger popups always use the Trigger colour.
			ColorDisplayData.ColorType colorTypeToUse = notificationData.colorType;
			if (mapping.colorType.HasValue)
			{
				colorTypeToUse = mapping.colorType.Value;
			}
			textUI.color = accessibilityColors.GetColor(colorTypeToUse);
			// Example with the defaults: 0.7 × 1 = 0.7. A negative popup gets 0.7 × 0.75 = 0.525,
			// and a screen-space overlay canvas makes that 5.25.
			textUI.fontSize = mapping.fontSize;
			if (notificationData.isNegative)
			{
				textUI.fontSize *= _negativeFontSizeMultiplier;
			}
			if (this.GetComponent<Canvas>().OrNull()?.renderMode == RenderMode.ScreenSpaceOverlay)
			{
				textUI.fontSize *= _fontMultiplierScreenSpace;
			}

			// Special case hack to visually show trainboss intention damage text with offset text 
			if (notificationData.outerTrainBoss && notificationData.source != Source.DamageHeal)
			{
				textUI.alignment = TextAlignmentOptions.Right;
				// Moves the start one local unit left, to go with the right alignment.
				startingLocalPosition.x -= 1f;
			}
			else
			{
				textUI.alignment = TextAlignmentOptions.Center;
			}
		}

		updateTime = 0;
		moveDuration = mapping.duration;
		// A negative popup flips the rise, so it drifts down by the same distance.
		moveDistance = mapping.distance * (notificationData.isNegative ? -1f : 1f);
		runAnimation = true;

		// Applies the t = 0 state at once, so the popup looks right while its delay runs.
		UpdatePropertiesAtTime();
	}

	private void Update()
	{
		if (!this.runAnimation)
		{
			return;
		}

		delay -= Time.deltaTime;
		if (delay > 0)
		{
			return;
		}

		// Example: a 0.6 s duration at 0.02 s per frame adds about 0.033 a frame and ends after 30
		// frames. A zero duration gives infinity and finishes on the first frame after the delay.
		updateTime += Time.deltaTime / moveDuration;

		UpdatePropertiesAtTime();

		if (updateTime >= 1f)
		{
			// Cleared before the callback, so the callback runs once per show even if the frame
			// overshoots 1.
			runAnimation = false;
			onCompleteAction?.Invoke();
		}
	}

	private void UpdatePropertiesAtTime()
	{
		// Clamping keeps an overshooting final frame at the curves' end values.
		float t = Mathf.Clamp(updateTime, 0f, 1f);

		float scaleValue = _scaleCurve.Evaluate(t);
		transform.localScale = new Vector3(scaleValue, scaleValue, scaleValue);

		// The icon's alpha is written even while it is disabled, so it is already faded if enabled
		// later.
		float alphaValue = Mathf.Clamp(_alphaCurve.Evaluate(t), 0f, 1f);
		_icon.color = new Color(_icon.color.r, _icon.color.g, _icon.color.b, alphaValue);
		_countLabel.alpha = alphaValue;
		_messageLabel.alpha = alphaValue;

		// Negative curve values are clamped to 0, so the popup never moves against its direction.
		// For example, a distance of 1 and a curve value of 0.5 give start y + 0.5. The x and z
		// values stay at the start position.
		float y = startingLocalPosition.y + Mathf.Max(_yAbsolutePositionCurve.Evaluate(t), 0f) * moveDistance;
		transform.localPosition = new Vector3(startingLocalPosition.x, y, startingLocalPosition.z);
	}
}
