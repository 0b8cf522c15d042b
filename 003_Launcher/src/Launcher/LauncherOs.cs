using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

internal static class LauncherOs {
  public static bool IsWindows { get { return LauncherPlatform.IsWindows; } }

  public static string DetectGameDir() {
    if(!IsWindows) return LauncherSteamLinux.DetectGameDir();
    string steam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
    List<string> libs = LauncherSteamLinux.SteamLibraries(steam);
    libs.Insert(0, steam);
    foreach(string lib in libs) {
      string c = Path.Combine(lib, "steamapps", "common", LauncherSteamLinux.GameFolderName);
      if(LauncherPlatform.HasGameExe(c)) return BTO_LauncherConfig.ResolveGameRoot(c);
    }
    return null;
  }

  public static void OpenUrl(string url) {
    try {
      if(IsWindows) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
      else Process.Start("xdg-open", url);
    } catch(Exception e) { LauncherCliHost.Log("open url " + e.Message); }
  }

  // Opens the folder holding p (selected, on Windows).
  public static void RevealPath(string p) {
    if(string.IsNullOrEmpty(p)) return;
    try {
      if(IsWindows) Process.Start("explorer.exe", "/select,\"" + p + "\"");
      else Process.Start("xdg-open", Path.GetDirectoryName(p) ?? p);
    } catch(Exception e) { LauncherCliHost.Log("reveal " + e.Message); }
  }

  public static bool GameIsRunning(string dir) {
    if(string.IsNullOrEmpty(dir)) return false;
    if(!IsWindows) return LinuxOs.GameIsRunning(dir);
    try {
      foreach(Process p in Process.GetProcessesByName("7DaysToDie")) {
        try {
          if(string.Equals(Path.GetDirectoryName(p.MainModule.FileName), dir.TrimEnd('\\', '/'), LauncherPlatform.FsCompare)) return true;
        } catch { } finally { p.Dispose(); }
      }
    } catch { }
    return false;
  }

  // Starts the game: through Steam (-applaunch, overlay and Steam Input) or the exe
  // directly. A Windows-only install on Linux runs under Proton, so through Steam.
  // Returns 0 when started.
  public static int LaunchGame(string root, bool steam, bool exclusive, Action<string> log) {
    string native = Path.Combine(root, "7DaysToDie.x86_64"), win = Path.Combine(root, "7DaysToDie.exe");
    string exe = IsWindows ? win : native;
    string args = IsWindows && exclusive ? "-window-mode exclusive" : "";
    try {
      ProcessStartInfo psi;
      if(steam || !File.Exists(exe)) {
        if(!steam && !File.Exists(win)) { if(log != null) log("launch no exe in " + root); return 1; }
        string steamExe = IsWindows ? SteamExe(root) : "steam";
        psi = new ProcessStartInfo(steamExe, ("-applaunch " + LauncherSteamLinux.SteamAppId7Days + " " + args).Trim());
      } else {
        psi = new ProcessStartInfo(exe, args) { WorkingDirectory = root };
        psi.Environment["SteamAppId"] = LauncherSteamLinux.SteamAppId7Days.ToString();
      }
      psi.UseShellExecute = false;
      if(log != null) log("launch " + psi.FileName + " " + psi.Arguments);
      Process.Start(psi);
      return 0;
    } catch(Exception e) {
      if(log != null) log("launch failed " + e.Message);
      return 1;
    }
  }

  // steam.exe of the library that holds the game (<Steam>\steamapps\common\<game>).
  private static string SteamExe(string root) {
    try {
      string s = Path.Combine(Path.GetFullPath(Path.Combine(root, "..", "..", "..")), "steam.exe");
      if(File.Exists(s)) return s;
    } catch { }
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam", "steam.exe");
  }

  // Starts the swapped launcher and ends this one; false when it could not start.
  public static bool Restart(string exe) {
    try {
      Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
    } catch(Exception e) {
      LauncherCliHost.Log("restart " + e.Message);
      return false;
    }
    Dispatcher.UIThread.Post(delegate {
      IClassicDesktopStyleApplicationLifetime life = Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
      if(life != null) life.Shutdown();
    });
    return true;
  }

  public static void MakeExecutable(string p, Action<string> log) {
    if(!IsWindows) LinuxOs.MakeExecutable(p, log);
  }
}

internal static class LinuxOs {
  public static void MakeExecutable(string p, Action<string> log) {
    try {
      File.SetUnixFileMode(p, File.GetUnixFileMode(p) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    } catch(Exception e) { if(log != null) log("chmod +x " + p + " " + e.Message); }
  }

  // A process whose program or script (first two arguments) is a game executable.
  // A native path must lie in dir; a Proton path (Windows form) counts by name.
  public static bool GameIsRunning(string dir) {
    string want = dir.TrimEnd('/');
    try {
      foreach(string pd in Directory.GetDirectories("/proc")) {
        string[] argv;
        try { argv = File.ReadAllText(Path.Combine(pd, "cmdline")).Split('\0'); } catch { continue; }
        for(int i = 0; i < argv.Length && i < 2; i++) {
          string a = argv[i];
          string leaf = a.Substring(a.Replace('\\', '/').LastIndexOf('/') + 1);
          if(Array.IndexOf(LauncherPlatform.GameExeLeaves, leaf) < 0) continue;
          if(!a.StartsWith("/", StringComparison.Ordinal) || Path.GetDirectoryName(a) == want) return true;
        }
      }
    } catch { }
    return false;
  }
}
