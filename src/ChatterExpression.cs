/*
 * A single pooled speech bubble. Express attaches it to a character, chooses its placement and
 * tail, then schedules a delayed pop-in and a later shrink-out whose completion hands the instance
 * back to the Chatter pool. An instance serves one character at a time: a non-null
 * associatedCharacter marks it busy, and OnExpressingComplete clears it. The character's clear
 * signal can end the bubble early. Reset kills tweens and unhooks that listener before the
 * instance is pooled or destroyed.
 */
using System.Collections.Generic;
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChatterExpression : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI text;

    [SerializeField]
    private RectTransform internalCanvasTrans;

    [SerializeField]
    private CanvasGroup canvasGroup;

    [SerializeField]
    private GameObject leftTail;

    [SerializeField]
    private GameObject rightTail;

    [SerializeField]
    private GameObject sideLeftTail;

    [SerializeField]
    private GameObject sideRightTail;

    [SerializeField]
    private Vector2 topOffset;

    [SerializeField]
    private Vector2 sideOffset;

    private const float MinChatterHideDelay = 1.7f;

    private const float MaxChatterHideDelay = 3.2f;

    private const float DelayPerChar = 0.04f;

    private Chatter chatter;

    private Tween showTween;

    private Tween hideTween;

    private CharacterState associatedCharacter;

    private ChatterExpressionType expressionType;

    private void OnDestroy()
    {
        Reset();
    }

    /// <summary>
    /// Reading time is 0.04 s per character, clamped to 1.7–3.2 s. Examples: 10 characters gives
    /// 0.4, raised to 1.7; 60 gives 2.4; 100 gives 4.0, capped at 3.2.
    /// </summary>
    public static float GetChatterDelay(string content)
    {
        return Mathf.Min(Mathf.Max(MinChatterHideDelay, content.Length * DelayPerChar), MaxChatterHideDelay);
    }

    /// <summary>
    /// Refuses an instance that is still bound to a character. Otherwise the bubble is parented to
    /// the character, placed at its chatter anchor or at the CharacterTop VFX point, and moved to a
    /// side layout when that spot is near the top of the screen.
    /// </summary>
    public void Express(Chatter setChatter, ChatterExpressionType expressionType, CharacterState character, float delay, string translatedText)
    {
        if (associatedCharacter != null)
        {
            Log.Error(LogGroups.Gameplay, "Chatter expression already associated with another character.");
            return;
        }
        if (PopupNotificationManagerBase.ArePopupsSilencedForTFBDeath())
        {
            return;
        }
        bool sideConfiguration = false;
        chatter = setChatter;
        this.expressionType = expressionType;
        TextMeshProHelper.SetTextSafe(text, translatedText);
        associatedCharacter = character;
        associatedCharacter.ChatterClearedSignal.AddListener(OnCharacterCleared);
        base.transform.SetParent(character.transform);
        ConfigureForTeam(character.GetTeamType(), sideConfiguration);
        RectTransform chatterAnchor = character.GetCharacterUI().GetChatterAnchor();
        // Converts the anchor's world position into the character's local space, because the
        // bubble is now its child.
        base.transform.localPosition = character.transform.InverseTransformPoint(chatterAnchor.position);
        List<Vector3> locationsOut = new List<Vector3>();
        character.GetCharacterUI().GetVfxPositions(locationsOut, VfxAtLoc.Location.CharacterTop);
        if (locationsOut.Count > 0)
        {
            base.transform.position = locationsOut[0];
        }
        if (Camera.main != null)
        {
            Vector3 vector = Camera.main.WorldToViewportPoint(base.transform.position);
            float num = 0.22f;
            // With the 0.22 margin, a viewport y above 0.78 counts as too close to the top; the
            // bubble then uses the side tail and the side-forward VFX point.
            if (vector.y > 1f - num)
            {
                sideConfiguration = true;
                ConfigureForTeam(character.GetTeamType(), sideConfiguration);
                locationsOut.Clear();
                character.GetCharacterUI().GetVfxPositions(locationsOut, VfxAtLoc.Location.CharacterSideFwdCenter);
                if (locationsOut.Count > 0)
                {
                    base.transform.position = locationsOut[0];
                }
            }
        }
        associatedCharacter.GetCharacterUI().DoTalkAnimation();
        AnimateIn(delay);
        // Both calls count from the same start, so the bubble appears after delay and starts
        // hiding after delay plus the reading time.
        AnimateOut(delay + GetChatterDelay(translatedText));
        associatedCharacter.GetCharacterUI().EndTalkOrHoverAnimation();
    }

    /// <summary>
    /// Unhooks the character listener and kills all tweens; it neither deactivates nor unparents
    /// the object.
    /// </summary>
    public void Reset()
    {
        associatedCharacter?.ChatterClearedSignal.RemoveListener(OnCharacterCleared);
        showTween?.Kill();
        showTween = null;
        hideTween?.Kill();
        canvasGroup?.DOKill();
        base.transform?.DOKill();
    }

    public void AnimateIn(float delay = 0f)
    {
        // Kept hidden until the delayed call fires, then it pops from half scale to full over 0.2
        // s with an overshoot ease.
        base.gameObject.SetActive(value: false);
        showTween?.Kill();
        showTween = DOVirtual.DelayedCall(delay, delegate
        {
            base.gameObject?.SetActive(value: true);
            if (base.transform)
            {
                base.transform.localScale = Vector3.one * 0.5f;
                base.transform.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack);
            }
            showTween = null;
        });
    }

    /// <summary>
    /// The fade begins after 0.2 s and lasts 0.1 s, while the scale lasts 0.3 s, so both end
    /// together. The scale's completion returns the bubble to the pool.
    /// </summary>
    public void AnimateOut(float delay = 0f)
    {
        hideTween?.Kill();
        hideTween = DOVirtual.DelayedCall(delay, delegate
        {
            canvasGroup?.DOFade(0f, 0.1f).SetDelay(0.2f);
            base.transform?.DOScale(Vector3.one * 0.5f, 0.3f).SetEase(Ease.InBack).OnComplete(OnExpressingComplete);
        });
    }

    /// <summary>
    /// Monsters use their offset as given with the left tail; other teams mirror x and use the
    /// right tail. Example: topOffset (40, 20) places monsters at (40, 20) and others at (-40, 20).
    /// </summary>
    private void ConfigureForTeam(Team.Type teamType, bool sideConfiguration)
    {
        Vector3 localPosition = internalCanvasTrans.localPosition;
        if (teamType == Team.Type.Monsters)
        {
            localPosition.x = (sideConfiguration ? sideOffset.x : topOffset.x);
            localPosition.y = (sideConfiguration ? sideOffset.y : topOffset.y);
            internalCanvasTrans.localPosition = localPosition;
            leftTail.SetActive(!sideConfiguration);
            rightTail.SetActive(value: false);
            sideLeftTail.SetActive(sideConfiguration);
            sideRightTail.SetActive(value: false);
            return;
        }
        localPosition.x = (sideConfiguration ? (0f - sideOffset.x) : (0f - topOffset.x));
        localPosition.y = (sideConfiguration ? sideOffset.y : topOffset.y);
        internalCanvasTrans.localPosition = localPosition;
        leftTail.SetActive(value: false);
        rightTail.SetActive(!sideConfiguration);
        sideLeftTail.SetActive(value: false);
        sideRightTail.SetActive(sideConfiguration);
    }

    /// <summary>
    /// When the clear is not immediate and the pop-in is still pending, this does nothing and the
    /// bubble runs its normal course. Otherwise the scheduled hide is cancelled and the bubble
    /// finishes now.
    /// </summary>
    private void OnCharacterCleared(bool immediate)
    {
        if (immediate || showTween == null || showTween.IsComplete())
        {
            if (hideTween != null)
            {
                hideTween.Kill();
                hideTween = null;
            }
            OnExpressingComplete();
        }
    }

    /// <summary>
    /// Scale and alpha are restored so the next use starts from full size and opacity; then the
    /// bubble is hidden, detached and released.
    /// </summary>
    private void OnExpressingComplete()
    {
        if (associatedCharacter != null)
        {
            associatedCharacter?.ChatterClearedSignal.RemoveListener(OnCharacterCleared);
            associatedCharacter = null;
        }
        if (base.transform)
        {
            base.transform.localScale = Vector3.one;
        }
        if (canvasGroup)
        {
            canvasGroup.alpha = 1f;
        }
        base.gameObject?.SetActive(value: false);
        base.transform.SetParent(null);
        chatter?.ReleaseExpression(this);
    }
}
