/*
 * Builds a row of progress slots from one prefab under the progress container, and a separate row
 * of boss trophies under the boss container, keeping each row in its own list. Progress slots are
 * addressed by creation order. SetCompleted, SetBossSlot and SetPlayerProgressAt index the list
 * directly, so the index must be below the slot count, which is what HasRemainingSlots tests. The
 * avatar is placed over a slot by combining the container's and the slot's local positions.
 * ClearSlots destroys and forgets only the progress slots, so trophies stay.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ProgressUI : MonoBehaviour
{
    [SerializeField] private GameObject progressSlotPrefab;
    [SerializeField] private GameObject bossContainer;
    [SerializeField] private GameObject progressContainer;

    [SerializeField] private GameObject playerAvatar;

    private List<ProgressSlotUI> slotList = new List<ProgressSlotUI>();
    private List<ProgressSlotUI> bossList = new List<ProgressSlotUI>();

    private bool shouldForceRebuild = false;

    public GameObject GetProgressContainer()
    {
        return progressContainer;
    }

    public void CreateNewProgressSlot(bool isBoss)
    {
        GameObject newSlot = Instantiate(progressSlotPrefab, progressContainer.transform);
        ProgressSlotUI slot = newSlot.GetComponent<ProgressSlotUI>();
        slotList.Add(slot);
        if (isBoss)
        {
            slot.EnableSkull();
        }
    }

    public void SetCompleted(int index)
    {
        slotList[index].EnableFire();
    }

    public void SetBossSlot(int index)
    {
        slotList[index].EnableSkull();
    }

    public void ClearSlots()
    {
        foreach (var s in slotList)
        {
            Destroy(s.gameObject);
        }

        // Unity's Destroy takes effect at the end of the frame, but the list is emptied at once,
        // so new slots are indexed from zero straight away.
        slotList.Clear();
    }

    public void AddBossTrophy()
    {
        GameObject newSlot = Instantiate(progressSlotPrefab, bossContainer.transform);
        ProgressSlotUI slot = newSlot.GetComponent<ProgressSlotUI>();
        bossList.Add(slot);
        // Hides the prefab's background image so that a trophy shows only its enlarged skull.
        newSlot.GetComponent<Image>().enabled = false;
        slot.EnableSkull();
        slot.EnlargeSkull();
    }

    public bool HasRemainingSlots(int index)
    {
        return index < slotList.Count;
    }

    public void SetPlayerProgressAt(int index)
    {
        var slot = slotList[index];
        var avatarRect = playerAvatar.GetComponent<RectTransform>();
        var slotRect = slot.GetComponent<RectTransform>();
        // The slot's local position is relative to the container, so the container's own local
        // position is added to it. The result is then shifted 20 left and 18 down to place the
        // avatar.
        Vector3 newPosition = progressContainer.GetComponent<RectTransform>().localPosition + slotRect.localPosition;
        newPosition.x -= 20f;
        newPosition.y -= 18f;
        avatarRect.localPosition = newPosition;
    }

    public void HidePlayer()
    {
        if (playerAvatar.activeInHierarchy)
        {
            playerAvatar.SetActive(false);
        }
    }

    public void ShowPlayer()
    {
        if (!playerAvatar.activeInHierarchy)
        {
            playerAvatar.SetActive(true);
        }
    }

    private void Update()
    {
        if (shouldForceRebuild)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(GetProgressContainer().GetComponent<RectTransform>());
            shouldForceRebuild = false;;
        }
    }
}
