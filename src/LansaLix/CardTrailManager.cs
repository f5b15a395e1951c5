using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static LansaLix.CardTrailManager.TrailLocation;
using static LansaLix.CardTrailManager.TrailType;

namespace LansaLix
{
    /// <summary>
    /// Owns one hand pool and one HUD pool per trail type, and returns trails to them once they
    /// have faded.
    /// </summary>
    public class CardTrailManager : MonoBehaviour
    {
        public enum TrailLocation
        {
            Hand,
            HUD
        }

        public enum TrailType
        {
            Normal,
            Consume,
            Discard,
            SmallReward
        }

        #region pool_data

        /// <summary>
        /// Initial size of each pool and how many objects it adds when empty.
        /// </summary>
        readonly uint POOL_SIZE = 10;
        readonly uint GROW_SIZE = 3;
        #endregion

        // TRAIL INFORMATION - SPLIT UP BY TYPE
        // BUILD IN APPLICATION SO THAT WE CAN HAVE MULTIPLE TYPES OF TRAILS
        [System.Serializable]
        private struct TrailData
        {
            public TrailType trailType;
            public CardTrail handCardTrail;
            public CardTrail hudCardTrail;
        }

        [Header("Card Trail UI Fields")]
        [SerializeField]
        private Camera _hudCardTrailRenderCamera;
        [SerializeField]
        private List<TrailData> _trailInfo;
        [SerializeField]
        private RectTransform _hudParentTransform;

        /// <summary>
        /// Filled in Start, so attaching a trail before Start runs hits a null dictionary.
        /// </summary>
        private Dictionary<TrailType, Dictionary<TrailLocation, ObjectPoolWholePrefabs>> _trailPoolDictionary;
        private GraphicsSettingsManager _graphicsManager;

        // START
        void Start()
        {
            _trailPoolDictionary = new Dictionary<TrailType, Dictionary<TrailLocation, ObjectPoolWholePrefabs>>();
            for (int i = 0; i < _trailInfo.Count; i++)
            {
                TrailData trailInfo = _trailInfo[i];
                // A repeated trail type in _trailInfo replaces the earlier entry's pools.
                _trailPoolDictionary[trailInfo.trailType] = new Dictionary<TrailLocation, ObjectPoolWholePrefabs>();
                _trailPoolDictionary[trailInfo.trailType][Hand] = new ObjectPoolWholePrefabs(
                    trailInfo.handCardTrail.gameObject,
                    transform,
                    POOL_SIZE,
                    GROW_SIZE,
                    false
                );
                _trailPoolDictionary[trailInfo.trailType][HUD] = new ObjectPoolWholePrefabs(
                    trailInfo.hudCardTrail.gameObject,
                    _hudParentTransform,
                    POOL_SIZE,
                    GROW_SIZE,
                    true
                );
            }
        }

        #region public api
        // PUBLIC - ATTACH TRAIL
        public CardTrail AttachTrail(Transform t, TrailType trailType, TrailLocation trailLocation, bool isReward = false)
        {
            // Returns null when no pool exists for the type; callers must handle a null trail.
            var cardTrailObject = GetTrailPool(trailType, trailLocation)?.Retrieve();
            var cardTrail = cardTrailObject?.GetComponentInChildren<CardTrail>(true);
            cardTrail?.SetTrailManager(this);
            cardTrail?.AttachToTransform(t, isReward);
            return cardTrail;
        }

        // PUBLIC - RELEASE TRAIL
        public void ReleaseTrail(CardTrail cardTrail, bool forceStop = false)
        {
            // Detaching now stops following at once; the trail fades where it is before it is
            // returned.
            if (cardTrail == null) return;

            // detach the trail
            cardTrail.Detach();

            // run this method
            StartCoroutine(ReleaseTrailInternal(cardTrail, forceStop));
        }

        public void SetRenderTexture(RenderTexture trailRenderTexture)
        {
            // Turns on the HUD trail camera and sends its output to the given texture.
            _hudCardTrailRenderCamera.enabled = true;
            _hudCardTrailRenderCamera.targetTexture = trailRenderTexture;
        }

        // PUBLIC - GET CARD HUD VERTICAL OFFSET
        public float GetCardHudVerticalOffset()
        {
            return _hudParentTransform.anchoredPosition.y;
        }
        #endregion
        #region private
        // PRIVATE - GET TRAIL OF A CERTAIN TYPE FROM THE TRAIL POOL INFO
        private ObjectPoolWholePrefabs GetTrailPool(TrailType trailType, TrailLocation trailLocation)
        {
            if (_trailPoolDictionary.TryGetValue(trailType, out var locationPools) && locationPools != null)
                return locationPools[trailLocation];
            else
                return null;
        }

        // PRIVATE - RELEASE TRAIL INTERNAL

        /// <summary>
        /// Simply waits (or doesn't wait) for the trail to turn off and then releases it back to its pool
        /// </summary>
        private IEnumerator ReleaseTrailInternal(CardTrail cardTrail, bool forceStop = false)
        {
            // Waits the renderer's trail time so the visible trail fully fades; forceStop releases
            // at once.
            if (!forceStop)
                yield return new WaitForSeconds(cardTrail.Trail.time);

            // retrieve all information from the cardObject
            // and release all of its child trails
            if (cardTrail != null && cardTrail.gameObject != null)
            {
                // finish the cardtrail
                cardTrail.Finish();

                // Returns the parent object, which is what the pool handed out in AttachTrail.
                GetTrailPool(cardTrail.TrailType, cardTrail.TrailLocation)?
                    .Release(
                        cardTrail.transform.parent.gameObject
                    );
            }
        }
        #endregion
    }
}
