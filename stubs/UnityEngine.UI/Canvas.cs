// Stand-in for the Unity engine's UI canvas types (Canvas, CanvasGroup, CanvasRenderer, ICanvasRaycastFilter): they hold their settings; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    // A canvas is laid out in a rect, as the engine's is.
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField] RenderMode m_RenderMode;
        [SerializeField] Camera m_Camera;
        [SerializeField] int m_SortingOrder;
        [SerializeField] int m_SortingLayerID;

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set => m_RenderMode = value;
        }

        public Camera worldCamera
        {
            get => m_Camera;
            set => m_Camera = value;
        }

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public int sortingLayerID
        {
            get => m_SortingLayerID;
            set => m_SortingLayerID = value;
        }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                        root = c;
                }
                return root;
            }
        }

        /// <summary>Screen pixels per canvas unit: the root's scale for a screen-space canvas.</summary>
        public float scaleFactor
        {
            get
            {
                Canvas root = rootCanvas;
                if (root.renderMode == RenderMode.WorldSpace)
                    return 1f;
                return root.transform.localScale.x;
            }
        }

        public Rect pixelRect
        {
            get
            {
                Camera cam = rootCanvas.worldCamera;
                if (rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay && cam != null)
                    return new Rect(0f, 0f, cam.pixelWidth, cam.pixelHeight);
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }

        /// <summary>Nothing is drawn and layout is rebuilt on request, so there is nothing pending to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>Fades and gates the UI under it: alpha, interactable and blocksRaycasts multiply down the hierarchy.</summary>
    public sealed class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        [SerializeField] float m_Alpha = 1f;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] bool m_BlocksRaycasts = true;
        [SerializeField] bool m_IgnoreParentGroups;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                m_Interactable = value;
                // The UI under the group hears of the change, as the engine tells it.
                World.SendTo(gameObject.Walk(false), "OnCanvasGroupChanged");
            }
        }

        public bool blocksRaycasts
        {
            get => m_BlocksRaycasts;
            set => m_BlocksRaycasts = value;
        }

        public bool ignoreParentGroups
        {
            get => m_IgnoreParentGroups;
            set => m_IgnoreParentGroups = value;
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    /// <summary>Holds what a UI element would draw; nothing is drawn.</summary>
    public sealed class CanvasRenderer : Component
    {
        Material m_Material;
        Texture m_Texture;
        Mesh m_Mesh;

        public void Clear()
        {
            m_Material = null;
            m_Texture = null;
            m_Mesh = null;
        }

        public void SetMaterial(Material material, Texture texture)
        {
            m_Material = material;
            m_Texture = texture;
        }

        public void SetMesh(Mesh mesh) => m_Mesh = mesh;
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }
}
