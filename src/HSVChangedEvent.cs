/*
 * UnityEvent subclass that passes three float values.
 */
using UnityEngine.Events;

public class HSVChangedEvent : UnityEvent<float, float, float> { }
