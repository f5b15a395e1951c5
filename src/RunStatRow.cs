/*
 * Shows one run statistic's localized name and value, and switches the name to its alternative
 * colour when the stat has no value. Rows laid out in columns share a background per visual row.
 * With columnCount 2, indices 0 and 1 form row 0 and indices 2 and 3 form row 1.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using LansaLix;

public class RunStatRow : MonoBehaviour, IDataView<RunStat> {
  [SerializeField]
  private TMP_Text statNameLabel;
  [SerializeField]
  private TMP_Text statValueLabel;
  [SerializeField]
  private ColorSwapper statNameColorSwapper;
  [SerializeField]
  private ColorSwapper bgColorSwapper;
  [SerializeField]
  private int columnCount = 1;

  private LansaLix.IGameUIComponent _selectableUI;
  public LansaLix.IGameUIComponent SelectableUI => this._selectableUI ?? (this._selectableUI = this.GetComponent<LansaLix.IGameUIComponent>());

  public void Set(RunStat data, int index) {
    this.gameObject.SetActive(value: true);

    this.statNameLabel.SetTextSafe(data.GetLocalizedStatType());
    this.statValueLabel.SetTextSafe(data.GetLocalizedValue());

    this.statNameColorSwapper.SetAlternativeColor(!data.HasValue());

    // Mathf.Max keeps a columnCount of zero or less from dividing by zero.
    int rowIndex = index / Mathf.Max(this.columnCount, 1);
    this.bgColorSwapper.SetColor(rowIndex % 2);
  }

  public void Clear() {
    this.gameObject.SetActive(value: false);
  }
}
