using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Start;
using UnityEngine;

namespace Program.Tests
{
    /// <summary>
    /// The battle scene for the combat tests: the boot scene, a fresh run save, then the game
    /// scene's combat objects (the hand, the room UI, the train with its rooms, a unit prefab) as
    /// the scene and the loaded assets hand them over, with the plainest data.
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

        static GameObject s_prefabs;

        public static void Start(params StatusEffectData[] statusEffects)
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

            // The balance data's parts that a battle reads, in their plainest form.
            BalanceData balance = AllGameManagers.Instance.GetAllGameData().GetBalanceData();
            foreach (FieldInfo field in typeof(BalanceData).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (typeof(ScriptableObject).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract && field.GetValue(balance) == null)
                    field.SetValue(balance, Data(field.FieldType));
            SubtypeManager.Initialize(AllGameManagers.Instance.GetAllGameData());
            var statusEffectsData = Data<StatusEffectsData>("{}");
            Boot.SetField(statusEffectsData, "statusEffectData", new List<StatusEffectData>(statusEffects));
            Boot.SetField(AllGameManagers.Instance.GetStatusEffectManager(), "statusEffectsData", statusEffectsData);
            // The look of the statuses' and triggers' icons: one plain background for each kind.
            var display = Data<StatusEffectsDisplayData>("{}");
            var statusBackgrounds = (StatusEffectsDisplayData.StatusEffectBgDict)Boot.GetField(display, "statusEffectBackgroundData");
            foreach (StatusEffectData.DisplayCategory category in System.Enum.GetValues(typeof(StatusEffectData.DisplayCategory)))
                statusBackgrounds[category] = new StatusEffectsDisplayData.IconBgData();
            var triggerBackgrounds = (StatusEffectsDisplayData.TriggerBgDict)Boot.GetField(display, "triggerBackgroundData");
            foreach (CharacterTriggerData.DisplayCategory category in System.Enum.GetValues(typeof(CharacterTriggerData.DisplayCategory)))
                triggerBackgrounds[category] = new StatusEffectsDisplayData.IconBgData();
            Boot.SetField(AllGameManagers.Instance.GetStatusEffectManager(), "displayData", display);
            Boot.SetField(AllGameManagers.Instance.GetPreferencesManager(), "colorDisplayData", Data<ColorDisplayData>("{}"));

            ((List<SoundManager.BattleMusicTrack>)Boot.GetField(AllGameManagers.Instance.GetSoundManager(), "battleMusicTracks")).Add(new SoundManager.BattleMusicTrack());

            // A player past the tutorial battle and its tips starts a run, in battle; the game
            // scene comes in.
            Save.GetMetagameSave().SetHasSeenFtueScenario();
            foreach (OneTimeMessage message in System.Enum.GetValues(typeof(OneTimeMessage)))
                Save.MarkOneTimeMessageComplete(message);
            Save.ResetSave(RunType.Class);
            Save.SetActiveSavePyreCharacter("DefaultPyre", "");
            JsonUtility.FromJsonOverwrite("{\"health\":80,\"size\":1}", Save.GetActiveSavePyreCharacterData());
            var clans = new StartingConditions();
            clans.SetMainClass(Clan("MainClan").GetID(), 0);
            clans.SetSubClass(Clan("SubClan").GetID(), 0);
            Save.LoadClassesFromStartingConditions(clans);
            Save.SetGameSequence(SaveData.GameSequence.InBattle);
            s_prefabs = new GameObject("Prefabs");
            s_prefabs.SetActive(false);

            var camera = AllGameManagers.Instance.GetGameCamera();
            Boot.Placeholders(camera);
            ((GameObject)Boot.GetField(camera, "_cameraGameObject")).AddComponent<Camera>();
            RoomUI roomUI = New<RoomUI>(null, ui =>
            {
                Boot.SetField(ui, "trainRoomAttachmentDisplays", new List<TrainRoomAttachmentDisplay> { New<TrainRoomAttachmentDisplay>(ui.transform) });
                // Its panels are canvases.
                foreach (RoomUIDisplayBase panel in ui.GetComponentsInChildren<RoomUIDisplayBase>(true))
                    panel.gameObject.AddComponent<Canvas>();
                BlankPrefabs(ui);
            });
            // The room UI and the scene's other parts that the managers name.
            foreach (Component manager in new Component[] { Combat, Heroes, Monsters, Rooms, Boot.Get<ScenarioManager>() })
            {
                SetFieldIfAny(manager, "roomUI", roomUI);
                foreach (FieldInfo field in manager.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                    if (field.IsDefined(typeof(SerializeField)) && typeof(MonoBehaviour).IsAssignableFrom(field.FieldType) && !typeof(IProvider).IsAssignableFrom(field.FieldType)
                        && !field.FieldType.IsAbstract && !field.Name.Contains("Prefab") && field.GetValue(manager) as Object == null)
                        field.SetValue(manager, New(field.FieldType, null));
            }
            // As the game screen hands them over when it comes in.
            Heroes.SetVFXManager(AllGameManagers.Instance.GetGameVfxManager());
            Heroes.SetSoundManager(AllGameManagers.Instance.GetSoundManager());
            Monsters.SetVFXManager(AllGameManagers.Instance.GetGameVfxManager());
            Monsters.SetSoundManager(AllGameManagers.Instance.GetSoundManager());
            Boot.Placeholders(Boot.Get<HandUI>());
            Boot.Get<HandUI>().gameObject.SetActive(true);

            // The unit prefab.
            GameObject unit = Prefab("Character");
            CharacterUI characterUI = New<CharacterUI>(unit.transform, ui =>
            {
                // The unit's panels are canvases.
                foreach (string panel in new[] { "primaryAbilityDisplay", "healthBarUI", "statusEffectIconContainer" })
                    ((Component)Boot.GetField(ui, panel)).gameObject.AddComponent<Canvas>();
                // Its art: a blank sprite on a mesh.
                ((SpriteRenderer)Boot.GetField(ui, "spriteRenderer")).sprite = Sprite.Create(new Texture2D(100, 100), new Rect(0f, 0f, 100f, 100f), new Vector2(0.5f, 0f));
                var mesh = new GameObject("Mesh");
                mesh.transform.SetParent(ui.transform);
                mesh.AddComponent<MeshFilter>().mesh = new Mesh();
                mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
                mesh.AddComponent<LansaLix.CharacterUIMesh>();
            });
            Boot.SetField(unit.AddComponent<CharacterState>(), "charUI", characterUI);
            PointPartsAtTheirOwner(unit);
            Boot.SetField(Heroes, "defaultCharacterPrefab", unit);
            Boot.SetField(Monsters, "defaultCharacterPrefab", unit);

            // The train and its rooms, their prefabs loaded.
            Boot.SetField(Rooms, "spawnPointUIPrefab", New<SpawnPointUI>(Prefab("SpawnPointUI").transform));
            Boot.SetField(Rooms, "trainRoomAttachmentPointUIPrefab", New<SpawnPointUI>(Prefab("AttachmentPointUI").transform));
            foreach (string preview in new[] { "placementPreviewUnselectedPrefab", "placementPreviewSelectedPrefab", "trainRoomAttachmentPlacementPreviewUnselectedPrefab", "trainRoomAttachmentPlacementPreviewSelectedPrefab" })
                Boot.SetField(Rooms, preview, Prefab(preview));
            GameObject train = Prefab("Train");
            Part(train.AddComponent<LansaLix.Ediface>());
            for (int i = 0; i < RoomManager.NumRooms; i++)
            {
                New<LansaLix.RoomAnchor>(train.transform).transform.position = new Vector3(0f, i * 10f, 0f);
                // The doors by which units enter and leave each floor.
                foreach (string doors in new[] { "_enterDoorAnchors", "_exitDoorAnchors" })
                    ((List<LansaLix.DoorAnchor>)Boot.GetField(train.GetComponent<LansaLix.Ediface>(), doors)).Add(New<LansaLix.DoorAnchor>(train.transform));
            }
            Loaded(Save.GetDefaultTrainData(), train);
            Boot.SetField(Save.GetDefaultTrainData(), "pyreRoom", Loaded(Data<RoomData>("{\"isPyreRoom\":true}"), RoomPrefab<PyreRoomState>("PyreRoom")));
            Loaded(Save.GetDefaultRoomData(), RoomPrefab<RoomState>("Room"));
            // The rooms' effects for a boss of each affinity.
            var bossRoomVfx = Data<BossRoomVfxData>("{}");
            foreach (TitanAffinity affinity in System.Enum.GetValues(typeof(TitanAffinity)))
            {
                var affinityVfx = new BossRoomAffinityVfxData();
                Boot.Deserialize(affinityVfx);
                Boot.SetField(affinityVfx, "affinity", affinity);
                ((List<BossRoomAffinityVfxData>)Boot.GetField(bossRoomVfx, "affinityVfxDatas")).Add(affinityVfx);
            }
            Boot.SetField(Save, "bossRoomVfxData", bossRoomVfx);

            Assert(EngineHost.RunUntil(() => AllGameManagers.Instance.AreMainSceneOnlyManagersInitialized(), 60), "managers");
            Exceptions.Clear();
        }

        /// <summary>
        /// The faults of the battle's own code (the game logs those that its coroutines catch),
        /// leaving out those of the hand and card UI and the look-up of the map node of a run that
        /// has no map.
        /// </summary>
        public static List<string> Faults => Exceptions.FindAll(e => !e.Contains("CardUI.") && !e.Contains("HandUI.") && !e.Contains("GetNodeAtDistance"));

        /// <summary>
        /// The battle of these waves, as the game screen starts it, run to the deployment turn's
        /// point where the player has control.
        /// </summary>
        public static void StartBattle(params CharacterData[][] waves) => StartBattle(Scenario(waves));

        public static void StartBattle(ScenarioData scenario)
        {
            Run(AllGameManagers.Instance.GetScenarioManager().StartNewScenario(scenario));
            Assert(EngineHost.RunUntil(() => Combat.ShouldShowEndTurnButton(), 3000), "the player never got control: " + string.Join("\n", Faults));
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

        static ClassData Clan(string id)
        {
            var clan = Data<ClassData>("{\"id\":\"" + id + "\"}");
            // Its champion's card, the one card that every run's deck holds.
            var champion = Data<ChampionData>("{}");
            champion.championCardData = Data<CardData>("{\"id\":\"" + id + "Champion\"}");
            ((List<ChampionData>)Boot.GetField(clan, "champions")).Add(champion);
            ((List<ClassData>)Boot.GetField(AllGameManagers.Instance.GetAllGameData(), "classDatas")).Add(clan);
            return clan;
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
            return data;
        }

        /// <summary>The data's prefab, as the asset loading leaves it once loaded.</summary>
        static T Loaded<T>(T data, GameObject prefab) where T : ScriptableObject
        {
            ((UnityEngine.AddressableAssets.AssetReference)Boot.GetField(data, "prefabRef")).SetAsset(prefab);
            return data;
        }

        static GameObject RoomPrefab<T>(string name) where T : RoomState
        {
            GameObject room = Prefab(name);
            T state = Part(room.AddComponent<T>());
            // Where an outer train boss stands in each of its phases, and how the camera shows it.
            var anchors = new List<LansaLix.BossAnchor>();
            foreach (BossState.AttackPhase phase in System.Enum.GetValues(typeof(BossState.AttackPhase)))
                anchors.Add(New<LansaLix.BossAnchor>(room.transform, anchor => Boot.SetField(anchor, "_attackPhase", phase)));
            Boot.SetField(state, "_bossAnchors", anchors.ToArray());
            foreach (SpawnPatternData.BossType boss in System.Enum.GetValues(typeof(SpawnPatternData.BossType)))
                ((List<RoomState.BossCameraInfo>)Boot.GetField(state, "_bossCameraInfo")).Add(new RoomState.BossCameraInfo { bossType = boss });
            return room;
        }

        static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_prefabs.transform);
            return go;
        }

        /// <summary>
        /// A component on its own object, as a scene or prefab holds it: its serialized values and
        /// its parts set before it wakes (under a prefab it stays asleep).
        /// </summary>
        static T New<T>(Transform parent, System.Action<T> setUp = null) where T : Component => (T)New(typeof(T), parent, c => setUp?.Invoke((T)c));

        static Component New(System.Type type, Transform parent, System.Action<Component> setUp = null)
        {
            var go = new GameObject(type.Name);
            go.SetActive(false);
            go.transform.SetParent(parent);
            Component component = Part(go.AddComponent(type));
            setUp?.Invoke(component);
            go.SetActive(true);
            return component;
        }

        static T Part<T>(T component) where T : Component
        {
            Boot.Wire(component);
            Boot.Placeholders(component);
            return component;
        }

        /// <summary>
        /// A prefab's parts refer to the prefab's own unit and its UI, where the placeholders made
        /// blank ones.
        /// </summary>
        static void PointPartsAtTheirOwner(GameObject prefab)
        {
            var owners = new Component[] { prefab.GetComponent<CharacterState>(), prefab.GetComponentInChildren<CharacterUI>(true) };
            foreach (Component part in prefab.GetComponentsInChildren<Component>(true))
                for (System.Type t = part.GetType(); t != null && t.Assembly == owners[0].GetType().Assembly; t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                        foreach (Component owner in owners)
                            if (field.FieldType == owner.GetType() && field.GetValue(part) is Component blank && blank != owner)
                            {
                                Object.DestroyImmediate(blank.gameObject);
                                field.SetValue(part, owner);
                            }
        }

        /// <summary>The prefabs that the parts under this object name, as blank ones.</summary>
        static void BlankPrefabs(Component root)
        {
            foreach (Component part in root.GetComponentsInChildren<Component>(true))
                for (System.Type t = part.GetType(); t != null && t.Assembly == typeof(CharacterState).Assembly; t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        System.Type type = field.FieldType;
                        if (!field.IsDefined(typeof(SerializeField)) || field.Name.IndexOf("prefab", System.StringComparison.OrdinalIgnoreCase) < 0
                            || field.GetValue(part) as Object != null || type != typeof(GameObject) && (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract))
                            continue;
                        GameObject prefab = Prefab(field.Name);
                        field.SetValue(part, type == typeof(GameObject) ? prefab : (object)Part(prefab.AddComponent(type)));
                    }
        }

        static void SetFieldIfAny(object target, string name, object value)
        {
            FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            field?.SetValue(target, value);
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
