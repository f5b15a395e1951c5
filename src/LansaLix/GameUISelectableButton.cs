/*
 * Extends Unity's Button with a game-level State, separate from the Selectable selection state,
 * and decides when an input counts as triggering or holding this button. The click control comes
 * from the serialized inputType through InputManager.controlSymbolTable. TryTrigger and IsHeld
 * compare that control, or a Submit aimed at this button, against the incoming mapping. SetState
 * pushes the State to ButtonStateSubComponents, and both SetState and DoStateTransition dispatch
 * StateChangedSignal, which GameUIControlMapping listens to. In demo builds, or in press builds
 * when lockedInPressBuild is set, an assigned lock indicator blocks pointer down, pointer up,
 * submit and the pressed transition.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LansaLix
{
    [Serializable]
    public class GameUISelectableButton : Button, IGameUIComponent, IGameUISelectableCommon, IExplicitNavElement
    {
        /// <summary>
        /// The screens name the same four states in their own words; those names are aliases.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// Only these four values are distinct, and every alias below equals one of them. So
            /// state == State.Hover is the same test as state == State.Activated, and a switch
            /// cannot list an alias and its target as separate cases.
            /// </summary>
            Enabled,
            Disabled,
            Locked,
            Activated,
            Normal = Enabled,
            Default = Enabled,
            Idle = Enabled,
            Static = Enabled,
            NotSelected = Enabled,
            Inactive = Disabled,
            Selected = Activated,
            SelectedFallback = Activated,
            Toggled_On = Activated,
            Active = Activated,
            Hover = Activated
        }

        [SerializeField]
        private int inputType;

        /// <summary>
        /// This field and _onButtonSelectedEvent are keys into SoundManager.controlSymbolTable,
        /// resolved by the audio getters below.
        /// </summary>
        [SerializeField]
        private int _onButtonHighlightedEvent;

        [SerializeField]
        private int _onButtonSelectedEvent;
        [SerializeField]
        private string _onButtonSelectedCustomTrigger;

        [SerializeField]
        private GameObject lockedInDemoIndicator;

        [SerializeField] private bool overrideDemoIndicatorVisibility;

        [SerializeField] private bool lockedInPressBuild;
        
        /// <summary>
        /// Holds the navigation captured by GetCachedNavigation; a value whose mode is None counts
        /// as empty.
        /// </summary>
        [HideInInspector, SerializeField]
        private Navigation _cachedNavigation;

        protected IGameUISubComponent _uiSubComponent;
        public Signal StateChangedSignal { get; } = new Signal();

        /// <summary>
        /// Filled once, on the first SetState, and includes inactive children. Children added later
        /// are not included.
        /// </summary>
        private List<ButtonStateSubComponent> stateSubComponents;

        public bool audible { get; set; } = true;

        /// <summary>
        /// True only in a demo build, or in a press build with lockedInPressBuild set, and only
        /// when the indicator reference passes the OrNull check.
        /// </summary>
        public bool HasLockedInDemoIndicator()
        {
            return (CoreUtil.IsDemoBuild() || (CoreUtil.IsPressBuild() && lockedInPressBuild))
                   && lockedInDemoIndicator.OrNull();
        }

        public void TrySetLockedInDemoIndicatorVisible(bool isVisible)
        {
            // Outside demo builds and locked press builds the indicator is always hidden, whatever
            // isVisible asks.
            bool setVisible = false;
            if (CoreUtil.IsDemoBuild() || (CoreUtil.IsPressBuild() && lockedInPressBuild))
            {
                setVisible = isVisible;
            }

            lockedInDemoIndicator.OrNull()?.SetActive(setVisible);
        }

        public bool IsAudible()
        {
            // Any state other than Enabled silences the button, so the audio getters return NONE
            // while it is Disabled, Locked or Activated.
            return audible && state == State.Enabled;
        }
        public Component component => this;

        public State state { get; private set; } = State.Enabled;

        private bool disablePressed;

        public bool CanBeNavigated()
        {
            return gameObject != null && gameObject.activeInHierarchy && IsInteractable() && navigation.mode != Navigation.Mode.None;
        }

        public bool CanBeActivated()
        {
            // Unlike CanBeNavigated, this also requires the Enabled state, so a Locked or
            // Activated button can still be navigated to but not triggered.
            return gameObject != null && gameObject.activeInHierarchy && IsInteractable() && state == State.Enabled;
        }

        private const int MIN_FRAMES_ACTIVE_FOR_PRESS = 2;
        /// <summary>
        /// Holds the frame number of the last Normal transition, not an elapsed time.
        /// </summary>
        private int timeSinceLastActive;

        public Navigation GetCachedNavigation()
        {
            // Captures the live navigation when the cache is empty; an empty cache has mode None,
            // which is also what a fresh Navigation() has. If the live navigation itself has mode
            // None, nothing is kept and each call re-reads it.
            if (_cachedNavigation.mode == Navigation.Mode.None)
            {
                return _cachedNavigation = navigation;
            }

            return _cachedNavigation;
        }

        public Navigation ClearCachedNavigation()
        {
            return _cachedNavigation = new Navigation();
        }

        public void SetNavigation(Navigation nav)
        {
            // Clearing first means the next GetCachedNavigation captures nav instead of returning
            // the old cached value.
            _cachedNavigation = new Navigation();
            navigation = nav;
        }

        protected override void Start()
        {
            _uiSubComponent = GetComponentInChildren<IGameUISubComponent>();
            if(_uiSubComponent == null)
            {
                _uiSubComponent = GetComponentInParent<IGameUISubComponent>();
            }
            // forceRefresh pushes the initial state to the sub-components and dispatches
            // StateChangedSignal, even though state has not changed.
            SetState(state, forceRefresh: true);

            TrySetLockedInDemoIndicatorVisible(false);
        } 

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // DOKill(false) stops tweens on this transform without completing them, so none keep
            // running on a destroyed object.
            transform.DOKill(false);
        }
        #region Public API

        public bool IsHeld(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
        {
            // The checks run in order. A released mapping is never held, and a visually pressed
            // button is held even if it can no longer be activated. Otherwise the button must be
            // activatable and either match its click control or receive a Submit aimed at itself.
            if (mapping.IsNotHeld())
            {
                return false;
            }
    
            if(IsSelectionStatePressed())
            {
                //We're always held if we're pressed (visually down)
                return true;
            }

            if (!CanBeActivated())
            {
                return false;
            }
                
            // NONE never matches, even when the button's own mapping is NONE, so unmapped buttons
            // respond only to Submit.
            if (triggeredMappingID != InputManager.Controls.NONE &&
                triggeredMappingID == GetOnClickedMappingID())
            {
                //The mapping meets our click id, we're good
                return true;
            }

            //Otherwise we just need a Submit event to be triggered on this element.
            if (triggeredMappingID == InputManager.Controls.Submit &&
                IsGameUIComponent(triggeredUI))
            {
                //There's no way to tell which ones are down though. This prevents us for handling visual down state
                return true;
            }

            return false;
        }

        /// <summary>
        /// Triggers only when the mapping reports not held and WasTriggered agrees. With
        /// oneTimeOnly the button turns non-interactable, so later calls fail CanBeActivated unless
        /// allowInactive is passed.
        /// </summary>
        public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, bool allowInactive = false, bool oneTimeOnly = false)
        {
            if (mapping.IsNotHeld() &&
                WasTriggered(triggeredUI, triggeredMappingID, allowInactive))
            {
                SoundManager.PlayButtonActivatedSfxSignal.Dispatch(this);

                if(oneTimeOnly)
                {
                    interactable = false;
                }

                return true;
            }

            return false;
        }
        public void SetState(State setState, bool forceRefresh = false)
        {
            // Calls with the same state are ignored unless forced, so listeners hear
            // StateChangedSignal only on a real change.
            if (state != setState || forceRefresh)
            {
                state = setState;

                if (stateSubComponents == null)
                {
                    stateSubComponents = new List<ButtonStateSubComponent>(GetComponentsInChildren<ButtonStateSubComponent>(true));
                }

                stateSubComponents.ForEach(v => v.ApplyState(setState));

                StateChangedSignal.Dispatch();
            }
        }

        /// <summary>
        /// While set, DoStateTransition drops every move into the Pressed selection state.
        /// </summary>
        public void SetDisablePressed(bool set)
        {
             disablePressed = set;
        }

        #endregion

        #region SelectionState Helpers

        public Selectable GetSelectable()
        {
            return this;
        }

        public Selectable GetNavigationTarget(NavigationGroup.Direction direction)
        {
            return this;
        }

        public IGameUIComponent GetGameUIComponent()
        {
            return this;
        }

        public bool IsCurrentlyHighlighted()
        {
            // Pressed counts as highlighted too, so this stays true while the button is held down.
            return currentSelectionState == SelectionState.Highlighted ||
                currentSelectionState == SelectionState.Pressed;
        }

        public bool IsCurrentlySelected()
        {
            return currentSelectionState == SelectionState.Selected;
        }

        public bool IsSelectionStatePressed()
        {
            return currentSelectionState == SelectionState.Pressed;
        }

        public bool IsSelectionStateDisabled()
        {
            return currentSelectionState == SelectionState.Disabled;
        }

        public bool IsSelectionStateNormal()
        {
            return currentSelectionState == SelectionState.Normal;
        }
        #endregion

        #region IGameUIComponent Interface

        public InputManager.Controls GetOnClickedMappingID()
        {
            // The serialized int is cast to uint for the lookup; a key missing from the table
            // yields the NONE passed as fallback.
            InputManager.controlSymbolTable.TryGetValue((uint)inputType, out InputManager.Controls result, InputManager.Controls.NONE);
            return result;
        }

        public bool IsOnClickedMappingID(InputManager.Controls type)
        {
            return GetOnClickedMappingID() == type;
        }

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
            return _uiSubComponent as T;
        }

        public bool HasUISubComponent<T>() where T : class, IGameUISubComponent
        {
            return _uiSubComponent != null && _uiSubComponent is T;
        }

        public SoundManager.ButtonAudioType GetButtonHighlightedAudioType()
        {
            if (!IsAudible())
            {
                return SoundManager.ButtonAudioType.NONE;
            }

            SoundManager.controlSymbolTable.TryGetValue((uint) _onButtonHighlightedEvent, out SoundManager.ButtonAudioType audioType,
                SoundManager.ButtonAudioType.NONE);

            return audioType;
        }

        public SoundManager.ButtonAudioType GetButtonSelectedAudioType()
        {
            if (!IsAudible())
            {
                return SoundManager.ButtonAudioType.NONE;
            }

            SoundManager.controlSymbolTable.TryGetValue((uint)_onButtonSelectedEvent, out SoundManager.ButtonAudioType audioType,
                SoundManager.ButtonAudioType.NONE);

            return audioType;
        }

        public string GetButtonSelectedCustomTrigger()
        {
            return _onButtonSelectedCustomTrigger;
        }
        #endregion

        #region Button Interactions
        public override void OnPointerEnter(PointerEventData eventData)
        {
            // Hover reacts only in mouse mode. The common enter handling runs even when the button
            // cannot be activated, but Button's own highlight runs only when it can.
            if (InputManager.Inst.currentInputDeviceMode == InputDeviceType.Mouse)
            {   
                this.OnPointerEnterCommon(eventData);
                
                if (CanBeActivated())
                {
                    base.OnPointerEnter(eventData);
                }

                if (!overrideDemoIndicatorVisibility)
                {
                    TrySetLockedInDemoIndicatorVisible(true); 
                }
            }
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            // Exit runs in every input mode, so hover left over from mouse mode is still cleared.
            this.OnPointerExitCommon(eventData);
            
            base.OnPointerExit(eventData);
            
            if (!overrideDemoIndicatorVisibility)
            {
                TrySetLockedInDemoIndicatorVisible(false);
            }
        }

        public override void OnPointerClick(PointerEventData eventData)
        {
            // Both the common click handling and Button's onClick are skipped for a button that
            // cannot be activated.
            if (CanBeActivated())
            {
                this.OnPointerClickCommon(eventData);
                base.OnPointerClick(eventData);
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            // Returning before base means a locked button never enters the pressed state from a
            // pointer.
            if (HasLockedInDemoIndicator())
                return;

            if (!IsInteractable() || !CanBeActivated())
            {
                // Turning off eligibleForClick stops Unity from raising a click on release, while
                // base still runs to update the selection state.
                eventData.eligibleForClick = false;
            }

            base.OnPointerDown(eventData);
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            if (HasLockedInDemoIndicator())
                return;

            //Needed for the Button pointer up logic
            base.OnPointerUp(eventData);

            // Called after base, so Button finishes its own pointer-up handling first.
            InputManager.Inst.DeselectedEventSystemGameObject();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            this.OnSelectCommon(eventData);
            base.OnSelect(eventData);

            if (!overrideDemoIndicatorVisibility)
            {
                TrySetLockedInDemoIndicatorVisible(true);
            }
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            this.OnDeselectCommon(eventData);
            base.OnDeselect(eventData);

            if (!overrideDemoIndicatorVisibility)
            {
                TrySetLockedInDemoIndicatorVisible(false);
            }
        }

        public override void OnSubmit(BaseEventData eventData)
        {
            // A locked button ignores Submit entirely, so its onClick does not fire from keyboard
            // or gamepad submit.
            if (HasLockedInDemoIndicator())
                return;

            base.OnSubmit(eventData);
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            // With a lock indicator or SetDisablePressed(true), only the Pressed transition is
            // dropped; other states still animate.
            if (HasLockedInDemoIndicator() || disablePressed)
            {
                if (state == SelectionState.Pressed)
                {
                    return;
                }
            }

            switch (state)
            {
                case SelectionState.Normal:
                    timeSinceLastActive = Time.frameCount;
                    break;
                case SelectionState.Pressed:
                    // Example: Normal is entered on frame 100. A press on frame 101 gives 1 < 2
                    // and is skipped, while a press on frame 102 gives 2 and goes through.
                    if (Time.frameCount - timeSinceLastActive < MIN_FRAMES_ACTIVE_FOR_PRESS)
                    {
                        //don't go into pressed state without being active for 2 frames, to prevent warping before getting disabled
                        return;
                    }
                    break;
            }

            base.DoStateTransition(state, instant);

            // Dispatched after every transition not skipped above, so listeners re-check on hover,
            // select and press changes as well as on SetState.
            StateChangedSignal.Dispatch();
        }
        #endregion

        #region Helpers

        protected bool WasTriggered(IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, bool allowInactive = false)
        {
            // allowInactive bypasses CanBeActivated, which lets a non-interactable or non-Enabled
            // button be triggered by its mapping or by a Submit aimed at it.
            if(!allowInactive && !CanBeActivated())
            {
                return false;
            }

            if (triggeredMappingID != InputManager.Controls.NONE &&
                triggeredMappingID == GetOnClickedMappingID())
            {
                //The mapping meets our click id, we're good
                return true;
            }

            //Otherwise we just need a Submit event to be triggered on this element.
            if (triggeredMappingID == InputManager.Controls.Submit &&
                IsGameUIComponent(triggeredUI))
            {
                return true;
            }

            return false;
        }
        #endregion

    }
}
