using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;
using Ink.Runtime;
using LansaLix;
using UnityEngine;
using UnityEngine.Serialization;

[System.Serializable]
public class StoryChoiceRecord
{
    // Using a list of just choice IDs because serializing ink types is not supported by the project.
    public List<int> seenChoices;

    public StoryChoiceRecord()
    {
        seenChoices = new List<int>();
    }

    /// <summary>
    /// Returns true only the first time a choice is recorded; a repeat leaves the list unchanged
    /// and returns false.
    /// </summary>
    public bool SetStoryChoiceSeen(Choice choice)
    {
        int choiceId = choice.id; 
        if (!seenChoices.Contains(choiceId))
        {
            seenChoices.Add(choiceId);
            return true;
        }
        else
        {
            return false;
        }
    }

    public bool GetStoryChoiceSeen(Choice choice)
    {
        return seenChoices.Contains(choice.id);
    }
}
