/*
 * Fills one feedback-and-reply entry from a PlayerMessage. It writes the user ID, the original
 * feedback with its creation time, the reply with its time and the thread reference into their
 * labels.
 */
using Assets.Scripts.Networking;
using TMPro;
using UnityEngine;

public class FeedbackReplyItem : MonoBehaviour {
  [SerializeField] private TextMeshProUGUI userIDLabel;
  [SerializeField] private TextMeshProUGUI feedbackMessageTimestamp;
  [SerializeField] private TextMeshProUGUI feedbackMessage;
  [SerializeField] private TextMeshProUGUI replyMessageTimestamp;
  [SerializeField] private TextMeshProUGUI replyMessage;
  [SerializeField] private TextMeshProUGUI threadReference;

  public void InitializeFeedbackReplyItem(PlayerMessage playerMessage) {
    // A null message returns early and leaves every label as it was.
    if (playerMessage == null) return;


    TextMeshProHelper.SetTextSafe(userIDLabel, playerMessage.PlatformUserId);
    // Both timestamps use their type's default ToString format, not a localized one.
    TextMeshProHelper.SetTextSafe(feedbackMessageTimestamp, playerMessage.OriginalFeedbackCreatedUtc.ToString());
    TextMeshProHelper.SetTextSafe(feedbackMessage, playerMessage.OriginalFeedbackMessage);

    TextMeshProHelper.SetTextSafe(replyMessageTimestamp, playerMessage.CreatedUtc.ToString());
    TextMeshProHelper.SetTextSafe(replyMessage, playerMessage.Message);

    TextMeshProHelper.SetTextSafe(threadReference, playerMessage.ThreadReference);
  }
}
