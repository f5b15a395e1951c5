/// <summary>
/// Toggles its own GameObject, so a hidden object needs something else to turn it back on.
/// </summary>
public class ButtonStateGameObjectToggle : ButtonStateSubComponent
{
    protected override void SetActive(bool active)
    {
        base.gameObject.SetActive(active);
    }
}
