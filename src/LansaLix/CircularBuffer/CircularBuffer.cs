/*
 * Keeps only the most recent items in a fixed array. _start marks the oldest slot and _size counts
 * the filled slots. Both the indexer and PushBack map a logical position to a slot modulo the
 * capacity.
 */
namespace LansaLix.CircularBuffer
{
    /// <summary>
    /// A fixed-capacity buffer: once full, each PushBack drops the oldest item. Index 0 is the
    /// oldest item kept.
    /// </summary>
    public class CircularBuffer<T>
    {
        private readonly T[] _buffer;
        private int _start;
        private int _size;

        public CircularBuffer(int capacity)
        {
            _buffer = new T[capacity];
        }

        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= _size)
                    throw new System.IndexOutOfRangeException($"Index {index} is outside a buffer of size {_size}");
                // With capacity 3, _start 2 and index 1, this reads slot (2 + 1) % 3 = 0.
                return _buffer[(_start + index) % _buffer.Length];
            }
        }

        public void PushBack(T item)
        {
            if (_buffer.Length == 0)
                return;
            if (_size < _buffer.Length)
            {
                _buffer[(_start + _size) % _buffer.Length] = item;
                ++_size;
            }
            else
            {
                // When the buffer is full, the slot at _start holds the oldest item, so it is
                // overwritten, and moving _start on makes the next item the oldest.
                _buffer[_start] = item;
                _start = (_start + 1) % _buffer.Length;
            }
        }
    }
}
