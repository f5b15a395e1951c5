// Stand-in for the Spine runtime's Unity components (namespace Spine.Unity): the skeleton data asset, the skeleton components that play their animation state on the frame loop, and the bone follower; nothing is drawn.
using UnityEngine;

namespace Spine.Unity
{
    public interface IAnimationStateComponent
    {
        AnimationState AnimationState { get; }
    }

    /// <summary>Holds one skeleton's data (bones, events, animations).</summary>
    public class SkeletonDataAsset : ScriptableObject
    {
        SkeletonData skeletonData;

        /// <summary>The skeleton data, made on first use (empty until bones and animations are added to it).</summary>
        public SkeletonData GetSkeletonData(bool quiet)
        {
            if (skeletonData == null)
                skeletonData = new SkeletonData { Name = name };
            return skeletonData;
        }
    }

    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public class SkeletonRenderer : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        public Skeleton skeleton;

        [System.NonSerialized]
        internal bool valid;

        public SkeletonDataAsset SkeletonDataAsset => skeletonDataAsset;

        internal Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return skeleton;
            }
        }

        void Awake()
        {
            Initialize(false);
        }

        internal virtual void Clear()
        {
            skeleton = null;
            valid = false;
        }

        /// <summary>Builds the skeleton from the data asset; again only when overwrite is asked.</summary>
        internal void Initialize(bool overwrite)
        {
            if (valid && !overwrite)
                return;
            Clear();
            SkeletonData data = skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : null;
            if (data == null)
                return;
            skeleton = new Skeleton(data);
            valid = true;
            InitializeState(data);
        }

        internal virtual void InitializeState(SkeletonData data)
        {
        }
    }

    /// <summary>A skeleton whose animation state advances with the frame loop.</summary>
    public class SkeletonAnimation : SkeletonRenderer, IAnimationStateComponent
    {
        AnimationState state;

        public AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return state;
            }
        }

        internal override void Clear()
        {
            base.Clear();
            state = null;
        }

        internal override void InitializeState(SkeletonData data)
        {
            state = new AnimationState(new AnimationStateData(data));
        }

        void Update()
        {
            if (valid && state != null)
                state.Update(Time.deltaTime);
        }
    }

    /// <summary>The UI form of a skeleton; its animation state advances with the frame loop too.</summary>
    public class SkeletonGraphic : MonoBehaviour, IAnimationStateComponent
    {
        public SkeletonDataAsset skeletonDataAsset;

        Skeleton skeleton;
        AnimationState state;

        public AnimationState AnimationState
        {
            get
            {
                Initialize(false);
                return state;
            }
        }

        void Awake()
        {
            Initialize(false);
        }

        public void Clear()
        {
            skeleton = null;
            state = null;
        }

        public void Initialize(bool overwrite)
        {
            if (skeleton != null && !overwrite)
                return;
            Clear();
            SkeletonData data = skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : null;
            if (data == null)
                return;
            skeleton = new Skeleton(data);
            state = new AnimationState(new AnimationStateData(data));
        }

        void Update()
        {
            if (state != null)
                state.Update(Time.deltaTime);
        }
    }

    /// <summary>Keeps its transform on a bone of a skeleton.</summary>
    public class BoneFollower : MonoBehaviour
    {
        [SerializeField]
        SkeletonRenderer skeletonRenderer;

        [SerializeField]
        string boneName;

        Bone bone;

        public SkeletonRenderer SkeletonRenderer
        {
            get => skeletonRenderer;
            set
            {
                skeletonRenderer = value;
                bone = null;
            }
        }

        /// <summary>Follows the named bone; false when the skeleton has no such bone.</summary>
        public bool SetBone(string name)
        {
            boneName = name;
            bone = null;
            Skeleton skeleton = skeletonRenderer != null ? skeletonRenderer.Skeleton : null;
            if (skeleton == null || string.IsNullOrEmpty(name))
                return false;
            bone = skeleton.FindBone(name);
            return bone != null;
        }

        void LateUpdate()
        {
            if (skeletonRenderer == null)
                return;
            if (bone == null || bone.Skeleton != skeletonRenderer.skeleton)
            {
                if (!SetBone(boneName))
                    return;
            }
            transform.position = skeletonRenderer.transform.TransformPoint(new Vector3(bone.WorldX, bone.WorldY, 0f));
        }
    }
}
