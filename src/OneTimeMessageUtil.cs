/// <summary>
/// Builds a FTUE_ key from the message and localizes it.
/// </summary>
public static class OneTimeMessageUtil
{
  public static string GetLocalizedText(this OneTimeMessage message) => string.Format("FTUE_{0}", message).Localize();
}
