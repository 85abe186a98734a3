using System;
using System.Collections.Generic;

namespace Garsania.Setup
{
    /// <summary>Window must stay 0: an empty argv gives a default ControlArgs.</summary>
    public enum ControlCommand { Window, Help, Version, Start, Stop, Restart, Status, Update, CollectLogs, Open, SelfUpdate, DiskCheck, Ports }

    /// <summary>NoCompose is NotInstalled under the name ControlCli tests: no compose file in the folder.</summary>
    public enum ControlState { NotInstalled, NoCompose = NotInstalled, DockerDown, Stopped, Partial, Running }

    public interface IControlHost
    {
        bool DockerInstalled();
        bool DockerRunning();
        /// <summary>Null when no compose is found.</summary>
        string ComposeExe();
        int WindowsBuild();
        bool StartDockerService(Logger log);
        List<RunningContainer> Containers();
        string PrimaryHostIp();
        ProcResult Compose(IList<string> args, string workDir, IDictionary<string, string> env, Action<string, bool> onLine, ProcControl ctl);
    }

    /// <summary>An optional host capability: a Swarm stack instead of compose.</summary>
    public interface IStackControl
    {
        bool IsSwarm { get; }
        string SwarmText();
        /// <summary>"" when the stack can be used.</summary>
        string StackProblem();
        List<StackService> StackServices();
        ProcResult StopStack(Action<string, bool> onLine, ProcControl ctl);
        ProcResult RestartStack(Action<string, bool> onLine, ProcControl ctl);
    }

    public interface IEngineLabel
    {
        string EngineLabel();
        string EngineMode();
    }

    public interface IEngineWords
    {
        string Engine();
        string StartHint();
    }

    public interface IComposeLabel
    {
        string ComposeLabel();
    }

    /// <summary>Findings are reported, never refused.</summary>
    public interface IStackWarnings
    {
        IEnumerable<string> StackWarnings(string composeFile);
    }

    /// <summary>Order fixed: Unknown and Ok below Warning, below Critical. Information is only an event severity.</summary>
    public enum DiskLevel { Unknown, Ok, Information, Warning, Critical }

    public interface IDiskHost
    {
        string SystemDrivePath();
        string DockerDataRoot();
        DiskSpace Space(string path);
    }

    public interface IDiskRoleNames
    {
        string DataRootRole();
        string DataRootHint();
    }

    public interface IDiskAlertSink
    {
        void Write(int eventId, DiskLevel level, string message);
    }

    [Flags]
    public enum FwProfile { None = 0, Domain = 1, Private = 2, Public = 4, All = 7 }

    /// <summary>Allowed and Blocked are Open and ContainerRulesOff under the names of the window's preview.</summary>
    public enum FwVerdict
    {
        Unknown, Off, DefaultAllow, Open, BlockedByRule, ContainerRulesOff, NoContainerRules, GroupPolicyOnly, AllInboundBlocked,
        Allowed = Open, Blocked = ContainerRulesOff
    }

    public enum PortLevel { Unknown, Ok, Warning }

    /// <summary>Order fixed: it indexes PortRepair.StepTitles.</summary>
    public enum PortFixStep { Firewall, Recreate, Network, Check }

    public interface IPortHost
    {
        bool Connect(string host, int port, int timeoutMs);
        string PrimaryHostIp();
        List<RunningContainer> Containers();
        FirewallState Firewall();
        /// <summary>The HTTP status of a GET.</summary>
        int Http(string url, int timeoutMs);
    }

    public interface IPortRepairHost
    {
        int EnableContainerRules(IList<string> names, Logger log);
        int Recreate(string composeFile, IEnumerable<string> services, Logger log);
        bool RestartNetworking(Logger log);
        ControlOutcome Stop(string folder);
        ControlOutcome Start(string folder);
    }
}
