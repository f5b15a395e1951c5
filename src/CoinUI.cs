/*
 * Shows a counter by activating its canvas and writing the given number into the assigned label.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public class CoinUI : MonoBehaviour
{
    public void ShowCount(int count)
    {
        canvas.gameObject.SetActive(true);
        text.SetTextSafe(count.ToString(), true);
    }

    [SerializeField]
    private TMP_Text text;

    [SerializeField]
    private Canvas canvas;
}
