/*
 * The player's map train, which adds only hiding its label root; that call is skipped when the
 * root is missing.
 */
using LansaLix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class MapPlayerTrain : MapTrain
{
    [SerializeField] private TMP_Text label;
    [SerializeField] private VerticalLayoutGroup labelRoot;

    public void HideLabel()
    {
        labelRoot.OrNull()?.gameObject.SetActive(false);
    }
}
