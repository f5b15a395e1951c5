/*
 * Draws elements without repeats. Each GetNext picks a random remaining element, removes it, and
 * refills from a private copy of the data once all are drawn.
 */
using System.Collections.Generic;

public class RandomBucket<T>
{
    List<T> _data;
    List<T> _currentBucket;
    RngId _rngId;

    public RandomBucket(List<T> data, RngId rngId)
    {
        _data = new List<T>(data);
        _currentBucket = new List<T>(data);
        _rngId = rngId;
    }

    public T GetNext()
    {
        T ret = _currentBucket[RandomManager.Range(0, _currentBucket.Count, _rngId)];
        _currentBucket.Remove(ret);
        if (_currentBucket.Count == 0)
        {
            // Refilling right after the last draw keeps the bucket non-empty for the next call.
            _currentBucket.AddRange(_data);
        }
        return ret;
    }
}
