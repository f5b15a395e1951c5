/*
 * Holds an integer amount that is filled into its localized reward title.
 */
using LansaLix.Loading;

public sealed class ClassStatRewardData : GrantableRewardData
{
  private int _amount;

  public override string RewardTitle
  {
    get
    {
      // SetAmount has to be called first, or the title shows the default amount of 0.
      if (_rewardTitleKey.HasTranslation())
      {
        return _rewardTitleKey.Localize(new LocalizedIntegers(_amount));
      }
      else
      {
        return GetFallbackRewardTitle();
      }
    }
  }
  
  public override void GrantReward(GrantParams grantParams)
  {    
  }

  public override FloatingRewardUI.Data GetFloatingReward()
  {
    return null;
  }

  public void SetAmount(int amount)
  {
    _amount = amount;
  }
}
