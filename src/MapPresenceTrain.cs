/*
 * A map train standing for a set of users kept by name and shown as one entry each. It fades in
 * when it appears at a path position. Once the last user leaves, it fades out and then passes
 * itself to the optional callback. Any running fade is killed before a new one starts, so only one
 * runs at a time.
 */
using DG.Tweening;
using LansaLix;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public sealed class MapPresenceTrain : MapTrain
{
    private static float FADE_IN_OUT_DURATION = 0.5f;
    
    [SerializeField] private CanvasGroup fadeGroup;
    [SerializeField] private LayoutGroup entryRoot;
    
    private List<TrainUser> trainUsers = new List<TrainUser>();
    
    public bool Stale { get; set; }
        
    private Tween fadeTween;

    public override void KillTweens()
    {
        base.KillTweens();

        KillFadeTween();
    }

    private void KillFadeTween()
    {
        fadeTween?.Kill();
        fadeTween = null;
    }

    public void AddUser(TrainUser trainUser)
    {
        // A name already present is ignored, so duplicates never reach the list or the label.
        int index = trainUsers.FindIndex(u => u.Name == trainUser.Name);
        if (index < 0) 
        {
            trainUsers.Add(trainUser);
            RefreshLabel();
        }
    }

    public void RemoveUser(string name, Action<MapPresenceTrain> callbackIfEmpty = null)
    {
        int index = trainUsers.FindIndex(u => u.Name == name);
        if (index >= 0)
        {
            trainUsers.RemoveAt(index);
            if (trainUsers.Count == 0)
            {
                // Removing the last user fades out without refreshing, so the entries still show
                // while fading.
                FadeOut(callbackIfEmpty);
            }
            else
            {
                RefreshLabel();
            }
        }
    }
    
    public bool HasUsersBesides(TrainUser trainUser)
    {
        // True when anyone else rides: users A and B give true for A, only A gives false for A,
        // and an empty train gives false.
        return trainUsers.Count > 1 || ( trainUsers.Count == 1 && trainUsers[0].Name != trainUser.Name );
    }
    
    public void AppearAt(MapPath.SectionPos pos)
    {
        SetPosition(pos);
        FadeIn();
    }

    private void FadeIn()
    {
        KillFadeTween();
        // Without a fade group, the train shows at once with no tween.
        if (fadeGroup == null)
        {
            return;
        }

        fadeGroup.alpha = 0;
        fadeTween = fadeGroup.DOFade(1, FADE_IN_OUT_DURATION).SetEase(Ease.OutQuad);
    }
    
    private void FadeOut(Action<MapPresenceTrain> callback = null)
    {
        KillFadeTween();
        if (fadeGroup == null)
        {
            return;
        }
        
        fadeTween = fadeGroup.DOFade(0, FADE_IN_OUT_DURATION)
                             .SetEase(Ease.InQuad)
                             .OnComplete(() =>
                             {
                                 callback?.Invoke(this);
                             });
    }

    private void RefreshLabel()
    {
        entryRoot.PopulateViewList<TrainUser, MapPresenceTrainEntry>(trainUsers, true);
    }
}
