/*
 * Serializable UnityEvent carrying a Color, so it can be set in the Inspector.
 */
using UnityEngine.Events;

[System.Serializable]
public class ColorChangedEvent : UnityEvent<UnityEngine.Color> { }
