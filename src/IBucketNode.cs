/// <summary>
/// The data of one bucket: a pool of T that a bucket state draws from.
/// </summary>
public interface IBucketNode<T>
{
}
