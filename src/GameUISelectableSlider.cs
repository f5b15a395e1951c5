/*
 * Integer slider whose handle moves along one axis of a track. Set stores the value and range,
 * fills the labels and places the handle. Pointer drags on the handle, or clicks on the track,
 * turn the pointer position into a value. During a drag, ValueChangedSignal fires each time the
 * rounded value changes; when a drag ends or the track is clicked, the handle snaps to the rounded
 * value and ValueSetSignal reports it. Handle positions are local offsets from the track's centre,
 * limited to plus or minus half the size difference between track and handle.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GameUISelectableSlider : GameUISelectable {
    /// <summary>
    /// Sentinel telling SetValueLabel to show Value; because of it, an explicit override of -1
    /// behaves the same as passing no override.
    /// </summary>
    public const int NoOverrideValue = -1;

    public Signal<int> ValueSetSignal { get; } = new Signal<int>();
    public Signal<int> ValueChangedSignal { get; } = new Signal<int>();

    [SerializeField] private RectTransform.Axis axis;
    [SerializeField] private GameUISelectable track;
    [SerializeField] private GameUISelectableButton handle;
    [SerializeField] private TMP_Text valueLabel;
    [SerializeField] private TMP_Text minLabel;
    [SerializeField] private TMP_Text maxLabel;
    [SerializeField] private bool audible = true;

    /// <summary>
    /// Last value reported through ValueChangedSignal; Set resets it, so a later drag only signals
    /// once the value moves away from what Set supplied.
    /// </summary>
    private int previousValue;
    private bool dragging = false;

    private RectTransform trackRectTransform;
    private RectTransform handleRectTransform;

    public int Value { get; private set; }
    public int Min { get; private set; }
    public int Max { get; private set; }

    /// <summary>
    /// Furthest handle offset from the centre. Example: track width 300 and handle width 20 give
    /// 140, so the handle's centre moves within -140..140 and its edges stay inside the track. Both
    /// RectTransforms are looked up on first use and then cached.
    /// </summary>
    private float maxPos {
        get {
            trackRectTransform = trackRectTransform ?? track.GetComponent<RectTransform>();
            handleRectTransform = handleRectTransform ?? handle.GetComponent<RectTransform>();

            return axis == RectTransform.Axis.Horizontal
                ? (trackRectTransform.rect.width - handleRectTransform.rect.width) / 2
                : (trackRectTransform.rect.height - handleRectTransform.rect.height) / 2;
        }
    }

    private float minPos => -(maxPos);

    public bool Interactable {
        get => handle.interactable;
        set {
            handle.interactable = value;
            SetHandlePositionFromValue();
        }
    }

    /// <summary>
    /// Resetting previousValue together with Value means no change signal fires for this value;
    /// value is not clamped to min..max here, though the handle position is, through InverseLerp.
    /// </summary>
    public void Set(int value, int min, int max) {
        gameObject.SetActive( true );
        Value = previousValue = value;
        Min = min;
        Max = max;
        valueLabel.OrNull()?.SetTextSafe(LocalizationUtil.FormatNumber(value));
        minLabel.OrNull()?.SetTextSafe(LocalizationUtil.FormatNumber(min));
        maxLabel.OrNull()?.SetTextSafe(LocalizationUtil.FormatNumber(max));
        SetHandlePositionFromValue();
    }

    public void Clear() {
        gameObject.SetActive( false );
    }

    /// <summary>
    /// Consumes DragBegin, Drag and DragEnd on the handle and Clicked on the track, returning true
    /// for them; any other control, or input on other components, returns false so the caller can
    /// route it elsewhere.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
        if (triggeredUI != null) {
            if (triggeredUI.IsGameUIComponent(handle)) {
                switch (triggeredMappingID) {
                    case InputManager.Controls.DragBegin:
                        dragging = true;
                        break;
                    case InputManager.Controls.Drag:
                        if (triggeredUI != null && triggeredUI.IsGameUIComponent(handle)) {
                            SetHandleAndValueFromWorldPosition(Input.mousePosition);
                        }

                        break;
                    case InputManager.Controls.DragEnd:
                        dragging = false;

                        // In instances where the drag ends very quickly, SetHandleAndValueFromWorldPosition never
                        // gets called with the final Input.mousePosition
                        SetHandleAndValueFromWorldPosition(Input.mousePosition);
                        // Moves the handle from the raw pointer offset to the spot for the rounded
                        // value before the final value is announced.
                        SettleHandle();
                        ValueSetSignal.Dispatch(Value);

                        break;
                    default:
                        return false;
                }

                return true;
            }

            if (triggeredUI.IsGameUIComponent(track) && triggeredMappingID == InputManager.Controls.Clicked) {
                SetHandleAndValueFromWorldPosition(Input.mousePosition);
                SettleHandle();
                ValueSetSignal.Dispatch(Value);
                return true;
            }
        }

        return false;
    }

    private void SetHandleAndValueFromWorldPosition(Vector3 worldPosition) {
        var positionInRectSpace = track.transform.InverseTransformPoint(worldPosition);
        var offset = axis == RectTransform.Axis.Horizontal ? positionInRectSpace.x : positionInRectSpace.y;
        // Clamping keeps pointer positions past either end at Min or Max.
        offset = Mathf.Clamp(offset, minPos, maxPos);
        SetHandlePositionFromOffset(offset);
        SetValueFromOffset(offset);

        // Many pointer offsets round to the same value, so the sound and the signal only fire when
        // the rounded value actually changes.
        if (Value != previousValue) {
            if (audible) {
                SoundManager.PlaySfxSignal.Dispatch("UI_ClickLight");
            }

            ValueChangedSignal.Dispatch(Value);
            previousValue = Value;
        }
    }

    private void SetValueFromOffset(float offset) {
        // Example: minPos -140, maxPos 140, Min 0, Max 10 and offset 84 give a normalized position
        // of 0.8 and Value 8. When Min equals Max, Lerp returns Min.
        var normalizedPosition = Mathf.InverseLerp(minPos, maxPos, offset);
        Value = Mathf.RoundToInt(Mathf.Lerp(Min, Max, normalizedPosition));
        SetValueLabel();
    }

    private void SetHandlePositionFromValue() {
        // A non-interactable slider parks the handle at the minimum end whatever Value is. Unity's
        // InverseLerp clamps to 0..1 and returns 0 when Min equals Max.
        var normalizedValue = Interactable ? Mathf.InverseLerp(Min, Max, Value) : 0;
        var offset = Mathf.Lerp(minPos, maxPos, normalizedValue);
        SetHandlePositionFromOffset(offset);
    }

    private void SetHandlePositionFromOffset(float offset) {
        if (axis == RectTransform.Axis.Horizontal) {
            GameObjectUtil.SetLocalPosition(handle.transform, x: offset);
        } else {
            GameObjectUtil.SetLocalPosition(handle.transform, y: offset);
        }
    }

    private void SettleHandle() {
        SetHandlePositionFromValue();
    }

    public void SetValueLabel(int overrideValue = NoOverrideValue) {
        var valueToSet = overrideValue == NoOverrideValue ? Value : overrideValue;

        if (valueLabel) {
            valueLabel.SetTextSafe(LocalizationUtil.FormatNumber(valueToSet));
        }
    }

    /// <summary>
    /// Unity calls this when the RectTransform's size changes; maxPos depends on those sizes, so
    /// the handle is placed again, except mid-drag, when the pointer drives it.
    /// </summary>
    private void OnRectTransformDimensionsChange() {
        if (!dragging) {
            SetHandlePositionFromValue();
        }
    }
}
