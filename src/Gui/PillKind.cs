namespace Garsania.Setup.Gui
{
    /// <summary>The status pill's look: neutral grey, green running, amber busy (blinking), grey stopped, red problem.</summary>
    public enum PillKind
    {
        Neutral,
        Running,
        Busy,
        Stopped,
        Problem,
    }
}
