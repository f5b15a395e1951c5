using System.Collections.Generic;
using System.Diagnostics;
using System;
using UnityEngine;
using DG.Tweening;

namespace LansaLix
{
    /// <summary>
    /// Base class for points where characters or cameras are placed. It receives SaveManager
    /// through DepInjector, and that can be null until a provider is mapped.
    /// </summary>
    public abstract class BaseAnchor : MonoBehaviour, IAnchorController, IClient
    {
        [Flags]
        public enum Options
        {
            None = 0x00,
            CanBeTouched = 1 << 0,
            CanBeLocked = 1 << 1,
            CanBeSwitchedOnOff = 1 << 2,
            CanBeOpenedClosed = 1 << 3,
            CanBeDisabled = 1 << 4
        }

        private enum InteractStatus
        {
            InteractYes,
            InteractNo
        }

        protected bool _isActive;
        protected SaveManager _saveManager;

        // For considerations when hiding / showing
        //  Allows us to have mesh and other objects under an anchor, but then show
        //  just the mesh when the anchors are turned on and off (such as in edit mode)
        protected GameObject visualGeomObj;
        protected Transform initialVisualGeoParent;

        /// <summary>
        /// Priority order is user-initiated room scrolling, then boss timing, then the default
        /// camera combat move. It returns 0 without a SaveManager, which makes moves instant.
        /// </summary>
        protected float _interpDuration
        {
            get
            {
                if (_saveManager != null)
                {
                    BalanceData.TimingData timing = _saveManager.GetActiveTiming();
                    if (_saveManager.SelectedRoomFromUserInput)
                    {
                        return _saveManager.GetBalanceData().GetAnimationTimingData().playerScrollRoomDuration;
                    }
                    if (UseBossTiming)
                    {
                        return timing.HeroAscensionPause;
                    }
                    return timing.BossCameraCombatMoveDuration;
                }
                return 0f;
            }
        }

        protected virtual bool UseBossTiming => false;

        protected Ease _interpEaseType = Ease.Linear;

        protected Transform interactLocator;    // where entities will go to interact with this anchor
        protected Transform headLookLocator;    // what entities will look at while interacting with this anchor

        protected Vector3[] interactVolume;    // useful for before interactLocator is loaded and interactVolume scales

        public Options anchorOptions = Options.None;
        /// <summary>
        /// Not serialized, so it resets to None on load and must be set at runtime before touch
        /// features work.
        /// </summary>
        [System.NonSerialized]
        private Options _anchorOptionsAllowed = Options.None;

        public IPlayerController playerController {
            get;
            protected set;
        }

        public ICameraController cameraController {
            get;
            protected set;
        }


        // Global setting for each editable instance of an anchor
        public virtual Options anchorOptionsAllowed {
            get => _anchorOptionsAllowed;
            set => _anchorOptionsAllowed = value;
        }


        #region IClient
        public void NewProviderAvailable(IProvider newProvider)
        {
            DepInjector.MapProvider(newProvider, ref _saveManager);
        }
        public void NewProviderFullyInstalled(IProvider newProvider)
        {
        }
        public void ProviderRemoved(IProvider removeProvider)
        {
            DepInjector.UnmapProvider(removeProvider, ref _saveManager);
        }
        #endregion


        #region Anchor options

        public bool HasOption(BaseAnchor.Options option) {
            return (anchorOptions & option) != 0;
        }

        public bool OptionIsAllowed(BaseAnchor.Options option) {
            return (anchorOptionsAllowed & option) != 0;
        }

        public void SetOption(BaseAnchor.Options option, bool bSet = true) {
            if (bSet) {
                anchorOptions |= option;    // bitwise or (sets)
            }
            else {
                anchorOptions &= ~option;    // bitwise and-not (clears)
            }
        }
        #endregion
        #region Private


        /// <summary>
        /// Fills the eight corners of an axis-aligned box around center and writes that center back
        /// through the ref. It returns false when touching is not allowed or the corner array was
        /// never created.
        /// </summary>
        public bool SetInteractVolume(ref Vector3 center)
        {
            if (!OptionIsAllowed(Options.CanBeTouched))
            {
                return false;
            }

            if (interactVolume == null || interactVolume.Length == 0)
            {
                return false;
            }

            center = GetAnchorPosition();  // default

            // The half-extent of 0.1 is used only when no BoxCollider is found.
            Vector3 v3Extents = new Vector3(0.1f, 0.1f, 0.1f);
            bool bUseDefaultSettings = true;

            // optional: allow you to set extents and center from the object that the interact locator is attached to
            if (interactLocator != null)
            {
                BoxCollider boxc = interactLocator.gameObject.GetComponent<BoxCollider>();
                if (boxc != null)
                {
                    center = boxc.transform.position + boxc.center;
                    // Half the collider's size is used as the half-extent here, so the box matches
                    // the collider in each axis. For example, a size of 1 gives corners at
                    // center plus or minus 0.5.
                    v3Extents = boxc.size * 0.5f;
                    bUseDefaultSettings = false;
                }
            }

            // default
            if (bUseDefaultSettings && Application.isPlaying && playerController != null)
            {
                BoxCollider boxc = playerController.GetGameObject().GetComponent<BoxCollider>();
                if (boxc != null)
                {
                    center = boxc.transform.position + boxc.center;
                    v3Extents = boxc.size * 0.5f;
                }
            }

            // set corners of interact zone around center (but not from ground, from origin)
            interactVolume[0].Set(center.x + v3Extents.x, center.y - v3Extents.y, center.z + v3Extents.z);
            interactVolume[1].Set(center.x + v3Extents.x, center.y - v3Extents.y, center.z - v3Extents.z);
            interactVolume[2].Set(center.x - v3Extents.x, center.y - v3Extents.y, center.z + v3Extents.z);
            interactVolume[3].Set(center.x - v3Extents.x, center.y - v3Extents.y, center.z - v3Extents.z);
            interactVolume[4].Set(center.x + v3Extents.x, center.y + v3Extents.y, center.z + v3Extents.z);
            interactVolume[5].Set(center.x + v3Extents.x, center.y + v3Extents.y, center.z - v3Extents.z);
            interactVolume[6].Set(center.x - v3Extents.x, center.y + v3Extents.y, center.z + v3Extents.z);
            interactVolume[7].Set(center.x - v3Extents.x, center.y + v3Extents.y, center.z - v3Extents.z);

            return true;
        }

        protected void OnAwakeInitInteractVolume()
        {
            if (OptionIsAllowed(Options.CanBeTouched))
            {
                if (interactVolume == null || interactVolume.Length == 0)
                {
                    // Eight corners are needed because SetInteractVolume writes indices 0 to 7
                    // unchecked. This relies on anchorOptionsAllowed already being set by the time
                    // Awake runs.
                    interactVolume = new Vector3[8];
                }
            }
        }

        #endregion


        #region Public
        // Hide or Show some geometry that is parented to anchor
        // This allows u to turn on / off the anchor but keep its contents (for editing)
        public void ParentAnchorToObject(GameObject go)
        {
            if (visualGeomObj != null)
            {
                // Local position and rotation are reset first, and world position and rotation are
                // then copied from the target, so the geometry sits on go after it is reparented.
                visualGeomObj.transform.localPosition = Vector3.zero;
                visualGeomObj.transform.localRotation = Quaternion.identity;
                visualGeomObj.transform.position = go.transform.position;
                visualGeomObj.transform.rotation = go.transform.rotation;

                visualGeomObj.transform.parent = go.transform;
            }
        }
        public void UnParentAnchor()
        {
            if (visualGeomObj != null)
            {
                // Requires Awake to have recorded initialVisualGeoParent; if that parent was null,
                // this throws.
                visualGeomObj.transform.position = initialVisualGeoParent.transform.position;
                visualGeomObj.transform.rotation = initialVisualGeoParent.transform.rotation;

                visualGeomObj.transform.parent = initialVisualGeoParent;
            }
        }

        public Transform GetAnchorRoot()
        {
            Transform trans = transform;
            if (transform.parent != null)
            {
                trans = transform.parent;
            }

            return trans;
        }

        // Useful for hiding some anchors but looking at them in edit mode
        // some anchors will only look at a game object that is a child of the anchor
        // whereas other anchors will be setup to look directly at the anchor's heading
        public void ShowVisibleGeo(bool bShow = true)
        {
            if (visualGeomObj != null)
            {
                visualGeomObj.SetActive(bShow);
            }
        }

        public void PlayAnimOnVisibleGeo(string animName)
        {
            if (visualGeomObj != null)
            {
                PlayAnimOnGameObject(animName, visualGeomObj);
            }
        }

        public bool IsAnimPlayingOnVisibleGeo(string animName)
        {
            return visualGeomObj != null && IsAnimPlayingOnGameObject(animName, visualGeomObj);
        }

        public void PlayAnimOnGameObject(string animName, GameObject gobj)
        {
        }

        public bool IsAnimPlayingOnGameObject(string animName, GameObject gobj)
        {
            return false;
        }

        public void SnapPlayerToAnchorPos()
        {
            if(playerController != null)
            {
                Transform playerTransform = playerController.GetTransform();
                playerTransform.position = transform.position;
                playerTransform.rotation = transform.rotation;
            }
        }

        // Head Interest locator needs to have the higher satisfaction priority.
        public bool HasHeadLookLocator()
        {
            // A look target can fall back to the interaction position, so an interact locator
            // alone is enough.
            return headLookLocator != null || interactLocator != null;
        }

        public Vector3 GetHeadLookLocatorPos()
        {
            if (headLookLocator != null)
            {
                return headLookLocator.position;
            }

            return GetInteractionPos();
        }

        // Interact locator has next higher priority in satisfaction rating
        public bool HasInteractPos()
        {
            return interactLocator != null;
        }

        public Vector3 GetInteractionPos()
        {
            if (interactLocator != null)
            {
                return interactLocator.position;
            }

            return transform.position;
        }

        public virtual void ActivateAnchor() {
            ActivateAnchor(AnchorActivateOption.None, _interpDuration);
        }

        public virtual void ActivateAnchor(AnchorActivateOption activate) {
            ActivateAnchor(activate, _interpDuration);
        }

        /// <summary>
        /// Only sets the flag here. Subclasses perform the actual movement using duration.
        /// </summary>
        public virtual void ActivateAnchor(AnchorActivateOption activate, float duration) {
            _isActive = true;  // even if we are already active, we may want to reactivate on another entity
        }

        public virtual void DeactivateAnchor() {
            _isActive = false;
        }

        public virtual bool IsActive() {
            return _isActive;
        }

        public virtual Vector3 GetAnchorPosition() {
            return transform.position;
        }

        public virtual Vector3 GetActivatedOffsetPosition() {
            return transform.position;
        }


        public virtual void SetInterpolationParams(Ease easeType) {
            _interpEaseType = easeType;
        }

        public virtual float GetInterpDuration() {
            return _interpDuration;
        }

        #endregion


        // unity lifetime functions
        #region Unity 


        public virtual void Awake() {
            OnAwakeInitInteractVolume();

            if(visualGeomObj != null)
            {
                // Records the original parent so that UnParentAnchor can restore it later.
                initialVisualGeoParent = visualGeomObj.transform.parent;
            }
        }

        public virtual void Start() {
            DepInjector.AddClient(this);
        }

        public virtual void OnDestroy() {
            DepInjector.Remove<BaseAnchor>(this);
        }

        public virtual void OnDrawGizmos() {
            DrawAnchorGizmos("Anchor.png");
        }

        protected virtual void DrawAnchorGizmos(string iconName) {
        }

        public void DrawAnchorGizmoForwardBack(Vector3 forward) {
        }

        public void DrawAnchorGizmoForwardBlocked(Vector3 forward, Vector3 right) {
        }


        // Editor Methods - useful for setting this up in the editor
        [Conditional("UNITY_EDITOR")]
        protected virtual void DebugEditorValidateAnchor() {
        }
        [Conditional("UNITY_EDITOR")]
        public virtual void DebugEditorDisplay(bool bShowIt, ref string stateInfo) {
        }

        [Conditional("UNITY_EDITOR")]
        protected void DebugEditorLogAnchor(bool bShowIt, object format, params object[] paramList) {
        }
#endregion
    }
}
