using System;
using System.Collections.Generic;
using System.Linq;

namespace Garsania.Setup
{
    // ---------------------------------------------------------------------------------------------
    // Everything the update asks the update web application and Docker Hub, from one place.
    //
    // What it serves, and how this client rides it:
    //
    //   /images/<internal-name>        one image: its three channel bounds
    //   /agent/<name>/version          one client app: installer | update | uninstaller
    //   /offline-artifacts             the list of published releases, each tagged with the OS it
    //                                  belongs to.
    //
    // All HTTP goes through IUpdateHttp.
    // ---------------------------------------------------------------------------------------------

    public sealed class UpdateCatalog
    {
        /// <summary>
        /// Fixed origins of the catalog and Docker Hub; every URL below is built from these, so a
        /// path segment appended here must stay unescaped and start with a slash.
        /// </summary>
        public const string ApiBase = "https://api.backoffice.calvebex.com";
        /// <summary>
        /// RepoTags follows a page's next link only when it starts with this origin, so paging
        /// never leaves Docker Hub.
        /// </summary>
        public const string HubOrigin = "https://hub.docker.com/";
        public const string HubBase = "https://hub.docker.com/v2/repositories/calvebex";
        public const string CoreHubRepo = "garsania-core-hub";
        public const string OfflineArtifactsUrl = ApiBase + "/offline-artifacts";
        /// <summary>
        /// The origins asked: GARSANIA_UPDATE_API_URL and GARSANIA_DOCKER_HUB_URL point them elsewhere;
        /// blank or unset keeps the constants above (as UploadOptions.Env).
        /// </summary>
        public static string Api { get { return Env("GARSANIA_UPDATE_API_URL", ApiBase); } }
        public static string Hub { get { return Env("GARSANIA_DOCKER_HUB_URL", HubOrigin) + "/"; } }
        static string Env(string name, string fallback) { var v = Environment.GetEnvironmentVariable(name); return (string.IsNullOrWhiteSpace(v) ? fallback : v.Trim()).TrimEnd('/'); }

        readonly IUpdateHttp _http;
        // Cached for the life of one run: every question the updater asks of the catalog.
        readonly Dictionary<string, UpdateCatalogEntry> _images =
            new Dictionary<string, UpdateCatalogEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by app name; a 404 is cached as null, so a missing entry is asked once per run,
        /// not once per question.
        /// </summary>
        readonly Dictionary<string, UpdateCatalogEntry> _apps =
            new Dictionary<string, UpdateCatalogEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed "repo:tag"; a null value records a tag Docker Hub does not have, and a second
        /// TagInfo call returns it without asking again.
        /// </summary>
        readonly Dictionary<string, HubTag> _tagInfo =
            new Dictionary<string, HubTag>(StringComparer.Ordinal);
        /// <summary>
        /// null until the first CoreHubReleases call; after that the same list object is returned,
        /// so callers must not change it.
        /// </summary>
        List<GsVersion> _releases;

        public UpdateCatalog(IUpdateHttp http) { _http = http; }

        // ---------------- the published OS word ----------------

        // The OS word of the current host: Windows on Windows, Linux on Linux.
        public static string HostOsName { get { return Platform.IsLinux ? "Linux" : "Windows"; } }

        public static bool ValidChannel(string c)
        {
            // Null counts as empty and is refused; case is ignored, so "GA" and "Beta" pass.
            string key = (c ?? "").ToLowerInvariant();
            return key == "ga" || key == "beta" || key == "alpha";
        }

        // ---------------- transport ----------------

        // The parsed body the catalog sent; null on 404.
        object GetJsonValue(string url)
        {
            HttpReply reply = _http.Get(url);
            // A 200 whose body fails to parse, or parses to null, is reported as invalid JSON
            // rather than as a missing entry.
            if (reply.Status == 200)
            {
                object v = null;
                try { v = Json.Parse(reply.Body); }
                catch (FormatException) { /* reported below */ }
                if (v != null) return v;
                throw new UpdateException(UpdateErrors.CatalogUnreachable,
                    "The answer of " + Host(url) + " is not valid JSON.", null, null, null);
            }
            // Only 404 means "not known"; every other failure throws, so callers can treat null as
            // a firm absence.
            if (reply.Status == 404) return null;
            // A 503 that is not MAINTENANCE_MODE, or whose body is not a JSON object, falls
            // through to the generic HTTP error below.
            if (reply.Status == 503)
            {
                // The catalog answers MAINTENANCE_MODE while it is being updated.
                JObj body = null;
                try { body = Json.ParseObject(reply.Body); } catch (FormatException) { }
                if (body != null
                    && string.Equals(body.Str("code"), "MAINTENANCE_MODE", StringComparison.OrdinalIgnoreCase))
                    throw new UpdateMaintenanceException(body.Str("message"));
            }
            // Status 0 is how the transport reports that no answer came back at all; Error then
            // carries the reason, or is empty.
            if (reply.Status == 0)
                throw new UpdateException(UpdateErrors.CatalogUnreachable,
                    "Cannot reach " + Host(url) + (reply.Error.Length > 0 ? ": " + reply.Error : "."), null, null, null);
            throw new UpdateException(UpdateErrors.CatalogUnreachable,
                Host(url) + " answered HTTP " + reply.Status + ".", null, null, null);
        }

        JObj GetJson(string url)
        {
            object v = GetJsonValue(url);
            if (v == null) return null;
            // A JSON array or scalar at an object endpoint is refused; only CoreHubReleases reads
            // a list, through GetJsonValue.
            JObj obj = v as JObj;
            if (obj == null)
                throw new UpdateException(UpdateErrors.CatalogUnreachable,
                    "The answer of " + Host(url) + " is not a JSON object.", null, null, null);
            return obj;
        }

        static string Host(string url)
        {
            // A URL that does not parse is shown whole rather than failing the error message
            // itself.
            try { return new System.Uri(url).Host; }
            catch { return url; }
        }

        static UpdateCatalogEntry EntryOf(JObj j)
        {
            return new UpdateCatalogEntry
            {
                InternalName = j.Str("internalName") ?? "",
                ModuleType = j.Str("moduleType") ?? "",
                GA = (j.Str("latestVersionGA") ?? "").Trim(),
                Beta = (j.Str("latestVersionBeta") ?? "").Trim(),
                Alpha = (j.Str("latestVersionAlpha") ?? "").Trim()
            };
        }

        // ---------------- catalog questions ----------------

        // One image's three channel bounds by its internal name. null when the catalog knows no
        // image with that name.
        public UpdateCatalogEntry ImageInfo(string repo)
        {
            UpdateCatalogEntry hit;
            if (_images.TryGetValue(repo, out hit)) return hit;
            JObj doc = GetJson(Api + "/images/" + Uri.EscapeDataString(repo));
            UpdateCatalogEntry entry = doc == null ? null : EntryOf(doc);
            // Caches null as well, so an unknown image costs one request per run.
            _images[repo] = entry;
            return entry;
        }

        // One client app's version entry: installer, update, uninstaller.
        public UpdateCatalogEntry AppVersion(string name)
        {
            UpdateCatalogEntry hit;
            if (_apps.TryGetValue(name, out hit)) return hit;
            JObj doc = GetJson(Api + "/agent/" + Uri.EscapeDataString(name) + "/version");
            UpdateCatalogEntry entry = doc == null ? null : EntryOf(doc);
            _apps[name] = entry;
            return entry;
        }

        // Core Hub's version at a channel: from the Core Hub application's own version entry, then
        // from the Core Hub image entry; when neither names one, the newer of the leading versions
        // of the application's GA and channel values.
        public GsVersion CoreHubBound(string channel)
        {
            UpdateCatalogEntry app = AppVersion("core-hub");
            GsVersion v = null;
            // The third argument is passed as true here and false for --version and release rows.
            if (app != null) GsVersion.TryParse(app.For(channel), out v, true);
            // Each fallback runs only when the step before gave no version, including when the
            // entry exists but its field does not parse.
            if (v == null)
            {
                UpdateCatalogEntry image = ImageInfo(CoreHubRepo);
                if (image != null) GsVersion.TryParse(image.For(channel), out v, true);
            }
            if (v == null)
            {
                // Last resort from the app entry alone: with GA 2.3 and channel 2.2, GA wins; with
                // no GA, the channel value is used even if older.
                GsVersion ga = app != null ? GsVersion.Leading(app.GA) : null;
                GsVersion ch = app != null ? GsVersion.Leading(app.For(channel)) : null;
                // A tie, or a missing GA, picks the channel value.
                v = ga != null && (ch == null || ga > ch) ? ga : ch;
            }
            // Reached only when both entries are missing or name nothing usable, which is an error
            // rather than an empty result.
            if (v == null)
                throw new UpdateException(UpdateErrors.CatalogUnreachable,
                    "The catalog names no " + channel.ToUpperInvariant() + " version of Core Hub.", null, null, null);
            return v;
        }

        // Core Hub's published releases for this host, from the offline-artifacts list.
        public List<GsVersion> CoreHubReleases()
        {
            // Only a successful fetch is cached; a throw leaves _releases null so the next call
            // tries again.
            if (_releases != null) return _releases;
            var doc = GetJsonValue(Api + OfflineArtifactsUrl.Substring(ApiBase.Length));
            var rows = doc as List<object>;
            // A 404 is also refused here: without the list there is nothing to offer.
            if (rows == null)
                throw new UpdateException(UpdateErrors.CatalogUnreachable,
                    "api.backoffice.calvebex.com sent no list of released versions (offline-artifacts).", null, null, null);
            _releases = ParseReleases(rows, HostOsName);
            return _releases;
        }

        // Pure parsing of the published list, newest first: Platform|Update rows of this host's
        // OS word, the four-part version only, deduplicated.
        public static List<GsVersion> ParseReleases(IEnumerable<object> rows, string osName)
        {
            var set = new HashSet<GsVersion>();
            // Rows that are not JSON objects are skipped silently, as are rows of another
            // component or OS.
            foreach (JObj row in rows.OfType<JObj>())
            {
                string component = row.Str("componentType") ?? "";
                if (!string.Equals(component, "Platform", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(component, "Update", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A missing osName never matches, so such rows are dropped.
                if (!string.Equals(row.Str("osName") ?? "", osName, StringComparison.OrdinalIgnoreCase))
                    continue;
                GsVersion v;
                // false here makes the parse strict, so a malformed version on one row drops that
                // row alone.
                if (GsVersion.TryParse(row.Str("version") ?? "", out v, false)) set.Add(v);
            }
            return set.OrderByDescending(x => x).ToList();
        }

        // ---------------- image record and tags ----------------

        // One image tag's record by repository and exact tag: size (full_size in bytes, -1
        // unknown) and the version the tag's name denotes. Cached per repository and tag, for
        // this run.
        public HubTag TagInfo(string repo, string tag)
        {
            // Tags cannot contain ':', so the repo:tag key cannot collide across repositories.
            string key = repo + ":" + tag;
            HubTag hit;
            if (_tagInfo.TryGetValue(key, out hit)) return hit;
            JObj j = GetJson(Hub + HubBase.Substring(HubOrigin.Length) + "/" + Uri.EscapeDataString(repo) + "/tags/" + Uri.EscapeDataString(tag));
            HubTag t = null;
            if (j != null)
            {
                t = new HubTag
                {
                    Name = j.Str("name") ?? tag,
                    FullSize = j.Long("full_size") ?? -1
                };
                GsVersion v; string variant;
                // A tag whose name does not parse as a version keeps Version and Variant unset,
                // but is still returned and cached.
                if (UpdateTags.TryParseTag(t.Name, out v, out variant)) { t.Version = v; t.Variant = variant; }
            }
            _tagInfo[key] = t;
            return t;
        }

        // One repository's tags: Docker Hub page by page (100 per page), capped at maxPages;
        // name= narrows the list. A paging problem after the first page sets TagListTruncated
        // and returns what was read; nothing cached.
        public List<HubTag> RepoTags(string repo, string nameFilter, int maxPages)
        {
            // Reset on every call, so the flag describes only the latest listing.
            TagListTruncated = false;
            // The page count is clamped to 1..MaxTagPages: 0 or a negative still reads one page,
            // and 50 reads 10, so at most 1000 tags.
            maxPages = Math.Max(1, Math.Min(maxPages, MaxTagPages));
            var tags = new List<HubTag>();
            string url = Hub + HubBase.Substring(HubOrigin.Length) + "/" + Uri.EscapeDataString(repo)
                + "/tags?page_size=100" + (string.IsNullOrEmpty(nameFilter)
                    ? "" : "&name=" + Uri.EscapeDataString(nameFilter));
            for (int page = 0; page < maxPages && url.Length > 0; page++)
            {
                HttpReply reply = _http.Get(url);
                if (reply.Status != 200)
                {
                    // A failure on a later page keeps what was read and only raises the flag; only
                    // a first-page failure throws.
                    if (page > 0) { TagListTruncated = true; return tags; }
                    if (reply.Status == 404)
                        throw new UpdateException(UpdateErrors.CatalogUnreachable,
                            "Docker Hub has no repository calvebex/" + repo + ".", null, null, null);
                    if (reply.Status == 0)
                        throw new UpdateException(UpdateErrors.CatalogUnreachable,
                            "Cannot reach hub.docker.com"
                            + (reply.Error.Length > 0 ? ": " + reply.Error : "."), null, null, null);
                    throw new UpdateException(UpdateErrors.CatalogUnreachable,
                        "hub.docker.com answered HTTP " + reply.Status + ".", null, null, null);
                }
                HubPage body;
                try { body = UpdateTags.ParsePage(reply.Body); }
                catch (UpdateException) { if (page > 0) { TagListTruncated = true; return tags; } throw; }
                tags.AddRange(body.Tags);
                // An empty or foreign next link ends paging, the same as the last page.
                url = body.Next.StartsWith(Hub, StringComparison.OrdinalIgnoreCase) ? body.Next : "";
            }
            // Stopping at the cap while a next page exists also counts as truncated.
            if (url.Length > 0) TagListTruncated = true;
            return tags;
        }

        public const int MaxTagPages = 10;
        public bool TagListTruncated;
    }
}
