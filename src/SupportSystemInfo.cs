/*
 * Builds a plain-text host snapshot by appending titled sections to one StringBuilder in a fixed
 * order: operating system, CPU, memory, disks, largest processes and Docker service. Each section
 * wraps its queries in its own try/catch, so a failure writes a short note into the text and the
 * next section still runs. The operating-system query also fills the memory totals that the memory
 * section prints later, so it must run first. nowUtc serves as both the header timestamp and the
 * reference point for uptime.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace Garsania.Setup
{
	/// <summary>
	/// Collects a host snapshot for the support bundle at the moment it is gathered -- OS version and uptime, CPU, memory
	/// and disk usage, the processes with the largest working set, and the Docker service state.
	///
	/// Every collector is best-effort and reports in plain text. Nothing here runs elevated commands or modifies the
	/// machine.
	/// </summary>
	public static class SupportSystemInfo
	{
		/// <summary>
		/// Each section opens with a blank line, then a "== title ==" header.
		/// </summary>
		private static void Section(StringBuilder sb, string title)
		{
			sb.AppendLine();
			sb.AppendLine("== " + title + " ==");
		}

		/// <summary>Formats a byte count as whole megabytes.</summary>
		private static string Mb(long bytes)
		{
			// Divides by 1,048,576 and rounds to no decimals in invariant culture, so 1,572,864
			// bytes gives "2".
			return (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture);
		}

		public static string Build(DateTime nowUtc)
		{
			var sb = new StringBuilder();
			sb.AppendLine("Garsania support bundle - system snapshot");
			sb.AppendLine("Collected (UTC): " + SupportUtil.Iso(nowUtc));
			sb.AppendLine("Computer name: " + Environment.MachineName);

			Section(sb, "Operating system");
			string caption = null, version = null, arch = null;
			DateTime? bootUtc = null;
			long memTotal = 0, memFree = 0;

			try
			{
				// The loop breaks after the first row, so only that row is read; the fields stay
				// null or zero if the query returns nothing.
				foreach (ManagementBaseObject os in Wmi.Query(@"root\cimv2",
					"SELECT Caption, Version, BuildNumber, OSArchitecture, LastBootUpTime, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
				{
					caption = Convert.ToString(os["Caption"]);
					version = Convert.ToString(os["Version"]);
					arch = Convert.ToString(os["OSArchitecture"]);
					string boot = Convert.ToString(os["LastBootUpTime"]);
					if (!string.IsNullOrEmpty(boot))
					{
						// LastBootUpTime is a WMI datetime string; it is converted to a local
						// DateTime and then to UTC so it can be subtracted from nowUtc.
						DateTime localBoot = ManagementDateTimeConverter.ToDateTime(boot);
						bootUtc = localBoot.ToUniversalTime();
					}
					// Both memory properties are kilobyte counts, which is why the memory section
					// multiplies them by 1024 before formatting.
					memTotal = Convert.ToInt64(os["TotalVisibleMemorySize"], CultureInfo.InvariantCulture);
					memFree = Convert.ToInt64(os["FreePhysicalMemory"], CultureInfo.InvariantCulture);
					break;
				}
			}
			catch (Exception e) { sb.AppendLine("(WMI unavailable: " + e.Message + ")"); }

			string runtimeDescription = "";
			try { runtimeDescription = RuntimeInformation.OSDescription; } catch { }
			// Falls back first to the runtime description and, if that is empty or threw, to
			// Environment.OSVersion.
			sb.AppendLine("Name: " + (caption ?? (runtimeDescription.Length > 0 ? runtimeDescription : Environment.OSVersion.ToString())));
			sb.AppendLine("Version: " + (version ?? Environment.OSVersion.Version.ToString()));

			// A build of zero or less, or one that threw, is printed as "unknown".
			int build = 0;
			try { build = Os.Build(); } catch { }
			sb.AppendLine("Build: " + (build > 0 ? build.ToString(CultureInfo.InvariantCulture) : "unknown"));
			sb.AppendLine("Architecture: " + (arch ?? (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")));
			sb.AppendLine("Uptime: " + (bootUtc.HasValue
				? ByteFormat.Elapsed(nowUtc - bootUtc.Value) + " (since " + SupportUtil.Iso(bootUtc.Value) + ")"
				: "unknown"));

			Section(sb, "CPU");
			sb.AppendLine("Logical processors: " + Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture));
			try
			{
				// One line is written per processor row, so a machine with several sockets lists
				// several processors.
				foreach (ManagementBaseObject cpu in Wmi.Query(@"root\cimv2",
					"SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor"))
				{
					sb.AppendLine("Processor: " + Convert.ToString(cpu["Name"]).Trim() + ", " + Convert.ToString(cpu["NumberOfCores"]) + " cores, "
						+ Convert.ToString(cpu["NumberOfLogicalProcessors"]) + " logical");
				}
			}
			catch (Exception e) { sb.AppendLine("(processor details unavailable: " + e.Message + ")"); }

			Section(sb, "Memory");
			// memTotal stays zero when the OS query failed, which also keeps the percentage below
			// from dividing by zero.
			if (memTotal > 0)
			{
				// Used percent is 100 minus the rounded free percent; with 16,000,000 KB total and
				// 4,000,000 KB free, free is 25% and used prints 75%.
				sb.AppendLine("Total: " + Mb(memTotal * 1024) + " MB, free: " + Mb(memFree * 1024) + " MB, used: "
					+ (100 - (int) Math.Round(100.0 * memFree / memTotal)).ToString(CultureInfo.InvariantCulture) + "%");
			}
			else sb.AppendLine("Total / free: unknown");

			Section(sb, "Disks");
			try
			{
				foreach (DriveInfo drive in DriveInfo.GetDrives())
				{
					try
					{
						// Only fixed drives that are ready are listed; the inner try lets one
						// failing drive report its error without dropping the rest.
						if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
						sb.AppendLine(drive.Name + "  " + drive.DriveFormat + "  total " + ByteFormat.Size(drive.TotalSize)
							+ ", free " + ByteFormat.Size(drive.AvailableFreeSpace) + " ("
							+ (drive.TotalSize > 0 ? (100L * drive.AvailableFreeSpace / drive.TotalSize).ToString(CultureInfo.InvariantCulture) : "?")
							+ "% free)");
					}
					catch (Exception e) { sb.AppendLine(drive.Name + "  (unavailable: " + e.Message + ")"); }
				}
			}
			catch (Exception e) { sb.AppendLine("(unavailable: " + e.Message + ")"); }

			Section(sb, "Top 15 processes by working set");
			try
			{
				// Each process handle is copied into the list and disposed straight away.
				var rows = new System.Collections.Generic.List<Tuple<string, int, long, long>>();
				foreach (Process p in Process.GetProcesses())
				{
					// A process that exits or refuses access while its properties are read is
					// skipped without a note.
					try { rows.Add(Tuple.Create(p.ProcessName, p.Id, p.WorkingSet64, p.PrivateMemorySize64)); }
					catch { }
					finally { p.Dispose(); }
				}
				// Sorts by working set, largest first, and keeps at most 15 rows.
				foreach (Tuple<string, int, long, long> row in rows.OrderByDescending(x => x.Item3).Take(15))
				{
					sb.AppendLine(row.Item1.PadRight(32) + " pid " + row.Item2.ToString(CultureInfo.InvariantCulture).PadRight(7)
						+ " working set " + Mb(row.Item3).PadLeft(7) + " MB, private " + Mb(row.Item4).PadLeft(7) + " MB");
				}
			}
			catch (Exception e) { sb.AppendLine("(unavailable: " + e.Message + ")"); }

			Section(sb, "Docker service");
			string dockerState;
			// ServiceRunning is called only when ServiceExists returns true; an exception from
			// either becomes an "unknown" state carrying its message.
			try { dockerState = Docker.ServiceExists() ? (Docker.ServiceRunning() ? "Running" : "not running") : "not installed (or not readable)"; }
			catch (Exception e) { dockerState = "unknown (" + e.Message + ")"; }
			sb.AppendLine("docker service: " + dockerState);

			return sb.ToString();
		}
	}
}
