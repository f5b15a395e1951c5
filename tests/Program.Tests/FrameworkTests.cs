/*
 * Checks DepInjector's provider mapping and the Signal dispatch rules. The first test runs on a
 * reset EngineHost: a TimeScaleManager added as a component reaches clients during the next frame.
 * Clients added or removed later see only what happens while they are registered. The signal tests
 * need no engine.
 */
using System;
using System.Collections.Generic;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class FrameworkTests
    {
        /// <summary>
        /// Maps providers the way the game's clients do, and records what it was told.
        /// </summary>
        private sealed class RecordingClient : IClient
        {
            public TimeScaleManager timeScaleManager;
            public readonly List<string> heard = new List<string>();

            public void NewProviderAvailable(IProvider newProvider)
            {
                // MapProvider fills the field only for a provider of the field's type and returns
                // true when it does. That is how only the TimeScaleManager gets recorded.
                if (DepInjector.MapProvider(newProvider, ref timeScaleManager))
                    heard.Add("available");
            }

            public void NewProviderFullyInstalled(IProvider newProvider)
            {
                if (newProvider is TimeScaleManager)
                    heard.Add("installed");
            }

            public void ProviderRemoved(IProvider removeProvider)
            {
                // Unmapping clears the field when the removed provider is the one mapped there.
                if (DepInjector.UnmapProvider(removeProvider, ref timeScaleManager))
                    heard.Add("removed");
            }
        }

        [Fact]
        public void ProviderThatRegistersInStartReachesClientsBeforeAndAfterIt()
        {
            EngineHost.Reset();
            var early = new RecordingClient();
            DepInjector.AddClient(early);
            try
            {
                var manager = new GameObject("TimeScaleManager").AddComponent<TimeScaleManager>();
                // One frame runs the new component through its start. Both the available and the
                // installed callbacks arrive within that frame.
                EngineHost.RunFrame();

                Assert.Same(manager, early.timeScaleManager);
                Assert.Equal(new[] { "available", "installed" }, early.heard);

                // A client that comes later hears of the provider already there.
                var late = new RecordingClient();
                DepInjector.AddClient(late);
                // A client added later is handed the providers already present at once, without
                // needing a frame.
                Assert.Same(manager, late.timeScaleManager);

                // Removing the late client leaves it out of the provider's removal.
                DepInjector.Remove(late);
                UnityEngine.Object.Destroy(manager.gameObject);
                // Destroying the object and running a frame removes the provider. Only the early
                // client is still registered, so the late one keeps its old reference.
                EngineHost.RunFrame();

                Assert.Null(early.timeScaleManager);
                Assert.Equal(new[] { "available", "installed", "removed" }, early.heard);
                Assert.Same(manager, late.timeScaleManager);
            }
            finally
            {
                DepInjector.Remove(early);
            }
        }

        [Fact]
        public void SignalReachesItsListenersUntilRemoved()
        {
            var provider = new LogProviderSignal();
            var received = new List<string>();
            Action<string> listener = received.Add;
            provider.AddListener(listener);
            // Adding the same listener twice still yields a single call, as the one "first" in the
            // results shows.
            provider.AddListener(listener);

            provider.Info("first", LogOptions.None);
            provider.RemoveListener(listener);
            // After removal, the warning reaches no one.
            provider.Warning("second", LogOptions.None);

            Assert.Equal(new[] { "first" }, received);
        }

        [Fact]
        public void SignalListenerRemovedDuringDispatchIsNotCalledAndOnceListenerFiresOnce()
        {
            var signal = new Signal<int>();
            var calls = new List<string>();
            Action<int> second = n => calls.Add("second " + n);
            // The first listener removes the second while the dispatch runs, so the second is
            // skipped even on dispatch 1. The once listener fires on dispatch 1 only.
            signal.AddListener(n => { calls.Add("first " + n); signal.RemoveListener(second); });
            signal.AddListener(second);
            signal.AddOnce(n => calls.Add("once " + n));

            signal.Dispatch(1);
            signal.Dispatch(2);

            Assert.Equal(new[] { "first 1", "once 1", "first 2" }, calls);
        }
    }
}
