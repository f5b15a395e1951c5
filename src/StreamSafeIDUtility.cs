/*
 * Builds a display name and a color for a player from the last four digits of their ID, instead of
 * showing the ID itself.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class StreamSafeIdUtility
{
    public const string DefaultNameKey = "CharacterData_nameKey-9b70e1682adc70f9-820a10d9be65c1642a386039657dc7f6-v2";
    
    /// <summary>
    /// Keeps only the digits and then the last four of them. "ab12345" becomes 2345, "7" becomes 7,
    /// and null or digit-free input becomes 0.
    /// </summary>
    private static int GetModuloPlayerId(string playerId)
    {
        if (playerId != null)
        {
            playerId = new string(playerId.Where(c => Char.IsDigit(c)).ToArray());
        }
        playerId = string.IsNullOrEmpty(playerId) ? "0" : playerId;
        if (playerId.Length > 4)
        {
            playerId = playerId.Substring(playerId.Length - 4, 4);
        }
        return Convert.ToInt32(playerId);
    }

    public static string GetStreamSafeName(string playerId)
    {
        var idValue = GetModuloPlayerId(playerId);
        // The number is padded to four places, so 7 shows as 0007.
        string fullString = string.Format("TextFormat_SpacedItems".Localize(), DefaultNameKey.Localize(), idValue.ToString("0000"));

        fullString = LocalizationUtil.CurrentCulture.TextInfo.ToTitleCase(fullString);

        // Remove all spaces, so names can better fit where they are displayed.
        return fullString.Replace(" ", string.Empty);
    }

    public static Color GetColor(string playerId)
    {
        var idValue = GetModuloPlayerId(playerId);
        // Seeded by the same reduced number, so two IDs that share their last four digits get the
        // same color.
        return CardArtGenerator.GetColorFromString($"{idValue}");
    }
}
