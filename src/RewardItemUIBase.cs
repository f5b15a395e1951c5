/*
 * Base for reward views bound through Set: a reward without RewardData unbinds and hides the item,
 * while any other is stored, shown and refreshed. Refresh here only reapplies the claimed state
 * instantly through the overridable ShowAsClaimed.
 */
using LansaLix;
using UnityEngine;

public abstract class RewardItemUIBase : MonoBehaviour, IDataView<RewardState>
{
    public RewardState rewardState { get; private set; } = null;
    
    public virtual void Clear()
	{
        this.rewardState = null;

        this.gameObject.SetActive(false);
    }

    public virtual void Set(RewardState rewardState, int index)
    {
        // The index argument is not used here.
        if (rewardState?.RewardData == null)
		{
			this.Clear();
			return;
		}

        this.gameObject.SetActive(true);

        this.rewardState = rewardState;
        Refresh();
    }
    
    protected virtual void Refresh()
    {
        RefreshClaimed();
    }
    
    public void RefreshClaimed()
    {
        ShowAsClaimed(rewardState != null && rewardState.Claimed, true);
    }
    public virtual void ShowAsClaimed(bool claimed, bool instantly = false)
    {
    }
}
