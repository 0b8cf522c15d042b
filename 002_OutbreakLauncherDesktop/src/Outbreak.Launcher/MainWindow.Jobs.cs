/*
 * Runs the launcher window's background jobs and keeps its controls in step with them. Update,
 * verify, report and self-update work each run on their own background thread. They report back
 * through the ILauncherUi methods, which route every control change through Run so it lands on the
 * UI thread. Generation counters (_jobGen, _peekGen) let a late thread see that a newer job or
 * peek has started and drop its results. The shared flags _busy, _transferCancelled and
 * _transferPaused are read by the content client through callbacks. A game-watch timer polls
 * whether the game runs, ends the launch window and starts periodic peeks that refresh the
 * revision boards, news and the self-update offer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Launcher.BTO;

namespace Outbreak.Launcher;

public partial class MainWindow : Window, ILauncherUi
{
    /// <summary>
    /// Toggles every action control as one unit, so a job cannot be started twice from the buttons.
    /// Pause and Cancel are visible only while busy.
    /// </summary>
    public void SetBusy(bool busy)
    {
        Run(() =>
        {
            _busy = busy;
            BtnPlay.IsEnabled = !busy;
            BtnCheck.IsEnabled = !busy;
            BtnVerifyDeep.IsEnabled = !busy;
            BtnReport.IsEnabled = !busy;
            BtnPickDir.IsEnabled = !busy;
            ChipTest.IsEnabled = !busy;
            ChipStable.IsEnabled = !busy;
            BtnPause.IsVisible = busy;
            BtnCancel.IsVisible = busy;
            // Cancel and pause are reset on both entry and exit, so a cancel pressed during one
            // job never carries into the next one.
            _transferCancelled = false;
            _transferPaused = false;
            if (busy)
            {
                // Entering busy wipes lane progress from the previous job and hides the panel
                // until BeginLanes shows it again.
                _lanes.Clear();
                ProgressPanel.IsVisible = false;
                SyncPauseButton();
            }
        });
    }

    private void SyncPauseButton()
    {
        BtnPause.Content = _transferPaused ? Loc.T("Продолжить") : Loc.T("Пауза");
    }

    /// <summary>
    /// Read from worker threads through the callbacks passed to Pull and Verify; it is a plain
    /// field read with no lock.
    /// </summary>
    public bool IsTransferCancelled()
    {
        return _transferCancelled;
    }

    public bool IsTransferPaused()
    {
        return _transferPaused;
    }

    /// <summary>одна строка состояния (без прогресса и поля ввода)</summary>
    public void SetStatus(string text)
    {
        // A null text shows as an empty status line.
        Run(() => TxtProgress.Text = text ?? "");
    }

    public void SetProgress(int value, int max, string text)
    {
        Run(() =>
        {
            // The maximum is clamped to at least 1 and the value is capped at that maximum. For
            // example, value 7 with max 0 gives Maximum 1 and Value 1.
            Bar.Maximum = Math.Max(1, max);
            Bar.Value = Math.Min(value, Math.Max(1, max));
            // A null text keeps the current status line, so callers can move only the bar.
            if (text != null)
            {
                TxtProgress.Text = text;
            }
        });
    }

    /// <summary>
    /// Replaces all lanes with count fresh view models. A count of 0 leaves the list empty but
    /// still shows the panel.
    /// </summary>
    public void BeginLanes(int count)
    {
        Run(() =>
        {
            _lanes.Clear();
            for (int i = 0; i < count; i++)
            {
                _lanes.Add(new LaneVm());
            }
            ProgressPanel.IsVisible = true;
        });
    }

    public void SetLane(int index, string name, long done, long total)
    {
        Run(() =>
        {
            // Out-of-range indexes are ignored. This covers an update posted after EndLanes, or
            // after a BeginLanes with fewer lanes, which arrives late on the UI queue.
            if (index < 0 || index >= _lanes.Count)
            {
                return;
            }
            _lanes[index].Update(name, done, total);
        });
    }

    public void EndLanes()
    {
        Run(() =>
        {
            ProgressPanel.IsVisible = false;
            _lanes.Clear();
        });
    }

    public void ClearRows()
    {
        Run(() => _rows.Clear());
    }

    /// <summary>
    /// The newest row goes on top. The feed is capped at 300 rows by dropping the oldest from the
    /// bottom.
    /// </summary>
    public void AddRow(string status, string item, string detail)
    {
        Run(() =>
        {
            _rows.Insert(0, new FeedRow(status, item, detail));
            while (_rows.Count > 300)
            {
                _rows.RemoveAt(_rows.Count - 1);
            }
        });
    }

    public void SetPlayLaunching(bool launching)
    {
        Run(() =>
        {
            BtnPlay.Content = launching ? Loc.T("Запускаю…") : Loc.T("▶  Играть");
            // Play becomes clickable again only when no launch is pending and no job holds the
            // busy flag.
            BtnPlay.IsEnabled = !launching && !_busy;
        });
    }

    /// <summary>
    /// Called by the game-watch tick when the running state flips. While the game runs, Play stays
    /// disabled regardless of _busy.
    /// </summary>
    private void SetPlayRunning(bool running)
    {
        Run(() =>
        {
            if (running)
            {
                BtnPlay.Content = Loc.T("Игра запущена");
                BtnPlay.IsEnabled = false;
            }
            else
            {
                BtnPlay.Content = Loc.T("▶  Играть");
                BtnPlay.IsEnabled = !_busy;
            }
        });
    }

    private void SetNews(BTO_ContentClient.NewsResult news)
    {
        if (news == null)
        {
            // A failed fetch passes null, which leaves the button and dialogs unchanged.
            return;
        }
        Run(() => SetNewsCore(news));
    }

    private void SetNewsCore(BTO_ContentClient.NewsResult news)
    {
        // Counts items whose Id is above the last seen id. Any such item puts the marker on the
        // News button.
        int unseen = 0;
        for (int i = 0; i < news.Items.Count; i++)
        {
            if (news.Items[i].Id > _cfg.LastSeenNewsId)
            {
                unseen++;
            }
        }
        BtnNews.Content = unseen > 0 ? Loc.T("Новости ●") : Loc.T("Новости");
        // The critical popup appears only when the newest critical id is unseen and that item is
        // in the list. Example: last seen 10, items 11 and 12, LatestCriticalId 12 and LatestId 12
        // give unseen 2 and show item 12.
        if (unseen > 0 && news.LatestCriticalId > _cfg.LastSeenNewsId)
        {
            BTO_ContentClient.NewsItem crit = null;
            for (int i = 0; i < news.Items.Count; i++)
            {
                if (news.Items[i].Id == news.LatestCriticalId)
                {
                    crit = news.Items[i];
                    break;
                }
            }
            if (crit != null)
            {
                // Marks everything up to LatestId as seen, so the popup appears once rather than
                // on every peek.
                _cfg.LastSeenNewsId = Math.Max(_cfg.LastSeenNewsId, news.LatestId);
                // Save errors are swallowed. The in-memory id is already raised, so the popup is
                // still not repeated in this session.
                try { _cfg.Save(); } catch { }
                ShowNewsDialog(Loc.T("Важно"), crit, false);
            }
        }
    }

    private void ShowNewsList()
    {
        // Uses the result of the last peek, so the list is empty until a peek has fetched news.
        if (_peekNews == null || _peekNews.Items.Count == 0)
        {
            AddRow("нет", "новости", Loc.T("новостей нет"));
            return;
        }
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < _peekNews.Items.Count; i++)
        {
            BTO_ContentClient.NewsItem n = _peekNews.Items[i];
            // Each entry is a time stamp, an optional critical tag and the Ru text (En if Ru is
            // empty), separated by blank lines. TrimEnd below drops the last separator.
            sb.Append("[").Append(n.Utc).Append("] ").Append(n.Critical ? Loc.T("ВАЖНО: ") : "").Append(string.IsNullOrEmpty(n.Ru) ? n.En : n.Ru).Append("\n\n");
        }
        // Opening the full list marks every item up to LatestId as seen.
        _cfg.LastSeenNewsId = Math.Max(_cfg.LastSeenNewsId, _peekNews.LatestId);
        try { _cfg.Save(); } catch { }
        ShowNewsDialog(Loc.T("Новости"), null, true, sb.ToString().TrimEnd());
    }

    private void ShowNewsDialog(string title, BTO_ContentClient.NewsItem single, bool markSeen, string listText = null)
    {
        try
        {
            // A single item takes precedence over listText. Its Ru text is preferred and En is the
            // fallback.
            string t = single != null ? (string.IsNullOrEmpty(single.Ru) ? single.En : single.Ru) : listText;
            new TextDialog(this, title, t, Loc.T("Понятно")).Show(this);
        }
        catch (Exception e)
        {
            // Dialog failures are only logged, so a news problem never breaks the caller.
            LauncherCliHost.Log("news dialog " + e.Message);
        }
    }

    /// <summary>
    /// Blocks a worker thread until the user answers a dialog shown on the UI thread.
    /// </summary>
    public bool AskLine(string prompt, string yes, string no)
    {
        // On the UI thread the blocking wait below would stall the dispatcher the dialog needs, so
        // the call refuses and answers false.
        if (Dispatcher.UIThread.CheckAccess())
        {
            LauncherCliHost.Log("AskLine on ui thread is unsupported: " + prompt);
            return false;
        }
        // RunContinuationsAsynchronously stops the dialog's Result handler from running waiting
        // continuations inline on the UI thread.
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(delegate
        {
            ConfirmDialog d = new ConfirmDialog(this, prompt, yes, no);
            // TrySetResult ignores any later Result events once the first answer has completed the
            // task.
            d.Result += (sender, r) => tcs.TrySetResult(r);
            d.Show(this);
        });
        return tcs.Task.GetAwaiter().GetResult();
    }

    private void StartPeek(bool force)
    {
        // Setting the peek time first means the idle check in the tick waits a full PeekIdleMs
        // even if this peek returns early.
        _lastPeekTick = Environment.TickCount;
        BTO_ContentClient.Channel = _cfg.Channel;
        string gameDir = _cfg.GameDir;
        string hub = UsableHub(_cfg.HubUrl);
        // Each peek takes a new generation. Only the thread holding the latest generation may
        // publish its results.
        int gen = Interlocked.Increment(ref _peekGen);
        // Without a usable hub, the boards, update offer and chrome are reset at once and no
        // thread starts.
        if (string.IsNullOrEmpty(hub))
        {
            Interlocked.Exchange(ref _peekBusy, 0);
            PushRevBoards(0, 0, 0, true, false);
            SetUpdateOffer(0, 0);
            RefreshChrome(null);
            return;
        }
        Interlocked.Exchange(ref _peekBusy, 1);
        // The loading board is shown only on the first peek; later peeks keep the previous numbers
        // visible while they run.
        if (_peekRev == null)
        {
            PushRevBoards(0, 0, 0, false, true);
        }
        new Thread(() =>
        {
            BTO_ContentClient.InspectResult r = _peekRev;
            LinuxGetMeta offer = null;
            // A deep inspect is needed when forced, when nothing is cached yet, or when the cached
            // result never reached the CDN.
            bool needDeep = force || _peekRev == null || !_peekRev.CdnSeen;
            BTO_ContentClient.NewsResult news = BTO_ContentClient.FetchNews(hub, LauncherCliHost.Log);
            if (news != null)
            {
                // A failed fetch keeps the previous news rather than clearing it.
                _peekNews = news;
            }
            if (!needDeep)
            {
                try
                {
                    BTO_ContentClient.Revision rev = BTO_ContentClient.FetchRevision(hub, LauncherCliHost.Log);
                    offer = PeekSelfUpdateMeta(hub);
                    // The light path only compares the CDN revision number with the cached one. A
                    // difference escalates it to a full inspect.
                    if (rev != null && _peekRev != null && rev.Number != _peekRev.Revision)
                    {
                        LauncherCliHost.Log("peek cdn " + _peekRev.Revision + " -> " + rev.Number);
                        needDeep = true;
                    }
                }
                catch (Exception e)
                {
                    LauncherCliHost.Log("peek light " + e.Message);
                }
            }
            if (needDeep)
            {
                r = BTO_ContentClient.Inspect(hub, gameDir, LauncherCliHost.Log);
                offer = PeekLinuxGet(hub);
            }
            // Results are dropped if the window closed, a newer peek started or a job is running.
            // _peekBusy is cleared only by the latest peek, so a newer peek's busy mark is not
            // lost.
            if (_closed || gen != _peekGen || _busy)
            {
                if (gen == _peekGen) Interlocked.Exchange(ref _peekBusy, 0);
                return;
            }
            Interlocked.Exchange(ref _peekBusy, 0);
            _lastPeekTick = Environment.TickCount;
            SetNews(_peekNews);
            PushSelfUpdateOffer(offer);
            // A light peek that found no change leaves the cached inspect and the boards as they
            // are.
            if (!needDeep)
            {
                return;
            }
            _peekRev = r;
            int journal = r != null ? r.JournalRevision : 0;
            int hubRev = r != null ? r.Revision : 0;
            int count = r != null ? r.DownloadCount : 0;
            PushRevBoards(journal, hubRev, count, false, r != null && r.CdnSeen);
            // An update is offered only when the CDN was reached and the files are not up to date.
            // Otherwise the count passed is 0.
            SetUpdateOffer(r != null && r.CdnSeen && !r.UpToDate ? count : 0, r != null ? r.DownloadBytes : 0);
            RefreshChrome(null);
        })
        { IsBackground = true }.Start();
    }

    private void PushSelfUpdateOffer(LinuxGetMeta meta)
    {
        _selfUpdateOffer = meta;
        // Offered only for a ready build with a strictly newer dotted version that this install
        // can apply. For example, 1.2.9 against 1.3.0 compares below 0.
        bool offer = meta != null && meta.Ready
            && LauncherSelfUpdateCore.CompareDotVersion(LauncherVersion, meta.Version) < 0
            && SelfUpdateFlavorSupported(meta);
        Run(() =>
        {
            BtnSelfUpdate.IsVisible = offer;
            if (!offer)
            {
                // Exactly one of the ghost and attention classes stays on the button. The Contains
                // checks keep a class from being added twice.
                BtnSelfUpdate.Classes.Remove("attention");
                if (!BtnSelfUpdate.Classes.Contains("ghost"))
                {
                    BtnSelfUpdate.Classes.Add("ghost");
                }
                return;
            }
            BtnSelfUpdate.Content = Loc.F("⤓ лончер {0}", meta.Version);
            BtnSelfUpdate.Classes.Remove("ghost");
            if (!BtnSelfUpdate.Classes.Contains("attention"))
            {
                BtnSelfUpdate.Classes.Add("attention");
            }
        });
    }

    /// <summary>
    /// Kinds 2 and 3 verify files (3 deeply); any other kind runs the update gate. A call while
    /// busy is ignored.
    /// </summary>
    private void StartJob(int kind)
    {
        if (_busy)
        {
            return;
        }
        BTO_ContentClient.Channel = _cfg.Channel;
        // Bumping the peek generation makes any in-flight peek discard its results. Clearing
        // _peekBusy lets the watch tick peek again later.
        Interlocked.Increment(ref _peekGen);
        Interlocked.Exchange(ref _peekBusy, 0);
        // Settings are saved before the thread starts. A save error is only logged and does not
        // stop the job.
        string cfgErr = _cfg.Save();
        if (!string.IsNullOrEmpty(cfgErr))
        {
            LauncherCliHost.Log("save launcher.json " + cfgErr);
        }
        string gameDir = _cfg.GameDir;
        string hub = UsableHub(_cfg.HubUrl);
        string mods = GameModsDir(gameDir);
        // The job generation lets the worker see whether it is still the latest job before it
        // touches the UI.
        int gen = Interlocked.Increment(ref _jobGen);
        SetBusy(true);
        ClearRows();
        new Thread(() =>
        {
            GateResult r = new GateResult();
            try
            {
                if (!BTO_LauncherConfig.HasGameExe(gameDir))
                {
                    AddRow("нет", "игра", Loc.T("нет 7DaysToDie.x86_64 / 7DaysToDie.exe"));
                    PushRevBoards(0, 0, 0, string.IsNullOrEmpty(hub), false);
                }
                else if (kind == 2 || kind == 3)
                {
                    r = GateVerify(hub, gameDir, kind == 3);
                }
                else
                {
                    r = GateWork(hub, gameDir, mods);
                }
            }
            catch (Exception e)
            {
                LauncherCliHost.Log("launcher " + e.Message);
                AddRow("ошибка", "лончер", e.Message);
            }
            // Checked twice, after the gate and after the re-inspect, because both can take long
            // enough for the window to close or a new job to begin.
            if (_closed || gen != _jobGen)
            {
                return;
            }
            string endMsg;
            // The end message follows a fixed priority: missing game, cancelled, game running,
            // then files left locked.
            if (!BTO_LauncherConfig.HasGameExe(gameDir))
            {
                endMsg = Loc.T("Укажи папку игры.");
            }
            else if (r.Cancelled)
            {
                endMsg = Loc.T("Загрузка отменена.");
            }
            else if (r.GameRunning)
            {
                endMsg = Loc.T("Закрой игру для поиска обновлений.");
            }
            else if (r.LockedNext > 0)
            {
                endMsg = Loc.F("Не удалось заменить {0} файлов. Снова «Обновить».", r.LockedNext);
            }
            else
            {
                endMsg = null;
            }
            BTO_ContentClient.InspectResult after = _peekRev;
            // Unless the job was cancelled, the files on disk are inspected again so the boards
            // show their real state. Otherwise the cached peek result is kept.
            if (!r.Cancelled && !string.IsNullOrEmpty(hub))
            {
                after = BTO_ContentClient.Inspect(hub, gameDir, LauncherCliHost.Log);
            }
            if (_closed || gen != _jobGen)
            {
                return;
            }
            SetBusy(false);
            _peekRev = after;
            _lastPeekTick = Environment.TickCount;
            // When no inspect result exists, the numbers fall back to those the gate itself
            // recorded.
            int journal = after != null ? after.JournalRevision : r.JournalRevision;
            int hubRev = after != null ? after.Revision : r.ContentRevision;
            int count = after != null ? after.DownloadCount : r.DownloadCount;
            PushRevBoards(journal, hubRev, count, false, after != null && after.CdnSeen);
            SetUpdateOffer(after != null && after.CdnSeen && !after.UpToDate ? count : 0, after != null ? after.DownloadBytes : 0);
            RefreshChrome(endMsg);
        })
        { IsBackground = true }.Start();
    }

    private GateResult GateWork(string hub, string gameDir, string mods)
    {
        GateResult r = new GateResult();
        // The running check comes first. A running game stops the update before anything is
        // downloaded.
        r.GameRunning = LauncherOs.GameIsRunning(gameDir);
        LauncherCliHost.Log("gate hub=" + hub + " game=" + gameDir + " running=" + r.GameRunning);
        if (r.GameRunning)
        {
            AddRow("занято", "игра", Loc.T("уже запущена"));
            return r;
        }
        if (string.IsNullOrEmpty(hub))
        {
            AddRow("нет", "загрузка", Loc.T("нет CDN URL"));
            return r;
        }
        // The pull polls the cancel and pause flags through the two callbacks while it transfers.
        BTO_ContentClient.PullResult pull = BTO_ContentClient.Pull(hub, gameDir, this, LauncherCliHost.Log, false,
            () => _transferCancelled, () => _transferPaused);
        r.Cancelled = pull.Cancelled;
        r.ContentRevision = pull.Revision;
        r.JournalRevision = pull.Revision;
        // DownloadCount takes the pull's failed count, which is the number of files still left to
        // fetch.
        r.DownloadCount = pull.Failed;
        r.PackOk = pull.Ok;
        // Removals happen only when the pull actually ran, using the roots it reported.
        if (pull.Ran)
        {
            int removed = BTO_LauncherRemove.ApplyRevisionRemoves(gameDir, pull.RemoveRoots, pull.OwnedRoots);
            if (removed > 0)
            {
                AddRow("готово", "чистка", Loc.F("снято папок {0}", removed));
            }
        }
        // Deferred files are applied only after a pull that was not cancelled, succeeded and
        // completed. Files still locked are counted into LockedNext for the end message.
        if (!pull.Cancelled && pull.Ok && pull.Complete)
        {
            int locked;
            int applied = BTO_ApplyNext.Apply(mods, out locked, LauncherCliHost.Log);
            r.LockedNext = locked;
            if (applied > 0)
            {
                AddRow("готово", "отложенные", Loc.F("применено {0}", applied));
            }
            if (locked > 0)
            {
                AddRow("нет", "отложенные", Loc.F("заблокировано {0}", locked));
            }
            BTO_ContentClient.PruneStalePending(gameDir, LauncherCliHost.Log);
        }
        return r;
    }

    private GateResult GateVerify(string hub, string gameDir, bool deep)
    {
        // Unlike GateWork, the hub is checked before whether the game runs, so a missing hub is
        // reported even while playing.
        GateResult r = new GateResult();
        if (string.IsNullOrEmpty(hub))
        {
            AddRow("нет", "загрузка", Loc.T("нет CDN URL"));
            return r;
        }
        if (LauncherOs.GameIsRunning(gameDir))
        {
            AddRow("занято", "игра", Loc.T("уже запущена"));
            r.GameRunning = true;
            return r;
        }
        BTO_ContentClient.VerifyResult v = BTO_ContentClient.Verify(hub, gameDir, deep, LauncherCliHost.Log, this,
            () => _transferCancelled);
        // A row counts as done only when the CDN was reached and nothing mismatched. A null result
        // gets its own message.
        AddRow(v != null && v.CdnOk && v.Mismatch == 0 ? "готово" : "проверка", "файлы", v != null ? v.Text : Loc.T("проверка не вернула результат"));
        r.ContentRevision = v != null ? v.Revision : 0;
        // A repair is offered only when the CDN answered, files mismatched and the user has not
        // cancelled. AskLine blocks this worker thread until the answer.
        if (v != null && v.CdnOk && v.Mismatch > 0 && !_transferCancelled)
        {
            string question = Loc.F("Разошлось {0} файлов ({1}). Починить с CDN?",
                v.Mismatch, LauncherSelfUpdateCore.FormatBytes(v.Bytes));
            if (!AskLine(question, Loc.T("Починить"), Loc.T("Позже")))
            {
                AddRow("нет", "проверка", Loc.T("ремонт отклонён"));
                return r;
            }
            // The repair is a pull with the repair flag set, under the same cancel and pause
            // callbacks.
            BTO_ContentClient.PullResult rep = BTO_ContentClient.Pull(hub, gameDir, this, LauncherCliHost.Log, true,
                () => _transferCancelled, () => _transferPaused);
            if (rep.Ran)
            {
                int removed = BTO_LauncherRemove.ApplyRevisionRemoves(gameDir, rep.RemoveRoots, rep.OwnedRoots);
                // The removed folder count is added to the pull's own deletions in the repair
                // summary.
                AddRow(rep.Failed > 0 ? "ошибка" : "готово", "ремонт", Loc.F("скачано {0}, снято {1}", rep.Downloaded, rep.Deleted + removed)
                    + (rep.Failed > 0 ? Loc.F(", не вышло {0}", rep.Failed) : ""));
            }
            r.Cancelled = rep.Cancelled;
            r.PackOk = rep.Ok;
        }
        return r;
    }

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // Play uses the resolved game root rather than the raw setting. An empty root stops with a
        // hint.
        string root = BTO_LauncherConfig.ResolveGameRoot(_cfg.GameDir);
        if (string.IsNullOrEmpty(root))
        {
            AddRow("нет", "игра", Loc.T("укажи папку игры"));
            return;
        }
        try { _cfg.Save(); } catch { }
        SetPlayLaunching(true);
        SetStatus(Loc.T("Запускаю игру…"));
        LauncherCliHost.Log("play from ui root=" + root);
        // Deferred files are applied and stale pending files pruned only while the game is not
        // running, because it may still hold them open.
        if (!LauncherOs.GameIsRunning(root))
        {
            BTO_ApplyNext.Apply(GameModsDir(root), LauncherCliHost.Log);
            BTO_ContentClient.PruneStalePending(root, LauncherCliHost.Log);
        }
        int rc = LauncherOs.LaunchGame(root, _cfg.LaunchSteam, _cfg.ExclusiveFullscreen, LauncherCliHost.Log);
        // A non-zero code means the launch failed, so the button and status are reset at once.
        if (rc != 0)
        {
            SetPlayLaunching(false);
            SetStatus(Loc.T("Не удалось запустить."));
            return;
        }
        // Opens a 20-second launch window; 0 means no launch is pending. The tick uses wrap-safe
        // TickCount subtraction to tell whether the window is still open.
        _playLaunchUntil = Environment.TickCount + 20000;
    }

    private void OnGameWatchTick(object sender, EventArgs e)
    {
        if (_closed)
        {
            return;
        }
        bool inGame = LauncherOs.GameIsRunning(_cfg.GameDir);
        int gameWatch = inGame ? 1 : 0;
        // True while the current time is still before the deadline, so the result stays correct
        // across a TickCount wrap.
        bool launching = _playLaunchUntil != 0 && Environment.TickCount - _playLaunchUntil < 0;
        // Seeing the game ends the launch window. A deadline that passed without the game resets
        // the Play button.
        if (inGame)
        {
            _playLaunchUntil = 0;
        }
        else if (_playLaunchUntil != 0 && !launching)
        {
            _playLaunchUntil = 0;
            SetPlayLaunching(false);
        }
        // While a job is busy, no peeks start and the running-state tracking waits.
        if (_busy)
        {
            return;
        }
        // A show flag file brings the window forward and forces a fresh peek.
        if (TryConsumeShowFlag())
        {
            Activate();
            StartPeek(true);
        }
        // Only a change in running state refreshes the chrome. A game that just exited triggers a
        // forced peek, and the return keeps the idle peek below from starting a second one.
        if (gameWatch != _lastGameWatch)
        {
            bool wasRunning = _lastGameWatch == 1;
            _lastGameWatch = gameWatch;
            LauncherCliHost.Log("game running=" + inGame);
            RefreshChrome(null);
            SetPlayRunning(inGame);
            if (wasRunning && !inGame)
            {
                StartPeek(true);
                return;
            }
        }
        // Idle peeks start only when none is running and PeekIdleMs has passed since the last peek
        // started or finished.
        if (_peekBusy == 0 && Environment.TickCount - _lastPeekTick >= PeekIdleMs)
        {
            StartPeek(false);
        }
    }

    private static bool TryConsumeShowFlag()
    {
        try
        {
            // The file works as a one-shot signal. Deleting it consumes the signal, and any IO
            // error counts as no signal.
            string flag = Path.Combine(BTO_LauncherPaths.DataDir(), "show.flag");
            if (!File.Exists(flag))
            {
                return false;
            }
            File.Delete(flag);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Report building runs on a worker thread with a platform-specific builder. Exceptions are
    /// turned into the same error path as a builder's own Error.
    /// </summary>
    private void OnReportClick(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        AddRow("занято", "отчёт", Loc.T("собираю zip…"));
        string gameDir = _cfg.GameDir;
        string hub = _cfg.HubUrl;
        new Thread(() =>
        {
            string zip = null;
            string repBlurb = "";
            string err = null;
            try
            {
                if (LauncherOs.IsWindows)
                {
                    BTO_LauncherReport.Result r = BTO_LauncherReport.Build(LauncherVersion, gameDir, hub, BTO_LauncherPaths.LogsDir());
                    zip = r.ZipPath;
                    repBlurb = r.Blurb;
                    err = r.Error;
                }
                else
                {
                    LinuxReport.Result r = LinuxReport.Build(LauncherVersion, gameDir, hub, LauncherCliHost.Log);
                    zip = r.ZipPath;
                    repBlurb = r.Blurb;
                    err = r.Error;
                }
            }
            catch (Exception e)
            {
                LauncherCliHost.Log("report " + e);
                err = e.Message;
            }
            if (_closed)
            {
                return;
            }
            if (!string.IsNullOrEmpty(err))
            {
                AddRow("ошибка", "отчёт", err);
                return;
            }
            // On success the zip is revealed and the blurb is copied to the clipboard. Clipboard
            // access is posted to the UI thread through Run.
            AddRow("готово", "отчёт", Loc.F("zip готов: {0}", Path.GetFileName(zip)));
            LauncherOs.RevealPath(zip);
            // The async lambda runs as a fire-and-forget Action. Its own try/catch keeps a
            // clipboard failure from escaping.
            Run(async () =>
            {
                try
                {
                    if (Clipboard != null)
                    {
                        await Clipboard.SetTextAsync(repBlurb ?? "");
                    }
                }
                catch
                {
                }
            });
        })
        { IsBackground = true }.Start();
    }

    private static string GameModsDir(string gameDir)
    {
        // An empty game dir yields an empty string rather than a relative Mods path.
        return string.IsNullOrEmpty(gameDir) ? "" : Path.Combine(gameDir, "Mods");
    }

    /// <summary>
    /// Runs inline on the UI thread and posts otherwise. Posted actions run later in posting order,
    /// so a worker cannot assume the change has happened when Run returns.
    /// </summary>
    private void Run(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            a();
        }
        else
        {
            Dispatcher.UIThread.Post(a);
        }
    }

    /// <summary>
    /// Outside an AppImage any flavor is supported. Inside one, the metadata must carry a valid
    /// SHA-256 for the image.
    /// </summary>
    private static bool SelfUpdateFlavorSupported(LinuxGetMeta meta)
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("APPIMAGE")))
        {
            return true;
        }
        return LauncherSelfUpdateCore.IsSha256Hex(meta.AppImageSha256);
    }

    /// <summary>
    /// SetBusy(false) sits in finally so an exception still re-enables the controls, unless the
    /// window has closed.
    /// </summary>
    private void StartSelfUpdate()
    {
        SetBusy(true);
        ClearRows();
        new Thread(() =>
        {
            try
            {
                RunSelfUpdate();
            }
            finally
            {
                if (!_closed)
                {
                    SetBusy(false);
                }
            }
        })
        { IsBackground = true }.Start();
    }

    private void RunSelfUpdate()
    {
        string hub = UsableHub(_cfg.HubUrl);
        string webBase = LauncherSelfUpdateCore.LauncherGetUrl(hub, "").TrimEnd('/');
        LinuxGetMeta meta = PeekSelfUpdateMeta(hub);
        // Missing, unready or not-newer metadata ends the update as already current.
        if (meta == null || !meta.Ready || LauncherSelfUpdateCore.CompareDotVersion(LauncherVersion, meta.Version) >= 0)
        {
            AddRow("готово", "лончер", Loc.T("уже актуальный"));
            return;
        }
        string appImg = Environment.GetEnvironmentVariable("APPIMAGE");
        // AppImage installs take their own path and skip the zip flow below.
        if (!string.IsNullOrEmpty(appImg))
        {
            RunAppImageSelfUpdate(appImg, meta);
            return;
        }

        // The size hint is added only when the metadata gives a positive zip size.
        string szHint = meta.ZipBytes > 0 ? " (~" + LauncherSelfUpdateCore.FormatBytes(meta.ZipBytes) + ")" : "";
        string question = Loc.F("Скачать лончер {0}{1} и перезапустить?", meta.Version, szHint);
        if (!AskLine(question, Loc.T("Скачать"), Loc.T("Позже")))
        {
            LauncherCliHost.Log("self update skipped");
            return;
        }

        AddRow("занято", "лончер", Loc.F("качаю zip {0}", meta.Version));
        string tempDir = BTO_LauncherPaths.TempDir();
        string zip = Path.Combine(tempDir, "launcher-linux.zip");
        string extracted = Path.Combine(tempDir, meta.BinLeaf + ".incoming");
        // Leftovers from an earlier attempt are removed first, and errors are ignored. For that
        // reason the download and extract targets start empty.
        try { File.Delete(zip); } catch { }
        try { File.Delete(extracted); } catch { }
        string zipUrl = LauncherSelfUpdateCore.LauncherGetUrl(hub, meta.ZipLeaf);
        if (!HttpGetFile(zipUrl, zip, meta.ZipBytes))
        {
            AddRow("нет", "лончер", Loc.T("отмена"));
            return;
        }
        // The flag is checked again after the download, since cancel can be pressed while the file
        // is arriving.
        if (_transferCancelled)
        {
            AddRow("нет", "лончер", Loc.T("отмена"));
            return;
        }
        string zipHash = BTO_ContentClient.Sha256File(zip);
        // The zip hash is mandatory. A missing or malformed expected hash rejects the download as
        // surely as a mismatch.
        if (!LauncherSelfUpdateCore.IsSha256Hex(meta.ZipSha256) || !SameHash(zipHash, meta.ZipSha256))
        {
            AddRow("ошибка", "лончер", Loc.T("sha256 zip не совпал"));
            LauncherCliHost.Log("self zip mismatch have=" + zipHash + " want=" + meta.ZipSha256);
            return;
        }

        SetStatus(Loc.T("Проверяю бинарник…"));
        if (!LauncherSelfUpdateCore.ExtractZipLeaf(zip, extracted, meta.BinLeaf, "Outbreak-Launcher", LauncherCliHost.Log))
        {
            AddRow("ошибка", "лончер", Loc.F("в zip нет {0}", meta.BinLeaf));
            return;
        }
        // The binary hash is checked only when the metadata provides one in valid form.
        if (LauncherSelfUpdateCore.IsSha256Hex(meta.BinSha256) && !SameHash(BTO_ContentClient.Sha256File(extracted), meta.BinSha256))
        {
            AddRow("ошибка", "лончер", Loc.T("sha256 бинарника не совпал"));
            return;
        }
        string live = LauncherSelfUpdateCore.LiveLauncherPath();
        // Checked before copying, so a read-only install gets a hint to download the zip by hand
        // instead of a half-done swap.
        if (!BTO_LauncherPaths.DirIsWritable(Path.GetDirectoryName(live)))
        {
            AddRow("ошибка", "лончер", Loc.F("папка только для чтения — скачай zip с {0}", webBase));
            return;
        }
        string swapPath = live + ".next";
        try
        {
            // свежий бинарник рядом; живой лончер не трогаем до полного файла
            File.Copy(extracted, swapPath, true);
        }
        catch (Exception e)
        {
            LauncherCliHost.Log("self copy .next " + e.Message);
            AddRow("ошибка", "лончер", Loc.F("не записать бинарник — скачай zip с {0}", webBase));
            return;
        }
        SetStatus(Loc.T("Заменяю бинарник…"));
        // The swap keeps the previous binary as .old next to the live one.
        if (!LauncherSelfUpdateCore.SwapLauncherOntoLive(swapPath, live, live + ".old", LauncherCliHost.Log))
        {
            AddRow("ошибка", "лончер", Loc.F("не удалось заменить — скачай zip с {0}", webBase));
            return;
        }
        LauncherOs.MakeExecutable(live, LauncherCliHost.Log);
        try { File.Delete(zip); } catch { }
        try { File.Delete(extracted); } catch { }
        LauncherCliHost.Log("self swapped ver=" + meta.Version);
        // If the restart fails, the new binary is already in place and the user is asked to
        // relaunch.
        if (!LauncherOs.Restart(live))
        {
            AddRow("готово", "лончер", Loc.T("заменён — закрой окно и запусти снова"));
        }
    }

    /// <summary>
    /// Compares case- and whitespace-insensitively, so "AB12 " equals "ab12". Empty values never
    /// match, so two missing hashes do not count as equal.
    /// </summary>
    private static bool SameHash(string a, string b)
    {
        a = (a ?? "").Trim().ToLowerInvariant();
        b = (b ?? "").Trim().ToLowerInvariant();
        return a.Length > 0 && a == b;
    }
}
