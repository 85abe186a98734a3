using System;
using System.Collections.Generic;

namespace Garsania.Setup
{
    // GAP: behaviour to be written (foundation helper).
    public static class Tasks
    {
        public static void Delete(string name, Logger log) { throw new NotImplementedException(); }
        public static ProcResult Register(string name, string xml, Logger log) { throw new NotImplementedException(); }
        public static bool Run(string name, Logger log) { throw new NotImplementedException(); }
        public static string Query(string name) { throw new NotImplementedException(); }
        public static string UserLaunchXml(string exe, string args, string account) { throw new NotImplementedException(); }
        public static string DiskCheckXml(string exe, string args, DateTime first) { throw new NotImplementedException(); }
    }

    public static class Session
    {
        public static string AccountFromSid(string sid) { throw new NotImplementedException(); }
        public static bool LoggedOn(string sid) { throw new NotImplementedException(); }
    }

    public static class Shortcut
    {
        public static string WritableDesktop() { throw new NotImplementedException(); }
        public static void CreateLnk(string lnk, string target, string workDir, string description) { throw new NotImplementedException(); }
    }

    public static class WinTrust
    {
        public static SignatureFacts Verify(string path) { throw new NotImplementedException(); }
    }

    public static class MsiDatabase
    {
        public static string ProductVersion(string msiPath) { throw new NotImplementedException(); }
    }
}
