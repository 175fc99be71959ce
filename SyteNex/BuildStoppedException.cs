namespace SyteNex;

// Stopped from the window.
internal sealed class BuildStoppedException : Exception
{
    /// <summary>
    /// The message is fixed; callers cannot pass their own text or an inner exception.
    /// </summary>
    public BuildStoppedException() : base("Stopped from the progress window.") { }
}
