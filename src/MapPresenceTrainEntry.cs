/*
 * One row of a presence train's user list. Set shows the row with the user's name and the
 * multiplayer highlight flag, and Clear hides it; Set ignores its index.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public class MapPresenceTrainEntry : MonoBehaviour, IDataView<TrainUser>
{
    [SerializeField] private TMP_Text label;
    [SerializeField] private GameObject multiplayerHighlightRoot;

    public void Set(TrainUser data, int index)
    {
        gameObject.SetActive(true);
        label.SetTextSafe(data.Name);
        multiplayerHighlightRoot.SetActive(data.ShowMultiplayerHighlight);
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }
}
