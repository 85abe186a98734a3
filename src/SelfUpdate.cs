/*
 * Holds the input options and the result of one installer self-update run.
 */
using System;

namespace Garsania.Setup
{
    // The installer's per-run named options.
    public sealed class SelfUpdateRequest
    {
        public bool Automatic;
        public bool CheckOnly;
        public bool RelaunchWindow;
        public string Channel = "";
        public Func<bool> Cancelled;
    }

    public sealed class SelfUpdateOutcome
    {
        /// <summary>
        /// Every kind other than Failed counts as success; since Kind starts as Failed, an outcome
        /// that is never filled in is not Ok.
        /// </summary>
        public bool Ok { get { return Kind != SelfUpdateKind.Failed; } }
        /// <summary>
        /// Non-zero only for a failure with an error attached, which supplies the exit code.
        /// </summary>
        public int ExitCode { get { return Kind == SelfUpdateKind.Failed && Error != null ? Error.Exit : 0; } }
        public SelfUpdateKind Kind = SelfUpdateKind.Failed;
        public string Message = "";
        public string Hint = "";
        public SelfUpdateError Error;
        public string Current = "";
        public string Latest = "";
        public SelfUpdateOffer Offer;
        public string MsiPath = "";
        public string MsiLog = "";
        public bool RestartPending;
        public int MsiExit;
    }
}
