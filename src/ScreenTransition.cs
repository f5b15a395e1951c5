/*
 * Base class for screen transitions. SetActive stores the requested state and calls
 * TransitionToActive only when that state differs from Active. By default the transition just
 * shows or hides the owner and this object.
 */
using System;
using UnityEngine;

public abstract class ScreenTransition : MonoBehaviour
{
	public bool Active { get; protected set; }

	public virtual void SetActive(bool setActive, GameObject owner = null, Action updateCallback = null, Action finishedCallback = null)
	{
		if (Active != setActive)
		{
			TransitionToActive(setActive, owner, updateCallback, finishedCallback);
		}
		// Active is set after TransitionToActive, so an override still sees the previous state
		// while it runs.
		Active = setActive;
	}

	public virtual void TransitionToActive(bool setActive, GameObject owner, Action callback, Action finishedCallback)
	{
		owner.OrNull()?.SetActive(setActive);
		gameObject.OrNull()?.SetActive(setActive);
	}
}
