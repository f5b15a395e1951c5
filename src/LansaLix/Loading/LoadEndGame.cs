/*
 * A loading task that ends the game. Starting it calls EndGame on the given manager with the
 * stored reason, marks it done and asks the loading screen to run the next task, all within
 * StartTask. It always uses the full-screen style and has no done callback.
 */
namespace LansaLix.Loading {
    public class LoadEndGame : LoadingTask {
        private GameStateManager gameStateManager;
        private GameStateManager.EndGameReason endGameReason;

        public LoadEndGame(GameStateManager gameStateManager, GameStateManager.EndGameReason endGameReason) : base(LoadingScreen.DisplayStyle.FullScreen, null) {
            this.gameStateManager = gameStateManager;
            this.endGameReason = endGameReason;
        }

        public override void StartTask(LoadingScreen loadingScreen)
        {
            base.StartTask(loadingScreen);
            gameStateManager.EndGame(endGameReason);
            SetDone();
            loadingScreen.TryToDoNextTask();
        }

        public override string ToString() {
            // The reason is appended so logs show why the game ended.
            return $"{base.ToString()} [{endGameReason}]";
        }
    }

}
