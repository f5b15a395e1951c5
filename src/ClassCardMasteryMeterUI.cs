/*
 * Shows the card mastery meter for one clan, or for the clanless set, with the matching icon. Set
 * fills it from Data, TrySetChangeData accepts only changes whose main class ID equals the stored
 * class, and AnimateChangeCoroutine hands the animation to the meter.
 */
using System.Collections;
using LansaLix;
using UnityEngine;
using UnityEngine.UI;

public class ClassCardMasteryMeterUI : MonoBehaviour, IDataView<ClassCardMasteryMeterUI.Data>
{
    [SerializeField]
    private CardMasteryMeter cardMasteryMeter;

    [SerializeField]
    private Image clanIcon;
    
    [SerializeField]
    private Sprite clanlessSprite;

    private ClassData classData;
    
    public void Set(Data data, int index)
    {
        // Missing data, or a collection with zero cards, hides the entry, so the meter never shows
        // a share of an empty set.
        if (data == null || data.cardData.totalCards == 0)
        {
            Clear();
            return;
        }
        
        gameObject.SetActive(true);

        classData = data.classData;
        cardMasteryMeter.Set(data.cardData);
        // A null class falls back to the clanless sprite.
        clanIcon.sprite = data.classData?.GetIcon() ?? clanlessSprite;
    }

    public void Clear()
    {
        gameObject.SetActive(false);
        classData = null;
    }

    public bool TrySetChangeData(ChecklistChangeData changeData)
    {
        // With no class stored, the right side is null, so only a change whose mainClassId is null
        // would match.
        if (changeData.mainClassId == classData?.GetID())
        {
            cardMasteryMeter.SetChangeData(changeData);
            return true;
        }

        return false;
    }

    public IEnumerator AnimateChangeCoroutine(BalanceData.ChecklistChangeAnimationTiming timing, System.Action<Vector3> handleChangeApplied)
    {
        // Returns the meter's enumerator directly, so the caller runs the meter's coroutine
        // itself.
        return cardMasteryMeter.AnimateChangeCoroutine(timing, handleChangeApplied);
    }

    public class Data
    {
        public ClassData classData;
        public MetagameSaveData.CardCollectionData cardData;

        public Data(ClassData classData, MetagameSaveData.CardCollectionData cardData)
        {
            this.classData = classData;
            this.cardData = cardData;
        }
    }
}
