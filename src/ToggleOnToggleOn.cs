/*
 * Mirrors a toggle's on/off state onto a list of objects. Start subscribes to the toggle's event
 * and applies its current state once, and OnDestroy unsubscribes.
 */
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class ToggleOnToggleOn : MonoBehaviour
{
    [SerializeField, AssertNotNull] private GameUISelectableToggle selectedToggle = null!;
    [SerializeField, AssertNotNull] private List<GameObject> gameObjectList = new List<GameObject>();

    private void Start()
    {
        if (selectedToggle != null)
        {
            selectedToggle.OnToggle.AddListener(OnToggled);

            // Syncs the objects to the toggle's state at start instead of waiting for the first
            // change event.
            OnToggled(selectedToggle.isOn);
        }
    }

    private void OnDestroy()
    {
        if (selectedToggle != null)
        {
            selectedToggle.OnToggle.RemoveListener(OnToggled);
        }
    }

    private void OnToggled(bool isOn)
    {
        foreach (var gameObject in gameObjectList)
        {
            gameObject.SetActive(isOn);
        }
    }
}
