/*
 * A plain MonoBehaviour that takes part in the game UI as an IGameUIComponent and forwards
 * pointer, drag and drop events to UISignals, with itself as the source. In Start it looks up one
 * optional IGameUISubComponent, first on itself or its active children and then on its ancestors;
 * the generic getters cast it to the requested type. It is always activatable and has no click
 * mapping or audio, and its virtual Unity methods are empty hooks for subclasses.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace LansaLix
{
    public class GameUISelectable : MonoBehaviour, IGameUIComponent, 
        IPointerEnterHandler, IPointerExitHandler, 
        IPointerClickHandler, 
        IBeginDragHandler,  IDragHandler, IEndDragHandler, 
        IDropHandler
    {
        protected IGameUISubComponent _uiSubComponent;

        public Component component => this;

        #region Unity Methods

        public virtual void Awake()
        { }

        public virtual void OnEnable()
        { }

        public virtual void OnDisable()
        { }

        /// <summary>
        /// A subclass that overrides Start must call this base version, or the sub-component stays
        /// null and HasUISubComponent returns false.
        /// </summary>
        public virtual void Start()
        {
            _uiSubComponent = GetComponentInChildren<IGameUISubComponent>();
            if(_uiSubComponent == null)
            {
                _uiSubComponent = GetComponentInParent<IGameUISubComponent>();
            }
        }
        #endregion

        #region IGameUIComponent Interface

        public bool IsGameUIComponent(IGameUIComponent other)
        {
            return this == other;
        }

        /// <summary>
        /// Gets an optional sub-component. Depending on specifics, this could be something like the following:
        /// animation, UI combining this with another selectable UI, updating any other UI, etc...
        /// </summary>
        public T GetUISubComponent<T>() where T : class, IGameUISubComponent
        {
            // Returns null when no sub-component was found or when it is not a T.
            return _uiSubComponent as T;
        }

        public bool HasUISubComponent<T>() where T : class, IGameUISubComponent
        {
            return _uiSubComponent != null && _uiSubComponent is T;
        }

        public InputManager.Controls GetOnClickedMappingID()
        {
            return InputManager.Controls.NONE;
        }
        /// <summary>
        /// Returns false for every value, so no control mapping is treated as this element's click.
        /// </summary>
        public bool IsOnClickedMappingID(InputManager.Controls type)
        {
            return false;
        }

        public virtual SoundManager.ButtonAudioType GetButtonHighlightedAudioType()
        {
            return SoundManager.ButtonAudioType.NONE;
        }
        public virtual SoundManager.ButtonAudioType GetButtonSelectedAudioType()
        {
            return SoundManager.ButtonAudioType.NONE;
        }

        public string GetButtonSelectedCustomTrigger()
        {
            return null;
        }

        public bool CanBeActivated()
        {
            return true;
        }
        #endregion

        #region IPointer / IDrag Handlers

        // IPointerEnterHandler
        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            // Enter and exit events are forwarded only while the object is active in the
            // hierarchy.
            if(gameObject.activeInHierarchy)
            {
                UISignals.OnPointerEnter(eventData, this);
            }
        }
        // IPointerExitHandler
        public virtual void OnPointerExit(PointerEventData eventData)
        {
            if (gameObject.activeInHierarchy)
            {
                UISignals.OnPointerExit(eventData, this);
            }
        }

        /// <summary>
        /// Besides the left-button check, a click is forwarded only when the object is active and
        /// CoreInput accepts a click at the current Time.time.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // OnPointerClick is left click only
            if (gameObject.activeInHierarchy && CoreInput.CanAcceptClickAtEventTime(Time.time) &&
                eventData.button == PointerEventData.InputButton.Left)
            {
                UISignals.OnPointerClick(eventData, this);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Drag and drop events are forwarded without the active-hierarchy check that the
            // enter, exit and click handlers use.
            UISignals.OnBeginDrag(eventData, this);
        }

        public void OnDrag(PointerEventData eventData)
        {
            UISignals.OnDrag(eventData, this);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            UISignals.OnEndDrag(eventData, this);
        }

        public void OnDrop(PointerEventData eventData)
        {
            UISignals.OnDrop(eventData, this);
        }

        #endregion

    }
}
