/*
 * Extension helpers that classify a display style by whether it covers the whole screen, whether
 * two styles look the same on screen, and whether it blocks player interactions.
 */
using System.Runtime.CompilerServices;

namespace LansaLix.Loading {
    public static class LoadingScreenExtenstions {
        /// <summary>
        /// Counts both FullScreen and BackgroundFullScreen, unlike LoadingTask.IsFullScreen, which
        /// matches FullScreen alone.
        /// </summary>
        public static bool IsFullScreen(this LoadingScreen.DisplayStyle style) {
            return style == LoadingScreen.DisplayStyle.FullScreen
                   || style == LoadingScreen.DisplayStyle.BackgroundFullScreen;
        }

        public static bool DoesStyleLookTheSame(
            this LoadingScreen.DisplayStyle styleA,
            LoadingScreen.DisplayStyle styleB) {
            // If both are full screen, loading screen looks exactly the same regardless of the blocking interactions flavour
            if (styleA.IsFullScreen() && styleB.IsFullScreen()) {
                return true;
            }

            // Otherwise only identical values match, so Background and BackgroundInvisible count
            // as different even though neither blocks input.
            return styleA == styleB;
        }

        public static bool DoesBlockInteractions(this LoadingScreen.DisplayStyle style) {
            // Only the three background styles let input through; every other value, FullScreen
            // included, falls to the default case and blocks.
            switch (style) {
                case LoadingScreen.DisplayStyle.BackgroundInvisible:
                case LoadingScreen.DisplayStyle.Background:
                case LoadingScreen.DisplayStyle.BackgroundFullScreen:
                    return false;

                default:
                    return true;
            }
        }
    }
}
