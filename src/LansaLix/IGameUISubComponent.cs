namespace LansaLix
{
    /// <summary>
    /// Marks the game behaviour that a UI element stands for, so that input handlers can reach it
    /// from the element (IGameUIComponent.GetUISubComponent).
    /// </summary>
    public interface IGameUISubComponent
    {
    }
}
