/*
 * Exercises localization lookups and tweened layout changes against a freshly reset engine host.
 * The localization tests install one language source with UseLanguages and remove it in a finally
 * block with DropLanguages, because LocalizationManager's sources and current language are static
 * and would otherwise carry into later tests. The resizer tests build a panel whose stored Rects
 * are read as anchored position (x, y) and size (width, height), then advance frames to watch the
 * tweens.
 */
using DG.Tweening;
using I2.Loc;
using LansaLix;
using TMPro;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class TweenAreaTests
    {
        /// <summary>
        /// Three layouts are stored: DEFAULT, "wide" and "tall". The rect is handed back so tests
        /// can read anchoredPosition and sizeDelta directly.
        /// </summary>
        private static TransformResizer MakeResizer(out RectTransform rect)
        {
            var go = new GameObject("panel");
            rect = go.AddComponent<RectTransform>();
            var resizer = go.AddComponent<TransformResizer>();
            resizer.storedDimensions.Add(new TransformResizer.DimensionsItem { name = TransformResizer.DEFAULT, dimensions = new Rect(0f, 0f, 100f, 50f) });
            resizer.storedDimensions.Add(new TransformResizer.DimensionsItem { name = "wide", dimensions = new Rect(40f, -20f, 300f, 50f) });
            resizer.storedDimensions.Add(new TransformResizer.DimensionsItem { name = "tall", dimensions = new Rect(0f, 10f, 100f, 400f) });
            return resizer;
        }

        /// <summary>
        /// The game's main language source as the localization plug-in holds it: English, French and Russian.
        /// </summary>
        private static void UseLanguages(params (string term, string en, string fr, string ru)[] terms)
        {
            var source = new LanguageSourceData();
            source.mLanguages.Add(new LanguageData { Name = "English", Code = "en" });
            source.mLanguages.Add(new LanguageData { Name = "French", Code = "fr" });
            source.mLanguages.Add(new LanguageData { Name = "Russian", Code = "ru" });
            foreach (var t in terms)
            {
                // The Languages slots follow the order the languages were added, so index 0 is
                // English, 1 French and 2 Russian.
                TermData data = source.AddTerm(t.term, eTermType.Text, false);
                data.Languages[0] = t.en;
                data.Languages[1] = t.fr;
                data.Languages[2] = t.ru;
            }
            // Clearing first leaves this as the only source, so no term can resolve from an
            // earlier test's data.
            LocalizationManager.Sources.Clear();
            LocalizationManager.Sources.Add(source);
            LocalizationManager.CurrentLanguageCode = "en";
        }

        private static void DropLanguages()
        {
            LocalizationManager.CurrentLanguageCode = "en";
            LocalizationManager.Sources.Clear();
        }

        [Fact]
        public void NumberFormatTermTakesThePluralFormOfTheLanguage()
        {
            EngineHost.Reset();
            // Each translation lists its plural variants after markers; the unmarked first variant
            // is used when no marked form applies.
            UseLanguages(("Cards_Format",
                "{[codeint0]} cards[i2p_One]{[codeint0]} card",
                "{[codeint0]} cartes[i2p_One]{[codeint0]} carte",
                "{[codeint0]} kart[i2p_One]{[codeint0]} karta[i2p_Few]{[codeint0]} karty"));
            try
            {
                Assert.Equal("1 card", LocalizationUtil.LocalizeWithNumberPlural("Cards_Format", 1));
                Assert.Equal("3 cards", LocalizationUtil.LocalizeWithNumberPlural("Cards_Format", 3));

                // French counts 0 as singular; Russian has a form for 2-4 and one for the rest.
                LocalizationManager.CurrentLanguageCode = "fr";
                Assert.Equal("0 carte", LocalizationUtil.LocalizeWithNumberPlural("Cards_Format", 0));
                LocalizationManager.CurrentLanguageCode = "ru";
                // Russian picks by the final digits: 22 ends in 2 and takes the Few form, 11 is in
                // the teens and takes the unmarked form, and 21 ends in 1 outside the teens and
                // takes the One form.
                Assert.Equal("22 karty", LocalizationUtil.LocalizeWithNumberPlural("Cards_Format", 22));
                Assert.Equal("11 kart", LocalizationUtil.LocalizeWithNumberPlural("Cards_Format", 11));
                Assert.Equal("21 karta", LocalizationUtil.LocalizeWithNumberPlural("Cards_Format", 21));
            }
            finally
            {
                DropLanguages();
            }
        }

        [Fact]
        public void LabelGivenALocKeyShowsItsTermAndFollowsTheLanguage()
        {
            EngineHost.Reset();
            UseLanguages(("Menu_Play", "Play", "Jouer", "Igrat"));
            try
            {
                var label = new GameObject("label").AddComponent<TextMeshProUGUI>();

                label.SetLocKey("Menu_Play");
                Assert.Equal("Play", label.text);

                // This passes only if the label re-resolves its key when the language changes, not
                // just when the key is set.
                LocalizationManager.CurrentLanguageCode = "fr";
                Assert.Equal("Jouer", label.text);

                // A key with no translation is shown as it is, and is not taken for a term.
                label.SetTextOrLocKey("Not a term");
                Assert.Equal("Not a term", label.text);
                LocalizationManager.CurrentLanguageCode = "en";
                Assert.Equal("Not a term", label.text);
            }
            finally
            {
                DropLanguages();
            }
        }

        [Fact]
        public void ResizerTweensToTheNamedLayoutAfterItsDelay()
        {
            EngineHost.Reset();
            var resizer = MakeResizer(out var rect);
            Assert.True(resizer.ApplyDimensions(TransformResizer.DEFAULT));
            Assert.Equal(new Vector2(100f, 50f), rect.sizeDelta);

            Assert.True(resizer.ApplyDimensions("wide", 0.5f, Ease.Linear, 0.25f));
            EngineHost.RunFrames(12); // 0.2 s: still waiting out the delay
            Assert.Equal(new Vector2(0f, 0f), rect.anchoredPosition);
            Assert.Equal(new Vector2(100f, 50f), rect.sizeDelta);

            // Thirty frames in all is 0.5 s, of which 0.25 s is delay, so the 0.5 s linear tween
            // is half done: width goes from 100 towards 300 and x from 0 towards 40, giving about
            // 200 and 20.
            EngineHost.RunFrames(18); // 0.5 s: half way through the linear tween
            Assert.InRange(rect.sizeDelta.x, 180f, 220f);
            Assert.InRange(rect.anchoredPosition.x, 15f, 25f);

            // Forty-six frames is about 0.77 s, past the 0.75 s where delay plus duration ends, so
            // the exact targets must hold.
            EngineHost.RunFrames(16);
            Assert.Equal(new Vector2(40f, -20f), rect.anchoredPosition);
            Assert.Equal(new Vector2(300f, 50f), rect.sizeDelta);
        }

        [Fact]
        public void ResizerRetweenedMidwayEndsAtTheNewLayoutOnly()
        {
            EngineHost.Reset();
            var resizer = MakeResizer(out var rect);
            resizer.ApplyDimensions(TransformResizer.DEFAULT);

            resizer.ApplyDimensions("wide", 1f);
            EngineHost.RunFrames(20);
            // The first tweens are killed, so they can't pull the size back towards "wide".
            resizer.ApplyDimensions("tall", 0.25f);
            // These 120 frames outlast the first 1 s tween's end, so any surviving first tween
            // would have finished last.
            EngineHost.RunFrames(120);

            Assert.Equal(new Vector2(0f, 10f), rect.anchoredPosition);
            Assert.Equal(new Vector2(100f, 400f), rect.sizeDelta);
            // An unknown layout name reports false rather than throwing.
            Assert.False(resizer.ApplyDimensions("missing", 0.25f));
        }
    }
}
