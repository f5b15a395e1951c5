using UnityEngine;

/// <summary>
/// The "juice" of a card in the hand: how it is scaled when focused, the punch and jump of its
/// play animation, and the sway that its movement gives it.
/// </summary>
public sealed class CardJuiceController : MonoBehaviour
{
    [SerializeField]
    private float focusScale = 1.2f;

    [Header("Play animation")]
    [SerializeField]
    private float playPunchIntensity = 0.1f;
    [SerializeField]
    private float playPunchDuration = 0.2f;
    [SerializeField]
    private bool useAlternatePlayAnimationForSpawns;
    [SerializeField]
    private bool useAlternatePlayAnimationForEquipment;
    [SerializeField]
    private bool useAlternatePlayAnimationForTargetedEffects;
    [SerializeField]
    private float alternatePlayYOffset;
    [SerializeField]
    private float alternatePlayJumpIntensity = 50f;
    [SerializeField]
    private float alternatePlayScale = 0.5f;

    [Header("Motion sway")]
    [SerializeField, Tooltip("Degrees of tilt per canvas unit per second of horizontal speed.")]
    private float tiltPerSpeed = 0.02f;
    [SerializeField]
    private float maxTiltDegrees = 12f;
    [SerializeField, Tooltip("How fast the tilt follows the motion, per second.")]
    private float tiltSharpness = 12f;
    [SerializeField, Tooltip("The sway of a selected (dragged) card is scaled by this.")]
    private float selectedTiltMultiplier = 1.5f;

    private RectTransform swayTarget;
    private Vector3 lastPosition;
    private bool hasLastPosition;
    private float currentTilt;

    public float FocusScale => focusScale;
    public float PlayPunchIntensity => playPunchIntensity;
    public float PlayPunchDuration => playPunchDuration;
    public bool UseAlternatePlayAnimationForSpawns => useAlternatePlayAnimationForSpawns;
    public bool UseAlternatePlayAnimationForEquipment => useAlternatePlayAnimationForEquipment;
    public bool UseAlternatePlayAnimationForTargetedEffects => useAlternatePlayAnimationForTargetedEffects;
    public float AlternatePlayYOffset => alternatePlayYOffset;
    public float AlternatePlayJumpIntensity => alternatePlayJumpIntensity;
    public float AlternatePlayScale => alternatePlayScale;

    /// <summary>
    /// Where the last alternate play animation sent the card, in its parent's space.
    /// </summary>
    public Vector3 AlternatePlayAnimationTarget { get; set; }

    /// <summary>
    /// Tilts the card towards its horizontal motion since the last update, easing back upright as
    /// it slows down. Speed is measured in the canvas's units.
    /// </summary>
    public void UpdateMotionJuice(Canvas canvas, RectTransform cardRectTransform, bool isSelected)
    {
        if (cardRectTransform == null || Time.deltaTime <= 0f)
        {
            return;
        }
        if (swayTarget != cardRectTransform)
        {
            ResetJuice();
            swayTarget = cardRectTransform;
        }

        Vector3 position = cardRectTransform.position;
        if (!hasLastPosition)
        {
            lastPosition = position;
            hasLastPosition = true;
            return;
        }

        float scaleFactor = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        float horizontalSpeed = (position.x - lastPosition.x) / scaleFactor / Time.deltaTime;
        lastPosition = position;

        float targetTilt = Mathf.Clamp(-horizontalSpeed * tiltPerSpeed * (isSelected ? selectedTiltMultiplier : 1f), -maxTiltDegrees, maxTiltDegrees);
        currentTilt = Mathf.Lerp(currentTilt, targetTilt, Mathf.Clamp01(tiltSharpness * Time.deltaTime));
        cardRectTransform.localRotation = Quaternion.Euler(0f, 0f, currentTilt);
    }

    /// <summary>
    /// Puts the swaying card upright and forgets its motion.
    /// </summary>
    public void ResetJuice()
    {
        if (swayTarget != null)
        {
            swayTarget.localRotation = Quaternion.identity;
        }
        currentTilt = 0f;
        hasLastPosition = false;
    }
}
