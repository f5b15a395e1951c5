using System.Collections.Generic;
using LansaLix;
using UnityEngine;

/// <summary>
/// Shows the listed objects while the button is highlighted or selected.
/// </summary>
public class ButtonHighlightedOrSelectedGameObjectToggle : MonoBehaviour
{
    [SerializeField]
    [AssertNotNull]
    private List<GameObject> gameObjectList = new List<GameObject>();

    [SerializeField]
    [AssertNotNull]
    private GameUISelectableButton selectedButton;

    private void Awake()
    {
        selectedButton.StateChangedSignal.AddListener(OnButtonStateChanged);
    }

    private void OnDestroy()
    {
        selectedButton.StateChangedSignal.RemoveListener(OnButtonStateChanged);
    }

    private void OnButtonStateChanged()
    {
        foreach (GameObject gameObject in gameObjectList)
        {
            // Recomputed on every state change, so all objects share one state.
            gameObject.SetActive(selectedButton.IsCurrentlyHighlighted() || selectedButton.IsCurrentlySelected());
        }
    }
}
