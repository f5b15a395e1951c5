/*
 * Shows the object only when every flag of the given state is in showInState, e.g. Discovered
 * shows it when showInState is Discovered|Locked.
 */
using System;
using UnityEngine;

public class ToggleByDiscoveryState : MonoBehaviour
{
    [Flags]
    public enum DiscoveryState
    {
        Discovered = 1 << 0,
        Undiscovered = 1 << 1,
        Locked = 1 << 2,
    }
	
	
    [SerializeField, EnumFlag]
    private DiscoveryState showInState;
	
	public void Toggle(DiscoveryState state)
	{
		this.gameObject.SetActive((state & showInState) == state);
	}
}
