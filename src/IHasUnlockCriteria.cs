/// <summary>
/// Data with an ID, through IDataID, that also exposes unlock criteria.
/// </summary>
public interface IHasUnlockCriteria : IDataID
{
	UnlockCriteria GetUnlockCriteria();
}
