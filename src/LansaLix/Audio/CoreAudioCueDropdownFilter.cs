/*
 * Two small audio types: AudioHandle, an int wrapper whose Equals, == and hash depend only on
 * Handle, and a filter pairing a path match string with a list of options.
 */
namespace LansaLix.Audio
{
    public struct AudioHandle : System.IEquatable<AudioHandle>
    {
        public int Handle;
        /// <summary>
        /// A static field, not a const, and not applied by default: default(AudioHandle) has Handle
        /// 0, not -1.
        /// </summary>
        public static int INVALID_HANDLE = -1;
        public override bool Equals( object obj )
        {
            if (obj is AudioHandle other)
                return Equals(other);
            else
                return false;
        }
        public bool Equals( AudioHandle other )
        {
            return Handle == other.Handle;
        }
        public override int GetHashCode()
        {
            return System.HashCode.Combine( Handle);
        }
        public static bool operator ==( AudioHandle left, AudioHandle right )
        {
            return left.Equals(right);
        }
        public static bool operator !=( AudioHandle left, AudioHandle right )
        {
            return !( left == right );
        }
    }

    public class CoreAudioCueDropdownFilter
    {
        public string PathMatch;
        public string[] Options;
    }
}
