/*
 * Keeps reusable card-art GameObjects in per-prefab object pools keyed by prefab name, so cards
 * can take and return art instances instead of building them each time. The base class owns the
 * pools and the reserve, retrieve, release and destroy flow, while subclasses choose which prefab
 * a card uses and how instances are built and torn down. Released instances are re-parented under
 * the shared parent transform before going back to their pool. DestroyAll tears down every pool
 * and clears the dictionary, so later calls start with fresh pools.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LansaLix;
using LansaLix.Logging;

public abstract class CardArtPoolBase
{
    protected Transform _parentTransform;
    private string _debugName;

    protected abstract GameObject GetCardArtPrefab( CardState card );
    protected abstract GameObject CreateCardArtInstance( GameObject cardArtPrefab );
    protected abstract void DestroyCardArtInstance( GameObject cardArtInst );

    public CardArtPoolBase( string debugName, Transform parentTransform )
    {
        _parentTransform = parentTransform;
        _debugName = debugName;
    }

    public void ReserveCards( List<CardState> cards )
    {
        foreach ( CardState card in cards )
        {
            GameObject cardArtPrefab = GetCardArtPrefab( card );
            // Only prefabs with no pooled instances yet get one reserved, so cards sharing a
            // prefab add nothing after the first, and null prefabs are skipped.
            if ( cardArtPrefab != null && GetPoolSize( cardArtPrefab ) == 0 )
            {
                Reserve( cardArtPrefab, numToAdd: 1 );
            }
        }
    }

    public void Reserve( GameObject cardArtPrefab, int numToAdd )
    {
        if ( numToAdd < 1 )
            return;

        var pool = GetOrCreatePool( cardArtPrefab );
        int finalCount = pool.Size + numToAdd;
        // Grows the pool one reservation at a time until numToAdd more exist; a pool of size 2
        // with numToAdd 3 stops at 5.
        while ( pool.Size < finalCount )
        {
            // We reserved as many as could be made.  Bailing to avoid an infinite loop.
            if ( pool.Reserve() < 1 )
            {
                Log.Error( LogGroups.Engine, $"CardArtPool.Reserve: CardArtPool {_debugName}, pool {cardArtPrefab.name}: Unable to reserve any more instances.  Pool size {pool.Size}." );
                return;

            }
        }
    }

    public GameObject Retrieve( GameObject cardArtPrefab )
    {
        return GetOrCreatePool( cardArtPrefab ).Retrieve();
    }

    public int GetPoolSize( GameObject cardArtPrefab )
    {
        if ( true == _cardArtPrefabPools.TryGetValue( GetKey( cardArtPrefab ), out var pool ) )
        {
            return pool.Size;
        }

        return 0;
    }

    public bool Release( GameObject cardArtInst )
    {
        if ( cardArtInst == null )
        {
            return false;
        }

        // Pools are searched one by one, so release cost grows with the number of distinct
        // prefabs; an instance found in no pool is logged and refused.
        foreach ( var pool in _cardArtPrefabPools.Values )
        {
            if ( pool.Contains( cardArtInst ) )
            {
                // Re-parenting returns the instance under the pool's parent, wherever the caller
                // had placed it while in use.
                cardArtInst.transform.SetParent( _parentTransform );
                pool.Release( cardArtInst );
                return true;
            }
        }

        Log.Error( LogGroups.Engine, $"CardArtPool.Release: Card art instance {cardArtInst} not found in CardArtPool {_debugName}" );
        return false;
    }

    public void DestroyAll()
    {
        foreach ( ObjectPool<GameObject> pool in _cardArtPrefabPools.Values )
        {
            // Instances still in use are only reported here, not waited for.
            if ( pool.NumInstancesInUse > 0 )
            {
                Log.Info( LogGroups.Engine, $"CardArtPool.DestroyAll: CardArtPool has outstanding instances: {_debugName} pool [DDI] {pool.ToList()[ 0 ].name}, {pool.NumInstancesInUse} outstanding instances." );
            }

            pool.DestroyAll( DestroyCardArtInstance );
        }

        _cardArtPrefabPools.Clear();
    }

    /// <summary>
    /// Prefabs are keyed by name, so two distinct prefabs with the same name share one pool.
    /// </summary>
    private static string GetKey( GameObject cardArtPrefab )
    {
        return cardArtPrefab.name;
    }

    private ObjectPool<GameObject> GetOrCreatePool( GameObject cardArtPrefab )
    {
        var key = GetKey( cardArtPrefab );
        ObjectPool<GameObject> pool;

        if ( _cardArtPrefabPools.TryGetValue( key, out pool ) )
        {
            return pool;
        }

        // Each new pool builds its instances through the subclass's CreateCardArtInstance,
        // capturing this prefab.
        pool = new ObjectPool<GameObject>( ( ) =>
        {
            return CreateCardArtInstance( cardArtPrefab );
        }, 1u, 1u );

        _cardArtPrefabPools.Add( key, pool );

        return pool;
    }


    private Dictionary<string, ObjectPool<GameObject>> _cardArtPrefabPools = new Dictionary<string, ObjectPool<GameObject>>();
}

/// <summary>
/// Pools a card's art prefab variant, creating and destroying instances through CardUI.
/// </summary>
public sealed class CardArtPool : CardArtPoolBase
{
    public CardArtPool( string debugName, Transform parentTransform ) : base( debugName, parentTransform )
    {

    }

    protected override GameObject GetCardArtPrefab( CardState card )
    {
        return card.GetCardArtPrefabVariant();
    }

    protected override GameObject CreateCardArtInstance( GameObject cardArtPrefab )
    {
        return CardUI.CreateCardArtInstance( cardArtPrefab, _parentTransform );
    }

    protected override void DestroyCardArtInstance( GameObject cardArtInst )
    {
        CardUI.DestroyCardArtInstance( cardArtInst );
    }
}

/// <summary>
/// Same pooling for a card's special edge VFX prefab; when that prefab is null, ReserveCards skips
/// the card.
/// </summary>
public sealed class CardEdgeVfxPool : CardArtPoolBase
{
    public CardEdgeVfxPool( string debugName, Transform parentTransform ) : base( debugName, parentTransform )
    {

    }

    protected override GameObject GetCardArtPrefab( CardState card )
    {
        return card.GetSpecialEdgeVfxPrefab();
    }

    protected override GameObject CreateCardArtInstance( GameObject cardArtPrefab )
    {
        return CardUI.CreateCardArtInstance( cardArtPrefab, _parentTransform );
    }

    protected override void DestroyCardArtInstance( GameObject cardArtInst )
    {
        CardUI.DestroyCardArtInstance( cardArtInst );
    }
}
