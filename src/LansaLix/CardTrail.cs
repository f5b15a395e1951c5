/*
 * Makes a trail object follow a linked transform, then lets the trail fade and resets it for
 * reuse. CardTrailManager takes an object from a pool, calls SetTrailManager and then
 * AttachToTransform. LateUpdate then moves the trail's parent to the linked transform each frame:
 * Hand trails move it in world space, and HUD trails move it by anchoredPosition. On release the
 * manager calls Detach, which freezes the trail where it is. After the trail's time has passed, it
 * calls Finish, which hides the trail and moves it back to the origin.
 */
using static LansaLix.CardTrailManager;
using UnityEngine;

namespace LansaLix
{
    public class CardTrail : MonoBehaviour
    {
        // PULLED COMPONENTS
        private Transform _linkedTransform;
        private RectTransform _parentRectTransform;
        /// <summary>
        /// When this is true, HUD positioning subtracts the manager's HUD vertical offset from the
        /// linked y.
        /// </summary>
        private bool _isRewardTrail;

        // FIELDS
        [SerializeField]
        private TrailLocation _trailLocation;
        [SerializeField]
        private TrailType _trailType;

        // ACCESSORS
        public TrailLocation TrailLocation { get => _trailLocation; }
        public TrailType TrailType { get => _trailType; }
        public TrailRenderer Trail { get => _trailRenderer; }

        // BACKING FIELDS
        private TrailRenderer _trailRenderer;
        private CardTrailManager _trailManager;


        #region public api
        // PUBLIC - ATTACH TO TRANSFORM
        public void AttachToTransform(Transform linkedTransform, bool isRewardTrail = false)
        {
            // Turning the trail off first clears its points, so the jump to the new position
            // leaves no streak. It is turned on again only after the first position sync.
            SetEnabled(false);
            _linkedTransform = linkedTransform;
            _isRewardTrail = isRewardTrail;

            // A Hand trail's parent is moved under the linked transform's parent. A HUD trail
            // caches its parent RectTransform, which UpdateTrailPosition and Finish both need
            // before they run.
            if (_trailLocation == TrailLocation.Hand)
                GameObjectUtil.SetParentKeepLocalScale(transform.parent, linkedTransform.parent);
            else if (_trailLocation == TrailLocation.HUD)
                _parentRectTransform = transform.parent.GetComponent<RectTransform>();

            UpdateTrailPosition();

            SetEnabled(true);
        }

        // PUBLIC - DETACH
        public void Detach()
        {
            // Without a link, LateUpdate stops moving the trail, so the tail fades out where the
            // card left it.
            _linkedTransform = null;
        }

        // PUBLIC - FINISH
        public void Finish()
        {
            SetEnabled(false);
            Detach();

            // The HUD branch needs the RectTransform cached by an earlier AttachToTransform.
            if (_trailLocation == TrailLocation.Hand)
                // reset the position to zero
                transform.parent.position = Vector3.zero;
            else if (_trailLocation == TrailLocation.HUD)
                _parentRectTransform.anchoredPosition = Vector2.zero;
        }

        // PUBLIC - SET TRAIL MANAGER
        public void SetTrailManager(CardTrailManager trailManager)
        {
            _trailManager = trailManager;
        }
        #endregion
        #region private
        // PRIVATE - AWAKE
        void Awake()
        {
            // grab the trailrenderer and disable it on load
            _trailRenderer = GetComponent<TrailRenderer>();
            // SetEnabled deactivates the whole GameObject, so a pooled trail stays hidden until it
            // is attached.
            SetEnabled(false);
        }

        // PRIVATE - LATE UPDATE
        void LateUpdate()
        {
            // LateUpdate runs after every Update, so the trail picks up the position the card
            // moved to in this frame.
            UpdateTrailPosition();
        }

        // PRIVATE - UPDATE CARD POSITION
        private void UpdateTrailPosition()
        {
            if (_linkedTransform != null)
            {
                switch (_trailLocation)
                {
                    case TrailLocation.Hand:
                        transform.parent.position = _linkedTransform.position;
                        break;
                    case TrailLocation.HUD:
                        // This copies the linked RectTransform's anchoredPosition as it is. For
                        // example, a reward trail linked at (100, 50) with a HUD parent y of 20
                        // ends at (100, 30). With no manager set, the offset is 0.
                        Vector2 hudLinkedAnchoredPosition = _linkedTransform.GetComponent<RectTransform>().anchoredPosition;
                        if (_isRewardTrail)
                        {
                            hudLinkedAnchoredPosition.y -= (_trailManager != null) ? _trailManager.GetCardHudVerticalOffset() : 0.0f;
                        }
                        _parentRectTransform.anchoredPosition = hudLinkedAnchoredPosition;
                        break;
                }
            }
        }

        // PRIVATE - ENABLE/DISABLE

        /// <summary>
        /// A convenient method for enabling/disabling the TrailRenderer
        /// </summary>
        private void SetEnabled(bool enabled)
        {
            // don't do anything if we don't have a cardTrail or the value isn't changing
            if (gameObject == null || gameObject.activeSelf == enabled) return;

            // clear the trail before disabling
            if (_trailRenderer == null) _trailRenderer = GetComponent<TrailRenderer>();
            // The clear also runs when enabling, so a trail that is turned on again starts with no
            // old points.
            _trailRenderer.Clear();

            // now we can disable
            gameObject.SetActive(enabled);
        }
        #endregion
    }
}
