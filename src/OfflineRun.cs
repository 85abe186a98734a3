/*
 * Runs an offline install in six ordered steps (check, Docker, image load, kit, start, verify),
 * reporting each step to an optional sink and writing to an offline log. OfflineRun.Execute calls
 * Prepare, CheckFiles, InstallDocker, LoadImages, SetUpKit, CleanStage and StartPlatform in that
 * order. Each of these relies on fields set by earlier ones, such as the opened package, the
 * staged engine paths and the list of loaded image references. Progress is kept as an "offline"
 * block in the saved state, keyed by a fingerprint of package and kit, so a retry with the same
 * two files can skip finished steps. Failures travel as OfflineException carrying an entry of the
 * OfflineErrors catalog, while cancellation and unexpected exceptions take separate paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Garsania.Setup
{
    // ---------------------------------------------------------------------
    // The offline installation flow. One code path for the unattended
    // command-line install (--offline) and the GUI: only the UI (sink) and
    // the logs differ.
    //   1. check the package and the kit, record the kit ID
    //   2. install Docker from the package
    //   3. docker load the images
    //   4. unpack the kit, point the compose file at the loaded images
    //   5. start the services and verify them
    // Every fatal error carries a GS-RUN code, a distinct exit code, a
    // friendly message and a remediation hint.
    // ---------------------------------------------------------------------

    // ---- progress UI --------------------------------------------------
    public sealed class OfflineProgress
    {
        /// <summary>
        /// Headline is "&lt;done&gt; of &lt;total&gt;" in human sizes, or "Working" when the total
        /// is unknown.
        /// </summary>
        public string Headline = "";       // bold line, human sizes only
        public string Detail = "";         // smaller line (archive name, file)
        /// <summary>
        /// False when the total is zero or negative; ConsoleOfflineSink prints nothing for such
        /// reports.
        /// </summary>
        public bool Determinate;           // Fraction meaningful
        public double Fraction;
        public long DoneBytes, TotalBytes;

        /// <summary>
        /// Clamps negative counts to zero and caps Fraction at 1. Example: done 1500, total 1000
        /// gives DoneBytes 1500 and Fraction 1.0, and the headline shows 1000 of 1000 because it
        /// uses the smaller value. With total 0 it gives Fraction 0, Determinate false and the
        /// headline "Working".
        /// </summary>
        public static OfflineProgress Bytes(long done, long total, string detail)
        {
            var p = new OfflineProgress { DoneBytes = Math.Max(0, done), TotalBytes = Math.Max(0, total), Detail = detail ?? "" };
            p.Determinate = total > 0;
            p.Fraction = total > 0 ? Math.Min(1.0, (double)p.DoneBytes / total) : 0;
            p.Headline = total > 0 ? ByteFormat.Size(Math.Min(p.DoneBytes, total)) + " of " + ByteFormat.Size(total) : "Working";
            return p;
        }
    }

    public static class OfflineSteps
    {
        /// <summary>
        /// Indexed by (int)OfflineStep, so the order and the count of six must match the step enum
        /// and StatusSteps. ConsoleOfflineSink prints "[n/6]" from this index.
        /// </summary>
        public static readonly string[] Titles = new string[]
        {
            "Checking the files", "Installing Docker", "Loading the platform images",
            "Setting up your kit", "Starting Garsania services", "Checking the services are running"
        };

        //  0 check  1 docker  2 images  3 kit  4 services  5 verify
        public static readonly string[] StatusSteps = new string[]
        {
            "offline-check", "offline-docker", "offline-images", "offline-kit", "launch-platform", "verify-containers"
        };

        /// <summary>
        /// A fresh step list with these six titles, in the same order as the steps.
        /// </summary>
        public static StepList NewList() { return new StepList(Titles); }
    }

    // ---- error catalog --------------------------------------------------
    public sealed class OfflineError
    {
        public readonly string Code;      // GS-RUN-100
        public readonly string Name;      // OFFLINE_PACKAGE_UNREADABLE
        public readonly string Hint;      // what to do next (shown verbatim)
        public readonly string Tel;       // telemetry code
        public readonly int Exit;         // distinct exit code 81.. for wrappers/GUI
        public readonly bool Retryable;

        public OfflineError(string code, string name, int exit, bool retryable, string tel, string hint)
        {
            Code = code; Name = name; Exit = exit; Retryable = retryable; Tel = tel; Hint = hint;
        }
    }

    public static class OfflineErrors
    {
        /// <summary>
        /// Linear search over All; exits 81 to 89 are each used once, so the first match is the
        /// only one. Codes outside the catalog, such as 90 from the unexpected-exception path,
        /// return null.
        /// </summary>
        public static OfflineError ForExit(int exit)
        {
            foreach (var e in All) if (e.Exit == exit) return e;
            return null;
        }

        /// <summary>
        /// Only ImageLoadFailed, DockerInstallFailed and KitCopyFailed are marked retryable;
        /// FailOffline turns the flag into the outcome's NoRetry.
        /// </summary>
        public static readonly OfflineError PackageUnreadable = new OfflineError("GS-RUN-100", "OFFLINE_PACKAGE_UNREADABLE", 81, false, "INSTALLER_ERROR",
            "Use the platform package exactly as downloaded (a .tar.gz, not unpacked) and compare its size with the download page. Copy or download it again if it differs.");
        public static readonly OfflineError PackageCorrupt = new OfflineError("GS-RUN-101", "OFFLINE_PACKAGE_CORRUPT", 82, false, "INSTALLER_ERROR",
            "The package failed its checksum: it was damaged in the download or the copy. Download it again, or copy it again from the original, then choose it again.");
        public static readonly OfflineError NoEngine = new OfflineError("GS-RUN-102", "OFFLINE_NO_DOCKER_ENGINE", 83, false, "INSTALLER_ERROR",
            "Use a package that includes the Docker engine and Docker Compose, or install Docker Engine for Windows containers on this server first, then run the installer again.");
        public static readonly OfflineError EngineIncompatible = new OfflineError("GS-RUN-103", "OFFLINE_DOCKER_VERSION_INCOMPATIBLE", 84, false, "INSTALLER_ERROR",
            "Use a package that carries the Docker version this Windows build needs (28.5.2 below build 20348, 29.x from build 20348), or install Docker on this server first.");
        public static readonly OfflineError ImageLoadFailed = new OfflineError("GS-RUN-104", "OFFLINE_IMAGE_LOAD_FAILED", 85, true, "INSTALLER_ERROR",
            "Check that the docker service is running (Get-Service docker) and that the drive of the Docker data folder (C:\\ProgramData\\docker by default) has free space, then try again. The log has the message from docker.");
        public static readonly OfflineError KitInvalid = new OfflineError("GS-RUN-105", "OFFLINE_KIT_INVALID", 86, false, "KIT_INVALID",
            "Use the kit file from your Garsania trial e-mail (<kit ID>-trial-kit.zip) exactly as downloaded, and make sure it is a Windows kit.");
        public static readonly OfflineError DockerInstallFailed = new OfflineError("GS-RUN-012", "DOCKER_INSTALL_FAILED", 87, true, "DOCKER_INSTALL_FAILED",
            "See the log. Windows containers must be enabled (restart once after the installer enabled them). If security software is installed, exclude C:\\Program Files\\Docker and C:\\ProgramData\\docker.");
        public static readonly OfflineError KitCopyFailed = new OfflineError("GS-RUN-022", "KIT_COPY_FAILED", 88, true, "KIT_COPY_FAILED",
            "Files could not be copied into the install folder; check free space and antivirus exclusions for the install folder.");
        public static readonly OfflineError NotSupportedOn2019 = new OfflineError("GS-RUN-106", "OFFLINE_NOT_SUPPORTED_WINDOWS_2019", 89, false, "INSTALLER_ERROR",
            "Offline install needs Windows Server 2022 or later (the offline packages carry ltsc2022 images only). On Windows Server 2019 use the online install: choose Download from CALVEBEX.");

        /// <summary>
        /// Must stay below the nine fields it lists, because static initializers run in textual
        /// order. Placed above them, this array would hold nulls and ForExit would throw on e.Exit.
        /// </summary>
        public static readonly OfflineError[] All = new OfflineError[]
        {
            PackageUnreadable, PackageCorrupt, NoEngine, EngineIncompatible, ImageLoadFailed, KitInvalid, DockerInstallFailed, KitCopyFailed, NotSupportedOn2019
        };
    }

    // Offline install needs Windows Server 2022 or later: the packages only carry ltsc2022 images.
    public static class OfflineSupport
    {
        public const int MinBuild = 20348;       // 20348 = Windows Server 2022
        /// <summary>
        /// Short form of the refusal, for callers that show it beside the build check.
        /// </summary>
        public const string Note = "Offline install needs Windows Server 2022 or later";

        // build 0 = unknown -> not refused here
        public static bool Supported(int build) { return build <= 0 || build >= MinBuild; }

        /// <summary>
        /// Returns null when the build passes Supported, including build 0 (unknown). Otherwise it
        /// returns, without throwing, an exception carrying the exit 89 entry. Example: build 17763
        /// is below 20348, so it gets the refusal; build 20348 or 0 gets null.
        /// </summary>
        public static OfflineException Refusal(int build)
        {
            if (Supported(build)) return null;
            return new OfflineException(OfflineErrors.NotSupportedOn2019,
                "Offline install needs Windows Server 2022 or later; this server is Windows build " + build +
                " (Windows Server 2019). Use the online install instead.");
        }
    }

    /// <summary>
    /// Carries the catalog entry that decides exit code, telemetry code and retry. Message is the
    /// specific cause shown to the user.
    /// </summary>
    public sealed class OfflineException : Exception
    {
        public readonly OfflineError Error;
        public readonly string Hint;
        public OfflineException(OfflineError error, string message, string hint = null, Exception inner = null)
            : base(message, inner)
        {
            Error = error;
            // A caller-specific hint wins; otherwise the catalog hint is used. error must not be
            // null, because its Hint is read here.
            Hint = hint ?? error.Hint;
        }
    }

    // logs every step to the console; a progress line per 10% step, or after 30 s
    public sealed class ConsoleOfflineSink : IOfflineSink
    {
        /// <summary>
        /// The step of the last StepChanged call; kept for the sink's own state.
        /// </summary>
        OfflineStep _step;
        /// <summary>
        /// Percent of the last printed progress line. It is reset on every step change so a new
        /// step starts its own throttle.
        /// </summary>
        int _lastPct = -1;
        /// <summary>
        /// Time of the last printed progress line, used for the 30-second fallback.
        /// </summary>
        DateTime _last = DateTime.MinValue;

        public void StepChanged(OfflineStep step, StepState state, string note)
        {
            _step = step; _lastPct = -1;
            string line;
            switch (state)
            {
                // Steps are shown 1-based, e.g. OfflineStep index 2 prints "[3/6] Loading the
                // platform images...".
                case StepState.Running: line = "[" + ((int)step + 1) + "/6] " + OfflineSteps.Titles[(int)step] + "..."; break;
                case StepState.Done: line = "      done" + (string.IsNullOrEmpty(note) ? "" : " (" + note + ")"); break;
                case StepState.Skipped: line = "      skipped" + (string.IsNullOrEmpty(note) ? "" : " (" + note + ")"); break;
                case StepState.Failed: line = "      FAILED" + (string.IsNullOrEmpty(note) ? "" : ": " + note); break;
                // Any other state prints nothing.
                default: return;
            }
            // A failing console write is swallowed so reporting can never abort the install.
            try { Console.WriteLine(line); } catch { }
        }

        public void FilesProgress(OfflineProgress p)
        {
            if (!p.Determinate) return;
            int pct = (int)(p.Fraction * 100);
            // Prints only when the tens digit of the percent changes, or when 30 s have passed.
            // Example: after printing 27%, a report of 34% prints (3 vs 2), but 38% after 34% is
            // dropped unless 30 s have elapsed.
            if (pct / 10 == _lastPct / 10 && (DateTime.UtcNow - _last).TotalSeconds < 30) return;
            _lastPct = pct; _last = DateTime.UtcNow;
            try { Console.WriteLine("      " + pct + "%  " + p.Headline + (p.Detail.Length > 0 ? "  " + p.Detail : "")); } catch { }
        }

        /// <summary>
        /// The console sink shows only step lines and file progress; service and verify counts are
        /// not printed.
        /// </summary>
        public void ServicesProgress(ServicesSnapshot s) { }
        public void VerifyProgress(int running, int expected) { }
    }

    // ---------------------------------------------------------------------
    // the orchestrator
    // ---------------------------------------------------------------------
    sealed class OfflineRun
    {
        /// <summary>
        /// Optional: every use is null-checked, so a run without UI still works.
        /// </summary>
        readonly IOfflineSink _sink;
        readonly ProcControl _ctl;
        readonly Logger _caller;        // the caller's log (nullable)
        readonly Logger _olog;          // the offline log
        /// <summary>
        /// Passed to the shared launch flow for relaunch after an interruption, together with
        /// "--offline".
        /// </summary>
        readonly string _relaunchExe;
        readonly OfflineOptions _opt;
        /// <summary>
        /// The outcome object that is filled and returned on every path; the shared flow receives
        /// it too.
        /// </summary>
        readonly LaunchOutcome _o = new LaunchOutcome();

        /// <summary>
        /// The step last passed to Step. Failure paths use it to pick the status step name and the
        /// row to mark failed.
        /// </summary>
        OfflineStep _cur;
        const bool TelemetryPossible = false;

        /// <summary>
        /// Saved state read in Prepare; may be null, and every reader checks for that.
        /// </summary>
        JObj _state;
        /// <summary>
        /// Paths after Unquote, plus the fingerprints of package and kit that key the resume state.
        /// </summary>
        string _folder, _package, _kitFile, _packageFp, _kitFp;
        KitInfo _kit;
        OfflinePackage _pkg;
        /// <summary>
        /// Windows build from Os.Build; 0 means unknown and is not refused.
        /// </summary>
        int _build;
        /// <summary>
        /// Known number of image archives. It is used only for "Image n of N" labels and kept in
        /// the saved state.
        /// </summary>
        int _imageCount;
        JObj _off;                              // the offline block of the saved state

        // what the package carries for this Windows build
        string _engineZip = "", _engineVersion = "", _composeExe = "";
        List<string> _loaded = new List<string>();   // every "Loaded image" reference

        /// <summary>
        /// Creates the support log folder before opening the offline log, so the logger has a
        /// folder to write into.
        /// </summary>
        public OfflineRun(IOfflineSink sink, ProcControl ctl, Logger caller, string relaunchExe, OfflineOptions opt)
        {
            _sink = sink; _ctl = ctl; _caller = caller; _relaunchExe = relaunchExe; _opt = opt;
            Directory.CreateDirectory(Paths.SupportLogDir);
            _olog = new Logger(Paths.OfflineLog, "iso");
        }

        /// <summary>
        /// Writes to the offline log and mirrors to the caller's log, unless both point at the same
        /// file, so no line is written twice.
        /// </summary>
        void Say(string m)
        {
            _olog.Write(m);
            if (_caller != null && _caller.FilePath != _olog.FilePath) _caller.Write(m);
        }

        bool Cancelled { get { return _ctl != null && _ctl.Cancelled; } }
        /// <summary>
        /// Checked between steps and inside the image loop; the OperationCanceledException it
        /// throws is caught in Execute as an interruption.
        /// </summary>
        void CheckCancel() { if (Cancelled) throw new OperationCanceledException(); }

        /// <summary>
        /// Records _cur even when there is no sink, so failure reports still name the right step.
        /// </summary>
        void Step(OfflineStep s, StepState st, string note)
        {
            _cur = s;
            if (_sink != null) _sink.StepChanged(s, st, note);
        }

        void Progress(long done, long total, string detail)
        {
            if (_sink != null) _sink.FilesProgress(OfflineProgress.Bytes(done, total, detail));
        }

        /// <summary>
        /// Intermediate status only: always phase2 and InProgress with exit 0. Failures write their
        /// own status.
        /// </summary>
        void WriteStatus(string step, string message)
        {
            Status.Write(new StatusArgs
            {
                Phase = "phase2", Step = step, Result = "InProgress", LastExitCode = 0,
                Message = message, Logs = Status.Logs("offline", Paths.OfflineLog)
            });
        }

        // ----------------------------------------------------------------
        public LaunchOutcome Execute()
        {
            // Defaults to Failed, so a path that returns _o without setting a result reports
            // failure.
            _o.Kind = LaunchKind.Failed;
            try
            {
                // The order matters: each step reads fields set by the one before. CleanStage runs
                // before the start because the staged engine and compose files are needed only by
                // the Docker step.
                Prepare();
                CheckFiles();
                InstallDocker();
                LoadImages();
                SetUpKit();
                CleanStage();
                return StartPlatform();
            }
            catch (OperationCanceledException)
            {
                Say("The offline install was stopped (the window was closed).");
                // On cancel the staging folder is removed, and the shared flow records the
                // interruption so the install can be relaunched with "--offline".
                CleanStage();
                return UserLaunchFlow.Interrupted(_o, _caller ?? _olog, _relaunchExe, "--offline", _state);
            }
            catch (OfflineException oex)
            {
                return FailOffline(oex);
            }
            catch (Exception ex)
            {
                // Anything that is not an offline error or a cancel ends with exit 90 and
                // GS-RUN-090. That code is not in the catalog, so it carries no catalog hint or
                // retry flag.
                Say("ERROR: " + ex);
                var sa = new StatusArgs
                {
                    Phase = "phase2", Step = OfflineSteps.StatusSteps[(int)_cur], Result = "Failed",
                    LastExitCode = 90, Message = "Offline install error: " + ex.Message,
                    Logs = Status.Logs("offline", Paths.OfflineLog),
                    ErrorCode = "GS-RUN-090", ErrorName = "RUNNER_EXCEPTION"
                };
                if (_sink != null) _sink.StepChanged(_cur, StepState.Failed, "unexpected error");
                var fo = UserLaunchFlow.Fail(_o, sa, 90, _olog, "INSTALLER_ERROR", "GS-RUN-090", "Garsania offline install FAILED: " + ex.Message, false);
                return Decorate(fo, sa);
            }
        }

        /// <summary>
        /// Builds the failure model from the status written for the failure and labels it as an
        /// offline install.
        /// </summary>
        LaunchOutcome Decorate(LaunchOutcome o, StatusArgs sa)
        {
            o.Failure = FailureModel.FromStatus(sa, Paths.OfflineLog, Paths.SupportLogDir);
            o.Failure.Header = "Garsania offline installation failed";
            o.Failure.LogLabel = "Install log";
            o.Failure.OfflineInstall = true;
            return o;
        }

        /// <summary>
        /// Logs the code and cause, marks the current step failed, clears the stage and writes a
        /// Failed status whose exit code and hint come from the catalog entry.
        /// </summary>
        LaunchOutcome FailOffline(OfflineException ex)
        {
            Say("ERROR " + ex.Error.Code + " " + ex.Error.Name + ": " + ex.Message);
            if (ex.InnerException != null) Say("  caused by: " + ex.InnerException.Message);
            // Shortens long messages for the step row. Example: a 100-character message becomes
            // its first 67 characters, trailing spaces trimmed, plus "...", at most 70 characters;
            // messages of 70 or fewer are kept whole.
            string note = ex.Message.Length > 70 ? ex.Message.Substring(0, 67).TrimEnd() + "..." : ex.Message;
            if (_sink != null) _sink.StepChanged(_cur, StepState.Failed, note);
            CleanStage();
            var sa = new StatusArgs
            {
                Phase = "phase2", Step = OfflineSteps.StatusSteps[(int)_cur], Result = "Failed",
                LastExitCode = ex.Error.Exit, Message = ex.Message,
                Logs = Status.Logs("offline", Paths.OfflineLog),
                ErrorCode = ex.Error.Code, ErrorName = ex.Error.Name, Hint = ex.Hint
            };
            var o = UserLaunchFlow.Fail(_o, sa, ex.Error.Exit, _olog, ex.Error.Tel, ex.Error.Code,
                "Garsania offline install FAILED (" + ex.Error.Code + " " + ex.Error.Name + "): " + ex.Message, false);
            // Non-retryable catalog entries tell the caller not to offer a retry.
            o.NoRetry = !ex.Error.Retryable;
            o.OfflineError = ex.Error;
            return Decorate(o, sa);
        }

        // ---------------------------------------------------------------
        // Step 1 check - the package, the kit, the Windows build
        // ---------------------------------------------------------------
        void Prepare()
        {
            // Options win over saved state, so a relaunch without arguments can still find the
            // folder, package and kit of the previous run.
            _state = Status.ReadState();
            // Returns "" for a missing key or a null state, so the Length checks below never see
            // null.
            Func<string, string> sv = k => _state != null ? _state.Str(k) ?? "" : "";

            _folder = Paths.NormalizeFolder(!string.IsNullOrWhiteSpace(_opt.InstallFolder) ? _opt.InstallFolder
                : (sv("installFolder").Length > 0 ? sv("installFolder") : ""));
            // Surrounding quotes and spaces are removed, e.g. from a pasted path.
            _package = Unquote(_opt.PackagePath.Length > 0 ? _opt.PackagePath : sv("packagePath"));
            _kitFile = Unquote(_opt.KitFile.Length > 0 ? _opt.KitFile : sv("kitFile"));
            _o.InstallFolder = _folder;
            if (_opt.Gui) Tasks.Delete("GarsaniaUserLaunch", _caller);

            Say("Offline install: package '" + _package + "', kit '" + _kitFile + "', install folder '" + _folder + "'");
            Step(OfflineStep.Check, StepState.Running, "");
            WriteStatus("offline-check", "Checking the package files.");

            // the OS build; the offline image sets are ltsc2022 only
            _build = Os.Build();
            // Refused before the files are even checked: the offline image sets are ltsc2022 only.
            var supportRefusal = OfflineSupport.Refusal(_build);
            if (supportRefusal != null)   // Windows Server 2019: the ltsc2022 requirement stops here
            {
                Say("Offline install refused: Windows build " + _build + " is below " + OfflineSupport.MinBuild + " (Windows Server 2019).");
                throw supportRefusal;
            }

            // the two files
            if (_package.Length == 0) throw new OfflineException(OfflineErrors.PackageUnreadable, "No platform package was chosen.");
            // The package is checked before the kit, so a run missing both reports the package.
            if (!File.Exists(_package)) throw new OfflineException(OfflineErrors.PackageUnreadable, "The package file was not found: " + _package);
            if (_kitFile.Length == 0) throw new OfflineException(OfflineErrors.KitInvalid, "No kit file was chosen.");
            if (!File.Exists(_kitFile)) throw new OfflineException(OfflineErrors.KitInvalid, "The kit file was not found: " + _kitFile);

            // The kit is inspected for this build, so a kit without a matching Windows folder is
            // already rejected here.
            _kit = KitInfo.Inspect(_kitFile, _build);
            if (!_kit.Valid) throw new OfflineException(OfflineErrors.KitInvalid, _kit.Error);
            // Runs before the package is opened, so the kit ID is recorded even if a later check
            // fails.
            RecordKitId();

            _pkg = OfflinePackage.Open(_package);
            Say("Package format " + _pkg.FormatVersion + (_pkg.GarsaniaVersion.Length > 0 ? ", Garsania " + _pkg.GarsaniaVersion : "") +
                ", " + ByteFormat.Size(_pkg.FileSize) + "; kit folder " + _kit.FolderName + "; Windows build " + _build);

            // every requirement this server fails, before anything is installed
            var plan = InstallPlan.Evaluate(PackageInfo.Inspect(_package), _kit,
                Docker.EngineInstalled(), Docker.Exe("docker-compose") != null, _build);
            // The plan looks at the package, the kit, whether Docker and docker-compose are
            // already present, and the build. Its blocker becomes the error and its warning the
            // message, before anything is installed.
            if (!plan.CanInstall && plan.Blocker != null)
                throw new OfflineException(plan.Blocker, plan.Warning);

            // Created before the resume state is loaded and before any step runs, so later steps
            // can write into it.
            Directory.CreateDirectory(_folder);
            _packageFp = OfflineFlow.Fingerprint(_package);
            _kitFp = OfflineFlow.Fingerprint(_kitFile);
            // Needs both fingerprints and _pkg, so it must come last in Prepare.
            LoadOfflineState();
        }

        /// <summary>
        /// Example: `  "C:\Kits\a.zip" ` becomes C:\Kits\a.zip; null becomes "".
        /// </summary>
        static string Unquote(string s) { return (s ?? "").Trim().Trim('"').Trim(); }

        /// <summary>
        /// Writes the kit ID to HKLM only when the kit name carries one and it differs from the
        /// normalized registry value. A failed write is only a warning.
        /// </summary>
        void RecordKitId()
        {
            if (_kit.KitId.Length == 0)
            {
                Say("The kit file name has no kit ID (<12 hex characters>-trial-kit.zip); HKLM\\Software\\Garsania\\KitId is left as it is.");
                return;
            }
            string cur = Text.NormalizeKitId(Convert.ToString(Reg.Value("Software\\Garsania", "KitId", RegistryHive.LocalMachine) ?? ""));
            if (cur == _kit.KitId) return;
            Say(Reg.SetString("Software\\Garsania", "KitId", _kit.KitId)
                ? "Kit ID recorded in HKLM\\Software\\Garsania\\KitId."
                : "WARNING: could not record the kit ID in HKLM\\Software\\Garsania\\KitId.");
        }

        /// <summary>
        /// Resumes only when both files match the previous run: the saved block is cloned with its
        /// done flags, image count and loaded references. A changed package or kit starts a block
        /// holding only the new fingerprint, so no step is skipped.
        /// </summary>
        void LoadOfflineState()
        {
            JObj prev = _state != null ? _state.Obj("offline") : null;
            _off = new JObj();
            // Both fingerprints joined by ";", so changing either file invalidates every
            // remembered step.
            string fp = _packageFp + ";" + _kitFp;
            if (prev != null && prev.Str("fingerprint") == fp)
            {
                _off = prev.Clone();            // a retry continues where it was
                _imageCount = (int)(prev.Long("imageCount") ?? 0);
                var lr = prev.Arr("loadedRefs");
                if (lr != null) _loaded = lr.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();
            }
            else
            {
                _off["fingerprint"] = fp;
                Say("New package or kit: no step is skipped.");
            }
            // A newer-format package's own image count wins over the saved one.
            if (_pkg.IsV2) _imageCount = _pkg.ImageCount;
        }

        /// <summary>
        /// Takes key/value pairs; a trailing key without a value is ignored. imageCount and
        /// loadedRefs are rewritten on every save. A failed write is only logged, so the install
        /// continues, but a later retry may redo steps.
        /// </summary>
        void SaveOfflineState(params object[] kv)
        {
            for (int i = 0; i + 1 < kv.Length; i += 2) _off[(string)kv[i]] = kv[i + 1];
            _off["imageCount"] = (long)_imageCount;
            _off["loadedRefs"] = _loaded.Cast<object>().ToList();
            try { Status.SaveState("offline", _off); }
            catch (Exception ex) { Say("state write failed: " + ex.Message); }
        }

        /// <summary>
        /// Reads a done flag ("checked", "docker", "images", "kit") from the resume block.
        /// </summary>
        bool Done(string key) { return _off.Bool(key); }

        // ---------------------------------------------------------------
        // Step 1 continued - read the whole package once and check it
        // (size and SHA-256 of every file in the newer format).
        // ---------------------------------------------------------------
        void CheckFiles()
        {
            string stage = Paths.OfflineStageDir;
            // Only newer-format packages list engines to pick from; older ones leave _engineZip
            // empty until Verify reports one.
            PackageFileInfo engine = _pkg.IsV2 ? OfflinePackage.PickEngine(_pkg.Engines, _build) : null;
            PackageFileInfo compose = _pkg.Compose;
            if (engine != null) { _engineZip = Path.Combine(stage, engine.FileName); _engineVersion = engine.Version; }
            if (compose != null) _composeExe = Path.Combine(stage, compose.FileName);

            // a finished pass can be remembered only when nothing it verified is needed again
            bool engineOk = Docker.EngineInstalled() || (engine != null && FileSize(_engineZip) == engine.Size);
            bool composeOk = Docker.Exe("docker-compose") != null || (compose != null && FileSize(_composeExe) == compose.Size);
            // Skips pass 1 when it was done and nothing it staged is still needed. Example: a run
            // that passed the check but failed installing Docker had its stage deleted by
            // FailOffline, so with Docker absent engineOk is false and pass 1 runs again to
            // restage the engine.
            if (Done("checked") && (Done("docker") || (engineOk && composeOk)))
            {
                Say("Checking the files: already done for this package; skipped.");
                Step(OfflineStep.Check, StepState.Skipped, "already checked");
                return;
            }

            // Starts from an empty stage so no file from an earlier package is mistaken for this
            // one.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch { }
            // Limits how often the byte callback reaches the sink; pass 1 reads the whole package.
            var thin = new Throttle(150);
            Say("Pass 1: reading the whole package" + (_pkg.IsV2 ? " and checking size and SHA-256 of every file" : " (older format: no checksums, only the archive structure is checked)"));
            var t0 = DateTime.UtcNow;
            var res = _pkg.Verify(stage, _build,
                (pos, total, name) => { if (thin.Due()) Progress(pos, total, "Checking " + Path.GetFileName(name)); },
                () => Cancelled, _olog);
            Say("Pass 1 done in " + (int)(DateTime.UtcNow - t0).TotalSeconds + " s: " + res.Images.Count + " image archive(s)" +
                (res.EngineZip.Length > 0 ? ", Docker engine " + res.EngineVersion : "") + (res.ComposeExe.Length > 0 ? ", Docker Compose" : ""));
            // Forces the bar to 100% whatever position the last throttled report had.
            Progress(_pkg.FileSize, _pkg.FileSize, "Done");

            _imageCount = res.Images.Count;
            // Verify's paths replace the precomputed ones only when it found a file.
            if (res.EngineZip.Length > 0) _engineZip = res.EngineZip;
            if (res.ComposeExe.Length > 0) _composeExe = res.ComposeExe;
            SaveOfflineState("checked", true);
            Step(OfflineStep.Check, StepState.Done, res.Checksums ? "" : "no checksums in this package");
            CheckCancel();
        }

        /// <summary>
        /// Returns -1 for a missing or unreadable file, a value no real size equals.
        /// </summary>
        static long FileSize(string p) { try { return File.Exists(p) ? new FileInfo(p).Length : -1; } catch { return -1; } }

        // ---------------------------------------------------------------
        // Step 2 - Docker
        // ---------------------------------------------------------------
        void InstallDocker()
        {
            CheckCancel();
            Step(OfflineStep.Docker, StepState.Running, "");
            WriteStatus("offline-docker", "Installing the Docker engine from the package.");
            // Snapshots taken before installing decide whether the step is reported as skipped or
            // done.
            bool had = Docker.EngineInstalled();
            bool hadCompose = Docker.Exe("docker-compose") != null;
            try
            {
                if (!had)
                {
                    // With no Docker installed, the staged engine zip from pass 1 must exist.
                    if (_engineZip.Length == 0 || !File.Exists(_engineZip))
                        throw new OfflineException(OfflineErrors.NoEngine, "The package has no Docker engine that fits this server and Docker is not installed.");
                    Say("Installing the Docker engine " + _engineVersion + " from the package");
                    Engine.InstallEngineFromZip(_engineZip, Paths.OfflineStageDir, _engineVersion, _olog);
                }
                if (!hadCompose)
                {
                    if (_composeExe.Length == 0 || !File.Exists(_composeExe))
                        throw new OfflineException(OfflineErrors.NoEngine, "The package has no Docker Compose and it is not installed.");
                    Say("Installing Docker Compose from the package");
                    Engine.InstallComposeFrom(_composeExe, _olog);
                }
                // Also runs when both were already installed, so a stopped service is started.
                if (!Docker.ServiceRunning()) Engine.StartService(_olog);
            }
            catch (OfflineException) { throw; }
            catch (Exception ex) { throw new OfflineException(OfflineErrors.DockerInstallFailed, "Docker could not be installed or started: " + ex.Message, null, ex); }
            // Errors from the install calls become the retryable DockerInstallFailed; an offline
            // error raised above passes through unchanged.
            CheckCancel();
            // Waits up to 120 seconds for the daemon to answer.
            if (!Docker.WaitForDaemon(120, _ctl, _olog))
            {
                // A cancel during the wait is reported as an interruption, not as a Docker
                // failure.
                CheckCancel();
                throw new OfflineException(OfflineErrors.DockerInstallFailed, "The Docker service is running but does not answer after 2 minutes.");
            }
            SaveOfflineState("docker", true);
            // "already installed" only when both engine and compose were there before this step.
            Step(OfflineStep.Docker, (had && hadCompose) ? StepState.Skipped : StepState.Done, (had && hadCompose) ? "already installed" : "");
        }

        // ---------------------------------------------------------------
        // Step 3 - docker load, one archive at a time
        // ---------------------------------------------------------------
        void LoadImages()
        {
            CheckCancel();
            // The step is skipped when it is flagged done, loaded references are known and Docker
            // still has every one; otherwise all archives are loaded again.
            Step(OfflineStep.Images, StepState.Running, "");
            WriteStatus("offline-images", "Loading the platform images into Docker.");

            // a finished load with the images still present is remembered
            if (Done("images") && _loaded.Count > 0 && Docker.ImagesPresent(_loaded))
            {
                Say("Loading the images: " + _loaded.Count + " image(s) are already on this computer; skipped.");
                Step(OfflineStep.Images, StepState.Skipped, "already loaded");
                return;
            }

            // Looked up only when loading is needed; the Docker step should have put it in place.
            string dockerExe = Docker.Exe("docker");
            if (dockerExe == null) throw new OfflineException(OfflineErrors.DockerInstallFailed, "docker.exe was not found after the Docker step.");
            var loadedNow = new List<string>();
            int imgIdx = 0;
            var thin = new Throttle(150);
            try
            {
                // A second sequential read of the compressed package. Each image entry is handed
                // to docker from the current tar entry, with no extracted copy on disk.
                using (var fs = OfflinePackage.OpenFile(_package))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                {
                    var r = new TarReader(gz);
                    TarEntry e;
                    while ((e = r.Next()) != null)
                    {
                        CheckCancel();
                        if (!e.IsFile) continue;
                        string name = TarReader.NormalizeName(e.Name);
                        PackageFileInfo info = null;
                        bool isImage;
                        // Newer packages are matched against manifest entries of kind "image",
                        // whose repoTags also check what docker reported. Older packages are
                        // matched by file name only.
                        if (_pkg.IsV2)
                        {
                            info = _pkg.Files.FirstOrDefault(f => f.Path == name && f.Kind == "image");
                            isImage = info != null;
                        }
                        else isImage = OfflinePackage.IsImageName(name);
                        if (!isImage) continue;

                        // Counts archives, not image references; one archive can carry several.
                        imgIdx++;
                        string label = "Image " + imgIdx + (_imageCount > 0 ? " of " + _imageCount : "") + ": " + Path.GetFileName(name);
                        Say("Loading " + label);
                        // Progress is in compressed package bytes read, compared against the
                        // package's file size.
                        Progress(fs.Position, _pkg.FileSize, label);
                        var refs = OfflineFlow.LoadArchive(dockerExe, r.Data, name, info, _olog, _ctl,
                            () => { if (thin.Due()) Progress(fs.Position, _pkg.FileSize, label); });
                        // Falls back to the manifest's tags when docker output had no "Loaded
                        // image" line, so the compose rewrite still has references.
                        if (refs.Count == 0 && info != null && info.RepoTags.Count > 0)
                        {
                            Say("docker printed no 'Loaded image' line for " + name + "; using the manifest's repoTags");
                            refs = info.RepoTags.ToList();
                        }
                        // Tags in the manifest that docker did not report are only logged, not
                        // failed.
                        if (info != null) foreach (var t in info.RepoTags) if (!refs.Contains(t)) Say("WARNING: the manifest says " + name + " carries " + t + ", docker did not report it");
                        loadedNow.AddRange(refs);
                    }
                }
            }
            catch (OfflineException) { throw; }
            catch (OperationCanceledException) { throw; }
            catch (InvalidDataException idx)
            {
                // Decompression or tar read errors mean a damaged package; other exception types
                // go to Execute's general handler.
                throw new OfflineException(OfflineErrors.PackageUnreadable, "The package is damaged or incomplete: " + idx.Message, null, idx);
            }

            // A package that yields no image archive is rejected even if its structure was
            // readable.
            if (imgIdx == 0) throw new OfflineException(OfflineErrors.PackageUnreadable, "The package has no Docker image archives.");
            Progress(_pkg.FileSize, _pkg.FileSize, "Done");
            // Replaces any remembered list with this pass's references, with duplicates removed.
            _loaded = loadedNow.Distinct().ToList();
            Say(imgIdx + " image archive(s) loaded: " + string.Join(", ", _loaded));
            SaveOfflineState("images", true);
            Step(OfflineStep.Images, StepState.Done, imgIdx + (imgIdx == 1 ? " image" : " images"));
        }

        // ---------------------------------------------------------------
        // Step 4 - unpack the kit, retag to the loaded images
        // ---------------------------------------------------------------
        void SetUpKit()
        {
            CheckCancel();
            Step(OfflineStep.Kit, StepState.Running, "");
            WriteStatus("offline-kit", "Setting up the kit and pointing the compose file at the loaded images.");

            // Extraction is skipped only if it was flagged done and a compose file is still in the
            // folder.
            string comp = OfflineFlow.FindCompose(_folder);
            bool alreadyKit = Done("kit") && comp != null;
            if (alreadyKit)
            {
                Say("Kit already laid out for this kit file; extraction skipped.");
            }
            else
            {
                // ExtractZip may change this through ref before throwing; the value picks the
                // error. KIT_COPY_FAILED becomes the retryable copy error, and KIT_INVALID or any
                // other value becomes KitInvalid.
                string failReason = "KIT_EXTRACT_FAILED";
                try { Kit.ExtractZip(_kitFile, _folder, _olog, ref failReason); }
                catch (Exception ex)
                {
                    if (failReason == "KIT_COPY_FAILED") throw new OfflineException(OfflineErrors.KitCopyFailed, "The kit files could not be copied into " + _folder + ": " + ex.Message, null, ex);
                    throw new OfflineException(OfflineErrors.KitInvalid, failReason == "KIT_INVALID"
                        ? "The kit has no Windows Docker folder for this server."
                        : "The kit file could not be unpacked: " + ex.Message, null, ex);
                }
            }

            // Searched again after extraction, since the first search may have run before the kit
            // was unpacked.
            string composeFile = OfflineFlow.FindCompose(_folder);
            if (composeFile == null)
                throw new OfflineException(OfflineErrors.KitInvalid, "The kit has no docker-compose file after it was unpacked into " + _folder + ".");
            // Rewrites the compose image names to the references loaded in step 3, for this build.
            // Images without a match are listed in Unmatched and left for docker-compose to
            // download.
            var rr = ComposeRetag.RewriteFile(composeFile, _loaded, _build);
            foreach (var ch in rr.Changes) Say("compose image: " + ch);
            if (rr.Changes.Count == 0) Say("compose image tags already match the loaded images");
            foreach (var miss in rr.Unmatched)
                Say("WARNING: " + miss + " is in the compose file but not in the package; docker-compose will try to download it.");

            SaveOfflineState("kit", true);
            Step(OfflineStep.Kit, StepState.Done, alreadyKit ? "already set up" : (_kit.KitId.Length > 0 ? "kit " + _kit.KitId : ""));
        }

        /// <summary>
        /// Deletion errors are ignored so cleanup never hides the real result. It runs before the
        /// start, on cancel and on offline errors.
        /// </summary>
        void CleanStage()
        {
            try { if (Directory.Exists(Paths.OfflineStageDir)) Directory.Delete(Paths.OfflineStageDir, true); } catch { }
        }

        // ---------------------------------------------------------------
        // Steps 5 and 6 - services up, then verified
        // ---------------------------------------------------------------
        LaunchOutcome StartPlatform()
        {
            CheckCancel();
            // The GUI and unattended runs report the launch under different status step names.
            string step = _opt.Gui ? "user-launch" : "launch-platform";
            Status.Write(new StatusArgs
            {
                Phase = "launch", Step = step, Result = "InProgress", LastExitCode = 0,
                Message = "Starting the Garsania platform from the offline package (docker-compose up).",
                Logs = Status.Logs("launch", Paths.LaunchLog, "offline", Paths.OfflineLog)
            });
            // Without a sink, no adapter is made and the shared flow gets null.
            var launchSink = _sink != null ? new OfflineLaunchAdapter(_sink) : null;
            // Hands steps 5 and 6 to the shared start-and-verify flow, with the same outcome
            // object and "--offline" for relaunch.
            var lo = UserLaunchFlow.StartAndVerify(_o, launchSink, _ctl, _caller ?? _olog, _relaunchExe,
                "--offline", step, _state, _folder, true,
                "Garsania installed from an offline package and started (" + (_opt.Gui ? "gui, visible window" : "unattended") + ").",
                _opt.Gui ? "gui" : "silent", false);
            if (lo.Kind == LaunchKind.Succeeded)
            {
                // The completion time is saved only on success; the done flags are left as they
                // are.
                SaveOfflineState("completedUtc", Utc.Now());
                Say("Offline install finished: the platform is up.");
            }
            else if (lo.Failure != null)
            {
                // Failures from the shared flow get the offline header so they read like the
                // errors above.
                lo.Failure.Header = "Garsania offline installation failed";
                lo.Failure.OfflineInstall = true;
            }
            return lo;
        }
    }

    // maps the shared launch steps onto the offline flow's steps 5 and 6
    public sealed class OfflineLaunchAdapter : ILaunchSink
    {
        readonly IOfflineSink _s;
        public OfflineLaunchAdapter(IOfflineSink s) { _s = s; }
        /// <summary>
        /// A failed Docker launch step is shown on the Services row; its other states, and launch
        /// steps not listed, are ignored.
        /// </summary>
        public void StepChanged(LaunchStep step, StepState state, string note)
        {
            switch (step)
            {
                case LaunchStep.Docker: if (state == StepState.Failed) _s.StepChanged(OfflineStep.Services, StepState.Failed, note); break;
                case LaunchStep.Services: _s.StepChanged(OfflineStep.Services, state, note); break;
                case LaunchStep.Verify: _s.StepChanged(OfflineStep.Verify, state, note); break;
            }
        }
        /// <summary>
        /// Pull progress is dropped: the images come from the package, not from a registry.
        /// </summary>
        public void PullProgress(PullSnapshot s) { }
        public void ServicesProgress(ServicesSnapshot s) { _s.ServicesProgress(s); }
        public void VerifyProgress(int running, int expected) { _s.VerifyProgress(running, expected); }
    }

    /// <summary>
    /// Filled from the command line or GUI; empty strings fall back to the saved state in Prepare.
    /// </summary>
    public sealed class OfflineOptions
    {
        public bool Echo;
        public bool Gui;
        public string PackagePath = "";
        public string KitFile = "";
        public string InstallFolder = "";
    }
}
