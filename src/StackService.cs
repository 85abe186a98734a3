namespace Garsania.Setup
{
    /// <summary>A stack service with its task count: "0/0", "2/2".</summary>
    public sealed class StackService
    {
        /// <summary>
        /// A name of "gs_core" belongs to stack "gs" and service "core".
        /// </summary>
        public string Name = "";      // full service name: <stack>_<service>
        public string Service = "";   // service name inside the stack
        public string Image = "";     // service image
        public string Mode = "";      // replicated | global
        public int Up;                // running tasks
        public int Desired;           // desired tasks

        /// <summary>All desired tasks are running, and there is at least one.</summary>
        public bool AtDesired { get { return Desired > 0 && Up >= Desired; } }
        /// <summary>
        /// Written as running tasks then desired tasks, e.g. 2 of 3 gives "2/3".
        /// </summary>
        public string Replicas { get { return Up + "/" + Desired; } }
    }
}
