using System;
using DG.Tweening;
using LansaLix;
using LansaLix.Audio;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// Token: 0x02000353 RID: 851
[RequireComponent(typeof(Slider))]
public class SelectableSliderHelper : GameUISelectable, IGameUISelectableCommon, IExplicitNavElement, ISelectHandler, IEventSystemHandler, IPointerDownHandler
{
	// Token: 0x1700017A RID: 378
	// (get) Token: 0x060033A7 RID: 13223 RVA: 0x000DEE9F File Offset: 0x000DD09F
	private int step
	{
		get
		{
			// One step is a fifth of the range, rounded, e.g. 0..100 gives 20; a range under 3
			// gives 0, so scrolling then does nothing.
			return Mathf.RoundToInt((this.max - this.min) / 5f);
		}
	}

	// Token: 0x1700017B RID: 379
	// (get) Token: 0x060033A9 RID: 13225 RVA: 0x000DEEC3 File Offset: 0x000DD0C3
	private Slider slider
	{
		get
		{
			// The Slider is looked up once and cached; RequireComponent ensures it exists.
			return this._slider ?? (this._slider = base.GetComponent<Slider>());
		}
	}

	// Token: 0x1700017C RID: 380
	// (get) Token: 0x060033B3 RID: 13235 RVA: 0x000DEF4E File Offset: 0x000DD14E
	// (set) Token: 0x060033B4 RID: 13236 RVA: 0x000DEF56 File Offset: 0x000DD156
	public int Value { get; private set; }

	// Token: 0x060033B5 RID: 13237 RVA: 0x000DEF5F File Offset: 0x000DD15F
	public override void Awake()
	{
		base.Awake();
		// Dragging the slider goes through HandleSliderChanged, which rounds the float to an int.
		this.slider.onValueChanged.AddListener(new UnityAction<float>(this.HandleSliderChanged));
		this.ValueChangedSignal.AddListener(new Action<int>(this.HandleValueChanged));
	}

	// Token: 0x060033B6 RID: 13238 RVA: 0x000DEF99 File Offset: 0x000DD199
	private void HandleSliderChanged(float newValue)
	{
		this.Value = Mathf.RoundToInt(newValue);
		this.valueLabel.SetTextSafe(this.Value.FormatNumber(), true);
		this.ValueChangedSignal.Dispatch(this.Value);
	}

	// Token: 0x060033B7 RID: 13239 RVA: 0x000DEFCD File Offset: 0x000DD1CD
	private void HandleValueChanged(int value)
	{
		// The tick plays only on multiples of 5 so dragging does not play it at every value.
		if (this.valueChangeAudible && value % 5 == 0)
		{
			SoundManager.PlaySfxSignal.Dispatch("UI_Drag_Slider_Tick");
		}
	}

	// Token: 0x060033B8 RID: 13240 RVA: 0x000DEFF0 File Offset: 0x000DD1F0
	public void Set(int value, int min, int max)
	{
		// The bounds are stored before Value so later ChangeValue clamps to them. Value itself is
		// not clamped here and no signal fires.
		this.min = min;
		this.max = max;
		this.slider.minValue = min;
		this.slider.maxValue = max;
		this.minLabel.OrNull<TMP_Text>()?.SetTextSafe(min.FormatNumber(), true);
		this.maxLabel.OrNull<TMP_Text>()?.SetTextSafe(max.FormatNumber(), true);
		this.Value = value;
		this.DisplayValue(value);
	}

	// Token: 0x060033B9 RID: 13241 RVA: 0x000DF067 File Offset: 0x000DD267
	public void ChangeValue(int value)
	{
		// Input from keys is clamped to the range, then the signal fires just as with a drag.
		this.Value = Mathf.Clamp(value, this.min, this.max);
		this.DisplayValue(this.Value);
		this.ValueChangedSignal.Dispatch(this.Value);
	}

	// Token: 0x060033BA RID: 13242 RVA: 0x000DF09D File Offset: 0x000DD29D
	private void DisplayValue(int value)
	{
		// SetValueWithoutNotify keeps HandleSliderChanged from running and dispatching again.
		this.slider.SetValueWithoutNotify(value);
		this.valueLabel.OrNull<TMP_Text>()?.SetTextSafe(value.FormatNumber(), true);
	}

	// Token: 0x060033BB RID: 13243 RVA: 0x000DF0C8 File Offset: 0x000DD2C8
	public void SetDisabled(bool disabled)
	{
		this.disabledColorSwapper.SetAlternativeColor(disabled, 0f, Ease.Unset, 0f);
		this.disabledOverlayImage.enabled = disabled;
	}

	// Token: 0x060033BC RID: 13244 RVA: 0x000DF0EE File Offset: 0x000DD2EE
	public bool IsSelected()
	{
		// Returns false when there is no InputManager or nothing is selected.
		bool? flag = InputManager.Inst?.GetSelectedGameUIComponent(false)?.IsGameUIComponent(this);
		return flag.GetValueOrDefault();
	}

	// Token: 0x060033BD RID: 13245 RVA: 0x000DF114 File Offset: 0x000DD314
	public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (this.IsSelected())
		{
			switch (triggeredMappingID)
			{
			case InputManager.Controls.Home:
				this.ChangeValue(this.min);
				return true;
			case InputManager.Controls.End:
				this.ChangeValue(this.max);
				return true;
			case InputManager.Controls.ScrollUp:
				// ScrollUp lowers the value and ScrollDown raises it by one step.
				this.ChangeValue(this.Value - this.step);
				return true;
			case InputManager.Controls.ScrollDown:
				this.ChangeValue(this.Value + this.step);
				return true;
			}
		}
		return false;
	}

	// Token: 0x060033BE RID: 13246 RVA: 0x000DF1B1 File Offset: 0x000DD3B1
	public void SetOverrideValue(int overrideValue)
	{
		// Shows a value without changing Value or dispatching; ClearOverrideValue shows Value
		// again.
		this.DisplayValue(overrideValue);
	}

	// Token: 0x060033BF RID: 13247 RVA: 0x000DF1BA File Offset: 0x000DD3BA
	public void ClearOverrideValue()
	{
		this.DisplayValue(this.Value);
	}

	// Token: 0x060033C0 RID: 13248 RVA: 0x000DF1C8 File Offset: 0x000DD3C8
	public bool CanBeNavigated()
	{
		return this.gameObject != null && this.gameObject.activeInHierarchy && this.slider != null && this.slider.interactable && this.slider.navigation.mode != Navigation.Mode.None;
	}

	// Token: 0x060033C1 RID: 13249 RVA: 0x000DF21D File Offset: 0x000DD41D
	public Selectable GetNavigationTarget(NavigationGroup.Direction direction)
	{
		return this.slider;
	}

	// Token: 0x060033C2 RID: 13250 RVA: 0x000DF225 File Offset: 0x000DD425
	public void SetNavigation(Navigation nav)
	{
		this._cachedNavigation = default(Navigation);
		// Left and right are removed because those keys move the slider instead of the selection.
		nav.selectOnLeft = null;
		nav.selectOnRight = null;
		this.slider.navigation = nav;
	}

	// Token: 0x060033C3 RID: 13251 RVA: 0x000DF247 File Offset: 0x000DD447
	public Selectable GetSelectable()
	{
		return this.slider;
	}

	// Token: 0x060033C4 RID: 13252 RVA: 0x000DF24F File Offset: 0x000DD44F
	public IGameUIComponent GetGameUIComponent()
	{
		return this;
	}

	// Token: 0x060033C5 RID: 13253 RVA: 0x00003BAB File Offset: 0x00001DAB
	public bool IsCurrentlyHighlighted()
	{
		return false;
	}

	// Token: 0x060033C6 RID: 13254 RVA: 0x000DF252 File Offset: 0x000DD452
	public Navigation GetCachedNavigation()
	{
		// A cached navigation with mode None counts as empty, so the slider's current navigation
		// is cached again.
		if (this._cachedNavigation.mode != Navigation.Mode.None)
		{
			return this._cachedNavigation;
		}
		return this._cachedNavigation = this.slider.navigation;
	}

	// Token: 0x060033C7 RID: 13255 RVA: 0x000DF25B File Offset: 0x000DD45B
	public Navigation ClearCachedNavigation()
	{
		return this._cachedNavigation = default(Navigation);
	}

	// Token: 0x060033CA RID: 13258 RVA: 0x000A03C9 File Offset: 0x0009E5C9
	public void OnSelect(BaseEventData eventData)
	{
		this.OnSelectCommon(eventData);
	}

	// Token: 0x060033CB RID: 13259 RVA: 0x000DF2B6 File Offset: 0x000DD4B6
	public void OnPointerDown(PointerEventData eventData)
	{
		AllGameManagers.Instance.GetSoundManager().PlaySfx("UI_ClickSliderHandle", AudioSfxPriority.Normal, false, 0f);
	}

	// Token: 0x060033CC RID: 13260 RVA: 0x0001AA3F File Offset: 0x00018C3F
	public override SoundManager.ButtonAudioType GetButtonHighlightedAudioType()
	{
		return SoundManager.ButtonAudioType.Light;
	}

	// Token: 0x04002379 RID: 9081
	[SerializeField]
	private TMP_Text valueLabel;

	// Token: 0x0400237A RID: 9082
	[SerializeField]
	private TMP_Text minLabel;

	// Token: 0x0400237B RID: 9083
	[SerializeField]
	private TMP_Text maxLabel;

	// Token: 0x0400237C RID: 9084
	[Space]
	[SerializeField]
	private ColorSwapper disabledColorSwapper;

	// Token: 0x0400237D RID: 9085
	[SerializeField]
	private Image disabledOverlayImage;

	// Token: 0x0400237F RID: 9087
	private int min;

	// Token: 0x04002380 RID: 9088
	private int max;

	// Token: 0x04002381 RID: 9089
	private Slider _slider;

	// Token: 0x04002384 RID: 9092
	[Space]
	[SerializeField]
	private bool valueChangeAudible = true;

	// Token: 0x04002385 RID: 9093
	[SerializeField]
	[HideInInspector]
	private Navigation _cachedNavigation;

	// Token: 0x04002386 RID: 9094
	public Signal<int> ValueChangedSignal { get; } = new Signal<int>();
}
