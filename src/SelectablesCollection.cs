using System.Collections.Generic;
using LansaLix;
using UnityEngine;

// Token: 0x02000352 RID: 850
public sealed class SelectablesCollection
{
	// Token: 0x17000178 RID: 376
	// (get) Token: 0x0600339E RID: 13214 RVA: 0x000DEDF5 File Offset: 0x000DCFF5
	public IReadOnlyCollection<IGameUISelectableCommon> Selectables
	{
		get
		{
			// A HashSet, so a component added twice is held once and the order is not kept.
			return this._selectables;
		}
	}

	// Token: 0x0600339F RID: 13215 RVA: 0x000DEDFD File Offset: 0x000DCFFD
	public SelectablesCollection()
	{
	}

	// Token: 0x060033A0 RID: 13216 RVA: 0x000DEE10 File Offset: 0x000DD010
	public SelectablesCollection(Transform rootTransform)
	{
		this.SetSelectables(rootTransform);
	}

	// Token: 0x060033A1 RID: 13217 RVA: 0x000DEE2E File Offset: 0x000DD02E
	public void Clear()
	{
		this._selectables.Clear();
	}

	// Token: 0x060033A2 RID: 13218 RVA: 0x000DEE3B File Offset: 0x000DD03B
	public void SetSelectables(Transform rootTransform)
	{
		// Replaces the set wholesale with the root and all its descendants.
		this.Clear();
		this.AddSelectables(rootTransform);
	}

	// Token: 0x060033A3 RID: 13219 RVA: 0x000DEE4C File Offset: 0x000DD04C
	public void AddSelectables(Transform transform)
	{
		// Inactive children are included, so hidden selectables are collected too.
		IGameUISelectableCommon[] componentsInChildren = transform.GetComponentsInChildren<IGameUISelectableCommon>(true);
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			this._selectables.Add(componentsInChildren[i]);
		}
	}

	// Token: 0x060033A4 RID: 13220 RVA: 0x000DEE7C File Offset: 0x000DD07C
	public void RemoveSelectables(Transform transform)
	{
		// Removes what this subtree holds now; entries for components already moved out of it
		// stay.
		IGameUISelectableCommon[] componentsInChildren = transform.GetComponentsInChildren<IGameUISelectableCommon>(true);
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			this._selectables.Remove(componentsInChildren[i]);
		}
	}

	// Token: 0x060033A5 RID: 13221 RVA: 0x00003917 File Offset: 0x00001B17
	public void SetDebugRootTransform(Transform rootTransform)
	{
	}

	// Token: 0x04002375 RID: 9077
	private HashSet<IGameUISelectableCommon> _selectables = new HashSet<IGameUISelectableCommon>();

	// Token: 0x04002376 RID: 9078
	private Transform _debugRootTransform;

	// Token: 0x04002377 RID: 9079
	private static Coroutine _debugCoroutine;

	// Token: 0x04002378 RID: 9080
	private static HashSet<SelectablesCollection> _collectionsToDebug = new HashSet<SelectablesCollection>();
}
