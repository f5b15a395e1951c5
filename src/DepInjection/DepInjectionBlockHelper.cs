using System;
using System.Collections.Generic;

namespace DepInjection
{
    /// <summary>
    /// Scopes the providers added inside a using block: each one is taken out of DepInjector again
    /// when the block ends, so services set up for one job don't outlive it.
    /// </summary>
    public static class DepInjectionBlockHelper
    {
        private static readonly List<ReService> openBlocks = new List<ReService>();

        public static IDisposable NewReService()
        {
            var block = new ReService();
            openBlocks.Add(block);
            return block;
        }

        internal static void OnProviderAdded(IProvider provider)
        {
            if (openBlocks.Count > 0)
                openBlocks[openBlocks.Count - 1].added.Add(provider);
        }

        private sealed class ReService : IDisposable
        {
            internal readonly List<IProvider> added = new List<IProvider>();

            public void Dispose()
            {
                if (!openBlocks.Remove(this))
                    return;
                for (int i = added.Count - 1; i >= 0; --i)
                    DepInjector.Remove(added[i]);
                added.Clear();
            }
        }
    }
}
