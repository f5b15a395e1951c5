/*
 * Darkens the screen with a shader-driven overlay on a UI Image, leaves a circular or rectangular
 * hole, and blocks raycasts only outside that hole. Show fills the hole's position, size and shape
 * from a Data object, either by measuring a target RectTransform or by taking a given position,
 * with sizes scaled by canvas height. It then either tweens the hole in or applies everything at
 * once. Refresh copies the fields into shader properties and runs after every change to them. The
 * tween field holds the focus, pulse or fade tween, and each start kills the previous one. In play
 * mode the material is a per-instance clone, which OnDestroy destroys.
 */
using DG.Tweening;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image)), ExecuteInEditMode]
public class CutoutOverlay : MonoBehaviour, ICanvasRaycastFilter, IGameUISubComponent
{
    /// <summary>
    /// Hole centre in screen pixels with y measured from the bottom, as WorldToScreenPoint returns
    /// it; Refresh flips y against canvas height before handing it to the shader.
    /// </summary>
    [SerializeField]
    private Vector2 pos;

    /// <summary>
    /// Hole width and height in pixels; for Circle only x is used, as the diameter in both
    /// Refresh's caller Show and the raycast test.
    /// </summary>
    [SerializeField]
    private Vector2 size;

    /// <summary>
    /// Fraction of canvas height; e.g. 0.01 on a 1080-pixel canvas gives a feather of 10.8 pixels.
    /// </summary>
    [SerializeField]
    private float featherFactor;

    [SerializeField]
    private float outlineWidthFactor;

    [SerializeField]
    private Shape shape;

    [SerializeField, Space]
    private float focusTweenDuration;

    [SerializeField]
    private float pulseTweenDuration;

    [SerializeField]
    private float pulseTweenDurationBetween;

    /// <summary>
    /// Fraction of canvas height added to both hole dimensions at the peak of a pulse.
    /// </summary>
    [SerializeField]
    private float pulseSizeFactor;

    [SerializeField]
    private RectTransform target;

    private RectTransform rectTransform;

    private Image image;

    private Material material;

    private Material materialClone;

    private Canvas canvas;

    private Tween tween;

    /// <summary>
    /// Alpha the Image reaches when shown, taken from Data.overlayOpacity.
    /// </summary>
    private float targetAlpha;

    private bool showOutline;

    private bool shouldPulse;

    /// <summary>
    /// Caches the parent Canvas on first use; its pixel height turns every factor field into
    /// pixels, so the overlay scales with resolution.
    /// </summary>
    private float canvasHeight
    {
        get
        {
            this.canvas = this.canvas ?? GetComponentInParent<Canvas>();
            return this.canvas.pixelRect.height;
        }
    }

    private void Start()
    {
        Refresh();
    }

    private void OnDestroy()
    {
        // Kill first, because tween callbacks call Refresh, which writes to the material released
        // next.
        tween?.Kill();
        ReleaseMaterial();
    }

    private void OnValidate()
    {
    }

    [ContextMenu("Refresh")]
    public void Refresh()
    {
        // Refresh can run before Show or Start has created a material, e.g. from the context menu.
        if (this.material == null)
        {
            CreateMaterial();
        }

        material.SetFloat("_PosX", this.pos.x);
        material.SetFloat("_PosY", this.canvasHeight - this.pos.y);
        material.SetFloat("_Width", this.size.x);
        material.SetFloat("_Height", this.size.y);
        material.SetFloat("_FeatherSize", this.featherFactor * this.canvasHeight);
        // An outline size of zero hides the outline.
        material.SetFloat("_OutlineSize", this.showOutline ? this.outlineWidthFactor * this.canvasHeight : 0f);
        material.SetFloat("_IsRect", this.shape == Shape.Rectangle ? 1 : 0);
    }

    public void Show(Data data)
    {
        if (this.material == null)
        {
            CreateMaterial();
        }

        if (data.targetRectTransform)
        {
            FocusTarget(data.targetRectTransform);
        }
        else
        {
            this.pos = data.pos;
        }

        // A zero sizeFactor keeps the size measured by FocusTarget or left by an earlier call;
        // e.g. (0.2, 0.1) on a 1080 canvas gives (216, 108).
        if (data.sizeFactor != Vector2.zero)
        {
            this.size = data.sizeFactor * this.canvasHeight;
        }

        this.shape = data.shape;
        // Stretches the circle's diameter to the larger side so it covers the target: (300, 120)
        // becomes x = 300.
        if (this.shape == Shape.Circle)
        {
            this.size.x = Mathf.Max(this.size.x, this.size.y);
        }
        this.targetAlpha = data.overlayOpacity;
        this.shouldPulse = data.pulse;
        this.showOutline = data.outline;

        if (data.animate)
        {
            AnimateIn();
        }
        else
        {
            // Stops any running tween so it cannot later overwrite the size or alpha set here.
            tween?.Kill();
            gameObject.SetActive(true);
            this.image.color = ColorUtil.SetAlpha(this.image.color, this.targetAlpha);
            Refresh();
            if (this.shouldPulse)
            {
                StartPulse();
            }
        }
    }

    private void FocusTarget(RectTransform target)
    {
        var targetCorners = new Vector3[4];
        target.GetWorldCorners(targetCorners);
        // Building bounds from all four world corners also covers rotated targets.
        var bounds = new Bounds(targetCorners[0], Vector3.zero);
        for (int i = 1; i < targetCorners.Length; i++)
        {
            bounds.Encapsulate(targetCorners[i]);
        }
        var canvas = target.GetComponentInParent<Canvas>();
        // On an overlay canvas, world coordinates are already screen pixels, so no camera
        // conversion is done.
        var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        if (cam != null)
        {
            this.pos = cam.WorldToScreenPoint(bounds.center);
            var boundsMin = cam.WorldToScreenPoint(bounds.min);
            var boundsMax = cam.WorldToScreenPoint(bounds.max);
            this.size = boundsMax - boundsMin;
        }
        else
        {
            this.pos = bounds.center;
            this.size = bounds.size;
        }
        // Pads each dimension by 3% of canvas height: on 1080 pixels that adds 32.4, or 16.2 per
        // side.
        var extraSizePix = this.canvasHeight * 0.03f;
        this.size += new Vector2(extraSizePix, extraSizePix);
    }

    private void AnimateIn()
    {
        gameObject.SetActive(true);
        // Starts the hole half a canvas height larger in each dimension and shrinks it to the
        // target: (200, 100) on 1080 starts at (740, 640).
        var startSize = this.size + new Vector2(this.canvasHeight, this.canvasHeight) * 0.5f;
        var targetSize = this.size;
        // Alpha is zeroed before the 0.1 s delay so the overlay does not flash at full opacity.
        this.image.color = ColorUtil.SetAlpha(this.image.color, 0f);

        tween?.Kill();
        // Vector2.Lerp and Mathf.Lerp clamp t, so the OutBack overshoot stops the hole at its
        // target size for the rest of the tween rather than passing it.
        this.tween = DOVirtual.Float(0f, 1f, this.focusTweenDuration, t =>
        {
            this.size = Vector2.Lerp(startSize, targetSize, t);
            Refresh();
            this.image.color = ColorUtil.SetAlpha(this.image.color, Mathf.Lerp(0f, this.targetAlpha, t));
        }).SetDelay(0.1f).SetEase(Ease.OutBack);
        // Pulse is started once the focus tween completes, so the field always holds the running
        // tween.
        if (this.shouldPulse)
        {
            this.tween.OnComplete(StartPulse);
        }
    }

    public void AnimateOut()
    {
        tween?.Kill();
        // Fades over half the focus duration and then deactivates; killing first also stops a
        // pulse from resizing the hole.
        this.tween = this.image.DOFade(0f, this.focusTweenDuration / 2f).OnComplete(() => gameObject.SetActive(false));
    }

    private void StartPulse()
    {
        // Captures the current size, so the loop swings between this size and the enlarged one.
        var startSize = this.size;
        var targetSize = this.size + new Vector2(this.canvasHeight, this.canvasHeight) * this.pulseSizeFactor;

        var sequence = DOTween.Sequence();
        sequence.AppendInterval(this.pulseTweenDurationBetween);
        sequence.Append(DOVirtual.Float(0f, 1f, this.pulseTweenDuration, t =>
        {
            this.size = Vector2.Lerp(startSize, targetSize, t);
            Refresh();
        }).SetEase(Ease.InOutQuad));
        // With Yoyo the reverse pass plays the shrink and then the interval, so the pauses fall
        // back to back at the small size and none falls at the peak.
        sequence.SetLoops(-1, LoopType.Yoyo);
        this.tween = sequence;
    }

    public bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
    {
        this.rectTransform = this.rectTransform ?? GetComponent<RectTransform>();
        // A point that cannot be mapped onto the rect's plane does not hit the overlay.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(this.rectTransform, screenPoint, eventCamera, out var localPos))
        {
            return false;
        }

        switch (this.shape)
        {
            case Shape.Rectangle:
                var rect = new Rect(this.pos - this.size / 2f, this.size);
                // Returning false inside the hole lets the click reach whatever lies beneath.
                return !rect.Contains(screenPoint);

            default:
                // Circle test treats size.x as the diameter.
                return Vector2.Distance(screenPoint, this.pos) > this.size.x / 2f;
        }
    }

    private void CreateMaterial()
    {
        this.image = GetComponent<Image>();
        var material = this.image.material;
        // Edit mode writes to the Image's own material; play mode swaps in a clone so shared
        // material assets are not changed.
        if (!Application.isPlaying)
        {
            this.material = material;
        }
        else
        {
            // Destroys any earlier clone before making a new one, so repeated calls keep just one
            // clone.
            ReleaseMaterial();
            this.materialClone = Instantiate(material);
            this.image.material = this.materialClone;
            this.material = this.materialClone;
        }

        if (this.image != null)
        {
            // Toggling enabled makes the Image rebuild, so materialForRendering then gives the
            // material actually drawn, which can differ from image.material when modifiers such as
            // a Mask apply.
            this.image.enabled = false;
            this.image.enabled = true;
            this.material = this.image.materialForRendering;
        }
    }

    private void ReleaseMaterial()
    {
        if (this.materialClone != null)
        {
            // Only the clone is destroyed; the material in edit mode belongs to the Image.
            Destroy(this.materialClone);
            this.materialClone = null;
        }
    }

    /// <summary>
    /// Settings for Show: a set targetRectTransform takes precedence over pos; sizeFactor is a
    /// fraction of canvas height, and zero keeps the current size.
    /// </summary>
    public class Data
    {
        public RectTransform targetRectTransform;

        public Vector2 pos;

        public Vector2 sizeFactor;

        public Shape shape;

        public bool pulse;

        public bool outline;

        /// <summary>
        /// Defaults to tweening in at 0.8 opacity.
        /// </summary>
        public bool animate = true;

        public float overlayOpacity = 0.8f;
    }

    /// <summary>
    /// Refresh sends _IsRect as 1 only for Rectangle; every other value is drawn and hit-tested as
    /// a circle.
    /// </summary>
    public enum Shape
    {
        Circle,
        Rectangle
    }
}
