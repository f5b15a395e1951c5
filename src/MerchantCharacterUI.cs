/*
 * Drives a merchant's Spine character and speech bubble: a greeting, thank-you lines after
 * purchases, idle chatter, and a reaction when clicked many times. Lines come from two bags,
 * thanks and chatter, which are drawn without repetition and refilled once empty. ShowChatter
 * tweens the bubble in, triggers the character animation and sound when that tween starts, fades
 * the bubble out after the show time and arms idleCountdown. Update then alternates between a
 * fidget animation and another chatter line each time the countdown expires. Sounds are throttled
 * by sfxTimeout, which only drops when UpdateSFXTimer is called. Initialize must run first, since
 * the other methods read data and timingData.
 */
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Spine;
using Spine.Unity;
using LansaLix;

public sealed class MerchantCharacterUI : MonoBehaviour, IProvider, IGameUISubComponent
{
    /// <summary>
    /// False when no data is assigned.
    /// </summary>
    public bool CanGiveBotherAchievement => data?.canGiveBotherAchievement ?? false;

    [SerializeField] private CanvasGroup speechBubble;
    [SerializeField] private TMP_Text speechBubbleLabel;
    [SerializeField] private Component skeletonAnimation;

    public Signal onBotheredSignal = new Signal();

    private IAnimationStateComponent characterAnimation;
    private MerchantCharacterData data;

    private float idleCountdown;
    private float sfxTimeout;
    private bool fidgetNext;
    private SaveManager saveManager;
    private BalanceData.AnimationTimingData timingData;

    private List<MerchantCharacterData.MerchantChatter> unusedThanks = new List<MerchantCharacterData.MerchantChatter>();
    private List<MerchantCharacterData.MerchantChatter> unusedChatter = new List<MerchantCharacterData.MerchantChatter>();

    public void Start()
    {
        // Registers with DepInjector so other components can receive this instance; it is removed
        // again in OnDestroy.
        DepInjector.AddProvider(this);
    }

    private void OnDestroy()
    {
        DepInjector.Remove<MerchantCharacterUI>(this);
        // Kills the bubble's scale and fade tweens so their callbacks do not run against a
        // destroyed object.
        speechBubble?.transform.DOKill();
        speechBubble?.DOKill();
    }

    private const float GREETING_DELAY = 0.5f;
    private const float BUBBLE_IN_DURATION = 0.25f;
    private const float BUBBLE_OUT_DURATION = 0.05f;
    private const int CLICKS_UNTIL_BOTHERED = 30;

    void Update()
    {
        if(idleCountdown > 0)
        {
            idleCountdown -= Time.deltaTime;
            if(idleCountdown <= 0)
            {
                // Fidget plays only when the skeleton actually contains that animation; otherwise
                // this turn falls back to a chatter line. fidgetNext flips either way.
                if(fidgetNext
                    && characterAnimation.AnimationState.Data.SkeletonData.FindAnimation(
                        data.GetAnimationName(MerchantCharacterData.MerchantAnimation.Fidget)) != null)
                {
                    PlayAnimation(MerchantCharacterData.MerchantAnimation.Fidget, MerchantCharacterData.MerchantChatterSFX.NONE);
                    // A fidget does not go through ShowChatter, so the countdown is re-armed here
                    // with the same show-plus-idle length.
                    idleCountdown = timingData.merchantChatterShowTime + timingData.merchantChatterIdleTime;
                }
                else
                {
                    ShowUnusedLine(unusedChatter, data?.chatter);
                }
                fidgetNext = !fidgetNext;
            }
        }
    }

    public void UpdateSFXTimer()
    {
        // Update does not decrement this timer; it only advances when UpdateSFXTimer is called.
        if(sfxTimeout > 0)
        {
            sfxTimeout -= Time.deltaTime;
        }
    }

    public void Initialize(MerchantCharacterData data, BalanceData.AnimationTimingData timingData, SaveManager saveManager)
    {
        this.data = data;
        this.saveManager = saveManager;
        characterAnimation = skeletonAnimation as IAnimationStateComponent;
        // Only a SkeletonGraphic gets its data asset swapped and rebuilt; any other component
        // keeps its current skeleton.
        if(skeletonAnimation is SkeletonGraphic skeletonAnim)
        {
            if(data?.characterAnimationAsset != null)
            {
                skeletonAnim.skeletonDataAsset = data.characterAnimationAsset;
                skeletonAnim.Clear();
                skeletonAnim.Initialize(true);
            }
        }
        this.timingData = timingData;

        // Resets the bother counter and hides the bubble, so a reused UI starts fresh.
        numClicks = 0;
        speechBubble.alpha = 0f;
    }

    public void ShowGreeting()
    {
        var gree = data?.greetings?.RandomElement(RngId.Chatter);
        if(gree != null)
        {
            // The greeting is delayed by GREETING_DELAY and shown for the normal length.
            ShowChatter(gree, GREETING_DELAY, 1f);
        }
    }

    public void HandleGoodPurchased()
    {
        ShowUnusedLine(unusedThanks, data?.thanks);
    }

    private int numClicks;
    public bool HandleInput(CoreInputControlMapping mapping, InputManager.Controls triggeredMappingID)
    {
        if (InputHelper.IsClickInput(triggeredMappingID, mapping))
        {
            // Clicks are counted up to 30. On the 30th, the bothered signal fires and the count
            // resets, so every 30th click triggers it again.
            if(numClicks < CLICKS_UNTIL_BOTHERED) // We don't care about any other clicks after this point.
            {
                numClicks++;
                if(numClicks == CLICKS_UNTIL_BOTHERED)
                {
                    onBotheredSignal.Dispatch();
                    if(!string.IsNullOrEmpty(data?.bothered?.dialogue))
                    {
                        sfxTimeout = 0; // Force playing the SFX, even if we *just* said something.
                        // The bothered line stays up 2.25 times the normal show time, with no
                        // extra delay: a show time of 3 s becomes 6.75 s.
                        ShowChatter(data.bothered, 0f, 2.25f);
                    }
                    numClicks = 0; // Restart the click count.
                }
                else if(sfxTimeout <= 0f) // Only show a chatter if we're not muted.
                {
                    // Ordinary clicks draw a line only while sounds are not throttled, so rapid
                    // clicking does not spam bubbles.
                    ShowUnusedLine(unusedChatter, data?.chatter);
                }
            }
            // Any click counts as handled, even when nothing is shown.
            return true;
        }
        return false;
    }

    void ShowUnusedLine(List<MerchantCharacterData.MerchantChatter> unusedLines, List<MerchantCharacterData.MerchantChatter> linesData)
    {
        // The bag is refilled only once it is empty, so each line is used once per cycle.
        if(unusedLines.Count <= 0 && !linesData.IsNullOrEmpty()) // Replenish the lines if they're empty.
        {
            unusedLines.AddRange(linesData);
        }

        if(unusedLines.Count > 0)
        {
            var thanks = unusedLines.RandomElement(RngId.Chatter);
            // The drawn line is removed even if it has no translation, so an untranslated line is
            // skipped without showing for the rest of the cycle.
            unusedLines.Remove(thanks);
            if(LocalizationExtensions.HasTranslation(thanks.dialogue))
            {
                ShowChatter(thanks);
            }
        }
    }

    void ShowChatter(MerchantCharacterData.MerchantChatter chatter, float delay = 0, float lengthMultiplier = 1f)
    {
        speechBubbleLabel.SetTextSafe(chatter.dialogue.Localize());

        speechBubble.transform.DOKill();

        // The bubble starts at zero scale, so it stays invisible during the delay even though
        // alpha is set to 1 below.
        GameObjectUtil.SetScale(speechBubble.transform, 0f);

        speechBubble.transform.DOScale(1f, BUBBLE_IN_DURATION).SetEase(Ease.OutBack)
            .SetDelay(delay).OnStart(() => {
                // We play the animation along with the speech bubble animation
                PlayAnimation(chatter.animation, chatter.chatterSfx);
            });

        speechBubble.DOKill();
        speechBubble.alpha = 1f;
        // The fade starts after the delay plus the show time times the multiplier, and lasts 0.05
        // s.
        speechBubble.DOFade(0f, BUBBLE_OUT_DURATION).SetDelay(delay + timingData.merchantChatterShowTime * lengthMultiplier);

        // The idle countdown ignores lengthMultiplier: with a delay of 0.5, show time 3 and idle
        // time 5, the next idle action comes 8.5 s later.
        idleCountdown = delay +
            timingData.merchantChatterShowTime + timingData.merchantChatterIdleTime;
    }

    private void PlayAnimation(MerchantCharacterData.MerchantAnimation animation, MerchantCharacterData.MerchantChatterSFX sfxName)
    {
        if(characterAnimation is null)
        {
            return;
        }

        // NONE and Idle leave the current animation alone. Any other value switches only if it
        // differs from the current track-0 animation and exists in the skeleton.
        switch(animation)
        {
            case MerchantCharacterData.MerchantAnimation.NONE:
            case MerchantCharacterData.MerchantAnimation.Idle:
                break;
            default:
                string currentAnimationName = characterAnimation.AnimationState.GetCurrent(0)?.Animation?.Name;
                string newAnimationName = data.GetAnimationName(animation);
                if (currentAnimationName != newAnimationName
                    && characterAnimation.AnimationState.Data.SkeletonData.FindAnimation(newAnimationName) != null)
                {
                    characterAnimation.AnimationState.SetAnimation(0, newAnimationName, false);
                }
                break;
        }

        // The sound still plays when the animation switch is skipped.
        PlaySFX(sfxName);

        // Queues a looping Idle on track 0 after whatever is playing, so the character returns to
        // idle.
        characterAnimation.AnimationState.AddAnimation(0, data.GetAnimationName(MerchantCharacterData.MerchantAnimation.Idle), true, 0);
    }

    public void PlaySFX(MerchantCharacterData.MerchantChatterSFX sfxName, bool ignoreSfxTimeout = false)
    {
        // ignoreSfxTimeout bypasses the throttle; either way, a played cue restarts the timeout
        // from data.SfxTimeout.
        if(ignoreSfxTimeout || CanPlaySFX())
        {
            SoundManager.PlaySfxSignal.Dispatch(MerchantCharacterData.GetSFXCue(sfxName));

            sfxTimeout = data.SfxTimeout;
        }
    }

    private bool CanPlaySFX()
    {
        return sfxTimeout <= 0f;
    }
}
