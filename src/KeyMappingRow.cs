/*
 * Binds one row of a key-mapping list to its data and turns button presses on that row into calls
 * to the data's callbacks. Set fills and shows the row, or hides it for null data.
 * ApplyScreenInput checks rebind, add and delete in that order and stops at the first that fires.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class KeyMappingRow : MonoBehaviour, IDataView<KeyMappingScreen.KeyMappingRowData>
{
    [SerializeField] 
    private TMP_Text keyLabel;
    [SerializeField]
    private TMP_Text controlLabel;
    [SerializeField] 
    private GameUISelectableButton rebindButton;
    [SerializeField] 
    private GameUISelectableButton addButton;
    [SerializeField] 
    private GameUISelectableButton deleteButton;
    [SerializeField]
    private Image background;

    public KeyMappingScreen.KeyMappingRowData keyMappingData { get; private set; }

    public void Set(KeyMappingScreen.KeyMappingRowData data, int index)
    {
        // A null entry hides the row and drops its stored data through Clear.
        if (data == null)
        {
            Clear();

            return;
        }
        
        gameObject.SetActive(true);

        keyMappingData = data;

        TextMeshProHelper.SetTextSafe(keyLabel, data.keyDef != null ? data.keyDef.GetDisplayName() : "ScreenKeyMapping_UnsetKey".Localize());
        TextMeshProHelper.SetTextSafe(controlLabel, data.mappingDef.GetDisplayName());
        // With no key bound, the add and delete buttons are disabled and the key label shows the
        // localized unset text.
        addButton.interactable = data.keyDef != null;
        deleteButton.interactable = data.keyDef != null;
        // Only odd indices show the background, so rows alternate: index 0 plain, index 1 shaded,
        // index 2 plain.
        background.enabled = index % 2 > 0;
    }

    public void Clear()
    {
        gameObject.SetActive(false);

        keyMappingData = null;
    }

    /// <summary>
    /// Each callback is given this row's data so the handler knows which mapping to act on; returns
    /// false when none of the three buttons fired.
    /// </summary>
    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        if (rebindButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            keyMappingData.bindCallback(keyMappingData);

            return true;
        }

        if (addButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            keyMappingData.addCallback(keyMappingData);

            return true;
        }

        if (deleteButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            keyMappingData.removeCallback(keyMappingData);

            return true;
        }

        return false;
    }
}
