namespace Garsania.Setup
{
    /// <summary>
    /// One garsania (Control) error: its code, name, exit code and the Windows and Linux fix hints.
    /// </summary>
    public sealed class ControlError
    {
        public readonly string Code;
        public readonly string Name;
        public readonly string Hint;
        public readonly string LinuxHint;
        public readonly int Exit;

        public ControlError(string code, string name, int exit, string hint, string linuxHint = null)
        {
            Code = code;
            Name = name;
            Exit = exit;
            Hint = hint;
            // With no Linux hint given, Linux shows the Windows hint.
            LinuxHint = linuxHint ?? hint;
        }

        public string CodeLine { get { return Code + " " + Name; } }

        /// <summary>The Linux hint on Linux, else the Windows one.</summary>
        public string HintFor(bool linux)
        {
            return linux ? LinuxHint : Hint;
        }

        public string PlatformHint { get { return HintFor(Platform.IsLinux); } }
    }
}
