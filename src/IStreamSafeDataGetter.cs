/*
 * Declares a source of a player name, chosen by streamer mode, and a player color.
 */
using UnityEngine;

public interface IStreamSafeDataGetter
{
    string GetPlayerName(bool isStreamerMode);

    Color GetPlayerColor();
}
