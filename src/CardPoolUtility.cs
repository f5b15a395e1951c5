/*
 * Wraps a lazily created ObjectPool of CardUI instances and keeps each card's in-pool flag in step
 * with the pool. InitCardPool must run first, and later calls to it are ignored. Until it has run,
 * the spawn and despawn methods only log an error. Spawning clears the flag on retrieval, while
 * the despawn paths set it before handing cards back.
 */
using System;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class CardPoolUtility
{
  private ObjectPool<CardUI> _cardPool;

  /// <summary>
  /// Reports 0 before InitCardPool has run.
  /// </summary>
  public int NumInstancesInUse => this._cardPool?.NumInstancesInUse ?? 0;

  public void InitCardPool(
    CardUI cardUIPrefab,
    Action<CardUI> onInstantiate,
    Transform poolRoot,
    uint poolMinCount,
    uint poolGrowSize = 1,
    SelectablesCollection selectablesCollection = null)
  {
    if (this._cardPool != null)
      return;
    // The factory runs for each new instance: it instantiates under poolRoot, runs the caller's
    // hook, registers selectables, then marks the card as pooled.
    this._cardPool = new ObjectPool<CardUI>(() =>
    {
      CardUI card = UnityEngine.Object.Instantiate<CardUI>(cardUIPrefab, poolRoot);
      if (card != null && onInstantiate != null)
        onInstantiate(card);
      selectablesCollection?.AddSelectables(card.transform);
      card.SetInPool(true);
      return card;
    }, poolMinCount, poolGrowSize);
  }

  public CardUI SpawnCardUI()
  {
    if (this._cardPool == null)
    {
      Log.Error(LogGroups.Gameplay, "Card pool hasn't been initialized.");
      return null;
    }
    CardUI card = this._cardPool.Retrieve();
    card?.SetInPool(false);
    return card;
  }

  public void DespawnCardUI(CardUI cardUI)
  {
    if (this._cardPool == null)
    {
      Log.Error(LogGroups.Gameplay, "Card pool hasn't been initialized.");
    }
    else
    {
      cardUI?.SetInPool(true);
      this._cardPool.Release(cardUI);
    }
  }

  public void DespawnAllCardUIs(bool hideAllCards = false)
  {
    if (this._cardPool == null)
    {
      Log.Error(LogGroups.Gameplay, "Card pool hasn't been initialized.");
    }
    else
    {
      if (hideAllCards)
      {
        // Hiding also tears down card art and edge VFX instances before release.
        foreach (CardUI card in this._cardPool.ToList())
        {
          card.SetCardVisibleAndInteractable(false);
          card.CleanUpCardArtInstance();
          card.CleanUpSpecialEdgeVfxInstance();
        }
      }
      foreach (CardUI card in this._cardPool.ToList())
        card.SetInPool(true);
      this._cardPool.ReleaseAll();
    }
  }

  public void DestroyAllCardUIs()
  {
    // Does nothing when the pool was never created.
    this._cardPool?.DestroyAll(card => UnityEngine.Object.Destroy(card));
  }

  public bool HasAvailableInstances() => this._cardPool.HasAvailableInstances;
}
