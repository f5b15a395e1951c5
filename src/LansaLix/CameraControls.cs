/*
 * Owns the camera rig that anchors steer: it keeps the attached anchor controller and a control
 * mode, and moves this transform with DOTween tweens. Attaching an anchor sets MotionFreeRange,
 * the only mode in which the destination setters tween; detaching the same anchor sets Inactive,
 * where LateUpdate kills tweens every frame. Position and rotation each keep at most one tween,
 * replaced when a new target differs from the stored one, while shakes run on a separate layer
 * transform. Arrival and look signals go out through CoreSignals, and CameraUpdated goes out on
 * every LateUpdate.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;


namespace LansaLix
{
    public class CameraControls : MonoBehaviour, ICameraController, IProvider
    {

        /// <summary>
        /// Inactive: LateUpdate kills tweens each frame. MotionPaused: set by ActivateCamera;
        /// destination setters are ignored but the instant setters still act. MotionFreeRange: set
        /// on attach; everything runs.
        /// </summary>
        public enum ControlMode
        {
            Inactive,
            MotionPaused,
            MotionFreeRange,
        }

        protected IPlayerController playerController { get; set; }

        /// <summary>
        /// Object carrying the rendering Camera, read by MainCameraPosition, mainCamera and
        /// PauseGameCamera; the tweens move this component's transform instead.
        /// </summary>
        [SerializeField]
        private GameObject _cameraGameObject;

        /// <summary>
        /// The shake layers are inside the top level transform to allow shaking the camera without affecting anything else
        /// </summary>
        [SerializeField]
        [Tooltip("The shake layers are inside the top level transform to allow shaking the camera without affecting anything else")]
        [FormerlySerializedAs( "_shakeLayer2Transform")]
        private Transform _shakeLayerTransform;

         /// <summary>
        /// This is the offset at which the camera is placed from the grid in order to fix an overhead view of the encounter
        /// </summary>
        [SerializeField]
        private Vector3 _targetOffsetFixed;

        [SerializeField]
        private Vector3 _targetOffsetFixedLook;
                
        protected ControlMode _ctrlMode;

        protected IAnchorController _activeCameraController; //reference to attached camera controller
        protected IAnchorController _pausedCameraController; //previous camera control attached that was paused      
        
        /// <summary>
        /// At most one of each at a time: every new tween kills the previous one of its kind first.
        /// </summary>
        protected Tween _positionTween;
        protected Tween _rotationTween;
        protected Tween _shakeTween;

        /// <summary>
        /// Last requested position and look direction; the setters compare against them so a
        /// repeated request doesn't restart a tween, and GetIsMoving compares the current position
        /// with the stored one.
        /// </summary>
        protected Vector3 _destinationTargetPos;
        /// <summary>
        /// Pose captured by PauseActiveAnchorController and restored by a SnapToPreviousPosition
        /// unpause.
        /// </summary>
        protected Vector3 _pausedPrevPos;
        protected Vector3 _destinationLookDir;
        protected Vector3 _pausedPrevLookDir;

        //public methods

        public Vector3 FixedOffsetPosition
        {
            // CameraAnchor adds this to its own position for FixedPosition destinations.
            get => _targetOffsetFixed;
            set => _targetOffsetFixed = value;
        }

        public Vector3 MainCameraPosition
        {
            get => _cameraGameObject.transform.position;
        }

        public Camera mainCamera => _cameraGameObject.GetComponent<Camera>();

        public IAnchorController activeCameraController => _activeCameraController;

        /// <summary>
        /// Kills the position and rotation tweens without completing them, so the rig stays where
        /// it is; the shake is handled by ResetShakeTween.
        /// </summary>
        private void ResetTweens(bool completeShakeTween = true)
        {
            _positionTween?.Kill();
            _positionTween = null;
            _rotationTween?.Kill();
            _rotationTween = null;
            ResetShakeTween(completeShakeTween);
        }

        private void ResetShakeTween(bool complete = true)
        {
            if (_shakeTween != null)
            {
                // Complete() first runs the shake to its end state, so the layer isn't left
                // mid-shake when it is killed.
                if (complete)
                {
                    _shakeTween.Complete();
                }

                _shakeTween.Kill();
                _shakeTween = null;
            }

            if (!complete)
            {
                // Without completion, any tween still on the layer is killed where it stands.
                _shakeLayerTransform?.DOKill(false);
            }
        }

        // Implement ICameraController

        public void AttachToAnchorController(IAnchorController controller)
        {
            // A null controller is ignored and leaves the mode as it is; a new one replaces the
            // current anchor without detaching it.
            if (controller != null)
            {
                _activeCameraController = controller;
                _ctrlMode = ControlMode.MotionFreeRange;
            }
        }

        /// <summary>
        /// Only the attached anchor can detach itself; a call from any other leaves the rig as it
        /// is.
        /// </summary>
        public void DetachFromAnchorController(IAnchorController controller)
        {
            // Detach from it
            if (_activeCameraController == controller)
            {
                _activeCameraController = null;
                _ctrlMode = ControlMode.Inactive;
            }
        }

        /// <summary>
        /// Keeps the anchor attached and the mode unchanged; it pauses only the position tween and
        /// records the rig's current pose, not its destination.
        /// </summary>
        public void PauseActiveAnchorController()
        {
            _pausedCameraController = _activeCameraController;
            _positionTween?.Pause();
            _pausedPrevPos = transform.position;
            _pausedPrevLookDir = transform.forward;
        }

        public void UnpauseActiveAnchorController(CameraActivateOption method)
        {
            // With nothing paused this passes null, which the attach ignores.
            AttachToAnchorController(_pausedCameraController);

            // Resume our tweens
            _positionTween?.Play();

            // Lock camera to previous position/lookat with no delay
            switch (method)
            {
                // The snap kills the tween just resumed above, so the stored pose wins.
                case CameraActivateOption.SnapToPreviousPosition:
                    SetInstantPosition(_pausedPrevPos);
                    SetInstantLookAtDirection(_pausedPrevLookDir);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ignores the control mode and completes any running shake through ResetTweens; storing
        /// the destination makes a later SetDestinationPosition to the same point a no-op.
        /// </summary>
        public void SetInstantPosition(Vector3 destination)
        {
            ResetTweens();
            _destinationTargetPos = destination;
            transform.position = _destinationTargetPos;
            CoreSignals.CameraArrivedAtDestination.Dispatch();
        }

        public void SetDestinationPosition( Vector3 destination, float duration = 1.0f, Ease ease = Ease.Linear )
        {
            // Outside MotionFreeRange, requests are dropped.
            if (_ctrlMode != ControlMode.MotionFreeRange)
            {
                return;
            }

            // Repeats of the stored destination are dropped too, so per-frame calls from
            // CameraAnchor only restart the tween when the point moves, and a repeat sends no
            // arrival signal.
            if (IsCurrentDestination(destination))
            {
                return;
            }
            _destinationTargetPos = destination;

            _positionTween?.Kill();
            // Kill-then-create keeps a single position tween; the new one starts from wherever the
            // rig is now.
            _positionTween = transform.DOMove(_destinationTargetPos, duration)
                .SetEase(ease)
                .OnUpdate(() =>
                {
                    // Within 0.01 units, the tween finishes early. It snaps to the destination and
                    // signals arrival, leaving the rotation and the shake running.
                    if (Vector3.Distance(transform.position, _destinationTargetPos) < 0.01f)
                    {
                        _positionTween.Kill();
                        _positionTween = null;
                        transform.position = _destinationTargetPos;
                        CoreSignals.CameraArrivedAtDestination.Dispatch();
                    }
                });
        }

        public void DoDamageShake(bool shakeEnabled, CharacterState.DamageShake shakeLevel)
        {
            // Small and Boss share a preset, and NONE starts nothing and leaves a running shake
            // alone. The arguments are duration, intensity, vibrato and randomness.
            switch (shakeLevel)
            {
                case CharacterState.DamageShake.NONE:
                    break;

                case CharacterState.DamageShake.Small:
                case CharacterState.DamageShake.Boss:
                    Shake(shakeEnabled, 0.2f, 0.55f, 100, 180f);
                    break;

                case CharacterState.DamageShake.Medium:
                    Shake(shakeEnabled, 0.3f, 0.75f, 100, 180f);
                    break;

                case CharacterState.DamageShake.Large:
                    Shake(shakeEnabled, 0.4f, 1f, 100, 180f);
                    break;
            }
        }

        public void Shake( bool shakeEnabled, ScreenManager.CameraShakeParams shakeParams )
        {
            Shake(shakeEnabled, shakeParams.duration, shakeParams.intensity, shakeParams.vibrato, shakeParams.randomness);
        }

        public void Shake( bool shakeEnabled, float duration, float intensity, int vibrato, float randomness)
        {           
            // Any earlier shake is run to its end first, so shakes never stack; with shakeEnabled
            // false this only stops the current one.
            ResetShakeTween();
            if (shakeEnabled)
            {
                // The final false is DOTween's snapping flag, so the shake offsets are not rounded
                // to whole units.
                _shakeTween = _shakeLayerTransform.DOShakePosition(duration, intensity, vibrato, randomness, false);
            }
        }

        public bool GetIsMoving()
        {
            // Mathf.Approximately is very tight, so this stays true until the tween's OnUpdate
            // snaps the rig exactly onto the destination.
            return IsCurrentDestination(transform.position) == false;
        }

        private bool IsCurrentDestination(Vector3 testPos)
        {
            if (Mathf.Approximately(testPos.x, _destinationTargetPos.x) == false ||
                Mathf.Approximately(testPos.y, _destinationTargetPos.y) == false ||
                Mathf.Approximately(testPos.z, _destinationTargetPos.z) == false )
            {
                return false;
            }
            return true;
        }

        private bool IsCurrentLookDirection(Vector3 testDir)
        {
            // Compares raw vectors without normalizing, so the same direction at another length
            // counts as new: SetDestinationLookAtPosition normalizes, while
            // SetDestinationLookAtDirection passes callers' vectors as given.
            if (Mathf.Approximately(testDir.x, _destinationLookDir.x) == false ||
                Mathf.Approximately(testDir.y, _destinationLookDir.y) == false ||
                Mathf.Approximately(testDir.z, _destinationLookDir.z) == false)
            {
                return false;
            }
            return true;
        }

        public void SetInstantLookAtDirection( Vector3 direction )
        {
            // It neither checks the mode nor kills the rotation tween; the snapping callers in
            // this code call SetInstantPosition first, which does kill it.
            transform.rotation = Quaternion.LookRotation(direction);
            _destinationLookDir = direction;
            CoreSignals.CameraLookingAtDestinationDirection.Dispatch();
        }

        public void SetDestinationLookAtPosition( Vector3 position, float duration = 1.0f, Ease ease = Ease.Linear  )
        {
            if (_ctrlMode != ControlMode.MotionFreeRange)
            {
                return;
            }

            // Direction from the rig's current position, so during a position tween it changes
            // each frame and the rotation tween is restarted whenever it differs.
            Vector3 newDirection = (position - transform.position).normalized;
            if (IsCurrentLookDirection(newDirection) == false)
            {
                _destinationLookDir = newDirection;
                _rotationTween?.Kill();
                _rotationTween = transform.DOLookAt(position, duration).SetEase(ease).OnComplete(() =>
                {                    
                    CoreSignals.CameraLookingAtDestinationDirection.Dispatch();
                });
            }
            else
            {
                // An unchanged direction signals at once, so a caller repeating the same point
                // every frame signals every frame.
                CoreSignals.CameraLookingAtDestinationDirection.Dispatch();
            }
        }

        public void SetDestinationLookAtDirection( Vector3 direction, float duration = 1.0f, Ease ease = Ease.Linear )
        {
            if (_ctrlMode != ControlMode.MotionFreeRange)
            {
                return;
            }

            if (IsCurrentLookDirection(direction) == false)
            {
                _destinationLookDir = direction;
                Vector3 euler = Quaternion.LookRotation(direction).eulerAngles;
                // The tween target matches the rotation Quaternion.LookRotation gives for the
                // same direction in SetInstantLookAtDirection.
                _rotationTween?.Kill();
                // The signal fires only when the tween completes, not when a newer request kills
                // it first.
                _rotationTween = transform.DORotate(euler, duration).SetEase(ease).OnComplete(() =>
                {                    
                    CoreSignals.CameraLookingAtDestinationDirection.Dispatch();
                });
            }
            else
            {
                CoreSignals.CameraLookingAtDestinationDirection.Dispatch();
            }
        }

        public void ActivateCamera()
        {
            gameObject.SetActive(true);
            // Enables the object but waits in MotionPaused: destination requests are dropped until
            // an anchor attaches.
            _ctrlMode = ControlMode.MotionPaused;
        }

        public void ActivateCamera( CameraActivateOption method )
        {
            // The method argument is not used.
            ActivateCamera();
        }

   
        public void DeactivateCamera()
        {
            // With the object inactive LateUpdate stops, so neither the Inactive cleanup nor
            // CameraUpdated runs; the mode and tweens are left as they are.
            gameObject.SetActive( false );
        }
        
        /// <summary>
        /// Toggles the object like DeactivateCamera and ActivateCamera, except that the control
        /// mode is never changed.
        /// </summary>
        public void PauseCamera(bool pause)
        {
            // Disable
            gameObject.SetActive( !pause);
        }

        public void PauseGameCamera(bool pause)
        {
            // Disable
            // Note: We use this method so that UI camera and other camera effects that haven't been rendered
            //       in camera's Update() can be properly updated.  Otherwise a camera disable/enable does
            //       the trick.
            _cameraGameObject.GetComponent<Camera>().enabled = !pause;
        }
     
        private void Start()
        {
            DepInjector.AddProvider(this);
        }

        private void OnDestroy()
        {
            DepInjector.Remove<CameraControls>(this);
            // Kills tweens without completing the shake, leaving the transforms as they stand.
            ResetTweens(false);
        }

        private void LateUpdate()
        {
            switch (_ctrlMode)
            {
                case ControlMode.Inactive:
                    // Runs every frame while inactive, so a shake started in this state is
                    // completed on the next frame.
                    ResetTweens();
                    break;
                case ControlMode.MotionPaused:
                    break;
                case ControlMode.MotionFreeRange:
                    break;
            }
            // Sent every frame, whatever the mode.
            CoreSignals.CameraUpdated.Dispatch();
        }
    }
}
