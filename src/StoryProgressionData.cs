/*
 * Asset describing one story step: localized name and description keys, the dialogue to play, a
 * reward, the condition that gates it, and two display flags. Every member is a plain getter over
 * a serialized field. The condition is exposed under two names, and one of them satisfies
 * IHasUnlockCriteria.
 */
using UnityEngine;
using LansaLix;

[CreateAssetMenu(fileName = "StoryProgressionData", menuName = "Hades/Dialogue/StoryProgressionData")]
public sealed class StoryProgressionData : GameData, IHasUnlockCriteria
{
	// ----------------------------------------
	// Fields
	// ----------------------------------------
    
	[SerializeField, LocalizedTextKey] private string nameKey;
	[SerializeField, LocalizedTextKey, LimitDialogueText] private string descriptionKey;
	[SerializeField, AssertNotNull] private DialogueData dialogue = default;
	[SerializeField, Tooltip("If true, this dialogue will never cause the objective widget to display.")] private bool isHiddenObjective = default;
	[SerializeField, Tooltip("If true, this dialogue can also be triggered to play when entering a run setup screen. This is used to ensure this is not missed when leaving the Game Over screen.")] 
	private bool allowPlayingAtRunSetup = default;

	/// <summary>
	/// Reward and condition are initialised with new instances, so a newly created asset returns
	/// non-null values from their getters.
	/// </summary>
	[SerializeField, Tooltip("The reward given after the dialogue is done playing.")] private StoryProgressionReward reward = new StoryProgressionReward();
	[SerializeField, Tooltip("The condition for showing this dialogue and giving reward.")] private UnlockCriteria progressionCondition = new UnlockCriteria();

	// ----------------------------------------
	// Member Methods
	// ----------------------------------------
	
	public string GetNameKey()
	{
		return this.nameKey;
	}
	
	public string GetDescriptionKey()
	{
		return this.descriptionKey;
	}

	public DialogueData GetDialogue()
	{
		return this.dialogue;
	}

	public StoryProgressionReward GetReward()
	{
		return this.reward;
	}

	public UnlockCriteria GetProgressionCondition()
	{
		return this.progressionCondition;
	}
	
	/// <summary>
	/// Returns the same object as GetProgressionCondition.
	/// </summary>
	public UnlockCriteria GetUnlockCriteria()
	{
		return this.progressionCondition;
	}

	public bool IsHiddenObjective()
	{
		return this.isHiddenObjective;
	}
	
	public bool AllowPlayingAtRunSetup()
	{
		return this.allowPlayingAtRunSetup;
	}
	
	/// <summary>
	/// Resolves the name key in English, whatever language is current.
	/// </summary>
	public string Cheat_GetNameEnglish()
	{
		return this.nameKey.LocalizeEnglish();
	}
}
