using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Program.Tests
{
    public class BootTests
    {
        [Fact]
        public void TheBootMapsTheManagersAndOpensTheFirstScreen()
        {
            Start.Boot.Start(Path.Combine(Path.GetTempPath(), "boot-test-" + Guid.NewGuid().ToString("N")));
            List<string> exceptions = ScreenWorld.LoggedExceptions();
            try
            {
                ScreenManager screenManager = Start.Boot.Get<ScreenManager>();
                for (int frame = 0; frame < 600 && screenManager.GetTopFullScreen() != ScreenName.IntroStart; frame++)
                    Start.Boot.Frame();

                Assert.Equal(ScreenName.IntroStart, screenManager.GetTopFullScreen());
                Assert.IsType<IntroStartScreen>(screenManager.GetScreen(ScreenName.IntroStart));
                AllGameManagers managers = AllGameManagers.Instance;
                Assert.Same(Start.Boot.Get<AllGameManagers>(), managers);
                Assert.Same(screenManager, managers.GetScreenManager());
                Assert.All(new object[]
                {
                    managers.GetSaveManager(), managers.GetPreferencesManager(), managers.GetInputManager(),
                    managers.GetLanguageManager(), managers.GetGameStateManager(), managers.GetSoundManager(),
                    managers.GetAssetLoadingManager(), managers.GetStatusEffectManager(), managers.GetRelicManager(),
                    managers.GetPlayerManager(), managers.GetCardStatistics(), managers.GetCombatManager(),
                    managers.GetHeroManager(), managers.GetMonsterManager(), managers.GetRoomManager(),
                    managers.GetCardManager(),
                }, Assert.NotNull);
                // No part of the scene or of the first screen threw on its way up.
                Assert.Empty(exceptions);
            }
            finally
            {
                Start.Boot.Unload();
            }
        }
    }
}
