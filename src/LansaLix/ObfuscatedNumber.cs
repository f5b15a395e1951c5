using System;
using UnityEngine;

namespace LansaLix
{
    // Hold values with an value that is different than the value has been set. The value is split into two randomized parts, whose sum is the value that is set.
    // Prevents against memory-poking exploits that attempt to modify values defined in code in memory.
    [Serializable]
    public class ObfuscatedNumber
    {
        [SerializeField]
        private byte[] _values;
        
        public double Value
        {
            get
            {
                // Bytes 0-7 and 8-15 each hold one double. This relies on the 16-byte array made
                // in the constructor.
                double val1 = BitConverter.ToDouble( _values, 0);
                double val2 = BitConverter.ToDouble( _values, 8);
                return val1 + val2;
            }
            set
            {
                // A random share of value between 0 and value. For example, value 10 with a random
                // 0.3 stores 3 and 7.
                double randPart1 = new System.Random().NextDouble() * value;

                Array.Copy( BitConverter.GetBytes(randPart1), _values, 8 );
                Array.Copy( BitConverter.GetBytes(value - randPart1), 0, _values, 8, 8 );
            }
        }
        
        public ObfuscatedNumber( double initialValue = 0 )
        {
            _values = new byte[16];
            
            Value = initialValue;
        }

        public override string ToString()
        {
            return Value.ToString();
        }  
    }
}
