/*
 * Asset mapping emotes to a sprite and an audio cue name in an editor-reorderable list.
 * GetEmoteDefinition scans the list in order and returns the first matching entry, so a duplicate
 * emote later in the list is never reached.
 */
using System;
using Malee;
using UnityEngine;

[CreateAssetMenu(fileName = "MultiplayerEmoteDefinitionData", menuName = "Hades/MultiplayerEmotes", order = 2509)]
public sealed class MultiplayerEmoteDefinitionData : ScriptableObject
{
	[Serializable]
	private class EmoteDataList : ReorderableArray<Definition>
	{
	}

	[Serializable]
	public sealed class Definition
	{
		[SerializeField]
		public Emote emote;

		[SerializeField]
		public Sprite image;

		[SerializeField]
		public string audioCue;
	}

	[SerializeField]
	[Reorderable(null, "Emotes", null)]
	private EmoteDataList emoteDataList = new EmoteDataList();

	public Definition GetEmoteDefinition(Emote emote)
	{
		foreach (Definition definition in emoteDataList)
		{
			if (definition.emote == emote)
			{
				return definition;
			}
		}
		// Callers get null for any emote that has no entry.
		return null;
	}
}
