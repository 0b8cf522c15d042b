using System;
using System.Collections.Generic;
using System.IO;

/// Applies the revision's "remove" roots (plus the Linux bans the pull merged in):
/// folders or files under Mods/ that the pack no longer wants in the game folder.
/// A root that is, or holds, one of the pack's owned roots is never removed.
internal static class BTO_LauncherRemove
{
    public static Action<string> LogSink;

    public static int ApplyRevisionRemoves(string gameDir, List<string> remove, List<string> owned)
    {
        int removed = 0;
        if (string.IsNullOrEmpty(gameDir) || remove == null) return 0;
        for (int i = 0; i < remove.Count; i++)
        {
            string root = (remove[i] ?? "").Replace('\\', '/').Trim().Trim('/');
            string dest;
            if (HoldsOwned(root, owned) || !BTO_ContentClient.TryResolvePackFile(gameDir, root, out dest)) continue;
            try
            {
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                else if (File.Exists(dest)) File.Delete(dest);
                else continue;
                removed++;
                if (LogSink != null) LogSink("revision remove " + root);
            }
            catch (Exception ex) { if (LogSink != null) LogSink("revision remove failed " + root + " :: " + ex.Message); }
        }
        return removed;
    }

    private static bool HoldsOwned(string root, List<string> owned)
    {
        for (int i = 0; owned != null && i < owned.Count; i++)
            if (BTO_ContentClient.RelUnderRoot(owned[i], root)) return true;
        return false;
    }
}
