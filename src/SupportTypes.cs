using System;
using System.Collections.Generic;
using System.Threading;

namespace Garsania.Setup
{
    /// <summary>Order fixed: it indexes SupportSteps.Titles and Weights.</summary>
    public enum SupportStep { Scan, System, Docker, Logs, Config, Finalize, Upload }

    public enum PreCheckStatus { Ok, Rejected, Unreachable, Failed }

    public enum UploadStatus { None, Uploaded, Rejected, Unreachable, Failed }

    /// <summary>Line redacts each line; Full runs Redactor.ForFile on the whole file.</summary>
    public enum RedactMode { None, Line, Full }

    public interface ISupportSink
    {
        void StepChanged(SupportStep step, StepState state, string note);
        void Progress(SupportProgress p);
        void Message(string text);
    }

    /// <summary>The platform's collector (SupportOptions.Host); null means the built-in Windows path.</summary>
    public interface ISupportHost
    {
        string SystemText(DateTime now);
        IEnumerable<SupportCmdSpec> SystemCommands(SupportOptions o, ScanResult scan, DateTime now);
        string DockerExe();
        string[] ComposeCommand();
        IEnumerable<SupportCmdSpec> DockerCommands(ScanResult scan, List<string[]> containers);
    }

    public interface ISupportStackHost : ISupportHost
    {
        List<SupportCmdSpec> StackCommands(SupportOptions o, ScanResult scan);
    }

    public interface ISupportEngineHost : ISupportHost
    {
        string[] EngineCommand();
    }

    public interface ISupportProcessRunner
    {
        CmdResult Run(CmdSpec spec, Action<string, bool> onLine, CancellationToken ct);
    }

    // GAP: behaviour to be written (support helper).
    public static class SupportVoucher
    {
        public static bool Normalize(string value, out string normalized, out string error) { throw new NotImplementedException(); }
        public static string Upper(string s) { throw new NotImplementedException(); }
        public static string Typing(string s) { throw new NotImplementedException(); }
        public static string Settle(string s) { throw new NotImplementedException(); }
        public static string LiveProblem(string s) { throw new NotImplementedException(); }
    }

    public enum SelfUpdateKind { Failed, UpToDate, Available, DisabledByPolicy, DisabledBySetting, Maintenance, HandedOff, Installed, AlreadyCurrent, Cancelled }

    public enum SelfUpdateGateResult { Allowed, DisabledByPolicy, DisabledBySetting }

    /// <summary>msiexec 0, 3010 and 1618 map to the first three.</summary>
    public enum MsiOutcome { Ok, OkRestartPending, Busy, Failed }
}
