using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Start;
using Xunit;
using static Program.Tests.ScreenWorld;

namespace Program.Tests
{
    /// <summary>The main menu's ways to the screens of their own scenes, from the player's typed lines.</summary>
    public class MenuScreensTests
    {
        /// <summary>
        /// The screen that a button of the main menu (or of its settings) opens comes up over the
        /// boot's scene of it, and goes as the player closes it, back to the menu, with nothing
        /// thrown on the way. The player's story has opened the expert challenges, and the last
        /// run's end rolled the outpost's dialogue (its two phrases are clicked through).
        /// </summary>
        [Theory]
        [InlineData("click MainMenu/MainMenuScreen/settingsButton/button\nwait 60\nclick Settings/SettingsScreen/pauseDialog/runHistoryButton", "RunHistory", "key Backspace")]
        [InlineData("click MainMenu/MainMenuScreen/trainCustomizationButton/button", "TrainCosmetics", "key Backspace")]
        [InlineData("click MainMenu/MainMenuScreen/expertChallengesButton/button", "ChallengeProgress", "key Backspace")]
        [InlineData("click MainMenu/MainMenuScreen/dialogueFirstButton/button", "CharacterDialogue, MainMenu", "click CharacterDialogue/CharacterDialogueScreen\nwait 60\nclick CharacterDialogue/CharacterDialogueScreen")]
        // Escape cancels the feedback window; the menu takes the key as well and opens its settings, which Backspace puts away.
        [InlineData("key F8", "FeedbackEntry, MainMenu", "key Escape\nwait 60\nkey Backspace")]
        public void AMainMenuButtonOpensItsScreenWhichClosesBackToTheMenu(string open, string screen, string close)
        {
            ToTitle();
            List<string> exceptions = LoggedExceptions();
            try
            {
                Save.GetMetagameSave().UnlockFeature(MetagameSaveData.UnlockedFeature.SpChallenges);
                Save.RollCharacterDialogue(LansaLix.DLC.None);
                ToMainMenu();
                var output = new StringWriter();
                var input = new TypedInput(new StringReader($"{open}\nwait 120\nlook\n{close}\nwait 120\nlook\n"), output);
                for (int frame = 0; frame < 1200 && !input.Done; frame++)
                {
                    input.BeforeFrame();
                    Boot.Frame();
                }

                Assert.True(input.Done);
                Assert.Equal(new[] { screen, "MainMenu" }, output.ToString().Split(Environment.NewLine)
                    .Where(line => line.StartsWith("[look] screens: ")).Select(line => line.Substring(16)));
                Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
            }
            finally
            {
                Boot.Unload();
            }
        }
    }
}
