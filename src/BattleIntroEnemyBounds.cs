/*
 * Every frame while active, measures transformBounds relative to this object's RectTransform and
 * shrinks this rect's height by however far the top of those bounds rises above transformBounds'
 * own height. Update relies on the RectTransform cached in Awake.
 */
using LansaLix;
using UnityEngine;

public sealed class BattleIntroEnemyBounds : MonoBehaviour
{
    [SerializeField, AssertNotNull]
    private RectTransform transformBounds = default;

    private RectTransform rectTransform;

    private void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    private void Update()
    {
        if (isActiveAndEnabled)
        {
            // shrink this rect by however far the bounds overflow their own height
            Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(transformBounds, rectTransform);
            // The overflow is clamped at zero, so the rect never grows. For example, bounds.max.y
            // of 120 against a height of 100 removes 20. The subtraction repeats on every frame in
            // which the overflow stays positive.
            float overflow = Mathf.Max(0f, (bounds.max.y - transformBounds.rect.height));
            rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, rectTransform.sizeDelta.y - overflow);
        }
    }
}
