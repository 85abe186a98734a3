/*
 * Turns garsania's argument list into a ControlArgs: any leading --folder options are consumed
 * first, then one command word (with its aliases), then the options that command accepts. Failures
 * are not thrown; the first problem sets Error and returns at once, so callers check Error before
 * Command. For update, collect-logs, self-update and disk-check, options this parser does not know
 * are passed through in Rest for the sub-tool. A --folder anywhere is always taken here and never
 * forwarded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    /// <summary>garsania.exe's command line: no arguments is the window, a command runs headless, with an optional --folder.</summary>
    public static class ControlArgsParser
    {
        /// <summary>
        /// Normalises a word for matching, so "--Help", "/?" and " version " compare as "help", "?"
        /// and "version"; a null becomes "".
        /// </summary>
        private static string Bare(string s)
        {
            return (s ?? "").Trim().TrimStart('-', '/').ToLowerInvariant();
        }

        public static ControlArgs Parse(IEnumerable<string> argv)
        {
            // Error is set only on failure; Folder, Json, Fix and Rest are filled as options are
            // read.
            var result = new ControlArgs();
            var rest = (argv ?? new string[0]).ToList();
            // No arguments returns the untouched result, so Command keeps the value ControlArgs
            // starts with.
            if (rest.Count == 0) return result;
            // Matches "--folder", "--folder=x" and "--folder=" case-insensitively, but not
            // "--folderx"; the loop allows several in a row, and the last one wins.
            while (rest.Count > 0 && rest[0].StartsWith("--folder", StringComparison.OrdinalIgnoreCase)
                   && (rest[0].Length == "--folder".Length || rest[0]["--folder".Length] == '='))
            {
                string arg;
                // Text after "=" is the value; for example "--folder=D:\G" gives "D:\G" and
                // removes one element.
                if (rest[0].Length > "--folder=".Length) { arg = rest[0].Substring("--folder=".Length); rest.RemoveAt(0); }
                else if (rest[0].Length == "--folder=".Length) { arg = ""; rest.RemoveAt(0); }
                else if (rest.Count > 1) { arg = rest[1]; rest.RemoveRange(0, 2); }
                else { result.Error = "--folder needs a folder."; return result; }
                // Catches "--folder=" and whitespace-only values, which would otherwise resolve to
                // an empty folder.
                if (string.IsNullOrWhiteSpace(arg)) { result.Error = "--folder needs a folder."; return result; }
                // Quotes are removed after the whitespace, so a value like "\"D:\G\"" becomes
                // D:\G.
                result.Folder = arg.Trim().Trim('"');
            }
            // A folder with no command is an error rather than the window, since the no-argument
            // case returned earlier.
            if (rest.Count == 0)
            {
                result.Error = "Give a command after --folder (status, start, stop, ...); see garsania --help.";
                return result;
            }

            var first = rest[0];
            var word = Bare(first);
            switch (word)
            {
                // Help and version are checked on the stripped word first, so "--help", "-h", "/?"
                // and "--version" work even though dashed words are rejected just below.
                case "help": case "h": case "?": result.Command = ControlCommand.Help; return result;
                case "version": case "v": result.Command = ControlCommand.Version; return result;
            }
            // Any other dashed first word is refused, so "--start" is an unknown option, not the
            // start command.
            if (first.StartsWith("-") || first.StartsWith("/"))
            {
                result.Error = "Unknown option '" + first + "'. Commands do not start with a dash; see garsania --help.";
                return result;
            }

            switch (word)
            {
                case "run": case "start": result.Command = ControlCommand.Start; break;
                case "stop": result.Command = ControlCommand.Stop; break;
                case "restart": result.Command = ControlCommand.Restart; break;
                case "status": result.Command = ControlCommand.Status; break;
                case "update": result.Command = ControlCommand.Update; break;
                case "collect-logs": case "collectlogs": result.Command = ControlCommand.CollectLogs; break;
                case "open": result.Command = ControlCommand.Open; break;
                case "self-update": case "selfupdate": result.Command = ControlCommand.SelfUpdate; break;
                case "disk-check": case "diskcheck": result.Command = ControlCommand.DiskCheck; break;
                case "ports": result.Command = ControlCommand.Ports; break;
                default: result.Error = "Unknown command '" + first + "'."; return result;
            }

            // These four commands run their own parsers, so their unknown options are kept for
            // them rather than rejected.
            var passThrough = result.Command == ControlCommand.Update || result.Command == ControlCommand.CollectLogs
                              || result.Command == ControlCommand.SelfUpdate || result.Command == ControlCommand.DiskCheck;
            for (var i = 1; i < rest.Count; i++)
            {
                var raw = rest[i];
                string name = raw, value = null;
                // Only "--" options are split at "="; "-x=y" keeps its "=" in the name and falls
                // into the default branch.
                var eq = raw.StartsWith("--") ? raw.IndexOf('=') : -1;
                if (eq > 0)
                {
                    name = raw.Substring(0, eq);
                    value = raw.Substring(eq + 1);
                }
                var lowered = name.ToLowerInvariant();
                switch (lowered)
                {
                    case "--folder":
                        if (value == null)
                        {
                            // A following element that starts with "--" is not taken as the
                            // folder, so "status --folder --json" is an error.
                            if (i + 1 < rest.Count && !rest[i + 1].StartsWith("--")) value = rest[++i];
                            else { result.Error = "--folder needs a folder."; return result; }
                        }
                        if (string.IsNullOrWhiteSpace(value)) { result.Error = "--folder needs a folder."; return result; }
                        // A later --folder overrides one given before the command; it is never
                        // added to Rest.
                        result.Folder = value.Trim().Trim('"');
                        break;
                    default:
                        // update, collect-logs, self-update and disk-check take their own options.
                        if (passThrough) result.Rest.Add(raw);
                        else if (lowered == "-h" || lowered == "--help" || lowered == "-?" || lowered == "/?")
                        {
                            // For other commands a help flag anywhere after the command switches
                            // the whole run to the general help.
                            result.Command = ControlCommand.Help;
                            return result;
                        }
                        else if (lowered == "--json" && (result.Command == ControlCommand.Status || result.Command == ControlCommand.Ports)) result.Json = true;
                        else if (lowered == "--fix" && result.Command == ControlCommand.Ports) result.Fix = true;
                        else { result.Error = "Unknown option '" + raw + "' for " + CommandName(result.Command) + "."; return result; }
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// The spelling used in logs and error messages; commands without a case here, such as Help
        /// and Version, give "".
        /// </summary>
        public static string CommandName(ControlCommand c)
        {
            switch (c)
            {
                case ControlCommand.Start: return "start";
                case ControlCommand.Stop: return "stop";
                case ControlCommand.Restart: return "restart";
                case ControlCommand.Status: return "status";
                case ControlCommand.Update: return "update";
                case ControlCommand.CollectLogs: return "collect-logs";
                case ControlCommand.Open: return "open";
                case ControlCommand.SelfUpdate: return "self-update";
                case ControlCommand.DiskCheck: return "disk-check";
                case ControlCommand.Ports: return "ports";
                default: return "";
            }
        }
    }
}
