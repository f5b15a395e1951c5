/*
 * Stores named snapshots of a RectTransform's anchored position and size delta and switches
 * between them, instantly or with DOTween tweens. Each snapshot packs anchoredPosition into a
 * Rect's position and sizeDelta into its size. The public overloads select an entry by index, by
 * name or by default/alternative pairing, and all end in the Rect overload, which does the work
 * and keeps at most one position tween and one size tween alive. currentDimensionsIndex feeds
 * ToggleDimensions. It is updated by the index overload and StoreCurrentTransformDimensions, but
 * not by the item overload used when a "default" entry exists.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace LansaLix
{
    public class TransformResizer : MonoBehaviour
    {
        [System.Serializable]
        public class DimensionsItem
        {
            public string name;
            public Rect   dimensions;
        }

        public const    string                  DEFAULT = "default";
        public const    string                  ALTERNATIVE = "alternative";

        [Tooltip("Stored dimensions that we can switch between.")]
        public          List<DimensionsItem>    storedDimensions = new List<DimensionsItem>();
        
        private         int                     currentDimensionsIndex;
        private         RectTransform           rectTransform;
        private         Tween                   posTween;
        private         Tween                   sizeTween;

        private void OnDestroy()
        {
            posTween?.Kill();
            sizeTween?.Kill();
        }

        public bool ApplyDimensions(int index, float tweenTime = 0, Ease tweenEasing = Ease.Unset, float delay = 0)
        {
            if ((index >= 0) && (index < storedDimensions.Count))
            {
                ApplyDimensions(storedDimensions[index], tweenTime, tweenEasing, delay);
                currentDimensionsIndex = index;
                return true;
            }

            return false;
        }

        public bool ApplyDimensions(string name, float tweenTime = 0, Ease tweenEasing = Ease.Unset, float delay = 0)
        {
            for (int i = 0; i < storedDimensions.Count; ++i)
            {
                // The first entry with a matching name wins if names repeat.
                if (storedDimensions[i].name == name)
                {
                    ApplyDimensions(i, tweenTime, tweenEasing, delay);
                    return true;
                }
            }
            return false;
        }

        public bool ApplyAlternativeDimensions(bool alternative, float tweenTime = 0, Ease tweenEasing = Ease.Unset, float delay = 0)
        {
            var defaultDimensions = FindDimensionsNamed(DEFAULT);
            if (defaultDimensions != null)
            {
                // With a "default" entry present, false applies it and true applies the first
                // entry not named "default"; if there is none, Find yields null and the call
                // returns false.
                var alternativeDimensions = defaultDimensions;
                if (alternative)
                {
                    alternativeDimensions = storedDimensions.Find(d => d.name != DEFAULT);
                }
                return ApplyDimensions(alternativeDimensions, tweenTime, tweenEasing, delay);
            }
            else 
            {
                // Without a "default" entry, falls back to entries 0 and 1 by position.
                return ApplyDimensions(alternative ? 1 : 0, tweenTime, tweenEasing, delay);
            }
        }

        protected bool ApplyDimensions(DimensionsItem item, float tweenTime = 0, Ease tweenEasing = Ease.Unset, float delay = 0)
        {
            if (item != null)
            {
                ApplyDimensions(item.dimensions, tweenTime, tweenEasing, delay);
                return true;
            }
            else
            {
                return false;
            }
        }

        protected void ApplyDimensions(Rect dimensions, float tweenTime = 0, Ease tweenEasing = Ease.Unset, float delay = 0)
        {
            if (rectTransform == null)
            {
                rectTransform = GetComponent<RectTransform>();
            }

            if (tweenTime > 0)
            {
                // Both tweens are killed before new ones start so earlier tweens cannot keep
                // moving the transform toward old values.
                posTween?.Kill();
                sizeTween?.Kill();

                posTween = rectTransform.DOAnchorPos(dimensions.position, tweenTime).SetDelay(delay);
                sizeTween = rectTransform.DOSizeDelta(dimensions.size, tweenTime).SetDelay(delay);

                if (tweenEasing != Ease.Unset)
                {
                    posTween.SetEase(tweenEasing);
                    sizeTween.SetEase(tweenEasing);
                }
            }
            else
            {
                // Killed on the instant path too, or a running tween would overwrite the values
                // set below.
                posTween?.Kill();
                sizeTween?.Kill();
                rectTransform.anchoredPosition = dimensions.position;
                rectTransform.sizeDelta = dimensions.size;
            }
        }

        public void ToggleDimensions()
        {
            ++currentDimensionsIndex;
            // Wraps to 0; with an empty list the index stays 0 and the apply call returns false,
            // changing nothing.
            if (currentDimensionsIndex > storedDimensions.Count - 1)
            {
                currentDimensionsIndex = 0;
            }

            ApplyDimensions(currentDimensionsIndex);
        }

        private DimensionsItem FindDimensionsNamed(string name)
        {
            return storedDimensions.Find(d => d.name == name);
        }

        private bool HasDimensionsNamed(string name)
        {
            return FindDimensionsNamed(name) != null;
        }

        public string GetNameForNewDimensions()
        {
            if (!HasDimensionsNamed(DEFAULT))
            {
                return DEFAULT;
            }

            if (!HasDimensionsNamed(ALTERNATIVE))
            {
                return ALTERNATIVE;
            }

            // Once "default" and "alternative" are taken, numbers upward from 1: with dimensions1
            // also present, the result is dimensions2.
            string genericName = "dimensions";
            int number = 1;
            string uniqueName = genericName + number.ToString();
            while (HasDimensionsNamed(uniqueName))
            {
                ++number;
                uniqueName = genericName + number.ToString();
            }

            return uniqueName;
        }

        public void StoreCurrentTransformDimensions()
        {
            // A local lookup that shadows the cached field, so this works even before any apply
            // call has cached it.
            var rectTransform = GetComponent<RectTransform>();

            var dimensions = new Rect();
            dimensions.position = rectTransform.anchoredPosition;
            dimensions.size = rectTransform.sizeDelta;
            storedDimensions.Add(new DimensionsItem()
            {
                name = GetNameForNewDimensions(),
                dimensions = dimensions
            });

            // The new snapshot becomes current, so the next toggle moves on from it.
            currentDimensionsIndex = storedDimensions.Count - 1;
        }
    }
}
