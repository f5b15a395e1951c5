using System.Collections.Generic;
using LansaLix;
using UnityEngine;

/// <summary>
/// Base for visuals driven by button state; active only in the listed states.
/// </summary>
public abstract class ButtonStateSubComponent : MonoBehaviour
{
    [SerializeField]
    private List<GameUISelectableButton.State> activeInStates;

    protected abstract void SetActive(bool active);

    public void ApplyState(GameUISelectableButton.State setState)
    {
        // An empty list leaves the visual inactive in every state.
        SetActive(activeInStates.Contains(setState));
    }
}
