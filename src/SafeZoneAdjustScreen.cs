/*
 * Lets the player widen or narrow the screen safe-zone margin by holding increase and decrease
 * controls, saving the value to preferences when the screen closes. The nested Helper turns press
 * and release into held flags, and each frame after initialization it moves the percentage at a
 * fixed rate and broadcasts it, so the layout can follow live.
 */
using LansaLix;
using UnityEngine;

public sealed class SafeZoneAdjustScreen : UIScreen
{
    [SerializeField] 
    private GameUISelectableButton _doneButton;

    private PreferencesManager _preferencesManager;
    
    private Helper _safeZoneAdjustHelper = new Helper();


    public override ScreenName GetScreenName() => ScreenName.SafeZoneAdjust;

    public override Hud.State GetHudState() => Hud.State.NONE;
    public override ScreenManager.ScreenPriority GetScreenPriority() => ScreenManager.ScreenPriority.Top;
    public override IGameUIComponent GetDefaultGameUISelectable() => _doneButton;

    public override void NewProviderAvailable(IProvider newProvider)
    {
        base.NewProviderAvailable(newProvider);

        DepInjector.MapProvider(newProvider, ref _preferencesManager);
    }

    protected override bool CanInitialize()
    {
        return base.CanInitialize() && _preferencesManager != null;
    }

    protected override void Initialize()
    {
        base.Initialize();

        // The helper starts from the saved percentage with both keys released.
        _safeZoneAdjustHelper.Initialize(_preferencesManager.SafeZoneAdjustPct);
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID)
    {
        if (_safeZoneAdjustHelper.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
            return true;

        if (_doneButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            Close();
            return true;
        }

        // Every input counts as handled, including ones that match nothing, while this
        // top-priority screen is open.
        return true;
    }

    /// <summary>
    /// Skipped until Initialize has run, so the helper is not advanced before it holds the saved
    /// value.
    /// </summary>
    private void Update()
    {
        if (!initialized)
            return;

        _safeZoneAdjustHelper.Update();
    }

    /// <summary>
    /// Writes the adjusted value back before closing; without a preferences manager it only closes.
    /// </summary>
    public override void Close()
    {
        if (_preferencesManager != null)
            _preferencesManager.SafeZoneAdjustPct = _safeZoneAdjustHelper.GetSafeZoneAdjustPct();

        base.Close();
    }


    /// <summary>
    /// Shared adjustment logic, also used by the safe-zone intro screen.
    /// </summary>
    public sealed class Helper
    {
        private float _safeZoneAdjustPct;
        private bool _incrKeyDown;
        private bool _decrKeyDown;
        
        private const float PercentPerSec = 0.04f;
        private const float MaxPercent = 0.15f;

        public void Initialize(float initialSafeZoneAdjustPct)
        {
            _safeZoneAdjustPct = initialSafeZoneAdjustPct;
            
            _incrKeyDown = false;
            _decrKeyDown = false;
        }

        public float GetSafeZoneAdjustPct() => _safeZoneAdjustPct;

        public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI,
            InputManager.Controls triggeredMappingID)
        {
            if (triggeredMappingID == InputManager.Controls.SafeZoneIncr)
            {
                // Any other gesture on the control, such as a release, clears the flag; the
                // control counts as handled either way.
                _incrKeyDown = mapping.gestureID == InputGesture.Pressed;

                return true;
            }

            if (triggeredMappingID == InputManager.Controls.SafeZoneDecr)
            {
                _decrKeyDown = mapping.gestureID == InputGesture.Pressed;

                return true;
            }

            return false;
        }

        /// <summary>
        /// With both keys held the two adjustments cancel out, though the signal is still
        /// dispatched twice.
        /// </summary>
        public void Update()
        {
            if (_incrKeyDown)
                UpdateAdjust(1);
            
            if (_decrKeyDown)
                UpdateAdjust(-1);
        }
        
        public void UpdateAdjust(float adjustDir)
        {
            // The frame time is capped at 0.033 s, so one long frame moves the value at most 0.04
            // × 0.033 ≈ 0.0013. At steady frame rates, sweeping the full 0 to 0.15 range takes
            // about 3.75 seconds of holding.
            var dt = Mathf.Clamp(Time.unscaledDeltaTime, 0, 0.033f);
            
            _safeZoneAdjustPct += adjustDir * PercentPerSec * dt;
            
            // The result is kept between 0 and 0.15 before being dispatched.
            _safeZoneAdjustPct = Mathf.Clamp(_safeZoneAdjustPct, 0, MaxPercent);

            CoreSignals.SafeZoneAdjustmentChanged.Dispatch(_safeZoneAdjustPct);
        }
    }
}
