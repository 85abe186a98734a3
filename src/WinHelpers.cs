/*
 * Wraps the Windows facilities the setup code needs in small static classes. Tasks builds Task
 * Scheduler XML with LINQ to XML, then registers, runs, queries or deletes tasks through
 * schtasks.exe. Session maps a SID to an account and searches the Terminal Services sessions for
 * one signed in as it. Shortcut finds a writable desktop and writes a .lnk through COM, and
 * WinTrust runs an Authenticode check through WinVerifyTrust. MsiDatabase reads ProductVersion
 * from an MSI's Property table. The classes share no state; native memory and handles are released
 * in finally blocks, and LoggedOn, WritableDesktop and ProductVersion turn failures into false or
 * null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;

namespace Garsania.Setup
{
    /// <summary>
    /// schtasks.exe for the tasks under \CALVEBEX\ (GarsaniaInstallerResume, GarsaniaUserLaunch,
    /// "Garsania disk check"). A name without a leading backslash goes into that folder.
    /// </summary>
    public static class Tasks
    {
        public const string Folder = "\\CALVEBEX\\";
        /// <summary>
        /// The Task Scheduler schema namespace. Every element of the generated XML must be in it,
        /// so each element name is built as Ns plus the local name.
        /// </summary>
        static readonly XNamespace Ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        static string Exe { get { return Path.Combine(Paths.System32, "schtasks.exe"); } }
        /// <summary>
        /// A name that already starts with a backslash is taken as a full task path and left as it
        /// is. Any other name gets Folder in front, so "Name" becomes Folder + "Name".
        /// </summary>
        static string Full(string name) { return name.StartsWith("\\") ? name : Folder + name; }

        static ProcResult Schtasks(Logger log, params string[] args)
        {
            return Proc.Run(Exe, Proc.Join(args), 60000, log, "schtasks");
        }

        /// <summary>Removes the task; a task that is not there is no error.</summary>
        public static void Delete(string name, Logger log) { Schtasks(log, "/Delete", "/TN", Full(name), "/F"); }

        /// <summary>Creates or replaces the task from its XML; ExitCode 0 means registered.</summary>
        public static ProcResult Register(string name, string xml, Logger log)
        {
            // The GUID keeps concurrent registrations from sharing one file. The file exists only
            // for the schtasks call: the finally deletes it even when /Create fails, and a failed
            // delete is ignored.
            string tmp = Path.Combine(Path.GetTempPath(), "garsania-task-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // schtasks reads the file as UTF-16, the encoding the XML declaration names.
                File.WriteAllText(tmp, xml, Encoding.Unicode);
                // /F replaces an existing task of the same name, which is why Register serves both
                // for creating a task and for updating one.
                return Schtasks(log, "/Create", "/TN", Full(name), "/XML", tmp, "/F");
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>Starts the task now; false when schtasks could not.</summary>
        public static bool Run(string name, Logger log) { return Schtasks(log, "/Run", "/TN", Full(name)).ExitCode == 0; }

        /// <summary>The task's details (schtasks /Query /V), or null when it is absent or cannot be queried.</summary>
        public static string Query(string name)
        {
            // Any non-zero exit, a missing task included, yields null rather than the error text.
            // The captured output lines are joined again with the platform line break.
            ProcResult r = Schtasks(null, "/Query", "/TN", Full(name), "/V", "/FO", "LIST");
            return r.ExitCode == 0 ? string.Join(Environment.NewLine, r.StdOut) : null;
        }

        /// <summary>
        /// Opens the window at the account's sign-in, in its session (Interactive token, highest
        /// run level). An empty account gives the task to the Administrators group, for any sign-in.
        /// </summary>
        public static string UserLaunchXml(string exe, string args, string account)
        {
            bool user = !string.IsNullOrEmpty(account);
            var trigger = new XElement(Ns + "LogonTrigger", new XElement(Ns + "Enabled", "true"));
            // With a UserId, the logon trigger fires only for that account; without one, it fires
            // at every user's sign-in.
            if (user) trigger.Add(new XElement(Ns + "UserId", account));
            // The user principal runs with the user's interactive token, so the program appears in
            // that user's session. The group form names the well-known Administrators SID and
            // carries no logon type.
            var principal = user
                ? new XElement(Ns + "Principal", new XAttribute("id", "Author"), new XElement(Ns + "UserId", account),
                    new XElement(Ns + "LogonType", "InteractiveToken"), new XElement(Ns + "RunLevel", "HighestAvailable"))
                : new XElement(Ns + "Principal", new XAttribute("id", "Author"), new XElement(Ns + "GroupId", "S-1-5-32-544"),
                    new XElement(Ns + "RunLevel", "HighestAvailable"));
            // PT0S as the execution limit means Task Scheduler never stops the window for running
            // too long.
            return Doc("Opens the Garsania launch window when the user signs in.", trigger, principal, "PT0S", exe, args);
        }

        /// <summary>Runs as SYSTEM every hour of every day, first at <paramref name="first"/> (local time).</summary>
        public static string DiskCheckXml(string exe, string args, DateTime first)
        {
            // The daily trigger repeats every hour (PT1H) for one day (P1D), so together they give
            // one run each hour. With StopAtDurationEnd false, a run still going at the day's end
            // keeps running. StartBoundary is written without an offset, which Task Scheduler
            // reads as local time, and with the invariant culture so its digits and separators
            // never follow the user's locale.
            var trigger = new XElement(Ns + "CalendarTrigger",
                new XElement(Ns + "Repetition", new XElement(Ns + "Interval", "PT1H"), new XElement(Ns + "Duration", "P1D"), new XElement(Ns + "StopAtDurationEnd", "false")),
                new XElement(Ns + "StartBoundary", first.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)),
                new XElement(Ns + "Enabled", "true"),
                new XElement(Ns + "ScheduleByDay", new XElement(Ns + "DaysInterval", "1")));
            // The principal is the SYSTEM account's SID, and PT10M stops any run that takes longer
            // than ten minutes.
            var principal = new XElement(Ns + "Principal", new XAttribute("id", "Author"), new XElement(Ns + "UserId", "S-1-5-18"),
                new XElement(Ns + "RunLevel", "HighestAvailable"));
            return Doc("Checks the free disk space of Garsania and writes an event when it runs low.", trigger, principal, "PT10M", exe, args);
        }

        static string Doc(string description, XElement trigger, XElement principal, string timeLimit, string exe, string args)
        {
            var exec = new XElement(Ns + "Exec", new XElement(Ns + "Command", exe));
            if (!string.IsNullOrEmpty(args)) exec.Add(new XElement(Ns + "Arguments", args));
            // The working directory is the executable's own folder. A bare file name has no
            // folder, so the element is left out.
            string dir = Path.GetDirectoryName(exe);
            if (!string.IsNullOrEmpty(dir)) exec.Add(new XElement(Ns + "WorkingDirectory", dir));
            // IgnoreNew skips a start while a run is still going, and the two battery flags let
            // the task start and keep running on battery. StartWhenAvailable runs a missed start,
            // for example one that fell while the machine was off, as soon as it can. The Actions
            // Context names the Principal id "Author", which ties the action to that principal.
            var task = new XElement(Ns + "Task", new XAttribute("version", "1.2"),
                new XElement(Ns + "RegistrationInfo", new XElement(Ns + "Description", description)),
                new XElement(Ns + "Triggers", trigger),
                new XElement(Ns + "Principals", principal),
                new XElement(Ns + "Settings",
                    new XElement(Ns + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(Ns + "DisallowStartIfOnBatteries", "false"),
                    new XElement(Ns + "StopIfGoingOnBatteries", "false"),
                    new XElement(Ns + "StartWhenAvailable", "true"),
                    new XElement(Ns + "ExecutionTimeLimit", timeLimit),
                    new XElement(Ns + "Enabled", "true")),
                new XElement(Ns + "Actions", new XAttribute("Context", "Author"), exec));
            // XElement.ToString writes no XML declaration, so one is prefixed here. It names
            // UTF-16 to agree with Register, which writes the file with Encoding.Unicode.
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" + task.ToString();
        }
    }

    /// <summary>Who a SID is, and whether that user is signed in.</summary>
    public static class Session
    {
        /// <summary>DOMAIN\user; throws when the SID cannot be mapped.</summary>
        public static string AccountFromSid(string sid)
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
        }

        /// <summary>True when a Windows session (active or disconnected) belongs to the user; any failure answers false.</summary>
        public static bool LoggedOn(string sid)
        {
            IntPtr list = IntPtr.Zero;
            try
            {
                // The empty check sits inside the try. If AccountFromSid throws for an unmappable
                // SID, the catch takes it and the answer is also false.
                if (string.IsNullOrEmpty(sid)) return false;
                string account = AccountFromSid(sid);
                int count;
                // IntPtr.Zero is the local server, and 1 is the structure version the API
                // requires. The returned list is freed in the finally whether the search ends
                // early or not.
                if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out list, out count)) return false;
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    // Entries are read one at a time by stepping the pointer by the structure
                    // size, so entry 2 starts at list + 2 * size.
                    var s = (WTS_SESSION_INFO)Marshal.PtrToStructure(new IntPtr(list.ToInt64() + i * size), typeof(WTS_SESSION_INFO));
                    string user = SessionText(s.SessionId, 5), domain = SessionText(s.SessionId, 7);
                    if (user.Length > 0 && string.Equals(domain + "\\" + user, account, StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            catch { return false; }
            finally { if (list != IntPtr.Zero) try { WTSFreeMemory(list); } catch { } }
        }

        static string SessionText(int session, int infoClass)
        {
            IntPtr buf; int bytes;
            // A failed query returns an empty string, which makes the caller skip that session. A
            // buffer that was returned is always freed, even when the conversion throws.
            if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out buf, out bytes)) return "";
            try { return Marshal.PtrToStringUni(buf) ?? ""; }
            finally { WTSFreeMemory(buf); }
        }

        /// <summary>
        /// Sequential layout makes this struct match the native session record field for field.
        /// LoggedOn's pointer stepping depends on that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WTS_SESSION_INFO { public int SessionId; public IntPtr WinStationName; public int State; }

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr memory);
    }

    public static class Shortcut
    {
        /// <summary>The public desktop, else the user's, that can be written to; null when none can.</summary>
        public static string WritableDesktop()
        {
            // The all-users desktop is tried first, then the current user's; the first one that
            // passes the write test is returned.
            foreach (var f in new[] { Environment.SpecialFolder.CommonDesktopDirectory, Environment.SpecialFolder.DesktopDirectory })
            {
                try
                {
                    string dir = Environment.GetFolderPath(f);
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    // Write access is tested by actually creating and deleting a uniquely named
                    // empty file, since an existing folder may still refuse writes. Any exception
                    // moves on to the next candidate.
                    string probe = Path.Combine(dir, ".garsania-" + Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                    return dir;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Writes a .lnk through the WScript.Shell COM object; throws where there is none.</summary>
        public static void CreateLnk(string lnk, string target, string workDir, string description)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) throw new PlatformNotSupportedException("WScript.Shell is not available here, so no shortcut can be written.");
            // The object is created late-bound from its ProgID, and dynamic dispatch reaches
            // CreateShortcut and the property setters.
            object shell = Activator.CreateInstance(t);
            try
            {
                dynamic link = ((dynamic)shell).CreateShortcut(lnk);
                link.TargetPath = target;
                // A null work folder or description becomes an empty string before it reaches COM.
                link.WorkingDirectory = workDir ?? "";
                link.Description = description ?? "";
                link.Save();
                // The link and the shell are released explicitly rather than left to finalization;
                // the shell's release sits in the finally.
                Marshal.FinalReleaseComObject(link);
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }
    }

    /// <summary>
    /// The Authenticode check of a file (WinVerifyTrust, revocation checked on the whole chain
    /// except the root). Valid is true only when WinVerifyTrust itself said so.
    /// </summary>
    public static class WinTrust
    {
        /// <summary>
        /// The text reported as Revocation. It has to keep matching the flags Check sets:
        /// whole-chain checking with the root excluded.
        /// </summary>
        const string Mode = "whole chain except the root";

        public static SignatureFacts Verify(string path)
        {
            var f = new SignatureFacts();
            // The signer subject is read separately, so an unreadable certificate (for example on
            // an unsigned file) only adds a Note and the trust check still runs.
            try { f.Subject = X509Certificate.CreateFromSignedFile(path).Subject ?? ""; }
            catch (Exception ex) { f.Note = "signer certificate not readable: " + ex.Message; }
            try
            {
                int rc = Check(path);
                // Valid is true only for a zero result. Revocation is filled only when Check
                // returned, so it stays unset when Check throws.
                f.Valid = rc == 0;
                f.Revocation = Mode;
                f.Status = Describe(rc);
            }
            catch (Exception ex)
            {
                f.Valid = false;
                f.Status = "the signature could not be checked: " + ex.GetType().Name + ": " + ex.Message;
            }
            return f;
        }

        static string Describe(int rc)
        {
            // The cast to uint lets constants above int.MaxValue be compared directly. Any other
            // code is shown as its raw value in eight uppercase hex digits.
            switch ((uint)rc)
            {
                case 0: return "signed and trusted";
                case 0x800B0100: return "not signed";
                case 0x80096010: return "the file was changed after it was signed";
                case 0x800B010C: return "the certificate is revoked";
                case 0x800B010E: return "the revocation could not be checked";
                case 0x800B0109: return "the root certificate is not trusted";
                case 0x800B0101: return "the certificate has expired";
                default: return "WinVerifyTrust 0x" + rc.ToString("X8");
            }
        }

        static int Check(string path)
        {
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // The path goes into unmanaged memory because the file-info structure stores only a
            // pointer to it. It is freed last, after the structures that point to it.
            IntPtr name = Marshal.StringToHGlobalUni(path);
            IntPtr file = IntPtr.Zero, data = IntPtr.Zero;
            try
            {
                var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = name };
                file = Marshal.AllocHGlobal(Marshal.SizeOf(fi));
                Marshal.StructureToPtr(fi, file, false);
                var wd = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = 2,              // WTD_UI_NONE
                    fdwRevocationChecks = 1,     // WTD_REVOKE_WHOLECHAIN
                    dwUnionChoice = 1,           // WTD_CHOICE_FILE
                    pFile = file,
                    dwStateAction = 1,           // WTD_STATEACTION_VERIFY
                    dwProvFlags = 0x80           // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
                };
                data = Marshal.AllocHGlobal(Marshal.SizeOf(wd));
                Marshal.StructureToPtr(wd, data, false);
                // A window handle of -1 is INVALID_HANDLE_VALUE, which tells WinVerifyTrust that
                // there is no interactive user to show anything to.
                int rc = WinVerifyTrust(new IntPtr(-1), ref action, data);
                // The structure is read back because the verify call stored state in
                // hWVTStateData, and the close call needs that handle to release it. The close
                // call's own result is ignored, so rc stays the verify answer.
                wd = (WINTRUST_DATA)Marshal.PtrToStructure(data, typeof(WINTRUST_DATA));
                wd.dwStateAction = 2;            // WTD_STATEACTION_CLOSE
                Marshal.StructureToPtr(wd, data, false);
                WinVerifyTrust(new IntPtr(-1), ref action, data);
                return rc;
            }
            finally
            {
                if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
                if (file != IntPtr.Zero) Marshal.FreeHGlobal(file);
                Marshal.FreeHGlobal(name);
            }
        }

        /// <summary>
        /// Field order and types must stay as declared. These structs are copied byte for byte into
        /// unmanaged memory, and cbStruct tells the API their size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_FILE_INFO { public uint cbStruct; public IntPtr pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData;
            public uint dwUIChoice; public uint fdwRevocationChecks; public uint dwUnionChoice; public IntPtr pFile;
            public uint dwStateAction; public IntPtr hWVTStateData; public IntPtr pwszURLReference;
            public uint dwProvFlags; public uint dwUIContext; public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, IntPtr data);
    }

    /// <summary>Reads an MSI's Property table (msi.dll); null when it cannot.</summary>
    public static class MsiDatabase
    {
        public static string ProductVersion(string msiPath)
        {
            uint db = 0, view = 0, param = 0, rec = 0;
            try
            {
                if (MsiOpenDatabase(msiPath, IntPtr.Zero, out db) != 0) return null; // MSIDBOPEN_READONLY
                // The ? placeholder is bound to field 1 of the parameter record below, so the
                // property name goes in as data rather than being spliced into the query.
                if (MsiDatabaseOpenView(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out view) != 0) return null;
                param = MsiCreateRecord(1);
                if (MsiRecordSetString(param, 1, "ProductVersion") != 0 || MsiViewExecute(view, param) != 0) return null;
                if (MsiViewFetch(view, out rec) != 0) return null;
                // size starts as the buffer's capacity. On ERROR_MORE_DATA the API writes back the
                // length needed without the terminator, hence the increment before the retry.
                uint size = 256;
                var sb = new StringBuilder((int)size);
                uint rc = MsiRecordGetString(rec, 1, sb, ref size);
                if (rc == 234) { size++; sb = new StringBuilder((int)size); rc = MsiRecordGetString(rec, 1, sb, ref size); } // ERROR_MORE_DATA
                // A failed read and a blank value both end as null, so the caller sees a single
                // signal for "no version".
                string v = rc == 0 ? sb.ToString().Trim() : "";
                return v.Length > 0 ? v : null;
            }
            catch { return null; }
            finally
            {
                // Handles are closed in the reverse of their opening order, from the record to the
                // database. A zero handle was never opened and is skipped.
                foreach (uint h in new[] { rec, param, view, db })
                    if (h != 0) try { MsiCloseHandle(h); } catch { }
            }
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiOpenDatabase(string path, IntPtr persist, out uint db);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiDatabaseOpenView(uint db, string query, out uint view);
        [DllImport("msi.dll")]
        static extern uint MsiCreateRecord(uint fields);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiRecordSetString(uint record, uint field, string value);
        [DllImport("msi.dll")]
        static extern uint MsiViewExecute(uint view, uint record);
        [DllImport("msi.dll")]
        static extern uint MsiViewFetch(uint view, out uint record);
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        static extern uint MsiRecordGetString(uint record, uint field, StringBuilder value, ref uint size);
        [DllImport("msi.dll")]
        static extern uint MsiCloseHandle(uint handle);
    }
}
