/*
 * Fetches a Steam user's avatar at a requested size and raises AvatarImageFound with it as a Unity
 * texture. GetAvatarImageForUser starts the async fetch without awaiting it, so the result arrives
 * only through the event, possibly on a later frame. Before the pixel rows are loaded into the
 * texture, they are copied in reverse order.
 */
using Steamworks;
using System;
using System.Threading.Tasks;
using LansaLix;
using UnityEngine;
using Logging = LansaLix.Logging;
using UnityEngine.AddressableAssets;
using LansaLix.Loading;

namespace LansaLix
{
    public class SteamAvatarHandler
    {
        public delegate void OnAvatarImageFound(SteamId steamId, Texture2D avatarImage);
        public event OnAvatarImageFound AvatarImageFound;

        public void GetAvatarImageForUser(SteamId steamId, PlatformAvatarImageSize size)
        {
            // Callers get nothing back, so listeners have to subscribe to AvatarImageFound before
            // calling.
            _ = GetAvatarImageForUserAsync(steamId, size);
        }

        private async Task GetAvatarImageForUserAsync(SteamId steamId, PlatformAvatarImageSize size)
        {
            Steamworks.Data.Image? avatarImageHandle = null;
            switch (size)
            {
                case PlatformAvatarImageSize.Small:
                    avatarImageHandle = await SteamFriends.GetSmallAvatarAsync(steamId);
                    break;
                case PlatformAvatarImageSize.Medium:
                    avatarImageHandle = await SteamFriends.GetMediumAvatarAsync(steamId);
                    break;
                case PlatformAvatarImageSize.Large:
                    avatarImageHandle = await SteamFriends.GetLargeAvatarAsync(steamId);
                    break;
            }

            // The texture stays null when the size matches no case or Steam returns no image. The
            // event still fires, so listeners must handle a null texture.
            Texture2D avatarTexture = null;
            if (avatarImageHandle.HasValue)
            {
                avatarTexture = ConvertSteamImageHandleIntoTexture(avatarImageHandle.Value);
            }

            AvatarImageFound?.Invoke(steamId, avatarTexture);
        }

        private Texture2D ConvertSteamImageHandleIntoTexture(Steamworks.Data.Image steamImage)
        {
            // Unfortunately Steam will give us an image with the incorrect vertical ordering, so we have to reverse the lines
            // https://partner.steamgames.com/doc/api/ISteamFriends#GetMediumFriendAvatar
            byte[] data = new byte[steamImage.Data.Length];
            for (int srcImgLineIndex = 0; srcImgLineIndex < steamImage.Height; srcImgLineIndex++)
            {
                // Each row is Width * 4 bytes, one RGBA byte per channel. With a 64-pixel-wide,
                // 64-pixel-tall image, source row 1 starts at byte 256 and is written to row 62,
                // starting at byte 15872.
                long dstImgLineIndex = steamImage.Height - srcImgLineIndex - 1;
                for (long channelLineOffset = 0; channelLineOffset < steamImage.Width * 4; channelLineOffset++)
                {
                    data[dstImgLineIndex * steamImage.Width * 4 + channelLineOffset] = steamImage.Data[srcImgLineIndex * steamImage.Width * 4 + channelLineOffset];
                }
            }

            // RGBA32 matches the 4 bytes per pixel copied above, and mipmaps are off. Apply must
            // follow LoadRawTextureData so the new pixels take effect.
            Texture2D avatarImage = new Texture2D((int)steamImage.Width, (int)steamImage.Height, TextureFormat.RGBA32, false);
            avatarImage.LoadRawTextureData(data);
            avatarImage.Apply();

            return avatarImage;
        }
    }
}
