/*
 * Room placement anchor that owns a CameraAnchor and drives it alongside itself. AttachRoom stores
 * the room's selected offset, which GetActivatedOffsetPosition returns, and hands the room this
 * anchor and its interpolation duration. Activation and deactivation reset the camera anchor's
 * position and pass the same call on to it.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace LansaLix
{
    public sealed class RoomAnchor : BaseAnchor
    {
        [SerializeField] 
        private CameraAnchor _cameraAnchor;
        private Vector3 _roomOffsetSelected;

        public CameraAnchor GetCameraAnchor()
        {
            return _cameraAnchor;
        }

        public void AttachRoom(RoomState room, Vector3 roomOffsetSelected)
        {
            // Stores a copy of the offset; it stays zero until a room is attached.
            _roomOffsetSelected.Set(roomOffsetSelected.x, roomOffsetSelected.y, roomOffsetSelected.z);
            room.AttachToAnchor(this);
            room.SetMovementTime(_interpDuration);
        }

        public void SetCameraInterpolationParams(DG.Tweening.Ease easeType)
        {
            if( _cameraAnchor != null )
            {
                _cameraAnchor.SetInterpolationParams(easeType);
            }            
        }

        public void SetCameraOffsets(Vector3 cameraPositionOffset, Vector3 cameraEulerAngles)
        {
            if (_cameraAnchor != null)
            {
                // The offset is local to the camera anchor's parent and the angles are
                // world-space; neither call rebuilds the camera anchor's plane, which was fixed in
                // its Start.
                _cameraAnchor.SetInitialOffsetPosition(cameraPositionOffset);
                _cameraAnchor.SetInitialLookDirection(cameraEulerAngles);
            }
        }

        public void ActivateAnchor(RoomState.SelectionMode mode)
        {
            // Normal and Player behave the same; only Instant snaps. Resetting the camera anchor
            // first means its destination is computed from its recorded position. Any other mode
            // does nothing.
            switch (mode)
            {
                case RoomState.SelectionMode.Instant:
                    ActivateAnchor(AnchorActivateOption.SnapToAnchor);
                    if (_cameraAnchor != null)
                    {
                        _cameraAnchor.ResetPosition();
                        _cameraAnchor.ActivateAnchor(AnchorActivateOption.SnapToAnchor);
                    }
                    break;
                case RoomState.SelectionMode.Normal:
                    ActivateAnchor(AnchorActivateOption.InterpToAnchor);
                    if (_cameraAnchor != null)
                    {
                        _cameraAnchor.ResetPosition();
                        _cameraAnchor.ActivateAnchor(AnchorActivateOption.InterpToAnchor);
                    }
                    break;
                case RoomState.SelectionMode.Player:
                    ActivateAnchor(AnchorActivateOption.InterpToAnchor);
                    if (_cameraAnchor != null)
                    {
                        _cameraAnchor.ResetPosition();
                        _cameraAnchor.ActivateAnchor(AnchorActivateOption.InterpToAnchor);
                    }
                    break;
            }
        }

        public override void DeactivateAnchor()
        {
            // The camera anchor is reset and detached from the rig before this anchor's own base
            // deactivation.
            if (_cameraAnchor != null)
            {
                _cameraAnchor.ResetPosition();
                _cameraAnchor.DeactivateAnchor();
            }
            base.DeactivateAnchor();
        }

        public override Vector3 GetActivatedOffsetPosition()
        {
            return _roomOffsetSelected;
        }
        
        public override void OnDrawGizmos()
        {
            DrawAnchorGizmos("RoomAnchor.png");
        }
    }
}
