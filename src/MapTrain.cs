/*
 * Moves a train icon along a MapPath by tweening a single distance value and turning it into a
 * world position on each step. MoveToPosition first snaps the train into the target section when
 * the section index changes. It then tweens currentDistance toward the target's distance, and
 * PositionAlongPath writes both currentDistance and transform.position on every step. sectionPos
 * must be updated before PositionAlongPath runs, because the path maps a distance to a position
 * relative to that section. A separate emote image is animated by a coroutine that is restarted
 * for each new emote.
 */
using DG.Tweening;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using UnityEngine.UI;

public class MapTrain : MonoBehaviour
{
    [SerializeField] protected BalanceData balanceData;
    [SerializeField] protected MapPath path;
    [SerializeField] protected Image trainImage;
    [SerializeField] protected Image emoteImage;

    public MapPath.SectionPos sectionPos { get; private set; }

    public enum RouteModification
    {
        None,
        StartHalfway,
        EndHalfway,
    }

    protected float currentDistance;
    protected Tween movementTween;

    private CoroutineController animateEmoteImageCoroutine;

    private void Start()
    {
        // The emote starts fully transparent, so it stays hidden until AnimateEmote runs.
        emoteImage.color = Color.clear;
    }

    private void OnDestroy()
    {
        animateEmoteImageCoroutine?.Stop();
        KillTweens();
    }

    public void SetMapPath(MapPath path)
    {
        this.path = path;
    }

    public void SetIcon(Sprite trainIcon)
    {
        Log.Assert(trainIcon != null, LogGroups.UI);
        if(trainIcon != null)
        {
            trainImage.sprite = trainIcon;
        }
    }

    public virtual void KillTweens()
    {
        movementTween?.Kill();
        movementTween = null;
    }

    public float MoveToPosition(MapPath.SectionPos pos, TweenCallback callback = null, RouteModification routeModification = RouteModification.None, float delay = 0)
    {
        // The snap happens only when the section index changes. Within the same section, the tween
        // starts from wherever currentDistance already is.
        if(sectionPos.section < pos.section)
        {
            // going forward, position ourselves to be entering the section
            SetPosition(new MapPath.SectionPos(pos.section, MapPath.TravelState.Entering, pos.pathIndex, 0.5f));
        }
        else if (sectionPos.section > pos.section)
        {
            // going backwards, position ourselves to be leaving the section
            SetPosition(new MapPath.SectionPos(pos.section, MapPath.TravelState.Leaving, pos.pathIndex, 0.5f));
        }

        sectionPos = pos;
        float endDistance = GetDistanceAlongPath(pos);
        
        switch(routeModification)
        {
            case RouteModification.StartHalfway:
                // StartHalfway jumps straight to half the end distance: an end of 10 starts at 5.
                // EndHalfway instead keeps the start and stops at 5.
                currentDistance = endDistance / 2;
                break;
            case RouteModification.EndHalfway:
                endDistance = endDistance / 2;
                break;
        }
        PositionAlongPath(currentDistance);

        // Duration scales with the distance covered: going from 0 to 10 with a factor of 0.1 takes
        // 1 second. The returned value does not include the delay.
        var duration = Mathf.Abs(endDistance - currentDistance) * balanceData.GetAnimationTimingData().mapTrainMovementFactor;
        movementTween?.Kill();
        // Each tween step calls PositionAlongPath, so currentDistance follows the train, and a
        // killed tween leaves it where the train stopped.
        movementTween = DOVirtual.Float(currentDistance, endDistance, duration, PositionAlongPath).SetDelay(delay).SetEase(Ease.InOutQuad);
        if(callback != null)
        {
            movementTween.OnComplete(callback);
        }

        return duration;
    }

    public void SetPosition(MapPath.SectionPos pos)
    {
        sectionPos = pos;
        PositionAlongPath(GetDistanceAlongPath(pos));
    }


    protected virtual float GetDistanceAlongPath(MapPath.SectionPos pos)
    {
        return path.GetDistanceAlongPath(pos);
    }

    protected void PositionAlongPath(float distanceAlongPath)
    {
        currentDistance = distanceAlongPath;
        transform.position = path.GetPosition(sectionPos, distanceAlongPath);
    }

    public void AnimateEmote(Sprite sprite)
    {
        animateEmoteImageCoroutine?.Stop();
        animateEmoteImageCoroutine = this.StartCoroutineController(EmoteAnimationHelper.EmoteAnimationCoroutine(emoteImage, sprite));
    }
}
