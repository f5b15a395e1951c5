/*
 * Declares the contract between the game and the host platform, along with the enums and callback
 * delegates it uses. Identity, avatars, DLC and store pages are reached through one object. Quick
 * queries answer synchronously, while slower work reports back through callbacks, events or Tasks.
 * Save files go through the separate ISaveDataFileSystem it exposes. SetGameStateManager and
 * SetScreenManager hand the implementation the game's managers, and ReturnToStartScreen is
 * set-only, so only the implementation can invoke that action.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LansaLix.Networking;
using UnityEngine;

namespace LansaLix
{
    /// <summary>
    /// Only the avatar delegate carries data; the others take no arguments, so handlers must query
    /// the service again for the new state.
    /// </summary>
    public delegate void OnAvatarImageFound(string playerId, Texture2D avatarImage);
    public delegate void OnPlayerIDChanged();
    public delegate void OnPlayerIDInitialized();
    public delegate void OnPlayerDisplayInfoChanged();
    public delegate void OnPlayerSigningOut();
    public delegate void OnDlcOwnershipChanged();

    /// <summary>
    /// What the game asks of the platform it runs on: the player's identity, storage, DLC, store
    /// pages and the features the platform supports. AppManager.PlatformServices holds the one in
    /// use.
    /// </summary>
    public interface IPlatformServices
    {
        void InitializePlatform();
        void UpdatePlatform();

        ISaveDataFileSystem SaveDataFileSystem { get; }
        IMultiplayerActivity MultiplayerActivity { get; }
        ISaveDir SaveDir { get; }

        void GetAuthSessionTicket(Action<string> onSuccess, Action<string> onFailure = null);
        bool HasPlayerID();
        string GetPlayerDisplayName();
        string GetDisplayNameFromFriendPlatformID(string friendPlatformID);
        /// <summary>
        /// The result arrives through onComplete as a nullable NetworkErrorInformation alongside
        /// the dictionary, so callers check the error before relying on the names.
        /// </summary>
        void GetDisplayNamesFromPlatformIDs(string[] platformIds, Action<NetworkErrorInformation?, Dictionary<string, string>> onComplete);
        /// <summary>
        /// Unlike the single-name lookups, this one is asynchronous; includeSelf defaults to true,
        /// so the caller's own ID is included unless false is passed.
        /// </summary>
        Task<string[]> GetFriendPlatformIDs(bool includeSelf = true);
        string GetPlayerUniquePlatformID();
        string GetAlternatePlayerUniquePlatformID();
        bool PlatformHasEverTriedToInitialize();
        bool PlatformIsInitialized();
        void SetGameStateManager(GameStateManager value);
        void SetScreenManager(ScreenManager value);
        /// <summary>
        /// This method returns nothing, so found images can only come back through
        /// AvatarImageFound, whose playerId lets a handler match an image to its request.
        /// </summary>
        void RequestAvatarImageForUsers(string[] platformIds, PlatformAvatarImageSize size);
        bool ShouldSendAnalytics();
        string GetPlatformName();
        string GetAuthorizationPlatformName();
        bool SupportsFeature(PlatformFeature feature);

        event OnAvatarImageFound AvatarImageFound;
        event OnPlayerIDChanged PlayerIDChanged;
        event OnPlayerIDInitialized PlayerIDInitialized;
        event OnPlayerDisplayInfoChanged PlayerDisplayInfoChanged;
        event OnPlayerSigningOut PlayerSigningOut;

        bool IsDlcInstalled(DLC dlc);
        void ShowAcquirePlayerIdDialog(ScreenManager screenManager, Action callbackUserAcquired = null);
        Action ReturnToStartScreen { set; }
        void CheatClearPlayerID();
        IRunHistoryData CreateEmptyRunHistory();
        bool HasFixedResolution();
        bool HasFixedFrameRate();
        bool HasFixedGraphicsQuality();
        bool IsForcedFullscreen();
        GraphicsSettingsManager.GraphicsQuality GetGraphicsQuality();
        bool ShouldHighlightPlayerInMultiplayer(string platformId);
        bool OpenUserInfo(string userID);
        CrossScenePrefabList.PlatformRestrictions GetPlatformRestrictionsAllowed();
        bool IsSuppressingFileIOErrors();
        InputDeviceType GetInitialInputDeviceType();
        PreferencesManager.UIScaleMode GetInitialUIScaleMode();
        void GetNetworkAvailability(bool wasExplicitUserAction, Action<NetworkAvailabilityResponse> callback);
        bool TryShowVirtualKeyboard(string fieldTitle, string fieldDescription, string existingText, Action<string> callback);
        bool HasPlayerSignedOut();
        string GetDlcRuntimePath(DLC dlc);
        /// <summary>
        /// onComplete receives the bool later, while TryShowStoreInfo returns its bool at once.
        /// </summary>
        void TryShowDlcInfo(DLC dlc, Action<bool> onComplete);
        bool TryShowStoreInfo();
        string GetAuthenticationToken();
        bool IsPlayerIDNeededForPlay();
        bool IsOkToMakeNetworkRequests();
        bool IsFeedbackCtaAllowed();
        FmvPlatformEncoding GetFmvPlatformEncoding();
    }

    /// <summary>
    /// Platform services that can start the game from a save picked in the editor.
    /// </summary>
    public interface ILaunchSaveFileFromEditor
    {
    }

    /// <summary>
    /// Platform services that keep activities (progress cards) for the player.
    /// </summary>
    public interface IActivityState
    {
        void TriggerResetAllActivities();
        void TriggerPlayCampaignSetActivityStarted();
        void TriggerPlayCampaignSetActivityComplete();
        void TriggerPlayCampaignSetActivityAbandoned();
        void TriggerPlayCampaignSetActivityFailed();
    }

    /// <summary>
    /// Flags: SupportsFeature asks whether all the flags given are supported.
    /// </summary>
    [Flags]
    public enum PlatformFeature
    {
        /// <summary>
        /// Each member is a separate bit, so values combine with | and are tested with &amp;. None
        /// is 0, the empty set, so testing any value against None always gives zero.
        /// </summary>
        None = 0,
        BackupFiles = 1 << 0,
        UploadFileCache = 1 << 1,
        QuitGame = 1 << 2,
        KeyRemapping = 1 << 3,
        MouseAndKeyboard = 1 << 4,
        ManualConfigFiles = 1 << 5,
        DiscordRedirect = 1 << 6,
        PlaceholderAvatars = 1 << 7,
        ShowDlcAdvertisement = 1 << 8,
        ShowFileIOErrorDialog = 1 << 9,
        FirstTimeSettings = 1 << 10,
        MuteMusicOnTransitions = 1 << 11,
        UserLogin = 1 << 12,
        AllowUserSwitching = 1 << 13,
        DisplayNameAuthority = 1 << 14,
        SafeZoneAdjustment = 1 << 15,
        RefreshRateCap = 1 << 16,
        ThrottleRequests = 1 << 17,
        RequireMultiplayerPlatformIndicator = 1 << 18,
        Friends = 1 << 19,
        /// <summary>
        /// With an int underlying type, shifts up to 1 &lt;&lt; 30 stay positive, and each new
        /// feature needs its own unused shift so that combined values stay unambiguous.
        /// </summary>
        AuthTickets = 1 << 20,
    }

    /// <summary>
    /// Declared without values, so Small, Medium and Large are 0, 1 and 2, and reordering them
    /// changes their numbers.
    /// </summary>
    public enum PlatformAvatarImageSize
    {
        Small,
        Medium,
        Large,
    }

    public enum NetworkAvailabilityResponse
    {
        /// <summary>
        /// Online is 0, which makes it the default value of this enum.
        /// </summary>
        Online,
        Offline,
        RequireOnlineAccount,
    }

    /// <summary>
    /// The video encodings a build carries, one flag per platform family.
    /// </summary>
    [Flags]
    public enum FmvPlatformEncoding
    {
        None = 0,
        /// <summary>
        /// PC is the only encoding bit declared; None means no encoding is carried.
        /// </summary>
        PC = 1 << 0,
    }

    /// <summary>
    /// The content packs; Base is the game without any.
    /// </summary>
    public enum DLC
    {
        None = 0,
        /// <summary>
        /// Base aliases None, so both are 0 and compare equal. A switch cannot list them as
        /// separate cases, and ToString may print either name.
        /// </summary>
        Base = None,
        /// <summary>
        /// These are plain values, not flags, so a DLC value names one pack.
        /// </summary>
        Railforged = 1,
    }

    /// <summary>
    /// File access for save data, which a platform may do asynchronously.
    /// </summary>
    public interface ISaveDataFileSystem
    {
        /// <summary>
        /// ClearWriteCache is synchronous while FlushWriteCache returns a Task; awaiting that Task
        /// is how a caller knows the flush has finished.
        /// </summary>
        void ClearWriteCache();
        Task FlushWriteCache();
        Task DirectoryCreate(string path);
        Task DirectoryDelete(string path, bool recursive);
        Task<bool> DirectoryExists(string path);
        Task FileCopy(string fromPath, string toPath, bool overwrite = false);
        /// <summary>
        /// reserveSize defaults to 0, so callers that omit it ask for no reserved space.
        /// </summary>
        Task FileCreateEmpty(string path, int reserveSize = 0);
        Task FileDelete(string path);
        Task<bool> FileExists(string path);
        Task FileMove(string fromPath, string toPath);
        Task<string> ReadAllText(string path);
        Task<byte[]> GetFileBytes(string path);
        Task WriteAllText(string path, string textToWrite);
        Task WriteAllTextWithBackup(string path, string textToWrite);
        Task WriteAllTextWithCacheAndBackup(string path, string textToWrite);
    }
}
