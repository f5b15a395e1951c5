namespace I2.Loc
{
    /// <summary>
    /// Markers around card text that the game puts together at run time instead of reading it from
    /// a term, so that such text can be told apart (LocalizationUtil.ProcessGeneratedText, in its
    /// Wrap mode). They are a link tag, which the text renderer doesn't draw.
    /// </summary>
    public static class UnnamedTextVariableTermData
    {
        public const string TERM_INITIALIZER = "<link=\"generated\">";
        public const string TERM_FINISHER = "</link>";
    }
}
