// Stand-in for the Unity UI's Selectable and its settings (Navigation, ColorBlock, SpriteState): interactable state, selection through the EventSystem, pointer state and navigation.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        [Flags]
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4
        }

        [SerializeField] Mode m_Mode;
        [SerializeField] Selectable m_SelectOnUp;
        [SerializeField] Selectable m_SelectOnDown;
        [SerializeField] Selectable m_SelectOnLeft;
        [SerializeField] Selectable m_SelectOnRight;

        public Mode mode { get => m_Mode; set => m_Mode = value; }
        public Selectable selectOnUp { get => m_SelectOnUp; set => m_SelectOnUp = value; }
        public Selectable selectOnDown { get => m_SelectOnDown; set => m_SelectOnDown = value; }
        public Selectable selectOnLeft { get => m_SelectOnLeft; set => m_SelectOnLeft = value; }
        public Selectable selectOnRight { get => m_SelectOnRight; set => m_SelectOnRight = value; }

        public static Navigation defaultNavigation => new Navigation { m_Mode = Mode.Automatic };
    }

    /// <summary>
    /// Only the normal and disabled colours are held. Unity's ColorBlock also has highlighted,
    /// pressed and selected colours, a colour multiplier and a fade duration, and this stub has
    /// none of them.
    /// </summary>
    [Serializable]
    public struct ColorBlock
    {
        [SerializeField] Color m_NormalColor;
        [SerializeField] Color m_DisabledColor;

        public Color normalColor { get => m_NormalColor; set => m_NormalColor = value; }
        public Color disabledColor { get => m_DisabledColor; set => m_DisabledColor = value; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            m_NormalColor = Color.white,
            m_DisabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };
    }

    [Serializable]
    public struct SpriteState
    {
        [SerializeField] Sprite m_HighlightedSprite;
        [SerializeField] Sprite m_PressedSprite;
        [SerializeField] Sprite m_SelectedSprite;
        [SerializeField] Sprite m_DisabledSprite;

        public Sprite highlightedSprite { get => m_HighlightedSprite; set => m_HighlightedSprite = value; }
        public Sprite pressedSprite { get => m_PressedSprite; set => m_PressedSprite = value; }
        public Sprite selectedSprite { get => m_SelectedSprite; set => m_SelectedSprite = value; }
        public Sprite disabledSprite { get => m_DisabledSprite; set => m_DisabledSprite = value; }
    }

    public class Selectable : UIBehaviour,
        IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        protected enum SelectionState
        {
            Normal,
            Highlighted,
            Pressed,
            Selected,
            Disabled
        }

        static readonly List<Selectable> s_Selectables = new List<Selectable>();

        [SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] SpriteState m_SpriteState;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Graphic m_TargetGraphic;

        bool m_GroupsAllowInteraction = true;
        bool isPointerInside;
        bool isPointerDown;
        bool hasSelection;

        public static Selectable[] allSelectablesArray => s_Selectables.ToArray();

        public Navigation navigation
        {
            get => m_Navigation;
            set
            {
                m_Navigation = value;
                OnSetProperty();
            }
        }

        public Transition transition
        {
            get => m_Transition;
            set
            {
                m_Transition = value;
                OnSetProperty();
            }
        }

        public ColorBlock colors
        {
            get => m_Colors;
            set
            {
                m_Colors = value;
                OnSetProperty();
            }
        }

        public SpriteState spriteState
        {
            get => m_SpriteState;
            set
            {
                m_SpriteState = value;
                OnSetProperty();
            }
        }

        public Graphic targetGraphic
        {
            get => m_TargetGraphic;
            set
            {
                m_TargetGraphic = value;
                OnSetProperty();
            }
        }

        public Image image
        {
            get => m_TargetGraphic as Image;
            set => m_TargetGraphic = value;
        }

        /// <summary>The Animator on this object, which an Animation transition drives.</summary>
        public Animator animator => GetComponent<Animator>();

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value)
                    return;
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable())
                    return SelectionState.Disabled;
                if (isPointerDown)
                    return SelectionState.Pressed;
                if (hasSelection)
                    return SelectionState.Selected;
                if (isPointerInside)
                    return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        /// <summary>Interactable itself and not switched off by a CanvasGroup above it (read now: a group tells no Selectable when it changes).</summary>
        public virtual bool IsInteractable()
        {
            UpdateGroupsAllowInteraction();
            return m_GroupsAllowInteraction && m_Interactable;
        }

        void UpdateGroupsAllowInteraction()
        {
            bool allow = true;
            for (Transform t = transform; t != null && allow; t = t.parent)
            {
                bool stop = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !group.interactable)
                        allow = false;
                    if (group.ignoreParentGroups)
                        stop = true;
                }
                if (stop)
                    break;
            }
            m_GroupsAllowInteraction = allow;
        }

        protected override void Awake()
        {
            base.Awake();
            if (m_TargetGraphic == null)
                m_TargetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_Selectables.Add(this);
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                hasSelection = true;
            isPointerDown = false;
            UpdateGroupsAllowInteraction();
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
            // Unity resets the visuals directly on disable, without checking activeInHierarchy;
            // for SpriteSwap it sets the override sprite to null. Here the reset goes through
            // DoStateTransition, which returns at once once the GameObject is inactive, so a
            // swapped sprite stays. On a non-interactable Selectable whose object is still active,
            // the disabled sprite is set instead of null.
            DoStateTransition(currentSelectionState, true);
            base.OnDisable();
        }

        /// <summary>A CanvasGroup above changed: the groups are read again.</summary>
        protected virtual void OnCanvasGroupChanged() => EvaluateAndTransitionToSelectionState();

        /// <summary>The stand-in has no hierarchy-change callback, so CanvasGroups are read again on every change.</summary>
        void OnSetProperty()
        {
            UpdateGroupsAllowInteraction();
            DoStateTransition(currentSelectionState, false);
        }

        void EvaluateAndTransitionToSelectionState()
        {
            if (!IsActive())
                return;
            UpdateGroupsAllowInteraction();
            DoStateTransition(currentSelectionState, false);
        }

        /// <summary>Shows the state on the target graphic; of the transitions only a swapped sprite is kept (a tint or an animation would only be drawn).</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (!gameObject.activeInHierarchy)
                return;

            if (m_Transition != Transition.SpriteSwap || image == null)
                return;
            switch (state)
            {
                case SelectionState.Highlighted:
                    image.overrideSprite = m_SpriteState.highlightedSprite;
                    break;
                case SelectionState.Pressed:
                    image.overrideSprite = m_SpriteState.pressedSprite;
                    break;
                case SelectionState.Selected:
                    image.overrideSprite = m_SpriteState.selectedSprite;
                    break;
                case SelectionState.Disabled:
                    image.overrideSprite = m_SpriteState.disabledSprite;
                    break;
                default:
                    image.overrideSprite = null;
                    break;
            }
        }

        /// <summary>Makes this the EventSystem's selected object.</summary>
        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting)
                return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public Selectable FindSelectableOnLeft() => FindExplicitOrAuto(m_Navigation.selectOnLeft, Navigation.Mode.Horizontal, Vector3.left);
        public Selectable FindSelectableOnRight() => FindExplicitOrAuto(m_Navigation.selectOnRight, Navigation.Mode.Horizontal, Vector3.right);
        public Selectable FindSelectableOnUp() => FindExplicitOrAuto(m_Navigation.selectOnUp, Navigation.Mode.Vertical, Vector3.up);
        public Selectable FindSelectableOnDown() => FindExplicitOrAuto(m_Navigation.selectOnDown, Navigation.Mode.Vertical, Vector3.down);

        Selectable FindExplicitOrAuto(Selectable explicitTarget, Navigation.Mode axis, Vector3 direction)
        {
            if (m_Navigation.mode == Navigation.Mode.Explicit)
                return explicitTarget;
            if ((m_Navigation.mode & axis) != 0)
                return FindSelectable(transform.rotation * direction);
            return null;
        }

        /// <summary>The nearest interactable, navigable selectable in the given world direction, nearer to the line scoring better.</summary>
        public Selectable FindSelectable(Vector3 dir)
        {
            dir = dir.normalized;
            Vector3 from = transform.position;
            float bestScore = float.NegativeInfinity;
            Selectable best = null;
            foreach (Selectable candidate in s_Selectables)
            {
                if (candidate == this || candidate == null || !candidate.IsInteractable() || candidate.navigation.mode == Navigation.Mode.None)
                    continue;
                Vector3 offset = candidate.transform.position - from;
                float along = Vector3.Dot(dir, offset);
                if (along <= 0f)
                    continue;
                float score = along / offset.sqrMagnitude;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            return best;
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable target;
            switch (eventData.moveDir)
            {
                case MoveDirection.Right: target = FindSelectableOnRight(); break;
                case MoveDirection.Up: target = FindSelectableOnUp(); break;
                case MoveDirection.Left: target = FindSelectableOnLeft(); break;
                case MoveDirection.Down: target = FindSelectableOnDown(); break;
                default: return;
            }
            if (target != null && target.IsActive())
            {
                eventData.selectedObject = target.gameObject;
                eventData.Use();
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            isPointerDown = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            EvaluateAndTransitionToSelectionState();
        }
    }
}
