/*
 * Positions and aims a shared CameraControls rig from a placed scene marker. Start captures the
 * marker's pose as a plane whose normal is its forward, plus an initial position and forward. It
 * also disables a Camera on the same object, finds a CameraControls if none is assigned, and snaps
 * the rig if the anchor is active. Activation attaches this anchor to the rig, which enables its
 * tweened moves, and deactivation detaches it. While active, LateUpdate recomputes the destination
 * and the look target and sends both to the rig. The destination is either a fixed offset from the
 * marker, or the target projected onto the plane and clamped to the left/right/above/below
 * extents.
 */
using UnityEngine;
using LansaLix;
using DG.Tweening;
using System;

namespace LansaLix
{
    public sealed class CameraAnchor : BaseAnchor
    {
        /// <summary>
        /// Chooses how GetDestinationPosition places the rig: FixedPosition adds the rig's fixed
        /// offset to this marker's position, and Plane follows the target and projects it onto
        /// _cameraPlane.
        /// </summary>
        public MoveConstraint cameraType;

        /// <summary>
        /// Extents of the working area on the plane, measured from this marker's position along its
        /// right and up axes; GetPointOnPlaneNormalized clamps to them. A zero side lets nothing
        /// past the marker on that side, e.g. distLeft 0 keeps the point from moving left of it.
        /// </summary>
        public float distLeft;
        public float distRight;
        public float distAbove;
        public float distBelow;
        /// <summary>
        /// Applied by ValidatePlaneExtents to both sides of an axis only when both of that axis's
        /// extents are zero.
        /// </summary>
        public static float defaultExtentDist = 10f;

        /// <summary>
        /// Position offsets from the target: the XZ one runs along the axis picked by
        /// cameraOffsetType, the Y one along the target's up. The two look offsets below work the
        /// same way for the look point.
        /// </summary>
        public float cameraXZPosOffset;
        public float cameraYPosOffset;
        public float cameraXZLookOffset;
        public float cameraYLookOffset;

        public float cameraFOV;
        public float cameraRoll;

        public OffsetConstraint cameraOffsetType;
        public LookConstraint cameraLookType;

        public Transform lookatTarget; //if target is defined then lookat use it            
        /// <summary>
        /// When true, the look point's right and up offsets from this marker are clamped to the
        /// same extents; the point is not projected onto the plane.
        /// </summary>
        public bool clampLookToPlane;

        /// <summary>
        /// Built once in Start from the forward and position at that moment; the SetInitial methods
        /// below move the marker but don't rebuild it.
        /// </summary>
        private Plane _cameraPlane;
        /// <summary>
        /// Recorded in Start and by the SetInitial methods; ResetPosition returns here, and
        /// ActivateAnchor uses _initialForward as the fixed look direction.
        /// </summary>
        private Vector3 _initialPosition;
        private Vector3 _initialForward;
        /// <summary>
        /// Set in Start to a Camera on this object, if there is one, which is then disabled.
        /// </summary>
        private Camera _cameraComponent = null;


        /// <summary>
        /// FixedLookDirection aims along this marker's forward; the other two aim at the point from
        /// GetTargetLookAtPosition, whose source transform GetTargetTransform picks.
        /// </summary>
        public enum LookConstraint
        {
            FixedLookDirection,
            LookAtPlayer,
            LookAtTarget
        }

        public enum MoveConstraint
        {
            FixedPosition,
            Plane
        }

        /// <summary>
        /// Picks the axis for the XZ offsets: the target's forward or this marker's right.
        /// </summary>
        public enum OffsetConstraint
        {
            RelativeToObjectFacing,
            RelativeToScreen
        }

        /// <summary>
        /// Per-side fractions of the extents, 0 to 1 after each GetPointOnPlaneNormalized call; at
        /// most one of left/right and one of above/below is nonzero.
        /// </summary>
        public class NormalizedPlaneExtents
        {
            public float percentLeft;
            public float percentRight;
            public float percentAbove;
            public float percentBelow;
        }

        /// <summary>
        /// Scratch result shared by the destination and look calculations; each call overwrites it
        /// and nothing in this class reads it back.
        /// </summary>
        private NormalizedPlaneExtents _normExtents = new NormalizedPlaneExtents();

        public Vector3 GetInitialPosition()
        {
            return _initialPosition;
        }

        public void SetInitialPosition(Vector3 position)
        {
            this.transform.position = position;
            _initialPosition = this.transform.position;
        }
        /// <summary>
        /// Sets the position relative to the parent, then records the resulting world position as
        /// the initial one.
        /// </summary>
        public void SetInitialOffsetPosition(Vector3 positionOffset)
        {
            this.transform.localPosition = positionOffset;
            _initialPosition = this.transform.position;
        }
        public Vector3 GetInitialLookDirection()
        {
            return _initialForward;
        }

        /// <summary>
        /// Angles are applied as a world rotation; the resulting forward becomes the fixed look
        /// direction used by ActivateAnchor.
        /// </summary>
        public void SetInitialLookDirection(Vector3 eulerAngles)
        {
            this.transform.rotation = Quaternion.Euler(eulerAngles);
            _initialForward = this.transform.forward;
        }

        public void ResetPosition()
        {
            transform.position = _initialPosition;
        }

        /// <summary>
        /// LookAtTarget returns lookatTarget even when it is null, without falling back to the
        /// player; any other look type uses the player's transform, or null without a player
        /// controller.
        /// </summary>
        public Transform GetTargetTransform()
        {
            if (cameraLookType == LookConstraint.LookAtTarget)
            {
                return lookatTarget;
            }
            else if (playerController != null)
            { 
                return playerController.GetTransform();
            }
            else
            {
                return null;
            }
        }

        //camera constraint
        public Vector3 GetDestinationPosition()
        {
            // Returns this marker's own position whenever the chosen mode can't be computed: no
            // rig in FixedPosition, or no target in Plane.
            switch (cameraType)
            {
                case MoveConstraint.FixedPosition:
                    if (cameraController != null)
                    {
                        return transform.position + cameraController.FixedOffsetPosition;
                    }
                    break;
                case MoveConstraint.Plane:
                    Transform targetTransform = GetTargetTransform();
                    if (targetTransform != null)
                    {
                        Vector3 offset;
                        if (cameraOffsetType == OffsetConstraint.RelativeToObjectFacing)
                        {
                            offset = targetTransform.forward;
                        }
                        else
                        {
                            offset = this.transform.right;  //just use the camera's right Vector
                        }
                        Vector3 offsetXZProjected = cameraXZPosOffset * offset;
                        Vector3 offsetYProjected = cameraYPosOffset * targetTransform.up;
                        Vector3 pointOnPlane = targetTransform.position + offsetXZProjected + offsetYProjected;
                        // Projects onto the plane. Example with the marker at the origin facing
                        // +Z, right +X and up +Y: a target at (3,0,5), RelativeToScreen, XZ offset
                        // 2 and Y offset 1 give (5,1,5); it lies 5 in front, so the projection is
                        // (5,1,0). With distRight 4 the clamp below moves it to (4,1,0).
                        float distFromPlane = _cameraPlane.GetDistanceToPoint(pointOnPlane);
                        Vector3 projectedPoint = pointOnPlane - (distFromPlane * _cameraPlane.normal);
                        GetPointOnPlaneNormalized(ref projectedPoint, ref _normExtents, true);
                        return projectedPoint;
                    }
                    break;
            }

            return this.transform.position;
        }

        private void UpdateCameraPosition()
        {
            // Position
            if (cameraController != null)
            {
                Vector3 cameraDestination = GetDestinationPosition();
                // Uses a fixed one-second linear tween rather than this anchor's interpolation
                // settings; the rig ignores a destination it already has, so sending it every
                // frame only restarts the tween when the point changes.
                cameraController.SetDestinationPosition(cameraDestination, 1.0f, Ease.Linear );
            }
        }

        /// <summary>
        /// Measures the point's offset from this marker along its right and up axes, stores each as
        /// a fraction of the extent on that side, and when bClamp is set pulls the point back by
        /// the overshoot. The offset along forward is left as it is.
        /// </summary>
        public void GetPointOnPlaneNormalized( ref Vector3 pointOnPlane, ref NormalizedPlaneExtents normExtents, bool bClamp=false )
        {
            // get point from camera to desired position
            Vector3 cameraToPointOnPlane = pointOnPlane - transform.position;
            Vector3 cameraToPointOnPlaneNormalized = Vector3.Normalize(cameraToPointOnPlane);
            
            // Absolute size of the offset along right; the sign test below picks the side. A point
            // exactly on the marker's vertical axis, or at the marker itself, counts as right.
            float magToPoint = Vector3.Magnitude( Vector3.Dot(cameraToPointOnPlane, transform.right) * transform.right);
            float distOutOfWorkingAreaX = 0f;
            float distOutOfWorkingAreaY = 0f;
            // Horizontal component
            if (Vector3.Dot(cameraToPointOnPlaneNormalized, transform.right) >= 0.0f)
            {
                normExtents.percentLeft = 0.0f;
                if (distRight != 0f)
                {
                    normExtents.percentRight = magToPoint / distRight;
                    if (normExtents.percentRight > 1f)
                    {
                        // Overshoot past the right extent, e.g. magToPoint 12 with distRight 10
                        // gives 1.2, so 2 units out and the fraction capped at 1.
                        distOutOfWorkingAreaX = (normExtents.percentRight - 1.0f) * distRight;
                        normExtents.percentRight = 1f;
                    }
                }
                else
                {
                    // With no extent on this side the whole offset is overshoot, so clamping puts
                    // the point back on the marker's vertical axis.
                    distOutOfWorkingAreaX = magToPoint;
                    normExtents.percentRight = 1.0f;
                }
            }
            else 
            {
                if (distLeft != 0f)
                {
                    normExtents.percentLeft = magToPoint / distLeft;
                    if (normExtents.percentLeft > 1.0f)
                    {
                        // Negative overshoot on the left, so the subtraction at the end moves the
                        // point right: magToPoint 12 with distLeft 10 gives -2, and the point ends
                        // 10 units left.
                        distOutOfWorkingAreaX = -(normExtents.percentLeft - 1.0f) * distLeft;
                        normExtents.percentLeft = 1f;
                    }
                }
                else
                {
                    distOutOfWorkingAreaX = -magToPoint;
                    normExtents.percentLeft = 1.0f;
                }
                normExtents.percentRight = 0.0f;
            }
            // Vertical component
            magToPoint = Vector3.Magnitude(Vector3.Dot(cameraToPointOnPlane, transform.up) * transform.up);


            // The vertical pass repeats the horizontal logic with distAbove and distBelow; a point
            // level with the marker counts as above.
            if (Vector3.Dot(cameraToPointOnPlaneNormalized, transform.up) >= 0.0f)
            {
                if (distAbove != 0f)
                {
                    normExtents.percentAbove = magToPoint / distAbove;
                    if (normExtents.percentAbove > 1.0f)
                    {
                        distOutOfWorkingAreaY = (normExtents.percentAbove - 1.0f) * distAbove;
                        normExtents.percentAbove = 1.0f;
                    }
                }
                else
                {
                    distOutOfWorkingAreaY = magToPoint;
                    normExtents.percentAbove = 1.0f;
                }
                normExtents.percentBelow = 0.0f;
            }
            else 
            {
                normExtents.percentAbove = 0.0f;
                if (distBelow != 0f)
                {
                    normExtents.percentBelow = magToPoint / distBelow;
                    if (normExtents.percentBelow > 1.0f)
                    {
                        distOutOfWorkingAreaY = -(normExtents.percentBelow - 1.0f) * distBelow;
                        normExtents.percentBelow = 1.0f;
                    }
                }
                else
                {
                    distOutOfWorkingAreaY = -magToPoint;
                    normExtents.percentBelow = 1.0f;
                }
            }

            // Clamp camera to the extents, if required
            if (bClamp)
            {
                // Each shift subtracts the signed overshoot, moving the point back onto the
                // boundary; with no overshoot it stays put.
                pointOnPlane = pointOnPlane - distOutOfWorkingAreaX * transform.right;
                pointOnPlane = pointOnPlane - distOutOfWorkingAreaY * transform.up;
            }
        }

        /// <summary>
        /// Builds the look point like the Plane destination, but with the look offsets and without
        /// projecting onto the plane.
        /// </summary>
        public Vector3 GetTargetLookAtPosition()
        {
            // Find our target
            Transform targetTransform = GetTargetTransform();
            if (targetTransform != null)
            {
                Vector3 offset;
                if (cameraOffsetType == OffsetConstraint.RelativeToObjectFacing)
                {
                    offset = targetTransform.forward;
                }
                else
                {
                    offset = this.transform.right;  //just use the camera's right Vector
                }
                Vector3 offsetXZProjected = cameraXZLookOffset * offset;
                Vector3 offsetYProjected = cameraYLookOffset * targetTransform.up;
                Vector3 pointToLookAt = targetTransform.position + offsetXZProjected + offsetYProjected;

                if (clampLookToPlane)
                {
                    GetPointOnPlaneNormalized(ref pointToLookAt, ref _normExtents, true);
                }

                return pointToLookAt;
            }
            else if (playerController != null)
            {
                // Reached when GetTargetTransform gives null but a player exists, e.g.
                // LookAtTarget with no lookatTarget; with no player either, the world origin is
                // returned.
                return playerController.GetPosition();
            }
            else
            {
                return Vector3.zero;    //dummy default
            }

        }

        private void UpdateCameraLookAtPosition()
        {
            if (cameraController != null)
            {
                switch (cameraLookType)
                {
                    case LookConstraint.FixedLookDirection:
                        // Sends the marker's current forward, not _initialForward, so rotating the
                        // marker re-aims the rig.
                        cameraController.SetDestinationLookAtDirection(this.transform.forward, _interpDuration, _interpEaseType);
                        break;
                    case LookConstraint.LookAtPlayer:
                    case LookConstraint.LookAtTarget:
                        {
                            Vector3 lookAtPosition = GetTargetLookAtPosition();
                            // The rig turns the point into a direction from its own current
                            // position, so the aim follows the rig while it moves.
                            cameraController.SetDestinationLookAtPosition(lookAtPosition, _interpDuration, _interpEaseType);
                        }
                        break;
                }
            }
        }

        private void InitPlaneExtents()
        {
            ValidatePlaneExtents();
        }

        /// <summary>
        /// Defaults fill an axis only when both of its sides are zero; a single zero side stays
        /// zero and blocks movement to that side.
        /// </summary>
        public void ValidatePlaneExtents()
        {
            // Defaults
            if (distRight == 0f && distLeft == 0f)
            {
                distRight = defaultExtentDist;
                distLeft = defaultExtentDist;
            }
            if (distAbove == 0f && distBelow == 0f)
            {
                distAbove = defaultExtentDist;
                distBelow = defaultExtentDist;
            }
        }

        public void PauseCamera(bool Paused)
        {
            // Only clears the active flag; nothing here detaches from or stops the rig.
            _isActive = !Paused;
        }

        protected override void DrawAnchorGizmos(string iconName)
        {
            
        }

        protected override void DebugEditorValidateAnchor()
        {

        }

        public override void DebugEditorDisplay(bool bShowIt, ref string stateInfo)
        {
        }

        public override void ActivateAnchor(AnchorActivateOption options, float duration)
        {            
            base.ActivateAnchor(options, duration);

            // Tell camera controller to start moving to our position/orientation
            if (cameraController != null)
            {
                // Attach first: it puts the rig in MotionFreeRange, without which
                // SetDestinationPosition and SetDestinationLookAtDirection return without doing
                // anything. The instant setters don't check the mode.
                cameraController.AttachToAnchorController(this);

                Vector3 destinationPosition = Vector3.zero;
                Vector3 lookAtDirection = Vector3.zero;
                switch (cameraType)
                {
                    case MoveConstraint.Plane:
                        destinationPosition = GetDestinationPosition();
                        if( cameraLookType == LookConstraint.LookAtPlayer || cameraLookType == LookConstraint.LookAtTarget )
                        {
                            Vector3 lookAtPosition = GetTargetLookAtPosition();
                            // Direction from where the rig will end up, not from where it is now,
                            // and not normalized.
                            lookAtDirection = lookAtPosition - destinationPosition;
                        }
                        else
                        {
                            lookAtDirection = _initialForward;
                        }
                        break;
                    case MoveConstraint.FixedPosition:
                        destinationPosition = GetDestinationPosition();
                        // FixedPosition starts with the initial forward even for the look-at
                        // types; LateUpdate then switches to the look point.
                        lookAtDirection = _initialForward;
                        break;
                };

                // Snapping also kills any running tweens and completes a shake; otherwise both
                // moves use the duration passed in.
                if (options == AnchorActivateOption.SnapToAnchor)
                {
                    cameraController.SetInstantPosition(destinationPosition);
                    cameraController.SetInstantLookAtDirection(lookAtDirection);
                }
                else
                {
                    cameraController.SetDestinationPosition(destinationPosition, duration, _interpEaseType);
                    cameraController.SetDestinationLookAtDirection(lookAtDirection, duration, _interpEaseType);
                }
            }
        }

        public override void DeactivateAnchor()
        {
            base.DeactivateAnchor();

            // Tell camera controller to detach us from it's anchor list        
            if (cameraController != null)
            {
                // The rig clears its anchor only if it is this one, so a newer anchor attached
                // before this deactivation stays attached.
                cameraController.DetachFromAnchorController(this);
            }
        }

        /// <summary>
        /// Fills default extents in Awake, so they are set before Start and before any plane
        /// calculation.
        /// </summary>
        public override void Awake()
        {
            base.Awake();

            // Init
            InitPlaneExtents();
        }

        public override void Start()
        {
            base.Start();

            // The plane and initial pose must be recorded before ActivateAnchor below, which reads
            // both.
            _cameraPlane = new Plane(this.transform.forward, this.transform.position);
            _initialPosition = this.transform.position;
            _initialForward = this.transform.forward;

            _cameraComponent = this.gameObject.GetComponent<Camera>();
            if (_cameraComponent != null)
            {
                _cameraComponent.enabled = false;
            }

            //find camera controller - should exist
            if (cameraController == null)
            {
                // FindObjectOfType returns null when none exists; every rig call in this class is
                // guarded against that.
                cameraController = GameObject.FindObjectOfType<CameraControls>();
            }


            // Activate
            if (IsActive())
            {
                ActivateAnchor(AnchorActivateOption.SnapToAnchor);
            }
        }

        private void LateUpdate()
        {
            // Adjust pos/rot here instead of Update(), to make sure it occurs after CameraController::LateUpdate()
            if (IsActive())
            {
                // Both move types run the same updates; only GetDestinationPosition tells them
                // apart.
                switch (cameraType)
                {
                    case MoveConstraint.FixedPosition:
                        UpdateCameraPosition();
                        UpdateCameraLookAtPosition();
                        break;
                    case MoveConstraint.Plane:
                        UpdateCameraPosition();
                        UpdateCameraLookAtPosition();
                        break;
                }
            }
        }

        public override void OnDrawGizmos()
        {
            DrawAnchorGizmos("CameraAnchor.png");
        }
    }
}
