/*
 * Sets combat music intensity from the state of the board. Each AdaptiveMusicBoardUpdated signal
 * runs UpdateState, which writes the boss flag, the highest room holding heroes and the tower HP
 * into one shared BoardState. It then maps that state to a boss, mid or low value and, when the
 * value changes, switches the sound snapshot. StartBattle and FinishBattle reset intensity around
 * the battle music and the win stinger. SoundManager is filled in only through
 * NewProviderAvailable, so the battle and intensity calls need that to have run first.
 */
namespace LansaLix.Audio
{
    public class AdaptiveCombatMusicDriver : IProvider, IClient
    {
        /// <summary>
        /// Refreshed in place by the Update methods; it is a mutable struct held in a field, so
        /// those calls change this copy directly.
        /// </summary>
        private AdaptiveCombatMusicDriver.BoardState _boardState;
        /// <summary>
        /// Last value applied by UpdateIntensity; it starts at 0, so StartBattle's
        /// UpdateIntensity(0, 0) changes nothing before the first board update.
        /// </summary>
        private int _currentIntensity;
        private bool _combatActive;
        /// <summary>
        /// Not set by the constructor; NewProviderAvailable fills this and _preferencesManager when
        /// the matching provider appears.
        /// </summary>
        private SoundManager _soundManager;
        private RoomManager _roomManager;
        private StatusEffectManager _statusEffectManager;
        private SaveManager _saveManager;
        private PreferencesManager _preferencesManager;

        /// <summary>
        /// Registers with DepInjector and subscribes UpdateState to the board signal; ClearMemory
        /// undoes both.
        /// </summary>
        public AdaptiveCombatMusicDriver( RoomManager roomManager, StatusEffectManager statusEffectManager, SaveManager saveManager ) {
            this._roomManager = roomManager;
            this._statusEffectManager = statusEffectManager;
            this._saveManager = saveManager;
            this._boardState = new AdaptiveCombatMusicDriver.BoardState();
            DepInjector.AddProvider(this);
            CoreSignals.AdaptiveMusicBoardUpdated.AddListener(new System.Action(this.UpdateState));
        }

        public void ClearMemory() {
            DepInjector.Remove<AdaptiveCombatMusicDriver>(this);
            CoreSignals.AdaptiveMusicBoardUpdated.RemoveListener(new System.Action(this.UpdateState));
        }

        public void StartBattle(string trackNameOverride = null) {
            this.UpdateIntensity(0, 0);
            this.SetCombatActive(true);
            this._soundManager.PlayBattleMusic(0.0f, trackNameOverride);
        }

        public void FinalKill() => this._soundManager.StopMusic(0.3f);

        /// <summary>
        /// Drops intensity to 0 and clears BoardState before stopping the music. On a loss it
        /// returns there; on a win it adds the stinger and the Spoils track.
        /// </summary>
        public void FinishBattle(bool battleWon, RunType runType) {
            this.UpdateIntensity(0, 2500);
            this._boardState.Reset();
            this._soundManager.StopMusic(1f);
            if (!battleWon)
                return;
            this._soundManager.PlaySfx("BattleWinStinger", AudioSfxPriority.MustPlay, true, 0f);
            this._soundManager.PlayMusic("Spoils", 0f, 5.25f);
        }

        public void SetCombatActive( bool active ) => this.UpdateActiveCombat(active, 1000);

        public void NewProviderAvailable( IProvider provider ) {
            DepInjector.MapProvider<SoundManager>(provider, ref this._soundManager);
            DepInjector.MapProvider<PreferencesManager>(provider, ref this._preferencesManager);
        }

        public void NewProviderFullyInstalled( IProvider provider ) {
        }

        public void ProviderRemoved( IProvider provider ) {
        }

        /// <summary>
        /// The three refreshes must run before CalculateIntensity, which reads only the BoardState
        /// they write.
        /// </summary>
        private void UpdateState() {
            this.UpdateHighestFloor();
            this.UpdateBossPresent();
            this.UpdateTowerHealth();
            int intensity = this.CalculateIntensity(this._boardState);
            this.UpdateIntensity(intensity, 2500);
        }

        /// <summary>
        /// A present boss wins outright with 100. Otherwise the result is mid (50) when heroes are
        /// within one room of the top or tower HP is 5 or less, else low (25). With 5 rooms and
        /// heroes up to room 3: 5 - 1 - 3 = 1, inside the window of 1, so 50. Heroes only up to
        /// room 2 with 6 HP gives 2 and 6, so 25.
        /// </summary>
        private int CalculateIntensity( AdaptiveCombatMusicDriver.BoardState boardState ) {
            if (boardState.bossPresent)
                return AdaptiveMusicData.IntensityLevel_BossPresent;
            return this._roomManager.GetNumRooms() - 1 - boardState.highestOccupiedFloor <= AdaptiveMusicData.HighIntensityFloorWindow || boardState.towerHealthLeft <= AdaptiveMusicData.HighIntensityTowerHpWindow ? AdaptiveMusicData.Intensity_MID : AdaptiveMusicData.Intensity_LOW;
        }

        /// <summary>
        /// Keeps the last index whose room has heroes, so it ends as the highest such room; with no
        /// heroes anywhere it stays 0, the same as heroes only in room 0.
        /// </summary>
        private void UpdateHighestFloor() {
            int num = 0;
            for (int index = 0; index < _roomManager.GetNumRooms(); ++index) {
                if (this._roomManager.GetRoom(index).HasCharacters(Team.Type.Heroes, true))
                    num = index;
            }
            this._boardState.highestOccupiedFloor = num;
        }
        private void UpdateBossPresent() {
            // Cleared first so a boss from an earlier update does not stick; the loop stops at the
            // first room with an outer train boss or a hero with relentless status.
            this._boardState.bossPresent = false;
            for (int roomId = 0; roomId < this._roomManager.GetNumRooms(); ++roomId)
            {
                if (this._roomManager.GetRoom(roomId).HasOuterTrainBoss() || this._roomManager.GetRoom(roomId).HasCharacterWithStatus(Team.Type.Heroes, "relentless"))
                {
                    this._boardState.bossPresent = true;
                    break;
                }
            }
        }

        private void UpdateTowerHealth() => this._boardState.towerHealthLeft = this._saveManager.GetTowerHP();

        /// <summary>
        /// Only a change is applied. Any value under 100, mid and low alike, selects the Base
        /// snapshot; 100 or more selects High.
        /// </summary>
        private void UpdateIntensity( int intensity, int changeDuration_ms = 2500 ) {
            if (intensity == this._currentIntensity)
                return;
            this._currentIntensity = intensity;
            if (intensity < AdaptiveMusicData.IntensityLevel_BossPresent)
                this._soundManager.TransitionToSnapshot("Base", float.MinValue);
            else
                this._soundManager.TransitionToSnapshot("High", float.MinValue);
        }

        private void UpdateActiveCombat( bool active, int changeDuration_ms = 1000 ) {
            if (active == this._combatActive)
                return;
            this._combatActive = active;
        }

        /// <summary>
        /// Inputs to CalculateIntensity; Reset returns all three to false or 0.
        /// </summary>
        private struct BoardState {
            public bool bossPresent;
            public int highestOccupiedFloor;
            public int towerHealthLeft;

            public void Reset() {
                this.bossPresent = false;
                this.highestOccupiedFloor = 0;
                this.towerHealthLeft = 0;
            }
        }
    }
}
