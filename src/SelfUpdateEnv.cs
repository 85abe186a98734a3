using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Garsania.Setup
{
	/// <summary>
	/// What the automatic update of the control needs from the machine.
	/// </summary>
	public interface ISelfUpdateEnv
	{
		/// <summary>Product version of the exe actually running (ControlInfo.Version).</summary>
		string CurrentVersion { get; }
		/// <summary>The folder the agent is running from.</summary>
		string ExeFolder { get; }
		int CurrentPid { get; }
		DateTime Now { get; }
		/// <summary>The self-update folder.</summary>
		string Root { get; }

		/// <summary>HKLM\SOFTWARE\Policies\CALVEBEX\Garsania, DisableControlSelfUpdate.</summary>
		bool PolicyDisabled();
		bool AutoUpdateEnabled();
		/// <summary>HKLM SOFTWARE\Garsania InstallFolder, or null when it is not set.</summary>
		string RegisteredInstallFolder();
		/// <summary>ProductVersion of the garsania.exe in the folder, null when there is none.</summary>
		string InstalledVersionOn(string installFolder);
		/// <summary>
		/// Non-null while an install must not be interrupted: status.json
		/// says a phase is in progress, failed or waiting, or the installer
		/// resume task still exists.
		/// </summary>
		string InstallPending();

		/// <summary>null when another update process already holds the lock.</summary>
		IDisposable TryLock(string path);
		/// <summary>
		/// SYSTEM and the Administrators only, inheritance protected.
		/// Throws when the DACL cannot be made safe: the caller must not
		/// use the folder then.
		/// </summary>
		void EnsureSecureFolder(string dir);
		/// <summary>Processes of this product running from the exe folder, other than this one.</summary>
		List<string> OtherControlProcesses();
		/// <returns>true when the process has exited or is not running.</returns>
		bool WaitProcessExit(int pid, int timeoutMs);
		void Sleep(int ms);

		/// <summary>curl.exe with the system proxy. Returns an error message or null.</summary>
		string Download(string url, string dest, long maxBytes);
		bool FileExists(string path);
		long FileSize(string path);
		/// <summary>Lower-case hex, streamed.</summary>
		string Sha256(string path);
		void DeleteFile(string path);
		void MoveFile(string from, string to);
		void WriteText(string path, string text);
		string ReadText(string path);

		/// <summary>Directory names, not full paths.</summary>
		List<string> ListDirs(string dir);
		List<KeyValuePair<string, DateTime>> ListFiles(string dir);
		void CreateDir(string dir);
		void DeleteDir(string dir);
		/// <summary>Opens the file for reading and keeps it open.</summary>
		IDisposable HoldFile(string path);

		/// <summary>Authenticode check of the file.</summary>
		SignatureFacts Signature(string path);
		/// <summary>ProductVersion from the MSI Property table.</summary>
		string MsiProductVersion(string path);

		/// <summary>Copies the helper that will run the installer, returns its path.</summary>
		string CopyHelper(string helperDir);

		/// <summary>Starts a process detached from this one.</summary>
		void SpawnDetached(string exe, string arguments, string workDir);
		/// <summary>Exit code, or -1 on timeout or start failure.</summary>
		int RunMsiexec(string arguments, int timeoutMs);
		/// <summary>Reopens the updated control.</summary>
		void Relaunch(string exe, string workDir);
	}

	/// <summary>
	/// The real machine.
	/// </summary>
	public sealed class SystemSelfUpdateEnv : ISelfUpdateEnv
	{
		readonly string _exeFolder;

		public SystemSelfUpdateEnv(string exeFolder)
		{
			_exeFolder = exeFolder ?? "";
		}

		public string CurrentVersion { get { return ControlInfo.Version(); } }
		public string ExeFolder { get { return _exeFolder; } }
		public int CurrentPid { get { return Process.GetCurrentProcess().Id; } }
		public DateTime Now { get { return DateTime.Now; } }
		public string Root { get { return SelfUpdatePaths.Root; } }

		public bool PolicyDisabled()
		{
			return SelfUpdateGate.PolicyDisables(
				Reg.Value(@"SOFTWARE\Policies\CALVEBEX\Garsania", "DisableControlSelfUpdate", RegistryHive.LocalMachine));
		}

		public bool AutoUpdateEnabled()
		{
			return ControlSettings.Load(SelfUpdatePaths.SettingsFile).AutoUpdateControl;
		}

		public string RegisteredInstallFolder()
		{
			object v = Reg.Value(@"SOFTWARE\Garsania", "InstallFolder", RegistryHive.LocalMachine);
			return v == null ? null : Convert.ToString(v);
		}

		public string InstalledVersionOn(string installFolder)
		{
			try
			{
				string exe = Path.Combine(installFolder, "garsania.exe");
				if (!File.Exists(exe)) return null;
				string v = FileVersionInfo.GetVersionInfo(exe).ProductVersion;
				return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
			}
			catch { return null; }
		}

		public string InstallPending()
		{
			// The status file is checked before the scheduled task; an error querying the task is
			// ignored.
			string why = SelfUpdateGuards.InstallPending(Status.ReadStatus(), DateTime.UtcNow);
			if (why != null) return why;
			try { if (Tasks.Query("GarsaniaInstallerResume") != null) return "the task \\CALVEBEX\\GarsaniaInstallerResume is still registered"; }
			catch { }
			return null;
		}

		public IDisposable TryLock(string path) { return UpdateLock.TryAcquire(path); }

		/// <summary>
		/// Protected DACL with SYSTEM and the Administrators, re-read to
		/// confirm. A folder that is not secure is deleted and created again.
		/// </summary>
		public void EnsureSecureFolder(string dir)
		{
			// An insecure existing folder is deleted with its contents rather than repaired, so
			// files written under a loose DACL are never reused.
			if (Directory.Exists(dir) && !IsSecure(dir)) Directory.Delete(dir, true);
			if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
			// The DACL is also rewritten when it is secure but still inherits, so rules added to a
			// parent later cannot reach the folder.
			if (!IsSecure(dir) || !IsProtected(dir))
			{
				var ds = new DirectorySecurity();
				// Protected and without copying inherited rules: only the two rules below remain.
				ds.SetAccessRuleProtection(true, false);
				InheritanceFlags inh = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
				ds.AddAccessRule(new FileSystemAccessRule(
					new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
					FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
				ds.AddAccessRule(new FileSystemAccessRule(
					new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
					FileSystemRights.FullControl, inh, PropagationFlags.None, AccessControlType.Allow));
				new DirectoryInfo(dir).SetAccessControl(ds);
			}
			// The DACL is re-read after setting it; the caller gets an exception instead of an
			// unsafe folder.
			if (!IsSecure(dir)) throw new IOException("The folder " + dir + " could not be restricted to SYSTEM and the Administrators.");
		}

		static bool IsProtected(string dir)
		{
			// An unreadable DACL counts as not protected, which forces a rewrite.
			try { return new DirectoryInfo(dir).GetAccessControl().AreAccessRulesProtected; }
			catch { return false; }
		}

		static bool IsSecure(string dir)
		{
			try
			{
				var ds = new DirectoryInfo(dir).GetAccessControl();
				var rules = new List<AclRuleInfo>();
				// Inherited rules are included, so a write grant coming from a parent also makes
				// the folder insecure.
				foreach (FileSystemAccessRule r in ds.GetAccessRules(true, true, typeof(SecurityIdentifier)))
					rules.Add(new AclRuleInfo { Sid = r.IdentityReference.Value, Allow = r.AccessControlType == AccessControlType.Allow, Rights = (int)r.FileSystemRights });
				return SelfUpdateAcl.IsSecure(rules);
			}
			catch { return false; }
		}

		public List<string> OtherControlProcesses()
		{
			var found = new List<string>();
			string[] names = new string[] { "garsania", "garsania-setup", "garsania-launch" };
			// The trailing separator stops "C:\App" from matching a process in "C:\App2".
			string folder = (_exeFolder ?? "").TrimEnd('\\') + "\\";
			int self = CurrentPid;
			foreach (Process p in Process.GetProcesses())
			{
				try
				{
					if (p.Id == self) continue;
					if (Array.IndexOf(names, p.ProcessName.ToLowerInvariant()) < 0) continue;
					// Reading the module of another session's or an elevated process can throw;
					// the catch skips that process.
					string path = p.MainModule.FileName;
					if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) found.Add(Path.GetFileName(path) + " (pid " + p.Id + ")");
				}
				catch { }
				finally { p.Dispose(); }
			}
			return found;
		}

		public bool WaitProcessExit(int pid, int timeoutMs)
		{
			try
			{
				using (Process p = Process.GetProcessById(pid)) { return p.WaitForExit(timeoutMs); }
			}
			catch (ArgumentException) { return true; } // It is already gone.
			catch (InvalidOperationException) { return true; }
		}

		public void Sleep(int ms) { Thread.Sleep(ms); }

		public string Download(string url, string dest, long maxBytes)
		{
			string curl = Path.Combine(Paths.System32, "curl.exe");
			// Only the curl.exe in System32 is used; the search path is not consulted.
			if (!File.Exists(curl)) return curl + " was not found.";
			ProxyInfo p = Proxy.System(url);
			var args = new List<string>();
			args.Add("-f");
			args.Add("-L");
			args.Add("-sS");
			args.Add("--retry"); args.Add("3");
			args.Add("--retry-delay"); args.Add("5");
			args.Add("--connect-timeout"); args.Add("30");
			args.Add("--max-time"); args.Add("1800");
			// Only https is allowed, for the first request and for every redirect.
			args.Add("--proto"); args.Add("=https");
			args.Add("--proto-redir"); args.Add("=https");
			args.Add("--max-filesize"); args.Add(maxBytes.ToString(System.Globalization.CultureInfo.InvariantCulture));
			args.Add("--create-dirs");
			args.Add("-o"); args.Add(dest);
			if (!string.IsNullOrEmpty(p.Uri))
			{
				args.Add("--proxy"); args.Add(p.Uri);
				args.Add("--proxy-anyauth");
				// With --proxy-anyauth, an empty user and password let curl authenticate to the
				// proxy with the current Windows credentials.
				args.Add("-U"); args.Add(":");
			}
			args.Add(url);
			// 2100000 ms is 35 minutes, above curl's own 1800 s limit, so curl normally stops
			// first and reports its own error.
			var r = Proc.Run(curl, Proc.Join(args.ToArray()), 2100000, null, "native");
			// Success needs both exit 0 and the output file present.
			if (r.ExitCode == 0 && File.Exists(dest)) return null;
			string err = r.StartError;
			if (err == null) err = r.TimedOut ? "timed out" : ("curl exit " + r.ExitCode + (r.StdErr.Count > 0 ? ": " + string.Join(" ", r.StdErr).Trim() : ""));
			return err + (!string.IsNullOrEmpty(p.Uri) ? " (via proxy " + p.Uri + ")" : "");
		}

		public bool FileExists(string path) { return File.Exists(path); }
		public long FileSize(string path) { return new FileInfo(path).Length; }

		public string Sha256(string path)
		{
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
			using (HashAlgorithm h = Sha256Hash.Create())
			{
				byte[] bytes = h.ComputeHash(fs);
				var sb = new StringBuilder(bytes.Length * 2);
				// "x2" gives lower-case hex, the form the hash check compares against.
				foreach (byte b in bytes) sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}

		public void DeleteFile(string path) { System.IO.File.Delete(path); }
		public void MoveFile(string from, string to) { System.IO.File.Move(from, to); }
		public void WriteText(string path, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text, Platform.JsonEncoding);
		}
		public string ReadText(string path) { return File.ReadAllText(path, Encoding.UTF8); }

		public List<string> ListDirs(string dir)
		{
			if (!Directory.Exists(dir)) return new List<string>();
			return Directory.GetDirectories(dir).Select(Path.GetFileName).ToList();
		}

		public List<KeyValuePair<string, DateTime>> ListFiles(string dir)
		{
			var all = new List<KeyValuePair<string, DateTime>>();
			if (Directory.Exists(dir))
				foreach (string f in Directory.GetFiles(dir))
					all.Add(new KeyValuePair<string, DateTime>(f, File.GetLastWriteTimeUtc(f)));
			return all;
		}

		public void CreateDir(string dir) { Directory.CreateDirectory(dir); }
		public void DeleteDir(string dir) { Directory.Delete(dir, true); }

		public IDisposable HoldFile(string path)
		{
			// FileShare.Read lets others read the file but not write or delete it while it is
			// held.
			return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		public SignatureFacts Signature(string path) { return WinTrust.Verify(path); }

		public string MsiProductVersion(string path) { return MsiDatabase.ProductVersion(path); }

		public string CopyHelper(string helperDir)
		{
			string src = Path.Combine(_exeFolder, "garsania.com");
			if (!File.Exists(src)) throw new FileNotFoundException(src + " was not found.");
			Directory.CreateDirectory(helperDir);
			string dst = Path.Combine(helperDir, "garsania.com");
			// An existing copy of the helper is overwritten.
			File.Copy(src, dst, true);
			// The helper loads the library it is built on from beside it.
			string lib = Path.GetFileName(typeof(SystemSelfUpdateEnv).Assembly.Location);
			File.Copy(Path.Combine(_exeFolder, lib), Path.Combine(helperDir, lib), true);
			return dst;
		}

		public void SpawnDetached(string exe, string arguments, string workDir)
		{
			NativeProcess.StartDetached(exe, arguments, workDir);
		}

		public int RunMsiexec(string arguments, int timeoutMs)
		{
			string msiexec = Path.Combine(Paths.System32, "msiexec.exe");
			var r = Proc.Run(msiexec, arguments, timeoutMs, null, "native");
			// Timeout and start failure both map to -1, which Describe reports as such.
			return (r.TimedOut || r.StartError != null) ? -1 : r.ExitCode;
		}

		public void Relaunch(string exe, string workDir)
		{
			var psi = new ProcessStartInfo(exe);
			psi.UseShellExecute = false;
			psi.WorkingDirectory = workDir;
			using (Process.Start(psi)) { }
		}
	}
}
