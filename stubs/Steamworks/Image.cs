// Stand-in for the Steamworks C# wrapper's Image: raw RGBA pixels of an avatar.
namespace Steamworks.Data
{
    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }
}
