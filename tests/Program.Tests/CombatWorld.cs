using System.Collections;
using System.Collections.Generic;
using Start;
using UnityEngine;

namespace Program.Tests
{
    /// <summary>
    /// The battle for the combat tests: the boot scene (with the battle's scene and prefabs), a
    /// fresh run save of the start's clans, and the battle that the game screen starts.
    /// </summary>
    static class CombatWorld
    {
        public static CombatManager Combat => AllGameManagers.Instance.GetCombatManager();
        public static HeroManager Heroes => AllGameManagers.Instance.GetHeroManager();
        public static MonsterManager Monsters => AllGameManagers.Instance.GetMonsterManager();
        public static RoomManager Rooms => AllGameManagers.Instance.GetRoomManager();
        public static SaveManager Save => AllGameManagers.Instance.GetSaveManager();
        public static PlayerManager Player => AllGameManagers.Instance.GetPlayerManager();

        /// <summary>The exceptions and errors logged since the battle scene was ready.</summary>
        public static readonly List<string> Exceptions = new List<string>();

        /// <summary>Boots, with these status effects beside the content's.</summary>
        public static void Start(params StatusEffectData[] statusEffects) => Start(false, statusEffects);

        /// <summary>Boots; the run's deck is the start's starter deck, or holds only the tests' own cards.</summary>
        public static void Start(bool starterDeck, params StatusEffectData[] statusEffects)
        {
            Boot.Start(null, 1);
            Exceptions.Clear();
            Application.logMessageReceived += (message, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error)
                    Exceptions.Add(message + "\n" + stack);
            };
            // The boot loads the saves on the game's file tasks.
            for (int frame = 0; frame < 600 && (AllGameManagers.Instance?.GetSaveManager() == null || LansaLix.Loading.LoadingScreen.IsWorking()); frame++)
                Boot.Frame();

            var statusEffectsData = Boot.GetField(AllGameManagers.Instance.GetStatusEffectManager(), "statusEffectsData");
            ((List<StatusEffectData>)Boot.GetField(statusEffectsData, "statusEffectData")).AddRange(statusEffects);

            // A player past the tutorial battle and its tips starts a run, in battle; the game
            // scene comes in.
            Save.GetMetagameSave().SetHasSeenFtueScenario();
            foreach (OneTimeMessage message in System.Enum.GetValues(typeof(OneTimeMessage)))
                Save.MarkOneTimeMessageComplete(message);
            Save.ResetSave(RunType.Class);
            Save.SetActiveSavePyreCharacter("DefaultPyre", "");
            JsonUtility.FromJsonOverwrite("{\"health\":80,\"size\":1}", Save.GetActiveSavePyreCharacterData());
            var clans = new StartingConditions();
            clans.SetMainClass("MainClan", 0);
            clans.SetSubClass("SubClan", 0);
            Save.LoadClassesFromStartingConditions(clans);
            if (!starterDeck)
                Save.RemoveCardsFromDeck();
            Save.SetGameSequence(SaveData.GameSequence.InBattle);
            Exceptions.Clear();
        }

        /// <summary>The faults of the battle's own code (the game logs those that its coroutines catch).</summary>
        public static List<string> Faults => Exceptions;

        /// <summary>
        /// The battle of these waves, as the game screen starts it, run to the deployment turn's
        /// point where the player has control.
        /// </summary>
        public static void StartBattle(params CharacterData[][] waves) => StartBattle(Scenario(waves));

        public static void StartBattle(ScenarioData scenario)
        {
            // The run's battles are this one, and its map has no nodes; the game screen starts the
            // first as it comes in after the battle intro.
            RunData run = Save.GetRunData();
            var maps = (ICollection<MapNodeBucketList>)Boot.GetField(run, "mapNodeBucketLists");
            maps.Clear();
            maps.Add(Data<MapNodeBucketList>("{}"));
            for (int distance = 0; distance < run.GetNumDistances(); distance++)
            {
                var battles = (List<ScenarioData>)Boot.GetField(run.GetDistanceData(distance), "battleDatas");
                battles.Clear();
                battles.Add(scenario);
            }
            Save.SetupRun();
            AllGameManagers.Instance.GetScreenManager().ShowScreen(ScreenName.Game);
            // The battle's managers come with the game screen's scene.
            Assert(EngineHost.RunUntil(() => Combat != null && Combat.ShouldShowEndTurnButton(), 3000), "the player never got control: " + string.Join("\n", Faults));
        }

        /// <summary>The player ends the turn; the battle runs on until the player has control again or it ends.</summary>
        public static void EndTurn()
        {
            int turn = Combat.GetTurnCount();
            Combat.EndMonsterTurn(null);
            Assert(EngineHost.RunUntil(() => !Combat.GetIsRunningCombat() || Combat.GetTurnCount() > turn && Combat.ShouldShowEndTurnButton(), 6000),
                "the turn did not come back: " + string.Join("\n", Faults));
        }

        /// <summary>A monster put on a floor, as a played unit card puts it.</summary>
        public static CharacterState SpawnMonster(CharacterData data, int room)
        {
            CharacterState monster = null;
            Run(Monsters.CreateMonsterState(data, null, room, made => monster = made));
            return monster;
        }

        /// <summary>A status effect's data: its id, the class of its state, and its other serialized fields as JSON.</summary>
        public static StatusEffectData Status(string id, string stateName, string json = "{}")
        {
            var status = JsonUtility.FromJson<StatusEffectData>(json);
            Boot.SetField(status, "statusId", id);
            Boot.SetField(status, "statusEffectStateName", stateName);
            return status;
        }

        /// <summary>A unit's data: its stats, and its other serialized fields as JSON.</summary>
        public static CharacterData Unit(int health, int attack, int size = 1, string json = null)
        {
            var unit = Data<CharacterData>(json ?? "{}");
            JsonUtility.FromJsonOverwrite($"{{\"health\":{health},\"attackDamage\":{attack},\"size\":{size}}}", unit);
            return unit;
        }

        /// <summary>A battle whose waves bring these heroes, in order.</summary>
        public static ScenarioData Scenario(params CharacterData[][] waves)
        {
            var scenario = Data<ScenarioData>("{}");
            var pattern = (SpawnPatternData)Boot.GetField(scenario, "spawnPattern");
            foreach (CharacterData[] wave in waves)
            {
                var group = new SpawnGroupData();
                Boot.Deserialize(group);
                foreach (CharacterData hero in wave)
                {
                    var slot = new SpawnGroupData.CharacterDataContainer();
                    Boot.Deserialize(slot);
                    Boot.SetField(slot, "characterData", hero);
                    ((IList)Boot.GetField(Boot.GetField(group, "characterDataContainerList"), "array")).Add(slot);
                }
                var pool = new SpawnGroupPoolData();
                Boot.Deserialize(pool);
                ((IList)Boot.GetField(Boot.GetField(pool, "possibleGroups"), "array")).Add(group);
                ((IList)Boot.GetField(Boot.GetField(pattern, "spawnGroupWaves"), "array")).Add(pool);
            }
            return scenario;
        }

        /// <summary>A card of the game's data: its id, and its other serialized fields as JSON.</summary>
        public static CardData Card(string id, string json)
        {
            var card = Data<CardData>(json);
            Boot.SetField(card, "id", id);
            ((List<CardData>)Boot.GetField(AllGameManagers.Instance.GetAllGameData(), "cardDatas")).Add(card);
            return card;
        }

        /// <summary>A battle whose waves end with an outer train boss.</summary>
        public static ScenarioData BossScenario(CharacterData boss, params CharacterData[][] waves)
        {
            ScenarioData scenario = Scenario(waves);
            var pattern = (SpawnPatternData)Boot.GetField(scenario, "spawnPattern");
            Boot.SetField(pattern, "bossType", SpawnPatternData.BossType.OuterTrainBoss);
            Boot.SetField(pattern, "bossCharacter", boss);
            return scenario;
        }

        /// <summary>A data asset with its serialized fields given as JSON.</summary>
        public static T Data<T>(string json) where T : ScriptableObject
        {
            var data = (T)Data(typeof(T));
            JsonUtility.FromJsonOverwrite(json, data);
            return data;
        }

        static ScriptableObject Data(System.Type type)
        {
            ScriptableObject data = ScriptableObject.CreateInstance(type);
            Boot.Deserialize(data);
            // A card shows the blank art that a card without art of its own shows.
            if (data is CardData)
                Boot.SetField(data, "fallbackData", Boot.Shared<FallbackData>());
            return data;
        }

        /// <summary>Runs a game coroutine on the combat manager until it ends.</summary>
        public static void Run(IEnumerator routine, int maxFrames = 3000)
        {
            bool done = false;
            Combat.StartCoroutine(Then(routine, () => done = true));
            Assert(EngineHost.RunUntil(() => done, maxFrames), "the coroutine did not finish: " + string.Join("\n", Faults));
        }

        static IEnumerator Then(IEnumerator routine, System.Action done)
        {
            yield return routine;
            done();
        }

        static void Assert(bool condition, string what)
        {
            if (!condition)
                throw new System.InvalidOperationException(what);
        }
    }
}
