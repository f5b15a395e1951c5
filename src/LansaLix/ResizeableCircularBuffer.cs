/*
 * A double-ended queue held in a ring array, where _start is the physical slot of logical index 0
 * and _size counts items, so InternalIndex maps index i to (_start + i) modulo the capacity. A
 * push at either end first grows a full array, which copies the items into logical order starting
 * at slot 0. Pops set the freed slot to default. Reads and writes out of range log an error
 * instead of throwing, and _version lets the enumerator notice changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using LansaLix.Logging;

namespace LansaLix
{
    /// <summary>
    /// Almost-drop-in replacement for CircularBuffer class, that expands capacity if items are being added with no remaining space.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ResizeableCircularBuffer<T> : IEnumerable<T>, IReadOnlyCollection<T>, IReadOnlyList<T>
    {
        /// <summary>
        /// Its length is the capacity, which may be zero; the first push then grows it to 4.
        /// </summary>
        private T[] _buffer;
        private int _start;
        private int _size;
        /// <summary>
        /// Bumped by every change; GetEnumerator compares it after each yield.
        /// </summary>
        private int _version;
        public int Count { get { return _size; } }
        public bool IsEmpty { get { return _size == 0; } }

        public ResizeableCircularBuffer() : this( 32 )
        {            
        }

        public ResizeableCircularBuffer( int capacity ) : this( capacity, Array.Empty<T>() )
        {            
        }

        public ResizeableCircularBuffer( int capacity, IEnumerable<T> initialElems )
        {
            // Negative capacities are clamped to zero.
            capacity = Math.Max( 0, capacity );
            _buffer = new T[capacity];
            _start = 0;
            _size = 0;

            foreach ( T item in initialElems )
            {
                PushBack( item );
            }
        }

        public void Clear( bool clearValues = false )
        {
            _start = 0;
            _size = 0;
            // With clearValues the old slots also drop their references; without it they keep them
            // until overwritten.
            ++_version;
            if (clearValues)
                Array.Clear( _buffer, 0, _buffer.Length );
        }   
        
        // Return the first item in the buffer
        public T PeekFront()
        {
            return this[ 0 ];
        }   
        
        // Return the last item in the buffer
        public T PeekBack()
        {
            // On an empty buffer the index is -1, so this logs an error and returns default(T).
            return this[ _size - 1 ];
        }

        // Get / set items in the buffer, corresponding to their insertion order
        public T this[ int index ]
        {
            get
            {
                if ( index < 0 || index >= _size )
                {
                    Log.Error( LogGroups.Engine, string.Format( "ResizeableCircularBuffer: Index {0} is invalid.  Size {1}", index, _size ) );
                    return default( T );
                }
                return _buffer[ InternalIndex( index ) ];
            }

            set
            {
                if ( index < 0 || index >= _size )
                {
                    Log.Error( LogGroups.Engine, string.Format( "ResizeableCircularBuffer: Index {0} is invalid.  Size {1}", index, _size ) );
                    return;
                }
                
                _buffer[ InternalIndex( index ) ] = value;
                // Writes through the indexer count as changes, so assigning to an item inside a
                // foreach ends that iteration.
                ++_version;
            }
        }    
        
        // Add an item to the back of the buffer
        public void PushBack( T item )
        {
            IncreaseCapictyForOneMoreElem();
            // The size is raised before the write so the indexer's range check accepts the new
            // last index.
            ++_size;
            Log.Assert( _size <= _buffer.Length, LogGroups.Engine );

            this[_size - 1] = item;
        }
        
        // Add an item to the front of the buffer
        public void PushFront( T item )
        {
            IncreaseCapictyForOneMoreElem();
            // Stepping back one slot wraps: with _start 0 and capacity 8, InternalIndex(-1) gets
            // -1 % 8 = -1, and adding 8 gives 7.
            _start = InternalIndex( -1 );
            ++_size;
            Log.Assert( _size <= _buffer.Length, LogGroups.Engine );

            this[0] = item;
        }

        // Remove an item from the back of the buffer
        public T PopBack()
        {
            // The peek runs first, so popping an empty buffer logs the index error and returns
            // default(T).
            T item = PeekBack();
            if ( !IsEmpty )
            {
                // Clearing the slot drops the buffer's reference to the removed item.
                _buffer[ InternalIndex( _size - 1 ) ] = default( T );
                --_size;
                ++_version;
            }
            return item;
        }

        // Remove an item from the front of the buffer
        public T PopFront()
        {
            T item = PeekFront();
            if ( !IsEmpty )
            {
                _buffer[ InternalIndex( 0 ) ] = default( T );
                --_size;
                // Computed after the decrement and still wraps, e.g. _start 7 in capacity 8
                // becomes 0.
                _start = InternalIndex( 1 );
                ++_version;
            }
            return item;
        }

        public T[] ToArray()
        {
            // Returns an array of exactly Count items in logical order.
            return ToArrayOfLength( _size );
        }

        public IEnumerator<T> GetEnumerator()
        { 
            int version = _version;
            for ( int i = 0; i < _size; ++i )
            {
                yield return this[i];
                // The check runs after each yield, so a change made in the loop body is caught
                // before the next item.
                if ( _version != version )
                {
                    Log.Error( LogGroups.Engine, "ResizeableCircularBuffer was modified during iteration" );
                    yield break;
                }
            }
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        


        private int InternalIndex( int logicalIndex )
        {
            // C# % keeps the sign of the left operand, so a negative result is shifted up by the
            // length.
            int index = (_start + logicalIndex) % _buffer.Length;
            if ( index < 0 )
            {
                index += _buffer.Length;
            }
            Log.Assert( index >= 0 && index < _buffer.Length, LogGroups.Engine );
            return index;
        }
        
        private void IncreaseCapictyForOneMoreElem()
        {
            Log.Assert( _size <= _buffer.Length, LogGroups.Engine );
            
            // Grows only when every slot is in use.
            if ( _size == _buffer.Length )
            {
                IncreaseCapacity();
            }
        }
        
        private void IncreaseCapacity()
        {
            Log.Assert( _size == _buffer.Length, LogGroups.Engine );
            
            const int minPadding = 4;

            // Arbitarily grow the buffer by at least min padding or double in size.
            int newCapacity = Math.Max( _buffer.Length + minPadding, _buffer.Length * 2 );
            // The copy puts the items in logical order from slot 0, which is why _start can be
            // reset.
            _buffer = ToArrayOfLength( newCapacity );
            _start = 0;

            ++_version;
        }
        
        private T[] ToArrayOfLength(int arrayLen)
        {
            Log.Assert( arrayLen >= _size, LogGroups.Engine );
            
            T[] returnArray = new T[arrayLen];
            // Example: with capacity 8, _start 6 and _size 4, 6 + 4 exceeds 8, so slots 6 and 7
            // are copied first and then slots 0 and 1.
            if ( _start + _size <= _buffer.Length )
            {
                // No circular aspect of the items in buffer - straight memory copy!
                Array.Copy( _buffer, _start, returnArray, 0, _size );
                return returnArray;
            }
            
            // Has a circular aspect to it, copy the items in two passes
            int elemsInFirstHalf = _buffer.Length - _start;    
            Array.Copy( _buffer, _start, returnArray, 0, elemsInFirstHalf );
            Array.Copy( _buffer, 0, returnArray, elemsInFirstHalf, (_size - elemsInFirstHalf) );
            return returnArray;
        }
    }
}
