using System.Collections.Generic;
using LansaLix;
using TMPro;
using UnityEngine;

/// <summary>
/// Plays a character dialogue phrase by phrase: each click or submit shows the next phrase with
/// its speaker's name. After the last phrase the dialogue can be recorded as completed and its
/// story reward given, and the screen closes.
/// </summary>
public sealed class CharacterDialogueScreen : UIScreen
{
    [SerializeField] private TextMeshProUGUI speakerLabel;
    [SerializeField] private TextMeshProUGUI phraseLabel;

    private DialogueData dialogueData;
    private StoryProgressionReward reward;
    private bool recordCompletion;
    private DLC dlc;
    private int phraseIndex;

    public override ScreenName GetScreenName()
    {
        return ScreenName.CharacterDialogue;
    }

    public override Hud.State GetHudState()
    {
        return Hud.State.NONE;
    }

    /// <summary>
    /// Starts the dialogue at its first phrase. With recordCompletion the dialogue is marked as
    /// completed for the DLC when it ends, and the reward, if any, is given.
    /// </summary>
    public void ShowDialogue(DialogueData dialogueData, StoryProgressionReward reward, bool recordCompletion, DLC dlc)
    {
        this.dialogueData = dialogueData;
        this.reward = reward;
        this.recordCompletion = recordCompletion;
        this.dlc = dlc;
        phraseIndex = 0;
        ShowPhraseOrFinish();
    }

    public override bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (dialogueData != null && (triggeredMappingID.IsClickInput(mapping) || triggeredMappingID.IsCloseInput()))
        {
            phraseIndex++;
            ShowPhraseOrFinish();
        }
        // Nothing reaches the screens underneath while the dialogue plays.
        return true;
    }

    private void ShowPhraseOrFinish()
    {
        IReadOnlyList<DialoguePhrase> phrases = dialogueData.GetPhrases();
        if (phrases == null || phraseIndex >= phrases.Count)
        {
            Finish();
            return;
        }
        DialoguePhrase phrase = phrases[phraseIndex];
        speakerLabel.SetTextSafe(GetSpeakerName(phrase.GetSpeakerId()), false);
        phraseLabel.SetTextSafe(phrase.GetLocalizedText(), false);
    }

    private string GetSpeakerName(string speakerId)
    {
        foreach (DialogueCharacterData character in dialogueData.GetReferencedCharacterDatas())
        {
            if (character != null && character.GetID() == speakerId)
            {
                return character.GetNameKey().Localize();
            }
        }
        return string.Empty;
    }

    private void Finish()
    {
        if (recordCompletion)
        {
            SaveManager saveManager = allGameManagers.GetSaveManager();
            saveManager.GetMetagameSave().SetDialogueCompleted(dialogueData.GetID(), dlc);
            if (reward != null)
            {
                saveManager.GiveStoryProgressionReward(reward);
            }
        }
        dialogueData = null;
        reward = null;
        Close();
    }
}
