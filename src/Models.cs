/*
 * Holds the data behind the progress steps and the two end panels. StepList keeps one StepInfo per
 * title: callers update entries through Set, and ActiveIndex, DoneCount and Summary read them back
 * for display. SuccessModel.Build turns a host address into the panel's URL.
 * FailureModel.FromStatus maps a status object's errorCode, errorName, message, hint and
 * lastExitCode onto its fields, then picks a title from the code. Both models' CopyText methods
 * flatten their fields into plain text, one labelled line each.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Garsania.Setup
{
    // =========================================================================
    // One structured step list per run (shared by the GUI window and the words the tray
    // balloon says), and what the window shows once the start finishes.
    // =========================================================================

    public sealed class StepInfo
    {
        /// <summary>
        /// Reset fills this from the titles array; State keeps the enum's default value until Set
        /// changes it.
        /// </summary>
        public string Title;
        public StepState State;
        /// <summary>
        /// Never null: Set turns a null note into "", and Summary relies on reading Length.
        /// </summary>
        public string Note = "";
    }

    public sealed class StepList
    {
        /// <summary>
        /// Set(LaunchStep) and Set(OfflineStep) cast the enum straight to an index, so enum values
        /// must line up with the positions of the titles list in use.
        /// </summary>
        public static readonly string[] Titles = new[]
        {
            "Checking Docker",
            "Downloading platform images",
            "Starting Garsania services",
            "Checking the services are running"
        };

        public readonly StepInfo[] Steps;
        /// <summary>
        /// Kept so Reset and Clone rebuild with the same titles; the array reference is shared, not
        /// copied.
        /// </summary>
        readonly string[] _titles;

        public StepList() : this(Titles) { }
        /// <summary>
        /// Steps takes its length from titles, and Reset fills every slot, so no entry is null
        /// after construction.
        /// </summary>
        public StepList(string[] titles) { _titles = titles; Steps = new StepInfo[titles.Length]; Reset(); }

        public void Reset()
        {
            // Reset creates new StepInfo objects instead of clearing the old ones, so a Clone
            // taken earlier keeps its states.
            for (int i = 0; i < Steps.Length; i++) Steps[i] = new StepInfo { Title = _titles[i] };
        }

        public StepList Clone()
        {
            // Each step is copied into a new StepInfo, so later Set calls on this list leave the
            // copy unchanged.
            var c = new StepList(_titles);
            for (int i = 0; i < Steps.Length; i++)
                c.Steps[i] = new StepInfo { Title = Steps[i].Title, State = Steps[i].State, Note = Steps[i].Note };
            return c;
        }

        public void Set(LaunchStep step, StepState state, string note) { Set((int)step, state, note); }
        public void Set(OfflineStep step, StepState state, string note) { Set((int)step, state, note); }
        /// <summary>
        /// An index outside Steps throws IndexOutOfRangeException; a null note is stored as "".
        /// </summary>
        public void Set(int index, StepState state, string note)
        {
            var st = Steps[index]; st.State = state; st.Note = note ?? "";
        }

        /// <summary>First Running step's index; the first Failed one if nothing is running; -1 otherwise.</summary>
        public int ActiveIndex
        {
            get
            {
                // Running takes priority over Failed: step 0 Failed and step 2 Running gives 2.
                for (int i = 0; i < Steps.Length; i++) if (Steps[i].State == StepState.Running) return i;
                for (int i = 0; i < Steps.Length; i++) if (Steps[i].State == StepState.Failed) return i;
                return -1;
            }
        }

        public int DoneCount
        {
            get
            {
                int n = 0;
                // Skipped counts as finished: Done, Skipped, Running, waiting gives 2.
                foreach (var s in Steps) if (s.State == StepState.Done || s.State == StepState.Skipped) n++;
                return n;
            }
        }

        /// <summary>"Step 1: Checking Docker, in progress. Step 2: ..." - the line a tray balloon shows.</summary>
        public string Summary()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < Steps.Length; i++)
            {
                if (i > 0) sb.Append(". ");
                // Example output for one step: "Step 2: Downloading platform images, failed
                // (timeout)"; the note in parentheses appears only when it is not empty.
                sb.Append("Step ").Append(i + 1).Append(": ").Append(Steps[i].Title).Append(", ")
                  .Append(Word(Steps[i].State));
                if (Steps[i].Note.Length > 0) sb.Append(" (").Append(Steps[i].Note).Append(")");
            }
            return sb.ToString();
        }

        public static string Word(StepState s)
        {
            switch (s)
            {
                case StepState.Running: return "in progress";
                case StepState.Done: return "done";
                case StepState.Skipped: return "skipped";
                case StepState.Failed: return "failed";
                // Any state not named above, including the enum's default value, reads as
                // "waiting".
                default: return "waiting";
            }
        }
    }

    /// <summary>Success panel: ready-to-go notice + facts.</summary>
    public sealed class SuccessModel
    {
        public const string DefaultUser = "admin";
        public const string DefaultPassword = "admin";
        public const string PasswordNote = "Change it after your first sign-in.";
        public const string Notice = "You can open this address from any computer that can reach this server.";

        public string Url = "";
        public string Username = DefaultUser;
        public string Password = DefaultPassword;
        public string InstallFolder = "";
        public bool AddressFromHost = true;     // false: could not detect, shows https://localhost/
        public string PortWarning = "";
        public bool ShortcutCreated = false;

        public static SuccessModel Build(string hostIp, string installFolder, bool shortcutCreated)
        {
            var m = new SuccessModel { InstallFolder = installFolder ?? "", ShortcutCreated = shortcutCreated };
            if (string.IsNullOrEmpty(hostIp)) { m.Url = "https://localhost/"; m.AddressFromHost = false; }
            else m.Url = "https://" + hostIp + "/";
            return m;
        }

        public string CopyText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Garsania is ready");
            // The suffix is added only for the localhost fallback, so the reader knows the address
            // works only on this machine.
            sb.AppendLine("Address: " + Url + (AddressFromHost ? "" : " (this computer; the network address could not be determined)"));
            sb.AppendLine("Username: " + Username);
            sb.AppendLine("Password: " + Password + " (change it after your first sign-in)");
            sb.AppendLine("Install folder: " + InstallFolder);
            if (PortWarning.Length > 0) sb.AppendLine("Warning: " + PortWarning);
            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>Failure panel: stable short code + message + "What to try" + log buttons.</summary>
    public sealed class FailureModel
    {
        public string Code = "";            // e.g. GS-RUN-050
        public string Name = "";            // e.g. LAUNCH_FAILED
        public string Title = "";
        public string Message = "";
        public string Hint = "";
        public long ExitCode;
        public string LogFile = "";
        public string LogsFolder = "";
        public bool OfflineInstall = false;
        public string Header = "Garsania launch failed";
        public string LogLabel = "Launch log";

        /// <summary>
        /// <see cref="Message"/> with a trailing "See C:\...\.log" sentence removed, so the log
        /// path is not shown twice next to the separate log-path row (<see cref="LogFile"/>).
        /// Falls back to the full message when nothing would be left.
        /// </summary>
        public string MessageShort
        {
            get
            {
                // The trailing sentence is removed only when it ends the message and the path has
                // no spaces (\S+). "Platform launch failed (exit 1). See C:\logs\launch.log."
                // becomes "Platform launch failed (exit 1)."; a path containing a space does not
                // match, and the message stays as it is.
                var s = Regex.Replace(Message, @"\s*See\s+[A-Za-z]:\\\S+\.log\.?\s*$", "");
                // If the message was only the "See" sentence, nothing would be left, so the full
                // message is returned instead.
                return s.Length > 0 ? s : Message;
            }
        }

        /// <summary>"GS-RUN-050 LAUNCH_FAILED"; "" when the status carries no code.</summary>
        public string CodeLine
        {
            // Code "GS-RUN-050" with an empty Name gives "GS-RUN-050"; a Name with no Code gives
            // "".
            get { return Code.Length == 0 ? "" : (Name.Length == 0 ? Code : Code + " " + Name); }
        }

        public static FailureModel FromStatus(JObj status, string logFile, string logsFolder)
        {
            // Null paths become "", so the Length checks in CopyText hold.
            var m = new FailureModel { LogFile = logFile ?? "", LogsFolder = logsFolder ?? "" };
            if (status != null)
            {
                m.Code = status.Str("errorCode") ?? "";
                m.Name = status.Str("errorName") ?? "";
                m.Message = (status.Str("message") ?? "").Trim();
                m.Hint = (status.Str("hint") ?? "").Trim();
                // A missing lastExitCode becomes 0.
                m.ExitCode = status.Long("lastExitCode") ?? 0;
            }
            // Runs after the status fields are read, so a null status still gets the generic
            // default title.
            m.Title = TitleFor(m.Code);
            // A message that was only whitespace is empty after Trim, so it gets this fallback
            // too.
            if (m.Message.Length == 0)
                m.Message = "The platform did not start. See the launch log for the details.";
            return m;
        }

        public static FailureModel FromStatus(StatusArgs a, string logFile, string logsFolder)
        {
            // Wraps the arguments in a JObj so both overloads share one mapping; the keys must
            // match the ones the JObj overload reads.
            return FromStatus(new JObj
            {
                ["errorCode"] = a.ErrorCode, ["errorName"] = a.ErrorName,
                ["message"] = a.Message, ["hint"] = a.Hint,
                ["lastExitCode"] = a.LastExitCode
            }, logFile, logsFolder);
        }

        public static string TitleFor(string code)
        {
            // An empty or unknown code falls through to the generic title.
            switch (code)
            {
                case "GS-PRE-084": return "Security software blocked Docker";
                case "GS-RUN-050": return "Garsania could not start the platform";
                case "GS-RUN-055": return "Garsania started, but nothing is running";
                case "GS-RUN-090": return "Something went wrong while starting Garsania";
                case "GS-RUN-100": return "Garsania could not read the package";
                case "GS-RUN-101": return "The package is damaged";
                case "GS-RUN-102": return "The package has no Docker engine";
                case "GS-RUN-103": return "The Docker version in the package does not fit this server";
                case "GS-RUN-104": return "Garsania could not load the platform images";
                case "GS-RUN-105": return "The kit file is not valid";
                case "GS-RUN-106": return "Offline install is not available on this server";
                case "GS-RUN-012": return "Garsania could not install Docker";
                case "GS-RUN-022": return "Garsania could not copy the kit files";
                default: return "Garsania could not start";
            }
        }

        public string CopyText()
        {
            var sb = new StringBuilder();
            sb.AppendLine(Header);
            // The code line is left out when there is no code, but the exit-code line is always
            // written, even for 0.
            if (CodeLine.Length > 0) sb.AppendLine("Code: " + CodeLine);
            sb.AppendLine("Message: " + MessageShort);
            if (Hint.Length > 0) sb.AppendLine("Hint: " + Hint);
            sb.AppendLine("Exit code: " + ExitCode);
            if (LogFile.Length > 0) sb.AppendLine(LogLabel + ": " + LogFile);
            if (LogsFolder.Length > 0) sb.AppendLine("Logs folder: " + LogsFolder);
            return sb.ToString().TrimEnd();
        }
    }
}
