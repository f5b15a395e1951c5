/// <summary>
/// Names of the text styles that tooltip text marks words with; a name is the style's tag
/// (&lt;b&gt;, &lt;upgradeHighlight&gt;).
/// </summary>
public enum TooltipStringStyle
{
    b,
    upgradeHighlight,
    tempUpgradeHighlight
}
