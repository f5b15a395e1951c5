/*
 * Serialized presentation settings pairing a score event with an icon, a sound cue name and a
 * victory flag.
 */
using System;
using UnityEngine;

[Serializable]
public class ScoreEventData
{
    public ScoreEvent scoreEvent;
    public Sprite icon;
    public string scoreSfxCueName;
    public bool isVictoryEvent;
}
