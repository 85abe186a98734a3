using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Garsania.Setup
{
	/// <summary>CALVEBEX authenticode identity, without a network and without a certificate store.</summary>
	public static class SelfUpdateSigner
	{
		/// <summary>
		/// True when a CN or O part of the subject contains CALVEBEX.
		/// Other parts, such as OU, do not count.
		/// </summary>
		public static bool IsCalvebex(string subject)
		{
			foreach (string rdn in SplitRdns(subject ?? ""))
			{
				// Parts with no '=' or starting with '=' have no key and are skipped.
				int eq = rdn.IndexOf('=');
				if (eq <= 0)
					continue;
				string key = rdn.Substring(0, eq).Trim();
				if (!key.Equals("CN", StringComparison.OrdinalIgnoreCase) &&
					!key.Equals("O", StringComparison.OrdinalIgnoreCase))
					continue;
				// A substring match with case ignored, so a value such as the name followed by a
				// legal suffix still counts.
				if (rdn.Substring(eq + 1).IndexOf("CALVEBEX", StringComparison.OrdinalIgnoreCase) >= 0)
					return true;
			}
			return false;
		}

		static IEnumerable<string> SplitRdns(string s)
		{
			// A quoted part may contain a comma: do not split there.
			var sb = new System.Text.StringBuilder();
			bool quoted = false;
			foreach (char c in s)
			{
				// The quote character is kept in the part, so the value keeps its quotes; the
				// substring search still finds the name inside them.
				if (c == '"') { quoted = !quoted; sb.Append(c); }
				else if ((c == ',' || c == ';') && !quoted) { yield return sb.ToString(); sb.Clear(); }
				else sb.Append(c);
			}
			// A trailing separator yields no empty last part, and an empty subject yields no
			// parts, so the signer check is then false.
			if (sb.Length > 0) yield return sb.ToString();
		}
	}

	/// <summary>Is the downloaded file exactly the one the update service announced.</summary>
	public static class SelfUpdateVerify
	{
		/// <summary>
		/// size, sha256, signature and productVersion are functions so
		/// that the heavy checks are done one by one, not up front.
		/// Returns null when the file is good, the error when it is not.
		/// </summary>
		public static SelfUpdateException Check(
			SelfUpdateOffer offer,
			Func<long> size,
			Func<string> sha256,
			Func<SignatureFacts> signature,
			Func<string> productVersion)
		{
			// An incomplete offer is rejected before any of the functions is called, so nothing is
			// read or hashed for it.
			if (offer == null || !offer.Complete)
				return new SelfUpdateException(SelfUpdateErrors.CatalogIncomplete,
					"The update service gives no checksum or size for the installer.");
			// The checks run cheapest first: a truncated or oversized download is caught by its
			// size and is never hashed or signature-checked.
			long got = size();
			if (got != offer.SizeBytes)
				return new SelfUpdateException(SelfUpdateErrors.SizeMismatch,
					"The installer is " + got.ToString(CultureInfo.InvariantCulture) + " bytes, the update service announced " +
					offer.SizeBytes.ToString(CultureInfo.InvariantCulture) + ".");
			// The comparison is ordinal after lower-casing only the computed hash, so the
			// announced Sha256 must already be lower-case to match.
			string hash = (sha256() ?? "").ToLowerInvariant();
			if (!string.Equals(hash, offer.Sha256, StringComparison.Ordinal))
				return new SelfUpdateException(SelfUpdateErrors.HashMismatch,
					"The installer has SHA-256 " + hash + ", the update service announced " + offer.Sha256 + ".");
			SignatureFacts sign = signature();
			// Missing facts count as invalid; the status text is added only when it is non-empty.
			if (sign == null || !sign.Valid)
				return new SelfUpdateException(SelfUpdateErrors.SignatureInvalid,
					"The signature of the installer is not valid" + (sign != null && sign.Status.Length > 0 ? " (" + sign.Status + ")" : "") + ".");
			if (!SelfUpdateSigner.IsCalvebex(sign.Subject))
				return new SelfUpdateException(SelfUpdateErrors.SignerNotCalvebex,
					"The installer is signed by '" + sign.Subject + "', not by CALVEBEX.");
			// Last and only after the signature is valid: the version
			// in the MSI Property table is data, the signature is what
			// proves who produced it.
			string ver = productVersion();
			SelfVersion inMsi;
			// Equality, not ordering: an installer older or newer than the announced version fails
			// just like a different one, and an empty version is reported as "unknown".
			if (string.IsNullOrEmpty(ver) || !SelfVersion.TryParse(ver, out inMsi, true) || !inMsi.Equals(offer.Parsed))
				return new SelfUpdateException(SelfUpdateErrors.VersionMismatch,
					"The installer is version " + (string.IsNullOrEmpty(ver) ? "unknown" : ver) +
					", the update service announced " + offer.Version + ".");
			// Null means all five checks passed in order.
			return null;
		}
	}

	/// <summary>The msiexec command line for the self-update, in one place.</summary>
	public static class SelfUpdateMsi
	{
		/// <summary>
		/// /i + /qn → silent, without UI. /norestart → no reboot.
		/// GARSANIA_SELFUPDATE=1 → marks the install as a self-update.
		/// INSTALLFOLDER → the folder given, without trailing separators.
		/// /l*v → verbose log.
		/// </summary>
		public static string Arguments(string msiPath, string installFolder, string logPath)
		{
			// A backslash just before the closing quote would escape that quote on the command
			// line, so separators are stripped: "C:\App\ " becomes C:\App.
			string folder = (installFolder ?? "").Trim().TrimEnd('\\', '/');
			// A quote would end the quoted property value early and change the command line.
			if (folder.IndexOf('"') >= 0)
				throw new ArgumentException("the install folder must not contain a quote");
			return "/i \"" + msiPath + "\" /qn /norestart "
				+ "GARSANIA_SELFUPDATE=1 "
				+ "INSTALLFOLDER=\"" + folder + "\" "
				+ "/l*v \"" + logPath + "\"";
		}

		/// <summary>What an msiexec exit means.</summary>
		public static MsiOutcome Classify(int exit)
		{
			switch (exit)
			{
				case 0: return MsiOutcome.Ok;
				// 3010 is a success that needs a restart, kept apart from a plain success.
				case 3010: return MsiOutcome.OkRestartPending;
				// 1618 means another install is running, so it is kept apart from a failure.
				case 1618: return MsiOutcome.Busy;
				default: return MsiOutcome.Failed;
			}
		}

		public static string Describe(int exit)
		{
			switch (exit)
			{
				case 0: return "installed";
				case 1602: return "the installation was cancelled (1602)";
				case 1603: return "fatal error during the installation (1603)";
				case 1618: return "another installation is already running (1618)";
				case 1625: return "the installation is blocked by a policy (1625)";
				case 1638: return "another version of this product is already installed (1638)";
				case 1639: return "invalid command line (1639)";
				case 3010: return "installed, a restart is pending";
				// -1 is what RunMsiexec returns on a timeout or a start failure.
				case -1: return "msiexec did not finish in time or could not start";
				default: return "msiexec exit code " + exit.ToString(CultureInfo.InvariantCulture);
			}
		}
	}

	/// <summary>
	/// The self-update settings: the switch for automatic updates and
	/// the channel. Save rewrites only its own keys and keeps the others.
	/// </summary>
	public sealed class ControlSettings
	{
		public bool AutoUpdateControl = true;
		public string Channel = "";

		public bool Beta { get { return string.Equals(Channel, "beta", StringComparison.OrdinalIgnoreCase); } }

		public static ControlSettings Parse(string text)
		{
			var s = new ControlSettings();
			try
			{
				var j = Json.ParseObject(text ?? "");
				// A key of the wrong type is ignored and the default stays, so automatic updates
				// are on unless the file says false.
				if (j != null && j["autoUpdateControl"] is bool) s.AutoUpdateControl = (bool)j["autoUpdateControl"];
				if (j != null && j["channel"] is string)
				{
					string c = ((string)j["channel"]).Trim().ToLowerInvariant();
					// Any other channel value leaves Channel empty, which is not beta.
					if (c == "ga" || c == "beta") s.Channel = c;
				}
			}
			catch (FormatException) { }
			return s;
		}

		public static ControlSettings Load(string path)
		{
			// Any read or parse error gives the defaults, with automatic updates on.
			try { return File.Exists(path) ? Parse(File.ReadAllText(path, System.Text.Encoding.UTF8)) : new ControlSettings(); }
			catch { return new ControlSettings(); }
		}

		public JObj ToJson()
		{
			var j = new JObj();
			j["autoUpdateControl"] = AutoUpdateControl;
			if (Channel.Length > 0) j["channel"] = Channel;
			return j;
		}

		/// <summary>Rewrites only the two keys, keeps the other fields.</summary>
		public void Save(string path)
		{
			// A missing or unreadable file starts from an empty object; an empty Channel leaves
			// any existing channel key as it is.
			var j = JsonFile.Read(path) ?? new JObj();
			j["autoUpdateControl"] = AutoUpdateControl;
			if (Channel.Length > 0) j["channel"] = Channel;
			JsonFile.WriteAtomic(path, j);
		}
	}

	/// <summary>
	/// Whether the automatic update of the control is allowed. The
	/// machine policy wins over the setting.
	/// </summary>
	public static class SelfUpdateGate
	{
		/// <summary>
		/// True when the policy value is 1, as a number or as a string.
		/// </summary>
		public static bool PolicyDisables(object registryValue)
		{
			if (registryValue == null) return false;
			// Only "1" after trimming disables; "01" or "true" do not.
			if (registryValue is string) return ((string)registryValue).Trim() == "1";
			// A DWORD of 1 disables, 2 does not; a value that cannot be converted counts as not
			// disabled.
			try { return Convert.ToInt64(registryValue, CultureInfo.InvariantCulture) == 1; }
			catch { return false; }
		}

		/// <summary>
		/// A manual run is blocked only by policy, not by the setting.
		/// </summary>
		public static SelfUpdateGateResult Evaluate(bool policyDisabled, bool settingOn, bool automatic)
		{
			// Policy is checked first so the setting can never override it.
			if (policyDisabled) return SelfUpdateGateResult.DisabledByPolicy;
			if (automatic && !settingOn) return SelfUpdateGateResult.DisabledBySetting;
			return SelfUpdateGateResult.Allowed;
		}
	}

	/// <summary>Why a command refuses to run the update, in a testable function.</summary>
	public static class SelfUpdateGuards
	{
		/// <summary>
		/// Non-null while status.json says the setup is in progress, waiting
		/// for a reboot or a user launch, or failed and to be retried.
		/// A status last updated more than 14 days ago is ignored.
		/// </summary>
		public static string InstallPending(JObj status, DateTime utcNow)
		{
			if (status == null) return null;
			string result = status.Str("result") ?? "";
			// A failure blocks only while a retry is pending.
			bool mid = result == "InProgress" || result == "PendingReboot" || result == "PendingUserLaunch"
				|| (result == "Failed" && status.Bool("retryPending"));
			if (!mid) return null;
			DateTime made;
			// An unparsable date keeps the block in place; a status updated 15 days ago is
			// ignored.
			if (DateTime.TryParse(status.Str("updatedUtc") ?? "", CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out made)
				&& (utcNow - made).TotalDays > 14)
				return null; // A leftover from a runner that no longer exists.
			return "status.json says the Garsania setup is " + (result == "Failed" ? "failed and will be retried" : result);
		}

		/// <summary>
		/// True when both folders are given and name the same path,
		/// ignoring case, quotes and trailing separators.
		/// </summary>
		public static bool SameFolder(string registered, string exeFolder)
		{
			// An empty folder on either side never matches, so an unknown registration is never
			// treated as the same folder.
			if (string.IsNullOrWhiteSpace(registered) || string.IsNullOrWhiteSpace(exeFolder)) return false;
			return string.Equals(Norm(registered), Norm(exeFolder), StringComparison.OrdinalIgnoreCase);
		}

		static string Norm(string f)
		{
			f = f.Trim().Trim('"');
			while (f.Length > 3 && (f.EndsWith("\\") || f.EndsWith("/"))) f = f.Substring(0, f.Length - 1);
			return f.Replace('/', '\\');
		}
	}

	public sealed class AclRuleInfo
	{
		public string Sid = "";
		public bool Allow = true;
		public int Rights;
	}

	/// <summary>
	/// Who can change what in the folder the control updates itself from.
	/// </summary>
	public static class SelfUpdateAcl
	{
		/// <summary>
		/// Rights that let an account change a file in the folder: write
		/// data, append, attributes, extended attributes, delete child,
		/// delete, DACL, owner, generic write and generic all.
		/// </summary>
		public const int WriteLike = 0x500D0156;

		static readonly string[] Trusted = new string[]
		{
			"S-1-5-18",
			"S-1-5-32-544",
			"S-1-3-0",
			"S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464"
		};

		/// <summary>
		/// Valid only when every Allow rule with a write bit is owned by a
		/// trusted SID.
		/// </summary>
		public static bool IsSecure(IEnumerable<AclRuleInfo> rules)
		{
			// Deny rules and rules with no write bit are skipped; an empty rule list counts as
			// secure.
			foreach (var rule in rules)
			{
				if (!rule.Allow) continue;
				if ((rule.Rights & WriteLike) == 0) continue;
				// The SID match is ordinal and case-sensitive.
				if (Array.IndexOf(Trusted, rule.Sid) < 0) return false;
			}
			return true;
		}
	}

	/// <summary>
	/// What of the self-update folder is deleted: old installs and old
	/// logs, which otherwise grow without bound.
	/// </summary>
	public static class SelfUpdateRetention
	{
		/// <summary>
		/// The newest <paramref name="keep"/> versions stay, and so does the
		/// protected one, no matter how old it is; the rest is returned.
		/// Names that do not parse as a version are left alone.
		/// </summary>
		public static List<string> ToDelete(IEnumerable<string> dirNames, int keep, string protect)
		{
			var parsed = new List<KeyValuePair<SelfVersion, string>>();
			foreach (string name in dirNames)
			{
				SelfVersion v;
				// Names that do not parse never enter the list, so they are never deleted.
				if (SelfVersion.TryParse(name, out v, true))
					parsed.Add(new KeyValuePair<SelfVersion, string>(v, name));
			}
			// Newest first, by the ordering of the parsed version.
			var all = parsed.OrderByDescending(x => x.Key).ToList();
			var deleted = new List<string>();
			int i = 0;
			foreach (var kv in all)
			{
				if (string.Equals(kv.Value, protect, StringComparison.OrdinalIgnoreCase))
				{
					// With keep 2, versions 5,4,3,2 and 2 protected, 5 and 4 stay and only 3 is
					// returned; a protected version newer than others takes one of the keep slots.
					i++; // It counts toward the kept ones.
					continue;
				}
				// A keep of zero or less returns every parsed version except the protected one.
				if (i < keep) { i++; continue; }
				deleted.Add(kv.Value);
			}
			return deleted;
		}

		/// <summary>
		/// The files beyond the newest <paramref name="keep"/>, by last write.
		/// </summary>
		public static List<string> LogsToDelete(IEnumerable<KeyValuePair<string, DateTime>> files, int keep)
		{
			// A keep of zero returns every file.
			return files.OrderByDescending(f => f.Value)
				.Skip(keep).Select(f => f.Key).ToList();
		}
	}

	/// <summary>
	/// The work request of the updater run: the MSI to install, its expected
	/// hash and size, the install folder and the control to reopen.
	/// </summary>
	public sealed class SelfUpdatePlan
	{
		public string Version = "";
		public string Sha256 = "";
		public long SizeBytes;
		public string MsiPath = "";
		public string InstallFolder = "";
		public string RelaunchExe = "";
		public string FromVersion = "";
		public string Created = "";
		/// <summary>
		/// The control that asked for the update, 0 when there is none.
		/// </summary>
		public int ParentPid;

		public JObj ToJson()
		{
			return new JObj()
			{
				["schemaVersion"] = 1L,
				["version"] = Version,
				["sha256"] = Sha256,
				["sizeBytes"] = SizeBytes,
				["msiPath"] = MsiPath,
				["installFolder"] = InstallFolder,
				["relaunchExe"] = RelaunchExe,
				["fromVersion"] = FromVersion,
				["parentPid"] = (long)ParentPid,
				["created"] = Created
			};
		}

		public static SelfUpdatePlan Parse(string text)
		{
			JObj j = null;
			try { j = Json.ParseObject(text ?? ""); }
			catch (FormatException) { return null; }
			if (j == null) return null;
			var p = new SelfUpdatePlan
			{
				Version = j.Str("version") ?? "",
				Sha256 = (j.Str("sha256") ?? "").ToLowerInvariant(),
				SizeBytes = j.Long("sizeBytes") ?? 0,
				MsiPath = j.Str("msiPath") ?? "",
				InstallFolder = j.Str("installFolder") ?? "",
				RelaunchExe = j.Str("relaunchExe") ?? "",
				FromVersion = j.Str("fromVersion") ?? "",
				Created = j.Str("created") ?? "",
				ParentPid = (int)(j.Long("parentPid") ?? 0)
			};
			// Without a version, an MSI path or an install folder the plan is unusable and null is
			// returned; hash and size may still be empty or 0.
			if (p.Version.Length == 0 || p.MsiPath.Length == 0 || p.InstallFolder.Length == 0) return null;
			return p;
		}
	}

	/// <summary>
	/// The record of the last update and of the last worker run.
	/// </summary>
	public sealed class SelfUpdateResult
	{
		public string Utc = "";
		public string From = "";
		public string To = "";
		public bool Ok;
		public string Code = "";
		public string Message = "";
		public int Exit;
		public int MsiExit;
		public string Log = "";
		public bool Shown;
		public string RunUtc = "";
		public string RunOutcome = "";
		public string RunMessage = "";
		public int RunExit;

		/// <summary>False for a record that only holds a worker run.</summary>
		public bool HasUpdate { get { return Utc.Length > 0 || To.Length > 0 || From.Length > 0; } }

		public JObj ToJson()
		{
			var j = new JObj();
			j["schemaVersion"] = 1L;
			// Each block is written only when it holds something.
			if (HasUpdate)
			{
				j["utc"] = Utc;
				j["from"] = From;
				j["to"] = To;
				j["ok"] = Ok;
				j["code"] = Code;
				j["exit"] = (long)Exit;
				j["msiExit"] = (long)MsiExit;
				j["message"] = Message;
				j["log"] = Log;
				j["shown"] = Shown;
			}
			// The run block is written only when RunUtc is set.
			if (RunUtc.Length > 0)
			{
				j["runUtc"] = RunUtc;
				j["runOutcome"] = RunOutcome;
				j["runMessage"] = RunMessage;
				j["runExit"] = (long)RunExit;
			}
			return j;
		}

		public static SelfUpdateResult FromJson(JObj j)
		{
			if (j == null) return null;
			return new SelfUpdateResult
			{
				Utc = j.Str("utc") ?? "",
				From = j.Str("from") ?? "",
				To = j.Str("to") ?? "",
				Ok = j.Bool("ok"),
				Code = j.Str("code") ?? "",
				Exit = (int)(j.Long("exit") ?? 0),
				MsiExit = (int)(j.Long("msiExit") ?? 0),
				Message = j.Str("message") ?? "",
				Log = j.Str("log") ?? "",
				Shown = j.Bool("shown"),
				RunUtc = j.Str("runUtc") ?? "",
				RunOutcome = j.Str("runOutcome") ?? "",
				RunMessage = j.Str("runMessage") ?? "",
				RunExit = (int)(j.Long("runExit") ?? 0)
			};
		}

		public static SelfUpdateResult Read(string path) { return FromJson(JsonFile.Read(path)); }
		public void Write(string path) { JsonFile.WriteAtomic(path, ToJson()); }

		/// <summary>
		/// The text for the banner, or "" when there is nothing to show.
		/// A success is shown only while the running version is the one
		/// the update installed.
		/// </summary>
		public string BannerText(string runningVersion)
		{
			// Nothing is shown once marked shown or when the record has no target version.
			if (Shown || !HasUpdate || To.Length == 0) return "";
			if (Ok)
			{
				SelfVersion cur, to;
				// If the running version is not the target, for example because the install did
				// not replace the exe, the success is not shown.
				if (SelfVersion.TryParse(runningVersion, out cur, false) && SelfVersion.TryParse(To, out to, true) && cur.Equals(to))
					return "Updated to Garsania Control " + To + ".";
				return "";
			}
			// A failure is shown whatever version is running.
			return "The last update of Garsania Control did not finish" + (Code.Length > 0 ? " (" + Code + ")" : "") + ".";
		}
	}
}
