// APPLY-NEXT module (pure C#, no external deps).
// For every *.next file under the mods dir it copies <name>.next -> <name> (overwrite),
// deletes the .next, and logs "applied"/"locked" lines. Locked targets are skipped + reported.
using System;
using System.Collections.Generic;
using System.IO;

namespace Launcher.BTO
{
    /// <summary>APPLY-NEXT: materialise staged <name>.next over <name>.</summary>
    internal static class BTO_ApplyNext
    {
        /// <summary>Back-compat overload (no locked count out-param).</summary>
        public static int Apply(string mods, Action<string> log)
        {
            int _; return Apply(mods, out _, log);
        }

        /// <summary>
        /// Applies every *.next under <paramref name="mods"/> over its sibling target.
        /// Returns the number of targets actually replaced.
        /// </summary>
        public static int Apply(string mods, out int locked, Action<string> log)
        {
            locked = 0;
            int applied = 0;
            List<string> nexts = new List<string>();
            try
            {
                // If the tree can't be listed, nothing is applied and no summary line is logged.
                string[] all = Directory.GetFiles(mods, "*", SearchOption.AllDirectories);
                for (int i = 0; i < all.Length; i++)
                {
                    string p = all[i];
                    if (!Path.GetFileName(p).EndsWith(".next", StringComparison.OrdinalIgnoreCase)) continue;
                    // skip any *.next that lives in the harmony folder.
                    if (p.IndexOf("0_TFP_Harmony", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    nexts.Add(p);
                }
            }
            catch { return 0; }
            // Any *ModInfo.xml.next sorts after everything else; otherwise alphabetical (deterministic).
            nexts.Sort(delegate(string a, string b)
            {
                // ModInfo.xml files are therefore replaced only after every other staged file in
                // this run.
                bool am = a.EndsWith("ModInfo.xml.next", StringComparison.OrdinalIgnoreCase);
                bool bm = b.EndsWith("ModInfo.xml.next", StringComparison.OrdinalIgnoreCase);
                if (am != bm) return am ? 1 : -1;
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            });
            foreach (string next in nexts)
            {
                // The filter guarantees the name ends with the 5-character ".next".
                string dest = next.Substring(0, next.Length - 5); // strip ".next"
                bool ok = false;
                // Bounded retry, then a move-by-rename fallback; else count it "locked".
                for (int attempt = 0; attempt < 16 && !ok; attempt++)
                {
                    // Up to 16 tries with a 250 ms pause after each failure, about 4 s per file
                    // before it counts as locked. Other exception types are not caught here and
                    // leave Apply.
                    try { File.Copy(next, dest, true); ok = true; }
                    catch (IOException) { ok = TryReplaceByMove(next, dest); if (!ok) System.Threading.Thread.Sleep(250); }
                    catch (UnauthorizedAccessException) { ok = TryReplaceByMove(next, dest); if (!ok) System.Threading.Thread.Sleep(250); }
                }
                if (!ok) { locked++; if (log != null) log("locked " + dest); continue; }
                // After a move-by-rename the .next is already gone. A failed delete leaves it to
                // be applied again on the next run.
                try { File.Delete(next); } catch { }
                applied++;
                if (log != null) log("applied " + dest);
            }
            if (log != null) log("done applied=" + applied + " locked=" + locked);
            return applied;
        }

        private static bool TryReplaceByMove(string next, string dest)
        {
            try
            {
                // The old target is moved aside first and moved back if the new file can't take
                // its place, so a failure leaves the old file where it was.
                string stale = dest + ".bto-stale";
                try { if (File.Exists(stale)) File.Delete(stale); } catch { }
                if (File.Exists(dest)) File.Move(dest, stale);
                try { File.Move(next, dest); } catch { if (File.Exists(stale) && !File.Exists(dest)) File.Move(stale, dest); throw; }
                try { if (File.Exists(stale)) File.Delete(stale); } catch { }
                return true;
            }
            catch { return false; }
        }
    }
}
