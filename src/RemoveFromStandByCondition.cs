/*
 * Pairs a function that picks the pile a card returns to from standby with an optional coroutine
 * that runs after the return. Both are supplied at construction and are both optional.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LansaLix;
using UnityEngine;

public class RemoveFromStandByCondition
{
    private Func<CardPile> conditionFunction;
    private OnReturnEnumerator onReturnEnumerator;

    public RemoveFromStandByCondition(Func<CardPile> conditionFunc = null, OnReturnEnumerator onReturnEnumerator = null)
    {
        this.conditionFunction = conditionFunc;
        this.onReturnEnumerator = onReturnEnumerator;
    }

    public CardPile GetReturnLocation()
    {
        // The condition function defaults to null. Calling this without one throws a
        // NullReferenceException.
        return conditionFunction();
    }

    public IEnumerator OnReturned(CardState card, CardPile returnedLocation, CharacterState characterState)
    {
        // With no callback, the enumerator finishes at once without yielding.
        if (onReturnEnumerator != null)
        {
            yield return onReturnEnumerator(card, returnedLocation, characterState);
        }
    }

    public delegate IEnumerator OnReturnEnumerator(CardState cardState, CardPile cardPile, CharacterState characterState);
}
