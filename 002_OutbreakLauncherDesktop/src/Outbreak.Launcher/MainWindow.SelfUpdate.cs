/*
 * Downloads, verifies and installs a new launcher AppImage in place, and reads the hub's update
 * metadata that drives it. RunAppImageSelfUpdate asks the user first. It then streams the file
 * through HttpGetFile into the temp directory, checks it against the published SHA-256, swaps it
 * onto the live AppImage and restarts. PeekSelfUpdateMeta turns the hub's api.json into one
 * LinuxGetMeta shape on every OS. On Windows it maps the core parser's result onto fixed zip and
 * exe leaf names. The download loop polls the shared _transferPaused and _transferCancelled flags
 * between reads, so another thread can pause or abort it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Outbreak.Launcher;

public partial class MainWindow : Window, ILauncherUi
{
    /// <summary>
    /// Immutable brushes created once and shared by every MainWindow instance.
    /// </summary>
    private static readonly IBrush BrushErr = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#E06C5C"));
    private static readonly IBrush BrushGood = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#6FBF73"));
    private static readonly IBrush BrushWarn = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#E0B14C"));
    private static readonly IBrush BrushDim = new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#9EA1A8"));

    /// <summary>
    /// Any failure after the user agrees is either reported as a row or thrown into the outer
    /// catch, where it is logged and shortened for display.
    /// </summary>
    private void RunAppImageSelfUpdate(string appImage, MainWindow.LinuxGetMeta meta)
    {
        // Download page without a trailing slash, used only in the swap-failure message so the
        // user can fetch the AppImage by hand.
        var page = LauncherSelfUpdateCore.LauncherGetUrl(UsableHub(_cfg.HubUrl), "").TrimEnd('/');
        // The size hint appears only when the metadata carries a positive byte count; with
        // AppImageBytes 0 the suffix is empty.
        var suffix = meta.AppImageBytes > 0 ? " (~" + LauncherSelfUpdateCore.FormatBytes(meta.AppImageBytes) + ")" : "";
        if (!AskLine(Loc.F("Скачать AppImage {0}{1} и перезапустить?", meta.Version, suffix), Loc.T("Скачать"), Loc.T("Позже")))
        {
            LauncherCliHost.Log("self update skipped (appimage)");
            return;
        }
        try
        {
            AddRow("занято", "лончер", Loc.F("качаю AppImage {0}", meta.Version));
            var dest = Path.Combine(BTO_LauncherPaths.TempDir(), meta.AppImageLeaf);
            // A failed delete is ignored because HttpGetFile opens the file with FileMode.Create,
            // which truncates it anyway.
            try { if (File.Exists(dest)) { File.Delete(dest); } } catch { }
            // A false result here means cancel or an empty URL or path; network and size errors
            // throw instead.
            if (!HttpGetFile(LauncherSelfUpdateCore.LauncherGetUrl(UsableHub(_cfg.HubUrl), meta.AppImageLeaf), dest, meta.AppImageBytes))
            {
                AddRow("нет", "лончер", Loc.T("отмена"));
                return;
            }
            var got = BTO_ContentClient.Sha256File(dest);
            // On mismatch the download stays in the temp directory and the live AppImage is left
            // as it was.
            if (!SameHash(got, meta.AppImageSha256))
            {
                AddRow("ошибка", "лончер", Loc.T("sha256 AppImage не совпал"));
                LauncherCliHost.Log("self appimage mismatch have=" + got + " want=" + meta.AppImageSha256);
                return;
            }
            // The verified file is copied next to the live AppImage as ".next", and that copy, not
            // the temp file, is what gets swapped in.
            var next = appImage + ".next";
            File.Copy(dest, next, true);
            if (!LauncherSelfUpdateCore.SwapLauncherOntoLive(next, appImage, appImage + ".old", LauncherCliHost.Log))
            {
                AddRow("ошибка", "лончер", Loc.F("не удалось заменить AppImage — скачай с {0}", page));
                return;
            }
            // Runs after the swap so the file now at the live path is executable before the
            // restart.
            LinuxOs.MakeExecutable(appImage, LauncherCliHost.Log);
            try { File.Delete(dest); } catch { }
            LauncherCliHost.Log("self swapped appimage ver=" + meta.Version);
            // When the restart cannot be started, the swap has still succeeded, so the user is
            // only told to launch again.
            if (!LauncherOs.Restart(appImage))
                AddRow("готово", "лончер", Loc.T("заменён — запусти снова"));
        }
        catch (Exception ex)
        {
            LauncherCliHost.Log("self appimage " + ex);
            AddRow("ошибка", "лончер", ShortErr(ex.Message));
        }
    }

    /// <summary>
    /// Caps display text at 120 characters. A 150-character message becomes its first 120
    /// characters plus "…", and null or empty gives "".
    /// </summary>
    private static string ShortErr(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length > 120 ? text.Substring(0, 120) + "…" : text;
    }

    private MainWindow.LinuxGetMeta? PeekSelfUpdateMeta(string hub)
    {
        if (LauncherOs.IsWindows)
        {
            try
            {
                var meta = LauncherSelfUpdateCore.ParseLauncherGetMeta(HttpGetString(LauncherSelfUpdateCore.LauncherGetUrl(hub, "api.json")));
                // A parse result that is not Ready is treated the same as an error: no update is
                // offered.
                if (meta == null || !meta.Ready) return null;
                return new MainWindow.LinuxGetMeta
                {
                    Version = meta.Version,
                    ZipLeaf = "BTO-Launcher.zip",
                    ZipSha256 = meta.ZipSha256,
                    ZipBytes = meta.ZipBytes,
                    BinLeaf = "Outbreak-Launcher.exe",
                    BinSha256 = meta.ExeSha256,
                    BinBytes = meta.ExeBytes,
                    Ready = true,
                };
            }
            catch (Exception ex)
            {
                LauncherCliHost.Log("peek /get/api.json " + ex.Message);
                return null;
            }
        }
        return PeekLinuxGet(hub);
    }

    /// <summary>
    /// Linux and other non-Windows hubs publish metadata that LinuxGetMeta.Parse reads directly. An
    /// empty hub or any exception gives null after logging.
    /// </summary>
    private MainWindow.LinuxGetMeta? PeekLinuxGet(string hub)
    {
        if (string.IsNullOrEmpty(hub)) return null;
        try
        {
            return MainWindow.LinuxGetMeta.Parse(HttpGetString(LauncherSelfUpdateCore.LauncherGetUrl(hub, "api.json")));
        }
        catch (Exception ex)
        {
            LauncherCliHost.Log("peek /get/api.json " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The same timeout applies to connecting and to reading, and compressed responses are inflated
    /// before the body is decoded as UTF-8. Error statuses surface as exceptions from GetResponse.
    /// </summary>
    private static string HttpGetString(string url, int timeoutMs = 8000)
    {
        if (string.IsNullOrEmpty(url)) return "";
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "Outbreak-Launcher/" + LauncherVersion;
        req.Timeout = timeoutMs;
        req.ReadWriteTimeout = timeoutMs;
        req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        using var resp = (HttpWebResponse)req.GetResponse();
        using var stream = resp.GetResponseStream();
        if (stream == null) return "";
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private bool HttpGetFile(string url, string dest, long expected)
    {
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(dest)) return false;
        var dir = Path.GetDirectoryName(dest);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = "Outbreak-Launcher/" + LauncherVersion;
        req.Timeout = 180000;
        req.ReadWriteTimeout = 180000;
        // Decompression is off so the bytes written are exactly those served, which the size and
        // hash checks depend on.
        req.AutomaticDecompression = DecompressionMethods.None;
        req.AllowAutoRedirect = true;
        long total;
        using (var resp = (HttpWebResponse)req.GetResponse())
        using (var inp = resp.GetResponseStream())
        using (var outFs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            if (inp == null) throw new IOException("empty body");
            // Progress total comes from the expected size, else Content-Length, else 1 so the bar
            // never has a zero maximum.
            long size = expected;
            if (size < 1 && resp.ContentLength > 0) size = resp.ContentLength;
            if (size < 1) size = 1;
            var buf = new byte[65536];
            long got = 0;
            BeginLanes(1);
            SetLane(0, Loc.T("лончер.zip"), 0, size);
            while (true)
            {
                // Checked before every read, so a pause holds the connection open and a cancel
                // returns false with a partial file left on disk.
                if (!WaitTransferOrCancel()) return false;
                var n = inp.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                outFs.Write(buf, 0, n);
                got += n;
                // The progress bar takes ints, so files past int.MaxValue bytes show a clamped
                // value.
                int mx = size > int.MaxValue ? int.MaxValue : (int)size;
                int val = got > int.MaxValue ? int.MaxValue : (int)got;
                // This raises the maximum when the total was underestimated. With the fallback
                // size of 1, mx grows with each chunk.
                if (val > mx) mx = val;
                SetProgress(val, mx, Loc.T("Качаю лончер…"));
                SetLane(0, Loc.T("лончер.zip"), got, size);
            }
        }
        // Measured after the streams close. Files under 1000 bytes, or differing from a positive
        // expected size, throw instead of returning.
        total = new FileInfo(dest).Length;
        if (total < 1000) throw new IOException(Loc.T("zip слишком маленький"));
        if (expected > 0 && total != expected)
            throw new IOException(Loc.F("размер zip {0} != {1}", total, expected));
        SetProgress(100, 100, Loc.T("Качаю лончер…"));
        return true;
    }

    /// <summary>
    /// Blocks the calling thread, polling every 200 ms while paused. It returns false as soon as
    /// cancel is set, paused or not.
    /// </summary>
    private bool WaitTransferOrCancel()
    {
        while (_transferPaused)
        {
            if (_transferCancelled) return false;
            System.Threading.Thread.Sleep(200);
        }
        return !_transferCancelled;
    }
}
