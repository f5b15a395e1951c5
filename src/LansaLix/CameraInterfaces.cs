using DG.Tweening;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// Something that drives the camera while the camera is attached to it.
    /// </summary>
    public interface IAnchorController
    {
    }

    /// <summary>
    /// The camera, as anchors move and aim it.
    /// </summary>
    public interface ICameraController
    {
        Vector3 FixedOffsetPosition { get; }

        void AttachToAnchorController(IAnchorController controller);
        void DetachFromAnchorController(IAnchorController controller);
        void SetInstantPosition(Vector3 destination);
        void SetInstantLookAtDirection(Vector3 direction);
        void SetDestinationPosition(Vector3 destination, float duration = 1.0f, Ease ease = Ease.Linear);
        void SetDestinationLookAtPosition(Vector3 position, float duration = 1.0f, Ease ease = Ease.Linear);
        void SetDestinationLookAtDirection(Vector3 direction, float duration = 1.0f, Ease ease = Ease.Linear);
    }

    /// <summary>
    /// The player's avatar, which anchors can follow.
    /// </summary>
    public interface IPlayerController
    {
        GameObject GetGameObject();
        Transform GetTransform();
        Vector3 GetPosition();
    }

    public enum AnchorActivateOption
    {
        None,
        InterpToAnchor,
        SnapToAnchor,
    }

    public enum CameraActivateOption
    {
        None,
        SnapToPreviousPosition,
    }
}
