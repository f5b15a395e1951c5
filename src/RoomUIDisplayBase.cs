/*
 * Base for room panels that appear only for qualifying rooms and fade in through a CanvasGroup.
 * Awake starts the panel inactive and transparent, and SetRoomUI must run before Show so that
 * subclasses get the save manager. Show decides whether the panel is visible, ToggleVisible
 * switches the canvas and active state, and then one of the two abstract hooks fills in the
 * content.
 */
using DG.Tweening;
using UnityEngine;

public abstract class RoomUIDisplayBase : MonoBehaviour 
{
    protected const float CHANGE_SCALE = 2f;
    protected const float CHANGE_ANIMATION_DURATION = 0.25f;
    protected const float FADE_DURATION = 0.25f;
    /// <summary>
    /// Built by subclasses and killed in OnDestroy so it can't keep tweening a destroyed object.
    /// </summary>
    protected Sequence changeSequence;
    protected RoomUI roomUI;

    CanvasGroup canvasGroup;
    Canvas canvas;

    bool visible = false;
    public bool Visible 
    {
        get 
        {
            return visible;
        }
    }

    SaveManager saveManager;

    /// <summary>
    /// Pyre rooms hide the panel unless a subclass returns true here.
    /// </summary>
    protected virtual bool IsAllowedInPyreRoom
    {
        get
        {
            return false;
        }
    }

    protected virtual void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
        canvas = GetComponent<Canvas>();

        if(!visible)
        {
            this.gameObject.SetActive(false);
            if(canvasGroup)
            {
                canvasGroup.alpha = 0f;
            }
        }
    }

    protected virtual void OnDestroy()
    {
        changeSequence?.Kill();

        canvasGroup.OrNull()?.DOKill();
    }

    public virtual void SetRoomUI(RoomUI roomUI, SaveManager saveManager)
    {
        this.roomUI = roomUI;
        this.saveManager = saveManager;
    }

    private void ToggleVisible(bool setVisible)
    {
        // When the state is unchanged this returns early, so repeated Show calls don't restart the
        // fade. Hiding disables the canvas and stops the fade but leaves the GameObject active.
        if(setVisible != visible)
        {
            visible = setVisible;
            canvas.enabled = visible;

            if(visible)
            {
                this.gameObject.SetActive(visible);
            }

            canvasGroup.DOKill();
            if(canvasGroup && visible)
            {
                canvasGroup.alpha = 0f;
                canvasGroup.DOFade(1f, FADE_DURATION).SetEase(Ease.InQuad);
            }
        }
    }

    public void Hide()
    {
        ToggleVisible(false);
    }

    public void Show(RoomState room, bool animate = true)
    {
        // A null room, a disabled room, or a pyre room for a panel not allowed there all hide the
        // panel.
        bool visible = room != null && (room.GetIsPyreRoom() == false || IsAllowedInPyreRoom) && room.IsRoomEnabled();
        ToggleVisible(visible);

        if(visible)
        {
            if(animate)
            {
                DoShowAnimate(room, saveManager);
            }
            else
            {
                DoShowNonAnimate(room, saveManager);
            }
        }
    }

    protected abstract void DoShowAnimate(RoomState room, SaveManager saveManager);
    protected abstract void DoShowNonAnimate(RoomState room, SaveManager saveManager);
}
