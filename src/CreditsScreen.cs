/*
 * Plays the credits video and leaves when it ends or when cancel is held long enough. Initialize
 * runs once the dependency injector supplies the preferences and save managers; it adds a video
 * player, plays the clip and sets its volume from audio preferences. Update turns held time, from
 * the cancel gesture or the full-screen button, into a fill circle and a skip hint. GoToNextScreen
 * runs the completed action once if one was set, and otherwise returns to the main menu.
 */
using System;
using System.IO;

using LansaLix;
using LansaLix.Loading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class CreditsScreen : UIScreen, IProvider
{
	[SerializeField, AssertNotNull]
	private GameUISelectableButton fullScreenButton;

	[SerializeField, AssertNotNull]
	private Image fillCircle;

	[SerializeField]
	private FmvPathsData fmvPathsData;

	[SerializeField]
	private TMP_Text skipHint;
	
	//Holding Input
	private float timeHeld;

	//Video
	private IVideoPlayer _videoPlayer;

	/// <summary>
	/// Runs instead of returning to the main menu, then is cleared.
	/// </summary>
	private Action creditsCompletedAction;

	// Dependencies
	private PreferencesManager preferencesManager;
	private SaveManager saveManager;

	public override ScreenName GetScreenName()
	{
		return ScreenName.Credits;
	}

	public override Hud.State GetHudState()
	{
		return Hud.State.Hidden;
	}

	protected override void Start()
	{
		base.Start();
		DepInjector.AddProvider(this);
	}

	private void Update()
	{
		if (saveManager != null)
		{
			// Held time comes from this gesture or from the button via ApplyScreenInput, and
			// resets to zero each frame, so a hold must be reported every frame to count.
			if(inputManager.TryGetOverrideGestureSignaledInputButton(InputManager.Controls.Cancel, 0, InputGesture.Held, out CoreInputDataButton result))
			{
				//Check how long a button has been held
				timeHeld = result.timeHeld;
			}

			float timeToHold = saveManager.GetBalanceData().GetAnimationTimingData().holdToSkipDelay;
			
			// Epsilon keeps a zero delay from dividing by zero; 0.5 s held of a 1.5 s delay fills
			// a third.
			fillCircle.fillAmount = Mathf.Clamp01(timeHeld/ (timeToHold + float.Epsilon));
			GameObjectUtil.OrNull(skipHint)?.gameObject.SetActive(fillCircle.fillAmount > 0);
			
			if(timeHeld >= timeToHold)
			{
				GoToNextScreen();
			}

			timeHeld = 0;
		}
	}
	
	protected override void OnDestroy()
	{
		// Unregisters what Start registered with the injector.
		DepInjector.Remove<CreditsScreen>(this);
		base.OnDestroy();
	}

	public override void NewProviderAvailable(IProvider newProvider)
	{
		base.NewProviderAvailable(newProvider);
		DepInjector.MapProvider(newProvider, ref preferencesManager);
		DepInjector.MapProvider(newProvider, ref saveManager);
	}

	protected override bool CanInitialize()
	{
		return base.CanInitialize() && 
			    preferencesManager != null && 
				saveManager != null;
	}

	protected override void Initialize()
	{
		base.Initialize();
		this._videoPlayer = gameObject.AddComponent<VideoPlayerUnity>();
		this._videoPlayer.LoopPointReached += VideoEnded;
		string videoName = "mt_credits.mp4";
		this._videoPlayer.Play(Path.Combine(this.fmvPathsData.GetFullRuntimePath(AppManager.PlatformServices), videoName));
		this._videoPlayer.SetVolume(GetDesiredVolume());
	}
	
	private void VideoEnded(IVideoPlayer player)
	{
		GoToNextScreen();
	}

	/// <summary>
	/// Global volume times music volume, each zero when muted, and zero when unfocused with
	/// background muting on, then halved: global 0.8 and music 0.5 give 0.2.
	/// </summary>
	private float GetDesiredVolume()
	{
		if (preferencesManager == null)
			return 1f;

		float desiredVolume = preferencesManager.GlobalAudioMuted ? 0f : preferencesManager.GlobalAudioVolume;
		if (preferencesManager.MutedInBackground && !Application.isFocused)
			desiredVolume = 0f;
		desiredVolume *= preferencesManager.MusicAudioMuted ? 0f : preferencesManager.MusicAudioVolume;
		desiredVolume *= .5f;
		return desiredVolume;
	}

	public void SetCreditsCompletedAction(Action action)
	{
		this.creditsCompletedAction = action;
	}
	
	private void GoToNextScreen()
	{
		if(_videoPlayer != null)
		{
			// Unhooked before stopping so a later end event cannot call this again.
			_videoPlayer.LoopPointReached -= VideoEnded;
			_videoPlayer.Stop();
		}
		if (creditsCompletedAction != null)
		{
			creditsCompletedAction();
			this.creditsCompletedAction = null;
		}
		else
		{
			screenManager.ReturnToMainMenu();
		}
		
	}

	private void OnApplicationFocus(bool hasFocus)
	{
		// Recomputed on focus change because background muting depends on Application.isFocused.
		_videoPlayer?.SetVolume(GetDesiredVolume());
	}

	public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
	{
		if (fullScreenButton.IsHeld(mapping, triggeredUI, triggeredMappingID))
		{
			this.timeHeld = mapping.GetHeldTime();
			return true;
		}
		// A plain cancel press is consumed here; skipping comes only from the hold tracked in
		// Update.
		if(triggeredMappingID == InputManager.Controls.Cancel)
		{
			return true;
		}
		return false;
	}
}
