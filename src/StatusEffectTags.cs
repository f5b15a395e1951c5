/// <summary>
/// Names of status effects for code that tags or checks them.
/// </summary>
public static class StatusEffectTags
{
    public static class STATUS_IDS
    {
        public const string DUALITY = StatusEffectDualityState.StatusId;
    }
}
