namespace PelviVan.Lib.Logger
{
    /// <summary>
    /// Logger compares these, so the order runs from Verbose, the lowest, to Error.
    /// </summary>
    public enum LogLevel
    {
        Verbose,
        Info,
        Warning,
        Error
    }
}
