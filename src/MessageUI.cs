/*
 * Shows a popup message with one DOTween sequence: it makes the text opaque, plays a sound, grows
 * the background from zero, holds, then shrinks it while fading the text, and finally deactivates
 * the object. The animationPlaying flag is true only from the start until the hold ends.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageUI : MonoBehaviour
{
    [SerializeField] 
    private TMP_Text message;

    [SerializeField] 
    private Transform background;

    public float MessageDuration => messageDuration;

    [SerializeField] 
    private float animationDuration = 0.5f;

    [SerializeField] 
    private float messageDuration = 2f;

    [SerializeField] 
    private AnimationCurve messageAnimation;
    
    [SerializeField] 
    private AnimationCurve fadeOutAnimation;

    [SerializeField]
    private AnimationCurve scaleDownAnimation;
    
    private bool animationPlaying;

    private Sequence _animationSequence;
    
    private void OnDestroy()
    {
        _animationSequence?.Kill();
    }

    public bool GetIsAnimationPlaying()
    {
        return animationPlaying;
    }

    public void ShowMessage(string messageText)
    {
        // Killing the old sequence first stops its OnComplete from hiding the new message.
        _animationSequence?.Kill();
        var color = message.color;
        color.a = 1;
        gameObject.SetActive(true);
        message.color = color;
        SoundManager.PlaySfxSignal.Dispatch("UI_BattleMessage");
        message.SetTextSafe(messageText);
        background.transform.localScale = new Vector3(0,0,0);
        animationPlaying = true;
        // Color is a struct, so this alters only the copy, which becomes the fade-out target.
        color.a = 0;
        _animationSequence = DOTween.Sequence();
        _animationSequence.Insert(0f, background.transform.DOScale(new Vector3(1.2f, 1.2f, 1.2f), animationDuration).SetEase(messageAnimation));
        // With the defaults (0.5 and 2), the hold lasts 1.5, so shrinking starts at 2 seconds.
        _animationSequence.AppendInterval(messageDuration - animationDuration);
        // The flag clears before the 0.3-second exit.
        _animationSequence.AppendCallback(() => { animationPlaying = false; });
        _animationSequence.Append(background.transform.DOScale(Vector3.zero, 0.3f).SetEase(scaleDownAnimation));
        _animationSequence.Join(message.DOColor(color, 0.3f).SetEase(fadeOutAnimation));
        _animationSequence.OnComplete(()=>
        {
            gameObject.SetActive(false);
        });
    }
}
