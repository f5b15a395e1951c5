/*
 * Shows one section of run stats by filling a RunStatRow for each stat, destroying leftover rows,
 * and offers the first row's selectable as the section's default.
 */
using System.Collections.Generic;
using UnityEngine;

public class RunStatRowSection : MonoBehaviour, IDataView<List<RunStat>> {
  private List<RunStatRow> rows;

  public LansaLix.IGameUIComponent GetDefaultGameUISelectable() {
    return this.rows.GetValueOrDefault(0)?.SelectableUI;
  }

  public void Set(List<RunStat> data, int index) {
    this.gameObject.SetActive(value: true);

    this.rows = GameObjectUtil.PopulateViewList<RunStat, RunStatRow>(
      this,
      data,
      destroyUnusedChildren: true
    );
  }

  public void Clear() {
    this.gameObject.SetActive(value: false);
  }
}
