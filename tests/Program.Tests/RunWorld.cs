using System.Collections.Generic;
using System.IO;
using Start;
using UnityEngine;

namespace Program.Tests
{
    /// <summary>
    /// The booted game with a loaded user, and the plainest run data that the game's own classes
    /// make: two clans with one champion each, a starter deck of each champion's starter card, a
    /// starter relic, and the run of two distances that the boot gives.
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

        public static void Start(int seed = 1)
        {
            Boot.Start(Path.Combine(Path.GetTempPath(), "run-test-" + System.Guid.NewGuid().ToString("N")), seed);
            for (int i = 0; i < 1200 && Save.UserState != SaveManager.SaveManagerUserState.UserLoaded; i++)
                Boot.Frame();
            if (Balance.GetSubtypesData() == null)
            {
                Boot.SetField(Balance, "subtypesData", Boot.Deserialized(ScriptableObject.CreateInstance<SubtypeManager>()));
                SubtypeManager.Initialize(Data);
            }
            Boot.SetField(Balance, "startingGold", 100);
            MainClass = Clan("MainClan");
            SubClass = Clan("SubClan");
            var deck = Asset<CardSetBuilder>(null);
            List<CardPull> pulls = List<CardPull>(deck, "paramCardPulls");
            pulls.Add(StarterPull(RunState.ClassType.MainClass));
            pulls.Add(StarterPull(RunState.ClassType.SubClass));
            Boot.SetField(Balance, "initialStarterDeck", deck);
            Map();
        }

        public static RunData Run => Balance.GetRunData();
        public static GoldRewardData BattleGold;
        public static RewardNodeData GoldNode;
        public static MerchantData Merchant;

        /// <summary>
        /// The run's map: a battle at each of the two distances, 25 gold after the first, and at the
        /// first distance a node of 10 gold and a merchant, each from its own bucket.
        /// </summary>
        static void Map()
        {
            var distances = (IList<NodeDistanceData>)Boot.GetField(Run, "nodeDistanceData");
            BattleGold = Gold("BattleGold", 25);
            var battleReward = Asset<RewardNodeData>("BattleReward");
            List<RewardData>(battleReward, "rewards").Add(BattleGold);
            Boot.SetField(distances[0], "battleReward", battleReward);
            for (int i = 0; i < distances.Count; i++)
            {
                var scenario = Asset<ScenarioData>("Battle" + i);
                List<ScenarioData>(Data, "scenarioDatas").Add(scenario);
                List<ScenarioData>(distances[i], "battleDatas").Add(scenario);
            }

            GoldNode = Asset<RewardNodeData>("GoldNode");
            List<RewardData>(GoldNode, "rewards").Add(Gold("NodeGold", 10));
            Merchant = Asset<MerchantData>("Merchant");
            var bucketList = Asset<MapNodeBucketList>(null);
            foreach (MapNodeData node in new MapNodeData[] { GoldNode, Merchant })
            {
                List<MapNodeData>(Data, "mapNodeDatas").Add(node);
                var container = Boot.Deserialized(new MapNodeBucketContainer());
                Boot.SetField(container, "mapRange", new Vector2(0, 0));
                ((ICollection<MapNodeBucketData>)Boot.GetField(container, "mapNodeBucketContainerList")).Add(new MapNodeBucketData(new List<MapNodeData> { node }));
                bucketList.BucketList.Add(container);
            }
            ((ICollection<MapNodeBucketList>)Boot.GetField(Run, "mapNodeBucketLists")).Add(bucketList);
            var rarities = Boot.Deserialized(new CardDraftRarityBucketData());
            List<CollectableRarity>(rarities, "_rarities").Add(CollectableRarity.Common);
            ((ICollection<CardDraftRarityBucketData>)Boot.GetField(Run, "cardRarityBucketList")).Add(rarities);
        }

        public static GoldRewardData Gold(string id, int amount)
        {
            var gold = Asset<GoldRewardData>(id);
            Boot.SetField(gold, "_amount", amount);
            List<GrantableRewardData>(Data, "rewardDatas").Add(gold);
            return gold;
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

        static ClassData Clan(string id)
        {
            var clan = Asset<ClassData>(id);
            var champion = Asset<ChampionData>(null);
            champion.championCardData = Card(id + "Champion");
            champion.starterCardData = Card(id + "Starter");
            List<ChampionData>(clan, "champions").Add(champion);
            List<ClassData>(Balance, "classDatas").Add(clan);
            List<ClassData>(Data, "classDatas").Add(clan);
            return clan;
        }

        static CardPull StarterPull(RunState.ClassType classType)
        {
            var pull = Asset<CardPull>(null);
            Boot.SetField(pull, "cardRarity", CollectableRarity.Starter);
            Boot.SetField(pull, "classType", classType);
            Boot.SetField(pull, "numCopies", 2u);
            return pull;
        }

        /// <summary>Starts a run as the run setup screen does, with the two clans.</summary>
        public static void StartRun(int ascension = 0)
        {
            var conditions = new StartingConditions();
            conditions.SetMainClass(MainClass.GetID());
            conditions.SetSubClass(SubClass.GetID());
            conditions.SetClassLevelsAndUnlocks(Save.CreateStartingConditionClassLevelsAndUnlocks());
            conditions.SetPyreCharacterId(Save.GetDefaultPyreCharacterData().GetID());
            conditions.SetAscensionLevel(ascension);
            GameState.StartRun(RunType.Class, null, conditions, false);
        }

        public static bool RunFrames(System.Func<bool> done, int max = 600)
        {
            for (int i = 0; i < max && !done(); i++)
                Boot.Frame();
            return done();
        }
    }
}
