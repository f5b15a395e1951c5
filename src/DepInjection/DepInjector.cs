using System;
using System.Collections.Generic;
using DepInjection;

/// <summary>
/// The game's registry of providers and clients. A provider added here is announced to every
/// client, first as available and then as fully installed; a client added here hears of every
/// provider already present, in the order they were added. An object that is both hears of the
/// others when it is added either way. MapProvider and UnmapProvider can also be called on the
/// provider itself. Single-threaded, like the rest of the game.
/// </summary>
public static class DepInjector
{
    private static readonly List<IProvider> providers = new List<IProvider>();
    private static readonly List<IClient> clients = new List<IClient>();

    public static void AddProvider(IProvider provider)
    {
        if (provider == null || providers.Contains(provider))
            return;

        // A provider that is also a client first hears of the providers already present.
        if (provider is IClient client)
            AddClient(client);

        providers.Add(provider);

        // Every client hears of the new provider before any is told that it is fully installed.
        foreach (IClient each in clients.ToArray())
        {
            if (clients.Contains(each) && providers.Contains(provider))
                each.NewProviderAvailable(provider);
        }
        foreach (IClient each in clients.ToArray())
        {
            if (clients.Contains(each) && providers.Contains(provider))
                each.NewProviderFullyInstalled(provider);
        }
    }

    public static void AddClient(IClient client)
    {
        if (client == null || clients.Contains(client))
            return;

        clients.Add(client);

        IProvider[] present = providers.ToArray();
        foreach (IProvider provider in present)
        {
            if (clients.Contains(client) && providers.Contains(provider))
                client.NewProviderAvailable(provider);
        }
        foreach (IProvider provider in present)
        {
            if (clients.Contains(client) && providers.Contains(provider))
                client.NewProviderFullyInstalled(provider);
        }
    }

    /// <summary>
    /// Takes the object out as a client and as a provider. The remaining clients are told that the
    /// provider was removed.
    /// </summary>
    public static void Remove(object obj)
    {
        if (obj is IClient client)
            clients.Remove(client);

        if (obj is IProvider provider && providers.Remove(provider))
        {
            foreach (IClient each in clients.ToArray())
            {
                if (clients.Contains(each))
                    each.ProviderRemoved(provider);
            }
        }
    }

    public static void Remove<T>(object obj) where T : class
    {
        Remove(obj);
    }

    /// <summary>
    /// Stores newProvider in value when it is a T. Returns whether it was.
    /// </summary>
    public static bool MapProvider<T>(this IProvider newProvider, ref T value) where T : class
    {
        if (newProvider is T mapped)
        {
            value = mapped;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Stores newProvider in value when it is a TProvider, seen through the interface TValue.
    /// </summary>
    public static bool MapProvider<TProvider, TValue>(this IProvider newProvider, ref TValue value) where TProvider : class, TValue where TValue : class
    {
        if (newProvider is TProvider mapped)
        {
            value = mapped;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears value when it holds the removed provider. onUnmapped runs first, while value still
    /// holds it. Returns whether it did.
    /// </summary>
    public static bool UnmapProvider<T>(this IProvider removeProvider, ref T value, Action<T> onUnmapped = null) where T : class
    {
        if (value == null || !ReferenceEquals(value, removeProvider))
            return false;

        onUnmapped?.Invoke(value);
        value = null;
        return true;
    }

    /// <summary>
    /// The first provider added that is a T, or null.
    /// </summary>
    public static T GetInstance<T>(DepTypeIDs typeId) where T : class
    {
        foreach (IProvider provider in providers)
        {
            if (provider is T instance)
                return instance;
        }
        return null;
    }
}
