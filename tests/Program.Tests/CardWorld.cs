using System.IO;
using Start;
using UnityEngine;

namespace Program.Tests
{
    /// <summary>
    /// The booted game with a fresh single-player save, for the card tests, and cards of their own
    /// as the inspector would set them.
    /// </summary>
    internal static class CardWorld
    {
        public static SaveManager Save => Boot.Get<SaveManager>();
        public static CardManager Cards => Boot.Get<CardManager>();

        public static void Start(int seed = 1)
        {
            Boot.Start(Path.Combine(Path.GetTempPath(), "card-test-" + System.Guid.NewGuid().ToString("N")), seed);
            for (int i = 0; i < 1200 && Save.UserState != SaveManager.SaveManagerUserState.UserLoaded; i++)
                Boot.Frame();
            Save.ResetSave(RunType.Class);
            // The card manager comes with the game screen's scene.
            AllGameManagers.Instance.GetScreenManager().ShowScreen(ScreenName.Game);
            for (int i = 0; i < 600 && !AllGameManagers.Instance.AreMainSceneOnlyManagersInitialized(); i++)
                Boot.Frame();
        }

        /// <summary>A card as the inspector would set it, from the JSON of its serialized fields.</summary>
        public static CardData Card(string json)
        {
            var data = Boot.Deserialized(ScriptableObject.CreateInstance<CardData>());
            JsonUtility.FromJsonOverwrite(json, data);
            // The game finds it among its cards (the HUD's card animator plays its upgrades from there).
            ((System.Collections.Generic.List<CardData>)Boot.GetField(Save.GetAllGameData(), "cardDatas")).Add(data);
            return data;
        }

        public static CardUpgradeData Upgrade(string json)
        {
            var data = Boot.Deserialized(ScriptableObject.CreateInstance<CardUpgradeData>());
            JsonUtility.FromJsonOverwrite(json, data);
            return data;
        }
    }
}
