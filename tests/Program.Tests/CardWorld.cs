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
            RoomManager rooms = Boot.Get<RoomManager>();
            if (Boot.GetField(rooms, "roomUI") as RoomUI == null)
            {
                var go = new GameObject("RoomUI");
                go.SetActive(false);
                go.transform.SetParent(rooms.transform);
                Boot.SetField(rooms, "roomUI", Boot.Deserialized(go.AddComponent<RoomUI>()));
            }
            Save.ResetSave(RunType.Class);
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
