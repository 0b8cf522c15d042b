/*
 * Shared helpers for a game launcher that keeps its own executable up to date and finds the game
 * install. Version metadata from the update hub is read as JSON text into a small record. Its
 * version is compared with the running one, and a downloaded zip is unpacked to a new executable.
 * That executable is then swapped onto the live path with a rollback. Platform flags here pick
 * file-name comparison and where Steam libraries are searched on Linux. A process-wide language
 * setting drives the Russian-to-English lookup that user-facing strings, including byte sizes,
 * pass through.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Platform facts computed once at type initialisation and read by the helpers below and by callers
/// that compare relative paths.
/// </summary>
internal static class LauncherPlatform {
  public static readonly bool IsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
  /// <summary>
  /// Case-insensitive on Windows and case-sensitive elsewhere, to match how each platform's file
  /// system treats names.
  /// </summary>
  public static readonly StringComparison FsCompare = IsWindows
      ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
  public static readonly StringComparer RelComparer = IsWindows
      ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
  /// <summary>
  /// A folder counts as a game folder when either of these files exists, so one list serves the
  /// Windows and Linux builds.
  /// </summary>
  public static readonly string[] GameExeLeaves = { "7DaysToDie.exe", "7DaysToDie.x86_64" };

  public static bool HasGameExe(string dir) {
    // Any exception from the file-system probes, such as access denied, is treated as "not a game
    // folder" rather than thrown.
    try {
      if(string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
      for(int i = 0; i < GameExeLeaves.Length; i++) if(File.Exists(Path.Combine(dir, GameExeLeaves[i]))) return true;
    } catch { }
    return false;
  }

  public static string CombineGameRel(string gameDir, string rel) {
    // Relative paths may arrive with either separator. "mods\\a/b.txt" becomes "mods/a/b.txt" and
    // then uses the platform separator, so one manifest form works on both systems.
    string l = (rel ?? "").Replace('\\', '/');
    return Path.Combine(gameDir, l.Replace('/', Path.DirectorySeparatorChar));
  }
}

internal static class LauncherSelfUpdateCore {
  /// <summary>
  /// Returns negative, zero or positive like CompareTo. Numeric segments compare as numbers, so
  /// "1.10" is greater than "1.9". A missing segment counts as "0", so "1.2" equals "1.2.0".
  /// </summary>
  public static int CompareDotVersion(string a, string b) {
    // A case-insensitive exact match short-circuits, which also makes two nulls equal.
    if(string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return 0;
    string[] A = (a ?? "").Split('.'), B = (b ?? "").Split('.');
    int n = Math.Max(A.Length, B.Length);
    for(int i = 0; i < n; i++) {
      string ai = i < A.Length ? A[i] : "0", bi = i < B.Length ? B[i] : "0";
      int x, y;
      bool ix = int.TryParse(ai, out x), iy = int.TryParse(bi, out y);
      if(ix && iy) { if(x != y) return x.CompareTo(y); }
      else {
        int c = string.Compare(ai, bi, StringComparison.OrdinalIgnoreCase);
        if(c != 0) return c;
      }
    }
    return 0;
  }

  /// <summary>
  /// Fields that are missing come back as empty strings or 0 and never as null. Hashes are
  /// lowercased so they can be compared directly with lowercase hex digests.
  /// </summary>
  public static LauncherGetMeta ParseLauncherGetMeta(string json) {
    LauncherGetMeta m = new LauncherGetMeta();
    m.Version = (JsonStringField(json, "version") ?? "").Trim();
    m.ZipSha256 = (JsonStringField(json, "sha256") ?? "").Trim().ToLowerInvariant();
    m.ExeSha256 = (JsonStringField(json, "exeSha256") ?? "").Trim().ToLowerInvariant();
    m.ZipBytes = JsonLongField(json, "bytes");
    m.ExeBytes = JsonLongField(json, "exeBytes");
    // Ready needs a valid zip hash and a real version. A bare "?" version counts as not ready. The
    // exe hash and the byte counts are optional.
    m.Ready = IsSha256Hex(m.ZipSha256) && !string.IsNullOrEmpty(m.Version) && m.Version != "?";
    return m;
  }

  /// <summary>
  /// Plain record of one hub metadata response, filled only by ParseLauncherGetMeta.
  /// </summary>
  internal sealed class LauncherGetMeta {
    public string Version;
    public string ZipSha256;
    public string ExeSha256;
    public long ExeBytes, ZipBytes;
    public bool Ready;
  }

  /// <summary>
  /// Takes the first "key": "string" pair anywhere in the text, whatever its nesting. Only the
  /// escapes \/, \" and \\ are undone, and any other escape is returned as written.
  /// </summary>
  private static string JsonStringField(string json, string key) {
    if(string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
    Match mt = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"");
    if(!mt.Success) return null;
    return mt.Groups[1].Value.Replace("\\/", "/").Replace("\\\"", "\"").Replace("\\\\", "\\");
  }

  /// <summary>
  /// Returns 0 when the key is missing, when its value is quoted or not an integer, or when it
  /// overflows a long. Callers cannot tell a real 0 from an absent field.
  /// </summary>
  private static long JsonLongField(string json, string key) {
    if(string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return 0;
    Match mt = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(-?\\d+)");
    long v;
    return mt.Success && long.TryParse(mt.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
  }

  /// <summary>
  /// A hub URL must be http or https and must not contain any of four fixed markers.
  /// </summary>
  private static bool IsUsableHubUrl(string url) {
    if(string.IsNullOrEmpty(url)) return false;
    string u = url.Trim();
    if(u.IndexOf("CHANGE_ME", StringComparison.OrdinalIgnoreCase) >= 0) return false;
    if(u.IndexOf("YOUR-WINDOWS-SERVER", StringComparison.OrdinalIgnoreCase) >= 0) return false;
    if(u.IndexOf("YOUR-LINUX", StringComparison.OrdinalIgnoreCase) >= 0) return false;
    if(u.IndexOf("203.0.113.75", StringComparison.OrdinalIgnoreCase) >= 0) return false;
    return u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
  }

  public static string LauncherGetUrl(string hub, string leaf) {
    if(string.IsNullOrEmpty(hub) || !IsUsableHubUrl(hub)) return "";
    string h = hub.Trim().TrimEnd('/');
    return string.IsNullOrEmpty(leaf) ? h + "/get" : h + "/get/" + leaf.TrimStart('/');
  }

  /// <summary>
  /// Prefers the real path of the running process. If the main module cannot be read, it falls back
  /// to the base folder joined with the default executable name.
  /// </summary>
  public static string LiveLauncherPath() {
    try {
      Process cur = Process.GetCurrentProcess();
      ProcessModule mm = cur.MainModule;
      if(mm != null && !string.IsNullOrEmpty(mm.FileName)) return Path.GetFullPath(mm.FileName);
    } catch { }
    return Path.Combine(BTO_LauncherPaths.BaseDir(), "Outbreak-Launcher.exe");
  }

  /// <summary>
  /// The swap takes two renames. The live file becomes old, then the new file becomes live. It
  /// returns true only when the new file has been moved onto the live path.
  /// </summary>
  public static bool SwapLauncherOntoLive(string newExe, string live, string old, Action<string> log) {
    if(string.IsNullOrEmpty(newExe) || string.IsNullOrEmpty(live) || !File.Exists(newExe)) return false;
    // File.Move refuses an existing target, so a leftover old file must be gone first. When it
    // stays locked, a unique name with a hex tick suffix is used instead.
    if(File.Exists(old)) {
      try { File.Delete(old); } catch { }
      if(File.Exists(old)) {
        old = old + "-" + DateTime.UtcNow.Ticks.ToString("x");
        if(log != null) log("self .old locked, using " + Path.GetFileName(old));
      }
    }
    // With no live file there is nothing to preserve, and the new file is moved straight into
    // place.
    try { if(File.Exists(live)) MoveWithRetry(live, old); }
    catch(Exception e) { if(log != null) log("self rename live " + e.Message); return false; }
    try { MoveWithRetry(newExe, live); return true; }
    catch(Exception e2) {
      if(log != null) log("self move new " + e2.Message);
      // Rollback puts the previous executable back on the live path, but only if the live path is
      // still empty, so a partly successful move is never overwritten.
      try { if(File.Exists(old) && !File.Exists(live)) File.Move(old, live); } catch { }
      return false;
    }
  }

  /// <summary>
  /// Makes up to five attempts 400 ms apart, which covers a file that is briefly held open. An
  /// IOException on the fifth attempt propagates, and any other exception type propagates at once.
  /// </summary>
  private static void MoveWithRetry(string from, string to) {
    for(int i = 0; i < 5; i++) {
      try { File.Move(from, to); return; }
      catch(IOException) when(i < 4) { Thread.Sleep(400); }
    }
  }

  /// <summary>
  /// Entries match by file name, ignoring case and folder. The entry at preferredFolder/leaf wins
  /// and stops the scan. Otherwise the first matching entry in archive order is used.
  /// </summary>
  public static bool ExtractZipLeaf(string zipPath, string dest, string leaf, string preferredFolder, Action<string> log) {
    if(string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath) || string.IsNullOrEmpty(leaf)) return false;
    try {
      using(ZipArchive za = ZipFile.OpenRead(zipPath)) {
        ZipArchiveEntry pick = null;
        foreach(ZipArchiveEntry e in za.Entries) {
          string fn = (e.FullName ?? "").Replace('\\', '/');
          if(!string.Equals(Path.GetFileName(fn), leaf, StringComparison.OrdinalIgnoreCase)) continue;
          if(fn.Equals(preferredFolder + "/" + leaf, StringComparison.OrdinalIgnoreCase)) { pick = e; break; }
          if(pick == null) pick = e;
        }
        // Length is the uncompressed size. Entries under 1000 bytes are rejected as not a real
        // executable.
        if(pick == null || pick.Length < 1000) return false;
        string dir = Path.GetDirectoryName(dest);
        if(!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Overwrites dest. Its parent folder is created first because ExtractToFile does not
        // create folders.
        pick.ExtractToFile(dest, true);
        return File.Exists(dest);
      }
    } catch(Exception e) {
      if(log != null) log("self unzip " + e.Message);
      return false;
    }
  }

  /// <summary>
  /// Same selection as ExtractZipLeaf with fixed names. The executable under its expected folder
  /// wins. Otherwise the first entry with the current name is taken, and only if none exists is the
  /// first entry with the older name used.
  /// </summary>
  public static bool ExtractLauncherExeFromZip(string zipPath, string dest, Action<string> log) {
    if(string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath)) return false;
    try {
      using(ZipArchive za = ZipFile.OpenRead(zipPath)) {
        ZipArchiveEntry pick = null, legacy = null;
        foreach(ZipArchiveEntry e in za.Entries) {
          string fn = (e.FullName ?? "").Replace('\\', '/');
          string b = Path.GetFileName(fn);
          if(string.Equals(b, "Outbreak-Launcher.exe", StringComparison.OrdinalIgnoreCase)) {
            if(fn.Equals("Outbreak-Launcher/Outbreak-Launcher.exe", StringComparison.OrdinalIgnoreCase)) { pick = e; break; }
            if(pick == null) pick = e;
          } else if(legacy == null && string.Equals(b, "BTO-Launcher.exe", StringComparison.OrdinalIgnoreCase))
            legacy = e;
        }
        if(pick == null) pick = legacy;
        if(pick == null || pick.Length < 1000) return false;
        string dir = Path.GetDirectoryName(dest);
        if(!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        pick.ExtractToFile(dest, true);
        return File.Exists(dest);
      }
    } catch(Exception e) {
      if(log != null) log("self unzip " + e.Message);
      return false;
    }
  }

  /// <summary>
  /// Accepts exactly 64 hex digits in either case. Metadata is lowercased before it gets here, so
  /// the upper-case branch only matters for other callers.
  /// </summary>
  public static bool IsSha256Hex(string s) {
    if(string.IsNullOrEmpty(s) || s.Length != 64) return false;
    for(int i = 0; i < 64; i++) {
      char c = s[i];
      if(!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f') && !(c >= 'A' && c <= 'F')) return false;
    }
    return true;
  }

  /// <summary>
  /// Units switch at 1024 and 1048576 bytes. For example, 2048 gives "2 KB" and 5000000 gives "4.8
  /// MB", with the invariant decimal point. The unit is passed through Loc, so it follows the
  /// current language.
  /// </summary>
  public static string FormatBytes(long n) {
    if(n >= 1048576) return (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " " + Loc.T("МБ");
    if(n >= 1024) return (n / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " " + Loc.T("КБ");
    return n.ToString(CultureInfo.InvariantCulture) + " " + Loc.T("Б");
  }
}

/// <summary>
/// Locates the game inside Steam libraries on non-Windows systems. On Windows the root list is
/// empty, so detection finds nothing.
/// </summary>
internal static class LauncherSteamLinux {
  public const int SteamAppId7Days = 251570;
  public const string GameFolderName = "7 Days To Die";

  /// <summary>
  /// Checks three conventional Steam locations under the home folder, including a sandboxed
  /// install. Only existing folders are kept, in this order, which sets search priority.
  /// </summary>
  public static List<string> SteamRoots() {
    List<string> roots = new List<string>();
    if(LauncherPlatform.IsWindows) return roots;
    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    if(string.IsNullOrEmpty(home)) return roots;
    AddDir(roots, Path.Combine(home, ".steam", "steam"));
    AddDir(roots, Path.Combine(home, ".local", "share", "Steam"));
    AddDir(roots, Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"));
    return roots;
  }

  /// <summary>
  /// Duplicates are detected by exact string, so the same folder reached through different
  /// spellings or links may appear twice.
  /// </summary>
  private static void AddDir(List<string> list, string dir) {
    try { if(Directory.Exists(dir) && !list.Contains(dir)) list.Add(dir); } catch { }
  }

  /// <summary>
  /// Pulls every "path" value from the library list file and collapses doubled backslashes. Library
  /// folders that no longer exist are dropped. A missing or unreadable file gives an empty list.
  /// </summary>
  public static List<string> SteamLibraries(string steamRoot) {
    List<string> libs = new List<string>();
    try {
      string vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
      if(!File.Exists(vdf)) return libs;
      string txt = File.ReadAllText(vdf);
      foreach(Match m in Regex.Matches(txt, "\"path\"\\s+\"([^\"]+)\"")) {
        string p = m.Groups[1].Value.Replace("\\\\", "\\");
        if(Directory.Exists(p) && !libs.Contains(p)) libs.Add(p);
      }
    } catch { }
    return libs;
  }

  /// <summary>
  /// For each root, the root's own library is checked before the extra libraries listed by that
  /// root. The first folder holding a game executable is normalised through ResolveGameRoot.
  /// Returns null when nothing is found.
  /// </summary>
  public static string DetectGameDir() {
    foreach(string root in SteamRoots()) {
      string common = Path.Combine(root, "steamapps", "common", GameFolderName);
      if(LauncherPlatform.HasGameExe(common)) return BTO_LauncherConfig.ResolveGameRoot(common);
      foreach(string lib in SteamLibraries(root)) {
        string c2 = Path.Combine(lib, "steamapps", "common", GameFolderName);
        if(LauncherPlatform.HasGameExe(c2)) return BTO_LauncherConfig.ResolveGameRoot(c2);
      }
    }
    return null;
  }

  /// <summary>
  /// Walks up from the game folder to the library folder and looks for the per-app compatibility
  /// prefix. For example, .../steamapps/common/Game maps to .../steamapps/compatdata/251570/pfx.
  /// </summary>
  public static string ProtonPrefix(string gameDir) {
    try {
      // Trailing separators are trimmed first, otherwise GetDirectoryName would return the game
      // folder itself instead of its parent.
      string common = Path.GetDirectoryName((gameDir ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
      if(string.IsNullOrEmpty(common)) return null;
      string pfx = Path.Combine(Path.GetDirectoryName(common), "compatdata",
          SteamAppId7Days.ToString(), "pfx");
      // Any path error, including a folder too shallow to have a parent, ends in the catch and
      // yields null, as does a prefix that does not exist.
      return Directory.Exists(pfx) ? pfx : null;
    } catch { return null; }
  }
}

/// <summary>
/// Process-wide language state with Russian as the source language. Reads are not synchronised, so
/// a change takes effect for the next lookup on any thread.
/// </summary>
internal static class Loc {
  private static string _lang = "ru";

  /// <summary>
  /// Anything other than "en", ignoring case and surrounding spaces, normalises to "ru". An unknown
  /// language therefore falls back to Russian rather than being stored.
  /// </summary>
  public static string Lang { get { return _lang; } set { _lang = Normalize(value); } }
  public static bool IsEn { get { return _lang == "en"; } }

  public static string Normalize(string v) {
    return string.Equals((v ?? "").Trim(), "en", StringComparison.OrdinalIgnoreCase) ? "en" : "ru";
  }

  /// <summary>
  /// Strings are keyed by their exact Russian text, including punctuation and spacing. In Russian
  /// mode, or when no English entry exists, the input is returned unchanged.
  /// </summary>
  public static string T(string ru) {
    if(_lang != "en" || string.IsNullOrEmpty(ru)) return ru;
    string en;
    return EnMap.TryGetValue(ru, out en) ? en : ru;
  }

  /// <summary>
  /// The format string is translated before formatting, so both languages must keep the same
  /// placeholders. For example, F("Обновить ({0})", 3) gives "Update (3)" in English.
  /// </summary>
  public static string F(string ruFmt, params object[] args) {
    return string.Format(CultureInfo.InvariantCulture, T(ruFmt), args);
  }

  /// <summary>
  /// Built by a collection initializer that calls Add, so a duplicate key would fail type
  /// initialisation and break every Loc call. Keys must stay unique.
  /// </summary>
  private static readonly Dictionary<string, string> EnMap = new Dictionary<string, string> {
    {"Outbreak — лончер", "Outbreak — launcher"},
    {"Геймплейная смесь L4D и PZ", "A gameplay blend of L4D and PZ"},
    {"ИГРА", "GAME"},
    {"ЗАГРУЗКА", "DOWNLOAD"},
    {"Пак:", "Pack:"},
    {"На CDN:", "On CDN:"},
    {"Отложено:", "Pending:"},
    {"К докачке:", "To download:"},
    {"Лончер:", "Launcher:"},
    {"Игра:", "Game:"},
    {"Выбрать…", "Browse…"},
    {"— не задан CDN", "— no CDN configured"},
    {"— не найдена, нажми «Выбрать…»", "— not found, click Browse…"},
    {"Тест", "Test"},
    {"Стабильный", "Stable"},
    {"Новости", "News"},
    {"Новости ●", "News ●"},
    {"Донат", "Donate"},
    {"Поддержать пак на Boosty", "Support the pack on Boosty"},
    {"DonationAlerts — поддержать пак", "DonationAlerts — support the pack"},
    {"Обновление лончера", "Launcher update"},
    {"⤓ лончер {0}", "⤓ launcher {0}"},
    {"Тема: ночь", "Theme: night"},
    {"Тема: день", "Theme: day"},
    {"▶  Играть", "▶  Play"},
    {"Запускаю…", "Launching…"},
    {"Игра запущена", "Game is running"},
    {"Обновить", "Update"},
    {"Обновить ({0})", "Update ({0})"},
    {"Проверить файлы", "Verify files"},
    {"Полный sha256 всех файлов (~40-60 с) + починка расхождений", "Full sha256 of every file (~40-60 s) + mismatch repair"},
    {"Отчёт", "Report"},
    {"Пауза", "Pause"},
    {"Продолжить", "Resume"},
    {"Отмена", "Cancel"},
    {"Запуск через Steam: {0}", "Launch via Steam: {0}"},
    {"Эксклюзивный полный экран: {0}", "Exclusive fullscreen: {0}"},
    {"вкл", "on"},
    {"выкл", "off"},
    {"steam -applaunch: оверлей, скриншоты, Steam Input. Выкл — прямой запуск exe", "steam -applaunch: overlay, screenshots, Steam Input. Off — direct exe launch"},
    {"-window-mode exclusive + PlayerPrefs (перезаписывает режим окна игры). Только Windows", "-window-mode exclusive + PlayerPrefs (overrides the game's window mode). Windows only"},
    {"нет exe игры", "no game exe"},
    {"игра запущена", "game is running"},
    {"готово к запуску", "ready to launch"},
    {"нативная", "native"},
    {"Папка 7 Days to Die (с 7DaysToDie.x86_64 или 7DaysToDie.exe)", "7 Days to Die folder (with 7DaysToDie.x86_64 or 7DaysToDie.exe)"},
    {"ревизия {0}", "revision {0}"},
    {"не установлен", "not installed"},
    {"нет связи", "no connection"},
    {"{0} файл.", "{0} files"},
    {"актуально", "up to date"},
    {"Да", "Yes"},
    {"Нет", "No"},
    {"Понятно", "Got it"},
    {"Важно", "Important"},
    {"ВАЖНО: ", "IMPORTANT: "},
    {"Разошлось {0} файлов ({1}). Починить с CDN?", "{0} files mismatched ({1}). Repair from CDN?"},
    {"Починить", "Repair"},
    {"Позже", "Later"},
    {"Скачать", "Download"},
    {"Скачать лончер {0}{1} и перезапустить?", "Download launcher {0}{1} and restart?"},
    {"Скачать AppImage {0}{1} и перезапустить?", "Download AppImage {0}{1} and restart?"},
    {"Укажи папку игры.", "Set the game folder."},
    {"Загрузка отменена.", "Download cancelled."},
    {"Закрой игру для поиска обновлений.", "Close the game to check for updates."},
    {"Не удалось заменить {0} файлов. Снова «Обновить».", "Failed to swap {0} files. Press Update again."},
    {"Запускаю игру…", "Launching the game…"},
    {"Не удалось запустить.", "Failed to launch."},
    {"Сверяю файлы…", "Diffing files…"},
    {"Проверяю файлы…", "Verifying files…"},
    {"Полная проверка хешей…", "Full hash check…"},
    {"Быстрая проверка…", "Quick check…"},
    {"Докачка после проверки…", "Fetching after verify…"},
    {"Проверяю бинарник…", "Verifying the binary…"},
    {"Заменяю бинарник…", "Swapping the binary…"},
    {"Качаю лончер…", "Downloading the launcher…"},
    {"игра", "game"},
    {"загрузка", "download"},
    {"лончер", "launcher"},
    {"ревизия", "revision"},
    {"файлы", "files"},
    {"проверка", "verify"},
    {"чистка", "cleanup"},
    {"отложенные", "pending"},
    {"отчёт", "report"},
    {"новости", "news"},
    {"патч", "patch"},
    {"ремонт", "repair"},
    {"в папке нет исполняемого файла игры", "no game executable in this folder"},
    {"укажи папку игры", "set the game folder"},
    {"нет 7DaysToDie.x86_64 / 7DaysToDie.exe", "no 7DaysToDie.x86_64 / 7DaysToDie.exe"},
    {"уже запущена", "already running"},
    {"нет CDN URL", "no CDN URL"},
    {"снято папок {0}", "removed {0} folders"},
    {"применено {0}", "applied {0}"},
    {"заблокировано {0}", "blocked {0}"},
    {"новостей нет", "no news yet"},
    {"проверка не вернула результат", "verify returned no result"},
    {"ремонт отклонён", "repair declined"},
    {"скачано {0}, снято {1}", "downloaded {0}, removed {1}"},
    {", не вышло {0}", ", {0} failed"},
    {"собираю zip…", "building zip…"},
    {"zip готов: {0}", "zip ready: {0}"},
    {"Список файлов: {0}…", "File list: {0}…"},
    {"набор {0} не сошёлся по sha256", "set {0} sha256 mismatch"},
    {"Есть обновление: {0} файлов, {1}", "Update available: {0} files, {1}"},
    {"Докачка {0}/{1}  {2}", "Fetching {0}/{1}  {2}"},
    {"актуальна ({0})", "up to date ({0})"},
    {"к докачке {0} файлов, {1} (на месте {2})", "{0} files to fetch, {1} ({2} in place)"},
    {"файлы на месте", "files are in place"},
    {"разошлось {0}, {1} — докачиваю", "{0} mismatched, {1} — fetching"},
    {"ещё разошлось {0} — «Обновить» ещё раз", "{0} still mismatched — press Update again"},
    {"скачано {0} ({1})", "downloaded {0} ({1})"},
    {", применится при след. запуске {0}", ", {0} apply on next start"},
    {", снято {0}", ", removed {0}"},
    {"CDN недоступен", "CDN unreachable"},
    {"ревизия {0}: совпало {1}, разошлось {2}", "revision {0}: {1} match, {2} differ"},
    {" ({0} к докачке)", " ({0} to fetch)"},
    {"… и ещё {0}", "… and {0} more"},
    {"не найден gameDir (7DaysToDie.exe / 7DaysToDie.x86_64); укажи --game <папка игры>", "gameDir not found (7DaysToDie.exe / 7DaysToDie.x86_64); pass --game <game folder>"},
    {"ревизия {0}: скачано {1}, применено {2}, отложено {3}, снято {4}, не вышло {5}", "revision {0}: downloaded {1}, applied {2}, deferred {3}, removed {4}, failed {5}"},
    {"--game не выглядит папкой игры: {0}", "--game is not a game folder: {0}"},
    {"уже актуальный", "already up to date"},
    {"качаю zip {0}", "downloading zip {0}"},
    {"качаю AppImage {0}", "downloading AppImage {0}"},
    {"отмена", "cancelled"},
    {"sha256 zip не совпал", "zip sha256 mismatch"},
    {"sha256 бинарника не совпал", "binary sha256 mismatch"},
    {"sha256 AppImage не совпал", "AppImage sha256 mismatch"},
    {"в zip нет {0}", "zip has no {0}"},
    {"папка только для чтения — скачай zip с {0}", "folder is read-only — download the zip from {0}"},
    {"не записать бинарник — скачай zip с {0}", "cannot write the binary — download the zip from {0}"},
    {"не удалось заменить — скачай zip с {0}", "swap failed — download the zip from {0}"},
    {"заменён — закрой окно и запусти снова", "swapped — close the window and start again"},
    {"не удалось заменить AppImage — скачай с {0}", "AppImage swap failed — download from {0}"},
    {"заменён — запусти снова", "swapped — start again"},
    {"лончер.zip", "launcher.zip"},
    {"zip слишком маленький", "zip too small"},
    {"размер zip {0} != {1}", "zip size {0} != {1}"},
    {" — коротко что случилось. Zip в reports\\ рядом с лончером.", " — briefly what happened. The zip is in reports\\ next to the launcher."},
    {"КБ", "KB"},
    {"МБ", "MB"},
    {"Б", "B"}
  };
}
