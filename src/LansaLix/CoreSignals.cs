/*
 * Declares a shared set of static signal objects that any code can reference to raise or listen
 * for engine-wide events without holding a reference to the other side. Each field's generic
 * arguments give the payload type the signal passes, and signals without arguments carry no data.
 */
using System;
using LansaLix;
using Spine;

namespace LansaLix
{
/// <summary>
/// Field initializers create every signal once, before the class is first used. The fields are
/// public and not readonly.
/// </summary>
public static class CoreSignals
    {
        /// <summary>
        /// Carries two InputDeviceType values. Their order is set by whichever code raises the
        /// signal.
        /// </summary>
        public static Signal<InputDeviceType, InputDeviceType> InputModeChanged = new Signal<InputDeviceType, InputDeviceType>();
        public static Signal ControlMappingChanged = new Signal();

        public static Signal<CoreInputControlMapping> ControlMappingTriggered = new Signal<CoreInputControlMapping>();
        public static Signal<GamepadDevice> GamepadAdded = new Signal<GamepadDevice>();
        public static Signal<GamepadDevice> GamepadRemoved = new Signal<GamepadDevice>();
        public static Signal GamepadTypeChanged = new Signal();
        
        public static Signal CameraUpdated = new Signal();
        public static Signal CameraArrivedAtDestination = new Signal();
        public static Signal CameraLookingAtDestinationDirection = new Signal();
        
        public static Signal HideAllTooltips = new Signal();
        public static Signal<bool> ShowSecondaryTooltips = new Signal<bool>();
        
        public static Signal AdaptiveMusicBoardUpdated = new Signal();
        
        /// <summary>
        /// The payload is the damage type, so listeners can choose a sound per type.
        /// </summary>
        public static Signal<Damage.Type> DamageAppliedPlaySound = new Signal<Damage.Type>();
        
        public static Signal<CharacterState> BossSpawnedSignal = new Signal<CharacterState>();
        
        public static Signal LanguageChanged = new Signal();

        /* UI */

        public static Signal ScrollSensitivityChanged = new Signal();
        
        /* FILE IO */
        public static Signal CorruptAssetSignal = new Signal();
        /// <summary>
        /// The string payload is the only error detail listeners receive.
        /// </summary>
        public static Signal<string> FileIOErrorSignal = new Signal<string>();
        public static Signal<float> SafeZoneAdjustmentChanged = new Signal<float>();
        public static Signal QuittingApplicationSignal = new Signal();
    }
    
}
