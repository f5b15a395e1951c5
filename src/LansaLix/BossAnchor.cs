/*
 * Places a boss character at an anchor and drives an optional paired camera anchor with it. A
 * character is attached through AttachCharacter, and a spawn point can be recorded. Activating in
 * Normal selection mode moves both anchors with an interpolation, and deactivating turns both off.
 */
using UnityEngine;
using DG.Tweening;
namespace LansaLix
{
    public sealed class BossAnchor : BaseAnchor
    {
        [SerializeField] private CameraAnchor _cameraAnchor;
        [SerializeField] private BossState.AttackPhase _attackPhase;
        public BossState.AttackPhase AttackPhase => _attackPhase;
        public OuterTrainSpawnPoint SpawnPoint { get; private set; }
        /// <summary>
        /// Returning true makes the inherited interpolation duration use the active timing's
        /// HeroAscensionPause instead of BossCameraCombatMoveDuration, except when the room was
        /// selected from user input.
        /// </summary>
        protected override bool UseBossTiming => true;

        public void AttachCharacter(CharacterState character, bool animate, System.Action bossReachedAnchor = null) {
            character.AttachToAnchor(this, animate, bossReachedAnchor);
        }
        
        public void SetSpawnPoint(OuterTrainSpawnPoint spawnPoint)
        {
            SpawnPoint = spawnPoint;
        }

        public void SetCameraInterpolationParams(Ease easeType)
        {
            if (_cameraAnchor != null)
            {
                _cameraAnchor.SetInterpolationParams(easeType);
            }
        }

        public void SetCameraOffsets(Vector3 cameraPositionOffset, Vector3 cameraEulerAngles)
        {
            if (_cameraAnchor != null)
            {
                _cameraAnchor.SetInitialOffsetPosition(cameraPositionOffset);
                _cameraAnchor.SetInitialLookDirection(cameraEulerAngles);
            }
        }

        /// <summary>
        /// Only Normal mode does anything; any other mode leaves both anchors as they were. Each
        /// anchor reads its interpolation duration at call time.
        /// </summary>
        public void ActivateAnchor(RoomState.SelectionMode mode)
        {
            if (mode == RoomState.SelectionMode.Normal)
            {
                ActivateAnchor(AnchorActivateOption.InterpToAnchor);
                if (_cameraAnchor != null)
                {
                    _cameraAnchor.ActivateAnchor(AnchorActivateOption.InterpToAnchor);
                }
            }
        }

        public override void DeactivateAnchor()
        {
            if (_cameraAnchor != null)
            {
                _cameraAnchor.DeactivateAnchor();
            }
            base.DeactivateAnchor();
        }

        public override void OnDrawGizmos()
        {
            DrawAnchorGizmos("CameraAnchor.png");
        }
    }
}
