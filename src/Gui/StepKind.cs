namespace Garsania.Setup.Gui
{
    /// <summary>
    /// What the step list shows under a running step: its headline only (Plain, the value of a new array), bytes
    /// of a download or of files, services started, or services found running.
    /// </summary>
    public enum StepKind
    {
        Plain,
        Bytes,
        Services,
        Verify,
    }
}
