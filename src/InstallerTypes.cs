using System;
using System.Collections.Generic;

namespace Garsania.Setup
{
    /// <summary>Pending must stay 0: a new StepInfo starts as Pending.</summary>
    public enum StepState { Pending, Running, Done, Skipped, Failed }

    /// <summary>Order fixed: it indexes StepList.Titles.</summary>
    public enum LaunchStep { Docker, Images, Services, Verify }

    /// <summary>Order fixed: it indexes OfflineSteps.Titles and StatusSteps.</summary>
    public enum OfflineStep { Check, Docker, Images, Kit, Services, Verify }

    public enum LaunchKind { Succeeded, Failed, Cancelled, AlreadyDone }

    public interface ILaunchSink
    {
        void StepChanged(LaunchStep step, StepState state, string note = "");
        void PullProgress(PullSnapshot s);
        void ServicesProgress(ServicesSnapshot s);
        void VerifyProgress(int running, int expected);
    }

    public interface IOfflineSink
    {
        void StepChanged(OfflineStep step, StepState state, string note);
        void FilesProgress(OfflineProgress p);
        void ServicesProgress(ServicesSnapshot s);
        void VerifyProgress(int running, int expected);
    }

    /// <summary>A classified installer failure: telemetry code, GS-xxx code, NAME and evidence.</summary>
    public sealed class Failure
    {
        public readonly string Tel, Detail, Name, Evidence;
        public Failure(string tel, string detail, string name, string evidence) { Tel = tel; Detail = detail; Name = name; Evidence = evidence; }
    }

    /// <summary>Unwinds the resume runner with an exit code.</summary>
    public sealed class RunnerExit : Exception
    {
        public readonly int Code;
        public RunnerExit(int code) : base("exit " + code) { Code = code; }
    }

    /// <summary>One container of the stack, as the StackSettle logic reads it.</summary>
    public sealed class StackContainer
    {
        public string Name = "", Id = "", Service = "", State = "";
        public int RestartCount = -1;
        public DateTime StartedUtc;
    }

    /// <summary>Null when docker is unreachable; the settle is then skipped.</summary>
    public interface IStackProbe
    {
        List<StackContainer> StackContainers(string folder);
    }

    public interface IKitNetworkHost
    {
        bool ManagesKitNetwork { get; }
        ProcResult RunDocker(IList<string> args);
    }

    // GAP: behaviour to be written (installer helper).
    public static class Telemetry
    {
        public static void MsiFailure(string tel, string detail, string kitId, Logger log) { throw new NotImplementedException(); }
        public static void MsiSuccess(string trigger, Logger log) { throw new NotImplementedException(); }
    }

    public static class Boot
    {
        public static bool Rebooted(JObj state, out string evidence) { throw new NotImplementedException(); }
    }

    public static class InstallSource
    {
        public static string Normalize(string source) { throw new NotImplementedException(); }
    }

    public sealed class DockerStackProbe : IStackProbe
    {
        private readonly Func<IList<string>, List<string>> _runDocker;
        public DockerStackProbe(Func<IList<string>, List<string>> runDocker) { _runDocker = runDocker; }
        public List<StackContainer> StackContainers(string folder) { throw new NotImplementedException(); }
    }

    public static class KitNetwork
    {
        public static string Ensure(string composeFile, Func<string[], ProcResult> docker, Action<string> say) { throw new NotImplementedException(); }
    }
}
