// Stand-in for the Steamworks C# wrapper's SteamFriends: no Steam client runs and no user is signed in, so no avatar is ever found.
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamFriends
    {
        public static Task<Image?> GetSmallAvatarAsync(SteamId steamId) => NoImage();

        public static Task<Image?> GetMediumAvatarAsync(SteamId steamId) => NoImage();

        public static Task<Image?> GetLargeAvatarAsync(SteamId steamId) => NoImage();

        private static Task<Image?> NoImage() => Task.FromResult<Image?>(null);
    }
}
