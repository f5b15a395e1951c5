/*
 * Holds authored subtitle cues, each with a start time, a duration and a localization key; the
 * asset exposes them as a read-only list. SubtitlesPlayer scans this list forward, so cues must be
 * in ascending Time order.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

[Serializable]
public sealed class SubtitleData
{
    public float Time => _time;
    public float Duration => _duration;

    public string TextLocKey => _textLocKey;

    [SerializeField]
    private float _time;

    [SerializeField]
    private float _duration;

    [SerializeField]
    [LocalizedTextKey(false, true)]
    private string _textLocKey;
}

[CreateAssetMenu(fileName = "SubtitlesData", menuName = "Hades/SubtitlesData", order = 2508)]
public sealed class SubtitlesData : ScriptableObject
{
    public IReadOnlyList<SubtitleData> Subtitles => _subtitles;

    [SerializeField]
    private List<SubtitleData> _subtitles = new List<SubtitleData>();
}
