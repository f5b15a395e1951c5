using System;
using LansaLix;
using LansaLix.Logging;
using UnityEngine;

public sealed class CardPoolUtility
{
  private ObjectPool<CardUI> _cardPool;

  public int NumInstancesInUse => this._cardPool?.NumInstancesInUse ?? 0;

  public void InitCardPool(
    CardUI cardUIPrefab,
    Action<CardUI> onInstantiate,
    Transform poolRoot,
    uint poolMinCount,
    uint poolGrowSize = 1,
    SelectablesCollection selectablesCollection = null)
  {
    // Later calls are ignored, so the first prefab, root and sizes stay in place until the pool is
    // destroyed.
    if (this._cardPool != null)
      return;
    this._cardPool = new ObjectPool<CardUI>(() =>
    {
      CardUI cardUi = UnityEngine.Object.Instantiate<CardUI>(cardUIPrefab, poolRoot);
      if (cardUi != null && onInstantiate != null)
        onInstantiate(cardUi);
      // Each new instance is registered for selection once, at the moment it is created.
      selectablesCollection?.AddSelectables(cardUi.transform);
      // New instances start marked as pooled until SpawnCardUI hands them out.
      cardUi.SetInPool(true);
      return cardUi;
    }, poolMinCount, poolGrowSize);
  }

  public CardUI SpawnCardUI()
  {
    if (this._cardPool == null)
    {
      Log.Error(LogGroups.Gameplay, "Card pool hasn't been initialized.");
      return null;
    }
    CardUI cardUi = this._cardPool.Retrieve();
    // Retrieve may return null. Callers must handle a null card.
    cardUi?.SetInPool(false);
    return cardUi;
  }

  public void DespawnCardUI(CardUI cardUI)
  {
    if (this._cardPool == null)
    {
      Log.Error(LogGroups.Gameplay, "Card pool hasn't been initialized.");
    }
    else
    {
      // The card is marked pooled before Release, so it is already flagged when the pool takes it
      // back.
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
        // Each card's visuals are cleared before the mass release, so hidden cards do not keep
        // their art or edge effects.
        foreach (CardUI cardUi in this._cardPool.ToList())
        {
          cardUi.SetCardVisibleAndInteractable(false);
          cardUi.CleanUpCardArtInstance();
          cardUi.CleanUpSpecialEdgeVfxInstance();
        }
      }
      foreach (CardUI cardUi in this._cardPool.ToList())
        cardUi.SetInPool(true);
      this._cardPool.ReleaseAll();
    }
  }

  public void DestroyAllCardUIs()
  {
    // Each card's object is destroyed. The pool reference is kept, so a later InitCardPool call
    // will not rebuild it.
    this._cardPool?.DestroyAll(go => UnityEngine.Object.Destroy(go));
  }

  /// <summary>
  /// This throws if the pool was never initialized, unlike the other members, which check for that.
  /// </summary>
  public bool HasAvailableInstances() => this._cardPool.HasAvailableInstances;
}
