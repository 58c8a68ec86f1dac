namespace Languages
{
    /// <summary>
    /// Default has no name of its own; a language bundle is named after its language in lower case.
    /// </summary>
    public enum Language
    {
        Default,
        English,
        Russian,
        German,
        French,
        Spanish,
        Italian,
        Portuguese,
        Chinese,
        Japanese,
        Korean
    }
}
