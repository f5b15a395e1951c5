/*
 * Starts and restarts the analytics session for the current platform player. Update polls every
 * frame until DepInjector has supplied a save manager and platform services and the platform
 * reports it has tried to initialize. At that point it builds the static User, initializes
 * tracking or the no-op mode, and requests an API authorization token, whose callback tracks a
 * boot event. Player ID events tear this down and try again, and Update keeps retrying if the
 * platform is not ready yet.
 */
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.Networking;
using LansaLix.Analytics;

public class AnalyticsManager : MonoBehaviour, IClient
{
    /// <summary>
    /// These are static so other code can read them without a reference. ApiAuthorizationData is
    /// set in GetAuthorizationToken and User in InitializeAnalytics. User returns to default on
    /// uninitialize, while ApiAuthorizationData keeps its last value.
    /// </summary>
    public static ApiAuthorizationData ApiAuthorizationData { get; private set; }
    public static AnalyticsUser User { get; private set; }
    
    /// <summary>
    /// Stops initialization from running again every frame. It is set as soon as both
    /// initialization steps have been started, even though the token request may still be pending.
    /// </summary>
    private bool _initialized;
    private SaveManager _saveManager;
    private IPlatformServices _platformServices;
    
    private void Start()
    {
        // Both the change and the first-initialization events go to the same handler, which
        // uninitializes and then retries.
        AppManager.PlatformServices.PlayerIDChanged += HandleUserIdChanged;
        AppManager.PlatformServices.PlayerIDInitialized += HandleUserIdChanged;
        
        DepInjector.AddClient(this);
    }

    private void OnDestroy()
    {
        AppManager.PlatformServices.PlayerIDChanged -= HandleUserIdChanged;
        AppManager.PlatformServices.PlayerIDInitialized -= HandleUserIdChanged;
        
        DepInjector.Remove(this);
    }

    private void Update()
    {
        // Polling covers the case where providers or the platform become ready without any player
        // ID event firing.
        TryToInitialize();
        
        LansaLix.Analytics.Analytics.Update();
    }

    public void NewProviderAvailable(IProvider newProvider)
    {
        DepInjector.MapProvider(newProvider, ref _saveManager);
        DepInjector.MapProvider(newProvider, ref _platformServices);
    }

    public void NewProviderFullyInstalled(IProvider newProvider)
    {
    }

    public void ProviderRemoved(IProvider removeProvider)
    {
    }

    private bool ReadyToInitialize()
    {
        // proceed if we haven't inited, and we aren't already include none analytics
        if (LansaLix.Analytics.Analytics.IsNone() || !LansaLix.Analytics.Analytics.Initialized)
        {
            // We always init, but when we don't include analytics, we do nothing

            if (_saveManager != null && _platformServices != null && _platformServices.PlatformHasEverTriedToInitialize())
            {
                // A platform without a player ID that does not need one for play is ready at once.
                // One that needs an ID waits until HasPlayerID is true.
                return _platformServices.HasPlayerID() || !_platformServices.IsPlayerIDNeededForPlay();
            }
        }

        return false;
    }
    
    private void TryToInitialize()
    {
        if (!_initialized && ReadyToInitialize())
        {
            InitializeAnalytics();
            InitializeApiAuthorization();
            _initialized = true;
        }
    }
    
    private void TryToUnInitialize()
    {
        if (_initialized)
        {
            UnInitializeAnalytics();
            _initialized = false;
        }
    }

    private void HandleUserIdChanged()
    {
        // Uninitializing first means the next initialization builds a fresh User from the new ID.
        // If the platform is not ready yet, Update retries on later frames.
        TryToUnInitialize();
        TryToInitialize();
    }

    private void InitializeAnalytics()
    {
        User = new AnalyticsUser(_platformServices.GetPlayerUniquePlatformID(), _platformServices.GetPlayerDisplayName());

        Log.Info(LogGroups.Network, $"Analytics Init: User Id: {User.UserId}, User name: {User.FriendlyName}");
        
        // always init after we determine if we will or wont send analytics, but if it wont send, we still need to init
        if (IncludeAnalyticsTracking())
        {
            Analytics.Init();

            AnalyticsEvent.CommonProperties commonProperties = new()
            {
                producerType = AnalyticsEvent.ProducerType.Client,
                buildNumber = AppManager.BuildNumber,
                producerId = User.UserId,
            };
            
            Analytics.SetCommonProperties(commonProperties);            
        }
        else
        {
            Analytics.InitNone();
        }
    }

    private void UnInitializeAnalytics()
    {
        // User's properties are null from here until the next InitializeAnalytics.
        User = default;

        Analytics.InitNone();
    }

    private void InitializeApiAuthorization()
    {
        if (_platformServices.SupportsFeature(PlatformFeature.AuthTickets))
        {
            // The ticket request is asynchronous. On success the encoded ticket is passed on; on
            // failure the error is logged and the token is still requested without a ticket.
            _platformServices.GetAuthSessionTicket(encodedTicket =>
            {
                GetAuthorizationToken(encodedTicket);
            }, result =>
            {
                Log.Error(LogGroups.Network, $"Getting session auth ticket failed: {result}! Requesting auth token without session auth ticket.");
                GetAuthorizationToken();
            });
        }
        else
        {
            GetAuthorizationToken();
        }
    }

    private void GetAuthorizationToken(string sessionTicket = null)
    {
        // sessionTicket is null when the platform lacks auth tickets or the ticket request failed.
        ApiAuthorizationData = new ApiAuthorizationData(
            _platformServices.GetAuthorizationPlatformName(), 
            User.UserId,
            User.FriendlyName,
            AppManager.EnvironmentConfig.ApiKey,
            sessionTicket,
            AppManager.BuildNumber);

        TitanAuthorization.GetAuthorizationToken(false, result =>
        {
            // after authorization, we should send boot. we don't especially care if it succeeded or not (Event will be sent later or dropped)
            Analytics.Track(new AnalyticsEvent.BootEvent());
        },null);
    }

    private bool IncludeAnalyticsTracking()
    {
        // currently it is all or nothing for everything, but slight differences in auth
        return _platformServices.ShouldSendAnalytics();
    }
}

/// <summary>
/// An immutable pair of values. default(AnalyticsUser), which UnInitializeAnalytics assigns, has
/// both properties null.
/// </summary>
public struct AnalyticsUser
{
    public string UserId { get; }
    public string FriendlyName { get; }

    public AnalyticsUser(string userId, string friendlyName)
    {
        UserId = userId;
        FriendlyName = friendlyName;
    }
}
