/*
 * Shows one named result row with a number of icon copies, and hides itself when there is nothing
 * to show.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class RunResultsEntry : MonoBehaviour, IDataView<RunResultsEntry.Data>
{
    [Serializable]
    public class Data
    {
        public string name;
        public int count;
    }

    /// <summary>
    /// Sentinel count that keeps the row visible even though it is not positive.
    /// </summary>
    public const int AdditionalCountIndicator = -99;

    [SerializeField] TMP_Text label;
    [SerializeField] List<GameObject> icons;
    [SerializeField] int maxIcons;

    public void Set(Data data, int index)
    {
        // An empty name, or a count of zero or below, hides the row; the sentinel is the only
        // exception.
        if (string.IsNullOrEmpty(data.name) || (data.count <= 0 && data.count != AdditionalCountIndicator))
        {
            Clear();
            return;
        }

        gameObject.SetActive(true);

        if (label)
        {
            label.SetTextSafe(data.name);
        }

        if (icons.Count > 0)
        {
            // Icons are capped at maxIcons. The sentinel's -99 gives no icons, so every icon is
            // hidden below.
            var count = Mathf.Min(data.count, maxIcons);
            var i = 0;
            
            for(; i < count; i ++)
            {
                if(icons.Count > i)
                {
                    icons[i].SetActive(true);
                }
                else
                {
                    // Missing icons are cloned from the first one under the same parent: a count
                    // of 3 with two icons adds one clone.
                    icons.Add(Instantiate(icons[0], icons[0].transform.parent));
                }
            }
            // Continues from where the first loop stopped and hides any leftover icons.
            for(; i < icons.Count; i ++)
            {
                icons[i].SetActive(false);
            }
        }
    }

    public void Clear()
    {
        gameObject.SetActive(false);
    }
}
