/*
 * Receiver for an Ink story: each line with speaker, tags and choices, presented choices, and
 * pending rewards when finished.
 */
using Ink.Runtime;
using System.Collections.Generic;

public interface IInkReader
{
	void OnContentReady(string line, StoryCharacterData speaker, List<string> tags, List<Choice> choices);

	void OnChoicesPresented(List<StoryChoiceData> choices);

	void OnStoryFinished(List<RewardData> pendingRewards);
}
