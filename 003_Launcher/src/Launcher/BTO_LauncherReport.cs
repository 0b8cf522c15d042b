using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

/// Report button: one zip with the launcher's logs, launcher.json, installed.json
/// and a summary, for the user to send along with a short description.
internal class BTO_LauncherReport
{
    internal sealed class Result
    {
        public string Id;
        public string ZipPath;
        public string Blurb;
        public string Error;
    }

    // Windows: the zip goes to reports\ beside the state, which is beside the launcher when that folder is writable.
    public static Result Build(string ver, string gameDir, string hub, string logsDir)
    {
        string root = BTO_LauncherPaths.Root();
        Result r = Make(ver, gameDir, hub, logsDir, Path.Combine(root, "reports"), null, null);
        // The blurb says "beside the launcher" only when state really lives there. Otherwise it
        // gives the full zip path. On error the blurb stays null.
        if (r.Error == null) r.Blurb = r.Id + (root == BTO_LauncherPaths.BaseDir() ? Loc.T(" — коротко что случилось. Zip в reports\\ рядом с лончером.") : " — " + r.ZipPath);
        return r;
    }

    protected static Result Make(string ver, string gameDir, string hub, string logsDir, string outDir, string extra, Action<string> log)
    {
        Result r = new Result();
        // UTC time to the second plus four hex digits of a new GUID, so two reports in the same
        // second are unlikely to share an Id.
        r.Id = "BTO-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);
        // The Id is set before the try, so a failed build still returns it together with the error
        // message.
        try
        {
            Directory.CreateDirectory(outDir);
            r.ZipPath = Path.Combine(outDir, "report-" + r.Id + ".zip");
            StringBuilder sb = new StringBuilder();
            sb.Append("id: ").Append(r.Id).Append('\n');
            sb.Append("launcher: ").Append(ver).Append('\n');
            sb.Append("utc: ").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("os: ").Append(RuntimeInformation.OSDescription).Append('\n');
            sb.Append("hub: ").Append(hub).Append('\n');
            sb.Append("channel: ").Append(BTO_ContentClient.Channel).Append('\n');
            sb.Append("game: ").Append(gameDir).Append(BTO_LauncherConfig.HasGameExe(gameDir) ? "" : " (no game exe)").Append('\n');
            if (extra != null) sb.Append(extra);
            // Only mod folder names are listed, not their contents.
            string mods = string.IsNullOrEmpty(gameDir) ? "" : Path.Combine(gameDir, "Mods");
            if (Directory.Exists(mods))
                foreach (string d in Directory.GetDirectories(mods)) sb.Append("mod: ").Append(Path.GetFileName(d)).Append('\n');
            using (ZipArchive za = ZipFile.Open(r.ZipPath, ZipArchiveMode.Create))
            {
                // UTF-8 without a byte-order mark.
                using (StreamWriter w = new StreamWriter(za.CreateEntry("report.txt").Open(), new UTF8Encoding(false))) w.Write(sb.ToString());
                Add(za, Path.Combine(BTO_LauncherPaths.DataDir(), "launcher.json"), "launcher.json");
                Add(za, Path.Combine(BTO_LauncherPaths.DataDir(), "installed.json"), "installed.json");
                if (Directory.Exists(logsDir))
                    foreach (string f in Directory.GetFiles(logsDir)) Add(za, f, "logs/" + Path.GetFileName(f));
            }
            if (log != null) log("report " + r.ZipPath);
        }
        catch (Exception ex)
        {
            r.Error = ex.Message;
            if (log != null) log("report failed " + ex.Message);
        }
        return r;
    }

    private static void Add(ZipArchive za, string path, string name)
    {
        if (!File.Exists(path)) return;
        // Shared read, write and delete access lets files still held open, such as the current
        // log, be copied.
        using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (Stream s = za.CreateEntry(name).Open()) fs.CopyTo(s);
    }
}

/// Linux flavour: the zip goes to the data folder (an AppImage's own folder is
/// read-only), the summary names the Proton prefix, and steps go to the log.
internal sealed class LinuxReport : BTO_LauncherReport
{
    public static Result Build(string ver, string gameDir, string hub, Action<string> log)
    {
        // ProtonPrefix may return null, which the summary writes as "none".
        string pfx = LauncherSteamLinux.ProtonPrefix(gameDir);
        Result r = Make(ver, gameDir, hub, BTO_LauncherPaths.LogsDir(), Path.Combine(BTO_LauncherPaths.DataDir(), "reports"),
            "proton prefix: " + (pfx ?? "none") + "\n", log);
        if (r.Error == null) r.Blurb = r.Id + " — " + r.ZipPath;
        return r;
    }
}
