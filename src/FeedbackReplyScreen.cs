/*
 * Top-priority screen without a HUD that shows the feedback reply dialog and initializes it
 * together with the screen. Input goes to the dialog first; a close input not handled there closes
 * the screen.
 */
using LansaLix;
using LansaLix.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using static InputManager;

public sealed class FeedbackReplyScreen : UIScreen, IProvider {
  [SerializeField] private FeedbackReplyDialog feedbackReplyDialog;


  public override ScreenName GetScreenName() {
    return ScreenName.FeedbackReply;
  }

  public override Hud.State GetHudState() {
    return Hud.State.NONE;
  }
  public override ScreenManager.ScreenPriority GetScreenPriority() {
    return ScreenManager.ScreenPriority.Top;
  }
  protected override void Initialize() {
    Log.Info(LogGroups.Gameflow, "Entered Feedback Reply Screen");
    base.Initialize();
    feedbackReplyDialog.Initialize();
  }
  /// <summary>
  /// Returns true on every path, so this screen consumes all input whether or not anything handled
  /// it.
  /// </summary>
  public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
    if (feedbackReplyDialog.ApplyScreenInput(mapping, triggeredUI, triggeredMappingID))
      return true;

    if (InputHelper.IsCloseInput(triggeredMappingID)) {
      Close();
      return true;
    }
    return true;
  }
}
