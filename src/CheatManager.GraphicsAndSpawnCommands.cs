/*
 * Console cheat commands that toggle graphics settings and scene objects, spawn units, give random
 * cards and artifacts, change unit statuses, room cosmetics and dialogue completion, and read or
 * write tracked metagame values. Each of the six setting toggles reads one flag from the stored
 * GraphicsQuality and passes the opposite word to Command_GraphicsQuality. That method parses
 * on/off, takes the current settings, changes one field or applies a preset, and assigns the
 * result back to the preferences. Scene toggles keep the GameObjects they find in static fields of
 * the partial class, so later calls flip the same objects even while they are inactive. Commands
 * that start asynchronous work set IsBusy and clear it in a completion callback, or at once when
 * the call reports a failure.
 */
using DG.Tweening;
using I2.Loc;
using LansaLix;
using LansaLix.Logging;
using LansaLix.Loading;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.PostProcessing;

public static partial class CheatManager
{
    #region Graphics
    [CheatCommand("AmbientOcclusion", "Toggle Ambient Occlusion", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleAmbientOcclusion()
    {
        var preferencesManager = saveManager.GetPreferencesManager();
        // The toggle is decided here from the stored flag and sent as "on" or "off", so it goes
        // through the same validation, save and log as the graphics command.
        Command_GraphicsQuality("ambientOcclusion", preferencesManager.GraphicsQuality.ambientOcclusion ? "off" : "on");
    }

    [CheatCommand("MotionBlur", "Toggle Motion Blur", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleMotionBlur()
    {
        var preferencesManager = saveManager.GetPreferencesManager();
        // The setting name must match one of the branches in Command_GraphicsQuality (case is
        // ignored), or the toggle ends in an unknown-setting error.
        Command_GraphicsQuality("motionBlur", preferencesManager.GraphicsQuality.motionBlur ? "off" : "on");
    }

    [CheatCommand("Bloom", "Toggle Bloom", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleBloom()
    {
        var preferencesManager = saveManager.GetPreferencesManager();
        // Same toggle pattern: the current bloom flag decides which word is sent.
        Command_GraphicsQuality("bloom", preferencesManager.GraphicsQuality.bloom ? "off" : "on");
    }

    [CheatCommand("FastBloom", "Toggle Fast Bloom", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleFastBloom()
    {
        var preferencesManager = saveManager.GetPreferencesManager();
        // Fast bloom is a separate field from bloom, so this toggle leaves bloom as it is.
        Command_GraphicsQuality("fastBloom", preferencesManager.GraphicsQuality.fastBloom ? "off" : "on");
    }

    [CheatCommand("LightsCastShadows", "Toggle Lights Cast Shadows", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleLightsCastShadows()
    {
        var preferencesManager = saveManager.GetPreferencesManager();
        // The property LightsCastShadows is read here, while the command argument uses the
        // lower-case setting name.
        Command_GraphicsQuality("lightsCastShadows", preferencesManager.GraphicsQuality.LightsCastShadows ? "off" : "on");
    }

    [CheatCommand("IceRefraction", "Toggle Ice Refraction", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleIceRefraction()
    {
        var preferencesManager = saveManager.GetPreferencesManager();
        // Same toggle pattern, reading the IceRefraction property.
        Command_GraphicsQuality("iceRefraction", preferencesManager.GraphicsQuality.IceRefraction ? "off" : "on");
    }

    [CheatCommand("ToggleTrainChasis", "Toggle Train Chasis", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleTrainChasis()
    {
        // The object cast skips Unity's null override, so Find runs only while the field holds no
        // reference at all.
        if ((object)chasisGameObject == null)
        {
            // GameObject.Find returns only active objects, so the reference is kept in the static
            // field. Once this command hides the object, a new Find would return null and the
            // object could not be shown again.
            chasisGameObject = GameObject.Find("Chasis_Base");
        }

        // Unity's overloaded != also treats a destroyed object as null, so a missing or destroyed
        // part is left alone.
        if (chasisGameObject != null)
        {
            // Flips the current state, so two calls bring the part back to how it started.
            chasisGameObject.SetActive(!chasisGameObject.activeSelf);
        }

        // Each of the three train parts is looked up and flipped on its own. A part that is absent
        // from the scene is skipped without affecting the others.
        if ((object)frameGameObject == null)
        {
            frameGameObject = GameObject.Find("Frame_SkullCrusher");
        }

        if (frameGameObject != null)
        {
            frameGameObject.SetActive(!frameGameObject.activeSelf);
        }

        if ((object)boneshakerGameObject == null)
        {
            // Same cached lookup, for the third train part.
            boneshakerGameObject = GameObject.Find("Boneshaker");
        }

        if (boneshakerGameObject != null)
        {
            boneshakerGameObject.SetActive(!boneshakerGameObject.activeSelf);
        }
    }

    [CheatCommand("ToggleTrainChasisParticles", "Toggle Train Chasis Particles", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleTrainChasisParticles()
    {
        if ((object)chasisParticlesGameObject == null)
        {
            // Cached like the chassis parts, so the effect can be re-enabled after this command
            // has deactivated it.
            chasisParticlesGameObject = GameObject.Find("FX_PlayerTrainFIRE_PS");
        }

        if (chasisParticlesGameObject != null)
        {
            chasisParticlesGameObject.SetActive(!chasisParticlesGameObject.activeSelf);
        }
    }

    [CheatCommand("ToggleBackground", "Toggle Background", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleBackground()
    {
        if ((object)backgroundGameObject == null)
        {
            // The background manager object is cached in the same way, because Find would not
            // return it while it is inactive.
            backgroundGameObject = GameObject.Find("BackgroundManager");
        }

        if (backgroundGameObject != null)
        {
            backgroundGameObject.SetActive(!backgroundGameObject.activeSelf);
        }
    }

    [CheatCommand("ToggleTrainRoomBackground", "Toggle Train Room Background", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleTrainRoomBackground()
    {
        // The list is built on the first call, and again once its objects have been destroyed by a
        // scene reload, while the rooms are still active, because FindObjectsOfType skips inactive
        // objects. Objects created later are not added.
        if (trainRoomBackgroundGameObjects == null || trainRoomBackgroundGameObjects.Exists(go => go == null))
        {
            // A new list replaces the old one. FindObjectsOfType returns every active GameObject,
            // and the name check below filters them.
            trainRoomBackgroundGameObjects = new List<GameObject>();
            foreach (var gameObject in GameObject.FindObjectsOfType(typeof(GameObject)))
            {
                // Exact, case-sensitive name matches. Several objects with the same name are all
                // added.
                if (gameObject.name == "SkullCrusher_Room_Battle" ||
                    gameObject.name == "SkullCrusher_Room_Heart" ||
                    gameObject.name == "Laboratory_Room_Battle" ||
                    gameObject.name == "Room_Boneshaker_Battle")
                {
                    // FindObjectsOfType(typeof(GameObject)) returns UnityEngine.Object values,
                    // hence the cast.
                    trainRoomBackgroundGameObjects.Add((GameObject)gameObject);
                }
            }
        }

        // Each room flips on its own, so rooms that start in different states end in the opposite
        // mixed states.
        foreach (GameObject gameObject in trainRoomBackgroundGameObjects)
        {
            gameObject.SetActive(!gameObject.activeSelf);
        }
    }

    [CheatCommand("ToggleTrainRoomParticles", "Toggle Train Room Particles", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ToggleTrainRoomParticles()
    {
        // Built like the room background list, so that the deactivated effects can be found
        // again.
        if (trainRoomParticlesGameObjects == null || trainRoomParticlesGameObjects.Exists(go => go == null))
        {
            // Same rebuild as the room background list, with the room effect names instead.
            trainRoomParticlesGameObjects = new List<GameObject>();
            foreach (var gameObject in GameObject.FindObjectsOfType(typeof(GameObject)))
            {
                if (gameObject.name == "SkullcrusherRoomFX" ||
                    gameObject.name == "SkullCrusherPyreRoomFX" ||
                    gameObject.name == "RoomCorruptionFX")
                {
                    trainRoomParticlesGameObjects.Add((GameObject)gameObject);
                }
            }
        }

        // Flips every cached effect object, whether or not it is still under an active parent.
        foreach (GameObject gameObject in trainRoomParticlesGameObjects)
        {
            gameObject.SetActive(!gameObject.activeSelf);
        }
    }

    [CheatCommand("Graphics", "Turn on/off the individual settings that are all turned on when Graphics Quality is High. " +
        "Usage is <b>graphics {setting} {on/off}</b>" +
        "  Where <b>setting</b> is:\n" +
        "  all\n" +
        "  msaa\n" +
        "  ambientOcclusion\n" +
        "  motionBlur\n" +
        "  bloom\n" +
        "  fastBloom\n" +
        "  lightsCastShadows\n" +
        "  iceRefraction", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_GraphicsQuality(string qualitySetting, string onOffText)
    {
        var preferencesManager = saveManager.GetPreferencesManager();
        
        // With no preferences manager, the command stops before any argument is checked.
        if (preferencesManager == null)
        {
            LogError("preferencesManager is null");
            return;
        }

        // Only "on" or "off" are accepted, in any case. Any other word logs an error before a
        // setting changes.
        bool isOn = false;
        if (onOffText.Equals("on", StringComparison.InvariantCultureIgnoreCase))
        {
            isOn = true;
        }
        else if (!onOffText.Equals("off", StringComparison.InvariantCultureIgnoreCase))
        {
            LogError($"Last param ({onOffText}) must be either <b>On</b> or <b>Off</b>");
            return;
        }

        // Starts from the stored settings, so only the named field changes. For example, "graphics
        // bloom off" with msaa and bloom both on leaves msaa on.
        GraphicsSettingsManager.GraphicsQuality newSettings = preferencesManager.GraphicsQuality;
        if (qualitySetting.Equals("all", StringComparison.InvariantCultureIgnoreCase))
        {
            // "all" replaces every field with the high or low preset instead of setting the flags
            // one by one.
            newSettings = isOn ?
                GraphicsSettingsManager.GraphicsQuality.CreateHighQuality() :
                GraphicsSettingsManager.GraphicsQuality.CreateLowQuality();
        }
        else if (qualitySetting.Equals("msaa", StringComparison.InvariantCultureIgnoreCase))
        {
            newSettings.msaa = isOn;
        }
        else if (qualitySetting.Equals("ambientOcclusion", StringComparison.InvariantCultureIgnoreCase))
        {
            newSettings.ambientOcclusion = isOn;
        }
        else if (qualitySetting.Equals("motionBlur", StringComparison.InvariantCultureIgnoreCase))
        {
            newSettings.motionBlur = isOn;
        }
        else if (qualitySetting.Equals("bloom", StringComparison.InvariantCultureIgnoreCase))
        {
            newSettings.bloom = isOn;
        }
        else if (qualitySetting.Equals("fastBloom", StringComparison.InvariantCultureIgnoreCase))
        {
            newSettings.fastBloom = isOn;
        }
        else if (qualitySetting.Equals("lightsCastShadows", StringComparison.InvariantCultureIgnoreCase))
        {
            newSettings.LightsCastShadows = isOn;
        }
        else if (qualitySetting.Equals("iceRefraction", StringComparison.InvariantCultureIgnoreCase))
        {
            newSettings.IceRefraction = isOn;
        }
        else
        {
            // An unknown name returns before the assignment below, so the stored settings stay as
            // they were.
            LogError($"Unkown setting ({qualitySetting})");
            ForceManual(nameof(Command_GraphicsQuality));
            return;
        }

        // This is the only write to the preferences in this method, and every error path above
        // returns before it.
        preferencesManager.GraphicsQuality = newSettings;

        // The log lists every flag that is on after the change, not just the changed one. For
        // example, turning bloom on with msaa already on logs "msaa,bloom".
        List<string> enabledSettings = new List<string>();
        if (newSettings.msaa)
        {
            enabledSettings.Add("msaa");
        }
        if (newSettings.ambientOcclusion)
        {
            enabledSettings.Add("ambientOcclusion");
        }
        if (newSettings.motionBlur)
        {
            enabledSettings.Add("motionBlur");
        }
        if (newSettings.bloom)
        {
            enabledSettings.Add("bloom");
        }
        if (newSettings.fastBloom)
        {
            enabledSettings.Add("fastBloom");
        }
        if (newSettings.LightsCastShadows)
        {
            enabledSettings.Add("lightsCastShadows");
        }
        if (newSettings.IceRefraction)
        {
            enabledSettings.Add("iceRefraction");
        }

        // An empty list prints "none" instead of a blank.
        string enabledDesc = enabledSettings.Count == 0 ? "none" : String.Join(",", enabledSettings);

        LogSuccess($"Graphics settings on: {enabledDesc}");
    }
    #endregion //Graphics

    [CheatCommand("SpawnSpamFriendlies", "Spawn a friendly unit on each floor.")]
    public static void Command_SpawnSpamFriendlies()
    {
        // Runs as a coroutine on the save manager, so this returns before any unit appears.
        saveManager.StartCoroutine(AddSpamUnitsToFriendlyTeam());
    }

    [CheatCommand("SpawnSpamEnemies", "Spawn an enemy unit on each floor.")]
    public static void Command_SpawnSpamEnemies()
    {
        // Same as the friendly spawn, using the enemy-team coroutine.
        saveManager.StartCoroutine(AddSpamUnitsToEnemyTeam());
    }

    [CheatCommand("GetRandomArtifact", "Give a random artifact, avoiding dupes.")]
    public static void Command_GiveRandomArtifact()
    {
        IReadOnlyList<CollectableRelicData> allArtifacts = allGameData.GetAllCollectableRelicData();
        // The draw pile stays in a static field once built. It starts with only the artifacts the
        // save does not hold, and each call removes one, so repeats are avoided until it runs out.
        if (randomArtifactsDrawPile == null)
        {
            randomArtifactsDrawPile = new List<CollectableRelicData>(allArtifacts.Count);
            foreach (var artifact in allArtifacts)
            {
                if (!saveManager.GetHasRelic(artifact))
                {
                    randomArtifactsDrawPile.Add(artifact);
                }
            }
        }

        // Reset on empty.
        if (randomArtifactsDrawPile.Count == 0)
        {
            // Once drained, the pile is refilled with every artifact, owned ones included. For
            // example, with three unowned artifacts, the fourth call draws from the full list.
            randomArtifactsDrawPile.AddRange(allArtifacts);
        }

        CollectableRelicData randomArtifact;
        // Draws and removes one element using the RngId.NonDeterministic stream.
        if (!randomArtifactsDrawPile.TryPopRandomElement(RngId.NonDeterministic, out randomArtifact))
        {
            randomArtifact = null;
        }
        
        // The drawn artifact is added straight to the save; the name is logged afterwards.
        saveManager.AddRelic(randomArtifact);

        LogSuccess($"Adding <b>{randomArtifact.Cheat_GetNameEnglish()}</b> to inventory.");
    }

    [CheatCommand("GetRandomCard", "Give a random card, avoiding dupes.")]
    public static void Command_GiveRandomCard()
    {
        IReadOnlyList<CardData> allCards = allGameData.GetAllCardData();
        // Built the same way as the artifact pile, but ownership is checked by card ID.
        if (randomCardDrawPile == null)
        {
            randomCardDrawPile = new List<CardData>(allCards.Count);
            foreach (var card in allCards)
            {
                if (!saveManager.HasCardById(card.GetID()))
                {
                    randomCardDrawPile.Add(card);
                }
            }
        }

        // Reset on empty.
        if (randomCardDrawPile.Count == 0)
        {
            // Refilled with all cards once every unowned card has been drawn.
            randomCardDrawPile.AddRange(allCards);
        }

        CardData randomCard;
        if (!randomCardDrawPile.TryPopRandomElement(RngId.NonDeterministic, out randomCard))
        {
            randomCard = null;
        }

        // The card is added through a coroutine, so it reaches the hand after this method returns,
        // and no success message is logged here.
        saveManager.StartCoroutine(AddCardToHand(randomCard));
    }

    [CheatCommand(
        "Unit",
        "Spawn a unit. Usage is <b>unit {unit} {team} {room}</b> where:\n" +
        "  <b>unit</b> is the <b>GUID</b> or <b>Asset Name</b> of the <b>CharacterData</b>\n" +
        "  <b>team</b> is <b>player</b> for monsters and <b>enemy</b> for heroes\n" +
        "  <b>room</b> is the integer index of the room, starting from 0 for the bottom room. Optional, defaults to current room")]
    public static void Command_SpawnUnit(string unit, string team, string room = "")
    {
        bool isForceManuel = false;
        // Spawning is refused outside battle, before any argument is parsed.
        if (!saveManager.IsInBattle())
        {
            LogError($"Cannot spawn units when not in battle");
            return;
        }

        // -1 means no room was given. It is passed on to the spawn calls and shown as "Default" in
        // the log.
        int roomIndex = -1;
        if (!string.IsNullOrEmpty(room))
        {
            // Convert.ToInt32 throws on text that is not a number; only negative numbers get the
            // message below.
            roomIndex = Convert.ToInt32(room);
            if (roomIndex < 0)
            {
                LogError($"Room index ({room}) cannot be negative.");
                return;
            }
        }

        // Four team words are accepted, all case-sensitive: monster or player choose the monster
        // spawn, and hero or enemy choose the hero spawn.
        if (!isForceManuel && team != "monster" && team != "player" && team != "hero" && team != "enemy")
        {
            LogError($"Team ({team}) must be either <b>player</b> or <b>enemy</b>");
            return;
        }

        // Lower-cased once, so every comparison below ignores case.
        unit = unit.ToLowerInvariant();
        IReadOnlyList<CharacterData> characters = allGameData.GetAllCharacterData();
        CharacterData characterData = null;
        // First pass: an exact match on ID or asset key, archived characters included. The first
        // hit wins.
        foreach (var character in characters)
        {
            if (character.GetID().ToLowerInvariant() == unit ||
                character.GetAssetKey().ToLowerInvariant() == unit)
            {
                characterData = character;
                break;
            }
        }

        if (characterData == null)
        {
            // Second pass, on English names, which runs only when no ID or asset key matched.
            var matches = new List<CharacterData>();
            foreach (var character in characters)
            {
                if (character.IsArchived)
                {
                    continue; // Skip archived.
                }
                else if (character.Cheat_GetNameEnglish().ToLowerInvariant().Equals(unit))
                {
                    // An exact name match throws away the partial matches found so far and ends
                    // the search.
                    matches.Clear();
                    matches.Add(character);
                    break;
                }
                else if (character.Cheat_GetNameEnglish().ToLowerInvariant().Contains(unit))
                {
                    matches.Add(character);
                }
            }

            // A single match is used directly, whether it came from an exact name or from one
            // partial match.
            if (matches.Count == 1)
            {
                characterData = matches[0];
            }
            else if (matches.Count > 1)
            {
                // Two to four matches are listed by name so the query can be narrowed, and five or
                // more only ask for a narrower search. In both cases nothing spawns.
                if (matches.Count < 5)
                {
                    string matchesDesc = $"Found many units with a match on {unit} - ";
                    for (int i = 0; i < matches.Count; i += 1)
                    {
                        matchesDesc += matches[i].Cheat_GetNameEnglish();
                        if (i < (matches.Count - 1))
                        {
                            matchesDesc += ", ";
                        }
                    }
                    LogError(matchesDesc);
                }
                else
                {
                    LogError($"Found many units with a match on {unit}. Narrow your search.");
                }

                return;
            }
        }

        // Reached with no result when the query matched no ID, asset key or unarchived name.
        if (characterData == null)
        {
            LogError($"Unit query ({unit}) yieleded no results.");
            return;
        }

        if (team == "monster" || team == "player")
        {
            // IsBusy stays true until the save manager runs the callback, so the spawn counts as
            // in progress until then.
            IsBusy = true;
            saveManager.Cheat_SpawnMonster(characterData, roomIndex, () => { IsBusy = false; });
        }
        else if (team == "hero" || team == "enemy")
        {
            IsBusy = true;
            saveManager.Cheat_SpawnHero(characterData, roomIndex, () => { IsBusy = false; });
        }

        // Logged right after the request, before the spawn callback has run.
        LogSuccess($"Spawning <b>{characterData.Cheat_GetNameEnglish()}</b> in Room {(roomIndex == -1 ? "Default" : roomIndex.ToString())} for {team} team");
    }

    [CheatCommand(
        "SetStatus",
        "Set a status effect stack for the unit of the given ID. See IDs by using the command <b>unitinfo</b>.\n" +
        "Usage is <b>setstatus {id} {status} {stack}</b> where:\n" +
        "  <b>status</b> is the shorthand string constant representation of a status effect, e.g. <i>multistrike</i>, <i>poison</i>\n" +
        "    Status IDs cannot use spaces in this command, so use hyphens to represent spaces, e.g. <i>damage-shield</i> for <i>damage shield</i>\n" +
        "  <b>stack</b> is an optional integer amount of stacks to add. If negative, will remove stacks. If unset, will default to 1.")]
    private static void Command_UnitSetStatus(string unitId, string statusId, string stackCount = "1")
    {
        // Unit markers are upper-cased so "e1" matches "E1". Hyphens become spaces, so
        // "damage-shield" is looked up as "damage shield".
        unitId = unitId.ToUpperInvariant();
        statusId = statusId.Replace('-', ' ');
        if (!saveManager.IsInBattle())
        {
            LogError($"Cannot set status effects of a unit when not in battle");
            return;
        }

        // The default is "1". Text that is not a number throws here, before IsBusy is set.
        int stackValue = Convert.ToInt32(stackCount);
        // IsBusy is set before the call. Each failure result below clears it again before
        // returning.
        IsBusy = true;
        saveManager.Cheat_UnitSetStatus(unitId, statusId, stackValue, () => { IsBusy = false; }, out var testResult);
        // Only these three results are treated as failures; any other result falls through to the
        // success message.
        if (testResult == CheatTestResult.StatusEffectNotFound)
        {
            IsBusy = false;
            LogError($"Cannot find status effect for given parameter: <b>{statusId}</b>");
            return;
        }
        else if (testResult == CheatTestResult.UnitNotFound)
        {
            IsBusy = false;
            LogError($"Could not find unit with marker {unitId}");
            return;
        }
        else if (testResult == CheatTestResult.UnitMarkerParseError)
        {
            IsBusy = false;
            LogError($"Unit marker '{unitId}' not in the right format. Should be E<index> (e.g. E1) for enemies, P<index> for friendly units (P0 for pyre, P1 for first unit, etc).");
            return;
        }

        LogSuccess($"Applying <b>{statusId} {stackCount}</b> to unit in position {unitId}");
    }

    [CheatCommand(
        "ValidatePosition",
        "Validate the spawn position in a room for the given ID. See IDs by using the command <b>unitinfo</b>. " +
        "Usage is <b>validateposition {id} {room} {position}</b>")]
    private static void Command_ValidatePosition(string unitId, string roomString, string positionString)
    {
        // Room and position must be non-negative integers. Upper bounds are left to
        // Cheat_ValidatePosition.
        int roomIndex = Convert.ToInt32(roomString);
        if (roomIndex < 0)
        {
            LogError($"Room index ({roomIndex}) cannot be negative.");
            return;
        }

        int positionIndex = Convert.ToInt32(positionString);
        if (positionIndex < 0)
        {
            LogError($"Position index ({positionIndex}) cannot be negative.");
            return;
        }

        // The marker is upper-cased here in the same way as in setstatus.
        saveManager.Cheat_ValidatePosition(unitId.ToUpperInvariant(), roomIndex, positionIndex, out var testResult);
        // Only Pass counts as success. Every other result prints FAIL without the reason.
        if (testResult == CheatTestResult.Pass)
        {
            LogSuccess("SUCCESS");
            return;
        }
        else
        {
            LogError("FAIL");
            return;
        }
    }

    [CheatCommand("ClearTrainCosmetics", "Clears all the equipped train and room cosmetics so that you are using the defaults.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_ClearTrainCosmetics()
    {
        saveManager.GetMetagameSave().Cheat_ClearEquippedTrainAndRoomCosmetics();
        LogSuccess($"Cleared equipped train and room cosmetics");
    }

    [CheatCommand("SetRoomCosmeticGlobal", "Sets the room cosmetic global slot. Usage is <b>setroomcosmeticglobal {floorIndex} {roomId}. " +
        "Where floorIndex is 0-2 with 0 being the bottom room.", CheatCommandFlag.DontSaveToReplay)]
    private static void Command_SetRoomCosmeticGlobal(string floorIndexString, string roomId)
    {
        // Floors run from 0 to 2, bottom first. For example, 3 is rejected before the room lookup.
        int barIndex = Convert.ToInt32(floorIndexString);
        if (barIndex < 0 || barIndex > 2)
        {
            LogError($"Floor index ({barIndex}) must be 0-2.");
            return;
        }

        // The room ID is checked against the game data before it is stored, so an ID that is not
        // found never reaches the metagame save.
        var roomData = allGameData.FindRoomData(roomId);
        if (roomData == null)
        {
            LogError($"Room ID ({roomId}) not found.");
            return;
        }

        saveManager.GetMetagameSave().SetEquippedGlobalRoomCosmetic(barIndex, roomId);
        LogSuccess($"Set room <b>{roomData.name}</b> as the global cosmetic on floor <b>{barIndex}</b>");
    }

    [CheatCommand("UnlockRoomCosmetic", "Unlocks a room cosmetic.  Usage is <b>UnlockRoomCosmetic {room data id or name}</b>",
        CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockRoomCosmetic(string roomName)
    {
        // The search accepts a room data ID or a name. If it fails, nothing is unlocked.
        if (!TrySearchForGameData(roomName, out RoomData roomData, true, "rooms", null))
        {
            return;
        }

        // This unlock goes through saveManager, while the unlock-all command calls the metagame
        // save directly.
        saveManager.UnlockRoomCosmetic(roomData.GetID());
        LogSuccess($"Unlocked room cosmetic: <b>{roomData.name}</b>.");
    }

    [CheatCommand("UnlockAllRoomCosmetics", "Unlocks all the room cosmetics.  Usage is <b>UnlockAllRoomCosmetics</b>",
        CheatCommandFlag.DontSaveToReplay)]
    private static void Command_UnlockAllRoomCosmetics()
    {
        int count = 0;
        // Archived rooms are skipped. The count rises only when UnlockRoomCosmetic returns true,
        // which the log reports as previously locked.
        foreach (var roomData in saveManager.GetAllGameData().GetAllRoomData())
        {
            if (!roomData.IsArchived && saveManager.GetMetagameSave().UnlockRoomCosmetic(roomData.GetID()))
            {
                ++count;
            }
        }

        LogSuccess($"Unlocked all room cosmetics: {count} unlocked that were locked before.");
    }

    [CheatCommand("LockAllRoomCosmetics", "Locks all the room cosmetics.  Usage is <b>LockAllRoomCosmetics</b>",
        CheatCommandFlag.DontSaveToReplay)]
    private static void Command_LockAllRoomCosmetics()
    {
        foreach (var roomData in saveManager.GetAllGameData().GetAllRoomData())
        {
            // The default room is never passed to the lock call. Archived rooms are not skipped
            // here.
            if (roomData != saveManager.GetDefaultRoomData())
            {
                saveManager.GetMetagameSave().Cheat_LockRoomCosmetic(roomData.GetID());
            }
        }

        LogSuccess($"Locked all room cosmetics.");
    }

    [CheatCommand("ShowDialogue", "Open the character dialogue screen.  Usage is <b>showdialogue {dialogueDataName}</b> or " +
            "<b>showdialogue {dialogueDataId}</b>.", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_ShowDialogue(string dialogueName)
    {
        if (TrySearchForGameData(dialogueName, out DialogueData dialogueData, true, "dialogues", null))
        {
            // Railforged dialogues are tagged with that DLC, and every other dialogue type uses the
            // base game (None). The same mapping is used when setting and clearing completion.
            var dlc = dialogueData.GetDialogueType() == DialogueData.DialogueType.Railforged ? DLC.Railforged : DLC.None;

            // IsBusy stays true through asset loading and the screen opening, and is cleared only
            // inside the screen callback.
            IsBusy = true;
            // The dialogue's assets are loaded behind a spinner first, and the screen is shown
            // from the load's completion callback.
            LoadingScreen.AddTask(new LoadCharacterDialogueAssets(
                dialogueData, LoadingScreen.DisplayStyle.Spinner, () =>
                {
                    screenManager.ShowScreen(ScreenName.CharacterDialogue, (IScreen screen) =>
                    {
                        (screen as CharacterDialogueScreen)?.ShowDialogue(dialogueData, null, false, dlc);
                        // Cleared even when the screen is not a CharacterDialogueScreen and the
                        // null-conditional call above did nothing.
                        IsBusy = false;
                    });
                }
            ), true);
        }
    }

    [CheatCommand("SetDialogueCompleted", "Set dialogue as completed (i.e. seen).  Usage is <b>SetDialogueCompleted {dialogueDataName}</b> or " +
        "<b>showdialogue {dialogueDataId}</b>.", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_SetDialogueCompleted(string dialogueName)
    {
        if (TrySearchForGameData(dialogueName, out DialogueData dialogueData, true, "dialogues", null))
        {
            // The same DLC mapping as showdialogue, so completion is recorded under the DLC the
            // dialogue belongs to.
            var dlc = dialogueData.GetDialogueType() == DialogueData.DialogueType.Railforged ? DLC.Railforged : DLC.None;
            saveManager.GetMetagameSave().SetDialogueCompleted(dialogueData.GetID(), dlc);
            LogSuccess($"<b>{dialogueData.name}</b> set completed");
        }
    }

    [CheatCommand("ClearDialogueCompleted", "Set dialogue as not completed (i.e. seen).  Usage is <b>ClearDialogueCompleted {dialogueDataName}</b> or " +
        "<b>showdialogue {dialogueDataId}</b>.", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_ClearDialogueCompleted(string dialogueName)
    {
        if (TrySearchForGameData(dialogueName, out DialogueData dialogueData, true, "dialogues", null))
        {
            // Uses the same mapping as the set command, so clearing targets the same DLC entry
            // that setting wrote.
            var dlc = dialogueData.GetDialogueType() == DialogueData.DialogueType.Railforged ? DLC.Railforged : DLC.None;
            saveManager.GetMetagameSave().ClearDialogueCompleted(dialogueData.GetID(), dlc);
            LogSuccess($"<b>{dialogueData.name}</b> set not completed");
        }
    }

    [CheatCommand("ListTrackedValues", "List the MetagameSaveData values that are used by unlock conditions.", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_ListTrackedValues()
    {
        MetagameSaveData saveData = saveManager.GetMetagameSave();
        foreach (var enumValue in MetagameSaveDataTrackedValue.EnumValues)
        {
            // The None member is skipped.
            if (enumValue.value != MetagameSaveData.TrackedValue.None)
            {
                // Soul difficulty values are read for tiers 1, 2 and 3 separately and printed on
                // one line, for example "Name: T1=0  T2=4  T3=1".
                if (MetagameSaveDataTrackedValue.IsSoulDifficultyTierTrackedValue(enumValue.value))
                {
                    string output = $"{enumValue.name}: T1={saveData.GetTrackedValue(enumValue.value, 1)}  T2={saveData.GetTrackedValue(enumValue.value, 2)}  T3={saveData.GetTrackedValue(enumValue.value, 3)}";
                    // Each line goes to both the tools log and the console.
                    Log.Info(LogGroups.Tools, output);
                    LogSuccess(output);
                }
                else
                {
                    // All other tracked values are read once, without a tier.
                    string output = $"{enumValue.name}: {saveManager.GetMetagameSave().GetTrackedValue(enumValue.value)}";
                    Log.Info(LogGroups.Tools, output);
                    LogSuccess(output);
                }
            }
        }
    }

    [CheatCommand("GetTrackedValue", "Get a tracked value by name.  Use <b>ListTrackedValues</b> to get a list of the tracked value names.", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_GetTrackedValue(string trackedValueName)
    {
        // The name lookup ignores case, so names from ListTrackedValues work in any case.
        var trackedValue = MetagameSaveDataTrackedValue.EnumValues.FirstOrDefault(enumValue => enumValue.name.Equals(trackedValueName, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault yields a default element when nothing matches, and a missing match is
        // detected through its name being null or empty.
        if (string.IsNullOrEmpty(trackedValue.name))
        {
            LogError($"Tracked value <b>{trackedValueName}</b> not found.");
        }
        else
        {
            // This uses the single-argument GetTrackedValue for every value, unlike the per-tier
            // breakdown in the list command.
            LogSuccess($"{trackedValue.name}: {saveManager.GetMetagameSave().GetTrackedValue(trackedValue.value)}");
        }
    }

    [CheatCommand("SetTrackedValue", "Set a tracked value.  Use <b>ListTrackedValues</b> to get a list of the tracked value names.", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_SetTrackedValue(string trackedValueName, int value)
    {
        // Shares the lookup and logging with the increment command; false is the only difference.
        SetOrIncrementTrackedValue(trackedValueName, value, false);
    }

    [CheatCommand("IncrementTrackedValue", "Increment a tracked value.  Use <b>ListTrackedValues</b> to get a list of the tracked value names.", CheatCommandFlag.DontSaveToReplay)]
    public static void Command_IncrementTrackedValue(string trackedValueName, int amount = 1)
    {
        // Passes true to the shared helper. The amount defaults to 1 when it is omitted.
        SetOrIncrementTrackedValue(trackedValueName, amount, true);
    }
}
