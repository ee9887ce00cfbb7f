namespace Common
{
    /// <summary>
    /// Ordered from most to least verbose: a level takes the screenshots of its own level and
    /// those above it, and None takes none.
    /// </summary>
    public enum ScreenshotLevel
    {
        Debug,
        Info,
        Error,
        None
    }
}
