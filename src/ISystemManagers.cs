/*
 * Declares one getter per system-level manager: preferences, screens, sound, game and scene VFX,
 * replay, two popup notification managers, time scale and the game camera, with Unity object null
 * checking inherited.
 */
using LansaLix;
using UnityEngine;

public interface ISystemManagers : IHasUnityObjectNullCheck
{
    PreferencesManager GetPreferencesManager();
    ScreenManager GetScreenManager();
    SoundManager GetSoundManager();
    GameVFXManager GetGameVfxManager();
    ReplayManager GetReplayManager();
    PopupNotificationManagerScreenSpace GetPopupNotificationManagerScreenSpace();
    TimeScaleManager GetTimeScaleManager();
    SceneVFXManager GetSceneVfxManager();
    PopupNotificationManager GetPopupNotificationManager();
    LansaLix.CameraControls GetGameCamera();
}
