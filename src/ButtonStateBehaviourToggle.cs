using UnityEngine;

/// <summary>
/// Enables a behaviour only in the chosen button states.
/// </summary>
public class ButtonStateBehaviourToggle : ButtonStateSubComponent
{
    [SerializeField]
    private Behaviour targetBehaviour;

    protected override void SetActive(bool active)
    {
        targetBehaviour.enabled = active;
    }
}
