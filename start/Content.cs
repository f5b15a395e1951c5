using System;
using System.Collections.Generic;
using System.Linq;
using LansaLix;
using UnityEngine;

namespace Start
{
    public static partial class Boot
    {
        /// <summary>
        /// The game's content, which lives in the engine's assets and not in the source: the
        /// plainest that the game's own classes make, a few items of each kind, registered where
        /// the engine would load it from (the game data's lists, the balance data, the run's map,
        /// the assets that the data and the screens' scenes name). Two clans, each with its
        /// champion, starter card and relic; the cards a battle plays, its units, statuses, waves
        /// and bosses; a run of two battles and the node before the true final boss, with the
        /// map's nodes, the merchant and the rewards; what the run's end and the menus read.
        /// </summary>
        public static class Content
        {
            static AllGameData s_data;

            public static void Ship(AllGameData data, BalanceData balance)
            {
                s_data = data;
                HoardLevels.Clear();
                Balance(balance);
                Statuses(balance);
                PyreAbility(balance);
                CharacterData[] clanUnits = Clans(balance);
                Battles(balance.GetRunData(), clanUnits);
                Map(balance.GetRunData());
                Merchant();
                UnitAbility();
                Equipment();
                RoomCard();
                Endless();
                AfterTheRun(balance);
                Menus(balance);
            }

            /// <summary>The balance data's parts that a run and a battle read, beside those that the boot scene names.</summary>
            static void Balance(BalanceData balance)
            {
                SetField(balance, "startingGold", 100);
                // Drafts draw the content's one rarity.
                foreach (string tickets in new[] { "cardRarityTicketValues", "enhancerRarityTicketValues", "relicRarityTicketValues" })
                    Add(balance, tickets, new RarityTicket { rarityType = CollectableRarity.Common, ticketValue = 100 });
                // A clan's second level costs 50 xp, its third 200 more.
                SetField(balance, "xpRequiredPerClassLevel", new List<int> { 0, 0, 50, 200 });
                // The subtypes that the game's rules read: the champions'.
                var subtypes = Data<SubtypeManager>(null);
                Add<SubtypeData>(subtypes, "subtypeDataList", JsonUtility.FromJson<SubtypeData>("{\"_subtype\":\"Champion\",\"_isChampion\":true}"));
                SetField(balance, "subtypesData", subtypes);
                SetField(balance, "endlessScalingData", Data<EndlessScalingData>(null));
                SetField(balance, "colorDisplayData", Asset<ColorDisplayData>());
                SetField(Get<PreferencesManager>(), "colorDisplayData", balance.GetColorDisplayData());
            }

            /// <summary>The status effects that the cards and the bosses give, and the look of their icons and of triggers': one plain background for each kind.</summary>
            static void Statuses(BalanceData balance)
            {
                var statuses = Data<StatusEffectsData>(null);
                Add<StatusEffectData>(statuses, "statusEffectData", new[]
                {
                    Status("armor", "StatusEffectArmorState", $"{{\"triggerStage\":{(int)StatusEffectData.TriggerStage.OnPreAttackedArmor},\"paramInt\":1,\"removeWhenTriggered\":true}}"),
                    Status("relentless", "StatusEffectRelentlessState", "{}"),
                });
                SetField(Get<StatusEffectManager>(), "statusEffectsData", statuses);
                var display = Asset<StatusEffectsDisplayData>();
                var statusBackgrounds = (StatusEffectsDisplayData.StatusEffectBgDict)GetField(display, "statusEffectBackgroundData");
                foreach (StatusEffectData.DisplayCategory category in Enum.GetValues(typeof(StatusEffectData.DisplayCategory)))
                    statusBackgrounds[category] = new StatusEffectsDisplayData.IconBgData();
                var triggerBackgrounds = (StatusEffectsDisplayData.TriggerBgDict)GetField(display, "triggerBackgroundData");
                foreach (CharacterTriggerData.DisplayCategory category in Enum.GetValues(typeof(CharacterTriggerData.DisplayCategory)))
                    triggerBackgrounds[category] = new StatusEffectsDisplayData.IconBgData();
                SetField(Get<StatusEffectManager>(), "displayData", display);
                SetField(balance, "statusEffectsDisplayData", display);
            }

            /// <summary>
            /// The pyre heart's ability, which the HUD's pyre button plays: a card marked as a unit
            /// ability that gives an ember, once a turn, from the third turn of a battle on (so the
            /// first run, won by its second turn, shows no tip of abilities). What abilities share:
            /// the statuses that mark a unit's ability and count its cooldown down (a stack off at
            /// each turn's end; hidden: the ability's icon shows them), and the common triggers that set the cooldown at the unit's spawn
            /// and again once the ability is used.
            /// </summary>
            static void PyreAbility(BalanceData balance)
            {
                Add<StatusEffectData>(Get<StatusEffectManager>().GetAllStatusEffectsData(), "statusEffectData", new[]
                {
                    Status("cooldown", "StatusEffectCooldownState", "{\"hidden\":true,\"removeStackAtEndOfTurn\":true}"),
                    Status("unit_ability", "StatusEffectUnitAbilityState", "{\"hidden\":true}"),
                });
                string resetCooldown = $"{{\"effectStateName\":\"CardEffectResetCooldown\",\"targetMode\":{(int)TargetMode.Self},\"paramBool\":";
                JsonUtility.FromJsonOverwrite($"{{\"commonTriggers\":[{{\"trigger\":{(int)CharacterTriggerData.Trigger.OnSpawn},\"effects\":[{resetCooldown}true}}]}},"
                    + $"{{\"trigger\":{(int)CharacterTriggerData.Trigger.OnOwnAbilityActivated},\"effects\":[{resetCooldown}false}}]}}]}}", Asset<UnitAbilityCommonData>());
                var ability = Data<CardData>("PyreSurge", $"{{\"nameKey\":\"Pyre Surge\",\"cardType\":{(int)CardType.Spell},\"targetless\":true,\"isUnitAbility\":true,\"cooldownAtSpawn\":2,\"cooldownAfterActivated\":1,\"effects\":[{{\"effectStateName\":\"CardEffectGainEnergy\",\"paramInt\":1}}]}}");
                SetField(ability, "fallbackData", Shared<FallbackData>());
                CharacterData pyre = balance.GetDefaultPyre();
                SetField(pyre, "unitAbility", ability);
                // The heart's unit keeps its place in the pyre room, whose turn's end counts its
                // cooldown down, only with health: a unit of none counts as dead and leaves its slot.
                SetField(pyre, "health", pyre.GetPyreHeartData().GetStartingHP());
            }

            static StatusEffectData Status(string id, string stateName, string json)
            {
                var status = JsonUtility.FromJson<StatusEffectData>(json);
                SetField(status, "statusId", id);
                SetField(status, "statusEffectStateName", stateName);
                return status;
            }

            /// <summary>
            /// Two clans. The main clan's starter card is a unit and its relic raises the pyre's
            /// health; the sub clan's starter card is a spell that strikes the unit it is dropped on,
            /// and its relic adds to the dragon's hoard after each battle. Each champion's card
            /// spawns its champion, whose upgrade tree holds one upgrade; each clan has a card that
            /// its second level unlocks. The starter deck takes two of each clan's starter card, a
            /// unit with a trigger and a spell that gives armor. Returns the clans' units.
            /// </summary>
            static CharacterData[] Clans(BalanceData balance)
            {
                var deck = Data<CardSetBuilder>(null);
                var units = new List<CharacterData>();
                foreach (var (id, name) in new[] { ("MainClan", "Iron Clan"), ("SubClan", "Ash Clan") })
                {
                    var clan = Data<ClassData>(id, $"{{\"titleLoc\":\"{name}\"}}");
                    var champion = Data<ChampionData>(null);
                    CharacterData championUnit = Unit(id + "ChampionUnit", 20, 8, 2, name: name + " Champion");
                    Add<string>(championUnit, "subtypeKeys", "Champion");
                    units.Add(championUnit);
                    champion.championCardData = UnitCard(id + "Champion", name + " Champion", championUnit, clan, CollectableRarity.Champion, 2);
                    if (id == "MainClan")
                    {
                        CharacterData guard = Unit("Guard", 12, 4);
                        units.Add(guard);
                        champion.starterCardData = UnitCard(id + "Starter", "Guard", guard, clan, CollectableRarity.Starter, 1);
                        Add<RelicData>(clan, "starterRelics", Relic(id + "Relic", "Pyre Plating", "{\"relicEffectClassName\":\"RelicEffectModifyTowerMaxHealth\",\"paramInt\":5}"));
                    }
                    else
                    {
                        champion.starterCardData = Card(id + "Starter", Strike("Strike", 5), clan, CollectableRarity.Starter);
                        Add<RelicData>(clan, "starterRelics", Relic(id + "Relic", "Ash Hoard", "{\"relicEffectClassName\":\"RelicEffectModifyDragonsHoardEndOfBattle\",\"paramInt\":2}"));
                    }
                    var branch = Deserialized(new CardUpgradeTreeData.UpgradeTree());
                    Add<CardUpgradeData>(branch, "cardUpgrades", Upgrade(id + "Empowered", "{\"upgradeTitleKey\":\"Empowered\",\"bonusDamage\":5,\"bonusHP\":10}"));
                    champion.upgradeTree = Data<CardUpgradeTreeData>(null);
                    champion.upgradeTree.GetUpgradeTrees().Add(branch);
                    Add<ChampionData>(clan, "champions", champion);
                    Add<ClassData>(balance, "classDatas", clan);
                    Add<ClassData>(s_data, "classDatas", clan);

                    var pull = Data<CardPull>(null);
                    SetField(pull, "cardRarity", CollectableRarity.Starter);
                    SetField(pull, "classType", id == "MainClan" ? RunState.ClassType.MainClass : RunState.ClassType.SubClass);
                    SetField(pull, "numCopies", 2u);
                    Add<CardPull>(deck, "paramCardPulls", pull);
                    // What its second level unlocks.
                    Card(id + "LevelTwo", Strike(name + " Blade", 8), clan, CollectableRarity.Common, unlockLevel: 2);
                }
                // The first run's clans, as the boot scene's game state names them.
                SetField(Get<GameStateManager>(), "ftueMainClass", s_data.FindClassData("MainClan"));
                SetField(Get<GameStateManager>(), "ftueSubClass", s_data.FindClassData("SubClan"));

                // A unit whose death strikes the enemies on its floor, and a spell that gives a unit armor.
                CharacterData martyr = Unit("Martyr", 6, 2, json: Trigger(CharacterTriggerData.Trigger.OnDeath, $"{{\"effectStateName\":\"CardEffectDamage\",\"targetMode\":{(int)TargetMode.Room},\"targetTeamType\":{(int)Team.Type.Heroes},\"paramInt\":4}}"));
                units.Add(martyr);
                foreach (CardData card in new[]
                {
                    UnitCard("Martyr", "Martyr", martyr, null, CollectableRarity.Starter, 1),
                    Card("Shield", $"{{\"nameKey\":\"Shield\",\"cost\":1,\"cardType\":{(int)CardType.Spell},\"targetsRoom\":true,\"effects\":[{{\"effectStateName\":\"CardEffectAddStatusEffect\",\"targetMode\":{(int)TargetMode.DropTargetCharacter},\"targetTeamType\":{(int)Team.Type.Monsters},\"paramStatusEffects\":[{{\"statusId\":\"armor\",\"count\":3}}]}}]}}", null, CollectableRarity.Starter),
                })
                {
                    var pool = Data<CardPool>(null);
                    Add<CardData>(pool, "cardDataList", card);
                    var pull = Data<CardPull>(null);
                    SetField(pull, "cardPool", pool);
                    SetField(pull, "cardRarity", CollectableRarity.Starter);
                    SetField(pull, "classType", RunState.ClassType.NonClass);
                    Add<CardPull>(deck, "paramCardPulls", pull);
                }
                SetField(balance, "initialStarterDeck", deck);
                return units.ToArray();
            }

            /// <summary>
            /// The run's battles: at each distance one, whose waves of raiders climb the train and
            /// end with an outer train boss that turns relentless once the waves are spent.
            /// </summary>
            static void Battles(RunData run, CharacterData[] clanUnits)
            {
                const string bossActions = "{\"isOuterTrainBoss\":true,\"bossActionGroups\":[{\"_actions\":[{\"_actionBehaviorName\":\"RandomBossActionBehavior\",\"_actionEffects\":[]}]}]}";
                var distances = (ICollection<NodeDistanceData>)GetField(run, "nodeDistanceData");
                for (int i = 0; i < 3; i++)
                {
                    NodeDistanceData distance = Deserialized(new NodeDistanceData());
                    distances.Add(distance);
                    CharacterData raider = Unit("Raider" + i, 5 + 3 * i, 2 + i, name: "Raider");
                    CharacterData boss = Unit("Warlord" + i, 15 + 10 * i, 2 + i, json: bossActions, name: "Warlord");
                    var scenario = Data<ScenarioData>("Battle" + i);
                    var pattern = (SpawnPatternData)GetField(scenario, "spawnPattern");
                    foreach (CharacterData[] wave in new[] { new[] { raider }, new[] { raider, raider } })
                    {
                        var group = Deserialized(new SpawnGroupData());
                        foreach (CharacterData hero in wave)
                        {
                            var slot = Deserialized(new SpawnGroupData.CharacterDataContainer());
                            SetField(slot, "characterData", hero);
                            ((System.Collections.IList)GetField(GetField(group, "characterDataContainerList"), "array")).Add(slot);
                        }
                        var pool = Deserialized(new SpawnGroupPoolData());
                        ((System.Collections.IList)GetField(GetField(pool, "possibleGroups"), "array")).Add(group);
                        ((System.Collections.IList)GetField(GetField(pattern, "spawnGroupWaves"), "array")).Add(pool);
                    }
                    SetField(pattern, "bossType", SpawnPatternData.BossType.OuterTrainBoss);
                    SetField(pattern, "bossCharacter", boss);
                    Add<ScenarioData>(s_data, "scenarioDatas", scenario);
                    Add<ScenarioData>(distance, "battleDatas", scenario);
                    Add<CharacterData>(s_data, "characterDatas", new[] { raider, boss });
                }
                Add<CharacterData>(s_data, "characterDatas", clanUnits);
            }

            /// <summary>
            /// The run's map. A battle gives 25 gold and a draft of a common card of the clans. At
            /// the first distance: a node of 10 gold, the merchant and a story event's node; at the
            /// second: a draft of three relics, a champion upgrade and an elixir, the card that mixes one.
            /// Each node comes from its own bucket at its distance, and shows a blank icon.
            /// </summary>
            static void Map(RunData run)
            {
                var distances = (IList<NodeDistanceData>)GetField(run, "nodeDistanceData");
                var battleReward = Data<RewardNodeData>("BattleReward");
                Add<RewardData>(battleReward, "rewards", Gold("BattleGold", 25));
                Add<RewardData>(battleReward, "rewards", CardDraft());
                foreach (NodeDistanceData distance in distances)
                    SetField(distance, "battleReward", battleReward);
                var rarities = Deserialized(new CardDraftRarityBucketData());
                Add<CollectableRarity>(rarities, "_rarities", CollectableRarity.Common);
                ((ICollection<CardDraftRarityBucketData>)GetField(run, "cardRarityBucketList")).Add(rarities);

                var goldNode = Data<RewardNodeData>("GoldNode", "{\"tooltipTitleKey\":\"Gold\"}");
                Add<RewardData>(goldNode, "rewards", Gold("NodeGold", 10));
                var eventNode = Data<StoryEventPoolData>("EventNode", "{\"tooltipTitleKey\":\"Event\"}");
                ((ICollection<StoryEventData>)GetField(eventNode, "storyEvents")).Add(StoryEvent());

                var relicDraft = Data<RelicDraftRewardData>("RelicDraft");
                var relics = Data<RelicPool>(null);
                var relicList = (IList<CollectableRelicData>)GetField(relics, "relicDataList");
                relicList.Add(Relic("Ember", "Ember", "{\"relicEffectClassName\":\"RelicEffectChangeGoldReward\",\"paramFloat\":1.5}"));
                relicList.Add(Relic("Bulwark", "Bulwark", "{\"relicEffectClassName\":\"RelicEffectModifyTowerMaxHealth\",\"paramInt\":8}"));
                relicList.Add(Relic("Hoardstone", "Hoardstone", "{\"relicEffectClassName\":\"RelicEffectModifyDragonsHoardEndOfBattle\",\"paramInt\":1}"));
                SetField(relicDraft, "draftPool", relics);
                SetField(relicDraft, "ignoreClassFilter", true);
                var upgrade = Data<ChampionUpgradeRewardData>("ChampionUpgrade");
                var elixir = Data<CardRewardData>("ElixirReward");
                SetField(elixir, "_cardData", Elixirs());
                var nodes = new List<(MapNodeData node, int distance)> { (goldNode, 0), (Data<MerchantData>("Merchant", "{\"tooltipTitleKey\":\"Merchant\"}"), 0), (eventNode, 0) };
                foreach (var (id, reward) in new (string, GrantableRewardData)[] { ("RelicDraftNode", relicDraft), ("ChampionUpgradeNode", upgrade), ("ElixirNode", elixir) })
                {
                    Listed(reward);
                    var node = Data<RewardNodeData>(id, "{\"tooltipTitleKey\":\"" + id.Replace("Node", "") + "\"}");
                    Add<RewardData>(node, "rewards", reward);
                    nodes.Add((node, 1));
                }

                // The nodes' icon on the map: blank art.
                GameObject icon = Prefab("MapNodeIcon");
                icon.AddComponent<RectTransform>();
                MapNodeIcon iconPrefab = Part(icon.AddComponent<MapNodeIcon>());
                // Its sprites play their hover on an animator.
                foreach (string sprite in new[] { "iconSprite_Enabled", "iconSprite_Visited_Enabled" })
                    ((GameObject)GetField(iconPrefab, sprite)).AddComponent<Animator>();
                var buckets = Data<MapNodeBucketList>(null);
                foreach (var (node, distance) in nodes)
                {
                    SetField(node, "mapIconPrefab", iconPrefab);
                    Add<MapNodeData>(s_data, "mapNodeDatas", node);
                    var container = Deserialized(new MapNodeBucketContainer());
                    SetField(container, "mapRange", new Vector2(distance, distance));
                    ((ICollection<MapNodeBucketData>)GetField(container, "mapNodeBucketContainerList")).Add(new MapNodeBucketData(new List<MapNodeData> { node }));
                    buckets.BucketList.Add(container);
                }
                ((ICollection<MapNodeBucketList>)GetField(run, "mapNodeBucketLists")).Add(buckets);
            }

            /// <summary>A draft of a common card of either clan: a unit of the main clan, a spell of the sub clan.</summary>
            static DraftRewardData CardDraft()
            {
                var pool = Data<CardPool>(null);
                var cards = (IList<CardData>)GetField(pool, "cardDataList");
                CharacterData brute = Unit("Brute", 15, 6);
                Add<CharacterData>(s_data, "characterDatas", brute);
                cards.Add(UnitCard("Brute", "Brute", brute, s_data.FindClassData("MainClan"), CollectableRarity.Common, 2));
                cards.Add(Card("Firebolt", Strike("Firebolt", 8).Replace("\"cost\":1", "\"cost\":2"), s_data.FindClassData("SubClan"), CollectableRarity.Common));
                var draft = Data<DraftRewardData>("CardDraft");
                SetField(draft, "draftPool", pool);
                SetField(draft, "classType", RunState.ClassType.MainClass | RunState.ClassType.SubClass);
                return Listed(draft);
            }

            /// <summary>
            /// The elixir that the mixing card drafts, with the upgrades that a new elixir may start
            /// with; returns the mixing card.
            /// </summary>
            static CardData Elixirs()
            {
                var elixir = Deserialized(new ElixirData());
                SetField(elixir, "elixir", Card("Elixir", Strike("Elixir", 4), null, CollectableRarity.Common));
                Add<CardUpgradeData>(elixir, "upgrades", new[] { Upgrade("Potent", "{\"upgradeTitleKey\":\"Potent\",\"bonusDamage\":4}"), Upgrade("Cheap", "{\"upgradeTitleKey\":\"Cheap\",\"costReduction\":1}") });
                var configuration = Data<ElixirConfigurationData>("Elixirs");
                Add<ElixirData>(configuration, "elixirs", elixir);
                SetField(s_data.GetBalanceData(), "elixirConfigurationData", configuration);
                return Card("Mix", $"{{\"nameKey\":\"Mix\",\"cost\":0,\"cardType\":{(int)CardType.Spell},\"targetless\":true,\"effects\":[{{\"effectStateName\":\"CardEffectMix\",\"paramInt\":2}}]}}", null, CollectableRarity.Common);
            }

            /// <summary>
            /// A story event of the first distance, with its art: a frame registered as the asset
            /// that its reference names. Its story is the master story's knot of its name (the boot's MasterStory).
            /// </summary>
            static StoryEventData StoryEvent()
            {
                var storyEvent = Data<StoryEventData>("Wreck", "{\"knotName\":\"Wreck\",\"priorityTicketCount\":50}");
                GameObject frame = Prefab("StoryEventFrame");
                Part(frame.AddComponent<StoryEventAssetFrame>());
                Registered(storyEvent, frame, "eventPrefab");
                Add<StoryEventData>(s_data, "storyEventDatas", storyEvent);
                return storyEvent;
            }

            /// <summary>
            /// The merchant: a unit card and a relic for gold, and its services, the enhancer that
            /// upgrades a card and the purge that takes one out of the deck; its character greets
            /// the player. Its screen's content is a prefab that the merchant names.
            /// </summary>
            static void Merchant()
            {
                var merchant = (MerchantData)s_data.FindMapNodeData("Merchant");
                var goods = (ICollection<MerchantRewardData>)GetField(merchant, "rewards");
                CharacterData sentry = Unit("Sentry", 8, 5);
                Add<CharacterData>(s_data, "characterDatas", sentry);
                Sold("SentryReward", UnitCard("Sentry", "Sentry", sentry, s_data.FindClassData("MainClan"), CollectableRarity.Uncommon, 1), 40);
                var relic = Data<RelicRewardData>("ShopRelicReward");
                SetField(relic, "_relicData", Relic("ShopRelic", "Lantern", "{\"relicEffectClassName\":\"RelicEffectModifyTowerMaxHealth\",\"paramInt\":10}"));
                SetField(relic, "costs", new[] { 50 });

                var upgrade = Upgrade("Sharpened", "{\"upgradeTitleKey\":\"Sharpened\",\"bonusDamage\":3}");
                var enhancer = Data<EnhancerData>("Whetstone");
                var effect = Deserialized(JsonUtility.FromJson<RelicEffectData>("{\"relicEffectClassName\":\"RelicEffectCardUpgrade\"}"));
                SetField(effect, "paramCardUpgradeData", upgrade);
                Add<RelicEffectData>(enhancer, "effects", effect);
                Add<EnhancerData>(s_data, "enhancerDatas", enhancer);
                var enhancerReward = Data<EnhancerRewardData>("WhetstoneReward");
                SetField(enhancerReward, "_enhancerData", enhancer);
                var purge = Data<PurgeRewardData>("Purge");
                int index = 0;
                foreach (var (service, cost) in new (GrantableRewardData, int)[] { (enhancerReward, 30), (purge, 25) })
                {
                    SetField(service, "_isServiceMerchantReward", true);
                    SetField(service, "_merchantServiceIndex", index++);
                    SetField(service, "costs", new[] { cost });
                }
                foreach (GrantableRewardData good in new GrantableRewardData[] { relic, enhancerReward, purge })
                    goods.Add(new MerchantRewardData(Listed(good), null, true));
                SetField(merchant, "merchantScreenContentPrefab", MerchantContent());
                // The merchant's character; the champion upgrade's screen shows it as well.
                var character = Asset<MerchantCharacterData>("Merchant");
                character.greetings.Add(new MerchantCharacterData.MerchantChatter { dialogue = "Welcome aboard." });
                SetField(merchant, "characterData", character);
            }

            /// <summary>
            /// A unit's ability: the merchant's Sentry braces itself, gaining 3 armor, then waits out
            /// a cooldown of three turns. The ability is a spell marked as a unit ability, which the
            /// unit's icon plays (what abilities share is the pyre heart's, <see cref="PyreAbility"/>).
            /// </summary>
            static void UnitAbility()
            {
                CardData brace = Card("Brace", $"{{\"nameKey\":\"Brace\",\"cardType\":{(int)CardType.Spell},\"targetless\":true,\"isUnitAbility\":true,\"cooldownAfterActivated\":3,\"effects\":[{{\"effectStateName\":\"CardEffectAddStatusEffect\",\"targetMode\":{(int)TargetMode.Self},\"targetTeamType\":{(int)Team.Type.Monsters},\"paramStatusEffects\":[{{\"statusId\":\"armor\",\"count\":3}}]}}]}}", null, CollectableRarity.Common);
                SetField(s_data.FindCharacterData("Sentry"), "unitAbility", brace);
            }

            /// <summary>
            /// An equipment card of the main clan that the merchant sells: dropped on a friendly unit,
            /// it attaches to it and gives it its upgrade's attack and health.
            /// </summary>
            static void Equipment()
            {
                var upgrade = Upgrade("LongswordUpgrade", "{\"upgradeTitleKey\":\"Longsword\",\"bonusDamage\":4,\"bonusHP\":4}");
                CardData card = Card("Longsword", $"{{\"nameKey\":\"Longsword\",\"cost\":1,\"cardType\":{(int)CardType.Equipment},\"targetsRoom\":true,\"effects\":[{{\"effectStateName\":\"CardEffectAttachEquipment\",\"targetMode\":{(int)TargetMode.DropTargetCharacter},\"targetTeamType\":{(int)Team.Type.Monsters}}}]}}", s_data.FindClassData("MainClan"), CollectableRarity.Uncommon);
                SetField(card.GetEffects()[0], "paramCardUpgradeData", upgrade);
                Sold("LongswordReward", card, 30);
                // The run's stats look for the game's bloodthirsty blade among the equipment of a unit
                // that kills: a card of its own, that no pool holds.
                var runStats = Data<RunStatsData>(null);
                SetField(runStats, "bloodthirstyBladeEquipment", Data<CardData>("BloodthirstyBlade"));
                SetField(s_data, "runStatsData", runStats);
            }

            /// <summary>
            /// A room card among the merchant's goods: played on a floor, it attaches there, and its
            /// room ability, used from the floor, gives the units on that floor armor (then cools down for two turns).
            /// </summary>
            static void RoomCard()
            {
                CardData ability = Card("Muster", $"{{\"nameKey\":\"Muster\",\"cost\":0,\"cardType\":{(int)CardType.Spell},\"isRoomAbility\":true,\"targetless\":true,\"cooldownAfterActivated\":2,\"effects\":[{{\"effectStateName\":\"CardEffectAddStatusEffect\",\"targetMode\":{(int)TargetMode.Room},\"targetTeamType\":{(int)Team.Type.Monsters},\"paramStatusEffects\":[{{\"statusId\":\"armor\",\"count\":2}}]}}]}}", null, CollectableRarity.Common);
                CardUpgradeData attachment = Upgrade("BarracksUpgrade", "{\"upgradeTitleKey\":\"Barracks\"}");
                SetField(attachment, "roomAbilityUpgrade", ability);
                CardData card = Card("Barracks", $"{{\"nameKey\":\"Barracks\",\"cost\":1,\"cardType\":{(int)CardType.TrainRoomAttachment},\"targetsRoom\":true,\"effects\":[{{\"effectStateName\":\"CardEffectAttachTrainRoomAttachment\",\"targetTeamType\":{(int)Team.Type.Monsters}}}]}}", null, CollectableRarity.Common);
                SetField(card.GetEffects()[0], "paramCardUpgradeData", attachment);
                Sold("BarracksReward", card, 30);
            }

            /// <summary>A card among the merchant's goods, at this cost.</summary>
            static void Sold(string id, CardData card, int cost)
            {
                var good = Data<CardRewardData>(id);
                SetField(good, "_cardData", card);
                SetField(good, "costs", new[] { cost });
                ((ICollection<MerchantRewardData>)GetField(s_data.FindMapNodeData("Merchant"), "rewards")).Add(new MerchantRewardData(Listed(good), null, true));
            }

            /// <summary>The merchant's content prefab: its goods' row with one slot to copy, two service slots, and its character.</summary>
            static GameObject MerchantContent()
            {
                GameObject prefab = Prefab("MerchantContent");
                prefab.AddComponent<RectTransform>();
                var content = prefab.AddComponent<MerchantScreenContent>();
                Wire(content, true);
                SetField(content, "character", Child<MerchantCharacterUI>(content));
                var row = Child<UnityEngine.UI.HorizontalLayoutGroup>(content);
                SetField(content, "goodsContainer", row);
                var good = Child<MerchantGoodDetailsUI>(row);
                BuyButton(good);
                for (int i = 0; i < 2; i++)
                    content.ServiceUIs.Add(BuyButton(Child<MerchantServiceUI>(content)));
                Placeholders(content);
                return prefab;
            }

            /// <summary>A good's buy button, which the player selects.</summary>
            static T BuyButton<T>(T good) where T : Component
            {
                var button = Child<BuyButton>(good, typeof(GameUISelectableButton));
                SetField(good, "buyButton", button);
                return good;
            }

            /// <summary>A part of a UI prefab: a child with the component (and those beside it), and blank placeholders for its own parts.</summary>
            static T Child<T>(Component owner, params Type[] beside) where T : Component
            {
                var go = new GameObject(typeof(T).Name);
                go.AddComponent<RectTransform>();
                go.transform.SetParent(owner.transform);
                foreach (Type type in beside)
                    Placeholders((Component)Deserialized(go.AddComponent(type)));
                T part = Deserialized(go.AddComponent<T>());
                Placeholders(part);
                return part;
            }

            /// <summary>
            /// The endless run's first draft, which the map's scene names: two boons and two banes,
            /// each a mutator's reward. A mutator for custom runs, and three covenant levels (daily
            /// challenges are counted at the first).
            /// </summary>
            static void Endless()
            {
                var reward = Asset<EndlessMutatorPairRewardData>("EndlessDraft");
                foreach (var (pool, kind) in new[] { ("positiveMutatorsPool", "Boon"), ("negativeMutatorsPool", "Bane") })
                {
                    var rewards = Data<RewardPool>(null);
                    for (int i = 0; i < 2; i++)
                    {
                        var mutator = Data<MutatorRewardData>(kind + i);
                        SetField(mutator, "_mutatorData", Mutator(kind + "Mutator" + i, kind == "Boon"
                            ? "{\"relicEffectClassName\":\"RelicEffectChangeGoldReward\",\"paramFloat\":1.5}"
                            : "{\"relicEffectClassName\":\"RelicEffectModifyTowerMaxHealth\",\"paramInt\":-5}"));
                        Add<RewardData>(rewards, "rewardDataList", mutator);
                    }
                    SetField(reward, pool, rewards);
                }
                Mutator("Riches", "{\"relicEffectClassName\":\"RelicEffectChangeGoldReward\",\"paramFloat\":2.5}");
                for (int level = 1; level <= 3; level++)
                {
                    var covenant = Data<CovenantData>("Covenant" + level);
                    SetField(covenant, "ascensionLevel", level);
                    Add<CovenantData>(s_data, "covenantDatas", covenant);
                    if (level == 1)
                        SetField(s_data.GetBalanceData(), "dailyChallengeCovenantLevel", covenant);
                }
            }

            static MutatorData Mutator(string id, string effect)
            {
                var mutator = Data<MutatorData>(id);
                Add<RelicEffectData>(mutator, "effects", Deserialized(JsonUtility.FromJson<RelicEffectData>(effect)));
                Add<MutatorData>(s_data, "mutatorDatas", mutator);
                return mutator;
            }

            /// <summary>
            /// The run's score (each battle won, and the gold at each distance), a battle's score
            /// events, the hoard's collection after a battle (which the game screen's scene names)
            /// and its loot; the titan trials' rewards at the three distances, each a relic toward
            /// the true final boss that the HUD collects; a room style that the first enemy killed
            /// unlocks, in the train cosmetics' sort order; the outpost's dialogue that the run's end rolls, at the menu's third rail.
            /// </summary>
            static void AfterTheRun(BalanceData balance)
            {
                ScoringData scoring = balance.GetScoringData();
                SetField(scoring, "scoresPerLevelCompleted", new[] { 100f, 200f, 300f });
                SetField(scoring, "scoresPerCoinsPerLevelCompleted", new[] { 0.5f, 0.5f, 0.5f });
                SetField(scoring, "maxCoinScore", 1000);
                foreach (ScoreEvent scoreEvent in Enum.GetValues(typeof(ScoreEvent)))
                    Add<ScoreEventData>(scoring, "scoreEventData", new ScoreEventData { scoreEvent = scoreEvent, isVictoryEvent = new CompletedBattleRecord { scoreEvent = scoreEvent }.WonBattle() });

                s_battleAssets[(typeof(GameScreen), "dragonsHoardCollectionRewardData")] = Asset<DragonsHoardCollectionRewardData>("HoardCollection");
                for (int i = 1; i <= 3; i++)
                {
                    var level = Data<RewardNodeData>("HoardLevel" + i);
                    Add<RewardData>(level, "rewards", Gold("HoardGold" + i, 10 * i));
                    HoardLevels.Add(level);
                }
                SetField(balance, "initialDragonsHoardCap", HoardLevels.Count);

                var unlocks = new BalanceData.TrueFinalBossUnlockInfo[3];
                for (int i = 0; i < unlocks.Length; i++)
                {
                    var trial = Listed(Data<TitanTrialRewardData>("TitanTrial" + i));
                    SetField(trial, "tfbUnlockRelicData", Data<TfbUnlockRelicData>("TitanMark" + i, "{\"nameKey\":\"Titan's Mark\"}"));
                    unlocks[i] = JsonUtility.FromJson<BalanceData.TrueFinalBossUnlockInfo>("{\"distance\":" + i + "}");
                    SetField(unlocks[i], "reward", trial);
                }
                SetField(balance, "trueFinalBossUnlockInfo", unlocks);

                var fancy = Data<RoomData>("FancyRoom");
                SetField(GetField(fancy, "unlockData"), "unlockCondition", MetagameSaveData.TrackedValue.KillEnemies);
                SetField(GetField(fancy, "unlockData"), "paramInt", 1);
                Add<RoomData>(s_data, "roomDatas", fancy);
                var styles = Asset<TrainRoomCosmeticsSortData>();
                Add<RoomData>(styles, "trainRoomCosmeticDatas", s_data.GetAllRoomData());

                var dialogue = Data<DialogueData>("Greeting");
                var slot = Data<DialogueSlotData>("DialogueSlot_TheThirdRail");
                SetField(slot, "slotType", DialogueSlotType.TheThirdRail);
                SetField(dialogue, "slot", slot);
                Add<DialoguePhrase>(dialogue, "phrases", new[] { "Back from the line, are we?", "Rest. The train leaves at dawn." }
                    .Select(line => new DialoguePhrase(line, "Conductor", new List<DialogueCommand>())));
                Add<DialogueData>(s_data, "dialogueDatas", dialogue);
                var pool = Deserialized((DialoguePool)Activator.CreateInstance(typeof(DialoguePool), true));
                SetField(GetField(pool, "trigger"), "type", DialogueTriggerType.OptionalOutpostAppearance);
                Add<DialogueData>(pool, "dialogues", dialogue);
                Add<DialoguePool>(s_data.GetDialogueCollectionData(), "dialoguePools", pool);
            }

            /// <summary>The hoard's loot levels, one for each amount up to its cap, which the hoard's screen offers (its scene names them).</summary>
            public static readonly List<RewardNodeData> HoardLevels = new List<RewardNodeData>();

            /// <summary>
            /// What the menus read: the compendium's blessings (the relics that the story's rewards
            /// give), the expert challenges' covenant icons, and one expert challenge: the sub clan
            /// led, allied with the main clan, at the second covenant level, with its own mutator.
            /// </summary>
            static void Menus(BalanceData balance)
            {
                var story = Data<RewardDataList>(null);
                story.Rewards = new List<RewardData>();
                foreach (CollectableRelicData relic in s_data.GetAllCollectableRelicData())
                {
                    var reward = Data<RelicRewardData>(relic.GetID() + "Reward");
                    SetField(reward, "_relicData", relic);
                    story.Rewards.Add(reward);
                }
                SetField(s_data, "storyRewardList", story);
                SetField(s_data, "challengeCovenantDisplayData", Asset<ChallengeCovenantDisplayData>());

                var challenge = Data<SpChallengeData>("Challenge", "{\"nameKey\":\"Ash and Iron\",\"covenantLevel\":2}");
                SetField(challenge, "mainClan", s_data.FindClassData("SubClan"));
                SetField(challenge, "alliedClan", s_data.FindClassData("MainClan"));
                SetField(challenge, "pyreHeartCharacterData", balance.GetDefaultPyre());
                Add<MutatorData>(challenge, "mutators", Mutator("ChallengeMutator", "{\"relicEffectClassName\":\"RelicEffectModifyTowerMaxHealth\",\"paramInt\":-10}"));
                Add<SpChallengeData>(s_data, "spChallengeDatas", challenge);
                Add<SpChallengeData>(balance, "spChallenges", challenge);
            }

            /// <summary>A spell that deals damage to the enemy unit that the player drops it on.</summary>
            static string Strike(string name, int damage) =>
                $"{{\"nameKey\":\"{name}\",\"cost\":1,\"cardType\":{(int)CardType.Spell},\"targetsRoom\":true,\"effects\":[{{\"effectStateName\":\"CardEffectDamage\",\"paramInt\":{damage},\"targetMode\":{(int)TargetMode.DropTargetCharacter},\"targetTeamType\":{(int)Team.Type.Heroes}}}]}}";

            static string Trigger(CharacterTriggerData.Trigger trigger, string effect) =>
                $"{{\"triggers\":[{{\"trigger\":{(int)trigger},\"effects\":[{effect}]}}]}}";

            /// <summary>A card of the game's data, from the JSON of its serialized fields; it shows the blank art of a card without art of its own.</summary>
            static CardData Card(string id, string json, ClassData clan, CollectableRarity rarity, int unlockLevel = 0)
            {
                var card = Data<CardData>(id, json);
                SetField(card, "linkedClass", clan);
                SetField(card, "rarity", rarity);
                SetField(card, "unlockLevel", unlockLevel);
                SetField(card, "fallbackData", Shared<FallbackData>());
                Add<CardData>(s_data, "cardDatas", card);
                return card;
            }

            /// <summary>A unit's card: it spawns the unit on the floor that the player drops it on.</summary>
            static CardData UnitCard(string id, string name, CharacterData unit, ClassData clan, CollectableRarity rarity, int cost)
            {
                CardData card = Card(id, $"{{\"nameKey\":\"{name}\",\"cost\":{cost},\"cardType\":{(int)CardType.Monster},\"targetsRoom\":true}}", clan, rarity);
                Add<CardEffectData>(card, "effects", new CardEffectData("CardEffectSpawnMonster", unit, Team.Type.Monsters));
                return card;
            }

            /// <summary>A unit's data: its stats, and its other serialized fields as JSON; it shows the blank art of a unit without art of its own.</summary>
            static CharacterData Unit(string id, int health, int attack, int size = 1, string json = "{}", string name = null)
            {
                var unit = Data<CharacterData>(id, json);
                JsonUtility.FromJsonOverwrite($"{{\"nameKey\":\"{name ?? id}\",\"health\":{health},\"attackDamage\":{attack},\"size\":{size}}}", unit);
                SetField(unit, "fallbackData", Shared<FallbackData>());
                return unit;
            }

            static CardUpgradeData Upgrade(string id, string json)
            {
                var upgrade = Data<CardUpgradeData>(id, json);
                Add<CardUpgradeData>(s_data, "cardUpgradeDatas", upgrade);
                return upgrade;
            }

            /// <summary>A relic with effects given as the JSON of their serialized fields.</summary>
            static CollectableRelicData Relic(string id, string name, params string[] effects)
            {
                var relic = Data<CollectableRelicData>(id, "{\"nameKey\":\"" + name + "\",\"rarity\":" + (int)CollectableRarity.Common + "}");
                foreach (string effect in effects)
                    Add<RelicEffectData>(relic, "effects", Deserialized(JsonUtility.FromJson<RelicEffectData>(effect)));
                Add<CollectableRelicData>(s_data, "collectableRelicDatas", relic);
                return relic;
            }

            static GoldRewardData Gold(string id, int amount)
            {
                var gold = Data<GoldRewardData>(id);
                SetField(gold, "_amount", amount);
                return Listed(gold);
            }

            /// <summary>A reward, on the game data's list of rewards that saves refer to by id.</summary>
            static T Listed<T>(T reward) where T : GrantableRewardData
            {
                Add<GrantableRewardData>(s_data, "rewardDatas", reward);
                return reward;
            }

            /// <summary>An asset of the game's data (not one that the scene names), with its id and its other serialized fields as JSON.</summary>
            static T Data<T>(string id, string json = null) where T : ScriptableObject
            {
                T data = Deserialized(ScriptableObject.CreateInstance<T>());
                if (json != null)
                    JsonUtility.FromJsonOverwrite(json, data);
                if (id != null)
                {
                    SetField(data, "id", id);
                    data.name = id;
                }
                return data;
            }

            /// <summary>An asset that a scene names, with its id.</summary>
            static T Asset<T>(string id = null) where T : ScriptableObject
            {
                T asset = Boot.Asset<T>(id);
                if (id != null)
                    asset.name = id;
                return asset;
            }

            /// <summary>Items added to a list of the owner's serialized fields.</summary>
            static void Add<T>(object owner, string field, params T[] items) => Add(owner, field, (IEnumerable<T>)items);

            static void Add<T>(object owner, string field, IEnumerable<T> items)
            {
                var list = (ICollection<T>)GetField(owner, field);
                foreach (T item in items)
                    list.Add(item);
            }
        }
    }
}
