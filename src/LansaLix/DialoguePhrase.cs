/*
 * One line of dialogue: a speaker id, its English text and its commands, with the localized text
 * derived from the English text.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

namespace LansaLix
{
	[Serializable]
	public sealed class DialoguePhrase
	{
		[SerializeField] private string speakerId = string.Empty;
		[SerializeField] [LimitDialogueTextNonLoc] private string englishText = string.Empty;
		[SerializeField] private List<DialogueCommand> commands = new List<DialogueCommand>();

		/// <summary>
		/// The commands are copied into this phrase's own list, so later changes to the caller's
		/// list do not reach it; a null list throws.
		/// </summary>
		public DialoguePhrase(string setEnglishText, string setSpeakerId, IReadOnlyList<DialogueCommand> setCommands)
		{
			this.englishText = setEnglishText;
			this.speakerId = setSpeakerId;

			commands.AddRange(setCommands);
		}

		public IReadOnlyList<DialogueCommand> GetCommands()
		{
			return commands;
		}

		public string GetSpeakerId()
		{
			return speakerId;
		}

		public string GetEnglishText()
		{
			return englishText;
		}

		public string GetLocalizedText()
		{
			return englishText.LocalizeInk(null);
		}
	}
}
