/*
 * Builds and drives the launcher's main window. The constructor loads the config and fills in a
 * game folder and a hub URL when they are missing. It pushes the language and channel into shared
 * static settings and wires every button; most toggles change a field on _cfg, refresh the
 * affected view, then try to save. ApplyLanguage re-renders all text, the theme, the revision
 * boards and the play state from the cached peek results, so switching language needs no new
 * request. The hub is chosen in a fixed order: the configured URL, then the game's hub.json, then
 * a built-in default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Outbreak.Launcher
{
    /// <summary>Окно лончера: тема, язык (RU/EN), канал CDN.</summary>
    public partial class MainWindow : Window, ILauncherUi
    {
        /// <summary>
        /// Shown in TxtVersion and written to the log when the window opens.
        /// </summary>
        private const string LauncherVersion = "1.5.10";
        private const int PeekIdleMs = 45000;
        private BTO_LauncherConfig _cfg;
        private bool _busy;
        private bool _closed;
        /// <summary>
        /// Volatile so that a write from the Pause or Cancel button on the UI thread is seen at
        /// once by a read on any other thread.
        /// </summary>
        private volatile bool _transferCancelled;
        private volatile bool _transferPaused;
        private int _peekGen;
        private int _peekBusy;
        private int _jobGen;
        /// <summary>
        /// Nonzero means a launch is in progress; ApplyLanguage shows the launching state when the
        /// game is not already detected as running.
        /// </summary>
        private int _playLaunchUntil;
        private int _lastPeekTick;
        /// <summary>
        /// Cached results of the last peek, null until one arrives. ApplyLanguage reads a null
        /// _peekRev as zero revisions and no CDN contact.
        /// </summary>
        private BTO_ContentClient.InspectResult _peekRev;
        private BTO_ContentClient.NewsResult _peekNews;
        private LinuxGetMeta _selfUpdateOffer;
        /// <summary>
        /// Last fallback in FindHub, used when neither the config nor the game folder gives an http
        /// or https URL.
        /// </summary>
        private const string DefaultHub = "https://203.0.113.29.sslip.io";
        private readonly ObservableCollection<FeedRow> _rows = new ObservableCollection<FeedRow>();
        private readonly ObservableCollection<LaneVm> _lanes = new ObservableCollection<LaneVm>();
        private readonly DispatcherTimer _gameWatch;
        /// <summary>
        /// Starts at -1 and is set back to -1 whenever a new game folder is picked.
        /// </summary>
        private int _lastGameWatch = -1;

        public MainWindow()
        {
            InitializeComponent();
            Feed.ItemsSource = _rows;
            Lanes.ItemsSource = _lanes;
            _cfg = BTO_LauncherConfig.Load();
            // A folder without the game executable is replaced by a detected one; if detection
            // returns nothing, the old value stays.
            if (!BTO_LauncherConfig.HasGameExe(_cfg.GameDir))
            {
                string detected = LauncherOs.DetectGameDir();
                if (!string.IsNullOrEmpty(detected))
                    _cfg.GameDir = detected;
            }

            // Resolves the hub before Normalize and before any later code reads HubUrl.
            _cfg.HubUrl = FindHub(_cfg.HubUrl, _cfg.GameDir);
            _cfg.Normalize();
            // Loc and BTO_ContentClient keep language and channel as static state, so they must be
            // set before any text is built or any request is started.
            Loc.Lang = _cfg.Lang;
            BTO_ContentClient.Channel = _cfg.Channel;
            BTO_LauncherRemove.LogSink = LauncherCliHost.Log;

            BtnPlay.Click += OnPlayClick;
            // Check and deep verify both go through StartJob and differ only in the job code
            // passed.
            BtnCheck.Click += (a, b) => StartJob(0);
            BtnVerifyDeep.Click += (a, b) => StartJob(3);
            BtnReport.Click += OnReportClick;
            // Each click flips the pause flag, and SyncPauseButton makes the button show the new
            // state.
            BtnPause.Click += (a, b) => { _transferPaused = !_transferPaused; SyncPauseButton(); };
            BtnCancel.Click += (a, b) => _transferCancelled = true;
            BtnPickDir.Click += OnPickDirClick;
            BtnTheme.Click += (a, b) =>
            {
                // Any theme other than "night", including an empty or unknown value, switches to
                // "night"; only "night" switches to "day".
                string next = _cfg.Theme == "night" ? "day" : "night";
                _cfg.Theme = next;
                ApplyTheme(next);
                // If saving fails, the new theme still applies for this session but is not kept.
                try { _cfg.Save(); } catch { }
            };
            ChipTest.Click += (a, b) => SetChannel("test");
            ChipStable.Click += (a, b) => SetChannel("stable");
            BtnNews.Click += (a, b) => ShowNewsList();
            BtnSelfUpdate.Click += (a, b) => { if (!_busy) StartSelfUpdate(); };
            BtnBoosty.Click += (a, b) => LauncherOs.OpenUrl("https://boosty.to/examplecreator");
            BtnDonate.Click += (a, b) => LauncherOs.OpenUrl("https://www.donationalerts.com/r/examplecreator");
            BtnLang.Click += (a, b) =>
            {
                // Any language other than "en" switches to "en"; the label and all texts are then
                // rebuilt by ApplyLanguage.
                _cfg.Lang = Loc.Lang == "en" ? "ru" : "en";
                Loc.Lang = _cfg.Lang;
                ApplyLanguage();
                try { _cfg.Save(); } catch { }
            };

            // The exclusive-fullscreen toggle is hidden on every platform except Windows, but its
            // saved value is still loaded into it.
            ChkExclusive.IsVisible = LauncherOs.IsWindows;
            ChkSteam.IsChecked = _cfg.LaunchSteam;
            ChkExclusive.IsChecked = _cfg.ExclusiveFullscreen;
            // Builds the on/off labels from the saved values before the user clicks anything.
            SyncToggleStates();
            ChkSteam.Click += (a, b) =>
            {
                _cfg.LaunchSteam = ChkSteam.IsChecked == true;
                SyncToggleStates();
                try { _cfg.Save(); } catch { }
            };
            ChkExclusive.Click += (a, b) =>
            {
                _cfg.ExclusiveFullscreen = ChkExclusive.IsChecked == true;
                SyncToggleStates();
                try { _cfg.Save(); } catch { }
            };

            // One-second watch timer; OnOpened starts it and the Closed handler stops it.
            _gameWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _gameWatch.Tick += OnGameWatchTick;
            Closing += (a, b) => LauncherCliHost.Log("window closing");
            Closed += (a, b) =>
            {
                // Marks the window as closed, then normalizes and saves the config one last time,
                // logging the hub and folder that were kept.
                _closed = true;
                _gameWatch.Stop();
                try { _cfg.Normalize(); _cfg.Save(); LauncherCliHost.Log("ui closed hub=" + _cfg.HubUrl + " game=" + _cfg.GameDir); }
                catch { }
            };
            // Fills every localized text once the config, theme and toggles are ready.
            ApplyLanguage();
        }

        /// <summary>
        /// Exposes _busy through ILauncherUi.
        /// </summary>
        public bool IsBusyFlow
        {
            get { return _busy; }
        }

        /// <summary>
        /// The first peek and the game watch start only after the window is shown. If LAUNCHER_SHOT
        /// holds a path, a one-shot 6-second timer renders the window to a PNG at that path and
        /// then closes it.
        /// </summary>
        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            LauncherCliHost.Log("ui run ver=" + LauncherVersion + " avalonia shell lang=" + Loc.Lang);
            StartPeek(true);
            _gameWatch.Start();
            Activate();
            string shot = Environment.GetEnvironmentVariable("LAUNCHER_SHOT");
            if (!string.IsNullOrEmpty(shot))
            {
                var shotTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
                shotTimer.Tick += (a, b) =>
                {
                    shotTimer.Stop();
                    try
                    {
                        var size = new Size(Bounds.Width, Bounds.Height);
                        // The size is cast to int, so a width of 800.6 gives an 800-pixel bitmap;
                        // at 96 dpi one unit maps to one pixel.
                        using (var bmp = new RenderTargetBitmap(new PixelSize((int)size.Width, (int)size.Height), new Vector(96, 96)))
                        {
                            bmp.Render(this);
                            bmp.Save(shot);
                        }
                        LauncherCliHost.Log("shot saved " + shot);
                    }
                    catch (Exception ex) { LauncherCliHost.Log("shot fail " + ex); }
                    // Closes whether the capture succeeded or failed.
                    Close();
                };
                shotTimer.Start();
            }
        }

        private void ApplyLanguage()
        {
            Title = Loc.T("Outbreak — лончер");
            TxtSubtitle.Text = Loc.T("Геймплейная смесь L4D и PZ");
            BtnLang.Content = Loc.Lang == "en" ? "RU" : "EN";
            ToolTip.SetTip(BtnLang, Loc.Lang == "en" ? "Переключить на русский" : "Switch to English");
            ToolTip.SetTip(BtnSelfUpdate, Loc.T("Обновление лончера"));
            ToolTip.SetTip(BtnBoosty, Loc.T("Поддержать пак на Boosty"));
            BtnDonate.Content = Loc.T("Донат");
            ToolTip.SetTip(BtnDonate, Loc.T("DonationAlerts — поддержать пак"));
            CapGame.Text = Loc.T("ИГРА");
            CapDownload.Text = Loc.T("ЗАГРУЗКА");
            LblPack.Text = Loc.T("Пак:");
            LblCdn.Text = Loc.T("На CDN:");
            LblPending.Text = Loc.T("Отложено:");
            LblDiff.Text = Loc.T("К докачке:");
            LblLauncher.Text = Loc.T("Лончер:");
            LblGame.Text = Loc.T("Игра:");
            BtnPickDir.Content = Loc.T("Выбрать…");
            ChipTest.Content = Loc.T("Тест");
            ChipStable.Content = Loc.T("Стабильный");
            BtnCheck.Content = Loc.T("Обновить");
            BtnVerifyDeep.Content = Loc.T("Проверить файлы");
            ToolTip.SetTip(BtnVerifyDeep, Loc.T("Полный sha256 всех файлов (~40-60 с) + починка расхождений"));
            BtnReport.Content = Loc.T("Отчёт");
            BtnCancel.Content = Loc.T("Отмена");
            ToolTip.SetTip(ChkSteam, Loc.T("steam -applaunch: оверлей, скриншоты, Steam Input. Выкл — прямой запуск exe"));
            ToolTip.SetTip(ChkExclusive, Loc.T("-window-mode exclusive + PlayerPrefs (перезаписывает режим окна игры). Только Windows"));
            // Runs the theme first because its tooltip is localized too.
            ApplyTheme(_cfg.Theme);
            ApplyConfigToView();
            SyncToggleStates();
            SyncPauseButton();
            RefreshChrome();
            SetNews(_peekNews);
            var insp = _peekRev;
            // With no peek yet, every value is zero, so Pack reads "not installed" and Diff "up to
            // date". The CDN board reads "no connection", or a dash when no hub is set.
            PushRevBoards(
                insp == null ? 0 : insp.JournalRevision,
                insp == null ? 0 : insp.Revision,
                insp == null ? 0 : insp.DownloadCount,
                string.IsNullOrEmpty(UsableHub(_cfg.HubUrl)),
                insp != null && insp.CdnSeen);
            // Offers an update only when the CDN was reached and reports the pack as out of date;
            // otherwise the count of 0 resets the button.
            SetUpdateOffer(
                insp != null && insp.CdnSeen && !insp.UpToDate ? insp.DownloadCount : 0,
                insp == null ? 0 : insp.DownloadBytes);
            // A running game takes priority over a pending launch; only when neither holds does
            // the play button show its idle state.
            if (LauncherOs.GameIsRunning(_cfg.GameDir)) SetPlayRunning(true);
            else if (_playLaunchUntil != 0) SetPlayLaunching(true);
            else SetPlayRunning(false);
        }

        private void SyncToggleStates()
        {
            // Rewrites the labels from the current check states, so they must run after any change
            // to IsChecked.
            ChkSteam.Content = Loc.F("Запуск через Steam: {0}", ChkSteam.IsChecked == true ? Loc.T("вкл") : Loc.T("выкл"));
            ChkExclusive.Content = Loc.F("Эксклюзивный полный экран: {0}", ChkExclusive.IsChecked == true ? Loc.T("вкл") : Loc.T("выкл"));
        }

        private void SetUpdateOffer(int count, long bytes)
        {
            Run(delegate
            {
                // For count 3, adds the "attention" class once (the check avoids a duplicate),
                // sets the label to "Обновить (3)" and shows the diff summary as a tooltip. A
                // count of 0 or less removes all three.
                if (count > 0)
                {
                    if (!BtnCheck.Classes.Contains("attention"))
                        BtnCheck.Classes.Add("attention");
                    BtnCheck.Content = Loc.F("Обновить ({0})", count);
                    ToolTip.SetTip(BtnCheck, BTO_ContentClient.FormatDiff(count, bytes));
                }
                else
                {
                    BtnCheck.Classes.Remove("attention");
                    BtnCheck.Content = Loc.T("Обновить");
                    ToolTip.SetTip(BtnCheck, null);
                }
            });
        }

        private void ApplyTheme(string theme)
        {
            // Only "day", compared without case, selects the day palette; null or any other value
            // gives night.
            bool day = string.Equals(theme, "day", StringComparison.OrdinalIgnoreCase);
            // Replaces the shared Res.* brushes in the window resources, so every control that
            // uses these keys picks up the new colors.
            IDictionary<object, object> r = Resources;
            // фон чуть-чуть потемнее карточек — карточки выделяются
            r["Res.Bg"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#F2F3F5" : "#1A1B1E"));
            r["Res.Card"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#FFFFFF" : "#232529"));
            r["Res.CardDeep"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#E8EAED" : "#202226"));
            r["Res.Input"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#E2E4E8" : "#2B2D32"));
            r["Res.Border"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#D4D7DC" : "#33363C"));
            r["Res.Text"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#1B1C1F" : "#ECECEC"));
            r["Res.Dim"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#6B7078" : "#9EA1A8"));
            r["Res.Bar"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#4E9D59" : "#3A7D44"));
            r["Res.Play"] = new ImmutableSolidColorBrush(Color.Parse(day ? "#2B8A4C" : "#2FA05A"));
            BtnTheme.Content = day ? "☀" : "☾";
            ToolTip.SetTip(BtnTheme, day ? Loc.T("Тема: день") : Loc.T("Тема: ночь"));
        }

        private void ApplyConfigToView()
        {
            TxtHub.Text = string.IsNullOrEmpty(UsableHub(_cfg.HubUrl))
                ? Loc.T("— не задан CDN")
                : _cfg.HubUrl;
            // Any channel other than exactly "stable" checks the Test chip.
            bool stable = string.Equals(_cfg.Channel, "stable", StringComparison.Ordinal);
            ChipTest.IsChecked = !stable;
            ChipStable.IsChecked = stable;
            TxtVersion.Text = LauncherVersion;
        }

        private void SetChannel(string channel)
        {
            // A chip click has already toggled its IsChecked; while a job runs, reapplying the
            // view puts the chips back to the saved channel.
            if (_busy)
            {
                ApplyConfigToView();
                return;
            }
            _cfg.Channel = BTO_LauncherConfig.NormalizeChannel(channel);
            try { _cfg.Save(); } catch { }
            ApplyConfigToView();
            BTO_ContentClient.Channel = _cfg.Channel;
            // Drops the old channel's revision so it is not shown or reused before the new peek
            // returns.
            _peekRev = null;
            StartPeek(true);
        }

        /// <summary>
        /// Async void, so every failure is caught here and only logged; a cancelled picker returns
        /// with nothing changed.
        /// </summary>
        private async void OnPickDirClick(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            try
            {
                IStorageProvider sp = StorageProvider;
                var opts = new FolderPickerOpenOptions
                {
                    Title = Loc.T("Папка 7 Days to Die (с 7DaysToDie.x86_64 или 7DaysToDie.exe)"),
                    AllowMultiple = false
                };
                IReadOnlyList<IStorageFolder> folders = await sp.OpenFolderPickerAsync(opts);
                if (folders == null || folders.Count == 0) return;
                string picked = folders[0].Path.LocalPath;
                // The picked folder is mapped to the game root; an empty result means no game
                // executable was found, and the old folder is kept.
                string root = BTO_LauncherConfig.ResolveGameRoot(picked);
                if (string.IsNullOrEmpty(root))
                {
                    AddRow("нет", "игра", Loc.T("в папке нет исполняемого файла игры"));
                    return;
                }
                _cfg.GameDir = root;
                _cfg.Normalize();
                try { _cfg.Save(); } catch { }
                _lastGameWatch = -1;
                StartPeek(true);
                RefreshChrome();
            }
            catch (Exception ex)
            {
                LauncherCliHost.Log("pick dir " + ex.Message);
            }
        }

        private void RefreshChrome(string summary = null)
        {
            Run(delegate
            {
                string dir = _cfg.GameDir;
                // The running check is made only when the executable exists, so a missing game
                // always shows the error state.
                bool found = BTO_LauncherConfig.HasGameExe(dir);
                bool running = found && LauncherOs.GameIsRunning(dir);
                TxtGameDir.Text = found ? dir : (string.IsNullOrEmpty(dir)
                    ? Loc.T("— не найдена, нажми «Выбрать…»")
                    : dir);
                TxtGameState.Text = !found ? Loc.T("нет exe игры")
                    : running ? Loc.T("игра запущена")
                    : Loc.T("готово к запуску");
                TxtGameState.Foreground = !found ? BrushErr : running ? BrushWarn : BrushGood;
                // Off Windows, the presence of the native Linux binary picks "native"; without it
                // the build is taken to run under Proton.
                TxtGame.Text = !found ? "—"
                    : LauncherOs.IsWindows ? "Windows"
                    : File.Exists(Path.Combine(dir, "7DaysToDie.x86_64")) ? Loc.T("нативная") : "Proton";
                if (summary != null) SetStatus(summary);
            });
        }

        /// The hub: launcher.json's, else the game's Mods/BTO_Hub/hub.json, else the fixed hub.
        internal static string FindHub(string hubUrl, string gameDir)
        {
            // A configured URL without an http or https prefix is skipped. A usable one is
            // returned as stored, untrimmed, even though the check trims it.
            if (!string.IsNullOrEmpty(UsableHub(hubUrl))) return hubUrl;
            string fromDir = HubFromGameDir(gameDir);
            return !string.IsNullOrEmpty(UsableHub(fromDir)) ? fromDir : DefaultHub;
        }

        private static string HubFromGameDir(string gameDir)
        {
            try
            {
                if (string.IsNullOrEmpty(gameDir)) return null;
                string hubJson = Path.Combine(gameDir, "Mods", "BTO_Hub", "hub.json");
                if (!File.Exists(hubJson)) return null;
                // Reads the first "cdnUrl" string with a pattern, not a JSON parser. An empty
                // value does not match and gives null, and any read error also gives null.
                Match m = Regex.Match(File.ReadAllText(hubJson), "\"cdnUrl\"\\s*:\\s*\"([^\"]+)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
            catch { return null; }
        }

        private static string UsableHub(string url)
        {
            string u = (url ?? "").Trim();
            if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return u;
            return "";
        }

        private void PushRevBoards(int journalRev, int hubRev, int downloads, bool hubEmpty, bool cdnSeen)
        {
            Run(delegate
            {
                TxtPack.Text = journalRev > 0 ? Loc.F("ревизия {0}", journalRev) : Loc.T("не установлен");
                // An empty hub gives a dash whatever cdnSeen says; otherwise it shows the hub
                // revision, or "no connection" when the CDN was not reached.
                TxtCdn.Text = hubEmpty ? "—" : (cdnSeen ? Loc.F("ревизия {0}", hubRev) : Loc.T("нет связи"));
                TxtDiff.Text = downloads > 0 ? Loc.F("{0} файл.", downloads) : Loc.T("актуально");
            });
        }
    }
}
