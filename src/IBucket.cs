using System.Collections.Generic;

/// <summary>
/// A set of buckets, drawn from one bucket at a time until all are empty.
/// </summary>
public interface IBucket<TNode, T> where TNode : IBucketNode<T>
{
    bool AllBucketsEmpty { get; }

    void AddBucketData(List<TNode> bucketData);

    T Pop();

    /// <summary>
    /// Drops the buckets that are empty.
    /// </summary>
    void CleanStates();
}
