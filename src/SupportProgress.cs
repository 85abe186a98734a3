using System;

namespace Garsania.Setup
{
    /// <summary>The work a log-collection run goes through, in order. One list so the collector, the
    /// uploader and every view agree on the numbering (it is printed on the console).</summary>
    public static class SupportSteps
    {
        // Weights are the expected time share per step on a typical installation, not byte shares.
        public static readonly string[] Titles = { "Looking for files", "Collecting system information",
            "Collecting Docker information", "Adding log files", "Adding configuration files",
            "Finishing the bundle", "Uploading to CALVEBEX support" };
        /// <summary>
        /// One weight per title in the same order; they add up to 100, so without the upload step
        /// the other six are scaled over 85.
        /// </summary>
        public static readonly double[] Weights = { 4, 4, 22, 45, 5, 5, 15 };

        public static StepList NewList() { return new StepList(Titles); }

        /// <summary>Overall position 0..1 while the step at <paramref name="step"/> is <paramref name="fraction"/> done.
        /// The upload step is only counted when <paramref name="withUpload"/> is on.</summary>
        public static double Overall(SupportStep step, double fraction, bool withUpload)
        {
            if (fraction < 0) fraction = 0;
            if (fraction > 1) fraction = 1;
            // Leaves out the upload weight when there is no upload, so a local-only run still
            // reaches 100%.
            var n = withUpload ? Weights.Length : Weights.Length - 1;
            double total = 0, before = 0;
            for (var i = 0; i < n; i++)
            {
                total += Weights[i];
                if (i < (int)step) before += Weights[i];
            }
            // A step outside the counted range, such as Upload when withUpload is false, counts as
            // finished.
            if ((int)step >= n) return 1;
            // Example: Adding log files at half done with upload is (4+4+22 + 45×0.5)/100 = 0.525,
            // shown as 53%.
            return Math.Min(1, (before + Weights[(int)step] * fraction) / total);
        }
    }

    /// <summary>Progress of one step, in bytes when the total is known (Docker logs, bundle write, upload).</summary>
    public sealed class SupportProgress
    {
        public SupportStep Step;
        public string Item = "";                  // the file, container, URL about to be handled
        public bool Determinate;
        public double Fraction;                   // within the step, 0..1
        public double Overall;                    // whole run, 0..1 (see SupportSteps.Overall)
        public string Headline = "";              // "<done> of <total>" or a short label
        public long DoneBytes;                    // within the step
        public long TotalBytes;
        public int DoneFiles;
        public int TotalFiles;

        /// <summary>Progress of a byte counting step; Overall counts every step before it as done.</summary>
        public static SupportProgress Bytes(SupportStep step, long done, long total, int doneFiles, int totalFiles, string item, bool withUpload)
        {
            var p = new SupportProgress { Step = step, DoneBytes = Math.Max(0, done), TotalBytes = Math.Max(0, total),
                DoneFiles = doneFiles, TotalFiles = totalFiles, Item = item ?? "" };
            // Steps with neither a byte total nor a file total stay indeterminate, and the console
            // sink does not print them.
            p.Determinate = total > 0 || totalFiles > 0;
            // Bytes take precedence over files; the fraction is capped at 1 when more bytes are
            // done than the estimated total.
            p.Fraction = total > 0 ? Math.Min(1, (double)p.DoneBytes / total)
                : (totalFiles > 0 ? Math.Min(1, (double)doneFiles / totalFiles) : 0);
            p.Overall = SupportSteps.Overall(step, p.Fraction, withUpload);
            // The step names itself by the bytes it moves ("4.2 MiB of 120 MiB"), else by files, else "Working".
            p.Headline = total > 0 ? (ByteFormat.Size(Math.Min(p.DoneBytes, total)) + " of " + ByteFormat.Size(total))
                : (totalFiles > 0 ? (doneFiles + " of " + totalFiles) : "Working");
            return p;
        }

        /// <summary>
        /// Rounded, not truncated, so 0.525 shows as 53 and a finished run shows 100.
        /// </summary>
        public int Percent { get { return (int)Math.Round(Overall * 100); } }
    }

    /// <summary>A view that drops progress, for callers that only want the outcome.</summary>
    public sealed class NullSupportSink : ISupportSink
    {
        public static readonly NullSupportSink Instance = new NullSupportSink();
        public void StepChanged(SupportStep step, StepState state, string note) { }
        public void Progress(SupportProgress p) { }
        public void Message(string line) { }
    }
}
