/*
 * Keeps the most recent bytes written to it in a fixed-size ring buffer, overwriting the oldest
 * ones once it is full. _start marks the oldest byte and _size the count held. Append writes at
 * the end index and moves _start past any overwritten bytes. ToArray and CopyTo read back
 * oldest-first through two segments: the run from _start to the array end, then the wrapped run
 * from index zero.
 */
using System;
using System.Text;

namespace LansaLix
{
    public sealed class CircularBufferBytes
    {
        public CircularBufferBytes(int capacity)
        {
            // A negative capacity becomes zero; such a buffer accepts appends but keeps nothing,
            // since Append's loop never runs.
            capacity = Math.Max(0, capacity);
            _buffer = new byte[capacity];
            _start = 0;
            _size = 0;
        }

        public int Size => _size;
        public int Capacity => _buffer.Length;
        public bool IsEmpty => _size == 0;
        public bool IsFull => _size == _buffer.Length;

        public void Clear(bool clearValues = false)
        {
            _start = 0;
            _size = 0;
            if (clearValues)
            {
                Array.Clear(_buffer, 0, _buffer.Length);
            }
        }

        public void Append(string text)
        {
            Append(Encoding.UTF8.GetBytes(text));
        }

        public void Append(byte[] srcBytes)
        {  
            // Only the last Capacity bytes of a longer source can survive, so earlier ones are
            // skipped: srcIndex starts at the source length minus this count.
            int numSrcBytesToAppend = Math.Min(srcBytes.Length, _buffer.Length);
            while (numSrcBytesToAppend > 0)
            {
                int srcIndex = srcBytes.Length - numSrcBytesToAppend;
                int endIndex = GetEndIndex();
                // Each pass copies up to the array end and wraps on the next. Example: with
                // capacity 4 holding a, b, c from index 0, appending d, e puts d at index 3, then
                // e at index 0 and moves _start to 1, giving b, c, d, e.
                int length = Math.Min(numSrcBytesToAppend, _buffer.Length - endIndex);

                Array.Copy(srcBytes, srcIndex, _buffer, endIndex, length);
                
                // Move start index when buffer goes over, hence "_size + length - _buffer.Length"
                int numBytesToCutoff = (_size + length) - _buffer.Length;
                if (numBytesToCutoff > 0)
                {
                    _start = (_start + numBytesToCutoff) % _buffer.Length;
                }
                _size = Math.Min(_buffer.Length, _size + length);

                numSrcBytesToAppend -= length;
            }
        }

        public byte[] ToArray()
        {
            var bytes = new byte[_size];
            CopyTo(bytes, 0, _size);
            return bytes;
        }

        public int CopyTo(byte[] destArray, int destIndex, int length)
        {
            length = Math.Max(0, length);
            var one         = ArrayOne();
            // Bounded by the requested length, the bytes held and the room left in destArray; the
            // return value is the count actually copied.
            var lengthOne   = Math.Min(length, Math.Min(one.Count, destArray.Length - destIndex));
            Array.Copy(one.Array, one.Offset, destArray, destIndex, lengthOne);
            destIndex += lengthOne;

            var two         = ArrayTwo();
            var lengthTwo   = Math.Min(length - lengthOne, Math.Min(two.Count, destArray.Length - destIndex));
            Array.Copy(two.Array, two.Offset, destArray, destIndex, lengthTwo);
           
            return lengthOne + lengthTwo;
        }

        private int GetEndIndex()
        {
            return (_start + _size) % _buffer.Length;
        }

        private ArraySegment<byte> ArrayOne()
        {
            if (IsEmpty)
            {
                return new ArraySegment<byte>(new byte[0]);
            }
            else if (_start + _size <= _buffer.Length)
            {
                return new ArraySegment<byte>(_buffer, _start, _size);
            }

            return new ArraySegment<byte>(_buffer, _start, _buffer.Length - _start);
        }

        private ArraySegment<byte> ArrayTwo()
        {
            if (IsEmpty || _start + _size <= _buffer.Length)
            {
                return new ArraySegment<byte>(new byte[0]);
            }

            return new ArraySegment<byte>(_buffer, 0, _size - (_buffer.Length - _start));
        }

        private byte[] _buffer;
        private int _start;
        private int _size;
    }
}
