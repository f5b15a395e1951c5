/// <summary>
/// Decides whether a status id is affected by duality. Armor always is; other ids are affected only
/// if their display category is Positive or Negative. With no manager or no data for the id, the
/// answer is false.
/// </summary>
[SearchWindowPath("Core")]
public sealed class StatusEffectDualityState : StatusEffectState
{
	public const string StatusId = "duality";

	public static bool IsStatusEffectedByDuality(string statusId, StatusEffectManager statusEffectManager = null)
	{
		statusEffectManager ??= GameObjectUtil.OrNull(AllGameManagers.Instance)?.GetStatusEffectManager();
		if (statusEffectManager == null)
		{
			return false;
		}
		
		var data = statusEffectManager.GetStatusEffectDataById(statusId);
		if (data == null)
		{
			return false;
		}
		
		var displayCategory = data.GetDisplayCategory();
		return statusId == "armor" || displayCategory == StatusEffectData.DisplayCategory.Positive || displayCategory == StatusEffectData.DisplayCategory.Negative;
	}
}
