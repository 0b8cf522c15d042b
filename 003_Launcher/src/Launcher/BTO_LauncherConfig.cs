/*
 * Reads, tidies and writes the launcher's own settings, kept as a small JSON file in the data
 * directory. Load starts from the field defaults and overwrites only the keys found with the right
 * JSON type. Any read or parse error is swallowed, so a broken file yields defaults. Normalize
 * coerces the values into their allowed forms and should run after loading or editing. Save writes
 * the whole object by hand through a temporary file and returns error text instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

/// launcher.json in DataDir: game folder, hub, channel, UI choices.
internal sealed class BTO_LauncherConfig
{
    public string GameDir = "";
    public string HubUrl = "";
    public string Channel = "test";
    public string Lang = "ru";
    public string Theme = "night";
    public bool LaunchSteam = true;
    public bool ExclusiveFullscreen;
    public int LastSeenNewsId;
    // Local supplement to the signed linuxBannedRoots (relpath prefixes skipped on Linux).
    public List<string> LinuxBannedRoots = new List<string>();

    private static string ConfigPath() { return Path.Combine(BTO_LauncherPaths.DataDir(), "launcher.json"); }

    public static BTO_LauncherConfig Load()
    {
        BTO_LauncherConfig c = new BTO_LauncherConfig();
        try
        {
            string p = ConfigPath();
            if (!File.Exists(p)) return c;
            // Malformed text makes Parse return null, and a non-object root makes AsObject return
            // null, so both cases keep the defaults.
            Dictionary<string, object> o = BTO_MiniJson.AsObject(BTO_MiniJson.Parse(File.ReadAllText(p, Encoding.UTF8)));
            if (o == null) return c;
            // A missing or non-string key gives empty text for the folder and hub, while the other
            // strings keep their constructor defaults.
            c.GameDir = BTO_MiniJson.Str(o, "gameDir") ?? "";
            c.HubUrl = BTO_MiniJson.Str(o, "hubUrl") ?? "";
            c.Channel = BTO_MiniJson.Str(o, "channel") ?? c.Channel;
            c.Lang = BTO_MiniJson.Str(o, "lang") ?? c.Lang;
            c.Theme = BTO_MiniJson.Str(o, "theme") ?? c.Theme;
            object v;
            // Only a real JSON boolean counts; a quoted "true" is ignored and the default stays.
            if (o.TryGetValue("launchSteam", out v) && v is bool) c.LaunchSteam = (bool)v;
            if (o.TryGetValue("exclusiveFullscreen", out v) && v is bool) c.ExclusiveFullscreen = (bool)v;
            // Num truncates a fractional value, so 3.9 becomes 3, and gives 0 when the key is
            // missing.
            c.LastSeenNewsId = (int)BTO_MiniJson.Num(o, "lastSeenNewsId", 0);
            // StrList returns an empty list when the key is missing and drops non-string entries,
            // so the field is never null after Load.
            c.LinuxBannedRoots = BTO_MiniJson.StrList(o, "linuxBannedRoots");
        }
        catch { }
        return c;
    }

    public void Normalize()
    {
        // If the folder or one of its two parents holds the game, that root replaces the stored
        // text; otherwise the trimmed entry is kept so the user's input isn't lost.
        string root = ResolveGameRoot(GameDir);
        GameDir = !string.IsNullOrEmpty(root) ? root : (GameDir ?? "").Trim();
        HubUrl = (HubUrl ?? "").Trim().TrimEnd('/');
        Channel = NormalizeChannel(Channel);
        Lang = Loc.Normalize(Lang);
        // Any value other than "day" (case-insensitive), including empty, becomes "night".
        Theme = string.Equals((Theme ?? "").Trim(), "day", StringComparison.OrdinalIgnoreCase) ? "day" : "night";
        if (LinuxBannedRoots == null) LinuxBannedRoots = new List<string>();
    }

    /// Writes launcher.json; returns the error text, null when saved.
    public string Save()
    {
        try
        {
            StringBuilder sb = new StringBuilder("{\n");
            sb.Append("  \"gameDir\": ").Append(BTO_ContentClient.JsonStr(GameDir)).Append(",\n");
            sb.Append("  \"hubUrl\": ").Append(BTO_ContentClient.JsonStr(HubUrl)).Append(",\n");
            sb.Append("  \"channel\": ").Append(BTO_ContentClient.JsonStr(Channel)).Append(",\n");
            sb.Append("  \"lang\": ").Append(BTO_ContentClient.JsonStr(Lang)).Append(",\n");
            sb.Append("  \"theme\": ").Append(BTO_ContentClient.JsonStr(Theme)).Append(",\n");
            sb.Append("  \"launchSteam\": ").Append(LaunchSteam ? "true" : "false").Append(",\n");
            sb.Append("  \"exclusiveFullscreen\": ").Append(ExclusiveFullscreen ? "true" : "false").Append(",\n");
            sb.Append("  \"lastSeenNewsId\": ").Append(LastSeenNewsId.ToString(CultureInfo.InvariantCulture)).Append(",\n");
            sb.Append("  \"linuxBannedRoots\": [");
            // A null list is written as an empty array.
            for (int i = 0; LinuxBannedRoots != null && i < LinuxBannedRoots.Count; i++)
                sb.Append(i == 0 ? "" : ", ").Append(BTO_ContentClient.JsonStr(LinuxBannedRoots[i]));
            sb.Append("]\n}\n");
            string p = ConfigPath();
            // Writes UTF-8 without a BOM to a side file first, so an interrupted write leaves the
            // old launcher.json intact; the move with overwrite then replaces it.
            File.WriteAllText(p + ".tmp", sb.ToString(), new UTF8Encoding(false));
            File.Move(p + ".tmp", p, true);
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    public static string NormalizeChannel(string s)
    {
        // Anything but "stable", including null, empty or unknown text, maps to "test".
        return string.Equals((s ?? "").Trim(), "stable", StringComparison.OrdinalIgnoreCase) ? "stable" : "test";
    }

    public static bool HasGameExe(string dir) { return LauncherPlatform.HasGameExe(dir); }

    /// The game root for a picked folder: the folder itself or one of its parents
    /// (a pick inside Mods/ or the game's data folder). Null when none holds the game.
    public static string ResolveGameRoot(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir)) return null;
            string d = Path.GetFullPath(dir.Trim());
            // Checks the folder itself and at most two parents (up = 0, 1, 2): picking Game/Mods/X
            // tests X, then Mods, then Game. At a drive root GetDirectoryName returns null, which
            // ends the loop early.
            for (int up = 0; up < 3 && !string.IsNullOrEmpty(d); up++)
            {
                if (HasGameExe(d)) return d.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
        }
        catch { }
        // Reached when no level holds the game, or when GetFullPath rejects the text and the catch
        // swallows it.
        return null;
    }
}
