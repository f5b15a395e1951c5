/*
 * Shows one leaderboard row: rank, name, the focused stat value and an optional additional value.
 * The background alternates by row, and the current player's row gets a highlighted style. Set
 * accepts null data to draw a blank row that cannot be clicked, and Clear hides the row and drops
 * its stats. RefreshForPlayer has to run after Set, because Set overwrites the background colour.
 */
using LansaLix;
using TMPro;
using UnityEngine;

public class PlayerStatRow : MonoBehaviour, IDataView<PlayerStats, PlayerStatFocus> {
  [SerializeField]
  private GameUISelectableButton button;
  [SerializeField]
  private ColorSwapper background;
  [SerializeField]
  private TMP_Text rankLabel;
  [SerializeField]
  private TMP_Text nameLabel;
  [SerializeField]
  private TMP_Text valueLabel;
  [SerializeField]
  private TMP_Text additionalValueLabel;

  public PlayerStats playerStats {
    get;
    private set;
  }

  public void Clear() {
    this.gameObject.SetActive(value: false);
    this.playerStats = null;
  }

  public void Set(PlayerStats data, PlayerStatFocus playerStatFocus, int index) {
    this.gameObject.SetActive(value: true);

    this.playerStats = data;

    // Background indices 0 and 1 alternate between rows; index 2 is used only for the current
    // player's row.
    int rowType = index % 2;
    this.background.SetColor(rowType);

    this.rankLabel.SetTextSafe(data?.Rank.ToString());
    this.nameLabel.SetTextSafe(data?.PlayerFriendlyName);

    if (data != null) {
      int value = data.GetPlayerStatFocusValue(playerStatFocus);
      this.valueLabel.SetTextSafe(value.FormatNumber());

      int? additionalValue = data.GetPlayerStatFocusAdditionalValue(playerStatFocus);
      this.additionalValueLabel.enabled = additionalValue.HasValue;
      if (additionalValue.HasValue) {
        // When both values are zero, the additional value shows a no-value placeholder instead of
        // 0.
        if (value == 0 && additionalValue == 0) {
          this.additionalValueLabel.SetTextSafe("Placeholder_NoValue".Localize());
        } else {
          this.additionalValueLabel.SetTextSafe(additionalValue.Value.FormatNumber());
        }
      }
    } else {
      this.valueLabel.SetTextSafe(null);
      this.additionalValueLabel.SetTextSafe(null);
    }

    this.button.interactable = data != null;
  }

  public void RefreshForPlayer(string playerId) {
    // Rows that do not match get normal font styles but keep their background. A blank row matches
    // only when playerId is itself null.
    this.SetPlayerRowStyle(isPlayer: this.playerStats?.PlayerId == playerId);
  }

  private void SetPlayerRowStyle(bool isPlayer) {
    FontStyles style = isPlayer ? FontStyles.Bold : FontStyles.Normal;

    this.rankLabel.fontStyle = style;
    this.nameLabel.fontStyle = style;
    this.valueLabel.fontStyle = style;
    this.additionalValueLabel.fontStyle = style;

    if (isPlayer) {
      this.background.SetColor(2);
    }
  }

  public bool TryTrigger(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID) {
    // Only a row that holds stats and has a button assigned can be triggered.
    return this.playerStats != null && this.button != null && this.button.TryTrigger(mapping, triggeredUI, triggeredMappingID);
  }
}
