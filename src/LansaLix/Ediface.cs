/*
 * Holds the scene's camera anchors, door, furnace and train references for battle presentation.
 * Room and door anchors are sorted by world Y, from lowest to highest, so an index means vertical
 * order. AttachRoomToAnchor works out the camera offset from the screen aspect and hands a room to
 * the anchor at its room index. The kill camera is placed by ActivateKillCam, moved by the
 * TransitionKillCamera coroutine and released by DeactivateKillCam. Start registers the object
 * with DepInjector, and the provider callbacks hook up the graphics and preference signals, which
 * OnDestroy unhooks.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace LansaLix
{
    public sealed class Ediface : MonoBehaviour, IClient
    {
        [SerializeField]
        private bool _isActive = true;

        [SerializeField]
        private Animator _trainAnimator;

        [SerializeField]
        private Vector3 _cameraOffsetFixed
            = new Vector3 ( 0.0f, 2.0f, -10.0f );

        [SerializeField]
        private Vector3 _cameraEulerAngles;

        [SerializeField]
        private Vector3 _cameraOffsetFixedSmallAspect;

        /// <summary>
        /// HandleResolutionChanged compares this value directly with the resolution's
        /// GetAspectRatio. At or below it, the small-aspect camera offset is used.
        /// </summary>
        [Tooltip ( "Aspect Ratio (e.g. 4:3) x 1000" )]
        [SerializeField]
        private float _aspectRatioMinBound;

        [SerializeField]
        private Ease _cameraEaseMethod = Ease.OutCubic;

        [SerializeField]
        private Vector3 _roomOffsetSelected
            = new Vector3 ( 0.0f, 0.0f, -1.0f );

        /// <summary>
        /// Filled from child RoomAnchors the first time RefreshRoomAnchors finds the list empty. A
        /// capacity of 10 only preallocates and does not limit the count.
        /// </summary>
        private List<RoomAnchor> _roomAnchors = new List<RoomAnchor> ( 10 );

        [SerializeField]
        private GameObject _playerTrain;

        [SerializeField]
        private GameObject _enemyTrain;

        [SerializeField]
        private List<DoorAnchor> _exitDoorAnchors;

        [SerializeField]
        private List<DoorAnchor> _enterDoorAnchors;

        [SerializeField]
        private CameraAnchor _killCameraAnchor;

        [SerializeField]
        private CameraAnchor _trueFinalBossKillCameraAnchor;

        // Time in seconds for the kill camera to fully transition in
        [SerializeField]
        private float _killCameraTransitionTime = 0.25f;

        [SerializeField]
        private Ease _killCameraTransitionMethod = Ease.OutCubic;

        // These values set a start and end position for the kill camera
        // The camera will interpolate from the start position to the end position
        // while the kill camera is active
        [SerializeField]
        private Vector3 _killRoomStartOffset
            = new Vector3 ( 0.0f, 0.0f, -1.0f );

        [SerializeField]
        private Vector3 _outerBossKillRoomStartOffset
            = new Vector3(0.0f, 0.0f, -1.0f);

        [SerializeField]
        private Vector3 _trueFinalBossKillRoomStartOffset
            = new Vector3(0.0f, 0.0f, -1.0f);

        [SerializeField]
        private Vector3 _pyreKillRoomStartOffset
            = new Vector3(0.0f, 0.0f, -1.0f);

        [SerializeField]
        private Vector3 _killRoomEndOffset
            = new Vector3 ( 0.0f, 0.0f, -1.0f );

        [SerializeField]
        private Vector3 _killCameraEulerAngles;

        [SerializeField]
        private FurnaceAnchor _furnaceAnchor;

        [SerializeField]
        private Transform _furnacePopupTextAnchorTransform;

        [SerializeField]
        private GameObject _trueFinalBossDefeatedVfx;

        [SerializeField]
        private GameObject _trueFinalBossDefeatedVfx_LowPerformance;

        private SaveManager             _saveManager;
        private GraphicsSettingsManager _graphicsManager;
        private PreferencesManager      _preferencesManager;
        /// <summary>
        /// The offset last pushed to the room anchors. It stays at _cameraOffsetFixed until both
        /// the save manager and the graphics manager are mapped.
        /// </summary>
        private Vector3                 _currentOffsetPosition;

        public bool isActive => _isActive;

        /// <summary>
        /// Refreshes the offset and then the anchors, so the list is filled even if this runs
        /// before Start. A room index past the anchor count is ignored; with 3 anchors, room index
        /// 3 attaches nothing.
        /// </summary>
        public void AttachRoomToAnchor ( RoomState room )
        {
            UpdateCurrentOffset();
            RefreshRoomAnchors();
            int roomIndex = room.GetRoomIndex();

            if ( roomIndex < _roomAnchors.Count )
            {
                _roomAnchors[roomIndex].SetInterpolationParams ( Ease.Linear );
                _roomAnchors[roomIndex].SetCameraInterpolationParams ( _cameraEaseMethod );
                _roomAnchors[roomIndex].SetCameraOffsets ( _currentOffsetPosition, _cameraEulerAngles );
                _roomAnchors[roomIndex].AttachRoom ( room, _roomOffsetSelected );
            }
        }

        /// <summary>
        /// Needs at least one anchor in the list, otherwise indexing 0 throws. Index 0 is the
        /// lowest anchor by Y.
        /// </summary>
        public void ActivateFirstRoomAnchor()
        {
            _roomAnchors[0].ActivateAnchor();
        }

        public void DeactivateRoomAnchors()
        {
            for ( int i = 0; i < _roomAnchors.Count; ++i )
            {
                _roomAnchors[i].DeactivateAnchor();
            }
        }

        public bool IsKillCamActivated()
        {
            return _killCameraAnchor.IsActive();
        }

        public void ActivateKillCam(CharacterState character,  HeroManager heroManager )
        {
            // The default start point is relative to the character. A true final boss uses a fixed
            // anchor position instead, and an outer train boss uses its own offset. The pyre heart
            // check comes after both, so it wins if a character reports both flags.
            Vector3 initPosition = character.transform.position + _killRoomStartOffset;

            if(character.IsTrueFinalBoss())
            {
                initPosition = _trueFinalBossKillCameraAnchor.transform.position;
            }else
            if(character.IsOuterTrainBoss())
            {
                initPosition = character.transform.position + _outerBossKillRoomStartOffset;
            }

            if(character.IsPyreHeart())
            {
                initPosition = character.transform.position + _pyreKillRoomStartOffset;
            }



            _killCameraAnchor.SetInitialPosition ( initPosition );
            _killCameraAnchor.SetInitialLookDirection ( _killCameraEulerAngles );
            _killCameraAnchor.SetInterpolationParams ( _killCameraTransitionMethod );
            // Interpolates to the anchor over _killCameraTransitionTime, which is 0.25 seconds
            // unless changed in the inspector.
            _killCameraAnchor.ActivateAnchor ( AnchorActivateOption.InterpToAnchor, _killCameraTransitionTime );
            SoundManager.PlaySfxSignal.Dispatch ( "CameraZoom" );
        }

        /// <summary>
        /// Coroutine run while the kill camera is active. For a pyre heart or true final boss, it
        /// only waits for the duration, through CoreUtil.WaitForSecondsOrBreak. Otherwise it moves
        /// the anchor at a constant velocity. completedCallback is invoked after either branch, so
        /// it must not be null.
        /// </summary>
        public IEnumerator TransitionKillCamera (
            CharacterState character,
            float          duration,
            System.Action  completedCallback )
        {
            if( character.IsPyreHeart() ||
                character.IsTrueFinalBoss() )
            {
                yield return CoreUtil.WaitForSecondsOrBreak(duration);
            }
            else
            {
                float startTime = Time.time;
                while (Time.time - startTime < duration)
                {
                    // Velocity is (end - start) / duration. For example, start (0,0,-1), end
                    // (0,0,-3) and duration 2 give (0,0,-1) per second. With a fixed step of 0.02,
                    // each step is (0,0,-0.02). A duration of 0 or less never enters the loop.
                    Vector3 speed = duration > 0.0f ? ((_killRoomEndOffset - _killRoomStartOffset) / duration) : Vector3.zero;
                    Vector3 step = Time.fixedDeltaTime * speed;
                    // Translate with no Space argument moves along the anchor's own local axes.
                    _killCameraAnchor.transform.Translate ( step );
                    // Steps are sized by fixedDeltaTime and paced by fixed updates, while the
                    // loop's end is measured with Time.time. The total travel is therefore roughly
                    // end minus start, not exactly.
                    yield return new WaitForFixedUpdate();
                }
            }
            
            completedCallback();
        }

        public void DeactivateKillCam()
        {
            _killCameraAnchor.DeactivateAnchor();
        }

        /// <summary>
        /// Indexes the door list, which RefreshRoomAnchors sorts by ascending Y. Index 0 is
        /// therefore the lowest door once that has run.
        /// </summary>
        public Vector3 GetExitDoorPosition ( int index )
        {
            return _exitDoorAnchors[index].transform.position;
        }

        public Vector3 GetEnterDoorPosition ( int index )
        {
            return _enterDoorAnchors[index].transform.position;
        }

        public Vector3 GetFurnacePosition()
        {
            return _furnaceAnchor.transform.position;
        }

        public Vector3 GetFurnacePopupTextPosition()
        {
            return _furnacePopupTextAnchorTransform.position;
        }

        /// <summary>
        /// DOKill cancels any running tween on the train before a new one starts, so consecutive
        /// calls do not compete. Docked means local X 0, and undocked means local X -100.
        /// </summary>
        public void SetEnemyTrainDocked ( bool setDocked, float duration )
        {
            _enemyTrain.transform.DOKill();
            _enemyTrain.transform.DOLocalMoveX (
                setDocked ? 0 : - 100, duration );
        }

        public Vector3 GetEnemyTrainPosition()
        {
            return _enemyTrain.transform.position;
        }

        public GameObject GetPlayerTrainSection()
        {
            return _playerTrain;
        }

        /// <summary>
        /// Pushes the newly computed offset to every anchor already in the list, without refilling
        /// or re-sorting it.
        /// </summary>
        public void RefreshAttachedRoomSettings()
        {
            UpdateCurrentOffset();

            foreach ( var roomAnchor in _roomAnchors )
            {
                roomAnchor.SetCameraOffsets ( _currentOffsetPosition, _cameraEulerAngles );
            }
        }

        /// <summary>
        /// Room anchors are gathered only while the list is empty, so later calls keep the first
        /// set. The door lists are re-sorted on every call. GetComponentsInChildren skips inactive
        /// children by default and includes this object itself.
        /// </summary>
        private void RefreshRoomAnchors()
        {
            if ( _roomAnchors.Count == 0 )
            {
                // Make sure everything is initially put in there
                var roomAnchors = gameObject.GetComponentsInChildren<RoomAnchor>();
                if ( roomAnchors != null )
                {
                    _roomAnchors.AddRange ( roomAnchors );

                    // Sorts by ascending world Y. List.Sort is unstable, so anchors with equal Y
                    // may end up in either order.
                    _roomAnchors.Sort (
                        delegate ( RoomAnchor first, RoomAnchor second )
                        {
                            if ( first.transform.position.y < second.transform.position.y )
                            {
                                return -1;
                            }
                            else if ( first.transform.position.y > second.transform.position.y )
                            {
                                return 1;
                            }
                            else
                            {
                                return 0;
                            }
                        } );
                }
            }

            // The door lists come from serialized fields and get the same ascending-Y order. This
            // way, door indices follow vertical position just like room indices.
            _exitDoorAnchors.Sort (
                delegate ( DoorAnchor first, DoorAnchor second )
                {
                    if ( first.transform.position.y < second.transform.position.y )
                    {
                        return -1;
                    }
                    else if ( first.transform.position.y > second.transform.position.y )
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                } );

            _enterDoorAnchors.Sort (
                delegate ( DoorAnchor first, DoorAnchor second )
                {
                    if ( first.transform.position.y < second.transform.position.y )
                    {
                        return -1;
                    }
                    else if ( first.transform.position.y > second.transform.position.y )
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                } );
        }

        /// <summary>
        /// Anchors are collected before the object may deactivate itself. Registration with
        /// DepInjector happens afterwards, so the object is registered even when inactive.
        /// </summary>
        private void Start()
        {
            RefreshRoomAnchors();

            gameObject.SetActive ( _isActive );

            DepInjector.AddClient ( this );
        }

        /// <summary>
        /// The null-conditional calls cover managers that were never mapped. Killing the enemy
        /// train tween stops it from running on a destroyed scene.
        /// </summary>
        private void OnDestroy()
        {
            if ( _enemyTrain != null )
            {
                _enemyTrain.transform.DOKill();
            }
            _graphicsManager?.screenSettingsChangedSignal.RemoveListener ( HandleResolutionChanged );
            _preferencesManager?.battleBackgroundStaticChanged.RemoveListener ( SetMovingFromPrefs );
            DepInjector.Remove<Ediface> ( this );
        }

        /// <summary>
        /// Each MapProvider call fills whichever manager this provider is. Mapping the preferences
        /// manager subscribes to its signal and applies the current setting at once. The resolution
        /// listener is added, and applied once, only when both the save and graphics managers are
        /// present, because HandleResolutionChanged reads the save manager.
        /// </summary>
        public void NewProviderAvailable ( IProvider newProvider )
        {
            DepInjector.MapProvider ( newProvider, ref _saveManager );
            DepInjector.MapProvider ( newProvider, ref _graphicsManager );
            if ( DepInjector.MapProvider( newProvider, ref _preferencesManager ) )
            {
                _preferencesManager.battleBackgroundStaticChanged.AddListener ( SetMovingFromPrefs );
                SetMovingFromPrefs ( _preferencesManager.BattleBackgroundStaticEnabled );
            }

            if ( _saveManager != null && _graphicsManager != null )
            {
                _graphicsManager.screenSettingsChangedSignal.AddListener ( HandleResolutionChanged );
                HandleResolutionChanged ( _graphicsManager.CurrentScreenSettings );
            }
        }

        /// <summary>
        /// Clears whichever manager reference matches the removed provider.
        /// </summary>
        public void ProviderRemoved ( IProvider removeProvider )
        {
            DepInjector.UnmapProvider ( removeProvider, ref _saveManager );
            DepInjector.UnmapProvider ( removeProvider, ref _graphicsManager );
            DepInjector.UnmapProvider ( removeProvider, ref _preferencesManager );
        }

        public void NewProviderFullyInstalled ( IProvider newProvider ) { }

        public void NewProviderFullyInitialized ( IProvider initProvider ) { }

        /// <summary>
        /// Starts from the fixed offset and switches to the small-aspect offset when the aspect is
        /// at or below _aspectRatioMinBound. The result is stored and then pushed to every anchor
        /// already collected.
        /// </summary>
        private void HandleResolutionChanged ( GraphicsSettingsManager.ScreenSettings screenSettings )
        {
            var cameraOffset = _cameraOffsetFixed;
            if (_saveManager.GetCurrentScenarioData() != null && _saveManager.GetCurrentScenarioData().GetSpawnPattern () != null )
            {
                _saveManager.GetCurrentScenarioData().GetSpawnPattern().IsOuterTrainBoss ();
            }

            if ( screenSettings.resolution.GetAspectRatio() <= _aspectRatioMinBound )
            {
                cameraOffset = _cameraOffsetFixedSmallAspect;
            }

            _currentOffsetPosition = cameraOffset;

            foreach ( var roomAnchor in _roomAnchors )
            {
                roomAnchor.SetCameraOffsets ( _currentOffsetPosition, _cameraEulerAngles );
            }
        }

        /// <summary>
        /// Without both managers, this falls back to the fixed offset instead of calling
        /// HandleResolutionChanged, which needs them.
        /// </summary>
        private void UpdateCurrentOffset()
        {
            if ( _graphicsManager == null || _saveManager == null )
            {
                _currentOffsetPosition = _cameraOffsetFixed;
                return;
            }

            HandleResolutionChanged ( _graphicsManager.CurrentScreenSettings );
        }

        /// <summary>
        /// The static-background preference turns off the train's Animator, so the train stops
        /// animating while the setting is on.
        /// </summary>
        private void SetMovingFromPrefs ( bool isStatic )
        {
            _trainAnimator.enabled = !isStatic;
        }

		/// <summary>
		/// Returns true, so SetTrueFinalBossDefeatedVfxActive takes its low-performance branch.
		/// </summary>
		public bool UseLowPerformanceTFBOutro()
		{
			return true;
		}

        /// <summary>
        /// Evaluates to -0.5.
        /// </summary>
        public float LowPerformanceTFBTimingAdjustment()
        {
            return 0.5f * -1f;
        }

		/// <summary>
		/// Toggles the effect object chosen by UseLowPerformanceTFBOutro. A missing reference for
		/// that choice is skipped without error.
		/// </summary>
		public void SetTrueFinalBossDefeatedVfxActive(bool active)
		{
			if(UseLowPerformanceTFBOutro())
			{
				if(_trueFinalBossDefeatedVfx_LowPerformance != null)
				{
					_trueFinalBossDefeatedVfx_LowPerformance.gameObject.SetActive(active);
				}
			}else if(_trueFinalBossDefeatedVfx != null)
			{
				_trueFinalBossDefeatedVfx.gameObject.SetActive(active);
			}
			
		}
    }
}
