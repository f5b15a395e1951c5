/*
 * Polls the four XInput controller slots each Update, creating an XGamepadDevice with the shared
 * layout when a slot becomes connected and removing it when it disconnects, then updates every
 * tracked device. Init runs one poll so controllers present at start are registered.
 */
using LansaLix;
using UnityEngine;
using XInputDotNetPure;

public class XGamepadManager : GamepadManager {
  private GamepadLayout layout;

  /// <summary>
  /// Indexed by XInput player slot; null means no device is tracked for that slot.
  /// </summary>
  private XGamepadDevice[] devices = new XGamepadDevice[4];
  public XGamepadManager(GamepadLayout layout) {
    this.layout = layout;
  }

  public override GamepadIconSet GetGamepadIconSet() {
    return GamepadIconSet.XboxSeries;
  }

  public override void Init() {
    this.Update();
  }
  public override void Update() {
    for (int i = 0; i < 4; i++) {
      XInputDotNetPure.GamePadState state = XInputDotNetPure.GamePad.GetState((XInputDotNetPure.PlayerIndex)i);
      if (state.IsConnected) {
        if (this.devices[i] == null) {
          XGamepadDevice xgamepadDevice = new XGamepadDevice(this.layout);
          xgamepadDevice.deviceId = i;

          this.devices[i] = xgamepadDevice;

          this.AddDevice(xgamepadDevice);
        }
      }
      else if (this.devices[i] != null) {
        this.RemoveDevice(this.devices[i]);
        this.devices[i] = null;
      }
    }

    for (int i = 0; i < this.devices.Length; i++) {
      if (this.devices[i] != null) {
        this.devices[i].Update();
      }
    }
  }
}
