/*
 * Window event handlers for backing up memory cards, moving launcher storage, checking for
 * updates, picking game files and estimating removal size. They share busy flags (launching,
 * backingUp, updating, storageChanging, checkingUpdate and others), which each handler checks
 * before starting so operations don't overlap, and reset in finally blocks. Slow work runs through
 * Task.Run or helper windows, and results are written to status text after the await.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Outbreak.Launcher.Desktop.Compatibility;
using Outbreak.Launcher.Desktop.Controls;
using Outbreak.Launcher.Desktop;
using SaveFileDialog=Outbreak.Launcher.Desktop.Compatibility.SaveFileDialog;
using OpenFileDialog=Outbreak.Launcher.Desktop.Compatibility.OpenFileDialog;
using OpenFolderDialog=Outbreak.Launcher.Desktop.Compatibility.OpenFolderDialog;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow:Window
{
 async void BackupSaves(object sender,RoutedEventArgs e)
 {
  // If any other operation is in progress, the click does nothing.
  if(launching||backingUp||updating||storageChanging)return;
  if(game.Running||NativeGameRunning()){Status.Text="Close the game before backing up memory cards.";return;}
  string folder=settings.CardFolder(root);
  // Only files are enumerated, so a folder holding just empty subfolders counts as having nothing
  // to back up.
  if(!Directory.Exists(folder)||!Directory.EnumerateFiles(folder,"*",SearchOption.AllDirectories).Any()){Status.Text="No save files to back up yet.";return;}
  // The default name carries the game id and a local-time stamp down to the second, so repeated
  // backups get distinct names.
  var dialog=new SaveFileDialog{Title="Back up memory cards",Filter="ZIP archive (*.zip)|*.zip",FileName="Outbreak-"+settings.Game.Id+"-saves-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".zip"};
  if(await dialog.ShowDialog(this)!=true)return;
  // The flag is set before refreshing so the refreshed controls already see a backup in progress.
  backingUp=true;RefreshGameUi();RefreshCards();BackupButton.IsEnabled=false;
  try
  {
   // The archive is written off the UI thread. FileName is non-null because the dialog returned
   // true.
   await Task.Run(()=>MemoryCards.Backup(folder,dialog.FileName!));
   Status.Text="Memory-card backup saved.";
  }
  catch(Exception error){Status.Text="Backup failed: "+error.Message;}
  finally{backingUp=false;BackupButton.IsEnabled=true;RefreshGameUi();RefreshCards();}
 }
 async void ChooseStorage(object? sender,RoutedEventArgs e)
 {
  // Refreshing first updates the button's enabled state from the current flags, and a disabled
  // button means the click is ignored.
  RefreshStorageUi();
  if(!ChooseStorageButton.IsEnabled)return;
  var picker=new OpenFolderDialog{Title="Choose a new or empty folder for launcher data",InitialDirectory=Path.GetDirectoryName(Settings.Home)??root};
  if(await picker.ShowDialog(this)!=true)return;
  // Full paths are compared case-insensitively, so another spelling of the current folder is
  // rejected.
  if(Path.GetFullPath(picker.FolderName!).Equals(Path.GetFullPath(Settings.Home),StringComparison.OrdinalIgnoreCase)){storageMessage="That folder is already in use.";RefreshStorageUi();return;}
  storageChanging=true;
  storageMessage=null;
  try
  {
   // Background preparation is stopped and settings are flushed before the move, so nothing writes
   // into the old folder while it is copied.
   await StopBackgroundPreparation();
   settings.Save();
   // A false result means the user cancelled. The return still runs finally, which clears
   // storageChanging.
   if(!await StorageProgressWindow.Run(this,"Change storage folder",(progress,cancellation)=>Storage.Select(root,Settings.Home,picker.FolderName!,progress,cancellation)))
   {
    storageMessage="Cancelled. Your current storage folder is unchanged.";
    return;
   }
   using Process old=Process.GetCurrentProcess();
   // The new instance receives this process's id and its start time as UTC ticks, so it can
   // recognise this exact process by both values.
   var start=new ProcessStartInfo(Environment.ProcessPath!){UseShellExecute=false,WorkingDirectory=root,ArgumentList={"--wait-for-launcher-exit",old.Id.ToString(),old.StartTime.ToUniversalTime().Ticks.ToString()}};
   if(Process.Start(start)==null)throw new IOException("Could not restart the launcher. Reopen it to use the new folder.");
   storageChanging=false;
   Close();
  }
  catch(Exception error)
  {
   // GetBaseException surfaces the innermost error's message rather than a wrapper's.
   storageMessage="Storage change failed: "+error.GetBaseException().Message+" Your original files are still available.";
  }
  finally{storageChanging=backgroundRemoving=false;RefreshBackgroundVideos();ChooseStorageButton.IsEnabled=true;RefreshStorageUi();}
 }
 async Task CheckForUpdates(bool quiet)
 {
  if(updating||checkingUpdate)return;
  checkingUpdate=true;
  UpdateButton.IsEnabled=false;
  UpdateState.Text="Checking GitHub...";
  // One 25-second limit covers the whole check. When it expires, the OperationCanceledException is
  // caught below.
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(25));
  try
  {
   using var client=Updates.Client();
   Version installed=Updates.InstalledVersion(root);
   availableUpdate=await Updates.Check(client,installed,timeout.Token,Updates.PrereleaseChannel(root),Updates.InstalledReleaseTag(root));
   if(availableUpdate==null)
   {
    UpdateState.Text="No newer release available.";
    if(!quiet)Status.Text="No newer published "+PlatformText.SystemName+" release was found.";
   }
   else
   {
    UpdateButton.Content=AppLayout.Packaged(root)?"Install "+availableUpdate.Tag:"View "+availableUpdate.Tag;
    // Unpackaged installs can only open the release page. Packaged ones say whether a rebuild
    // follows.
    UpdateState.Text=!AppLayout.Packaged(root)?"Use a release package to install updates.":availableUpdate.RequiresRebuild?"Update available. The game is rebuilt once afterwards.":"Update available. Restarts launcher.";
    if(!quiet)Status.Text="New release: "+availableUpdate.Tag;
   }
  }
  catch(Exception error) when(error is IOException or HttpRequestException or JsonException or OperationCanceledException or InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException)
  {
   UpdateState.Text="";
   if(!quiet)Status.Text=error.Message;
  }
  finally
  {
   checkingUpdate=false;
   UpdateButton.IsEnabled=true;
  }
 }
 async void UpdateClicked(object? sender,RoutedEventArgs e)
 {
  // While no update is known, the button runs a non-quiet check instead.
  if(availableUpdate==null){await CheckForUpdates(false);return;}
  if(!AppLayout.Packaged(root)){OpenExternal(ReleasesUrl);return;}
  await CheckAndInstallUpdate(false);
 }
 async void BrowseFile(object? sender,RoutedEventArgs e)
 {
  if(updating||updateRestarting||launching||game.Running||backingUp)return;
  // The button's Tag chooses the file kind and is the key passed to settings.SetFile.
  string tag=(string?)((Button)sender!).Tag!;
  if(tag=="iso"){ChooseIso();return;}
  var dialog=new OpenFileDialog{Title="Choose game file",InitialDirectory=settings.PickerDirectory};
  dialog.Filter=tag=="exe"?ExecutableFilter("Executable","*.exe"):tag=="iso"?"Disc image (*.iso)|*.iso":"ELF file|*.*";
  dialog.CheckFileExists=true;
  if(await dialog.ShowDialog(this)!=true)return;
  // The chosen folder is remembered for the next picker, and settings are saved at once.
  settings.SetFile(tag,dialog.FileName!);settings.PickerDirectory=Path.GetDirectoryName(dialog.FileName)!;RefreshGameUi();SaveSettings(sender,e);
  if(tag=="iso")await CheckSelectedDisc();
 }
 async Task EstimateRemoval()
 {
  // Each call takes a new number. A measurement that finishes after a newer call has started is
  // discarded, so only the latest estimate is shown.
  int version=++removalEstimateVersion;
  var targets=GameRemoval.Targets(root,settings,settings.Game.Id,RemoveSaves.IsChecked==true,RemoveTools.IsChecked==true);
  RemoveSize.Text="Measuring...";
  // Sums the lengths of all files under every target, including subfolders, on a pool thread.
  long bytes=await Task.Run(()=>targets.Sum(target=>new DirectoryInfo(target.Path).EnumerateFiles("*",SearchOption.AllDirectories).Sum(file=>file.Length)));
  if(version!=removalEstimateVersion)return;
  RemoveSize.Text=targets.Count==0?"Nothing to remove.":"Frees about "+Gigabytes(bytes)+".";
  // Removal is allowed only when there is something to remove, no other operation is running and
  // importCancellation is null.
  RemoveGameButton.IsEnabled=targets.Count>0&&!updating&&!game.Running&&!launching&&!backingUp&&importCancellation==null;
 }
}
