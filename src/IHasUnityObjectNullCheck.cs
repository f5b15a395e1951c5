/// <summary>
/// Marks interfaces whose implementations may be Unity objects, so that a null check on them must
/// also catch destroyed objects (GameObjectUtil.OrNull).
/// </summary>
public interface IHasUnityObjectNullCheck
{
}
