/*
 * Shows the buttons for sharing a challenge: one opens the challenge in an editable details screen
 * and one copies its sharecode to the system clipboard. Initialize stores the challenge and screen
 * manager and builds a reusable highlight animation. SetActive switches both buttons together, and
 * the copy button also depends on a platform check. ApplyScreenInput routes button presses, and
 * OnDestroy kills the tween.
 */
using DG.Tweening;
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class ChallengeSharingOptionsUI : MonoBehaviour
{
    [SerializeField, AssertNotNull] private GameUISelectableButton customizeChallengeButton;
    [SerializeField, AssertNotNull] private GameUISelectableButton copySharecodeButton;

    [SerializeField, AssertNotNull] private Transform detailsRoot;
    [SerializeField, AssertNotNull] private Image shareIcon;
    [SerializeField, AssertNotNull] private TextMeshProUGUI sharecodeText;
    [SerializeField, AssertNotNull] private Color highlightColor;

    /// <summary>
    /// Both buttons stay hidden until SetActive(true) is called.
    /// </summary>
    private bool isActive = false;
    
    private ChallengeData challengeData;
    private ScreenManager screenManager;
    private Sequence highlightAnimationSequence;
    
    public void Initialize(ChallengeData challengeData, ScreenManager screenManager)
    {
        this.challengeData = challengeData;
        this.screenManager = screenManager;
        
        RefreshButtons();

        // Created only on the first Initialize, so repeated calls reuse one tween instead of
        // stacking new ones.
        highlightAnimationSequence ??= CreateHighlightAnimationSequence();
    }

    private void OnDestroy()
    {
        highlightAnimationSequence?.Kill();
        highlightAnimationSequence = null;
    }

    public void SetActive(bool setActive)
    {
        isActive = setActive;
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        customizeChallengeButton.gameObject.SetActive(isActive);
        
        // The copy button needs both the platform's feedback-call-to-action permission and an
        // active panel.
        copySharecodeButton.gameObject.SetActive(AppManager.PlatformServices.IsFeedbackCtaAllowed() && isActive);
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        // isActiveAndEnabled is Unity's check that the component is enabled and its GameObject
        // active in the hierarchy, so a hidden panel ignores input.
        if (isActiveAndEnabled && challengeData != null)
        {
            if (customizeChallengeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                // Without a screen manager the customize press is not consumed and the copy button
                // is checked next.
                if (screenManager != null)
                {
                    screenManager.ShowChallengeDetailsScreen(screen =>
                    {
                        if (screen is ChallengeDetailsScreen challengeDetailsScreen)
                        {
                            // The screen opens the shared challenge as a Share run with the
                            // editable flag set to true.
                            challengeDetailsScreen.SetChallenge(RunType.Share, challengeData, true);
                        }
                    });
                    return true;
                }
            }
            
            if (copySharecodeButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
            {
                if (challengeData != null)
                {
                    // While the highlight is still playing, a second press is consumed but copies
                    // nothing and does not restart the animation.
                    if (!highlightAnimationSequence.IsPlaying())
                    {
                        GUIUtility.systemCopyBuffer = challengeData.GetSharecodeOrID();
                        highlightAnimationSequence.Restart();
                    }
                    return true;
                }
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Builds a paused, non-auto-killed sequence. The copy button is disabled, the details scale to
    /// 1.1 while the text and icon tint to the highlight color over 0.2 s, and a sound plays. Then
    /// both return to scale 1 and white over another 0.2 s, and the button is re-enabled on
    /// completion.
    /// </summary>
    private Sequence CreateHighlightAnimationSequence()
    {
        Sequence sequence = DOTween.Sequence();

        // Start
        sequence.AppendCallback(() =>
        {
            copySharecodeButton.interactable = false;
        });
            
        // Pop
        sequence.Append(detailsRoot.DOScale(1.1f, 0.2f).SetEase(Ease.OutQuad));
            
        // Color
        sequence.Join(sharecodeText.DOColor(highlightColor, 0.2f).SetEase(Ease.OutQuad));
        sequence.Join(shareIcon.DOColor(highlightColor, 0.2f).SetEase(Ease.OutQuad));
            
        // Sound
        sequence.AppendCallback(() =>
        {
            SoundManager.PlaySfxSignal.Dispatch("UI_MultiplayerNotif");
        });
            
        // Shrink
        sequence.Append(detailsRoot.DOScale(1f, 0.2f).SetEase(Ease.InQuad));
            
        // Color back
        sequence.Join(sharecodeText.DOColor(Color.white, 0.2f).SetEase(Ease.InQuad));
        sequence.Join(shareIcon.DOColor(Color.white, 0.2f).SetEase(Ease.InQuad));

        // End
        sequence.OnComplete(() =>
        {
            copySharecodeButton.interactable = true;
        });
            
        // Final setting
        sequence.SetAutoKill(false);
        sequence.Pause();
        return sequence;
    }
}
