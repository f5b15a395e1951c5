/// <summary>
/// The live copy of one bucket, set up from its data and drawn from without replacement.
/// </summary>
public interface IBucketState<TNode, T> where TNode : IBucketNode<T>
{
    bool IsEmpty { get; }

    void Setup(TNode bucketData);

    T Pop();
}
