/*
 * Keeps the game's Mods folder in line with content published on a hub. Pull reads a signed
 * pointer naming a revision and its file sets, downloads only the set manifests whose hash
 * changed, and plans which files differ from disk and from a per-machine journal. It then
 * downloads those blobs on parallel lanes into a sha256-keyed cache and copies them into place, or
 * to a .next file when the target is locked. A post-check repairs what still differs, drops rows
 * no longer wanted, and saves the journal, which moves to the new revision only when nothing
 * failed or was deferred. Inspect and Verify reuse the same pointer, manifest and plan steps
 * without installing anything. Linux ban prefixes live in static fields: parsing a pointer
 * replaces the signed list, and every manifest scan filters entries through it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

/// Client side of server-hosted content (CDN). Reads latest.json,
/// fetches set manifests, downloads changed files, merges a per-machine journal.
/// Selective download, not all-or-nothing.
internal static class BTO_ContentClient
{
    // 1 MiB: cut per-read HTTP overhead on multi-GB blob pulls.
    private const int BufferSize = 1048576;

    // LRU cap for the verified blob cache after a complete pull (default 2 GiB).
    private const long CacheKeepBytes = 2147483648; // 2 GiB

    // Blob downloads in flight.
    private const int BlobWorkers = 8;

    // Pack root used when the revision names no owned roots.
    private const string PackMarkerRel = "Mods/zz_Overhaul";

    /// <summary>
    /// Signed ban prefixes from the most recently parsed pointer, each normalised to end in '/';
    /// null means none. The whole list is swapped, never edited in place, so readers copy the
    /// reference into a local and loop over that snapshot.
    /// </summary>
    private static volatile System.Collections.Generic.List<string> RunLinuxBans;

    /// <summary>
    /// Ban prefixes from the local launcher config, cached by CfgLinuxBans; null when the config
    /// lists none or could not be loaded.
    /// </summary>
    private static string[] _cfgBans;
    /// <summary>
    /// Set before the config is read, so a load that throws is not retried and _cfgBans simply
    /// stays null for the rest of the process.
    /// </summary>
    private static bool _cfgBansLoaded;

    /// <summary>
    /// Number of recheck-and-download passes Pull runs after the main download; the last pass is
    /// followed by one more plan that only counts what is still wrong.
    /// </summary>
    private const int PostCheckRepairs = 2;
    // latest.json selects revision + set names + set checksums.
    public static string PointerPath()
    {
        // The compare is ordinal, so only the exact lowercase value "stable" selects the stable
        // pointer; "Stable" or any other value reads the default path.
        return string.Equals(Channel, "stable", StringComparison.Ordinal) ? "/content/stable/latest.json" : "/content/latest.json";
    }

    // ------------------------------------------------------------------
    // Local state
    // ------------------------------------------------------------------

    private static string CasCacheDir() { return Path.Combine(BTO_LauncherPaths.CacheDir(), "cas"); }
    /// <summary>
    /// The journal lives in the launcher's data folder rather than in the game folder, which is why
    /// it records GameDir and LoadJournal discards it for a different install.
    /// </summary>
    private static string JournalPath() { return Path.Combine(BTO_LauncherPaths.DataDir(), "installed.json"); }

    // True for sets the launcher owns. The harmony dir is deliberately NOT one.
    internal static bool IsSafePackRel(string rel)
    {
        // Plain string checks on a manifest path, applied before any disk access;
        // TryResolvePackFile adds a check on the fully resolved path.
        if (string.IsNullOrEmpty(rel)) return false;
        // Backslashes are turned into slashes first, so every later test sees one separator style;
        // surrounding whitespace is trimmed.
        string p = rel.Replace('\\', '/').Trim();
        // Genuine traversal only. A real mod folder name can contain dots
        // (CustomUI-BetterYield_4.3.0_v1) and must not be rejected.
        if (p.IndexOf("..", StringComparison.Ordinal) >= 0) return false;
        // Rejects drive-qualified paths such as "C:/x" or "d:Mods/x"; only an ASCII letter
        // followed by a colon counts.
        if (p.Length >= 2 && p[1] == ':' && ((p[0] >= 'A' && p[0] <= 'Z') || (p[0] >= 'a' && p[0] <= 'z'))) return false;
        // Rooted paths are refused; after the replace at the top, only the '/' test can still
        // match.
        if (p.StartsWith("/", StringComparison.Ordinal) || p.StartsWith("\\", StringComparison.Ordinal)) return false;
        // Pack files live under Mods/ only.
        if (!p.StartsWith("Mods/", StringComparison.OrdinalIgnoreCase)) return false;
        // 0_TFP_Harmony is the launcher's own hook folder; the pack never writes into it.
        if (p.IndexOf("0_TFP_Harmony", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        // Example: "Mods/zz_Overhaul/Config/items.xml" passes every test. "Mods/a/../../b" fails
        // on "..", and "Mods/0_TFP_Harmony/x.dll" fails on the hook-folder test.
        return true;
    }

    /// <summary>
    /// Turns a manifest path into an absolute path under the game folder. It returns false and a
    /// null dest for an empty game dir, a path IsSafePackRel refuses, a path that does not resolve
    /// under &lt;game&gt;/Mods/, or any exception (for example, invalid path characters).
    /// </summary>
    internal static bool TryResolvePackFile(string gameDir, string rel, out string dest)
    {
        dest = null;
        if (string.IsNullOrEmpty(gameDir) || !IsSafePackRel(rel)) return false;
        try
        {
            // The game root is resolved and stripped of trailing separators, so the prefix built
            // below has exactly one separator before "Mods".
            string b = Path.GetFullPath(gameDir).TrimEnd('\\', '/');
            dest = Path.GetFullPath(LauncherPlatform.CombineGameRel(gameDir, rel));
            // The prefix ends with a separator, so a sibling such as "<game>/ModsOld/x" does not
            // pass as being inside Mods.
            string pre = b + Path.DirectorySeparatorChar + "Mods" + Path.DirectorySeparatorChar;
            // Comparison follows the platform's file-system case rules
            // (LauncherPlatform.FsCompare), the same rule used to match journal game dirs.
            if (!dest.StartsWith(pre, LauncherPlatform.FsCompare))
            {
                dest = null;
                return false;
            }
            return true;
        }
        catch { dest = null; return false; }
    }

    // ------------------------------------------------------------------
    // HTTP (System.Net.WebRequest)
    // ------------------------------------------------------------------

    private static HttpWebRequest NewRequest(string url, int timeoutMs)
    {
        // Host handshake floor is TLS 1.2.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        // Every HTTP call in this class is built here, so the TLS flag, user agent and
        // decompression apply to manifests and blobs alike.
        HttpWebRequest req = (HttpWebRequest)System.Net.WebRequest.Create(url);
        req.UserAgent = "Outbreak-Launcher";
        // The same value bounds both the wait for a response and each later read, so a stalled
        // body read fails after timeoutMs instead of hanging a lane.
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        // Keep-alive lets the many blob GETs to one host reuse connections.
        req.KeepAlive = true;
        // Compressed transfer for text manifests.
        req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        return req;
    }

    // Default WebRequest caching can satisfy a repeat GET from local HTTP
    // cache, which masks mod-list.json / news.json edits on the same URL.
    private static void BypassHttpCache(HttpWebRequest req)
    {
        // Used for the pointer and news, which keep the same URL while their content changes.
        if (req == null) return;
        // The cache policy stops the local WebRequest cache from answering; the headers below ask
        // any cache in between for a fresh copy as well.
        req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
        try
        {
            // Setting these headers can throw on some runtimes; a failure is ignored because the
            // bypass policy is already set.
            req.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            req.Headers[HttpRequestHeader.Pragma] = "no-cache";
        }
        catch { }
    }

    private static byte[] GetBytes(string url, int tries, Action<string> log) { return GetBytes(url, tries, log, false); }
    private static byte[] GetBytes(string url, int tries, Action<string> log, bool noCache)
    {
        int lastStatus;
        return GetBytes(url, tries, log, noCache, out lastStatus);
    }
    /// <summary>
    /// Downloads a whole body into memory, retrying up to tries times (at least once) with no delay
    /// between attempts. It returns null when every attempt fails; lastStatus then holds the HTTP
    /// status of the last failure, or 0 when no HTTP response came back (DNS, timeout, TLS). Only
    /// suited to small bodies such as manifests, pointer and news.
    /// </summary>
    private static byte[] GetBytes(string url, int tries, Action<string> log, bool noCache, out int lastStatus)
    {
        Exception last = null;
        lastStatus = 0;
        for (int i = 0; i < Math.Max(1, tries); i++)
        {
            try
            {
                HttpWebRequest req = NewRequest(url, 30000);
                if (noCache) BypassHttpCache(req);
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] buf = new byte[BufferSize];
                    int n;
                    while (s != null && (n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                last = ex;
                // The status is taken from each failure in turn; after a success the method
                // returns before this, so the status of an earlier failed attempt does not matter.
                lastStatus = HttpStatusOf(ex);
                if (log != null) log("content GET fail " + url + " :: " + ex.Message);
            }
        }
        // The final "gave up" line is written only when at least one exception was caught, which
        // is always the case on reaching this point.
        if (last != null && log != null) log("content GET gave up " + url);
        return null;
    }

    /// <summary>
    /// Extracts an HTTP status code from a WebException that carries an HTTP response; any other
    /// exception, or one without a response, gives 0.
    /// </summary>
    private static int HttpStatusOf(Exception ex)
    {
        try
        {
            WebException we = ex as WebException;
            if (we != null)
            {
                HttpWebResponse r = we.Response as HttpWebResponse;
                if (r != null) return (int)r.StatusCode;
            }
        }
        catch { }
        return 0;
    }

    // ------------------------------------------------------------------
    // latest.json
    // ------------------------------------------------------------------

    internal sealed class SetRef { public string Name; public string Hash; public string Url; public int Files; public long Bytes; }

    /// <summary>
    /// Parsed content of the signed pointer: revision number, the sets with their manifest hashes
    /// and URLs, and the signed lists for removal, protection, owned roots and Linux bans.
    /// </summary>
    internal sealed class Revision
    {
        public int Number;
        public string CreatedUtc;
        public string Note;
        // Blob path prefix; the signed pointer may override it.
        public string CasBase = "/cas";
        public int Files;
        public long Bytes;
        public List<SetRef> Sets = new List<SetRef>();
        /// <summary>
        /// Roots from the signed "remove" list; Pull passes them back in PullResult.RemoveRoots
        /// without acting on them here.
        /// </summary>
        public List<string> Remove = new List<string>();
        /// <summary>
        /// Regex patterns; matching journal rows are never deleted from disk by DeleteOwned.
        /// </summary>
        public List<string> Protect = new List<string>();
        /// <summary>
        /// Top-level roots the pack owns. When empty, PackMarkerRel alone is treated as the pack
        /// root by RelIsCurrentPack and the husk sweep.
        /// </summary>
        public List<string> OwnedRoots = new List<string>();
        // Signed in latest.json. Relpath prefixes that are skipped on Linux.
        public List<string> LinuxBannedRoots = new List<string>();
    }

    public static Revision FetchRevision(string hubBase, Action<string> log)
    {
        bool dummy;
        return FetchRevision(hubBase, log, out dummy);
    }

    /// <summary>
    /// Each round makes a single no-cache GET for the pointer and one for its .sig, and stops at
    /// the first pair whose signature verifies. At most three rounds are made. pointerMissing is
    /// set only when the last pointer GET itself returned 404; a missing signature or a bad one
    /// leaves it false.
    /// </summary>
    public static Revision FetchRevision(string hubBase, Action<string> log, out bool pointerMissing)
    {
        pointerMissing = false;
        // hubBase must not be null here; callers check it, except the two-argument overload, which
        // passes it straight through.
        string url = hubBase.TrimEnd('/') + PointerPath();
        byte[] data = null;
        int lastStatus = 0;
        // CDN edge can serve a freshly written revision pointer and its signature
        // across two POSIX renames; re-read a few times instead of dying missing.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // A single try per round; the outer loop supplies the retries so that the body and its
            // signature are fetched again together.
            data = GetBytes(url, 1, log, true, out lastStatus);
            byte[] sig = GetBytes(url + ".sig", 1, log, true);
            // An empty or failed pointer moves on to the next round without checking the
            // signature.
            if (data == null || data.Length == 0) continue;
            if (sig == null || sig.Length == 0) { if (log != null) log("latest.json.sig missing"); data = null; continue; }
            // Only a body whose signature passes BTO_ContentSign.VerifyLatest leaves the loop with
            // data still set; every other path clears data.
            if (BTO_ContentSign.VerifyLatest(data, sig)) break;
            if (log != null) log("latest.json signature rejected");
            data = null;
        }
        // lastStatus belongs to the last pointer GET. If the pointer arrived but its signature was
        // missing, that GET succeeded and lastStatus is 0, so pointerMissing stays false.
        if (data == null || data.Length == 0) { pointerMissing = (lastStatus == 404); return null; }
        Dictionary<string, object> o = BTO_MiniJson.AsObject(BTO_MiniJson.Parse(Encoding.UTF8.GetString(data)));
        if (o == null) return null;

        Revision r = new Revision();
        // Missing numeric fields default to 0, which makes the check below reject a pointer
        // without a revision number.
        r.Number = (int)BTO_MiniJson.Num(o, "revision", 0);
        r.CreatedUtc = BTO_MiniJson.Str(o, "createdUtc");
        r.Note = BTO_MiniJson.Str(o, "note");
        string cb = BTO_MiniJson.Str(o, "casBase");
        if (!string.IsNullOrEmpty(cb)) r.CasBase = cb;
        r.Files = (int)BTO_MiniJson.Num(o, "files", 0);
        r.Bytes = BTO_MiniJson.Num(o, "bytes", 0);
        r.Remove = BTO_MiniJson.StrList(o, "remove");
        r.Protect = BTO_MiniJson.StrList(o, "protect");
        r.OwnedRoots = BTO_MiniJson.StrList(o, "ownedRoots");
        r.LinuxBannedRoots = BTO_MiniJson.StrList(o, "linuxBannedRoots");
        // The static ban list is replaced here, before the sets are checked, so it takes effect
        // even if this call then returns null.
        SetRunLinuxBans(r.LinuxBannedRoots);

        object setsObj;
        o.TryGetValue("sets", out setsObj);
        List<object> sets = BTO_MiniJson.AsArray(setsObj);
        if (sets != null)
        {
            for (int i = 0; i < sets.Count; i++)
            {
                Dictionary<string, object> s = BTO_MiniJson.AsObject(sets[i]);
                if (s == null) continue;
                SetRef sr = new SetRef();
                sr.Name = BTO_MiniJson.Str(s, "name");
                // Set hashes are trimmed and lowercased so later compares against the journal and
                // the computed manifest hash agree.
                sr.Hash = LowerHash(BTO_MiniJson.Str(s, "hash"));
                sr.Url = BTO_MiniJson.Str(s, "url");
                sr.Files = (int)BTO_MiniJson.Num(s, "files", 0);
                sr.Bytes = BTO_MiniJson.Num(s, "bytes", 0);
                // Sets without a name or a hash are dropped silently instead of failing the whole
                // pointer.
                if (string.IsNullOrEmpty(sr.Name) || string.IsNullOrEmpty(sr.Hash)) continue;
                r.Sets.Add(sr);
            }
        }
        // Example: a verified pointer with "revision": 0, or one whose sets all lack names, gives
        // null, the same result as an unreachable hub.
        if (r.Number < 1 || r.Sets.Count == 0) return null;
        return r;
    }

    // ------------------------------------------------------------------
    // news.json - hub announcements
    // ------------------------------------------------------------------

    internal sealed class NewsItem
    {
        /// <summary>
        /// Items with an Id of zero or less are discarded during parsing; Ids order the list and
        /// drive LatestId.
        /// </summary>
        public int Id;
        public string Utc = "";
        public string Severity = "";
        public string Ru = "";
        public string En = "";
        public bool Critical { get { return string.Equals(Severity, "critical", StringComparison.OrdinalIgnoreCase); } }
    }

    internal sealed class NewsResult
    {
        public int LatestId;
        public int LatestCriticalId;
        public List<NewsItem> Items = new List<NewsItem>();
    }

    /// <summary>
    /// Returns null for an empty hub, a failed download, unparsable JSON, no usable items, or any
    /// exception; callers cannot tell these cases apart. Two no-cache attempts are made.
    /// </summary>
    public static NewsResult FetchNews(string hubBase, Action<string> log)
    {
        if (string.IsNullOrEmpty(hubBase)) return null;
        try
        {
            // No cache is used because news.json keeps its URL while its content changes.
            byte[] data = GetBytes(hubBase.TrimEnd('/') + "/content/news.json", 2, log, true);
            if (data == null || data.Length == 0) return null;
            Dictionary<string, object> o = BTO_MiniJson.AsObject(BTO_MiniJson.Parse(Encoding.UTF8.GetString(data)));
            object itemsObj = null;
            List<object> arr = null;
            if (o != null)
            {
                o.TryGetValue("items", out itemsObj);
                arr = BTO_MiniJson.AsArray(itemsObj);
            }
            NewsResult r = new NewsResult();
            if (arr != null)
            {
                for (int i = 0; i < arr.Count; i++)
                {
                    Dictionary<string, object> m = BTO_MiniJson.AsObject(arr[i]);
                    if (m == null) continue;
                    NewsItem it = new NewsItem();
                    it.Id = (int)BTO_MiniJson.Num(m, "id", 0);
                    it.Utc = BTO_MiniJson.Str(m, "utc") ?? "";
                    it.Severity = BTO_MiniJson.Str(m, "severity") ?? "";
                    it.Ru = BTO_MiniJson.Str(m, "ru") ?? "";
                    it.En = BTO_MiniJson.Str(m, "en") ?? "";
                    // An item needs a positive id and text in at least one language; the other
                    // language may be empty.
                    if (it.Id <= 0) continue;
                    if (string.IsNullOrEmpty(it.Ru) && string.IsNullOrEmpty(it.En)) continue;
                    r.Items.Add(it);
                }
            }
            // An empty result is reported as null instead of an empty NewsResult.
            if (r.Items.Count == 0) return null;
            // Sorts by Id descending: items with ids 3, 7, 5 end up as 7, 5, 3.
            r.Items.Sort(delegate(NewsItem a, NewsItem b) { return b.Id.CompareTo(a.Id); }); // newest first
            for (int i = 0; i < r.Items.Count; i++)
            {
                if (r.Items[i].Id > r.LatestId) r.LatestId = r.Items[i].Id;
                // LatestCriticalId stays 0 when no item has severity "critical"
                // (case-insensitive). Example: items 7 (info) and 5 (critical) give LatestId 7 and
                // LatestCriticalId 5.
                if (r.Items[i].Critical && r.Items[i].Id > r.LatestCriticalId) r.LatestCriticalId = r.Items[i].Id;
            }
            return r;
        }
        catch (Exception ex)
        {
            if (log != null) log("news fetch failed: " + ex.Message);
            return null;
        }
    }

    // ------------------------------------------------------------------
    // Set manifests
    // ------------------------------------------------------------------

    internal sealed class Entry
    {
        public string P; // pack-relative, slash form
        public string S; // sha256, lower-hex
        public long N;   // size
        public string Set;

    }

    // A set whose checksum does not match is rejected as a whole - never
    // half-applied. The inner files are independently checksummed anyway.
    public static List<Entry> FetchSet(string hubBase, SetRef set, Action<string> log)
    {
        // The manifest URL is relative to the hub. Three tries are allowed. Because its expected
        // hash comes from the signed pointer, a manifest that matches is covered by that
        // signature.
        byte[] data = GetBytes(hubBase.TrimEnd('/') + set.Url, 3, log);
        if (data == null || data.Length == 0) return null;
        // The hash covers the raw bytes as downloaded (after HTTP decompression), before any JSON
        // parsing.
        if (!string.Equals(Sha256Bytes(data), set.Hash, StringComparison.OrdinalIgnoreCase))
        {
            if (log != null) log("content set " + set.Name + " sha256 mismatch: got " + Sha256Bytes(data) + " want " + set.Hash);
            return null;
        }
        Dictionary<string, object> o = BTO_MiniJson.AsObject(BTO_MiniJson.Parse(Encoding.UTF8.GetString(data)));
        if (o == null) return null;
        object arrObj;
        o.TryGetValue("files", out arrObj);
        List<object> arr = BTO_MiniJson.AsArray(arrObj);
        if (arr == null) return null;

        List<Entry> list = new List<Entry>(arr.Count);
        for (int i = 0; i < arr.Count; i++)
        {
            Dictionary<string, object> m = BTO_MiniJson.AsObject(arr[i]);
            if (m == null) continue;
            Entry e = new Entry();
            e.P = BTO_MiniJson.Str(m, "p");
            e.S = LowerHash(BTO_MiniJson.Str(m, "s"));
            // -1 marks an unknown size: BuildPlan then skips its size test and byte totals count
            // the entry as 0.
            e.N = BTO_MiniJson.Num(m, "n", -1);
            e.Set = set.Name;
            // Rows without a path or without a 64-character hash are skipped silently; they still
            // count against the file total checked below.
            if (string.IsNullOrEmpty(e.P) || e.S == null || e.S.Length != 64) continue;
            // A single path that IsSafePackRel refuses rejects the whole set, unlike a malformed
            // row, which is only skipped.
            if (!IsSafePackRel(e.P)) { if (log != null) log("content set " + set.Name + " unsafe path " + e.P); return null; }
            list.Add(e);
        }
        // Example: the pointer says 120 files and 119 rows parse, so the set is rejected. A
        // pointer count of 0 disables this check.
        if (set.Files > 0 && list.Count != set.Files)
        {
            if (log != null) log("content set " + set.Name + " parsed " + list.Count + " of " + set.Files);
            return null;
        }
        return list;
    }

    // ------------------------------------------------------------------
    // Journal: per-machine record of the installed revision, set hashes
    // and file checksums.
    // ------------------------------------------------------------------

    internal sealed class JournalEntry { public string S; public long N; public long M; public string T; }

    /// <summary>
    /// In-memory form of installed.json. It is filled by LoadJournal, changed by Pull, Inspect and
    /// PullBlobs, and written back only through SaveJournal.
    /// </summary>
    internal sealed class Journal
    {
        public int Revision;
        /// <summary>
        /// Set name to manifest hash as last fetched; LoadChangedSets skips a set whose entry here
        /// matches the pointer.
        /// </summary>
        public Dictionary<string, string> SetHashes = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by pack-relative path using the platform comparer. JournalEntry.T records which
        /// set a row came from, so DeleteOwned can limit itself to re-fetched sets.
        /// </summary>
        public Dictionary<string, JournalEntry> Files = new Dictionary<string, JournalEntry>(LauncherPlatform.RelComparer);
        /// <summary>
        /// Paths whose new bytes sit in a .next file. While any remain, JournalMatchesRevision is
        /// false and the rechecks leave these paths alone.
        /// </summary>
        public List<string> Pending = new List<string>(); // staged, apply at next start
        /// <summary>
        /// Set true after a deep or first-time pull that converged, set false after a first-time
        /// pull that did not; other pulls leave it as it was.
        /// </summary>
        public bool Verified;
        /// <summary>
        /// Game folder the journal was written for; LoadJournal ignores the file when it differs
        /// from the current one.
        /// </summary>
        public string GameDir = "";
    }

    /// <summary>
    /// Always returns a journal, never null. A missing file, unparsable JSON, a journal for another
    /// game folder, or any read error all give an empty one, which callers treat as a cold journal.
    /// </summary>
    public static Journal LoadJournal(string gameDir, Action<string> log)
    {
        Journal j = new Journal();
        try
        {
            string path = JournalPath();
            // A missing file is the normal first-run case and is not logged.
            if (!File.Exists(path)) return j;
            Dictionary<string, object> o = BTO_MiniJson.AsObject(BTO_MiniJson.Parse(File.ReadAllText(path, Encoding.UTF8)));
            if (o == null) return j;
            string jg = BTO_MiniJson.Str(o, "gameDir") ?? "";
            // Trailing separators are ignored and case follows FsCompare: "C:\Game\" and "C:\Game"
            // match. An empty value on either side skips the check.
            if (!string.IsNullOrEmpty(jg) && !string.IsNullOrEmpty(gameDir) && !string.Equals(jg.TrimEnd('\\', '/'), gameDir.TrimEnd('\\', '/'), LauncherPlatform.FsCompare))
            {
                // Another install's journal must not let us skip fetching here.
                if (log != null) log("content journal is for " + jg + ", current " + gameDir + " - ignoring");
                return new Journal();
            }
            j.GameDir = jg;
            j.Revision = (int)BTO_MiniJson.Num(o, "revision", 0);
            object v;
            // "verified" is accepted only as a JSON boolean; a string "true" leaves it false.
            if (o.TryGetValue("verified", out v) && v is bool) j.Verified = (bool)v;
            Dictionary<string, object> sets = BTO_MiniJson.AsObject(GetRaw(o, "sets"));
            if (sets != null)
            {
                foreach (KeyValuePair<string, object> kv in sets)
                {
                    string h = LowerHash(kv.Value as string);
                    if (!string.IsNullOrEmpty(h)) j.SetHashes[kv.Key] = h;
                }
            }
            Dictionary<string, object> files = BTO_MiniJson.AsObject(GetRaw(o, "files"));
            if (files != null)
            {
                foreach (KeyValuePair<string, object> kv in files)
                {
                    Dictionary<string, object> f = BTO_MiniJson.AsObject(kv.Value);
                    if (f == null) continue;
                    JournalEntry e = new JournalEntry();
                    e.S = LowerHash(BTO_MiniJson.Str(f, "s"));
                    e.N = BTO_MiniJson.Num(f, "n", -1);
                    e.M = BTO_MiniJson.Num(f, "m", 0);
                    e.T = BTO_MiniJson.Str(f, "t");
                    // Rows without a hash are dropped, so every loaded row can be compared against
                    // a manifest hash.
                    if (!string.IsNullOrEmpty(e.S)) j.Files[kv.Key] = e;
                }
            }
            // A missing "pending" key gives whatever StrList returns for an absent key; later code
            // calls Pending.Count directly.
            j.Pending = BTO_MiniJson.StrList(o, "pending");
        }
        catch (Exception ex) { if (log != null) log("content journal read failed: " + ex.Message); return new Journal(); }
        return j;
    }

    private static object GetRaw(Dictionary<string, object> o, string key)
    {
        object v;
        return (o != null && o.TryGetValue(key, out v)) ? v : null;
    }

    /// <summary>
    /// Writes the whole journal as hand-built JSON; failures are logged and swallowed, so callers
    /// go on even when nothing was saved.
    /// </summary>
    public static void SaveJournal(Journal j, Action<string> log)
    {
        try
        {
            // JSON written by hand; the file is read back only through our own tolerant parser.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\r\n  \"schema\": 1,\r\n");
            sb.Append("  \"revision\": ").Append(j.Revision.ToString(CultureInfo.InvariantCulture)).Append(",\r\n");
            sb.Append("  \"gameDir\": ").Append(JsonStr(j.GameDir)).Append(",\r\n");
            sb.Append("  \"verified\": ").Append(j.Verified ? "true" : "false").Append(",\r\n");
            // appliedUtc and schema are written for readers of the file; LoadJournal does not read
            // either back.
            sb.Append("  \"appliedUtc\": ").Append(JsonStr(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))).Append(",\r\n");
            sb.Append("  \"sets\": {");
            bool first = true;
            foreach (KeyValuePair<string, string> kv in j.SetHashes)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("\r\n    ").Append(JsonStr(kv.Key)).Append(": ").Append(JsonStr(kv.Value));
            }
            // An empty object closes on the same line ("{},"); otherwise the brace gets its own
            // indented line. Pending and files below use the same pattern.
            sb.Append(first ? "}," : "\r\n  },");
            sb.Append("\r\n  \"pending\": [");
            first = true;
            for (int i = 0; i < j.Pending.Count; i++)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("\r\n    ").Append(JsonStr(j.Pending[i]));
            }
            sb.Append(first ? "]," : "\r\n  ],");
            sb.Append("\r\n  \"files\": {");
            first = true;
            foreach (KeyValuePair<string, JournalEntry> kv in j.Files)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("\r\n    ").Append(JsonStr(kv.Key)).Append(": {\"s\":").Append(JsonStr(kv.Value.S))
                  .Append(",\"n\":").Append(kv.Value.N.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"m\":").Append(kv.Value.M.ToString(CultureInfo.InvariantCulture))
                  .Append(",\"t\":").Append(JsonStr(kv.Value.T ?? "")).Append('}');
            }
            sb.Append(first ? "}\r\n}" : "\r\n  }\r\n}");
            sb.Append("\r\n");
            string p = JournalPath();
            string tmp = p + ".tmp";
            // The full text goes to a .tmp file first, without a byte-order mark, so a failed
            // write leaves the previous journal untouched.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // File.Move does not overwrite an existing target, hence the delete first.
            if (File.Exists(p)) File.Delete(p);
            File.Move(tmp, p);
        }
        catch (Exception ex) { if (log != null) log("content journal write failed: " + ex.Message); }
    }

    /// <summary>
    /// Quotes a string as a JSON literal; null becomes an empty string literal.
    /// </summary>
    internal static string JsonStr(string s)
    {
        if (s == null) return "\"\"";
        StringBuilder sb = new StringBuilder("\"");
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    // ------------------------------------------------------------------
    // Diff + download
    // ------------------------------------------------------------------

    internal sealed class Plan
    {
        /// <summary>
        /// Entries BuildPlan could not confirm on disk; Pull hands this list to PullBlobs.
        /// </summary>
        public List<Entry> Download = new List<Entry>();
        /// <summary>
        /// Entries accepted as correct; Pull writes their journal rows afterwards.
        /// </summary>
        public List<Entry> Same = new List<Entry>();
        public List<string> Delete = new List<string>();
        public long DownloadBytes;
        /// <summary>
        /// Always equals Same.Count; kept as a separate counter for logs and results.
        /// </summary>
        public int Unchanged;
        /// <summary>
        /// Entries whose path resolved into the game's Mods folder; unresolvable entries are
        /// skipped without being counted.
        /// </summary>
        public int Checked;
        /// <summary>
        /// Only this path reads file contents; its count and byte total show how much disk work a
        /// plan cost.
        /// </summary>
        public int Hashed;     // on-disk hash compares
        public long HashedBytes;
    }

    /// <summary>
    /// Sorts each manifest entry into Download or Same, with the cheapest test first. Order: path
    /// not resolvable (skipped), file missing, world-cache fast path, journal hash equals manifest
    /// hash, size differs, cold-journal size trust, full sha256. Example: N=500, file of 500 bytes,
    /// empty journal, not deep, trustSizeWhenNoJournal true: counted Same with no hashing. With
    /// trustSizeWhenNoJournal false the same file is hashed.
    /// </summary>
    public static Plan BuildPlan(Revision rev, List<Entry> entries, Journal j, string gameDir, bool deep, bool trustSizeWhenNoJournal)
    {
        Plan plan = new Plan();
        // No journal yet: with trustSizeWhenNoJournal a same-size file counts
        // as present, so a first launch does not re-hash the whole pack.
        bool coldJournal = j.Files.Count == 0;
        for (int i = 0; i < entries.Count; i++)
        {
            Entry e = entries[i];
            string dest;
            // Entries that cannot be resolved are neither downloaded nor marked Same, so they play
            // no part in the plan.
            if (!TryResolvePackFile(gameDir, e.P, out dest)) continue;
            plan.Checked++;

            FileInfo fi;
            // A path FileInfo rejects is queued for download; the install step will then fail it
            // on its own.
            try { fi = new FileInfo(dest); }
            catch { plan.Download.Add(e); plan.DownloadBytes += Math.Max(0L, e.N); continue; }

            // Unknown sizes (-1) add nothing to DownloadBytes because of the Max with 0.
            if (!fi.Exists) { plan.Download.Add(e); plan.DownloadBytes += Math.Max(0L, e.N); continue; }

            // Fast path: a non-empty world cache file is accepted without
            // hashing. Force a full compare with: --deep
            if (!deep && fi.Length > 0 && IsWorldCacheRel(e.P))
            {
                // Non-empty world-cache files count as unchanged without a journal or size check
                // unless deep is set; an empty one falls through to the normal checks.
                plan.Unchanged++;
                plan.Same.Add(e);
                continue;
            }

            // A current journal entry with matching checksum needs no disk I/O:
            // the launcher wrote exactly this file after its own verification.
            JournalEntry je;
            // Trust needs only the journal hash to equal the manifest hash; the file is known to
            // exist, but its size and contents are not read.
            bool trusted = j.Files.TryGetValue(e.P, out je) && string.Equals(je.S, e.S, StringComparison.OrdinalIgnoreCase);
            // When not trusted, a known size that differs from the file length sends the entry to
            // Download at once. Same-sized files without trust reach the cold-journal shortcut,
            // then the full hash.
            if (!deep && trusted) { plan.Unchanged++; plan.Same.Add(e); continue; }

            // Known size differs: cheap, and catches truncation/duplicates.
            if (e.N >= 0 && fi.Length != e.N) { plan.Download.Add(e); plan.DownloadBytes += Math.Max(0L, e.N); continue; }

            // Same size, no trust: with fresh manifest sizes, same-size ==
            // right enough. Trust this only for the journal-miss / stale-set
            // pass; the post-check still hashes every reported hole.
            if (!deep && coldJournal && trustSizeWhenNoJournal) { plan.Unchanged++; plan.Same.Add(e); continue; }

            // Real work: hash on disk.
            plan.Hashed++;
            // HashedBytes uses the on-disk length, which equals the manifest size here unless that
            // size was unknown.
            plan.HashedBytes += fi.Length;
            // Sha256File returns null on a read error, which fails the compare and queues a
            // download.
            if (string.Equals(Sha256File(dest), e.S, StringComparison.OrdinalIgnoreCase))
            {
                plan.Unchanged++; plan.Same.Add(e);
            }
            else { plan.Download.Add(e); plan.DownloadBytes += Math.Max(0L, e.N); }
        }
        return plan;
    }

    /// <summary>
    /// Whole seconds since the Unix epoch of the last write time; 0 if reading it throws.
    /// </summary>
    private static long Mtime(FileInfo fi) { try { return (long)(fi.LastWriteTimeUtc - Epoch).TotalSeconds; } catch { return 0; } }

    // ------------------------------------------------------------------
    // CAS cache: blobs are keyed by sha256, so identical files download once.
    // ------------------------------------------------------------------

    private static string BlobCachePath(string sha)
    {
        // Two-character fan-out: a hash starting "ab12…" maps to cas/ab/ab12…. The folder is
        // created as a side effect. The hash must have at least two characters, which the
        // 64-character filter in FetchSet ensures.
        string dir = Path.Combine(CasCacheDir(), sha.Substring(0, 2));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, sha);
    }

    private static bool IsCancelled(Func<bool> cancelled) { return cancelled != null && cancelled(); }

    // Spin while the lane is paused. Returns false if the pull was cancelled.
    private static bool WaitWhilePaused(Func<bool> paused, Func<bool> cancelled)
    {
        // With no pause callback it only checks for cancel; otherwise it polls both every 200 ms
        // until the pause lifts or a cancel arrives.
        if (paused == null) return !IsCancelled(cancelled);
        while (paused())
        {
            if (IsCancelled(cancelled)) return false;
            Thread.Sleep(200);
        }
        return !IsCancelled(cancelled);
    }

    /// <summary>
    /// Ensures the blob for e.S is in the cache and returns true when it is. A cached blob is used
    /// as it is unless verifyCache asks for a re-hash. Otherwise it streams into a .part file,
    /// resuming with an HTTP range, hashes the whole .part and moves it into place. Three failed or
    /// mismatched attempts give false, as does a cancel; a pause ends an attempt without using one
    /// up.
    /// </summary>
    private static bool FetchBlob(string hubBase, Revision rev, Entry e, Action<string> log, Func<bool> cancelled, Func<bool> paused, Action<long> onChunk, Action<long,long> onFile, bool verifyCache)
    {
        string sha = e.S;
        string final = BlobCachePath(sha);
        // A zero or unknown size is shown as 1 byte, so lane progress always has a non-zero total.
        long fileTotal = e.N > 0 ? e.N : 1;

        // A cache hit reports the file complete through onFile only; onChunk is not called, so the
        // overall byte counter in PullBlobs does not grow for it.
        if (File.Exists(final))
        {
            // verifyCache is set only for post-check repair passes, where a cached blob might be
            // the reason the installed copy is wrong.
            if (verifyCache && !string.Equals(Sha256File(final), sha, StringComparison.OrdinalIgnoreCase))
            {
                if (log != null) log("blob cache stale " + ShortHash(sha) + " for " + e.P + ", refetching");
                TryDelete(final);
            }
            else
            {
                if (onFile != null) onFile(fileTotal, fileTotal);
                return true;
            }
        }

        // The .part sits next to the final blob, keyed by hash. Entries sharing a hash would write
        // the same .part, so PullBlobs lets only one lane fetch a hash at a time.
        string part = final + ".part";
        // The blob URL is hub base + CasBase + "/" + first two hash characters + "/" + full hash,
        // mirroring the local cache layout.
        string url = hubBase.TrimEnd('/') + rev.CasBase.TrimEnd('/') + "/" + sha.Substring(0, 2) + "/" + sha;
        for (int attempt = 0; attempt < 3; )
        {
            if (IsCancelled(cancelled)) return false;
            if (!WaitWhilePaused(paused, cancelled)) return false;

            long have = 0;
            // A .part longer than the expected size cannot be a prefix of the blob, so it is
            // deleted and the download starts from zero.
            try { FileInfo pfi = new FileInfo(part); if (pfi.Exists) { have = pfi.Length; if (e.N >= 0 && have > e.N) { pfi.Delete(); have = 0; } } } catch { have = 0; }

            try
            {
                bool pausedMid = false;
                HttpWebRequest req = NewRequest(url, 60000);
                // A Range header is sent only for a partial .part. One that already has the full
                // length gets a plain GET, which returns 200, and the check below then rewrites it
                // from the start.
                if (have > 0 && have != e.N) req.AddRange(have);
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    bool resumed = have > 0;
                    HttpWebResponse hr = resp as HttpWebResponse;
                    // A server that ignores Range answers 200 with the full body; resumed is then
                    // cleared so the .part is truncated instead of appended to.
                    if (resumed && hr != null && hr.StatusCode != HttpStatusCode.PartialContent) resumed = false;
                    // FileShare.None keeps other handles off the .part while this lane writes it.
                    using (FileStream fs = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
                    {
                        long got = resumed ? have : 0;
                        // Seed the lane/bar with bytes already on disk, so a
                        // resumed .part does not flash 0/N while the range
                        // request is connecting and reading the first chunk.
                        if (onFile != null) onFile(got, fileTotal);
                        byte[] buf = new byte[BufferSize];
                        int n;
                        while (s != null && (n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            fs.Write(buf, 0, n);
                            got += n;
                            if (onChunk != null) onChunk(n);
                            if (onFile != null) onFile(got, fileTotal);
                            // Pause ends this attempt fast; the range resume
                            // continues from the .part once the lane unfreezes.
                            if (IsCancelled(cancelled)) return false;
                            // The buffer is flushed so the bytes written count toward the next
                            // resume offset.
                            if (paused != null && paused()) { fs.Flush(); pausedMid = true; break; }
                        }
                    }
                }
                // The loop comes round again: WaitWhilePaused blocks until the pause lifts, then
                // the .part length becomes the range start.
                if (pausedMid) continue; // resume via range on next loop pass; a pause costs no attempt

                // The hash covers the whole .part, including resumed bytes, so a bad prefix from
                // an earlier attempt is caught here too.
                if (string.Equals(Sha256File(part), sha, StringComparison.OrdinalIgnoreCase))
                {
                    // File.Move does not overwrite an existing target, hence the delete; another
                    // lane could have placed the same blob in the meantime.
                    if (File.Exists(final)) File.Delete(final);
                    File.Move(part, final);
                    if (onFile != null) onFile(fileTotal, fileTotal);
                    return true;
                }
                if (log != null) log("blob sha mismatch " + ShortHash(sha) + " for " + e.P + ", refetching whole");
                TryDelete(part);
                attempt++;
            }
            catch (Exception ex)
            {
                if (log != null) log("blob fetch " + ShortHash(sha) + " " + e.P + " :: " + ex.Message);
                attempt++;
            }
        }
        return false;
    }

    /// <summary>
    /// Copies a cached blob into the game folder and leaves the cached copy in place, so duplicate
    /// hashes and later repairs can reuse it. It returns false only when the folder cannot be made
    /// or both copies fail; deferred reports that the bytes went to dest + ".next".
    /// </summary>
    private static bool Install(string cachePath, string dest, out bool deferred, Action<string> log)
    {
        deferred = false;
        try
        {
            string dir = Path.GetDirectoryName(dest);
            // Parent folders are created on demand, since new files may sit in folders not yet on
            // disk.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
        catch (Exception ex) { if (log != null) log("install mkdir " + dest + " :: " + ex.Message); return false; }
        // A file in use cannot be overwritten; the copy then goes to .next
        // and waits for the next start.
        try { File.Copy(cachePath, dest, true); return true; } catch (Exception) { }
        // Any failure of the direct copy, not only a lock, leads to the .next fallback.
        try { File.Copy(cachePath, dest + ".next", true); deferred = true; return true; }
        catch (Exception ex2) { if (log != null) log("install failed " + dest + " :: " + ex2.Message); return false; }
    }

    /// <summary>
    /// Protect entries are regular expressions from the signed pointer, matched anywhere in the
    /// relative path unless the pattern anchors itself.
    /// </summary>
    private static bool IsProtected(Revision rev, string rel)
    {
        for (int i = 0; i < rev.Protect.Count; i++)
        {
            // A pattern that fails to compile or match is skipped instead of aborting the delete
            // pass.
            try { if (Regex.IsMatch(rel, rev.Protect[i])) return true; } catch { }
        }
        return false;
    }

    // World cache files: .ttw and processed raw/png under Worlds/.
    private static bool IsWorldCacheRel(string rel)
    {
        // Used only by BuildPlan's fast path. Example: "Mods/x/Worlds/a/map.ttw" and
        // "Mods/x/Worlds/a/dtm_processed.raw" match; a path without "/Worlds/" does not.
        if (string.IsNullOrEmpty(rel)) return false;
        string p = rel.Replace('\\', '/');
        // The test needs a slash on both sides, so a path that starts with "Worlds/" does not
        // match.
        if (p.IndexOf("/Worlds/", StringComparison.OrdinalIgnoreCase) < 0) return false;
        if (p.EndsWith(".ttw", StringComparison.OrdinalIgnoreCase)) return true;
        return p.EndsWith("_processed.raw", StringComparison.OrdinalIgnoreCase)
            || p.EndsWith("_processed.png", StringComparison.OrdinalIgnoreCase);
    }

    // Journal rows no longer wanted are removed from disk and journal. When
    // not every set was fetched, only rows of fetched sets are considered.
    private static int DeleteOwned(Revision rev, Journal j, HashSet<string> wanted, string gameDir, List<SetRef> fetched, Action<string> log)
    {
        // Rows from sets that were not fetched are kept when some sets were skipped, because the
        // wanted set may not list their files. Example: only set "core" was fetched; an unwanted
        // row tagged "core" is deleted, while one tagged "maps" stays.
        bool allFetched = (fetched.Count == rev.Sets.Count);
        HashSet<string> fetchedNames = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < fetched.Count; i++) fetchedNames.Add(fetched[i].Name);

        List<string> gone = new List<string>();
        foreach (KeyValuePair<string, JournalEntry> kv in j.Files)
        {
            if (wanted.Contains(kv.Key)) continue;
            // A row without a set tag counts as tag "", which matches no fetched set, so it
            // survives a partial scan.
            if (!allFetched && !fetchedNames.Contains(kv.Value.T ?? "")) continue;
            string dest; string rel = kv.Key;
            // Paths that do not resolve, and protected paths, are not touched on disk, but their
            // rows still leave the journal below.
            if (TryResolvePackFile(gameDir, rel, out dest) && !IsProtected(rev, rel))
            {
                try
                {
                    // A .keep file in the file's own folder keeps the file on disk; the row is
                    // still dropped.
                    if (!File.Exists(Path.Combine(Path.GetDirectoryName(dest) ?? "", ".keep")))
                    {
                        if (File.Exists(dest)) { File.Delete(dest); if (log != null) log("content removed " + rel); }
                    }
                }
                catch (Exception ex) { if (log != null) log("content remove failed " + rel + " :: " + ex.Message); }
            }
            // Every unwanted row considered here is counted, whether or not a file was deleted, so
            // the return value is journal rows removed, not files.
            gone.Add(rel);
        }
        // Removal happens after the loop, since a Dictionary cannot be changed while it is
        // enumerated.
        for (int i = 0; i < gone.Count; i++) j.Files.Remove(gone[i]);
        return gone.Count;
    }

    private static string RelSlash(string rel)
    {
        // Null becomes "", and a leading slash is dropped while a trailing one is kept: "\Mods\a"
        // gives "Mods/a".
        return (rel ?? "").Replace('\\', '/').Trim().TrimStart('/');
    }

    internal static bool RelUnderRoot(string rel, string root)
    {
        string p = RelSlash(rel);
        string r = RelSlash(root);
        if (p.Length == 0 || r.Length == 0) return false;
        // Example: "Mods/zz_Overhaul/x.xml" and "Mods/zz_Overhaul" are under root
        // "Mods/zz_Overhaul"; "Mods/zz_OverhaulExtra/x" is not, because the prefix test adds a
        // slash.
        return p.Equals(r, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase);
    }

    // First path segment under Mods/ (leading "Mods/" optional).
    private static string ModFolderFromRel(string rel)
    {
        // Example: "Mods/zz_Overhaul/Config/a.xml" and "zz_Overhaul/a.xml" both give
        // "zz_Overhaul"; "Mods/" gives "".
        string p = RelSlash(rel);
        if (p.StartsWith("Mods/", StringComparison.OrdinalIgnoreCase)) p = p.Substring(5);
        int slash = p.IndexOf('/');
        if (slash >= 0) p = p.Substring(0, slash);
        return p;
    }

    private static bool RelIsCurrentPack(Revision rev, string rel)
    {
        // A non-empty OwnedRoots list replaces the marker root entirely; the marker is used only
        // when the pointer names no roots.
        if (rev != null && rev.OwnedRoots != null && rev.OwnedRoots.Count > 0)
        {
            for (int i = 0; i < rev.OwnedRoots.Count; i++)
                if (RelUnderRoot(rel, rev.OwnedRoots[i])) return true;
            return false;
        }
        // Without owned roots the pack is PackMarkerRel alone.
        return RelUnderRoot(rel, PackMarkerRel);
    }

    // Journal rows outside the current pack's owned roots are no longer ours:
    // drop them from the journal.
    private static int DropStaleJournal(Journal j, Revision rev, Action<string> log)
    {
        // Only journal rows change; files of dropped rows stay on disk and are left to
        // SweepLeftoverModHusks.
        if (j == null || j.Files.Count == 0 || rev == null) return 0;
        List<string> stale = new List<string>();
        foreach (KeyValuePair<string, JournalEntry> kv in j.Files)
        {
            // The list is collected first and removed afterwards, because the dictionary cannot
            // change during the foreach.
            if (!RelIsCurrentPack(rev, kv.Key)) stale.Add(kv.Key);
        }
        for (int i = 0; i < stale.Count; i++) j.Files.Remove(stale[i]);
        if (stale.Count > 0 && log != null) log("content journal drop stale=" + stale.Count);
        return stale.Count;
    }

    // Mods/ folders not named by the signed owned roots (or the pack marker)
    // and carrying neither .keep nor ModInfo.xml are leftovers: delete them.
    private static int SweepLeftoverModHusks(string gameDir, Revision rev, Action<string> log)
    {
        if (string.IsNullOrEmpty(gameDir)) return 0;
        string modsDir;
        try { modsDir = Path.GetFullPath(Path.Combine(gameDir, "Mods")); }
        catch { return 0; }
        if (!Directory.Exists(modsDir)) return 0;

        HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // 0_TFP_Harmony is the launcher's local hook and never part of the
        // signed pack roots.
        keep.Add("0_TFP_Harmony");
        // The marker folder is always kept, even when OwnedRoots does not name it.
        keep.Add(ModFolderFromRel(PackMarkerRel));
        if (rev != null && rev.OwnedRoots != null)
        {
            for (int i = 0; i < rev.OwnedRoots.Count; i++)
            {
                string folder = ModFolderFromRel(rev.OwnedRoots[i]);
                if (!string.IsNullOrEmpty(folder)) keep.Add(folder);
            }
        }

        int removed = 0;
        string[] dirs;
        try { dirs = Directory.GetDirectories(modsDir); }
        catch { return 0; }
        for (int i = 0; i < dirs.Length; i++)
        {
            string leaf = Path.GetFileName(dirs[i]);
            // Folder names compare case-insensitively against the keep set.
            if (string.IsNullOrEmpty(leaf) || keep.Contains(leaf)) continue;
            try
            {
                // A .keep or ModInfo.xml anywhere at the folder's top level spares it.
                if (File.Exists(Path.Combine(dirs[i], ".keep"))) continue;
                if (File.Exists(Path.Combine(dirs[i], "ModInfo.xml"))) continue;
                // The delete is recursive; a folder that fails (for example, because a file is
                // locked) is logged and skipped, and the sweep goes on.
                Directory.Delete(dirs[i], true);
                removed++;
                if (log != null) log("content husk remove Mods/" + leaf);
            }
            catch (Exception ex)
            {
                if (log != null) log("content husk skip Mods/" + leaf + " :: " + ex.Message);
            }
        }
        return removed;
    }

    // Pending rows whose .next file is gone are dropped.
    public static int PruneStalePending(string gameDir, Action<string> log)
    {
        // Standalone form: loads the journal, prunes it, and saves only when something was
        // removed.
        Journal j = LoadJournal(gameDir, log);
        int n = PruneStalePending(j, gameDir, log);
        if (n > 0) SaveJournal(j, log);
        return n;
    }

    /// <summary>
    /// A pending row stays only while its .next file still exists; the launcher's start-up step is
    /// expected to turn .next files into the real ones.
    /// </summary>
    private static int PruneStalePending(Journal j, string gameDir, Action<string> log)
    {
        if (j == null || j.Pending == null || j.Pending.Count == 0) return 0;
        int removed = 0;
        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = j.Pending.Count - 1; i >= 0; i--)
        {
            string dest;
            bool keep = false;
            if (TryResolvePackFile(gameDir, j.Pending[i], out dest))
            {
                // A pending path that no longer resolves is dropped; one whose existence check
                // throws is kept.
                try { keep = File.Exists(dest + ".next"); } catch { keep = true; }
            }
            if (!keep)
            {
                j.Pending.RemoveAt(i);
                removed++;
            }
        }
        if (removed > 0 && log != null)
        {
            log("content pending prune " + removed + " leftover=" + j.Pending.Count);
        }
        return removed;
    }

    // Journal already names every revision set at this exact hash - no set JSON.
    private static bool JournalMatchesRevision(Journal j, Revision rev)
    {
        // True only when the revision numbers agree, nothing is pending, and every set in the
        // pointer has the same hash in the journal. Extra set names in the journal are ignored.
        if (j == null || rev == null || j.Revision != rev.Number || j.Pending.Count != 0) return false;
        for (int i = 0; i < rev.Sets.Count; i++)
        {
            string h;
            // A set added to the pointer but absent from the journal is enough to force the
            // manifest scan.
            if (!j.SetHashes.TryGetValue(rev.Sets[i].Name, out h)) return false;
            if (!string.Equals(h, rev.Sets[i].Hash, StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    // Journal knows the rows, but bytes behind them are gone from disk.
    // Cheap exists-only check (no JSON parse).
    private static bool JournalHasHoles(Journal j, string gameDir, Revision rev, out int missing, out long missingBytes)
    {
        // Counts current-pack journal rows whose file is gone. It only checks existence, so a file
        // that is present but wrong is not found here. missingBytes adds only rows with a positive
        // size.
        missing = 0;
        missingBytes = 0;
        if (j == null || j.Files.Count == 0 || string.IsNullOrEmpty(gameDir)) return false;
        bool modsMissing = false;
        // Without a Mods folder every current-pack row counts as missing, with no per-file check.
        try { modsMissing = !Directory.Exists(Path.Combine(gameDir, "Mods")); }
        catch { modsMissing = true; }
        foreach (KeyValuePair<string, JournalEntry> kv in j.Files)
        {
            // Rows outside the current pack's roots are ignored; DropStaleJournal removes them at
            // the end of Pull.
            if (!RelIsCurrentPack(rev, kv.Key)) continue;
            string dest;
            if (modsMissing || !TryResolvePackFile(gameDir, kv.Key, out dest) || !File.Exists(dest))
            {
                missing++;
                if (kv.Value != null && kv.Value.N > 0) missingBytes += kv.Value.N;
            }
        }
        return missing > 0;
    }

    // ------------------------------------------------------------------
    // Linux banned roots (latest.json `linuxBannedRoots`, optional local supplement)
    // ------------------------------------------------------------------

    // Config bans are read once per process; the signed bans live
    // separately in RunLinuxBans (latest.json).
    private static string[] CfgLinuxBans()
    {
        // The launcher config is loaded at most once per process; later edits are not seen until
        // restart.
        if (_cfgBansLoaded) return _cfgBans;
        _cfgBansLoaded = true;
        try
        {
            _cfgBans = NormalizeBanPrefixes(BTO_LauncherConfig.Load().LinuxBannedRoots);
        }
        catch
        {
            _cfgBans = null;
        }
        return _cfgBans;
    }

    /// <summary>
    /// Normalises ban entries: slashes, trimming, a trailing '/', and case-insensitive
    /// de-duplication. Example: " Mods\Foo " becomes "Mods/Foo/". The trailing slash makes a prefix
    /// stop at the folder boundary, so "Mods/Foo/" does not match "Mods/FooBar/a". It returns null
    /// instead of an empty array.
    /// </summary>
    private static string[] NormalizeBanPrefixes(IEnumerable<string> raw)
    {
        if (raw == null) return null;
        HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string r in raw)
        {
            if (string.IsNullOrEmpty(r)) continue;
            string p = r.Replace('\\', '/').Trim();
            if (p.Length == 0) continue;
            if (!p.EndsWith("/", StringComparison.Ordinal)) p += "/";
            set.Add(p);
        }
        // Null when nothing usable is left, which callers read as "no bans from this source".
        if (set.Count == 0) return null;
        return new List<string>(set).ToArray();
    }

    // Called while parsing latest.json. Null / empty clears the list.
    internal static void SetRunLinuxBans(IEnumerable<string> revisionBans)
    {
        // A null or empty input leaves RunLinuxBans null, clearing any earlier signed list.
        string[] norm = NormalizeBanPrefixes(revisionBans);
        RunLinuxBans = norm != null ? new List<string>(norm) : null;
    }

    // Revision + config roots plus the floor entries that must hold
    // before the first signed pointer has been read in this process.
    internal static string[] EffectiveLinuxBanRoots()
    {
        // Off Unix the result is always empty. On Unix it is the union of config, signed and floor
        // prefixes, with trailing slashes removed so they name folders; HashSet order is not
        // defined.
        if (Environment.OSVersion.Platform != PlatformID.Unix) return new string[0];
        HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string[] cfg = CfgLinuxBans();
        if (cfg != null)
        {
            for (int c = 0; c < cfg.Length; c++) set.Add(cfg[c].TrimEnd('/'));
        }
        List<string> rev = RunLinuxBans;
        if (rev != null)
        {
            for (int c = 0; c < rev.Count; c++) set.Add(rev[c].TrimEnd('/'));
        }
        // The floor is added last and always, so it applies even before any pointer has been read.
        for (int i = 0; i < LinuxBannedRootsFloor.Length; i++) set.Add(LinuxBannedRootsFloor[i].TrimEnd('/'));
        string[] effective = new string[set.Count];
        set.CopyTo(effective);
        return effective;
    }

    private static void AddRemoveRootIfMissing(List<string> roots, string root)
    {
        for (int i = 0; i < roots.Count; i++)
        {
            // Case-insensitive, so "mods/x" is not added next to "Mods/x"; existing order is kept.
            if (string.Equals(roots[i], root, StringComparison.OrdinalIgnoreCase)) return;
        }
        roots.Add(root);
    }

    // Linux only: true when the path falls under a floor, config or
    // revision ban prefix.
    private static bool BannedOnThisPlatform(string relPath)
    {
        // Entries are checked against the floor, then config, then signed prefixes, and the first
        // match wins. Every prefix ends with '/', so only paths inside a banned folder match,
        // never the folder name on its own.
        if (Environment.OSVersion.Platform != PlatformID.Unix || string.IsNullOrEmpty(relPath)) return false;
        // Manifest paths are already slash form; the replace covers journal keys written with
        // backslashes.
        string p = relPath.Replace(BACKSLASH, '/');
        for (int b = 0; b < LinuxBannedRootsFloor.Length; b++)
        {
            if (p.StartsWith(LinuxBannedRootsFloor[b], StringComparison.OrdinalIgnoreCase)) return true;
        }
        string[] roots = CfgLinuxBans();
        if (roots != null)
        {
            for (int b = 0; b < roots.Length; b++)
            {
                if (p.StartsWith(roots[b], StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        // The volatile field is read once into a local so the loop sees one list even if a new
        // pointer replaces it meanwhile.
        List<string> server = RunLinuxBans;
        if (server != null)
        {
            for (int b = 0; b < server.Count; b++)
            {
                if (p.StartsWith(server[b], StringComparison.OrdinalIgnoreCase)) return true;
            }
        }
        return false;
    }

    // ------------------------------------------------------------------
    // Set scan (shared by Pull/Inspect).
    // Unchanged set hash + journal rows => skip the set manifest.
    // The post-pull check calls EnsureAllSets + BuildPlan until the gap closes
    // before the journal advances the stored revision.
    // ------------------------------------------------------------------

    private static string LoadChangedSets(string hubBase, Revision rev, Journal j, bool deep, Action<string> log, ILauncherUi ui, List<Entry> entries, HashSet<string> wanted, List<SetRef> fetchedSets, bool refetchSets)
    {
        // An empty journal always fetches every set.
        bool coldJournal = (j.Files.Count == 0);
        // Fills entries, wanted and fetchedSets in place; Pull later feeds all three to
        // EnsureAllSets, BuildPlan and DeleteOwned. It returns a localized error at the first set
        // that fails FetchSet, leaving sets fetched before it in fetchedSets; null means success.
        for (int i = 0; i < rev.Sets.Count; i++)
        {
            SetRef set = rev.Sets[i];
            string have;
            // A set is skipped only when its journal hash matches and none of deep, a cold journal
            // or refetchSets (journal holes) applies.
            if (j.SetHashes.TryGetValue(set.Name, out have) && string.Equals(have, set.Hash, StringComparison.OrdinalIgnoreCase) && !deep && !coldJournal && !refetchSets)
            {
                // A skipped set adds its journal paths to wanted, so DeleteOwned keeps them, but
                // no entries, so BuildPlan does not check those files.
                foreach (KeyValuePair<string, JournalEntry> kv in j.Files)
                {
                    if (string.Equals(kv.Value.T, set.Name, StringComparison.Ordinal) && !BannedOnThisPlatform(kv.Key)) wanted.Add(kv.Key);
                }
                continue; // set unchanged: nothing to compare
            }
            if (ui != null) ui.SetStatus(Loc.F("Список файлов: {0}…", set.Name));
            List<Entry> list = FetchSet(hubBase, set, log);
            // One bad manifest stops the scan of all later sets in this call.
            if (list == null) return Loc.F("набор {0} не сошёлся по sha256", set.Name);
            fetchedSets.Add(set);
            for (int k = 0; k < list.Count; k++)
            {
                // Banned entries are left out of both entries and wanted, so when their set was
                // fetched, their journal rows count as unwanted in DeleteOwned.
                if (BannedOnThisPlatform(list[k].P)) continue;
                entries.Add(list[k]);
                wanted.Add(list[k].P);
            }
        }
        return null;
    }

    private static string EnsureAllSets(string hubBase, Revision rev, Action<string> log, ILauncherUi ui, List<Entry> entries, HashSet<string> wanted, List<SetRef> fetchedSets)
    {
        // Names already in fetchedSets are not fetched again, so each set's entries are added at
        // most once across both scans.
        HashSet<string> have = new HashSet<string>(LauncherPlatform.RelComparer);
        for (int i = 0; i < fetchedSets.Count; i++) have.Add(fetchedSets[i].Name);
        for (int i = 0; i < rev.Sets.Count; i++)
        {
            SetRef set = rev.Sets[i];
            // Only sets LoadChangedSets skipped are fetched here, so the post-check plan sees
            // every file of the revision.
            if (have.Contains(set.Name)) continue;
            if (ui != null) ui.SetStatus(Loc.F("Список файлов: {0}…", set.Name));
            List<Entry> list = FetchSet(hubBase, set, log);
            if (list == null) return Loc.F("набор {0} не сошёлся по sha256", set.Name);
            fetchedSets.Add(set);
            have.Add(set.Name);
            for (int k = 0; k < list.Count; k++)
            {
                if (BannedOnThisPlatform(list[k].P)) continue;
                entries.Add(list[k]);
                wanted.Add(list[k].P);
            }
        }
        return null;
    }

    internal sealed class InspectResult
    {
        /// <summary>
        /// True once a signed pointer was read.
        /// </summary>
        public bool CdnSeen;
        public bool PointerMissing;
        public string Note;
        public int Revision;
        public int JournalRevision;
        public bool HasJournal;
        public bool Pending;
        public int PendingCount;
        public bool UpToDate;
        public int DownloadCount;
        public long DownloadBytes;
        public int Unchanged;
        public string Error;
    }

    // Read-only CDN + journal comparison for Settings / Maintenance.
    public static InspectResult Inspect(string hubBase, string gameDir, Action<string> log)
    {
        // Reports what a pull would do without downloading anything. It may still save the journal
        // when it removes banned rows or stale pending paths. With no game dir only the revision
        // is filled in; a matching journal answers without any manifest, from hole counts alone.
        InspectResult ir = new InspectResult();
        if (string.IsNullOrEmpty(hubBase)) { ir.Error = Loc.T("нет CDN URL"); return ir; }
        bool pointerMissing;
        Revision rev = FetchRevision(hubBase, log, out pointerMissing);
        // The error text tells a 404 on the pointer apart from every other failure.
        if (rev == null) { ir.PointerMissing = pointerMissing; ir.Error = pointerMissing ? "pointer 404" : "latest.json unreachable"; return ir; }
        ir.CdnSeen = true;
        ir.Revision = rev.Number;
        ir.Note = rev.Note;
        if (string.IsNullOrEmpty(gameDir))
        {
            if (log != null) log("content inspect latest=" + rev.Number + " (no game dir)");
            return ir;
        }

        // A journal for another game folder loads empty here, so HasJournal below reports false.
        Journal j = LoadJournal(gameDir, log);
        int banDrop = 0;
        List<string> banKeys = new List<string>();
        foreach (KeyValuePair<string, JournalEntry> kv in j.Files)
        {
            if (BannedOnThisPlatform(kv.Key)) banKeys.Add(kv.Key);
        }
        // Removed after the loop, as the dictionary cannot change while enumerated; the journal is
        // saved right away when anything was purged.
        for (int i = 0; i < banKeys.Count; i++) { j.Files.Remove(banKeys[i]); banDrop++; }
        if (banDrop > 0)
        {
            if (log != null) log("linux ban: purged " + banDrop + " journal entries (UI-AshenUI)");
            SaveJournal(j, log);
        }

        // Pending paths whose .next has gone are dropped first, so PendingCount reflects only
        // files still waiting.
        int stalePending = PruneStalePending(j, gameDir, log);
        if (stalePending > 0) SaveJournal(j, log);
        // A journal counts as present with either a revision number or any file rows.
        ir.HasJournal = (j.Revision > 0) || (j.Files.Count > 0);
        ir.JournalRevision = j.Revision;
        ir.PendingCount = j.Pending.Count;
        ir.Pending = (j.Pending.Count > 0);
        int missJ; long missJB;
        bool jHoles = JournalHasHoles(j, gameDir, rev, out missJ, out missJB);
        // When the journal matches the pointer, the answer rests on file existence alone: no holes
        // means up to date; otherwise hole counts and journal sizes stand in for a download plan.
        if (JournalMatchesRevision(j, rev))
        {
            if (!jHoles)
            {
                ir.UpToDate = j.Pending.Count == 0;
                if (log != null) log("content inspect latest=" + rev.Number + " journal=" + j.Revision + " upToDate");
                return ir;
            }
            // Counts here come from journal rows, not manifests, so changed-but-present files are
            // not included.
            ir.DownloadCount = missJ;
            ir.DownloadBytes = missJB;
            ir.UpToDate = false;
            if (log != null) log("content inspect holes=" + missJ + " bytes=" + missJB);
            return ir;
        }

        List<Entry> entries = new List<Entry>();
        HashSet<string> wanted = new HashSet<string>(LauncherPlatform.RelComparer);
        List<SetRef> fetchedSets = new List<SetRef>();
        // Holes are passed as refetchSets, so every set manifest is read even when its hash is
        // unchanged.
        ir.Error = LoadChangedSets(hubBase, rev, j, false, log, null, entries, wanted, fetchedSets, jHoles);
        if (!string.IsNullOrEmpty(ir.Error)) return ir;

        // Same planner settings as the first pass of Pull: not deep, same-size files trusted when
        // the journal is cold.
        Plan plan = BuildPlan(rev, entries, j, gameDir, false, true);
        ir.DownloadCount = plan.Download.Count;
        ir.DownloadBytes = plan.DownloadBytes;
        ir.Unchanged = plan.Unchanged;
        ir.UpToDate = (plan.Download.Count == 0 && j.Pending.Count == 0);
        if (log != null) log("content inspect latest=" + rev.Number + " journal=" + j.Revision + " get=" + ir.DownloadCount);
        return ir;
    }

    public static string FormatDiff(int files, long bytes)
    {
        return Loc.F("Есть обновление: {0} файлов, {1}", files.ToString(CultureInfo.InvariantCulture), Mb(bytes));
    }

    // ------------------------------------------------------------------
    // Blob pull (shared): up to BlobWorkers lanes, verify, install.
    // ------------------------------------------------------------------

    private static void PullBlobs(string hubBase, Revision rev, string gameDir,
        Journal j, List<Entry> batch, PullResult res,
        ILauncherUi ui, Action<string> log, Func<bool> cancelled, Func<bool> paused, bool verifyCache)
    {
        // Downloads and installs a batch on up to BlobWorkers threads. The threads share one claim
        // index, the result counters and the journal, all behind gate, and are joined before
        // returning, so the caller sees final counts and journal rows. Cached blobs count as
        // downloads.
        if (batch == null || batch.Count == 0 || res.Cancelled) return;
        long doneBytes = 0;
        long totalBytes = 0;
        // Unknown sizes count as 0; the total is floored at 1 so progress math never divides by
        // zero.
        for (int i = 0; i < batch.Count; i++) totalBytes += Math.Max(0L, batch[i].N);
        totalBytes = Math.Max(1L, totalBytes);

        // Shared claim index: each lane takes batch[next] under gate and advances it, so every
        // entry is claimed exactly once.
        int next = 0;              // index of the next unclaimed entry
        int started = 0;
        object gate = new object();
        // Hashes currently being fetched. Two entries with one hash would share a .part, so a
        // second lane waits until the first finishes and then finds the blob in the cache.
        HashSet<string> fetching = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // entries with one hash share a .part: one lane at a time
        int lastBarTick = 0;

        // A single entry gets one lane; otherwise lanes = min(8, count). Example: a 3-entry batch
        // starts 3 threads.
        int lanes = (batch.Count < 2) ? 1 : Math.Min(BlobWorkers, batch.Count);
        if (ui != null) ui.BeginLanes(lanes);

        // Dedicated background threads, joined before returning.
        List<Thread> pool = new List<Thread>();
        for (int li = 0; li < lanes; li++)
        {
            int lane = li;
            // lane is copied per iteration so each closure keeps its own lane index.
            Thread t = new Thread(delegate ()
            {
                while (true)
                {
                    // A cancel noticed while paused marks the whole pull cancelled and ends this
                    // lane; the other lanes stop at their next claim.
                    if (!WaitWhilePaused(paused, cancelled))
                    {
                        lock (gate) { res.Cancelled = true; }
                        return;
                    }
                    Entry e;
                    long laneBytes = 0;
                    lock (gate)
                    {
                        // Once any lane sets Cancelled, the others stop before claiming more work.
                        if (res.Cancelled) return;
                        if (cancelled != null && cancelled()) { res.Cancelled = true; return; }
                        if (next >= batch.Count) return;
                        // After claiming, the lane shows it in the UI and then calls Monitor.Wait
                        // while another lane holds the same hash. Wait releases gate while
                        // blocked, and PulseAll after each fetch wakes it.
                        e = batch[next++];
                        started++;
                        // Progress is in whole MiB with 1 added to the maximum, so a batch under 1
                        // MiB still has a non-zero maximum.
                        if (ui != null) ui.SetProgress((int)(doneBytes / 1048576), (int)(totalBytes / 1048576) + 1, Loc.F("Докачка {0}/{1}  {2}", started, batch.Count, Leaf(e.P)));
                        // Show the lane immediately: fetching a big .unity3d
                        // can take minutes with no UI update at all.
                        if (ui != null) ui.SetLane(lane, Leaf(e.P), 0, Math.Max(1L, e.N));
                        while (!fetching.Add(e.S)) Monitor.Wait(gate);
                    }
                    int lastLaneTick = 0;
                    string leaf = Leaf(e.P);
                    // The cancel callback also checks res.Cancelled, so a cancel seen by one lane
                    // stops in-flight downloads on the others.
                    bool ok = FetchBlob(hubBase, rev, e, log,
                        delegate () { return res.Cancelled || (cancelled != null && cancelled()); },
                        paused,
                        delegate (long n)
                        {
                            long doneNow;
                            // laneBytes records what this entry added, so a failure can top the
                            // bar up by the remainder.
                            lock (gate) { doneBytes += n; laneBytes += n; doneNow = doneBytes; }
                            if (ui == null) return;
                            int now = Environment.TickCount;
                            int lastBar = lastBarTick;
                            // TickCount differences are taken unchecked to survive wrap-around;
                            // CompareExchange lets one lane win each 80 ms window, so the bar is
                            // not flooded by all lanes.
                            if (unchecked(now - lastBar) >= 80
                                && Interlocked.CompareExchange(ref lastBarTick, now, lastBar) == lastBar)
                            {
                                ui.SetProgress((int)(doneNow / 1048576), (int)(totalBytes / 1048576) + 1, null);
                            }
                        },
                        delegate (long fileGot, long fileTotal)
                        {
                            if (ui == null) return;
                            int now = Environment.TickCount;
                            // lastLaneTick is per lane, so no lock is needed. Completion always
                            // redraws, so a lane never stops short of full.
                            if (fileGot >= fileTotal || unchecked(now - lastLaneTick) >= 80)
                            {
                                lastLaneTick = now;
                                ui.SetLane(lane, leaf, fileGot, fileTotal);
                            }
                        },
                        verifyCache);
                    lock (gate)
                    {
                        // The hash is released before the result is judged, so waiting lanes wake
                        // even after a failure.
                        fetching.Remove(e.S); Monitor.PulseAll(gate);
                        if (!ok)
                        {
                            // A failure during cancel counts as cancel, not as failure. Otherwise
                            // the missing bytes are added to doneBytes: N = 10 MiB with 4 MiB
                            // received adds 6 MiB, so the bar still reaches the total.
                            if (cancelled != null && cancelled()) { res.Cancelled = true; }
                            else { res.Failed++; doneBytes += Math.Max(0L, e.N) - laneBytes; }
                            continue;
                        }
                        res.Downloaded++;
                        // Bytes adds the manifest size even for a cache hit, so it measures bytes
                        // provided, not bytes transferred.
                        res.Bytes += Math.Max(0L, e.N);
                    }
                    string dest;
                    // A path that no longer resolves counts as a failure after the blob is already
                    // cached.
                    if (!TryResolvePackFile(gameDir, e.P, out dest)) { lock (gate) { res.Failed++; } continue; }
                    bool deferred;
                    // The install reads from BlobCachePath, which FetchBlob has just filled for
                    // this hash.
                    if (!Install(BlobCachePath(e.S), dest, out deferred, log))
                    {
                        lock (gate) { res.Failed++; }
                        continue;
                    }
                    lock (gate)
                    {
                        if (deferred)
                        {
                            res.Deferred++;
                            // Deferred files get no journal row; they stay pending until the .next
                            // is applied.
                            if (!j.Pending.Contains(e.P)) j.Pending.Add(e.P);
                        }
                        else
                        {
                            res.Applied++;
                            j.Pending.Remove(e.P);
                            // Only files written in place are recorded, with the size and time
                            // read back from disk.
                            RecordInstalled(j, e, dest);
                        }
                    }
                }
            });
            // Background threads do not keep the process alive, yet they are still joined below.
            t.IsBackground = true;
            t.Start();
            pool.Add(t);
        }

        // Joining every lane makes all updates to res and j visible to the caller and keeps lanes
        // from outliving the pull.
        for (int i = 0; i < pool.Count; i++) pool[i].Join();
        if (ui != null) ui.EndLanes();
    }

    // ------------------------------------------------------------------
    // Pull
    // ------------------------------------------------------------------

    internal sealed class PullResult
    {
        /// <summary>
        /// True once a signed pointer was read; false for missing inputs or an unreachable pointer.
        /// </summary>
        public bool Ran;
        /// <summary>
        /// No failures remained; deferred files do not clear it.
        /// </summary>
        public bool Ok;
        public bool Cancelled;
        /// <summary>
        /// The pull converged: nothing failed and nothing was deferred, so the journal moved to
        /// this revision.
        /// </summary>
        public bool Complete;
        public int Revision;
        public int Downloaded;
        public int Applied;
        public int Deferred;
        public int Deleted;
        /// <summary>
        /// Reset to 0 by each post-check pass, so a clean recheck clears failures from earlier
        /// passes.
        /// </summary>
        public int Failed;      // mismatch/unsafe/cannot install -> file not usable
        public long Bytes;
        public string Error;
        /// <summary>
        /// Signed removal roots; on Unix the banned roots are appended for the caller to act on.
        /// </summary>
        public List<string> RemoveRoots = new List<string>();
        public List<string> OwnedRoots = new List<string>();
    }

    /// <summary>
    /// Full update. Shortcut when the journal already matches; otherwise scan changed sets, plan,
    /// download, confirm Same entries in the journal, then recheck every set and repair. Deletions
    /// and sweeps run only after a clean result; the journal is saved at the end unless the pull
    /// was cancelled. cancelled and paused are polled by every lane.
    /// </summary>
    public static PullResult Pull(string hubBase, string gameDir, ILauncherUi ui, Action<string> log, bool deep, Func<bool> cancelled, Func<bool> paused = null)
    {
        PullResult res = new PullResult();
        // Missing hub or game folder returns a default result with Ran false and no error text.
        if (string.IsNullOrEmpty(hubBase) || string.IsNullOrEmpty(gameDir)) return res;

        Stopwatch sw = Stopwatch.StartNew();
        Revision rev = FetchRevision(hubBase, log);
        long tRev = sw.ElapsedMilliseconds;
        if (rev == null) { res.Error = "latest.json unreachable"; return res; }

        res.Ran = true;
        res.Revision = rev.Number;
        // Shares the pointer's list; the Unix branch builds a new list, so rev.Remove itself is
        // never extended.
        res.RemoveRoots = rev.Remove;
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            List<string> merged = new List<string>(res.RemoveRoots);
            // The floor folder is always added on Unix, next to the config and signed bans, with
            // trailing slashes removed.
            AddRemoveRootIfMissing(merged, "Mods/UI-AshenUI");
            string[] cfg = CfgLinuxBans();
            if (cfg != null)
            {
                for (int c = 0; c < cfg.Length; c++) AddRemoveRootIfMissing(merged, cfg[c].TrimEnd('/'));
            }
            if (rev.LinuxBannedRoots != null)
            {
                for (int c = 0; c < rev.LinuxBannedRoots.Count; c++)
                {
                    string ban = (rev.LinuxBannedRoots[c] ?? "").Replace('\\', '/').Trim().TrimEnd('/');
                    if (ban.Length > 0) AddRemoveRootIfMissing(merged, ban);
                }
            }
            res.RemoveRoots = merged;
        }
        res.OwnedRoots = rev.OwnedRoots;
        if (log != null) log("content revision " + rev.Number + " sets=" + rev.Sets.Count + " files=" + rev.Files);

        Journal j = LoadJournal(gameDir, log);
        // Pending paths whose .next is already gone are dropped first, so they do not block
        // JournalMatchesRevision.
        if (PruneStalePending(j, gameDir, log) > 0) SaveJournal(j, log);
        // Taken before any change to the journal; it decides Verified at the end.
        bool coldJournal = (j.Files.Count == 0);

        // Common launch / manual Update: latest.json already names this
        // revision and every journal set hash matches - skip every set JSON
        // GET. Journal rows whose file is absent from disk are holes:
        // rewalk sets and queue downloads.
        int missJ; long missJB;
        bool jHoles = JournalHasHoles(j, gameDir, rev, out missJ, out missJB);
        // Taken only when the revision and all set hashes match, deep is off, and every journal
        // file exists. The journal is still tidied, husks swept and the journal saved.
        if (JournalMatchesRevision(j, rev) && !deep && !jHoles)
        {
            // Runs here too, so rows from roots the pointer no longer owns leave the journal even
            // on the shortcut.
            DropStaleJournal(j, rev, log);
            SweepLeftoverModHusks(gameDir, rev, log);
            SaveJournal(j, log);
            res.Ok = true;
            res.Complete = true;
            if (log != null) log("content up to date in " + sw.ElapsedMilliseconds + " ms (latest.json " + tRev + " ms, no set manifest needed)");
            if (ui != null) ui.AddRow("готово", "ревизия", Loc.F("актуальна ({0})", rev.Number));
            return res;
        }
        if (jHoles && log != null) log("content journal holes=" + missJ + " bytes=" + missJB + " (refetch sets, journal is not the disk)");

        List<Entry> entries = new List<Entry>();
        HashSet<string> wanted = new HashSet<string>(LauncherPlatform.RelComparer);
        List<SetRef> fetchedSets = new List<SetRef>();
        // Holes force every set manifest to be read, since the journal no longer describes the
        // disk.
        string setErr = LoadChangedSets(hubBase, rev, j, deep, log, ui, entries, wanted, fetchedSets, jHoles);
        if (!string.IsNullOrEmpty(setErr))
        {
            res.Error = setErr;
            if (ui != null) ui.AddRow("ошибка", "ревизия", res.Error);
            return res;
        }

        if (ui != null) ui.SetStatus(Loc.T("Сверяю файлы…"));
        long tSets = sw.ElapsedMilliseconds;
        // trustSizeWhenNoJournal is true only here and in Inspect; the rechecks below pass false.
        Plan plan = BuildPlan(rev, entries, j, gameDir, deep, true);
        if (log != null) log("content plan check=" + plan.Checked + " same=" + plan.Unchanged
            + " get=" + plan.Download.Count + " bytes=" + plan.DownloadBytes
            + " (latest " + tRev + " ms, sets " + (tSets - tRev) + " ms, diff " + (sw.ElapsedMilliseconds - tSets) + " ms"
            + ", deep=" + deep + ", hashed " + plan.Hashed + " files / " + Mb(plan.HashedBytes) + ")");
        if (ui != null) ui.AddRow("готово", Loc.F("ревизия {0}", rev.Number), Loc.F("к докачке {0} файлов, {1} (на месте {2})",
            plan.Download.Count, Mb(plan.DownloadBytes), plan.Unchanged));

        // download in parallel lanes
        PullBlobs(hubBase, rev, gameDir, j, plan.Download, res, ui, log, cancelled, paused, false);
        // Each Same entry gets a fresh journal row with the manifest hash and the current size and
        // time, unless it is pending.
        for (int i = 0; i < plan.Same.Count; i++)
        {
            Entry same = plan.Same[i];
            string dest;
            if (!j.Pending.Contains(same.P) && TryResolvePackFile(gameDir, same.P, out dest)) RecordInstalled(j, same, dest);
        }

        // Post-pass: fetch every set and re-check all files without trusting
        // sizes; repair what is still missing or different, up to
        // PostCheckRepairs passes.
        if (!res.Cancelled)
        {
            // The post-check runs even when nothing was downloaded, and is skipped only on cancel.
            if (ui != null) ui.SetStatus(Loc.T("Проверяю файлы…"));
            // A set that fails here is only logged; the recheck uses whatever entries are loaded.
            string fullErr = EnsureAllSets(hubBase, rev, log, ui, entries, wanted, fetchedSets);
            if (!string.IsNullOrEmpty(fullErr) && log != null) log("content post-check sets: " + fullErr);
            // Each pass plans, drops pending paths, and stops when nothing is left; otherwise it
            // downloads the rest with cache re-hashing.
            for (int repair = 0; repair < PostCheckRepairs && !res.Cancelled; repair++)
            {
                // Not deep and no cold-journal size trust: files without a matching journal row
                // are hashed.
                Plan recheck = BuildPlan(rev, entries, j, gameDir, false, false);
                // Pending paths are taken out, since their bytes wait in .next and a new download
                // would only be deferred again.
                for (int i = recheck.Download.Count - 1; i >= 0; i--)
                    if (j.Pending.Contains(recheck.Download[i].P)) recheck.Download.RemoveAt(i);
                if (recheck.Download.Count == 0)
                {
                    // A clean pass clears failures left from the main download.
                    res.Failed = 0; // live files match the journal
                    if (log != null) log("content post-check clean pass=" + repair + " files=" + recheck.Checked);
                    if (ui != null && (res.Downloaded > 0 || repair > 0))
                        ui.AddRow("готово", "проверка", Loc.T("файлы на месте"));
                    break;
                }
                if (log != null) log("content post-check holes=" + recheck.Download.Count
                    + " bytes=" + recheck.DownloadBytes + " pass=" + repair);
                if (ui != null)
                {
                    ui.AddRow("проверка", "файлы", Loc.F("разошлось {0}, {1} — докачиваю",
                        recheck.Download.Count, Mb(recheck.DownloadBytes)));
                    ui.SetStatus(Loc.T("Докачка после проверки…"));
                }
                // Failed is reset so it counts only this pass's downloads.
                res.Failed = 0;
                // verifyCache true: a cached blob that no longer hashes correctly is fetched again
                // instead of reinstalled.
                PullBlobs(hubBase, rev, gameDir, j, recheck.Download, res, ui, log, cancelled, paused, true);
                // After the last repair pass one more plan counts non-pending files still wrong;
                // with PostCheckRepairs = 2 that happens after pass 1.
                if (repair == PostCheckRepairs - 1 && !res.Cancelled)
                {
                    Plan final = BuildPlan(rev, entries, j, gameDir, false, false);
                    int real = 0;
                    for (int f = 0; f < final.Download.Count; f++)
                    {
                        if (j.Pending.Contains(final.Download[f].P)) continue;
                        real++;
                    }
                    if (real == 0)
                    {
                        res.Failed = 0;
                        if (ui != null) ui.AddRow("готово", "проверка", Loc.T("файлы на месте"));
                    }
                    else
                    {
                        // The larger of download failures and leftover files is kept, so the
                        // result is never lower than the leftover count.
                        res.Failed = Math.Max(res.Failed, real);
                        if (ui != null) ui.AddRow("ошибка", "проверка",
                            Loc.F("ещё разошлось {0} — «Обновить» ещё раз", real));
                    }
                }
            }
        }

        // Deleting and sweeping wait for a pull with no failures, so an unfinished update does not
        // also lose files.
        if (!res.Cancelled && res.Failed == 0)
        {
            // fetchedSets includes sets loaded by EnsureAllSets, so after a full post-check every
            // set is treated as fetched.
            res.Deleted = DeleteOwned(rev, j, wanted, gameDir, fetchedSets, log);
            DropStaleJournal(j, rev, log);
            SweepLeftoverModHusks(gameDir, rev, log);
        }

        // The journal advances the revision only if this pull converged:
        // no failures and nothing deferred.
        if (!res.Cancelled)
        {
            // Set hashes are stored even when the pull did not converge; the revision number below
            // is what keeps JournalMatchesRevision false until a pull converges.
            for (int i = 0; i < fetchedSets.Count; i++) j.SetHashes[fetchedSets[i].Name] = fetchedSets[i].Hash;
            // Deferred files block convergence: they must be applied at the next start before the
            // revision counts as installed.
            bool converged = (res.Failed == 0 && res.Deferred == 0);
            if (converged) j.Revision = rev.Number;
            // Verified becomes true after a deep or first-time pull that converged, and false
            // after a first-time pull that did not; other pulls leave it as it was.
            if (converged && (deep || coldJournal)) j.Verified = true;
            else if (coldJournal) j.Verified = false;
            j.GameDir = gameDir;
            SaveJournal(j, log);
            res.Complete = converged;
            res.Ok = (res.Failed == 0);
            // Cache pruning runs only after convergence, so blobs still needed for repairs stay in
            // the cache.
            if (converged) PruneCache(CacheKeepBytes, log);
        }
        if (ui != null)
        {
            if (res.Downloaded > 0 || res.Deleted > 0 || res.Failed > 0)
                ui.AddRow(res.Failed > 0 ? "ошибка" : "готово", "патч",
                    Loc.F("скачано {0} ({1})", res.Downloaded, Mb(res.Bytes)) +
                    (res.Deferred > 0 ? Loc.F(", применится при след. запуске {0}", res.Deferred) : "") +
                    (res.Deleted > 0 ? Loc.F(", снято {0}", res.Deleted) : "") +
                    (res.Failed > 0 ? Loc.F(", не вышло {0}", res.Failed) : ""));
        }
        return res;
    }

    /// <summary>
    /// The size and mtime come from the file on disk when it exists; otherwise the manifest size
    /// (at least 0) and time 0. Any exception leaves the journal as it was.
    /// </summary>
    private static void RecordInstalled(Journal j, Entry e, string dest)
    {
        try
        {
            FileInfo fi = new FileInfo(dest);
            JournalEntry je = new JournalEntry();
            je.S = e.S;
            // After a deferred install the real file is still the old one, which is why PullBlobs
            // does not call this for deferred files.
            je.N = fi.Exists ? fi.Length : Math.Max(0L, e.N);
            je.M = fi.Exists ? Mtime(fi) : 0;
            je.T = e.Set;
            j.Files[e.P] = je;
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Read-only check (Check button)
    // ------------------------------------------------------------------

    internal sealed class VerifyResult
    {
        public bool CdnOk;
        public int Revision;
        public int Mismatch;   // changed / missing / size-suspect
        public long Bytes;
        public string Text = "";
    }

    // Plan + force checks every file (size first, then sha256 when size alone
    // cannot satisfy the journal, including cold journal at same byte count).
    // Downloads nothing. Numbers in the text are real planner counters so the
    // report never contradicts itself.
    public static VerifyResult Verify(string hubBase, string gameDir, bool deep, Action<string> log, ILauncherUi ui, Func<bool> cancelled)
    {
        // Every set manifest is fetched whatever the journal says, and a single bad set ends the
        // check with only its name in Text. The journal is read but never saved.
        VerifyResult r = new VerifyResult();
        Stopwatch sw = Stopwatch.StartNew();
        if (string.IsNullOrEmpty(hubBase)) { r.Text = Loc.T("CDN недоступен"); return r; }
        Revision rev = FetchRevision(hubBase, log);
        if (rev == null) { r.Text = Loc.T("CDN недоступен"); return r; }
        r.CdnOk = true;
        r.Revision = rev.Number;

        // A set that fails its checksum stops the check.
        List<Entry> entries = new List<Entry>();
        // Sets are fetched in pointer order; no hash comparison against the journal happens here.
        for (int i = 0; i < rev.Sets.Count; i++)
        {
            List<Entry> list = FetchSet(hubBase, rev.Sets[i], log);
            if (list == null) { r.Text = Loc.F("набор {0} не сошёлся по sha256", rev.Sets[i].Name); return r; }
            // Banned paths are left out, so on Linux they count as neither matching nor differing.
            for (int k = 0; k < list.Count; k++) if (!BannedOnThisPlatform(list[k].P)) entries.Add(list[k]);
        }
        long tSets = sw.ElapsedMilliseconds;
        // A journal for another game folder loads empty, making every same-sized file go through
        // hashing.
        Journal j = LoadJournal(gameDir, log);
        if (ui != null) ui.SetStatus(deep ? Loc.T("Полная проверка хешей…") : Loc.T("Быстрая проверка…"));
        // trustSizeWhenNoJournal false: a cold journal is never accepted on size alone, so
        // first-run checks hash every same-sized file.
        Plan plan = BuildPlan(rev, entries, j, gameDir, deep, false);
        r.Mismatch = plan.Download.Count;
        r.Bytes = plan.DownloadBytes;
        StringBuilder sb = new StringBuilder();
        sb.Append(Loc.F("ревизия {0}: совпало {1}, разошлось {2}", rev.Number, plan.Unchanged, plan.Download.Count));
        if (plan.Download.Count > 0) sb.Append(Loc.F(" ({0} к докачке)", Mb(plan.DownloadBytes)));
        if (log != null) log("content verify deep=" + deep + " " + sb
            + " (manifests " + tSets + " ms, disk " + (sw.ElapsedMilliseconds - tSets) + " ms"
            + ", hashed " + plan.Hashed + " files / " + Mb(plan.HashedBytes) + ", journal " + j.Files.Count + " entries)");
        // At most 20 differing paths are listed; the rest appear as a count on one line.
        int listed = Math.Min(plan.Download.Count, 20);
        for (int i = 0; i < listed; i++)
        {
            Entry e = plan.Download[i];
            string line = "  " + e.P + "  " + Mb(Math.Max(0L, e.N));
            sb.Append("\r\n").Append(line);
            if (log != null) log("content diff" + line);
        }
        if (plan.Download.Count > listed) sb.Append("\r\n  ").Append(Loc.F("… и ещё {0}", plan.Download.Count - listed));
        r.Text = sb.ToString();
        return r;
    }

    // ==================================================================
    // Hashing
    // ==================================================================

    public static string Sha256File(string path)
    {
        // FileShare.ReadWrite allows hashing a file another process holds open for writing. Any
        // error gives null, which never equals a manifest hash.
        try { using (SHA256 sha = SHA256.Create()) using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, BufferSize)) return Hex(sha.ComputeHash(fs)); }
        catch { return null; }
    }

    public static string Sha256Bytes(byte[] data)
    {
        // A null array is hashed as empty input instead of throwing.
        using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data ?? new byte[0]));
    }

    private static string Hex(byte[] bytes)
    {
        StringBuilder sb = new StringBuilder(bytes.Length * 2);
        // Lowercase hex, matching the form LowerHash gives manifest and journal hashes.
        for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    private static string LowerHash(string s)
    {
        // Empty input becomes null, not "", so a missing hash never equals a computed one.
        if (string.IsNullOrEmpty(s)) return null;
        return s.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// First eight characters for log lines; shorter or null values are returned as they are (null
    /// as "").
    /// </summary>
    private static string ShortHash(string h) { return string.IsNullOrEmpty(h) || h.Length < 8 ? (h ?? "") : h.Substring(0, 8); }
    /// <summary>
    /// Splits on '/' only, matching the slash form of manifest paths.
    /// </summary>
    private static string Leaf(string rel)
    {
        if (string.IsNullOrEmpty(rel)) return "";
        int slash = rel.LastIndexOf('/');
        return slash < 0 ? rel : rel.Substring(slash + 1);
    }

    private static string Mb(long bytes)
    {
        // KiB below 1 MiB: a day-to-day pack delta is often tens of KiB and
        // "0,0 МБ" read like an error rather than a small patch.
        if (bytes < 1048576L) return (Math.Max(1L, bytes / 1024L)).ToString(CultureInfo.InvariantCulture) + " " + Loc.T("КБ");
        // Sizes under 1 MiB show as whole KiB with a minimum of 1: 50,000 bytes gives "48", 0
        // gives "1". Larger sizes use invariant N1 format: 1,572,864 bytes gives "1.5", 1,300 MiB
        // gives "1,300.0".
        return (bytes / 1048576.0).ToString("N1", CultureInfo.InvariantCulture) + " " + Loc.T("МБ");
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    // CAS LRU: cheap mtime ordering, oldest blobs go first until the cache
    // fits keepBytes. Runs after a complete pull.
    public static long PruneCache(long keepBytes, Action<string> log)
    {
        // Deletes the oldest cache files until the total is at most keepBytes, and returns the
        // bytes freed. A cache hit does not update a blob's write time, so age means time of
        // download. Any error ends pruning quietly.
        long freed = 0;
        try
        {
            string dir = CasCacheDir();
            if (!Directory.Exists(dir)) return 0;
            List<FileInfo> all = new List<FileInfo>();
            long total = 0;
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                FileInfo fi = new FileInfo(f);
                all.Add(fi);
                total += fi.Length;
            }
            // Every file under the cache counts, including leftover .part files.
            if (total <= keepBytes) return 0;
            // Sorted by last write time, oldest first.
            all.Sort(delegate(FileInfo a, FileInfo b) { return a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc); });
            // Example: 2.5 GiB cached with a 2 GiB cap deletes the oldest files until at least 0.5
            // GiB is freed.
            for (int i = 0; i < all.Count && total - freed > keepBytes; i++)
            {
                long n = all[i].Length;
                // A file that cannot be deleted is skipped and not counted, so the loop moves on
                // to newer files.
                try { all[i].Delete(); freed += n; } catch { }
            }
            if (log != null && freed > 0) log("content cache pruned " + Mb(freed));
        }
        catch { }
        return freed;
    }

    // ==================================================================
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // Published channel: "stable" reads the stable pointer, anything else the default one.
    public static string Channel = "test";

    // Always banned on Linux, even before any signed pointer has been read.
    private static readonly string[] LinuxBannedRootsFloor = new string[] { "Mods/UI-AshenUI/" };

    /// <summary>
    /// Used by BannedOnThisPlatform to turn journal keys into slash form before prefix matching.
    /// </summary>
    private static readonly char BACKSLASH = '\\';
}
