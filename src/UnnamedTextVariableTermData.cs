/// <summary>
/// Text that reaches the screen without a localization term of its own (generated text).
/// </summary>
public static class UnnamedTextVariableTermData
{
    // Rich text markers, so that wrapped generated text can be told apart from translated terms.
    public const string TERM_INITIALIZER = "<i>";
    public const string TERM_FINISHER = "</i>";
}
