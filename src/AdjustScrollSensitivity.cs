/*
 * Scales the sibling ScrollRect's scroll sensitivity by a global preference value, interpolating
 * from a serialized minimum toward the sensitivity authored on the ScrollRect, and reapplies it
 * whenever the preference-changed signal fires while this component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class AdjustScrollSensitivity : MonoBehaviour
{
    [SerializeField]
    [Tooltip("As the scroll sensitivity preference setting goes from 1 to 100, the ScrollRect's scroll sensitivity will go from this to its authored value")]
    private float _minSensitivity;

    private float _defaultSensitivity;

    private ScrollRect _scrollRect;

    private void Awake()
    {
        _scrollRect = GetComponent<ScrollRect>();
        // Captured once in Awake, before any change is applied, so every later lerp uses the
        // authored value as its upper end rather than an already scaled one.
        _defaultSensitivity = _scrollRect.scrollSensitivity;
    }

    private void OnEnable()
    {
        LansaLix.CoreSignals.ScrollSensitivityChanged.AddListener(OnScrollSensitivityChanged);
        // Applied right away on enable because changes made while disabled were not heard.
        OnScrollSensitivityChanged();
    }

    private void OnDisable()
    {
        LansaLix.CoreSignals.ScrollSensitivityChanged.RemoveListener(OnScrollSensitivityChanged);
    }

    private void OnScrollSensitivityChanged()
    {
        // With min 5 and authored 35, a t of 0.5 gives 20 and a t of 1 gives 35; being unclamped,
        // a t outside 0 to 1 goes past either end.
        _scrollRect.scrollSensitivity = Mathf.LerpUnclamped(_minSensitivity, _defaultSensitivity, InputManager.ScrollSensitivity);
    }
}
