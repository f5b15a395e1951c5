/*
 * Builds the feedback reply dialog from the player messages held by the network caller, adding one
 * reply item for each message still flagged as new and marking each one read once shown. The
 * dialog then opens, and its input only closes it.
 */
using TMPro;
using LansaLix;
using UnityEngine;

public sealed class FeedbackReplyDialog : ScreenDialog
{
    [SerializeField] private FeedbackReplyItem feedbackReplyItem;
    [SerializeField] private Transform         feedbackReplyItemRoot;

    public void Initialize()
    {
        var playerMessages = LansaLix.Networking.NetworkCaller.PlayerMessages;
        // With no messages the dialog still opens, only empty.
        if(playerMessages != null && playerMessages.Length > 0)
        {
            foreach (var message in playerMessages)
            {
                InstantiateFeedbackReplyItems(message);
            }
        }
        
        Open();
    }

    private void InstantiateFeedbackReplyItems(Assets.Scripts.Networking.PlayerMessage message)
    {
        if(message.IsNew)
        {
            var messageItem = Instantiate(feedbackReplyItem,feedbackReplyItemRoot);
            messageItem.InitializeFeedbackReplyItem(message);
            // Each message is marked read right after its item is built.
            message.MarkAsRead();
        }
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (InputHelper.IsCloseInput(triggeredMappingID))
        {
            Close();
            SoundManager.PlaySfxSignal.Dispatch("UI_Cancel");
            return true;
        }
        // All other input is consumed while the dialog is handling input.
        return true;
    }
}
