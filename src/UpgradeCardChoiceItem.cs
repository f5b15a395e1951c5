/*
 * Shows a card as it will look after an upgrade, as one of the choices on an upgrade screen. Set
 * draws the post-upgrade card state with the mastery of the pre-upgrade card and shows the
 * upgrade's title. It keeps the upgrade VFX hidden until GetUpgradeVFXSequence turns it on and
 * plays it. SetFocused runs a focus tween and adds an edge highlight only for navigation input,
 * and the stored tween is killed if the object is destroyed.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;

public sealed class UpgradeCardChoiceItem : CardChoiceItem, IDataView<ChampionUpgradeScreen.UpgradeData>, IDataViewBase
{
	public ChampionUpgradeScreen.UpgradeData upgradeData { get; private set; }

	private void Awake()
	{
		this.rectTransform = base.GetComponent<RectTransform>();
		this.initialSizeDelta = this.rectTransform.sizeDelta;
	}

	private void OnDestroy()
	{
		// When no focus tween was ever started, there is nothing to kill.
		Tween tween = this.tween;
		if (tween == null)
		{
			return;
		}
		tween.Kill(false);
	}

	public void Set(ChampionUpgradeScreen.UpgradeData data, int index)
	{
		bool flag = data == null;
		// Null data clears the item through Clear, which also resets upgradeData.
		if (flag)
		{
			this.Clear();
		}
		else
		{
			this.upgradeData = data;
			this.cardUI.SetUIState(CardUI.CardUIState.Screen);
			// Mastery is read from the pre-upgrade card, while the drawn state comes from the
			// post-upgrade card.
			this.cardUI.ApplyStateToUI(data.postCardState, null, null, null, null, data.saveManager, data.saveManager.GetMastery(data.preCardState), true, false, null, null, null);
			this.cardUI.UpdateTextContent(data.postCardState, null, true);
			base.gameObject.SetActive(true);
			this.interactable = true;
			TextMeshProHelper.SetLocKey(this._upgradeNameLabel, data.upgradeState.GetUpgradeTitleKey());
			bool hasUpgradeVfx = this._upgradeVFX != null;
			if (hasUpgradeVfx)
			{
				// The VFX starts hidden so that it only appears when the upgrade sequence plays.
				this._upgradeVFX.gameObject.SetActive(false);
			}
		}
	}

	public override void Clear()
	{
		base.Clear();
		this.upgradeData = null;
	}

	public void HideLabel()
	{
		this._upgradeNameLabel.gameObject.SetActive(false);
	}

	public void SetFocused(bool focused)
	{
		// Each call replaces the stored tween, so only the most recent one is killed in OnDestroy.
		this.tween = DraftScreenBase.DoFocusTween(this.cardUI.contentTransform, focused);
		// Under pointer input, focus only tweens the card, and the edge highlight stays off.
		bool flag = focused && InputManager.Inst.currentInputModeUsesNavigation;
		if (flag)
		{
			this.cardUI.SetEdgeFxActive(CardUI.EdgeHighlight.Selected, true);
		}
		else
		{
			this.cardUI.SetEdgeFxActive(CardUI.EdgeHighlight.Off, true);
		}
	}

	public Sequence GetUpgradeVFXSequence()
	{
		Sequence sequence = DOTween.Sequence();
		// The VFX object turns on as soon as the sequence is built, but the particles play only
		// when the sequence reaches the callback. The interval that follows holds the sequence for
		// the VFX duration, so steps appended after it wait for the effect to finish.
		this._upgradeVFX.gameObject.SetActive(true);
		sequence.AppendCallback(delegate()
		{
			this._upgradeVFX.GetParticleSystem().Play();
		});
		sequence.AppendInterval(this._upgradeVFX.GetDuration());
		return sequence;
	}

	[SerializeField]
	private TMP_Text _upgradeNameLabel;

	[SerializeField]
	private GameUISelectable _selectableArea;

	[SerializeField]
	private VFXData _upgradeVFX;

	[SerializeField]
	private float _selectedTweenOffset;

	[SerializeField]
	private float _selectedTweenDuration;

	private RectTransform rectTransform;

	private Vector2 initialSizeDelta;

	private Tween tween;
}
