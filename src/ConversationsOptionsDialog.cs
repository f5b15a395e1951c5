/*
 * On opening, asks the screen manager to show a character conversation in the configured slot.
 * While the SoulSavior screen is active, it uses the second conversation trigger and the
 * Railforged DLC.
 */
using LansaLix;
using UnityEngine;

public class ConversationsOptionsDialog : GameModeOptionsDialog
{
	[SerializeField]
	private DialogueSlotType dialogueSlot;
	
	public override void Open(OnDialogCompleted callback = null)
	{
		base.Open(callback);
		
		DLC activeScreenDlc = screenManager.GetScreenActive(ScreenName.SoulSavior) ? DLC.Railforged : DLC.None;
		DialogueTriggerType dialogueType = activeScreenDlc == DLC.Railforged ? DialogueTriggerType.MenuConversation2 : DialogueTriggerType.MenuConversation1;
		
		screenManager.TryShowCharacterDialogueScreen(dialogueType, dialogueSlot, activeScreenDlc);
	}
}
