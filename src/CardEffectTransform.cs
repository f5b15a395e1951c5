/*
 * Holds a local position, rotation and scale in a hierarchy of these components, plus cached
 * matrices and a calculation id for code that computes them. Init gives each node an array of its
 * ancestors from the top down and itself last, initializing the parent first so its array can be
 * copied. The dirty flag marks when animation has changed the values.
 */
using UnityEngine;

public class CardEffectTransform : MonoBehaviour
{
    [SerializeField]
    private Vector3 position = Vector3.zero;
    [SerializeField]
    private Vector3 rotation = Vector3.zero;
    [SerializeField]
    private Vector3 scale = Vector3.one;
    private bool isInitialPositionSet = false;
    private Vector3 positionInitial;
    private Vector3 rotationInitial;
    private Vector3 scaleInitial;
    private bool _isDirty = true;
    private CardEffectTransform[] _transforms;
    private bool _isLeaf = false;
    private int _initId;

    public int MatrixCalcId { get; set; }

    public Matrix4x4 LocalMatrixCached { get; set; }
    public Matrix4x4 CompositeMatrixCached { get; set; }

    /// <summary>
    /// Returns at once for an id already seen, including 0 on a fresh instance. In play mode the
    /// first call stores the serialized values, and each later init restores them.
    /// </summary>
    public void Init(int initId)
    {
        if (_initId == initId)
        {
            return;
        }

        _isLeaf = false;
        _initId = initId;
        _isDirty = true;
        MatrixCalcId = 0;

        if (Application.isPlaying)
        {
            if (!isInitialPositionSet)
            {
                positionInitial = position;
                rotationInitial = rotation;
                scaleInitial = scale;
                isInitialPositionSet = true;
            }
            position = positionInitial;
            rotation = rotationInitial;
            scale = scaleInitial;
        }

        // Example: a parent whose array is [A, B] gives this node [A, B, C]; with no such parent
        // the array is [C].
        CardEffectTransform parent = transform.parent.GetComponent<CardEffectTransform>();
        if (parent != null) parent.Init(initId);

        if (parent == null)
        {
            _transforms = new CardEffectTransform[1];
        }
        else
        {
            _transforms = new CardEffectTransform[parent.GetTransforms().Length + 1];
            System.Array.Copy(parent.GetTransforms(), _transforms, _transforms.Length - 1);
        }

        _transforms[_transforms.Length - 1] = this;
    }

    /// <summary>
    /// The call on the parent repeats upward, so every ancestor ends up non-leaf.
    /// </summary>
    public void SetLeaf(bool isLeaf)
    {
        _isLeaf = isLeaf;
        GetParent()?.SetLeaf(false);
    }

    private void OnDidApplyAnimationProperties()
    {
        _isDirty = true;
    }

    public Vector3 GetPosition()
    {
        return position;
    }

    public Vector3 GetRotation()
    {
        return rotation;
    }

    public Vector3 GetScale()
    {
        return scale;
    }

    public CardEffectTransform[] GetTransforms()
    {
        return _transforms;
    }

    public bool IsLeaf()
    {
        return _isLeaf;
    }

    public bool IsDirty()
    {
        return _isDirty;
    }

    public void ClearDirty()
    {
        _isDirty = false;
    }

    public void SetDirty()
    {
        _isDirty = true;
    }

    /// <summary>
    /// The parent is the second-to-last entry; null before Init or at the top.
    /// </summary>
    public CardEffectTransform GetParent()
    {
        if (_transforms == null || _transforms.Length <= 1)
        {
            return null;
        }
        return _transforms[_transforms.Length - 2];
    }
}
