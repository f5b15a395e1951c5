// Stand-in for the Unity UI's graphics (Graphic, MaskableGraphic, Image, RawImage): they keep colour, sprite, texture, material and fill; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        RectTransform m_RectTransform;
        CanvasRenderer m_CanvasRenderer;

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value)
                    return;
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        static Material s_defaultGraphicMaterial;

        /// <summary>The UI's default material, which a graphic with none of its own uses.</summary>
        public static Material defaultGraphicMaterial => s_defaultGraphicMaterial != null ? s_defaultGraphicMaterial : (s_defaultGraphicMaterial = new Material((Shader)null) { name = "Default UI Material" });

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultGraphicMaterial;
            set
            {
                if (m_Material == value)
                    return;
                m_Material = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// Unity passes the material through the IMaterialModifier components, such as masks; this
        /// stub returns the material unchanged.
        /// </summary>
        public virtual Material materialForRendering => material;

        public RectTransform rectTransform => m_RectTransform != null ? m_RectTransform : (m_RectTransform = GetComponent<RectTransform>());

        public Canvas canvas => GetComponentInParent<Canvas>();

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                    m_CanvasRenderer = GetComponent<CanvasRenderer>();
                if (m_CanvasRenderer == null)
                    m_CanvasRenderer = gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        /// <summary>
        /// Unity marks the layout for rebuild here; in this stub it does nothing.
        /// </summary>
        public virtual void SetLayoutDirty() { }

        /// <summary>The stand-in builds its geometry at once, as the canvas would before drawing.</summary>
        public virtual void SetVerticesDirty()
        {
            if (IsActive())
                UpdateGeometry();
        }

        /// <summary>
        /// Unity queues a material rebuild here; this stub does nothing.
        /// </summary>
        public virtual void SetMaterialDirty() { }

        /// <summary>Builds what the graphic would draw; nothing is drawn in the stand-in.</summary>
        protected virtual void UpdateGeometry() { }

        public virtual void SetNativeSize() { }

        /// <summary>Whether a raycast at the screen point hits this graphic: inside its rect and let through by the raycast filters above it.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
                return false;
            bool ignoreParentGroups = false;
            // Unity stops climbing at a canvas that overrides sorting; this stub checks the
            // filters on every parent up to the root.
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component component in t.GetComponents<Component>())
                {
                    if (!(component is ICanvasRaycastFilter filter))
                        continue;
                    if (component is Behaviour behaviour && !behaviour.enabled)
                        continue;
                    if (component is CanvasGroup group)
                    {
                        if (ignoreParentGroups)
                            continue;
                        if (group.ignoreParentGroups)
                            ignoreParentGroups = true;
                    }
                    if (!filter.IsRaycastLocationValid(sp, eventCamera))
                        return false;
                }
            }
            return true;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        [SerializeField] Sprite m_Sprite;
        [SerializeField] Type m_Type = Type.Simple;
        [SerializeField] float m_FillAmount = 1f;

        Sprite m_OverrideSprite;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value)
                    return;
                m_Sprite = value;
                SetAllDirty();
            }
        }

        /// <summary>Shown in place of sprite while set (a selectable's sprite swap uses it).</summary>
        public Sprite overrideSprite
        {
            get => m_OverrideSprite != null ? m_OverrideSprite : sprite;
            set
            {
                if (m_OverrideSprite == value)
                    return;
                m_OverrideSprite = value;
                SetAllDirty();
            }
        }

        public Type type
        {
            get => m_Type;
            // Unity marks the graphic dirty when the type changes; this stub only stores it.
            set => m_Type = value;
        }

        public float fillAmount
        {
            get => m_FillAmount;
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (m_FillAmount == clamped)
                    return;
                m_FillAmount = clamped;
                SetVerticesDirty();
            }
        }

        /// <summary>Sizes the rect to the sprite's pixel size.</summary>
        public override void SetNativeSize()
        {
            Sprite s = overrideSprite;
            if (s == null || rectTransform == null)
                return;
            rectTransform.anchorMax = rectTransform.anchorMin;
            // Unity divides the sprite's pixel size by its pixels per unit over the canvas's
            // reference pixels per unit; this stub uses raw pixels.
            rectTransform.sizeDelta = new Vector2(s.rect.width, s.rect.height);
            SetAllDirty();
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value)
                    return;
                m_Texture = value;
                SetAllDirty();
            }
        }
    }
}
