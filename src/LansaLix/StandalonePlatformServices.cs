/*
 * Supplies the platform services for desktop and editor builds, which have no friends list,
 * sign-in or avatars, so most queries return fixed answers. InitializePlatform must run before the
 * rest is used. It picks the editor or standalone save directory, then reads the stored player ID
 * from that directory or creates a GUID-based ID and writes it there, and finally registers this
 * object with DepInjector. The resulting ID is what the display-name, unique-ID and friend-list
 * queries return. Feature checks read a flag set that subclasses can override, as they can the ID
 * and several virtual queries.
 */
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using LansaLix.Logging;
using LansaLix.Loading;
using LansaLix.Networking;
using UnityEngine;
using UnityEngine.Networking;
using System;
using UnityEngine.AddressableAssets;

namespace LansaLix
{
    public class StandalonePlatformServices : IPlatformServices, ILaunchSaveFileFromEditor, IProvider
    {
        private const string FilenameForStoredUserId = "standalone-uid.txt";

        public virtual void InitializePlatform()
        {
            // The save directory has to be chosen first, because the user ID file path on the next
            // lines is built from it.
            _saveDir = Application.isEditor ? new SaveDirEditor(AppManager.EnvironmentConfig.Environment) : new SaveDirStandalone(AppManager.EnvironmentConfig.Environment);
            // Clears the editor launch state, so TryGetEditorSaveGameLaunchState reports false
            // after initialization.
            InitializeEditorSaveGameLaunchState();
            try
            {
                var filepathForStoredUserId = Path.Combine(_saveDir.GetUserIdFileDirectory(), FilenameForStoredUserId);
                // The file calls are waited on here, so PlatformUserId is set before this method
                // goes on to register the provider.
                if (TaskUtil.WaitForResult(_saveFileSystem.FileExists(filepathForStoredUserId)))
                {
                    PlatformUserId = TaskUtil.WaitForResult(_saveFileSystem.ReadAllText(filepathForStoredUserId));
                }
                else
                {
                    CreateUniquePlayerID();
                    // When no ID file was found, its folder may be missing too, so the folder is
                    // created before the write.
                    _saveFileSystem.DirectoryCreate(Path.GetDirectoryName(filepathForStoredUserId)).Wait();
                    _saveFileSystem.WriteAllText(filepathForStoredUserId, PlatformUserId).Wait();
                }
            }
            catch (Exception e)
            {
                // Any failure in reading, creating or writing lands here. The result is a fresh ID
                // that is not stored, and it replaces any ID already made inside the try.
                Log.Error(LogGroups.Network, e.ToString());
                CreateUniquePlayerID();
            }
            // Registration comes last, so the player ID is already set on every path, including
            // the failure path.
            DepInjector.AddProvider(this);
        }

        public void UpdatePlatform()
        {
            // No op for standalone
        }

        #region Getters

        public ISaveDataFileSystem SaveDataFileSystem { get { return _saveFileSystem;} }
        public IMultiplayerActivity MultiplayerActivity { get { return _multiplayerActivity; } }
        public ISaveDir SaveDir { get { return _saveDir; } }

        #endregion

        #region PlatformServicesCommands

        public void GetAuthSessionTicket(Action<string> onSuccess, Action<string> onFailure = null)
        {
            // No-op
        }

        public bool HasPlayerID()
        {
            return true;
        }

        public string GetPlayerDisplayName()
        {
            return PlatformUserId;
		}

        public string GetDisplayNameFromFriendPlatformID(string friendPlatformID)
        {
            return string.Empty;
        }

        public void GetDisplayNamesFromPlatformIDs(string[] platformIds, System.Action<NetworkErrorInformation?, Dictionary<string, string>> onComplete)
        {
            // No-op
        }

        /// <summary>
        /// With no friends list, the only known ID is the player's own. includeSelf true gives a
        /// one-element array holding it, false gives an empty array, and both come back as
        /// already-completed tasks.
        /// </summary>
        public Task<string[]> GetFriendPlatformIDs(bool includeSelf = true)
        {
            string[] result;
            if (includeSelf)
            {
                result = new[] { PlatformUserId };
            } else
            {
                result = new string[0];
            }
            return Task.FromResult(result);
        }

        public string GetPlayerUniquePlatformID()
        {
            return PlatformUserId;
        }

        public string GetAlternatePlayerUniquePlatformID()
        {
            return null;
        }

        public bool PlatformHasEverTriedToInitialize()
        {
            return true;
        }

        public bool PlatformIsInitialized()
        {
            return true;
        }

        public void SetGameStateManager(GameStateManager value)
        {
            // No-op
        }

        public void SetScreenManager(ScreenManager value)
        {
            // No-op
        }

        public void RequestAvatarImageForUsers(string[] platformIds, PlatformAvatarImageSize size)
        {

        }

        public bool ShouldSendAnalytics()
        {
            return false;
        }

        public virtual string GetPlatformName()
        {
            return Application.isEditor ? "Editor" : "Standalone";
        }
        
        /// <summary>
        /// The authorization name matches the platform name, so it is "Editor" inside the editor
        /// and "Standalone" otherwise.
        /// </summary>
        public string GetAuthorizationPlatformName()
        {
            return GetPlatformName();
        }

        /// <summary>
        /// True only when every bit of the requested value is set in Features. QuitGame |
        /// KeyRemapping passes because both flags are in the default set, but adding any flag
        /// outside that set makes the result false. A zero value always passes.
        /// </summary>
        public bool SupportsFeature(PlatformFeature feature)
        {
            return (Features & feature) == feature;
        }

        public event OnAvatarImageFound AvatarImageFound;
		public event OnPlayerIDChanged PlayerIDChanged;
		public event OnPlayerIDInitialized PlayerIDInitialized;
        public event OnPlayerDisplayInfoChanged PlayerDisplayInfoChanged;
        public event OnPlayerSigningOut PlayerSigningOut;
        public event OnDlcOwnershipChanged DlcOwnershipChanged;

        private void CreateUniquePlayerID()
        {
            // Builds the ID as "SSGuid-" followed by the GUID's default hyphenated text, so each
            // call gives a new ID. It is used both as the unique ID and as the display name.
            PlatformUserId = $"SSGuid-{Guid.NewGuid()}";
        }

        #endregion

        #region Emulation/Testing functions of platformer services

        /// <summary>
        /// Ownership of a DLC comes from a store, and this platform has none, so no DLC counts as
        /// installed and content gated on DLC stays locked.
        /// </summary>
        public bool IsDlcInstalled(DLC dlc)
        {
            return false;
        }

        public void ShowAcquirePlayerIdDialog(ScreenManager screenManager, System.Action callbackUserAcquired)
        {
            // This platform has no dialog for acquiring a player ID, so any call throws.
            throw new System.NotSupportedException();
        }

        public Action ReturnToStartScreen { set { } }

        public void CheatClearPlayerID()
        {

        }

        public IRunHistoryData CreateEmptyRunHistory()
        {
            return new RunHistoryDataJson(100);
        }

		#endregion

		public bool HasFixedResolution()
        {
            return false;
        }

        public bool HasFixedFrameRate()
        {
            return false;
        }

		public virtual bool HasFixedGraphicsQuality()
		{
			return false;
		}

		public bool IsForcedFullscreen()
        {
            return false;
        }

        /// <summary>
        /// Each call returns a newly created default quality instead of a stored setting.
        /// </summary>
        public GraphicsSettingsManager.GraphicsQuality GetGraphicsQuality() => GraphicsSettingsManager.GraphicsQuality.CreateDefault();

        public virtual bool ShouldHighlightPlayerInMultiplayer(string platformId)
		{
			return false;
		}

		public bool OpenUserInfo(string userID)
		{
			return false;
		}

		public CrossScenePrefabList.PlatformRestrictions GetPlatformRestrictionsAllowed()
		{
			return CrossScenePrefabList.PlatformRestrictions.StandaloneDesktop;
		}

		public bool IsSuppressingFileIOErrors()
		{
			return false;
		}

		public InputDeviceType GetInitialInputDeviceType()
		{
			return InputDeviceType.Mouse;
		}

		public PreferencesManager.UIScaleMode GetInitialUIScaleMode()
		{
			return PreferencesManager.UIScaleMode.Default;
		}

        public void GetNetworkAvailability(bool wasExplicitUserAction, Action<NetworkAvailabilityResponse> callback)
        {
            // Reports online at once, on the caller's thread. A null callback is skipped.
            callback?.Invoke(NetworkAvailabilityResponse.Online);
        }

        public bool TryShowVirtualKeyboard(string fieldTitle, string fieldDescription, string existingText, Action<string> callback)
        {
            return false;
        }

        public bool HasPlayerSignedOut() => false;

        public string GetDlcRuntimePath(DLC dlc) => Addressables.RuntimePath;

        public bool IsDlcAvailableToBuy(DLC dlc) => true;

        /// <summary>
        /// The callback runs immediately with false, because no DLC info page can be shown.
        /// </summary>
        public void TryShowDlcInfo(DLC dlc, Action<bool> onComplete) => onComplete(false);
        public bool TryShowStoreInfo() => false;

        public string GetAuthenticationToken() => null;

        public bool IsPlayerIDNeededForPlay() => true;

        public bool IsOkToMakeNetworkRequests() => true;

        public bool IsFeedbackCtaAllowed() => true;

        public FmvPlatformEncoding GetFmvPlatformEncoding() => FmvPlatformEncoding.PC;

        public string GetPlatformLanguage() => string.Empty;

        /// <summary>
        /// Set only by InitializePlatform in this class. Subclasses can override where the ID is
        /// kept.
        /// </summary>
        protected virtual string PlatformUserId { get; set; }

        /// <summary>
        /// The default flag set that SupportsFeature checks. A subclass can override or reassign it
        /// to change which features the game offers.
        /// </summary>
        protected virtual PlatformFeature Features { get; set; } =
            PlatformFeature.BackupFiles |
            PlatformFeature.UploadFileCache |
            PlatformFeature.QuitGame |
            PlatformFeature.KeyRemapping |
            PlatformFeature.MouseAndKeyboard |
            PlatformFeature.ManualConfigFiles |
            PlatformFeature.DiscordRedirect |
            PlatformFeature.PlaceholderAvatars |
            PlatformFeature.ShowDlcAdvertisement |
            PlatformFeature.ShowFileIOErrorDialog |
            PlatformFeature.FirstTimeSettings;

		/// <summary>
		/// Created when the object is constructed, so it can already be used while
		/// InitializePlatform reads the ID file.
		/// </summary>
		SaveDataFileSystemPC _saveFileSystem = new SaveDataFileSystemPC();
        MultiplayerActivityStub _multiplayerActivity = new MultiplayerActivityStub();
		private ISaveDir _saveDir;
        private EditorSaveGameLaunchParameters editorSaveGameLaunchState;

        private void InitializeEditorSaveGameLaunchState()
        {
            editorSaveGameLaunchState = null;
        }

        /// <summary>
        /// Follows the Try pattern: the out value is the stored state, and the return is false
        /// whenever that state is null.
        /// </summary>
        public bool TryGetEditorSaveGameLaunchState(out EditorSaveGameLaunchParameters state)
        {
            state = editorSaveGameLaunchState;
            return state != null;
        }

        public void ClearEditorSaveGameLaunchState()
        {
            editorSaveGameLaunchState = null;
        }
    }
}
