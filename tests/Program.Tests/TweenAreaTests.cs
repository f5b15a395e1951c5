using DG.Tweening;
using LansaLix;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class TweenAreaTests
    {
        private static TransformResizer MakeResizer(out RectTransform rect)
        {
            var go = new GameObject("panel");
            rect = go.AddComponent<RectTransform>();
            var resizer = go.AddComponent<TransformResizer>();
            resizer.storedDimensions.Add(new TransformResizer.DimensionsItem { name = TransformResizer.DEFAULT, dimensions = new Rect(0f, 0f, 100f, 50f) });
            resizer.storedDimensions.Add(new TransformResizer.DimensionsItem { name = "wide", dimensions = new Rect(40f, -20f, 300f, 50f) });
            resizer.storedDimensions.Add(new TransformResizer.DimensionsItem { name = "tall", dimensions = new Rect(0f, 10f, 100f, 400f) });
            return resizer;
        }

        [Fact]
        public void ResizerTweensToTheNamedLayoutAfterItsDelay()
        {
            EngineHost.Reset();
            var resizer = MakeResizer(out var rect);
            Assert.True(resizer.ApplyDimensions(TransformResizer.DEFAULT));
            Assert.Equal(new Vector2(100f, 50f), rect.sizeDelta);

            Assert.True(resizer.ApplyDimensions("wide", 0.5f, Ease.Linear, 0.25f));
            EngineHost.RunFrames(12); // 0.2 s: still waiting out the delay
            Assert.Equal(new Vector2(0f, 0f), rect.anchoredPosition);
            Assert.Equal(new Vector2(100f, 50f), rect.sizeDelta);

            EngineHost.RunFrames(18); // 0.5 s: half way through the linear tween
            Assert.InRange(rect.sizeDelta.x, 180f, 220f);
            Assert.InRange(rect.anchoredPosition.x, 15f, 25f);

            EngineHost.RunFrames(16);
            Assert.Equal(new Vector2(40f, -20f), rect.anchoredPosition);
            Assert.Equal(new Vector2(300f, 50f), rect.sizeDelta);
        }

        [Fact]
        public void ResizerRetweenedMidwayEndsAtTheNewLayoutOnly()
        {
            EngineHost.Reset();
            var resizer = MakeResizer(out var rect);
            resizer.ApplyDimensions(TransformResizer.DEFAULT);

            resizer.ApplyDimensions("wide", 1f);
            EngineHost.RunFrames(20);
            // The first tweens are killed, so they can't pull the size back towards "wide".
            resizer.ApplyDimensions("tall", 0.25f);
            EngineHost.RunFrames(120);

            Assert.Equal(new Vector2(0f, 10f), rect.anchoredPosition);
            Assert.Equal(new Vector2(100f, 400f), rect.sizeDelta);
            Assert.False(resizer.ApplyDimensions("missing", 0.25f));
        }
    }
}
