using LansaLix;
using UnityEngine;
using Xunit;

// The stand-in engine is one static world, so tests that step it must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    public class EngineHostTests
    {
        [Fact]
        public void DelayForFramesCallsItsActionAfterTheFramesAndNotOnceStopped()
        {
            EngineHost.Reset();
            int calls = 0;
            DelayForFrames.Start(3, () => calls++);
            DelayForFrames stopped = DelayForFrames.Start(3, () => calls += 100);

            EngineHost.RunFrames(2);
            stopped.Stop();
            Assert.Equal(0, calls);

            EngineHost.RunFrames(5);
            Assert.Equal(1, calls);
        }
    }
}
