/*
 * Runs the launcher window's page switching, cheat selection and settings saving. The constructor
 * creates the window's collections and timers, loads settings, and on non-Windows fills missing
 * game paths from the native record. It then wires the controls and fills them from settings while
 * `initialized` is still false, so their change handlers do not write anything back. A 16 ms timer
 * calls `Tick`, which polls the game session to update buttons and status text and runs slower
 * refreshes every 30 ticks. Each control change goes through `SaveSettings`, which copies all
 * controls into `settings`, saves them and publishes the live values.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Outbreak.Launcher.Desktop.Compatibility;
using OpenFileDialog = Outbreak.Launcher.Desktop.Compatibility.OpenFileDialog;
using Path = System.IO.Path;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window
{
	/// <summary>
	/// The strip is active only while background movies are on, nothing is stopping, removing,
	/// running, launching or updating, and the preparation for the current key has not finished. It
	/// is also hidden until a progress report exists; before that the bar is set indeterminate at 0
	/// with a generic label.
	/// </summary>
	private void RefreshBackgroundVideoActivity() { bool active=settings.LauncherBackgroundMovies&&!backgroundClosing&&!backgroundRemoving&&!game.Running&&!launching&&!updating&&backgroundPreparations.TryGetValue(backgroundKey,out var preparation)&&!preparation.Work.IsCompleted; BackgroundVideoActivity.Visibility=active&&backgroundProgress!=null?Visibility.Visible:Visibility.Collapsed; BackgroundVideoDetail.Text=backgroundProgress?.File??"Preparing background videos"; BackgroundVideoProgress.IsIndeterminate=backgroundProgress==null; BackgroundVideoProgress.Value=backgroundProgress?.Percent??0; }
	/// <summary>
	/// Sets `backgroundRemoving` and empties the player's playlist first. It then cancels each
	/// preparation from a snapshot array and awaits them all before disposing their tokens, because
	/// a token disposed while work still observes it would throw `ObjectDisposedException`.
	/// </summary>
	private async Task StopBackgroundPreparation()
	{
		backgroundRemoving=true; RefreshBackgroundVideoActivity(); backgroundPlayer?.SetPlaylist("",Array.Empty<string>()); var preparations=backgroundPreparations.Values.ToArray(); foreach(var i in preparations)i.Cancel.Cancel();
		await Task.WhenAll(preparations.Select(p=>p.Work));
		// With the key empty, `RefreshBackgroundVideoActivity` finds no preparation, so the strip
		// stays hidden.
		foreach(var i in preparations)i.Cancel.Dispose(); backgroundPreparations.Clear(); backgroundKey="";
	}
	private void ReloadCheats(object? sender,RoutedEventArgs e){RefreshCheats();}
	#region Cheats
	/// <summary>
	/// Rebuilds the list as one master checkbox with no `Tag`, followed by one box per group with
	/// the group id in `Tag`. `refreshingCheats` makes `CheatToggled` ignore the `IsChecked`
	/// assignments made here. On an IO or access error the groups are emptied and the message is
	/// shown, but layout and state are still updated afterwards.
	/// </summary>
	private void RefreshCheats()
	{
		// Records which game the list was built for.
		cheatsGame=settings.Game.Id;refreshingCheats=true;CheatList.Children.Clear();
		try
		{
			cheatGroups=Cheats.Load(settings.Game.Id).ToArray();
			CheatList.Children.Add(new CheckBox{Content="Enable cheats",IsChecked=settings.CheatsEnabled});
			// An unsupported group is disabled and shown unchecked even if its id is stored in
			// `EnabledCheats`; the stored id is left in place.
			foreach(var group in cheatGroups)CheatList.Children.Add(new CheckBox{Content=group.Name,Tag=group.Id,IsEnabled=group.Supported,IsChecked=group.Supported&&settings.EnabledCheats.Contains(group.Id),Classes={"CheatOption"}});
			foreach(var cheat in CheatList.Children.OfType<CheckBox>())cheat.IsCheckedChanged+=CheatToggled;
		}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){cheatGroups=Array.Empty<CheatGroup>();Status.Text=ex.Message;}
		finally{refreshingCheats=false;}
		UpdateCheatLayout();UpdateCheatState();
	}
	private void UpdateCheatLayout()
	{
		// Before the first layout `ActualHeight` is 0, so the requested `Height` is used instead.
		// For example, a 700-high window is compact and gets 54-high rows with 5 vertical padding;
		// 760 or more gets 64 and 9.
		bool compact=(ActualHeight>0?ActualHeight:Height)<760;
		foreach(var cheat in CheatList.Children.OfType<CheckBox>()){cheat.MinHeight=compact?54:64;cheat.Padding=new(12,compact?5:9,12,compact?5:9);}
	}
	private void UpdateCheatState()
	{
		// While the game runs or launches the controls are locked. The note shows then, or
		// whenever the co-op mode is not "offline", and the locked text takes priority.
		bool locked=game.Running||launching;
		CheatControls.IsEnabled=!locked; var coop=settings.ResolvedCoopMode!="offline"; CheatSessionNote.Visibility=locked||coop?Visibility.Visible:Visibility.Collapsed;
		CheatSessionNote.Text=locked?"Stop the game to change cheats. Your selections are preserved.":"Unlock everything is available while hosting or joining co-op. Other cheats require Play alone.";
		// Counts only supported groups that are enabled, so stored ids for unsupported or unknown
		// groups and the master switch are excluded.
		int count=cheatGroups.Count(g=>g.Supported&&settings.EnabledCheats.Contains(g.Id));
		CheatSelectionState.Text=$"{count} selected";
	}
	/// <summary>
	/// Ignored during construction, during list rebuilds and while the game is active. For a tagged
	/// box, every copy of the id is removed before it is re-added, so the id never appears twice.
	/// The untagged master box sets `CheatsEnabled` instead. Each change is saved at once; if the
	/// save fails, the in-memory change stays and the message goes to `Status`.
	/// </summary>
	private void CheatToggled(object? sender,RoutedEventArgs e)
	{
		if(!initialized||refreshingCheats||game.Running||launching)return;
		var b=(CheckBox)sender!;
		if(b.Tag is string id){settings.EnabledCheats.RemoveAll(x=>x==id);if(b.IsChecked==true)settings.EnabledCheats.Add(id);}
		else settings.CheatsEnabled=b.IsChecked==true;
		try{settings.Save();UpdateCheatState();RefreshGameUi();}catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){Status.Text=ex.Message;}
	}
	/// <summary>
	/// Each chosen file is checked for size, read, and passed to `Cheats.Parse` (its result is
	/// discarded) before it is copied under its own name into the game's cheat folder. The first
	/// error stops the loop: earlier files remain copied and the list is not refreshed.
	/// </summary>
	private async void ImportCheats(object? sender,RoutedEventArgs e)
	{
		var dialog=new OpenFileDialog{Filter="PCSX2 cheats (*.pnach)|*.pnach",Multiselect=true};

		if(await dialog.ShowDialog(this)!=true)return;
		try
		{
			string folder=Cheats.Folder(settings.Game.Id);Directory.CreateDirectory(folder);
			foreach(string file in dialog.FileNames)
			{
				// More than 1,048,576 bytes aborts the whole import.
				if(new FileInfo(file).Length>1_048_576)throw new IOException("Cheat file exceeds 1 MB.");
				string text=File.ReadAllText(file);
				Cheats.Parse(text,Path.GetFileName(file));
				string target=Path.Combine(folder,Path.GetFileName(file));
				// The paths are compared case-insensitively. A same-named file from another
				// location is refused; importing a file that is already in the folder writes
				// nothing.
				if(File.Exists(target)&&!string.Equals(file,target,StringComparison.OrdinalIgnoreCase))throw new IOException("A cheat file with that name already exists. Rename it before importing.");
				if(!string.Equals(file,target,StringComparison.OrdinalIgnoreCase))File.WriteAllText(target,text);
			}
			RefreshCheats();Status.Text="Imported. Select the cheats to enable.";
		}
		catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){Status.Text=ex.Message;}
	}
	/// <summary>
	/// The folder is created first so the shell has something to open; `UseShellExecute` hands the
	/// path to the platform's default handler.
	/// </summary>
	private void OpenCheatFolder(object? sender,RoutedEventArgs e)
	{string folder=Cheats.Folder(settings.Game.Id);Directory.CreateDirectory(folder);Process.Start(new ProcessStartInfo(folder){UseShellExecute=true});}
	#endregion
	/// <summary>
	/// Forwards an empty argument list to the main constructor.
	/// </summary>
	public MainWindow():this(Array.Empty<string>()){}
	/// <summary>
	/// The order of steps matters. Fields exist before settings load, and settings load before
	/// `InitializeComponent`. Controls are filled while `initialized` is false, so handlers such as
	/// `SaveSettings` return early. `initialized` is set just before `ShowPage` and the refreshes
	/// that need live handlers.
	/// </summary>
	public MainWindow(string[] arguments)
	{
		// The mixer and subtitle control exist only on Windows; elsewhere they stay null.
		audioMixer=OperatingSystem.IsWindows()?new AudioMixer():null;
		subtitleControl=OperatingSystem.IsWindows()?new SubtitleControl():null;
		// A marker object: passing it as `sender` to `SaveSettings` suppresses the "Saved"
		// message.
		audioSender=new object();
		audioSaveTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};
		backgroundPreparations=new Dictionary<string,VideoPreparation>(StringComparer.OrdinalIgnoreCase);
		backgroundKey="";cheatsGame="";cheatGroups=Array.Empty<CheatGroup>();
		controller=new Controller(null,null);game=new GameSession();
		// About 60 ticks per second; the 30-tick slow cycle is therefore about 480 ms.
		timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(16)};
		artworkLoadKey="";artworkLoadTask=Task.CompletedTask;backdropGame="";backdropArtwork=new Dictionary<string,IImage>();
		graphicsPreviewTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(33)};graphicsPreviewClock=new Stopwatch();graphicsPreviewRenderer=new GameScenePreviewRenderer();graphicsPreviewSource="";graphicsPreviewFrameIntervals=new Queue<double>();
		originalAssetFolders=new Dictionary<string,string>();removalUiEdition="";deviceFingerprint="";displayedDevice="";captureTarget="";
		bindingButtons=new Dictionary<string,Button>();heldKeys=new HashSet<Key>();controllerArtworkRequest="";bindingValues=new Dictionary<string,TextBlock>();bindingLeaders=new Dictionary<string,Polyline>();
		gameFontRequest="";lastLogPath="";lastLogLength=-1;modsGame="";installedAssetPaks=new List<InstalledAssetPak>();modRows=new List<ModRow>();expandedModOptions=new HashSet<string>();modSeedDrafts=new Dictionary<string,string>();
		currentPage="";hostedServer=new HostedServer();searchedGameEditions=new HashSet<string>(StringComparer.Ordinal);onlineEdition="";foundGames=new List<LanDiscovery.Game>();internetAddress="";graphicsCards=Array.Empty<string>();readinessStatus="";readinessDiscChecks=new Dictionary<string,DiscCheck>();
		colorSaveTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};statusToastTimer=new DispatcherTimer();artworkCancellation=new CancellationTokenSource();
		args=arguments;
		// `--static-capture` turns off client-area animation and background movies and holds the
		// case and disc views still.
		staticCapture=args.Contains("--static-capture");
		if(staticCapture)SystemParameters.ClientAreaAnimation=false;
		root=PlatformPaths.FindRoot(AppContext.BaseDirectory);
		settings=Settings.Load(root);
		if(staticCapture)settings.LauncherBackgroundMovies=false;
		// A native path is used only when the stored path is missing on disk. The "data" entries
		// are file paths, so only their directory is kept.
		if(!OperatingSystem.IsWindows()&&PlatformPaths.NativeRecord(root) is {} native)
		{
			if(!File.Exists(settings.Exe)&&native.TryGetValue("executable",out var exe))settings.Exe=exe;
			if(!File.Exists(settings.Iso)&&native.TryGetValue("iso",out var iso))settings.Iso=iso;
			if(!Directory.Exists(settings.ImportedFile1)&&native.TryGetValue("data",out var data))settings.ImportedFile1=Path.GetDirectoryName(data);
			if(!File.Exists(settings.SecondExe)&&native.TryGetValue("file2Executable",out var secondExe))settings.SecondExe=secondExe;
			if(!File.Exists(settings.SecondIso)&&native.TryGetValue("file2Iso",out var secondIso))settings.SecondIso=secondIso;
			if(!Directory.Exists(settings.ImportedFile2)&&native.TryGetValue("file2Data",out var secondData))settings.ImportedFile2=Path.GetDirectoryName(secondData);
		}
		controller.Configure(settings);
		InitializeComponent();
		LaunchButton.Click+=(_,_)=>OnLaunchClick();RemoveGameButton.Click+=(_,_)=>RemoveGame();
		if(staticCapture)
			foreach(Control view in new Control[]{GameCase1,GameCase2,GameDisc1,GameDisc2})
			{if(view is Controls.GameCaseView gameCase)gameCase.Hold(true);else((Controls.GameDiscView)view).Hold(true);}
		InitializeLauncherSettings();InitializeBackgroundVideos();InitializeStatusToast();InitializeWindowLayout();RefreshStorageUi();
		VersionLabel.Text=Updates.BuildLabel(root);
		DeveloperFiles.Visibility=AppLayout.Packaged(root)?Visibility.Collapsed:Visibility.Visible;
		WindowSize.ItemsSource=DisplayOptions.MenuSizes;
		WindowSize.SelectedItem=DisplayOptions.Size(settings.WindowSize);
		Filter.SelectedIndex=settings.LinearFilter?0:1;
		// `AspectChoices` holds (aspect, widescreen) pairs; a pair that is not found gives -1,
		// which becomes the first choice.
		AspectRatio.SelectedIndex=Math.Max(0,Array.IndexOf(DisplayOptions.AspectChoices,(settings.ResolvedAspect,settings.ResolvedWidescreen)));
		ScreenFit.SelectedIndex=Array.IndexOf(DisplayOptions.Fits,settings.ResolvedFit);
		// Maps "off" to 1, "adaptive" to 2 and anything else to 0; `SaveSettings` maps the indices
		// back the same way.
		VSync.SelectedIndex=settings.ResolvedVSync switch{"off"=>1,"adaptive"=>2,_=>0};
		UpdateScreenFitHint();
		Fullscreen.IsChecked=settings.Fullscreen;SkipIntro.IsChecked=settings.SkipIntro;PerformanceOverlay.IsChecked=settings.PerformanceOverlay;AsyncVif.IsChecked=settings.AsyncVif;GpuMovies.IsChecked=settings.GpuMoviesChoice==true;
		InitializeDeveloper();InitializeOnline();
		// A null `TextureLinear` counts as linear and selects index 1.
		TextureFilter.SelectedIndex=settings.TextureLinear!=false?1:0;
		InternalResolution.SelectedIndex=Array.IndexOf(DisplayOptions.InternalScales,settings.ResolvedInternalResolution);
		// Anisotropy levels map to indices 0 to 4; `SaveSettings` uses the same array.
		AnisotropicFilter.SelectedIndex=Array.IndexOf(new[]{1,2,4,8,16},settings.ResolvedAnisotropy);
		AntiAlias.SelectedIndex=settings.ResolvedAntiAliasing switch{"smaa"=>2,"fxaa"=>1,_=>0};
		WindowSize.IsEnabled=!settings.Fullscreen;
		Brightness.Value=settings.Brightness;Gamma.Value=settings.Gamma;
		InitializeColorPreview();InitializeGraphicsPreview();InitializeAudio();
		SizeChanged+=(_,_)=>{UpdateCheatLayout();UpdateModLayout();};
		InitializeViewEvents();
		// From here on, control change handlers write to `settings`.
		initialized=true;
		ShowPage("Play");UpdateSaves();InitializeInput();RefreshGameUi();RefreshMods();
		// The controller attaches only after the window opens, and only when the platform handle
		// is an HWND.
		Opened+=(_,_)=>{if(OperatingSystem.IsWindows()&&TryGetPlatformHandle() is {HandleDescriptor:"HWND"} handle)controller.Attach(handle.Handle);};
		timer.Tick+=Tick;timer.Start();
		Closing+=OnClosing;
		// Cancels a pending update unless the close was cancelled or the window is closing to
		// restart for an update.
		Closing+=(_,e)=>{if(!e.Cancel&&!updateRestarting)updateCancellation?.Cancel();};
		Closed+=(_,_)=>
		{
			artworkCancellation.Cancel();timer.Stop();accountPreparation?.Cancel();publicLookup?.Cancel();lanResponder?.Dispose();hostedServer.Dispose();
			// Closing waits up to five seconds for forwarded ports to be released.
			if(portsForwarded)HostNetworking.ClosePorts().Wait(TimeSpan.FromSeconds(5));
			controller.Dispose();
		};
		Loaded+=OnLoaded;
		Loaded+=async(_,_)=>await LoadArtworkAsync();
		Loaded+=async(_,_)=>await CheckMovieDecoderAsync();
	}
	private async Task CheckMovieDecoderAsync(){ApplyMovieDecoderChoice(await MovieDecoder.Choose(CancellationToken.None));}
	/// <summary>
	/// Clears `initialized` while setting `GpuMovies.IsChecked`, so the probe result is not saved
	/// as the user's choice. The `finally` restores the flag even if `UseGpu` throws.
	/// </summary>
	internal void ApplyMovieDecoderChoice(MovieDecoderChoice choice)
	{
		movieDecoder=choice;bool wasInitialized=initialized;initialized=false;
		try{GpuMovies.IsChecked=choice.UseGpu(settings.GpuMovies,settings.GpuMoviesChoice);}finally{initialized=wasInitialized;}
		UpdateGpuMoviesHint();
	}
	private void UpdateGpuMoviesHint()
	{
		// Until the decoder probe finishes, the tooltip is left unchanged.
		if(movieDecoder==null)return;
		string gpu=movieDecoder.GpuName.Length!=0?movieDecoder.GpuName:"This graphics card";
		bool gpuChecked=GpuMovies.IsChecked==true;
		// Picks one of four texts: GPU unusable with its reason, checked manually or not; or GPU
		// usable, checked or not.
		GpuMovies.ToolTip=!movieDecoder.Gpu
			?movieDecoder.Reason+(gpuChecked?". GPU decoding selected manually. Uncheck to return to CPU decoding.":". CPU decoding is the default. You can check this option to try GPU decoding.")
			:gpuChecked?gpu+" decodes MPEG-2 video. Uncheck to decode movies on the processor.":gpu+" can decode movies; the processor decodes them instead.";
	}
	/// <summary>
	/// Disabled buttons, and buttons without a string `Tag`, do nothing.
	/// </summary>
	private void Navigate(object? sender,RoutedEventArgs e){if(sender is Button b&&b.IsEnabled&&b.Tag is string page)ShowPage(page);}
	/// <summary>
	/// `PreparePageChange` can refuse the change. Every listed name needs both a "Page" + name
	/// control and a "Nav" + name button, since the results of `FindName` are cast directly.
	/// </summary>
	internal void ShowPage(string name)
	{
		if(!PreparePageChange(name))return;
		RefreshBackgroundVideos();UpdateArtworkVisibility();
		foreach(string page in new[]{"Play","Graphics","Audio","Controller","Saves","Coop","Mods","Cheats","Setup","Launcher","Logs","Developer"})
		{
			bool selected=page==name;
			((Control)FindName("Page"+page)).Visibility=selected?Visibility.Visible:Visibility.Collapsed;
			var nav=(Button)FindName("Nav"+page);
			nav.Classes.Set("selected",selected);
			nav.Background=selected?VisualPalette.Brush(Palette.Accent,64):Brushes.Transparent;
			nav.Foreground=(IBrush)FindResource(selected?"Ink":"Muted");
			nav.BorderBrush=selected?VisualPalette.Brush(Palette.Accent,255):Brushes.Transparent;
		}
		// The Logs page hides the shared scroll viewer, and the Graphics page disables its
		// vertical scrolling.
		SettingsScroll.Visibility=name=="Logs"?Visibility.Collapsed:Visibility.Visible;
		SettingsScroll.VerticalScrollBarVisibility=name=="Graphics"?ScrollBarVisibility.Disabled:ScrollBarVisibility.Auto;
		if(name=="Play")SettingsScroll.ScrollToVerticalOffset(playScrollOffset);
		RefreshGraphicsPreviewActivity();
		// Only the page being shown gets its data reloaded.
		if(name=="Logs")RefreshLogSessions();
		if(name=="Saves")UpdateSaves();
		if(name=="Coop")RefreshOnlineUi();
		if(name=="Cheats")RefreshCheats();
		if(name=="Mods")RefreshMods();
		if(name=="Setup")EstimateRemoval();
		AnimatePageChange();GameCase1.RefreshVisibility();GameCase2.RefreshVisibility();
	}
	private void SettingChanged(object? sender,SelectionChangedEventArgs e){SaveSettings(sender,e);}
	/// <summary>
	/// Copies every control into `settings`, clamping combo indices so an unselected box (-1)
	/// stores the first option; for example, `AspectRatio` at -1 stores `AspectChoices[0]`.
	/// </summary>
	private void SaveSettings(object? sender,RoutedEventArgs e)
	{
		if(!initialized)return;
		// The window size is written only when the selection is an `OutputSize`, stored as its
		// index in `Sizes`.
		if(WindowSize.SelectedItem is OutputSize size)settings.WindowSize=Array.IndexOf(DisplayOptions.Sizes,size);
		settings.LinearFilter=Filter.SelectedIndex==0;
		settings.VSync=VSync.SelectedIndex switch{1=>"off",2=>"adaptive",_=>"on"};
		var aspect=DisplayOptions.AspectChoices[Math.Clamp(AspectRatio.SelectedIndex,0,DisplayOptions.AspectChoices.Length-1)];
		settings.AspectRatio=aspect.Item1;settings.WidescreenCamera=aspect.Item2;
		settings.ScreenFit=DisplayOptions.Fits[Math.Clamp(ScreenFit.SelectedIndex,0,DisplayOptions.Fits.Length-1)];
		UpdateScreenFitHint();
		settings.Fullscreen=Fullscreen.IsChecked==true;settings.SkipIntro=SkipIntro.IsChecked==true;settings.PerformanceOverlay=PerformanceOverlay.IsChecked==true;settings.AsyncVif=AsyncVif.IsChecked==true;
		// `GpuMovies` is written only when that checkbox is the sender, so `GpuMoviesChoice`
		// records an explicit user choice rather than the probe default.
		if(sender==GpuMovies){settings.GpuMovies=GpuMovies.IsChecked==true;settings.GpuMoviesChoice=settings.GpuMovies;}
		UpdateGpuMoviesHint();
		settings.TextureLinear=TextureFilter.SelectedIndex==1;
		settings.InternalResolution=DisplayOptions.InternalScales[Math.Clamp(InternalResolution.SelectedIndex,0,DisplayOptions.InternalScales.Length-1)];
		settings.Anisotropy=new[]{1,2,4,8,16}[Math.Clamp(AnisotropicFilter.SelectedIndex,0,4)];
		// The flag is true for both fxaa (1) and smaa (2).
		settings.AntiAliasing=AntiAlias.SelectedIndex>0;
		settings.AntiAliasingMode=AntiAlias.SelectedIndex switch{1=>"fxaa",2=>"smaa",_=>"off"};
		// Brightness is rounded to an integer and gamma to two decimals; for example, 1.234
		// becomes 1.23.
		settings.Brightness=(int)Math.Round(Brightness.Value);settings.Gamma=Math.Round(Gamma.Value,2);
		ReadAudioSettings();
		WindowSize.IsEnabled=!settings.Fullscreen;
		// No "Saved" message is shown for audio-driven saves or while on the Graphics page.
		try{settings.Save();if(sender!=audioSender&&currentPage!="Graphics")Status.Text="Saved · Changes apply on the next launch";}
		catch(Exception ex)when(ex is IOException or UnauthorizedAccessException){Status.Text="Settings could not be saved: "+ex.Message;}
		SessionSummary.Text="GPU rendering / "+controller.SelectedDevice.Name;
		PublishLiveSettings();InvalidateGraphicsPreview();
	}
	/// <summary>
	/// `slowUiTick` cycles 0 to 29. Because it resets at the end of a cycle, the next tick sees 0
	/// and runs the once-per-cycle input and performance refreshes. `previousRunning` lets
	/// running/stopped transitions act once per change.
	/// </summary>
	private void Tick(object? sender,EventArgs e)
	{
		RefreshArtworkActivity();controller.Publish();
		if(currentPage=="Controller"||captureTarget.Length!=0||slowUiTick==0)UpdateInputUi();
		bool running=game.Running;
		if(currentPage=="Graphics")RefreshGraphicsPreviewActivity();
		if(running!=previousRunning)RefreshBackgroundVideos();
		StopButton.IsEnabled=running;CheatControls.IsEnabled=!running&&!launching;
		// Mod and cheat state refresh only when the shown enabled state or note visibility
		// disagrees with running or launching.
		if(currentPage=="Mods"&&ModControls.IsEnabled==(running||launching))UpdateModState();
		if(currentPage=="Cheats"&&CheatSessionNote.IsEffectivelyVisible!=(running||launching))UpdateCheatState();
		if(++slowUiTick>=30){slowUiTick=0;RefreshGameUi();if(PageLogs.Visibility==Visibility.Visible)RefreshLog();}
		BackupButton.IsEnabled=!updating&&!running&&!launching&&!backingUp;
		RefreshCardAvailability();
		// On game exit the exit status is fetched without awaiting, and the launch button and
		// controller session are reset.
		if(previousRunning&&!running){_=ShowGameExitStatus(game.Process,Status.Text);LaunchButton.Content=PlayButtonLabel;LaunchButton.IsEnabled=true;controller.SessionEnabled=false;UpdateSaves();}
		previousRunning=running;
		// The graphics status takes precedence over the network status. When graphics preparation
		// ends with no network status, "Game running" replaces it once.
		if(running&&game.GraphicsStatus is string graphics){graphicsPreparing=true;Status.Text=graphics;}
		else{if(graphicsPreparing&&running&&game.NetworkStatus==null)Status.Text="Game running";graphicsPreparing=false;}
		if(running&&!graphicsPreparing&&game.NetworkStatus is string network)Status.Text=network;
		if(slowUiTick==0)RefreshPerformanceNotification();
	}
	/// <summary>
	/// Overwrites the status only if the same process is still current, no launch has started, and
	/// the status text has not changed meanwhile.
	/// </summary>
	private async Task ShowGameExitStatus(Process process,string previousStatus)
	{
		string exitStatus=await game.ExitStatusAsync(process.ExitCode);
		if(game.Process==process&&!launching&&Status.Text==previousStatus)Status.Text=exitStatus;
	}
}
