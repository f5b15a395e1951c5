/*
 * Card-like view for one endless mutator reward: Set stores the reward and shows the object,
 * Initialize fills the description from it, and Clear hides and empties it. Reveal shows the
 * description and icon through a flip tween, and the tooltip members report fixed placement that
 * can be turned off with EnableInteractivity. GetFloatingRewardPosition gives the screen point
 * that flying rewards aim for.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EndlessMutatorUI : MonoBehaviour, ITooltipProvider, IGameUISubComponent
{
    [SerializeField] 
    private TMP_Text descriptionLabel;
    [SerializeField] 
    private Image icon;

    public RewardData rewardData { get; private set; }
    public bool TooltipsEnabled { get; set; } = true;
    public TooltipSide TooltipSide { get; private set; } = TooltipSide.Right;
    public float TooltipSidePivot => 1;
    public float TooltipAdditionalOffset => 0;
    public float TooltipDelay => 0;
    public List<TooltipContent> Tooltips { get; } = new();
    
    public Signal ClearTooltipsSignal { get; } = new();

    private Canvas canvas;
    
    /// <summary>
    /// A null reward is stored, but the object's active state is left unchanged.
    /// </summary>
    public void Set(RewardData setRewardData)
    {
        rewardData = setRewardData;
        if (rewardData == null)
        {
            return;
        }
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Needs a non-null reward from Set first, because rewardData is read once the label exists.
    /// </summary>
    public void Initialize(SaveManager saveManager)
    {
        var description = descriptionLabel.OrNull();
        if (description == null)
        {
            return;
        }
        
        description.SetTextSafe(rewardData.GetDescriptionText(saveManager));
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        var description = descriptionLabel.OrNull();
        if (description == null)
        {
            return;
        }
        description.SetTextSafe(string.Empty);
    }    

    public void SetRevealed(bool revealed)
    {
        descriptionLabel.OrNull()?.gameObject.SetActive(revealed);
        icon.OrNull()?.gameObject.SetActive(revealed);
    }

    /// <summary>
    /// Squashes the object vertically to 10% over flipTime, reveals the content at the midpoint,
    /// then scales back to full over the same time. flipTime falls back to 0.2s when no
    /// AllGameManagers instance exists.
    /// </summary>
    public Tween AnimateReveal()
    {
        var flipTime = AllGameManagers.Instance == null ? 0.2f : AllGameManagers.Instance.GetAllGameData().GetBalanceData().GetAnimationTimingData().draftNonCardTimeToFlip;
        
        var sequence = DOTween.Sequence();
        sequence.Append(transform.DOScale(new Vector3(1, 0.1f, 1), flipTime).SetEase(Ease.InQuad));
        sequence.AppendCallback(() => SetRevealed(true));
        sequence.Append(transform.DOScale(1, flipTime).SetEase(Ease.OutQuad));
        return sequence;
    }

    /// <summary>
    /// Turning interactivity off also signals any tooltips already shown to clear.
    /// </summary>
    public void EnableInteractivity(bool interactive)
    {
        this.TooltipsEnabled = interactive;
        if (!interactive)
        {
            ClearTooltipsSignal.Dispatch();
        }
    }

    public void SetTooltipSide(TooltipSide setTooltipSide)
    {
        this.TooltipSide = setTooltipSide;
    }

    /// <summary>
    /// The parent canvas is looked up once and cached. With a world camera the icon position is
    /// converted to screen space; otherwise the raw world position is returned.
    /// </summary>
    public Vector3 GetFloatingRewardPosition()
    {
        if (canvas == null)
        {
            canvas = GetComponentInParent<Canvas>();
        }

        Vector3 position = icon.transform.position;
        if (canvas?.worldCamera != null)
        {
            position = canvas.worldCamera.WorldToScreenPoint(position);
        }
        return position;
    }
}
