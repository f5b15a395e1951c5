// Stand-in for the Steamworks C# wrapper's SteamId: a Steam account id (a 64-bit number).
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };

        public override string ToString() => Value.ToString();
    }
}
