using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Start;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Program.Tests
{
    /// <summary>
    /// The booted game with a loaded user, and the start's content: its two clans, and the run
    /// and map that the run tests play.
    /// </summary>
    internal static class RunWorld
    {
        public static SaveManager Save => Boot.Get<SaveManager>();
        public static GameStateManager GameState => Boot.Get<GameStateManager>();
        public static RelicManager Relics => Boot.Get<RelicManager>();
        public static ScreenManager Screens => Boot.Get<ScreenManager>();
        public static AllGameData Data => Save.GetAllGameData();
        public static BalanceData Balance => Data.GetBalanceData();

        public static ClassData MainClass, SubClass;

        /// <summary>The root objects that the prefabs made here.</summary>
        static readonly List<GameObject> s_objects = new List<GameObject>();

        /// <summary>The world ends: the objects made here go as the engine unloads them, then the boot's.</summary>
        public static void Unload()
        {
            foreach (GameObject go in s_objects)
                Object.DestroyImmediate(go);
            s_objects.Clear();
            Boot.Unload();
        }

        /// <summary>Boots on a fresh data folder, or on the one given (a later launch).</summary>
        public static void Start(int seed = 1, string dataPath = null)
        {
            Boot.Start(dataPath ?? Path.Combine(Path.GetTempPath(), "run-test-" + System.Guid.NewGuid().ToString("N")), seed);
            for (int i = 0; i < 1200 && Save.UserState != SaveManager.SaveManagerUserState.UserLoaded; i++)
                Boot.Frame();
            MainClass = Data.FindClassData("MainClan");
            SubClass = Data.FindClassData("SubClan");
            BattleGold = (GoldRewardData)Data.FindRewardData("BattleGold");
            ShopRelic = Data.FindCollectableRelicData("ShopRelic");
            GoldNode = (RewardNodeData)Data.FindMapNodeData("GoldNode");
            Merchant = (MerchantData)Data.FindMapNodeData("Merchant");
            EventNode = (StoryEventPoolData)Data.FindMapNodeData("EventNode");
        }

        public static RunData Run => Balance.GetRunData();
        public static GoldRewardData BattleGold;
        public static CollectableRelicData ShopRelic;
        public static RewardNodeData GoldNode;
        public static MerchantData Merchant;
        public static StoryEventPoolData EventNode;

        public static GoldRewardData Gold(string id, int amount)
        {
            var gold = Asset<GoldRewardData>(id);
            Boot.SetField(gold, "_amount", amount);
            List<GrantableRewardData>(Data, "rewardDatas").Add(gold);
            return gold;
        }

        /// <summary>The parts that a test adds to a screen's scene that the boot makes, before it wakes.</summary>
        public static void SceneParts<T>(System.Action<T> parts) where T : Component
        {
            Boot.ScreenSceneMade += screen =>
            {
                if (screen is T made)
                    parts(made);
            };
        }

        /// <summary>A part of a UI object that the scene would hold: a child with the component and blank placeholders for its own parts.</summary>
        public static T Part<T>(Component owner, params System.Type[] beside) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(owner.transform);
            foreach (System.Type type in beside)
                Boot.Placeholders((Component)Boot.Deserialized(go.AddComponent(type)));
            T part = Boot.Deserialized(go.AddComponent<T>());
            Boot.Placeholders(part);
            return part;
        }

        /// <summary>A prefab: a part kept under an inactive holder that outlives the scenes, so it doesn't run, and its copies do.</summary>
        public static T Prefab<T>() where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(Prefabs);
            T part = Boot.Deserialized(go.AddComponent<T>());
            Boot.Placeholders(part);
            return part;
        }

        static Transform s_prefabs;

        static Transform Prefabs
        {
            get
            {
                if (s_prefabs == null)
                {
                    var holder = new GameObject("Prefabs");
                    holder.SetActive(false);
                    Object.DontDestroyOnLoad(holder);
                    s_objects.Add(holder);
                    s_prefabs = holder.transform;
                }
                return s_prefabs;
            }
        }

        public static T Asset<T>(string id) where T : ScriptableObject
        {
            T asset = Boot.Deserialized(ScriptableObject.CreateInstance<T>());
            if (id != null)
            {
                Boot.SetField(asset, "id", id);
                asset.name = id;
            }
            return asset;
        }

        public static List<T> List<T>(object owner, string field) => (List<T>)Boot.GetField(owner, field);

        public static CardData Card(string id, string json = "{}")
        {
            CardData card = Asset<CardData>(id);
            JsonUtility.FromJsonOverwrite(json, card);
            List<CardData>(Data, "cardDatas").Add(card);
            return card;
        }

        /// <summary>A relic with effects given as the JSON of their serialized fields.</summary>
        public static CollectableRelicData Relic(string id, params string[] effects)
        {
            var relic = Asset<CollectableRelicData>(id);
            foreach (string effect in effects)
                List<RelicEffectData>(relic, "effects").Add(Boot.Deserialized(JsonUtility.FromJson<RelicEffectData>(effect)));
            List<CollectableRelicData>(Data, "collectableRelicDatas").Add(relic);
            return relic;
        }

        public static MutatorData Mutator(string id, params string[] effects)
        {
            var mutator = Asset<MutatorData>(id);
            foreach (string effect in effects)
                List<RelicEffectData>(mutator, "effects").Add(Boot.Deserialized(JsonUtility.FromJson<RelicEffectData>(effect)));
            List<MutatorData>(Data, "mutatorDatas").Add(mutator);
            return mutator;
        }

        public static CovenantData Covenant(string id, int level)
        {
            var covenant = Asset<CovenantData>(id);
            Boot.SetField(covenant, "ascensionLevel", level);
            List<CovenantData>(Data, "covenantDatas").Add(covenant);
            return covenant;
        }

        /// <summary>Starts a run as the run setup screen does, with the two clans.</summary>
        public static void StartRun(int ascension = 0, params string[] mutators)
        {
            var conditions = new StartingConditions();
            conditions.SetMainClass(MainClass.GetID());
            conditions.SetSubClass(SubClass.GetID());
            conditions.SetClassLevelsAndUnlocks(Save.CreateStartingConditionClassLevelsAndUnlocks());
            conditions.SetPyreCharacterId(Save.GetDefaultPyreCharacterData().GetID());
            conditions.SetAscensionLevel(ascension);
            conditions.SetMutatorIds(mutators);
            GameState.StartRun(mutators.Length > 0 ? RunType.Custom : RunType.Class, null, conditions, false);
            RunFrames(() => Screens.GetScreenActive(ScreenName.Map) && !LansaLix.Loading.LoadingScreen.IsWorking());
        }

        /// <summary>
        /// On the map, the player passes the nodes by and picks the next battle's node, confirming
        /// the map's warning of nodes left unvisited; the battle's intro comes up.
        /// </summary>
        public static void ToBattle()
        {
            RunFrames(() => Screens.GetScreenActive(ScreenName.Map) && Save.GetGameSequence() == SaveData.GameSequence.DestinationReached, 1200);
            var map = (MapScreen)Screens.GetScreen(ScreenName.Map);
            int next = Save.GetCurrentDistance() + 1;
            Submit(map, (MapBattleNodeUI)Boot.GetField(map.GetComponentsInChildren<MapSection>()[next], "previousBattleNode"));
            if (RunFrames(() => Screens.GetScreenActive(ScreenName.Dialog) || Save.GetGameSequence() != SaveData.GameSequence.DestinationReached) && Screens.GetScreenActive(ScreenName.Dialog))
            {
                RunFrames(() => false, 30);
                var warning = List<Dialog>(Screens.GetScreen(ScreenName.Dialog), "activeDialogStack")[0];
                TypedInput.Click(warning.GetButton1());
            }
            RunFrames(() => Screens.GetScreenActive(ScreenName.BattleIntro) && !LansaLix.Loading.LoadingScreen.IsWorking());
        }

        /// <summary>
        /// The battle, as the combat plays it: the scenario starts (ScenarioManager), is won
        /// (GameScreen.EndCombat), and the game screen sends the player on to the map.
        /// </summary>
        public static void WinBattle()
        {
            Save.SetGameSequence(SaveData.GameSequence.InBattle);
            Save.GeneratePostBattleRewards(Save.GetCurrentScenarioData());
            Save.BattleComplete();
            Save.SetGameSequence(SaveData.GameSequence.LeavingBattle);
            Screens.OpenMap(false);
        }

        /// <summary>Each battle of the run is won in turn; the game over screen comes up.</summary>
        public static void WinRun()
        {
            while (Save.GetCurrentDistance() < Save.GetRunLengthWithoutTrueFinalBoss())
            {
                ToBattle();
                WinBattle();
            }
            RunFrames(() => Screens.GetScreenActive(ScreenName.GameOver), 1200);
        }

        /// <summary>On the map, the player collects what the map shows newly unlocked on arrival, then clicks the node of the given data.</summary>
        public static void ChooseNode(MapNodeData data)
        {
            RunFrames(() => Screens.GetScreenActive(ScreenName.Map) && Save.GetGameSequence() == SaveData.GameSequence.DestinationReached, 1200);
            var map = (MapScreen)Screens.GetScreen(ScreenName.Map);
            RunFrames(() => map.IsInteractable() || Screens.GetScreenActive(ScreenName.Unlock));
            if (Screens.GetScreenActive(ScreenName.Unlock))
                ScreenWorld.CollectUnlocks();
            RunFrames(() => map.IsInteractable() && !LansaLix.Loading.LoadingScreen.IsWorking());
            TypedInput.Click(map.GetComponentsInChildren<MapNodeUI>().Single(n => n.GetData() == data));
        }

        /// <summary>The screen once it is up and its input is open.</summary>
        public static T Screen<T>(ScreenName name) where T : Component
        {
            RunFrames(() => Screens.GetScreenActive(name) && Screens.GetScreen(name) is T && !LansaLix.Loading.LoadingScreen.IsDisplaying());
            return Screens.GetScreen(name) as T;
        }

        /// <summary>The player clicks one of a screen's buttons (the start's click), once the screen takes input.</summary>
        public static void Click(object screen, string button)
        {
            var ui = (Component)Boot.GetField(screen, button);
            RunFrames(() => ui.gameObject.activeInHierarchy, 120);
            for (int i = 0; i < 60; i++)
                Boot.Frame();
            TypedInput.Click(ui);
        }

        /// <summary>The player picks a part of a screen (a node of the map, a good of the merchant) with the controller's submit.</summary>
        public static void Submit(IScreen screen, Component part)
        {
            var ui = part.GetComponent<LansaLix.IGameUIComponent>();
            screen.ApplyScreenInput(new LansaLix.CoreInputControlMapping(), ui, InputManager.Controls.Submit);
            Boot.Frame();
        }

        public static bool RunFrames(System.Func<bool> done, int max = 600)
        {
            for (int i = 0; i < max && !done(); i++)
                Boot.Frame();
            return done();
        }
    }
}
