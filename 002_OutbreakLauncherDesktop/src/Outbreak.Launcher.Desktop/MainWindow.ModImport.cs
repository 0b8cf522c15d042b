/*
 * Manages the launcher's mod and asset pack list, plus page switching. Toggling a pack or mod
 * saves the settings right away, and most handlers do nothing while the game runs or a launch is
 * in progress. Each mod gets an options expander with a seed mode and a custom seed box. Typed
 * seed text is kept in modSeedDrafts and the open/closed state in expandedModOptions, both under
 * ModKey(id), so rebuilt rows keep them; ModConfigurationProblem reads the drafts to block a
 * launch. Page changes run PreparePageChange and then AnimatePageChange, and a version counter
 * lets stale animation callbacks be ignored.
 */
namespace Outbreak.Launcher.Desktop;

public partial class MainWindow: Window
{
	void AssetPakToggled(object sender, RoutedEventArgs e)
	{
		// Ignores events before the window is initialized, while the game runs or launches, and
		// from any sender that is not a checkbox carrying a string id.
		if (!initialized || game.Running || launching ||
			sender is not CheckBox { Tag: string id })
			return;
		// Removing every match before re-adding keeps at most one entry per id, even if the event
		// fires twice.
		settings.EnabledAssetPaks.RemoveAll(value => value == id);
		if (sender is CheckBox { IsChecked: true })
			settings.EnabledAssetPaks.Add(id);
		try
		{
			settings.Save();
			Status.Text = "Asset packs saved. Changes apply on next solo launch.";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Status.Text = ex.Message;
		}

		// Runs even when saving fails, so the list is rebuilt from the in-memory settings in
		// either case.
		RefreshMods();
	}

	void ModToggled(object sender, RoutedEventArgs e)
	{
		// updatingModState is raised while UpdateModState sets IsChecked on each toggle, so those
		// programmatic changes are not written back into ActiveMods here.
		if (!initialized || updatingModState || game.Running || launching ||
			sender is not CheckBox { Tag: string id } checkBox)
			return;
		settings.ActiveMods.RemoveAll(value => value == id);
		if (checkBox.IsChecked == true)
			settings.ActiveMods.Add(id);
		try
		{
			settings.Save();
			// These refreshes run only after a successful save; on failure ActiveMods is still
			// changed in memory and only the error is shown.
			UpdateModState();
			RefreshGameUi();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Status.Text = ex.Message;
		}
	}

	Avalonia.Controls.Expander CreateModOptions(ModRow row, ModManifest manifest)
	{
		var id = manifest.Id;
		var key = ModKey(id);
		// The default seed comes from the item randomizer, else the weapon shuffle, else the enemy
		// randomizer section of the manifest, and applies when settings hold no configuration for
		// this id.
		var fallback = manifest.ItemRandomizer?.Seed ?? manifest.WeaponShuffle?.Seed ?? manifest.EnemyRandomizer.Seed;
		var configuration = settings.ConfigurationFor(id, fallback);
		var summaryGrid = new Avalonia.Controls.Grid();
		summaryGrid.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition());
		summaryGrid.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition { Width = Avalonia.Controls.GridLength.Auto });
		summaryGrid.Children.Add(new Rc1TextBlock { Text = "Options", FontSize = 14 });
		row.Summary = new Rc1TextBlock
		{
			FontSize = 14, Foreground = VisualPalette.Brush(Palette.TextMuted),
			Margin = new Avalonia.Thickness(12, 0, 12, 0)
		};
		Avalonia.Controls.Grid.SetColumn(row.Summary, 1);
		summaryGrid.Children.Add(row.Summary);

		var body = new Avalonia.Controls.StackPanel();
		var seedGrid = new Avalonia.Controls.Grid { Margin = new Avalonia.Thickness(0, 0, 0, 10) };
		seedGrid.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition { Width = new Avalonia.Controls.GridLength(140) });
		seedGrid.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition());
		seedGrid.Children.Add(new Rc1TextBlock { Text = "Seed", FontSize = 16, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
		// Index 1 means a custom seed; the SelectionChanged handler and the initial SelectedIndex
		// both depend on this order.
		row.SeedMode = new Avalonia.Controls.ComboBox
		{
			ItemsSource = new[] { "New seed each launch", "Custom seed" },
			SelectedIndex = configuration.UseCustomSeed ? 1 : 0,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
			MinWidth = 250
		};
		Avalonia.Automation.AutomationProperties.SetName(row.SeedMode, manifest.Name + " seed mode");
		Avalonia.Controls.Grid.SetColumn(row.SeedMode, 1);
		seedGrid.Children.Add(row.SeedMode);
		body.Children.Add(seedGrid);

		row.CustomSeedRow = new Avalonia.Controls.Grid { Margin = new Avalonia.Thickness(0, 0, 0, 8) };
		row.CustomSeedRow.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition { Width = new Avalonia.Controls.GridLength(140) });
		row.CustomSeedRow.ColumnDefinitions.Add(new Avalonia.Controls.ColumnDefinition());
		row.CustomSeedRow.Children.Add(new Rc1TextBlock
		{
			Text = "Seed value", FontSize = 16, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
		});
		// A stored draft wins over the saved seed, so invalid text typed before a rebuild survives
		// it. MaxLength 10 matches the digit count of 4294967295.
		row.SeedInput = new TextBox
		{
			Text = modSeedDrafts.TryGetValue(key, out var draft) ? draft : configuration.Seed.ToString(CultureInfo.InvariantCulture),
			Width = 250,
			MaxLength = 10,
			HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left
		};
		Avalonia.Automation.AutomationProperties.SetName(row.SeedInput, manifest.Name + " custom seed");
		Avalonia.Automation.AutomationProperties.SetHelpText(row.SeedInput,
			"A whole number from 0 to 4294967295. The same seed is used for this mod's item, weapon and enemy randomizers.");
		Avalonia.Controls.Grid.SetColumn(row.SeedInput, 1);
		row.CustomSeedRow.Children.Add(row.SeedInput);
		body.Children.Add(row.CustomSeedRow);
		row.SeedError = new Rc1TextBlock
		{
			FontSize = 14, Foreground = VisualPalette.Brush(Palette.Accent),
			TextWrapping = TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 6)
		};
		body.Children.Add(row.SeedError);
		body.Children.Add(new Rc1TextBlock
		{
			Text = "Use the same seed and mod settings to repeat a run. Joining players use the host's seed.",
			Style = (Style)FindResource("Hint"),
			FontSize = 14,
			TextWrapping = TextWrapping.Wrap
		});

		var options = new Avalonia.Controls.Expander
		{
			Header = summaryGrid,
			Content = body,
			Style = (Style)FindResource("ModOptionsDropdown"),
			Margin = new Avalonia.Thickness(46, 0, 0, 5),
			IsExpanded = expandedModOptions.Contains(key)
		};
		Avalonia.Automation.AutomationProperties.SetName(options, manifest.Name + " options");
		row.Options = options;
		// Open state is remembered by key, so a rebuilt row opens the same way.
		options.Expanded += delegate { expandedModOptions.Add(key); };
		options.Collapsed += delegate { expandedModOptions.Remove(key); };
		row.SeedMode.SelectionChanged += delegate
		{
			if (game.Running || launching)
				return;
			// Re-reads the configuration instead of the one captured at build time, because
			// TextChanged may have saved a newer seed since then; only UseCustomSeed changes here.
			var latest = settings.ConfigurationFor(id, fallback);
			settings.SetConfiguration(id, new ModConfiguration
			{
				UseCustomSeed = row.SeedMode.SelectedIndex == 1,
				Seed = latest.Seed
			});
			SaveModPreferences();
			UpdateModSeedControls(row, fallback);
		};
		row.SeedInput.TextChanged += delegate
		{
			if (game.Running || launching)
				return;
			// Every keystroke is kept as a draft, but only parsable text replaces the saved seed.
			// Typing "12" and then "12a" saves 12, keeps the draft "12a", shows the error, and
			// leaves 12 as the preserved seed.
			modSeedDrafts[key] = row.SeedInput.Text ?? "";
			if (ModConfiguration.TrySeed(row.SeedInput.Text, out var seed))
			{
				var latest = settings.ConfigurationFor(id, fallback);
				settings.SetConfiguration(id, new ModConfiguration
				{
					UseCustomSeed = latest.UseCustomSeed,
					Seed = seed
				});
				SaveModPreferences();
			}
			UpdateModSeedControls(row, fallback);
		};
		row.SeedInput.KeyDown += (_, e) =>
		{
			// Enter is always marked handled, but focus moves to the expander only when the text
			// parses, so invalid input keeps the focus.
			if (e.Key != Key.Return)
				return;
			e.Handled = true;
			if (ModConfiguration.TrySeed(row.SeedInput.Text, out var _))
				options.Focus();
		};
		// Syncs visibility, error and summary with the loaded configuration before any event
		// fires.
		UpdateModSeedControls(row, fallback);
		return options;
	}

	/// <summary>
	/// The summary shows the saved seed, not the typed text. Custom mode with a saved 42 and valid
	/// text shows "Custom seed / 42"; custom mode with "abc" shows "Invalid seed" plus the error;
	/// new-seed mode hides the seed row and the error whatever the text.
	/// </summary>
	void UpdateModSeedControls(ModRow row, uint fallback)
	{
		var configuration = settings.ConfigurationFor(row.Mod.Manifest.Id, fallback);
		var valid = ModConfiguration.TrySeed(row.SeedInput.Text, out _);
		row.CustomSeedRow.IsVisible = configuration.UseCustomSeed;
		row.SeedInput.IsEnabled = configuration.UseCustomSeed;
		row.SeedError.Text = "Enter a whole number from 0 to 4294967295. The last saved seed is preserved.";
		row.SeedError.IsVisible = configuration.UseCustomSeed && !valid;
		row.Summary.Text = !configuration.UseCustomSeed ? "New seed each launch" :
			(!valid ? "Invalid seed" : "Custom seed / " + configuration.Seed);
	}

	void UpdateModLayout()
	{
		// ActualHeight is 0 before the first layout, so the requested Height is used instead;
		// below 760 rows get a 54 minimum height and 5 vertical padding.
		var compact = (ActualHeight > 0 ? ActualHeight : Height) < 760;
		foreach (var row in modRows)
		{
			row.Toggle.MinHeight = compact ? 54 : 64;
			row.Toggle.Padding = new Avalonia.Thickness(12, compact ? 5 : 9, 12, compact ? 5 : 9);
		}
	}

	void UpdateModState()
	{
		var busy = game.Running || launching;
		ModControls.IsEnabled = !busy && !deletingMod;
		// Any edition id other than "file1" is shown as FILE #2.
		ModGame.Text = settings.Game.Id == "file1" ? "FILE #1" : "FILE #2";
		var coop = settings.ResolvedCoopMode == "join";
		ModSessionNote.IsVisible = busy || coop;
		ModSessionNote.Text = busy ? "Stop the game to change mods. Your settings are preserved." :
			"Joining uses the host's mods and seed. Your local settings are kept for solo play or hosting.";
		// Distinct makes duplicate ids in ActiveMods count once.
		ModSelectionState.Text = $"{settings.ActiveMods.Distinct(StringComparer.Ordinal).Count()} enabled";
		updatingModState = true;
		foreach (var row in modRows)
		{
			row.Toggle.IsChecked = row.Mod.Manifest != null && settings.ActiveMods.Contains(row.Mod.Manifest.Id);
			// A row without a manifest is unchecked and disabled. A missing or failed mod stays
			// enabled only while ticked, so it can still be unticked but not newly enabled.
			row.Toggle.IsEnabled = row.Mod.Manifest != null &&
				(!row.Missing && row.Mod.Error.Length == 0 || row.Toggle.IsChecked == true);
		}
		updatingModState = false;
	}

	/// <summary>
	/// Shared by the seed handlers; the game UI is refreshed only when the save succeeds.
	/// </summary>
	void SaveModPreferences()
	{
		try
		{
			settings.Save();
			RefreshGameUi();
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Status.Text = "Mod settings could not be saved: " + ex.Message;
		}
	}

	/// <summary>
	/// Builds the confirmation panel once per row and caches it in DeleteConfirmation; later calls
	/// just show it again. Cancel hides the panel instead of removing it, and rows from another
	/// edition than the current game are ignored.
	/// </summary>
	void AskDeleteMod(ModRow row, StackPanel body, string title)
	{
		if (game.Running || launching || deletingMod || row.Edition != settings.Game.Id)
			return;
		if (row.DeleteConfirmation != null)
		{
			row.DeleteConfirmation.IsVisible = true;
			row.CancelDelete.Focus();
			return;
		}

		var panel = new StackPanel { Margin = new Avalonia.Thickness(46, 10, 12, 14) };
		panel.Children.Add(new Rc1TextBlock
		{
			Text = row.Missing ? "Remove the missing entry “" + title + "”?" :
				$"Move “{title}” to the {PlatformText.RecycleBin}?",
			FontSize = 15, TextWrapping = TextWrapping.Wrap
		});
		var actions = new WrapPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
		row.ConfirmDelete = new Button { Content = row.Missing ? "Remove entry" : "Delete mod", FontSize = 14, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
		row.ConfirmDelete.Background = VisualPalette.Brush(Palette.AccentDeep);
		row.ConfirmDelete.BorderBrush = VisualPalette.Brush(Palette.Accent);
		row.CancelDelete = new Button { Content = "Cancel", FontSize = 14 };
		Avalonia.Automation.AutomationProperties.SetName(row.ConfirmDelete, "Confirm deletion of " + title);
		row.CancelDelete.Click += delegate
		{
			panel.IsVisible = false;
			row.Delete.Focus();
		};
		row.ConfirmDelete.Click += delegate { DeleteMod(row); };
		actions.Children.Add(row.ConfirmDelete);
		actions.Children.Add(row.CancelDelete);
		panel.Children.Add(actions);
		row.DeleteConfirmation = panel;
		body.Children.Add(panel);
		row.CancelDelete.Focus();
	}

	void DeleteMod(ModRow row)
	{
		// Guards are checked again because the confirm button can be clicked after the state
		// changed or the row was dropped from modRows.
		if (game.Running || launching || deletingMod || row.Edition != settings.Game.Id || !modRows.Contains(row))
			return;
		// deletingMod plus UpdateModState disables ModControls during the delete; finally clears
		// the flag and re-enables them even if deletion throws.
		deletingMod = true;
		UpdateModState();
		try
		{
			Mods.Delete(settings, row.Mod, row.Missing);
			// Draft text and open state are dropped only when no mod still loaded for this edition
			// shares the manifest id, so a remaining copy keeps them.
			if (row.Mod.Manifest is { } manifest &&
				!Mods.Load(null, settings.Game.Id).Any(m => m.Manifest?.Id == manifest.Id))
			{
				modSeedDrafts.Remove(ModKey(manifest.Id));
				expandedModOptions.Remove(ModKey(manifest.Id));
			}
			RefreshMods();
			RefreshGameUi();
			Status.Text = row.Missing ? "Missing mod entry removed." :
				"Mod moved to the " + PlatformText.RecycleBin + ".";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
		{
			Status.Text = "Could not delete mod: " + ex.Message;
		}
		finally
		{
			deletingMod = false;
			UpdateModState();
		}
	}

	string ModConfigurationProblem()
	{
		// Returns a message to show, or null when launching may proceed; joining uses the host's
		// seed, so local seeds are not checked.
		if (settings.ResolvedCoopMode == "join")
			return null;
		foreach (var id in settings.ActiveMods)
		{
			var configuration = settings.ConfigurationFor(id, 0);
			if (configuration.UseCustomSeed)
			{
				// Only a draft that fails to parse blocks a launch; a mod with no draft keeps its
				// last valid saved seed.
				if (modSeedDrafts.TryGetValue(ModKey(id), out var draft) &&
					!ModConfiguration.TrySeed(draft, out _))
					return "Correct the custom seed in Mods before launching. Use a whole number from 0 to 4294967295.";
			}
		}
		return null;
	}

	async void ImportMod(object sender, RoutedEventArgs e)
	{
		// Refuses to start while another import is pending; the token is read after
		// BeginDiscImport, and SetLaunching(true) keeps the mod handlers from changing settings
		// during the import.
		if (game.Running || launching || updating || updateRestarting || backingUp ||
			importCancellation != null)
			return;
		var dialog = new OpenFileDialog
		{
			Filter = "Outbreak mods (*.pak;*.json)|*.pak;*.json|Asset packs (*.pak)|*.pak|JSON mods (*.json)|*.json"
		};
		if (await dialog.ShowDialog(this) != true)
			return;
		var source = dialog.FileName;
		SetLaunching(true);
		try
		{
			var progress = BeginDiscImport();
			RefreshGameUi();
			progress.Report(new ImportProgress(0, 0, "Reading edited assets and translations",
				"Importing mod"));
			var cancel = importCancellation.Token;
			await Task.Run(() =>
			{
				// A .pak file goes to the asset pack store and honours cancellation; anything else
				// is imported as a JSON mod for the current edition.
				if (Path.GetExtension(source).Equals(".pak", StringComparison.OrdinalIgnoreCase))
					AssetPaks.Import(source, null, cancel);
				else
					Mods.Import(source, null, settings.Game.Id);
			}, cancel);
			Status.Text = "Mod imported. Tick it to enable.";
		}
		catch (OperationCanceledException)
		{
			Status.Text = "Mod import canceled. Previous mods are kept.";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Status.Text = ex.Message;
		}
		finally
		{
			SetLaunching(false);
			EndDiscImport();
			RefreshGameUi();
		}
		// Reached after success, cancellation or an IO error; any other exception leaves this
		// method before the list is refreshed.
		RefreshMods();
	}

	void OpenModFolder(object sender, RoutedEventArgs e)
	{
		try
		{
			// Both folders are created first, then the parent of the asset pack folder is opened
			// through the shell.
			Directory.CreateDirectory(Mods.FolderFor(settings.Game.Id));
			Directory.CreateDirectory(AssetPaks.Folder);
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(AssetPaks.Folder))
			{
				UseShellExecute = true
			});
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception)
		{
			Status.Text = ex.Message;
		}
	}

	void UpdateNavigationAvailability(bool installed)
	{
		// Detects the installed-to-missing transition so that only then is a user on a game page
		// sent back to Play.
		var becameUnavailable = gameNavigationAvailable && !installed;
		gameNavigationAvailable = installed;
		foreach (var name in GamePages)
		{
			// Each game page needs a button named "Nav" plus the page name, or the cast or lookup
			// fails.
			var button = (Button)FindName("Nav" + name);
			button.IsEnabled = installed;
			Avalonia.Automation.AutomationProperties.SetHelpText(button,
				installed ? "" : "Install a game in Game files to use this section.");
		}
		if (becameUnavailable && Array.Exists(GamePages, page => page == currentPage))
		{
			ShowPage("Play");
			NavPlay.Focus();
		}
	}

	bool PreparePageChange(string name)
	{
		// Returns false for the current page. Animation needs a loaded window, a previous page,
		// system animations, no static capture and a laid-out content area.
		if (name == currentPage)
			return false;
		animatePage = IsLoaded && currentPage.Length != 0 && SystemParameters.ClientAreaAnimation &&
			!staticCapture && PageContent.ActualWidth > 0 && PageContent.ActualHeight > 0;
		// The version bump makes any pending fade callback from an earlier change ignore itself.
		pageTransitionVersion++;
		Motion.StopAnimation(PageContent, OpacityProperty);
		OutgoingPage.Source = null;
		Motion.StopAnimation(OutgoingPage, OpacityProperty);
		pageTransition = false;
		if (currentPage == "Controller")
			CancelCapture(this, new RoutedEventArgs());
		if (currentPage == "Play")
			playScrollOffset = SettingsScroll.VerticalOffset;
		currentPage = name;
		// Starts at .65 so AnimatePageChange can fade up to 1; without animation the page appears
		// at full opacity.
		PageContent.Opacity = animatePage ? .65 : 1;
		return true;
	}

	void AnimatePageChange()
	{
		if (!animatePage)
			return;
		pageTransition = true;
		var version = pageTransitionVersion;
		Motion.Animate(PageContent, OpacityProperty, .65, 1, TimeSpan.FromMilliseconds(300), null, () =>
		{
			// A newer page change has taken over, so its opacity and pageTransition state are left
			// alone.
			if (version != pageTransitionVersion)
				return;
			Motion.StopAnimation(PageContent, OpacityProperty);
			PageContent.Opacity = 1;
			pageTransition = false;
		});
	}

	/// <summary>
	/// Coop UI diagnostics are on when launched with --test-coop-ui or in static capture mode.
	/// </summary>
	bool CoopUiDiagnostics => args.Contains("--test-coop-ui") || staticCapture;
}
