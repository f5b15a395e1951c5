/*
 * On Awake, classifies the screen's width-to-height ratio into one of a fixed set of common aspect
 * ratios. It then applies the first stored entry tagged with that ratio to the RectTransform's
 * anchored position and, unless the entry's size is zero, its size delta. Screens that match none
 * of the ratios, or report zero height, fall under Other, so an entry tagged Other serves them.
 * The layout is chosen once and is not rechecked if the screen changes later.
 */
using UnityEngine;
using System.Collections.Generic;

namespace LansaLix
{
    /// <summary>
    /// A TransformResizer which applies size based on the screen's aspect
    /// </summary>
    public class TransformResizerByAspect : MonoBehaviour
    {
        [System.Serializable]
        private class DimensionsItem
        {
            public AspectRatio aspect;
            public Rect   dimensions;
        }

        /// <summary>
        /// Maximum difference between the screen ratio and a listed ratio for the two to count as
        /// equal.
        /// </summary>
        private const float AspectEpsilon = 0.05f;

        private enum AspectRatio
        {
            Other,
            SixteenByNine,
            SixteenByTen,
            TwentyoneByNine,
            ThirtytwoByNine,
            FourByThree,
            FiveByFour,
            FortythreeByEighteen
        }

        [SerializeField]
        [Tooltip("Stored dimensions that we can switch between.")]
        private          List<DimensionsItem>    storedDimensions = new List<DimensionsItem>();
        
        private         RectTransform           rectTransform;

        private AspectRatio GetApproximateAspect()
        {
            if (Screen.height == 0)
            {
                return AspectRatio.Other;
            }

            float actualAspect = (float)Screen.width / Screen.height;
            // Checks run in this order and the first one within tolerance wins, not the closest:
            // 2560 by 1080 gives about 2.370, which is 0.037 from 21/9 and so returns
            // TwentyoneByNine even though 43/18 is nearer.
            if (Mathf.Abs(actualAspect - (16f / 9f)) < AspectEpsilon)
            {
                return AspectRatio.SixteenByNine;
            }

            if (Mathf.Abs(actualAspect - (16f / 10f)) < AspectEpsilon)
            {
                return AspectRatio.SixteenByTen;
            }

            if (Mathf.Abs(actualAspect - (21f / 9f)) < AspectEpsilon)
            {
                return AspectRatio.TwentyoneByNine;
            }

            if (Mathf.Abs(actualAspect - (32f / 9f)) < AspectEpsilon)
            {
                return AspectRatio.ThirtytwoByNine;
            }

            if (Mathf.Abs(actualAspect - (4f / 3f)) < AspectEpsilon)
            {
                return AspectRatio.FourByThree;
            }

            if (Mathf.Abs(actualAspect - (5f / 4f)) < AspectEpsilon)
            {
                return AspectRatio.FiveByFour;
            }

            if (Mathf.Abs(actualAspect - (43f / 18f)) < AspectEpsilon)
            {
                return AspectRatio.FortythreeByEighteen;
            }

            return AspectRatio.Other;
        }

        private void Awake()
        {
            rectTransform = GetComponent<RectTransform>();

            AspectRatio aspect = GetApproximateAspect();
            foreach (DimensionsItem item in storedDimensions)
            {
                if (item.aspect == aspect)
                {
                    rectTransform.anchoredPosition = item.dimensions.position;
                    // A zero size means the entry sets the position only and keeps the current
                    // size delta.
                    if(item.dimensions.size != Vector2.zero)
                    {
                        rectTransform.sizeDelta = item.dimensions.size;
                    }

                    break;
                }
            }
        }
    }
}
