/*
 * Folds the parsed events of a pull into a PullSnapshot for display. Apply records image
 * completion and one entry per layer keyed by parent and id, moving a layer only forward through
 * its phases. Snapshot sums the byte counters of layers with a known total and, within each
 * activity, describes the most recently updated layer. Snapshot changes no state, so it can be
 * called between any Apply calls; both share the layer and image dictionaries and the sequence
 * counter.
 */
using System;
using System.Collections.Generic;

namespace Garsania.Setup
{
    public enum PullPhase { Preparing, Downloading, Verifying, Extracting, Finishing, Done }

    public sealed class PullSnapshot
    {
        public PullPhase Phase;
        public bool Determinate;
        public double Fraction;                 // 0..1, only meaningful if Determinate
        public string Headline = "";
        public string Detail = "";
        /// <summary>
        /// Sum over layers with a known total of their counters, each capped at its total; layers
        /// past download count in full.
        /// </summary>
        public long DoneBytes;
        public long KnownBytes;                 // bytes we know will be downloaded
        public bool MoreToDiscover;             // layers seen but total not yet known
        public int ImagesDone, ImagesTotal;
        public int LayersDone, LayersSeen;
    }

    /// <summary>
    /// Turns the flood of per-layer events into one steady number: the bytes of all
    /// layers whose size is known, with "so far" shown while some layer has no size yet.
    /// </summary>
    public sealed class PullAggregator
    {
        /// <summary>
        /// Events can arrive out of order, and a late "Downloading" must not drag a layer
        /// that has already moved on back to an earlier stage.
        /// </summary>
        private enum LayerPhase { Queued, Waiting, Downloading, Verifying, DownloadDone, Extracting, Done }

        /// <summary>
        /// Seq comes from the shared _seq counter, so a higher value means a more recent event for
        /// that layer.
        /// </summary>
        private sealed class Layer
        {
            public string Key, Id, Parent;
            public LayerPhase Phase = LayerPhase.Queued;
            public long Cur, Total;        // download / verify byte counters
            public long ExtCur, ExtTotal;  // extraction counters, separate on purpose
            public long Seq;               // last event seen, to pick the freshest for display
        }

        /// <summary>
        /// Keyed by "parent|id", so the same layer id under two images, such as "web|a1b2c3d4e5f6"
        /// and "db|a1b2c3d4e5f6", gives two entries and its bytes count twice.
        /// </summary>
        private readonly Dictionary<string, Layer> _layers = new Dictionary<string, Layer>();
        /// <summary>
        /// Image id to done flag; once true it is never set back to false.
        /// </summary>
        private readonly Dictionary<string, bool> _images = new Dictionary<string, bool>();
        private long _seq;

        public void Apply(ComposeEvent e)
        {
            if (e == null) return;

            if (e.Kind == ResKind.Image)
            {
                bool done = e.Text == "Pulled" || e.State == "Done";
                bool prev;
                // Writes only while the image is unseen or not yet done, so "Pulled" followed by a
                // late "Pulling" stays done.
                if (!_images.TryGetValue(e.Id, out prev) || !prev) _images[e.Id] = done;
                return;
            }
            // Containers, networks, volumes and Other events do not affect a pull.
            if (e.Kind != ResKind.Layer) return;

            string key = (e.Parent ?? "") + "|" + e.Id;
            Layer l;
            if (!_layers.TryGetValue(key, out l))
            {
                l = new Layer { Key = key, Id = e.Id, Parent = e.Parent };
                _layers[key] = l;
            }
            // Seq is bumped before the Done check, but Done layers are never chosen for display,
            // so this does not surface them.
            l.Seq = ++_seq;

            // Done is final: a late event of any text leaves the layer as it is.
            if (l.Phase == LayerPhase.Done) return;

            switch (e.Text)
            {
                case "Pulling fs layer":
                case "Preparing":
                    // Only before download starts; Waiting followed by Preparing goes back to
                    // Queued, and both show as waiting in Snapshot.
                    if (l.Phase < LayerPhase.Downloading) l.Phase = LayerPhase.Queued;
                    break;
                case "Waiting":
                    if (l.Phase < LayerPhase.Downloading) l.Phase = LayerPhase.Waiting;
                    break;
                case "Downloading":
                    // Once verifying or later the phase holds, but counters are still taken from
                    // the event.
                    if (l.Phase <= LayerPhase.Downloading) l.Phase = LayerPhase.Downloading;
                    // Cur is capped at Total so one layer never adds more than its own size.
                    if (e.Total > 0) { l.Total = e.Total; l.Cur = Math.Min(e.Current, e.Total); }
                    break;
                case "Verifying Checksum":
                    if (l.Phase <= LayerPhase.Verifying) l.Phase = LayerPhase.Verifying;
                    if (e.Total > 0) { l.Total = e.Total; l.Cur = Math.Min(e.Current, e.Total); }
                    break;
                case "Download complete":
                    if (l.Phase < LayerPhase.DownloadDone) l.Phase = LayerPhase.DownloadDone;
                    if (e.Total > 0) l.Total = e.Total;
                    // Without any reported total, the layer keeps Total 0 and still counts as
                    // awaiting its size in Snapshot.
                    if (l.Total > 0) l.Cur = l.Total;
                    break;
                case "Extracting":
                    // Set without a phase check, since only Done is ahead of it and Done already
                    // returned.
                    l.Phase = LayerPhase.Extracting;
                    if (l.Total > 0) l.Cur = l.Total;
                    // Extraction counters go to their own fields so they never overwrite the
                    // download bytes.
                    if (e.Total > 0) { l.ExtTotal = e.Total; l.ExtCur = Math.Min(e.Current, e.Total); }
                    break;
                case "Pull complete":
                case "Already exists":
                    // A layer that ends with no known total adds nothing to KnownBytes and is not
                    // counted as awaiting its size.
                    l.Phase = LayerPhase.Done;
                    if (l.Total > 0) l.Cur = l.Total;
                    break;
            }
        }

        /// <summary>
        /// Priority of the result is downloading, then extracting, then waiting, then finishing;
        /// one downloading layer outranks any number extracting.
        /// </summary>
        public PullSnapshot Snapshot()
        {
            var s = new PullSnapshot();
            s.ImagesTotal = _images.Count;
            s.ImagesDone = 0;
            foreach (bool d in _images.Values) if (d) s.ImagesDone++;

            s.LayersSeen = _layers.Count;

            Layer downloading = null, extracting = null, waiting = null;
            int downloadingCount = 0, extractingCount = 0;
            int awaitingSize = 0;

            foreach (Layer l in _layers.Values)
            {
                if (l.Phase == LayerPhase.Done) s.LayersDone++;

                // Only layers with a known total enter the byte sums; an unfinished layer without
                // one raises awaitingSize instead.
                if (l.Total > 0)
                {
                    s.KnownBytes += l.Total;
                    s.DoneBytes += Math.Min(l.Cur, l.Total);
                }
                else if (l.Phase != LayerPhase.Done)
                {
                    awaitingSize++;   // size not reported yet
                }

                // Verifying layers count as downloading and can be the one shown.
                if (l.Phase == LayerPhase.Downloading || l.Phase == LayerPhase.Verifying)
                {
                    downloadingCount++;
                    if (downloading == null || l.Seq > downloading.Seq) downloading = l;
                }
                // DownloadDone layers count toward extractingCount, but only Extracting layers can
                // be shown.
                if (l.Phase == LayerPhase.Extracting || l.Phase == LayerPhase.DownloadDone)
                {
                    extractingCount++;
                    if (l.Phase == LayerPhase.Extracting && (extracting == null || l.Seq > extracting.Seq))
                        extracting = l;
                }
                if (l.Phase == LayerPhase.Queued || l.Phase == LayerPhase.Waiting)
                {
                    if (waiting == null || l.Seq > waiting.Seq) waiting = l;
                }
            }

            // A layer whose size has not arrived yet counts neither as done nor as known.
            s.MoreToDiscover = awaitingSize > 0;
            s.Determinate = s.KnownBytes > 0;
            // Capped at 1; e.g. 150 MB done of 600 MB known gives 0.25.
            s.Fraction = s.KnownBytes > 0 ? Math.Min(1.0, s.DoneBytes / (double)s.KnownBytes) : 0;

            // With no layers yet the result is never determinate, even if images have been seen.
            if (_layers.Count == 0)
            {
                s.Phase = PullPhase.Preparing;
                s.Determinate = false;
                s.Headline = _images.Count > 0
                    ? "Contacting the image registry"
                    : "Preparing the download";
                s.Detail = _images.Count > 0 ? ImageLine(s) : "";
                return s;
            }

            if (downloadingCount > 0)
            {
                s.Phase = PullPhase.Downloading;
                s.Headline = ByteFormat.Size(s.DoneBytes) + " of " + ByteFormat.Size(s.KnownBytes)
                             + (s.MoreToDiscover ? " so far" : "");
                // A layer that reached Downloading without a counter has Total 0 and shows
                // "starting".
                string of = downloading.Total > 0
                    ? ByteFormat.Size(downloading.Cur) + " of " + ByteFormat.Size(downloading.Total)
                    : "starting";
                // E.g. parent "web", id "a1b2c3d4e5f6", three downloading: "web · layer a1b2c3d4 ·
                // 12.0 MB of 50.0 MB (+2 more)".
                s.Detail = Where(downloading) + "layer " + Short(downloading.Id) + " · " + of
                           + (downloadingCount > 1 ? " (+" + (downloadingCount - 1) + " more)" : "");
            }
            else if (extractingCount > 0)
            {
                s.Phase = PullPhase.Extracting;
                s.Determinate = false;
                s.Headline = "Extracting (this can take several minutes)";
                if (extracting != null)
                {
                    // Whole percent capped at 100, e.g. 30 MB of 120 MB extracted gives " · 25%".
                    string ep = extracting.ExtTotal > 0
                        ? " · " + (int)Math.Min(100, extracting.ExtCur * 100 / extracting.ExtTotal) + "%"
                        : "";
                    s.Detail = Where(extracting) + "extracting layer " + Short(extracting.Id) + ep;
                }
                else s.Detail = "Download complete, starting to extract";
            }
            else if (waiting != null)
            {
                s.Phase = PullPhase.Downloading;
                s.Headline = s.KnownBytes > 0
                    ? ByteFormat.Size(s.DoneBytes) + " of " + ByteFormat.Size(s.KnownBytes)
                      + (s.MoreToDiscover ? " so far" : "")
                    : "Preparing the download";
                s.Detail = "Waiting for the next layer";
                if (s.KnownBytes == 0) s.Determinate = false; // never "0 MB of 0 MB"
            }
            else
            {
                // Reached only when every layer is Done, so the bar is forced full even if no
                // sizes were ever known.
                s.Phase = PullPhase.Finishing;
                s.Determinate = true;
                s.Fraction = 1;
                s.Headline = "All images downloaded";
                s.Detail = ImageLine(s);
            }
            return s;
        }

        private static string Where(Layer l)
        {
            return string.IsNullOrEmpty(l.Parent) ? "" : l.Parent + " · ";
        }

        private static string Short(string id)
        {
            // Ids longer than 8 characters show only their first 8.
            return id.Length > 8 ? id.Substring(0, 8) : id;
        }

        private static string ImageLine(PullSnapshot s)
        {
            // Empty when no image events have been seen.
            return s.ImagesTotal > 0
                ? s.ImagesDone + " of " + s.ImagesTotal + " images ready"
                : "";
        }
    }
}
