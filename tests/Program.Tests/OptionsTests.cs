using System.IO;
using System.Linq;
using LansaLix;
using LansaLix.Loading;
using Start;
using UnityEngine;
using Xunit;
using static Program.Tests.ScreenWorld;

namespace Program.Tests
{
    /// <summary>The player's options (graphics, game speed, the other settings) and the compendium's content.</summary>
    public class OptionsTests
    {
        /// <summary>The settings dialog, opened from the main menu's settings.</summary>
        static SettingsDialog OpenSettingsDialog()
        {
            MainMenuScreen menu = ToMainMenu();
            Click(Part<MainMenuButton>(menu, "settingsButton").Button);
            Until(() => Screens.GetTopScreen() == ScreenName.Settings);
            var settings = Screens.GetScreen(ScreenName.Settings);
            Click(Part<Component>(Part<PauseDialog>(settings, "pauseDialog"), "settingsButton"));
            return Part<SettingsDialog>(settings, "settingsDialog");
        }

        /// <summary>Opens a dropdown of the dialog and clicks the option that shows <paramref name="text"/>.</summary>
        static void Choose(SettingsDialog dialog, string dropdownField, string text)
        {
            var dropdown = Part<GameUISelectableDropdown>(dialog, dropdownField);
            Click(dropdown);
            Click(dropdown.GetComponentsInChildren<SettableLabel>().Single(option => option.content.text == text));
        }

        /// <summary>Frames until the game's file tasks have run.</summary>
        static void Settle()
        {
            Frames(3);
            Assert.True(Until(() => !LoadingScreen.IsWorking()));
        }

        [Fact]
        public void ScreenSettingsChosenInTheSettingsAreAppliedAndKeptForTheNextLaunch()
        {
            ToTitle();
            string dataPath = Directory.GetParent(Application.persistentDataPath).FullName;
            try
            {
                SettingsDialog dialog = OpenSettingsDialog();
                Choose(dialog, "resolutionDropdown", "1280 x 720");
                Assert.True(Until(() => Screen.width == 1280));
                Choose(dialog, "fullScreenDropdown", GraphicsSettingsManager.FullscreenOptions.Exclusive.GetLocKey());
                Assert.True(Until(() => Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen));
                Click(Part<Component>(dialog, "vsyncToggle"));
                Assert.Equal(0, QualitySettings.vSyncCount);
                Frames(5);
                Assert.Equal(1280, Screen.width);
                Assert.Equal(720, Screen.height);
                Settle();
                Boot.Unload();

                Boot.Start(dataPath);
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.IntroStart && !LoadingScreen.IsWorking()));
                Assert.Equal(1280, Screen.width);
                Assert.Equal(720, Screen.height);
                Assert.Equal(FullScreenMode.ExclusiveFullScreen, Screen.fullScreenMode);
                Assert.Equal(0, QualitySettings.vSyncCount);

                // The monitor is as large as before: its full size can be chosen again.
                Choose(OpenSettingsDialog(), "resolutionDropdown", "1920 x 1080");
                Assert.True(Until(() => Screen.width == 1920 && Screen.height == 1080));
            }
            finally
            {
                Boot.Unload();
            }
        }
        [Fact]
        public void TheGraphicsQualityToggleSetsTheGameCamerasEffects()
        {
            ToTitle();
            try
            {
                SettingsDialog dialog = OpenSettingsDialog();
                // The game scene's camera, with its post-processing volume, and the train's light.
                var camera = new GameObject("GameCamera").AddComponent<Camera>();
                var volume = new GameObject("Volume").AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessVolume>();
                volume.transform.SetParent(camera.transform);
                volume.sharedProfile = ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.PostProcessProfile>();
                var bloom = ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.Bloom>();
                volume.sharedProfile.settings.Add(bloom);
                var light = new GameObject("TrainLight").AddComponent<Light>();
                var sceneObject = new GameObject("GraphicsSettings");
                sceneObject.SetActive(false);
                var graphics = sceneObject.AddComponent<GraphicsSettingsMainSceneManager>();
                Boot.SetField(graphics, "gameCamera", camera);
                Boot.SetField(graphics, "mainTrainLight", light);
                sceneObject.SetActive(true);
                Frames(2);
                Assert.True(bloom.enabled.value);
                Assert.Equal(LightShadows.Soft, light.shadows);

                Click(Part<Component>(dialog, "graphicsQualityToggle"));

                Assert.False(Preferences.HighGraphicsQuality);
                Assert.False(camera.allowMSAA);
                Assert.False(bloom.enabled.value);
                Assert.Equal(LightShadows.None, light.shadows);
            }
            finally
            {
                Boot.Unload();
            }
        }

        [Fact]
        public void AFasterGameSpeedRunsTheBattlesTurnInFewerFrames()
        {
            CombatWorld.Start();
            try
            {
                // Each speed's pauses, as the balance data gives them.
                BalanceData balance = CombatWorld.Save.GetBalanceData();
                JsonUtility.FromJsonOverwrite("{\"heroTurnBeginPause\":1,\"heroTeamTurnEnd\":1,\"roomCombatPause\":1}", balance.GetNormalTimingData());
                JsonUtility.FromJsonOverwrite("{\"heroTurnBeginPause\":0.1,\"heroTeamTurnEnd\":0.1,\"roomCombatPause\":0.1}", balance.GetFastTimingData());
                CombatWorld.StartBattle(new[] { CombatWorld.Unit(50, 1) }, new[] { CombatWorld.Unit(50, 1) });
                int Turn()
                {
                    int start = Time.frameCount;
                    CombatWorld.EndTurn();
                    return Time.frameCount - start;
                }
                int normal = Turn();

                // The battle HUD's speed button.
                CombatWorld.Save.ToggleGameSpeed();
                Assert.Equal(SaveManager.GameSpeed.Fast, CombatWorld.Save.GetActiveGameSpeed());
                int fast = Turn();

                Assert.True(fast + 60 < normal, $"normal {normal} frames, fast {fast}");
                Assert.Empty(CombatWorld.Faults);
            }
            finally
            {
                Boot.Unload();
            }
        }
        [Fact]
        public void TheCompendiumsBlessingsPageListsTheGamesRelicsAndCountsThoseDiscovered()
        {
            ToTitle();
            try
            {
                MainMenuScreen menu = ToMainMenu();
                // The game data's relics, as the story's rewards give them.
                var relics = new System.Collections.Generic.List<CollectableRelicData>();
                var rewards = ScriptableObject.CreateInstance<RewardDataList>();
                rewards.Rewards = new System.Collections.Generic.List<RewardData>();
                foreach (string id in new[] { "RelicA", "RelicB", "RelicC" })
                {
                    CollectableRelicData relic = Boot.Deserialized(ScriptableObject.CreateInstance<CollectableRelicData>());
                    Boot.SetField(relic, "id", id);
                    Boot.SetField(relic, "rarity", CollectableRarity.Common);
                    RelicRewardData reward = Boot.Deserialized(ScriptableObject.CreateInstance<RelicRewardData>());
                    Boot.SetField(reward, "_relicData", relic);
                    rewards.Rewards.Add(reward);
                    relics.Add(relic);
                }
                Boot.SetField(Save.GetAllGameData(), "storyRewardList", rewards);
                // The run's map, which holds no rewards here.
                var map = (System.Collections.Generic.ICollection<MapNodeBucketList>)Boot.GetField(Save.GetBalanceData().GetRunData(), "mapNodeBucketLists");
                map.Add(Boot.Deserialized(ScriptableObject.CreateInstance<MapNodeBucketList>()));
                Save.GetMetagameSave().MarkRelicDiscovered(relics[1]);

                Click(Part<MainMenuButton>(menu, "compendiumButton").Button);
                Assert.True(Until(() => Screens.GetTopFullScreen() == ScreenName.Compendium && !LoadingScreen.IsWorking()));
                var compendium = (CompendiumScreen)Screens.GetScreen(ScreenName.Compendium);
                var page = compendium.GetComponentInChildren<CompendiumSectionBlessings>(true);
                Assert.False(page.gameObject.activeSelf);
                Click(compendium.GetComponentInChildren<CompendiumTab>());

                Assert.True(page.gameObject.activeSelf);
                var listed = page.GetComponentsInChildren<CompendiumRelicUI>().Where(ui => ui.collectableRelicData != null).ToList();
                Assert.Equal(relics.OrderBy(r => r.Cheat_GetNameEnglish()), listed.Select(ui => ui.collectableRelicData));
                Assert.Equal(1f / 3f, Part<UnityEngine.UI.Image>(page, "countFill").fillAmount, 3);
            }
            finally
            {
                Boot.Unload();
            }
        }
    }
}
