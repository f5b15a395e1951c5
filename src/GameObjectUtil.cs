using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Helpers for game objects and transforms: the Unity-aware null check, positions and scales set
/// per axis, and view lists that fill a parent's children from a list of data.
/// </summary>
public static class GameObjectUtil
{
    #region Null checks

    /// <summary>
    /// The object, or null when it is null or a destroyed Unity object, so that ?. can follow.
    /// </summary>
    public static T OrNull<T>(this T obj) where T : class
    {
        if (obj is Object unityObject)
        {
            return unityObject ? obj : null;
        }
        return obj;
    }

    public static bool IsNullOrDestroyed<T>(this T obj) where T : class => obj.OrNull() == null;

    public static bool IsNotNull<T>(this T obj) where T : class => obj.OrNull() != null;

    public static bool IsDestroyedOrInactive(this Component component)
    {
        return component == null || !component.gameObject.activeInHierarchy;
    }

    #endregion

    #region Transforms

    /// <summary>
    /// Sets the local position's given axes; NaN leaves an axis as it is.
    /// </summary>
    public static void SetLocalPosition(this Transform transform, float x = float.NaN, float y = float.NaN, float z = float.NaN)
    {
        transform.localPosition = WithAxes(transform.localPosition, x, y, z);
    }

    /// <summary>
    /// Sets the world position's given axes; NaN leaves an axis as it is.
    /// </summary>
    public static void SetPosition(this Transform transform, float x = float.NaN, float y = float.NaN, float z = float.NaN)
    {
        transform.position = WithAxes(transform.position, x, y, z);
    }

    /// <summary>
    /// Sets the anchored position's given axes; NaN leaves an axis as it is.
    /// </summary>
    public static void SetAnchoredPosition(this RectTransform rectTransform, float x = float.NaN, float y = float.NaN)
    {
        Vector2 position = rectTransform.anchoredPosition;
        rectTransform.anchoredPosition = new Vector2(float.IsNaN(x) ? position.x : x, float.IsNaN(y) ? position.y : y);
    }

    /// <summary>
    /// Moves the world position by the given amounts.
    /// </summary>
    public static void AdjustPosition(this Transform transform, float x = 0f, float y = 0f, float z = 0f)
    {
        transform.position += new Vector3(x, y, z);
    }

    public static void SetScale(this Transform transform, float scale)
    {
        transform.localScale = new Vector3(scale, scale, scale);
    }

    /// <summary>
    /// Sets the local scale's given axes; NaN leaves an axis as it is.
    /// </summary>
    public static void SetScale(this Transform transform, float x, float y, float z = float.NaN)
    {
        transform.localScale = WithAxes(transform.localScale, x, y, z);
    }

    /// <summary>
    /// Moves the transform under parent and gives it back the local scale it had.
    /// </summary>
    public static void SetParentKeepLocalScale(this Transform transform, Transform parent, bool worldPositionStays = false)
    {
        Vector3 localScale = transform.localScale;
        transform.SetParent(parent, worldPositionStays);
        transform.localScale = localScale;
    }

    /// <summary>
    /// Whether parent is the transform's parent or any ancestor of it.
    /// </summary>
    public static bool HasParent(this Transform transform, Transform parent)
    {
        for (Transform current = transform.parent; current != null; current = current.parent)
        {
            if (current == parent)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The object's place in the hierarchy, as Root/Child/Grandchild.
    /// </summary>
    public static string GetPath(this GameObject gameObject)
    {
        StringBuilder path = new StringBuilder(gameObject.name);
        for (Transform current = gameObject.transform.parent; current != null; current = current.parent)
        {
            path.Insert(0, current.name + "/");
        }
        return path.ToString();
    }

    /// <summary>
    /// Puts the object and all its descendants on the layer of layerSource.
    /// </summary>
    public static void SetLayerRecursively(this GameObject gameObject, GameObject layerSource)
    {
        SetLayer(gameObject.transform, layerSource.layer);
    }

    /// <summary>
    /// Whether the object is an instance of the prefab, by its name with or without "(Clone)".
    /// </summary>
    public static bool NameMatchesPrefab(GameObject instance, GameObject prefab)
    {
        return instance.name == prefab.name || instance.name == prefab.name + "(Clone)";
    }

    /// <summary>
    /// Takes the object out of its parent at once and destroys it at the end of the frame.
    /// </summary>
    public static void Destroy(GameObject gameObject)
    {
        if (gameObject == null)
        {
            return;
        }
        gameObject.transform.SetParent(null, false);
        Object.Destroy(gameObject);
    }

    public static void DestroyAllChildren(Transform parent)
    {
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Destroy(parent.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// The rectangle that the rect transform covers in world space.
    /// </summary>
    public static Rect GetWorldBounds(RectTransform rectTransform)
    {
        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        return BoundsOf(corners[0], corners[1], corners[2], corners[3]);
    }

    /// <summary>
    /// Where a rect transform seen by the camera appears on an overlay canvas: its rectangle in
    /// the local space of canvasRect, whose centre is the origin.
    /// </summary>
    public static Rect TransformBoundsToOverlayCanvas(RectTransform rectTransform, Camera camera, RectTransform canvasRect)
    {
        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);
        for (int i = 0; i < corners.Length; i++)
        {
            Vector2 screenPoint = camera != null ? (Vector2)camera.WorldToScreenPoint(corners[i]) : (Vector2)corners[i];
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, null, out Vector2 localPoint);
            corners[i] = localPoint;
        }
        return BoundsOf(corners[0], corners[1], corners[2], corners[3]);
    }

    #endregion

    #region View lists

    /// <summary>
    /// Shows one view under the parent for each item: the views already there (active or not) are
    /// reused in order and set with their item and index, more are made as copies of the first
    /// when canCreate allows, and the views left over are cleared and hidden (or destroyed, all
    /// but the first, with destroyUnusedChildren). Returns the views that show items.
    /// </summary>
    public static List<TView> PopulateViewList<TData, TView>(this Component parentTransform, IReadOnlyList<TData> itemList, bool canCreate = true, SelectablesCollection selectablesCollection = null, bool destroyUnusedChildren = false)
        where TView : Component, IDataView<TData>
    {
        return PopulateViews<TView>(parentTransform, itemList?.Count ?? 0, canCreate, selectablesCollection, destroyUnusedChildren,
            (view, index) => view.Set(itemList[index], index));
    }

    /// <summary>
    /// As PopulateViewList, with a helper object passed to every view along with its item.
    /// </summary>
    public static List<TView> PopulateViewList<TData, TView, THelper>(this Component parentTransform, IReadOnlyList<TData> itemList, THelper helper, SelectablesCollection selectablesCollection = null, bool canCreate = true, bool destroyUnusedChildren = false)
        where TView : Component, IDataView<TData, THelper>
    {
        return PopulateViews<TView>(parentTransform, itemList?.Count ?? 0, canCreate, selectablesCollection, destroyUnusedChildren,
            (view, index) => view.Set(itemList[index], helper, index));
    }

    /// <summary>
    /// Clears and hides every view under the parent.
    /// </summary>
    public static void ClearViewList<TView>(this Component parentTransform) where TView : Component, IDataViewBase
    {
        foreach (TView view in GetChildViews<TView>(parentTransform.transform))
        {
            view.Clear();
            view.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Like PopulateViewList for components that are not views: setView(view, value, index) fills
    /// one, and clearView hides the ones left over.
    /// </summary>
    public static List<TComponent> GenericPopulateViewList<TComponent, TValue>(this Component parentTransform, IReadOnlyList<TValue> values, Action<TComponent, TValue, int> setView, Action<TComponent> clearView)
        where TComponent : Component
    {
        Transform parent = parentTransform.transform;
        List<TComponent> views = GetChildViews<TComponent>(parent);
        List<TComponent> used = new List<TComponent>();
        int count = values?.Count ?? 0;
        for (int i = 0; i < count; i++)
        {
            TComponent view = i < views.Count ? views[i] : CreateView(parent, views);
            if (view == null)
            {
                break;
            }
            view.gameObject.SetActive(true);
            setView(view, values[i], i);
            used.Add(view);
        }
        for (int i = used.Count; i < views.Count; i++)
        {
            clearView(views[i]);
        }
        return used;
    }

    private static List<TView> PopulateViews<TView>(Component parentTransform, int count, bool canCreate, SelectablesCollection selectablesCollection, bool destroyUnusedChildren, Action<TView, int> setView)
        where TView : Component, IDataViewBase
    {
        Transform parent = parentTransform.transform;
        List<TView> views = GetChildViews<TView>(parent);
        List<TView> used = new List<TView>(count);
        for (int i = 0; i < count; i++)
        {
            TView view;
            if (i < views.Count)
            {
                view = views[i];
            }
            else if (canCreate)
            {
                view = CreateView(parent, views);
                if (view == null)
                {
                    Debug.LogWarning($"GameObjectUtil.PopulateViewList: no {typeof(TView).Name} under {parent.name} to copy");
                    break;
                }
            }
            else
            {
                break;
            }
            view.gameObject.SetActive(true);
            setView(view, i);
            selectablesCollection?.AddSelectables(view.transform);
            used.Add(view);
        }

        for (int i = used.Count; i < views.Count; i++)
        {
            TView unused = views[i];
            selectablesCollection?.RemoveSelectables(unused.transform);
            unused.Clear();
            // The first view stays as the template for later copies.
            if (destroyUnusedChildren && i > 0)
            {
                Destroy(unused.gameObject);
            }
            else
            {
                unused.gameObject.SetActive(false);
            }
        }
        return used;
    }

    /// <summary>
    /// A copy of the first view, added to the list and put last under the parent; null when
    /// there is no view to copy.
    /// </summary>
    private static TView CreateView<TView>(Transform parent, List<TView> views) where TView : Component
    {
        if (views.Count == 0)
        {
            return null;
        }
        TView view = Object.Instantiate(views[0], parent);
        view.transform.SetAsLastSibling();
        views.Add(view);
        return view;
    }

    /// <summary>
    /// The views on the parent's direct children, active or not, in sibling order.
    /// </summary>
    private static List<TView> GetChildViews<TView>(Transform parent) where TView : Component
    {
        List<TView> views = new List<TView>(parent.childCount);
        for (int i = 0; i < parent.childCount; i++)
        {
            TView view = parent.GetChild(i).GetComponent<TView>();
            if (view != null)
            {
                views.Add(view);
            }
        }
        return views;
    }

    #endregion

    private static Vector3 WithAxes(Vector3 value, float x, float y, float z)
    {
        return new Vector3(float.IsNaN(x) ? value.x : x, float.IsNaN(y) ? value.y : y, float.IsNaN(z) ? value.z : z);
    }

    private static Rect BoundsOf(params Vector3[] points)
    {
        float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
        foreach (Vector3 point in points)
        {
            xMin = Mathf.Min(xMin, point.x);
            yMin = Mathf.Min(yMin, point.y);
            xMax = Mathf.Max(xMax, point.x);
            yMax = Mathf.Max(yMax, point.y);
        }
        return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
    }

    private static void SetLayer(Transform transform, int layer)
    {
        transform.gameObject.layer = layer;
        for (int i = 0; i < transform.childCount; i++)
        {
            SetLayer(transform.GetChild(i), layer);
        }
    }
}
