/*
 * Handles the game-selection side of the main window. It counts memory-card files, opens folders,
 * and holds back window closing while long work runs. It also applies startup command-line options
 * and loads cover, disc and backdrop artwork in the background. RefreshGameUi is the central
 * repaint after a selection change: it recomputes each edition's status text, the launch button
 * state and the play summaries. The graphics preview loads a shared scene off the UI thread, keyed
 * by the home and import folders. It paces frames through animation-frame callbacks plus a
 * one-shot timer, and pauses whenever the page is hidden, the window is minimised or the game
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Outbreak.Launcher.Desktop.Controls;
using Outbreak.Launcher.Desktop.Compatibility;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Animation.Easings;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Outbreak.Launcher.Desktop;
public partial class MainWindow:Window
{
 /// <summary>
 /// For example, ("Game","*.exe") gives "Game (*.exe)|*.exe" on Windows and "Game|*" elsewhere, so
 /// other platforms accept any file.
 /// </summary>
 static string ExecutableFilter(string label,string patterns)=>OperatingSystem.IsWindows()?$"{label} ({patterns})|{patterns}":$"{label}|*";
 void UpdateSaves()
 {
  RefreshCards();
  var folder=settings.CardFolder(root);
  try
  {
   // Counts files recursively and skips any whose relative path has a segment starting with
   // ".reo-", at any depth. A missing folder counts as zero.
   var files=Directory.Exists(folder)?Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories).Count(p=>!Path.GetRelativePath(folder,p).Split(Path.DirectorySeparatorChar).Any(part=>part.StartsWith(".reo-",StringComparison.Ordinal))):0;
   // Zero shows "Empty card", one shows "1 file stored" and three show "3 files stored".
   SaveCount.Text=files==0?"Empty card":$"{files} {(files==1?"file":"files")} stored";
  }catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){SaveCount.Text="Card files are unavailable.";}
 }
 /// <summary>
 /// Creates the folder first so the opener always gets an existing path. Windows uses explorer.exe;
 /// elsewhere the path itself is shell-executed.
 /// </summary>
 void OpenFolder(string folder){Directory.CreateDirectory(folder);
  if(OperatingSystem.IsWindows())Process.Start(new ProcessStartInfo("explorer.exe",folder){UseShellExecute=true});
  else Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});
 }
 void OpenSaves(object sender,RoutedEventArgs e)=>OpenFolder(settings.CardFolder(root));
 /// <summary>
 /// Prefers the directory of the current log file, then the game's log folder, then a "sessions"
 /// folder under the settings home.
 /// </summary>
 void OpenLogs(object sender,RoutedEventArgs e)=>OpenFolder(CurrentLogPath.Length>0?Path.GetDirectoryName(CurrentLogPath)!:game.Logs??Path.Combine(Settings.Home,"sessions"));
 /// <summary>
 /// Matches a process whose name begins with "reo_recomp" in any case, or whose name is exactly
 /// "reo_launcher_game".
 /// </summary>
 static bool NativeGameRunning()=>Process.GetProcesses().Any(p=>p.ProcessName.StartsWith("reo_recomp",StringComparison.OrdinalIgnoreCase)||p.ProcessName=="reo_launcher_game");
 /// <summary>
 /// Checks run in priority order. A storage copy or card backup blocks the close with a message. An
 /// import without a running game is cancelled and the close is deferred through closeAfterImport.
 /// A running or launching game turns the close into a minimise; otherwise the window closes.
 /// </summary>
 void OnClosing(object? sender,WindowClosingEventArgs e)
 {
  if(storageChanging){e.Cancel=true;Status.Text="Wait for the storage copy to finish, or cancel it in the progress window.";return;}
  if(backingUp){e.Cancel=true;Status.Text="Wait for the memory-card backup to finish before closing.";return;}
  if(importCancellation is not null&&!game.Running){closeAfterImport=true;importCancellation.Cancel();e.Cancel=true;return;}
  if(game.Running||launching){e.Cancel=true;WindowState=WindowState.Minimized;Status.Text="Launcher minimized · Input stays connected until the game closes";}
 }
 async void OnLoaded(object? sender,RoutedEventArgs e)
 {
  if(staticCapture)return;
  DetectGraphicsCard();ReportUpdateResult();
  // Any test, smoke-launch, screenshot or controller-probe argument skips update checks and
  // artwork downloads. --preview-artwork-download forces the download anyway.
  if(!args.Any(a=>a.StartsWith("--test-")||a=="--smoke-launch"||a=="--screenshot"||a=="--probe-controller")){CheckAndInstallUpdate(true);DownloadArtworkAsync();}
  if(args.Contains("--preview-artwork-download"))DownloadArtworkAsync();
  // Hosting starts on its own only on a start with no arguments while the resolved coop mode is
  // "host".
  if(settings.ResolvedCoopMode=="host"&&args.Length==0)await StartHosting();
  var screenshot=Array.IndexOf(args,"--screenshot");var page=Array.IndexOf(args,"--page");
  // For example, "--page Audio" opens that page; an unknown name or a missing value is ignored.
  if(page>=0&&page+1<args.Length&&new[]{"Play","Graphics","Audio","Controller","Saves","Coop","Mods","Cheats","Setup","Launcher","Logs","Developer"}.Contains(args[page+1]))ShowPage(args[page+1]);
  if(screenshot>=0&&screenshot+1<args.Length)
  {
   await LoadArtworkAsync();
   // Waits for artwork, then waits the given milliseconds, e.g. "--screenshot-delay 3000". A
   // missing or unparsable value uses 1500.
   var delayIndex=Array.IndexOf(args,"--screenshot-delay");await Task.Delay(delayIndex>=0&&delayIndex+1<args.Length&&int.TryParse(args[delayIndex+1],out var delay)?delay:1500);
   // Renders the whole window at 96 DPI at its current size and saves it to the path after
   // --screenshot.
   UpdateLayout();using var bitmap=new RenderTargetBitmap(new PixelSize((int)Bounds.Width,(int)Bounds.Height),new Vector(96,96));bitmap.Render(this);bitmap.Save(args[screenshot+1]);
   // Clearing the import token first matters, because OnClosing would otherwise treat it as a
   // running import and cancel this close.
   if(!args.Contains("--keep-open")){importCancellation?.Dispose();importCancellation=null;Close();}
  }
 }
 void HandFocusToGame(int pid)
 {
  // The child's focus only arrives via SDL_RaiseWindow but the SDL
  // init mutex blocks its event pump until our startup finishes, so
  // it cannot activate itself.  SetForegroundWindow legitimately
  // requires foreground rights we have just yielded — SW_SHOWNA
  // restores a minimised child without stealing activation, and
  // activate-by-title uses the same owner-query path as the
  // startup raise.  A short retry window covers the mutex delay.
  var attempts=0;
  var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};
  // Ticks every 250 ms and does nothing on the first three ticks. From tick 4 (about one second)
  // it tries to yield activation until that succeeds. It gives up after 40 ticks (about ten
  // seconds) or once the game exits.
  timer.Tick+=(_,_)=>{if(++attempts>40||!game.Running){timer.Stop();return;}if(attempts>=4&&NativeControllers.YieldActivation(pid))timer.Stop();};
  timer.Start();
 }
 internal Task ArtworkLoad=>artworkLoadTask;
 bool Playable(string id) => id=="file1"||id=="file2";
 string PlayButtonLabel=>settings.Game.Id=="file2"?"Play File #2":"Play File #1";
 void KeepPlayViewport(object? sender,RequestBringIntoViewEventArgs e)=>e.Handled=true;// The launch button is intentionally below the scroll viewport, so screenshots and readiness checks show the complete page first.

 Task LoadArtworkAsync()
 {
  // Before load it returns a completed task without recording a key, so a call after load still
  // starts the work.
  if(!IsLoaded)return Task.CompletedTask;
  var publicPreview=args.Contains("--public-preview");
  // Public preview ignores the configured sources, so only verified downloaded discs load and no
  // case art appears.
  var sources=publicPreview?new[]{"",""}:new[]{settings.GetIso("file1"),settings.GetIso("file2")};
  var key=GameArtwork.CacheKey(sources.Concat(new[]{GameArtwork.Folder,GameArtwork.DownloadFolder}));
  // A matching key reuses the running task. A new key supersedes older loads, because their
  // continuations compare artworkLoadKey.
  if(artworkLoadKey==key)return artworkLoadTask;
  artworkLoadKey=key;
  // Source, cover and disc decoding can be slow enough to reorder startup screenshots.
  // Keep the shell interactive and let each received piece of artwork replace its padding.
  return artworkLoadTask=Task.WhenAll(Enumerable.Range(1,2).Select(async edition=>{
   // Each edition (1 and 2) starts its cover load on the thread pool while the disc loads.
   var coverTask=publicPreview?Task.FromResult<ArtworkLoader.Case?>(null):Task.Run(()=>ArtworkLoader.LoadCase(edition,sources[edition-1]));
   // A null disc from the source falls back to the verified downloaded disc.
   var disc=await(publicPreview?Task.Run(()=>ArtworkLoader.LoadVerifiedDownloadedDisc(edition)):Task.Run(()=>ArtworkLoader.LoadDisc(edition,sources[edition-1])));if(disc==null)disc=await Task.Run(()=>ArtworkLoader.LoadVerifiedDownloadedDisc(edition));
   // Checked again after every await, so a superseded key or an unloaded window drops results
   // instead of overwriting newer artwork.
   if(!IsLoaded||artworkLoadKey!=key)return;
   if(disc!=null)((GameDiscView)FindName("GameDisc"+edition)!).Artwork=disc;
   var caseArtwork=await coverTask;
   if(!IsLoaded||artworkLoadKey!=key)return;
   var view=(GameCaseView)FindName("GameCase"+edition)!;view.Cover=caseArtwork?.Front;view.BackCover=caseArtwork?.Back;view.SpineCover=caseArtwork?.Spine;
   // With no case art the backdrop entry is removed, and RefreshBackdrop then shows no image for
   // that edition; RefreshBackdrop runs in both branches.
   if(caseArtwork==null)backdropArtwork.Remove("file"+edition);
   else backdropArtwork["file"+edition]=ArtworkLoader.Backdrop(caseArtwork.Front);RefreshBackdrop();
  }));
 }
 void RefreshBackdrop()
 {
  // During a cross-fade, requests are ignored; the fade's completion calls RefreshBackdrop again
  // so the latest selection still wins.
  if(backdropTransition)return;
  var image=backdropArtwork.GetValueOrDefault(settings.Game.Id);
  if(backdropGame==settings.Game.Id&&Backdrop.Source==image)return;
  var firstBackdrop=backdropGame.Length==0;backdropGame=settings.Game.Id;UpdateArtworkVisibility();
  // The first backdrop, disabled client-area animation or static capture swaps the image
  // immediately.
  if(firstBackdrop||!SystemParameters.ClientAreaAnimation||staticCapture){Backdrop.Source=image;UpdateArtworkVisibility();return;}
  // The old image moves to OutgoingBackdrop and both layers fade in opposite directions over 450
  // ms. Completion clears the outgoing image, stops both animations, releases the flag and
  // rechecks.
  backdropTransition=true;OutgoingBackdrop.Source=Backdrop.Source;Backdrop.Source=image;
  Motion.Animate(Backdrop,Visual.OpacityProperty,0,1,TimeSpan.FromMilliseconds(450),new CubicEaseInOut());
  Motion.Animate(OutgoingBackdrop,Visual.OpacityProperty,1,0,TimeSpan.FromMilliseconds(450),new CubicEaseInOut(),()=>{OutgoingBackdrop.Source=null;Motion.StopAnimation(OutgoingBackdrop,Visual.OpacityProperty);Motion.StopAnimation(Backdrop,Visual.OpacityProperty);backdropTransition=false;UpdateArtworkVisibility();RefreshBackdrop();});
 }
 void GameSelectionChanged(object? sender,SelectionChangedEventArgs e)
 {
  // Forwards only when the item's tag differs from the current game. Otherwise the SelectedValue
  // assignments in RefreshGameUi would re-enter SelectGame.
  if(sender is ListBox list&&list.SelectedItem is ListBoxItem item&&(string?)item.Tag!=settings.Game.Id)SelectGame(item,e);
 }
 void SelectGame(object? sender,RoutedEventArgs e)
 {
  // Ignored until initialized, and while the game runs or launches, an update runs or restarts, or
  // a backup runs.
  if(!initialized||game.Running||launching||updating||backingUp||updateRestarting)return;
  settings.SelectedGame=(string)((Control)sender!).Tag!;
  // No save happens under --screenshot. A save failure shows its message, but the selection stays
  // changed in memory.
  try {if(!args.Contains("--screenshot"))settings.Save();Status.Text=Playable(settings.Game.Id)?"Ready":"File #2 is not available yet.";} catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){Status.Text=ex.Message;}
  RefreshGameUi();UpdateSaves();
 }
 void RefreshGameUi()
 {
  RefreshDeveloperUi();RefreshGameFont();ExePath.Text=settings.GetExe();IsoPath.Text=settings.GetGameSource();ElfPath.Text=settings.GetElf(root);
  bool ready=Playable(settings.Game.Id)&&settings.FilesPresent(root);
  if(!game.Running&&!launching)LaunchButton.Content=PlayButtonLabel;
  if(IsLoaded)LoadArtworkAsync();UpdateAudioAvailability();RefreshGraphicsPreviewSource();RefreshBackgroundVideos();RefreshBackdrop();
  // Both pickers mirror the selected id and are disabled together during play, launch, update or
  // backup.
  GamePicker.SelectedValue=settings.Game.Id;GameCasePicker.SelectedValue=settings.Game.Id;GamePicker.IsEnabled=!game.Running&&!launching&&!updating&&!updateRestarting&&!backingUp;GameCasePicker.IsEnabled=GamePicker.IsEnabled;
  // An edition is available when its import is ready and its executable exists. Status is picked
  // in order: "Coming later" if not playable, "Running", a missing-build message, "Choose your
  // game source", "Ready to play", else "Not built yet". The selected edition gets a "Selected · "
  // prefix.
  var anyAvailable=false;foreach(int edition in new[]{1,2}){var id="file"+edition;var selected=settings.Game.Id==id;var disc=(GameDiscView)FindName("GameDisc"+edition)!;disc.IsSelected=selected;disc.IsAvailable=DiscImport.Ready(settings,id)&&File.Exists(settings.GetExe(id));anyAvailable|=disc.IsAvailable;var caseView=(GameCaseView)FindName("GameCase"+edition)!;caseView.IsSelected=selected;caseView.IsAvailable=disc.IsAvailable;var readyText=!Playable(id)?"Coming later":selected&&game.Running?"Running":!(LocalBuildKit?LocalGameBuild.Available(root,id):File.Exists(settings.GetExe(id)))?AppLayout.Packaged(root)?"Game setup files missing":"No developer build":!File.Exists(settings.GetGameSource(id))?"Choose your game source":DiscImport.Ready(settings,id)&&File.Exists(settings.GetExe(id))?"Ready to play":"Not built yet";((TextBlock)FindName("DiscStatus"+edition)!).Text=(selected?"Selected · ":"")+readyText;
   // The same status text goes to each picker item at index edition-1 for accessibility tools.
   AutomationProperties.SetItemStatus((ListBoxItem)GamePicker.Items[edition-1]!,readyText);AutomationProperties.SetItemStatus((ListBoxItem)GameCasePicker.Items[edition-1]!,readyText);}
  UpdateNavigationAvailability(anyAvailable);
  // The button is enabled only for a playable edition with files present and no running,
  // launching, update or backup work.
  LaunchButton.IsEnabled=ready&&!updating&&!updateRestarting&&!game.Running&&!launching&&!backingUp;
  RefreshOnlineUi();
  RefreshStorageUi();
  // For example, fullscreen with fit "stretch" and linear filtering reads "Borderless / Stretched
  // / Bilinear". Aspect "4:3" omits the widescreen word before the fit name.
  PlayDisplaySummary.Text=(settings.Fullscreen?"Borderless":DisplayOptions.Size(settings.WindowSize).Name)+" / "+(settings.ResolvedFit=="stretch"?"Stretched":settings.ResolvedAspect+(settings.ResolvedAspect=="4:3"?"":settings.ResolvedWidescreen?" widescreen":" stretched")+" "+DisplayOptions.FitName(settings.ResolvedFit))+" / "+(settings.LinearFilter?"Bilinear":"Nearest");PlayInputSummary.Text=controller.SelectedDevice.Name;PlayModsSummary.Text=ModsSummary();PlayCheatsSummary.Text=CheatsSummary();RefreshAssetPakSummary();RefreshReadyCheck();RefreshImportUi();
  // A visible cheats page is rebuilt only when it was built for another game; otherwise only its
  // state refreshes.
  if(PageCheats.Visibility==Visibility.Visible){if(cheatsGame!=settings.Game.Id)RefreshCheats();else UpdateCheatState();}
  if(PageMods.Visibility==Visibility.Visible){UpdateModState();}if(PageMods.Visibility==Visibility.Visible&&modsGame!=settings.Game.Id)RefreshMods();
 }
 /// <summary>
 /// True only for a packaged layout running on Windows.
 /// </summary>
 bool LocalBuildKit=>AppLayout.Packaged(root)&&OperatingSystem.IsWindows();
 async void StopGame(object? sender,RoutedEventArgs e)
 {
  if(!game.Running)return;
  if(OperatingSystem.IsWindows())
  {
   // The game owns a normal Windows title bar. Cooperatively closing that window lets
   // the runtime run its normal save, GPU and audio shutdown.
   Status.Text=game.Process.CloseMainWindow()?"Closing game...":"Waiting for the game window...";
   return;
  }
  Status.Text="Closing game...";
  // On other platforms, a Win32Exception from the stop leaves the waiting message shown.
  try{await PlatformRuntime.Stop(game.Process);}
  catch(System.ComponentModel.Win32Exception){Status.Text="Waiting for the game window...";}
 }
 /// <summary>
 /// For example, [] gives "Off", [A,B] gives "A, B", and [A,B,C,D] gives "A, B +2 more".
 /// </summary>
 static string NameList(List<string> names)=>names.Count==0?"Off":names.Count>2?$"{names[0]}, {names[1]} +{names.Count-2} more":string.Join(", ",names);
 string ModsSummary()
 {
  if(settings.ResolvedCoopMode=="join")return"Host's choice";
  if(settings.ActiveMods.Count==0)return"Off";
  // Duplicate ids are removed, and each id shows its manifest name when that name is non-empty. A
  // read failure falls back to the raw count, e.g. "3 on", with duplicates included.
  try{var installed=Mods.Load(null,settings.Game.Id);return NameList(settings.ActiveMods.Distinct().Select(id=>installed.FirstOrDefault(m=>m.Manifest?.Id==id)?.Manifest?.Name is {Length:>0}name?name:id).ToList());}
  catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){return settings.ActiveMods.Count+" on";}
 }
 string CheatsSummary()
 {
  if(!settings.CheatsEnabled||settings.EnabledCheats.Count==0)return"Off";
  // Names follow the loaded cheat order. Enabled ids with no matching cheat drop out, which can
  // leave "Off".
  try{return NameList(Cheats.Load(settings.Game.Id).Where(g=>settings.EnabledCheats.Contains(g.Id)).Select(g=>g.Name).ToList());}
  catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){return"On";}
 }
 void InitializeGraphicsPreview()
 {
  // The timer is one-shot: each tick stops it before rendering, and ScheduleGraphicsPreview
  // re-arms it.
  graphicsPreviewTimer.Tick+=async(_,_)=>{graphicsPreviewTimerPulses++;graphicsPreviewTimer.Stop();await RenderGraphicsPreview();};
  PageGraphics.PropertyChanged+=(_,e)=>{if(e.Property==Visual.IsVisibleProperty)RefreshGraphicsPreviewActivity();};
  WindowStateChanged+=RefreshGraphicsPreviewActivity;
  GraphicsPreviewStage.SizeChanged+=(_,_)=>InvalidateGraphicsPreview();
  // Rotating the GPU view re-renders at once, but only when the preview is live, loaded, idle and
  // not faulted.
  GraphicsGpuView.RotationChanged+=(_,_)=>{if(initialized&&!graphicsPreviewClosed&&GraphicsPreviewActive&&graphicsScene is not null&&!graphicsPreviewBusy&&!graphicsPreviewFaulted)_=RenderGraphicsPreview();};
  // On close it stops both clocks, unhooks composition and cancels any pending scene load.
  Closed+=(_,_)=>{graphicsPreviewClosed=true;graphicsPreviewTimer.Stop();graphicsPreviewClock.Stop();StopGraphicsPreviewComposition();graphicsPreviewLoad?.Cancel();graphicsPreviewLoad?.Dispose();};
 }
 bool GraphicsPreviewActive=>!graphicsPreviewClosed&&PageGraphics.IsEffectivelyVisible&&WindowState!=WindowState.Minimized&&!game.Running&&!launching;
 void RefreshGraphicsPreviewActivity()
 {
  if(graphicsPreviewClosed)return;
  if(GraphicsPreviewActive)
  {
   RefreshGraphicsPreviewSource();
   if(graphicsScene is not null&&!graphicsPreviewFaulted)
   {
    if(!graphicsPreviewClock.IsRunning){graphicsPreviewClock.Start();GraphicsPreviewState.Text="Live preview";}
    ScheduleGraphicsPreview();
   }
  }
  else
  {
   // Pausing clears pacing and fps statistics, so resuming measures from scratch.
   graphicsPreviewTimer.Stop();graphicsPreviewClock.Stop();StopGraphicsPreviewComposition();graphicsPreviewNextFrame=0;graphicsPreviewLastPublish=0;graphicsPreviewFrameIntervals.Clear();graphicsPreviewFps=0;
   if(graphicsScene is not null)GraphicsPreviewState.Text="Preview paused";
  }
 }
 void ScheduleGraphicsPreview()
 {
  // Static capture stops after the first frame.
  if(!GraphicsPreviewActive||graphicsScene is null||graphicsPreviewFaulted||staticCapture&&graphicsPreviewFrames>0)return;
  if(!graphicsPreviewCompositionHooked)
  {
   // Avalonia raises SceneInvalidated once for each RequestAnimationFrame. Keeping the
   // producer in that cycle follows the monitor timing chain and avoids the visible
   // beat created by mixing it with layout invalidation and a wall-clock timer.
   RequestAnimationFrame(GraphicsPreviewCompositionFrame);
   graphicsPreviewCompositionHooked=true;
  }
  // Arms the timer only when no render is running and no tick is pending.
  if(graphicsPreviewBusy||graphicsPreviewTimer.IsEnabled)return;
  // Converts the stopwatch ticks until the next frame to milliseconds. A frame 8 ms ahead gives an
  // 8 ms interval; a past frame or zero clamps to 1 ms.
  var delayMilliseconds=(graphicsPreviewNextFrame-Stopwatch.GetTimestamp())*1000d/Stopwatch.Frequency;
  graphicsPreviewTimer.Interval=TimeSpan.FromMilliseconds(Math.Max(1,delayMilliseconds));
  graphicsPreviewTimer.Start();
 }
 void GraphicsPreviewCompositionFrame(TimeSpan time)
 {
  // Clearing the hook ends the callback chain at the next frame, because nothing requests another
  // one.
  if(!graphicsPreviewCompositionHooked)return;
  graphicsPreviewCompositionPulses++;
  // Counts each pulse as busy, or as early when the frame budget has not yet elapsed.
  if(graphicsPreviewBusy)graphicsPreviewBusyPulses++;
  else if(Stopwatch.GetTimestamp()<graphicsPreviewNextFrame)graphicsPreviewBudgetPulses++;
  // Publishing directly from the compositor raised SceneInvalidated in the same callback
  // and could spin within one refresh. Queue the already-saved interval instead.
  if(Stopwatch.GetTimestamp()>=graphicsPreviewNextFrame&&!graphicsPreviewBusy)_=RenderGraphicsPreview();
  // Requests the next callback only while hooked, keeping one callback per compositor frame.
  if(graphicsPreviewCompositionHooked)RequestAnimationFrame(GraphicsPreviewCompositionFrame);
 }
 void StopGraphicsPreviewComposition()=>graphicsPreviewCompositionHooked=false;
 async void RefreshGraphicsPreviewSource()
 {
  if(!PageGraphics.IsEffectivelyVisible||!IsLoaded||graphicsPreviewClosed)return;
  // The key joins home and both import folders; an unchanged key skips the reload.
  var firstImport=settings.ImportFolder("file1");var secondImport=settings.ImportFolder("file2");var home=Settings.Home;var key=home+"|"+firstImport+"|"+secondImport;if(key==graphicsPreviewSource)return;
  graphicsPreviewSource=key;graphicsPreviewLoad?.Cancel();graphicsPreviewLoad?.Dispose();var cancellation=graphicsPreviewLoad=new CancellationTokenSource();
  // Resets every piece of preview state and shows the loading placeholder until the scene arrives.
  graphicsPreviewTimer.Stop();graphicsPreviewClock.Reset();StopGraphicsPreviewComposition();graphicsPreviewNextFrame=0;graphicsScene=null;graphicsPreviewFrame=null;graphicsPreviewLastPublish=0;graphicsPreviewFrameIntervals.Clear();graphicsPreviewFps=0;graphicsPreviewFaulted=false;graphicsPreviewVersion++;RoomPreview.Source=null;GraphicsGpuView.HasPresentedFrame=false;GraphicsGpuView.Visibility=Visibility.Collapsed;RoomPreview.Visibility=Visibility.Collapsed;PreviewEmpty.Text="Loading Kevin…";PreviewEmpty.Visibility=Visibility.Visible;GraphicsPreviewState.Text="Loading";
  try
  {
   var scene=await Task.Run(()=>GamePreviewAssets.LoadShared(firstImport,secondImport,home),cancellation.Token);
   // The result is discarded if the load was cancelled, the window closed, or a newer key took
   // over.
   if(cancellation.IsCancellationRequested||graphicsPreviewClosed||key!=graphicsPreviewSource)return;
   graphicsScene=scene;
   if(scene is null){PreviewEmpty.Text="Import the game or export its asset pack to preview Kevin.";GraphicsPreviewState.Text="Preview unavailable";return;}
   InvalidateGraphicsPreview();RefreshGraphicsPreviewActivity();
  }catch(OperationCanceledException){}
  catch(Exception ex)when(ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException or OverflowException)
  {if(cancellation.IsCancellationRequested||graphicsPreviewClosed||key!=graphicsPreviewSource)return;PreviewEmpty.Text="Kevin’s preview could not be loaded. Check the game import or asset pack.";GraphicsPreviewState.Text="Preview unavailable";}
 }
}
