/*
 * Shows the pyre's HP as a count label, a fill image and an optional full-health glow, animating
 * changes with a shake, a count tween, a color flash, VFX and sound. hpTotal is the shared
 * maximum: SetHP and HandleHPChanged set it before the count is shown, ShowCount clamps to it, and
 * the fill divides by it. Hovering switches the label between the bare count and a localized
 * count-with-total format. A separate activation particle effect can be swapped per prefab and
 * played on demand.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public sealed class TowerHPUI : HudCountUI, IGameUISubComponent
{
    [SerializeField]
    [AssertNotNull]
    private Image fill;
    [SerializeField]
    [AssertNotNull]
    private Image pyreHeart;
    [SerializeField]
    [AssertNotNull]
    private Sprite fragileSprite;
    [SerializeField]
    private Image glow;
    /// <summary>
    /// Serialized default for the label mode; SetHovered overwrites it at runtime.
    /// </summary>
    [SerializeField]
    private bool showTotal;
    
    [SerializeField, LocalizedTextKey()]
    private string healthBarTextKey = string.Empty;
    [SerializeField, AssertNotNull]
    private ParticleSystem healthAddedVFX;
    [SerializeField, AssertNotNull]
    private ParticleSystem healthLostVFX;

    [SerializeField]
    private TooltipProviderComponent tooltipProvider; 
    [SerializeField]
    private GameUISelectableButton pyreButton;
    
    /// <summary>
    /// Captured in Awake so CancelChangeAnimation can undo the offset left by an interrupted shake
    /// tween.
    /// </summary>
    private Vector3 initialLocalPosition;
    /// <summary>
    /// Remembers which prefab spawned activatedVfx, so SetActivatedVfx can skip re-instantiating
    /// the same prefab.
    /// </summary>
    private GameObject activatedVfxPrefab;
    private ParticleSystem activatedVfx;
    private int hpTotal;
    
    public override RewardType rewardType => RewardType.Health;

    void Awake()
    {
        this.initialLocalPosition = transform.localPosition;
    }

    private void OnDestroy()
    {
        if (activatedVfx != null)
        {
            Destroy(activatedVfx);
        }
    }

    /// <summary>
    /// hpTotal is stored before Set so the clamp and fill in ShowCount already use the new maximum.
    /// </summary>
    public void SetHP(int setHP, int totalHP)
    {
        this.hpTotal = totalHP;
        Set(setHP);
    }

    /// <summary>
    /// Writes trueCount directly and then calls Refresh, instead of going through Set.
    /// </summary>
    public void HandleHPChanged(SaveManager.PyreHPChangedSignalData data)
    {
        this.hpTotal = data.totalHP;
        trueCount = data.newHP;
        Refresh();
    }

    /// <summary>
    /// Redraws the current true count immediately so the label changes format as soon as hover
    /// changes.
    /// </summary>
    public void SetHovered(bool hovering)
    {
        showTotal = hovering;
        ShowCount(trueCount);
    }

    public void SetPyreSprite(Sprite pyreSprite)
    {
        this.pyreHeart.sprite = pyreSprite;
    }

    /// <summary>
    /// A different prefab, including null, destroys the existing instance; passing the same prefab
    /// keeps the current instance. A new instance is created only when the prefab has a
    /// ParticleSystem on its root. Otherwise activatedVfx stays null and activatedVfxPrefab keeps
    /// its old value.
    /// </summary>
    public void SetActivatedVfx(GameObject activatedVfxPrefabNew)
    {
        if (this.activatedVfx != null && this.activatedVfxPrefab != activatedVfxPrefabNew) 
        {
            Destroy(this.activatedVfx);
            this.activatedVfx = null;
        }
        if (this.activatedVfx == null && activatedVfxPrefabNew != null && activatedVfxPrefabNew.GetComponent<ParticleSystem>() != null)
        {
            GameObject obj = Instantiate(activatedVfxPrefabNew, transform);
            activatedVfx = obj.GetComponent<ParticleSystem>();
            this.activatedVfxPrefab = activatedVfxPrefabNew;
        }
    }
    
    /// <summary>
    /// Passing false leaves the current sprite in place; restoring a normal sprite goes through
    /// SetPyreSprite.
    /// </summary>
    public void SetFragile(bool fragile)
    {
        if (fragile)
        {
            pyreHeart.sprite = fragileSprite;
        }
    }
    
    public void SetAdditionalTooltip(TooltipContent additionalTooltip)
    {
        if (tooltipProvider != null)
        {
            tooltipProvider.AddTooltip(additionalTooltip, true);
        }
    }
    
    /// <summary>
    /// Receives fractional values from the count tween in DoChangeAnimation, so the fill moves
    /// smoothly between whole numbers.
    /// </summary>
    protected override void UpdateCount(float count)
    {
        base.UpdateCount(count);
        SetFillAmount(count);
    }

    /// <summary>
    /// Clamps to hpTotal before displaying. Example: hpTotal 10 and count 12 show 10, fill 1.0, and
    /// the glow on. The glow is on only when the shown count reaches the total.
    /// </summary>
    protected override void ShowCount(int count)
    {
        count = Mathf.Min(count, hpTotal);
        currentlyDisplayedCount = count;
        if (showTotal)
        {
            countLabel.SetTextSafe(healthBarTextKey.Localize(), count, hpTotal);
        }
        else
        {
            countLabel.SetTextSafe("{0}", count);
        }
        SetFillAmount(count);
        if (glow != null)
        {
            glow.gameObject.SetActive(count >= hpTotal);
        }
    }

    /// <summary>
    /// Caps an incoming reward to the room left below the maximum. Example: hpTotal 10, displayed
    /// 7, reward 5 gives 3.
    /// </summary>
    protected override int GetAdjustedRewardCount(int count)
    {
        return Mathf.Min(count, hpTotal - currentlyDisplayedCount);
    }

    protected override void CancelChangeAnimation()
    {
        base.CancelChangeAnimation();
        transform.localPosition = initialLocalPosition;
    }

    /// <summary>
    /// The delayed call at time 0 fires the VFX and sound. The shake is appended after it and lasts
    /// twice the reward-receive duration. The count tween is inserted at 0 so it runs alongside the
    /// shake for 0.5 seconds. On a loss the label turns negativeColor at once and tweens back to
    /// defaultColor after COLOR_TWEEN_DELAY; this is skipped when both colors are the same.
    /// </summary>
    protected override void DoChangeAnimation(int prevCount, int newCount)
    {
        changeSequence = DOTween.Sequence();
        changeSequence.Append(DOVirtual.DelayedCall(0, () =>
        {
            OnChangeAnimationBegin(prevCount, newCount);
        }));
        changeSequence.Append(transform.DOShakePosition(FloatingRewardReceiver.RECEIVE_REWARD_ANIMATION_DURATION * 2f,
            5f));

        changeSequence.Insert(0f,
            DOVirtual.Float(prevCount, newCount, 0.5f, (f) =>
            {
                UpdateCount(f);
            }));
        
        if (newCount < prevCount && defaultColor != negativeColor)
        {
            countLabel.color = negativeColor;
            changeSequence.Insert(COLOR_TWEEN_DELAY,
                countLabel.DOColor(defaultColor, COLOR_TWEEN_DURATION));
        }
    }

    /// <summary>
    /// Reaching exactly hpTotal plays the heal effect even when the count did not rise. Example:
    /// total 10 going from 10 to 10 plays heal. Nothing plays while the object is inactive in the
    /// hierarchy.
    /// </summary>
    protected override void OnChangeAnimationBegin(int prevCount, int newCount)
    {
        if (gameObject.activeInHierarchy)
        {
            if (newCount > prevCount || newCount == hpTotal)
            {
                healthAddedVFX.Play();
                SoundManager.PlaySfxSignal.Dispatch("HUD_PyreHeal");
            }
            else if (newCount < prevCount)
            {
                healthLostVFX.Play();
                SoundManager.PlaySfxSignal.Dispatch("HUD_PyreDamage");
            }
        }
    }

    /// <summary>
    /// Lets a count equal to the maximum always trigger a change, which pairs with the full-health
    /// heal case in OnChangeAnimationBegin.
    /// </summary>
    protected override bool AllowCountToTriggerChange(int count)
    {
        if (count == hpTotal)
        {
            return true;
        }
        return base.AllowCountToTriggerChange(count);
    }


    /// <summary>
    /// The hpTotal check avoids dividing by zero before a total is set; the fill keeps its previous
    /// amount in that case.
    /// </summary>
    private void SetFillAmount(float count)
    {
        if (fill && hpTotal > 0)
        {
            fill.fillAmount = count / hpTotal;
        }
    }

    public void HandlePyreActivated()
    {
        if (activatedVfx != null)
        {
            activatedVfx.Play();
        }
    }
    
    /// <summary>
    /// Forwards input handling to pyreButton, which carries no AssertNotNull check.
    /// </summary>
    public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        return pyreButton.TryTrigger(mapping, triggeredUI, triggeredMappingID);
    }
}
