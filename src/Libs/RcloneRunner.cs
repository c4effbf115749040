/*
 * Finds the rclone executable and runs it, turning its output into progress reports and a result.
 * RunAsync starts the process with both streams redirected and feeds every line to one handler.
 * That handler keeps a short tail, collects dry-run planned transfers, and reports check counts or
 * transfer percentages. RunAsync then waits for exit and returns success, cancellation or failure
 * along with the tail and the planned list. Locate supplies the executable path that RunAsync
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Quavilia.Libs
{
    /// <summary>
    /// Runs rclone as an external process with --stats so we can mirror its progress.
    /// </summary>
    internal static class RcloneRunner
    {
        /// <summary>
        /// Matches the stats summary, capturing the done and total sizes and a whole percentage, as
        /// in "Transferred: 1.2 GiB / 4.336 GiB, 27%".
        /// </summary>
        private static readonly Regex StatsLine = new Regex(
            @"Transferred:\s+(?<done>[\d.]+\s*\w+)\s*/\s*(?<total>[\d.]+\s*\w+),\s*(?<pct>\d+)%",
            RegexOptions.Compiled);

        // --dry-run prints these for every out-of-date file.
        private static readonly Regex DryRunLine = new Regex(
            @"NOTICE:\s+(?<path>.+?):\s+Skipped copy as --dry-run is set\s+\(size (?<size>[\d.]+)\s*(?<unit>[KMGTPE]i?B?|B)?\)",
            RegexOptions.Compiled);

        /// <summary>
        /// Captures integer check counts; these are reported under a fixed stage name rather than
        /// the stage argument.
        /// </summary>
        private static readonly Regex ChecksLine = new Regex(
            @"Checks:\s+(?<done>\d+)\s*/\s*(?<total>\d+)",
            RegexOptions.Compiled);

        /// <summary>Turns rclone's "4.336 Gi" size string into bytes.</summary>
        private static long ParseRcloneSize(string value, string unit)
        {
            // Parses with the invariant culture so a dot is always the decimal separator;
            // unparsable text yields 0.
            if (!double.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var n)) return 0;
            double k = 1024;
            // The unit is cut down to its letter, so "Gi", "GiB" and "G" all scale by 1024 cubed:
            // "4.336" with "Gi" gives 4,655,744,548 bytes after truncation. An empty or any other
            // unit, including "B" (which trims to nothing), returns the number as bytes.
            switch ((unit ?? "").TrimEnd('B', 'i').ToUpperInvariant())
            {
                case "K": return (long)(n * k);
                case "M": return (long)(n * k * k);
                case "G": return (long)(n * k * k * k);
                case "T": return (long)(n * k * k * k * k);
                case "P": return (long)(n * k * k * k * k * k);
                default:  return (long)n;
            }
        }

        public static string Locate()
        {
            try
            {
                // PATH entries are searched first and in order; the first rclone.exe found wins,
                // and any exception quietly ends this search.
                foreach (var root in (Environment.GetEnvironmentVariable("PATH") ?? "")
                         .Split(Path.PathSeparator))
                {
                    if (!string.IsNullOrWhiteSpace(root))
                    {
                        var candidate = Path.Combine(root.Trim(), "rclone.exe");
                        if (File.Exists(candidate)) return candidate;
                    }
                }
            }
            catch { }

            try
            {
                var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var root = Path.Combine(local, "Microsoft", "WinGet", "Packages");
                if (Directory.Exists(root))
                {
                    // Falls back to a recursive search of the WinGet packages folder and returns
                    // the first match; null means neither place had it.
                    foreach (var exe in Directory.EnumerateFiles(root, "rclone.exe", SearchOption.AllDirectories))
                        return exe;
                }
            }
            catch { }
            return null;
        }

        public static async Task<RcloneResult> RunAsync(string exe, List<string> args,
            IProgress<ClientPublisher.Progress> progress, string stage, CancellationToken ct,
            string configPath = null)
        {
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                return new RcloneResult { Ok = false, ExitCode = -1, Message = "rclone was not found." };

            // The list is copied before --config and the quoted path are put in front, so the
            // caller's list is not changed.
            if (!string.IsNullOrWhiteSpace(configPath))
            {
                args = new List<string>(args);
                args.Insert(0, "\"" + configPath + "\"");
                args.Insert(0, "--config");
            }

            // Arguments are joined with single spaces, so callers must quote any argument that
            // contains spaces.
            var psi = new ProcessStartInfo(exe, string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            var tail = new Queue<string>();
            var planned = new List<PlannedTransfer>();

            void OnLine(string line)
            {
                if (string.IsNullOrWhiteSpace(line)) return;
                // Output and error lines arrive on separate threads, hence the locks; only the
                // last 25 non-blank lines are kept for the result.
                lock (tail) { tail.Enqueue(line); while (tail.Count > 25) tail.Dequeue(); }

                // --dry-run names every out-of-date file. Collect them.
                var dry = DryRunLine.Match(line);
                // The matchers run in the order dry-run, checks, stats, and the first match ends
                // handling of the line.
                if (dry.Success)
                {
                    var size = ParseRcloneSize(dry.Groups["size"].Value, dry.Groups["unit"].Value);
                    lock (planned)
                    {
                        planned.Add(new PlannedTransfer
                        {
                            Path = dry.Groups["path"].Value.Trim(),
                            Size = size
                        });
                        // Progress is reported on every 25th planned change rather than on each
                        // one.
                        if (planned.Count % 25 == 0)
                            progress?.Report(new ClientPublisher.Progress
                            {
                                Stage  = stage,
                                Detail = string.Format("{0:N0} change(s) found", planned.Count)
                            });
                    }
                    return;
                }

                var chk = ChecksLine.Match(line);
                if (chk.Success
                    && int.TryParse(chk.Groups["done"].Value, out int checksDone)
                    && int.TryParse(chk.Groups["total"].Value, out int checksTotal)
                    && checksTotal > 0)
                {
                    progress?.Report(new ClientPublisher.Progress
                    {
                        Stage  = "Comparing with R2",
                        Done   = checksDone,
                        Total  = checksTotal,
                        Detail = string.Format("{0:N0} / {1:N0} file(s) checked", checksDone, checksTotal)
                    });
                    return;
                }

                var m = StatsLine.Match(line);
                if (!m.Success) return;
                // The percentage is reported as Done out of a Total of 100.
                if (!int.TryParse(m.Groups["pct"].Value, out int pct)) return;
                progress?.Report(new ClientPublisher.Progress
                {
                    Stage  = stage,
                    Done   = pct,
                    Total  = 100,
                    Detail = m.Groups["done"].Value.Trim() + " / " + m.Groups["total"].Value.Trim()
                });
            }

            var tcs = new TaskCompletionSource<int>();

            using (var proc = new Process { StartInfo = psi, EnableRaisingEvents = true })
            {
                proc.OutputDataReceived += (_, e) => OnLine(e.Data);
                proc.ErrorDataReceived  += (_, e) => OnLine(e.Data);
                // The exit code comes from Exited, which the process raises because
                // EnableRaisingEvents is set.
                proc.Exited += (_, __) => tcs.TrySetResult(proc.ExitCode);

                try
                {
                    proc.Start();
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    // A start failure returns exit code -1 before anything is awaited.
                    return new RcloneResult { Ok = false, ExitCode = -1, Message = "Could not start rclone: " + ex.Message };
                }

                // Cancellation kills the process, which then exits and completes the wait. If ct
                // is already cancelled, the kill runs at once, and disposing the registration
                // prevents any later kill.
                using (ct.Register(() => { try { if (!proc.HasExited) proc.Kill(); } catch { } }))
                {
                    int code = await tcs.Task.ConfigureAwait(false);
                    // Exited can fire before the last output lines are read. The untimed wait
                    // returns once both streams reach their end, so Planned and the tail are whole.
                    proc.WaitForExit();
                    var text = string.Join(Environment.NewLine, tail);

                    // Cancellation is checked before the exit code, so a cancelled run reports
                    // Cancelled even if rclone exited with 0.
                    if (ct.IsCancellationRequested)
                        return new RcloneResult { Ok = false, ExitCode = code, Message = "Cancelled.", Tail = text, Planned = planned };

                    // A non-zero exit is logged with the tail and returned with whatever changes
                    // were planned so far.
                    if (code != 0)
                    {
                        Logger.Error($"rclone exited {code}: {text}", null);
                        return new RcloneResult
                        {
                            Ok = false,
                            ExitCode = code,
                            Tail = text,
                            Planned = planned,
                            Message = "rclone failed (exit " + code + "). Nothing has been published."
                        };
                    }

                    return new RcloneResult { Ok = true, ExitCode = 0, Tail = text, Planned = planned };
                }
            }
        }
    }
}
