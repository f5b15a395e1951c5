using UnityEngine;

public class GoldUI : HudCountUI
{
    [SerializeField]
    private GameObject goldIcon;

    [SerializeField]
    private ParticleSystem goldAddedVFX;

    public override RewardType rewardType => RewardType.Gold;

    /// <summary>
    /// The reset flag is stored before Refresh, because Refresh can trigger OnChangeAnimationBegin,
    /// which reads it.
    /// </summary>
    public void HandleGoldChanged(SaveManager.GoldChangedSignalData data)
    {
        trueCount = data.newGold;
        lastChangeDueToReset = data.IsTotalReset;
        Refresh();
    }

    private bool lastChangeDueToReset;

    protected override void OnChangeAnimationBegin(int prevCount, int newCount)
    {
        // Only show animations when count goes UP,
        // Not when resetting the value due to a scenario reset
        // Only PLAY if active
        if (newCount > prevCount && !lastChangeDueToReset && this.gameObject.activeInHierarchy)
        {
            // The effect is moved to the icon first, so it plays where the gold appears.
            goldAddedVFX.transform.position = goldIcon.transform.position;
            GameObjectUtil.OrNull(goldAddedVFX)?.Play();
        }
    }
}
