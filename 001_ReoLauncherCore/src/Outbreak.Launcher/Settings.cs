using System.Text.Json;
using System.Text.Json.Serialization;

namespace Outbreak.Launcher;

/// <summary>
/// Persisted as settings.json under Home. Per-game values are kept as pairs, and any Game.Id other
/// than "file2" selects the game 1 member. Load normalises the values and Save replaces the file in
/// one step.
/// </summary>
public sealed class Settings
{
    // Game 1
    public bool CheatsEnabled { get; set; }
    // Game 1: whether the original asset PAKs are kept.
    public bool ExportOriginalAssetPaksFile1 { get; set; }
    // Game 2
    public bool ExportOriginalAssetPaksFile2 { get; set; }

    /// <summary>
    /// With no argument the selected game decides. Any id other than "file2", including an unknown
    /// one, reads the game 1 flag.
    /// </summary>
    public bool WantsOriginalAssetPaks(string? game = null) => (game ?? Game.Id) == "file2" ? ExportOriginalAssetPaksFile2 : ExportOriginalAssetPaksFile1;

    public void SetOriginalAssetExport(bool enabled)
    {
        if (Game.Id == "file2")
            ExportOriginalAssetPaksFile2 = enabled;
        else
            ExportOriginalAssetPaksFile1 = enabled;
    }

    // Game 1
    public bool UseGamePakFile1 { get; set; }
    // Game 2
    public bool UseGamePakFile2 { get; set; }
    // Game 1
    public string GamePakFile1 { get; set; } = "";
    // Game 2
    public string GamePakFile2 { get; set; } = "";

    public bool UsesGamePak(string? game = null) => (game ?? Game.Id) == "file2" ? UseGamePakFile2 : UseGamePakFile1;

    // The file the launcher is pointed at - the iso or the pak, depending on the setting.
    public string GetGameSource(string? game = null)
    {
        if (!UsesGamePak(game))
            return GetIso(game);
        // With the pak switch on, the stored pak path is returned even when empty. FilesPresent
        // then reports the source as missing.
        return (game ?? Game.Id) == "file2" ? GamePakFile2 : GamePakFile1;
    }

    public void SetGamePak(bool enabled)
    {
        if (Game.Id == "file2")
            UseGamePakFile2 = enabled;
        else
            UseGamePakFile1 = enabled;
    }

    // The pak is remembered inside the original asset export.
    public void RememberGamePak(OriginalAssetExport export)
    {
        // Example: Root "exports/a" gives "exports/a/original-assets.pak". Whether that file
        // exists is not checked here.
        var pak = Path.Combine(export.Root, "original-assets.pak");
        if (Game.Id == "file2")
            GamePakFile2 = pak;
        else
            GamePakFile1 = pak;
    }

    /// <summary>
    /// Writes whichever path GetGameSource reads at this moment. When both change, SetGamePak must
    /// run first.
    /// </summary>
    public void SetGameSource(string path)
    {
        if (!UsesGamePak())
            SetFile("iso", path);
        else if (Game.Id == "file2")
            GamePakFile2 = path;
        else
            GamePakFile1 = path;
    }

    // Which source taking the game means: a pak is taken whole, an iso is extracted.
    public Task<ImportedDisc> PrepareGame(IProgress<ImportProgress> progress, CancellationToken cancel) =>
        UsesGamePak()
            ? GamePaks.Ensure(GetGameSource(), Game.Id, progress, cancel, folder: ImportFolder())
            : DiscImport.Ensure(GetIso(), Game, DiscImport.ExpectedElf(Game.Id), progress, cancel);

    // Options for the launcher's maintained mods, kept per game.
    [JsonIgnore]
    internal IReadOnlyDictionary<string, ModConfiguration> ActiveModConfigurations =>
        ModConfigurations != null && ModConfigurations.TryGetValue(Game.Id, out var values) && values != null
            ? values
            : new Dictionary<string, ModConfiguration>();

    /// <summary>
    /// A missing or null entry gives a new configuration holding only the fallback seed. Nothing is
    /// stored until SetConfiguration is called.
    /// </summary>
    internal ModConfiguration ConfigurationFor(string id, uint fallback = 0) =>
        ActiveModConfigurations.TryGetValue(id, out var values) && values != null ? values : new ModConfiguration { Seed = fallback };

    internal void SetConfiguration(string id, ModConfiguration options)
    {
        // Deserialised JSON can leave the outer map null, or one game's map null. Both are created
        // here before the write.
        ModConfigurations ??= new();
        if (!ModConfigurations.TryGetValue(Game.Id, out var values) || values == null)
            ModConfigurations[Game.Id] = values = new();
        values[id] = options;
    }

    // The shared memory card folder, plus the per-game entries older settings files stored.
    public string MemoryCardFile1 { get; set; } = "";
    public string MemoryCardFile2 { get; set; } = "";
    public string MemoryCard { get; set; } = "";
    public List<MemoryCardOption> MemoryCards { get; set; } = [];

    public static string DefaultCardFolder(string root) =>
        Path.Combine(Home, "memory-cards", "default", "data");

    public string CardFolder(string root)
    {
        // Precedence is the shared card, then the game 1 entry, then game 2, then the default.
        // Relative stored paths are made full against the process's current directory.
        var path = MemoryCard.Length > 0 ? MemoryCard
            : MemoryCardFile1.Length > 0 ? MemoryCardFile1
            : MemoryCardFile2.Length > 0 ? MemoryCardFile2
            : DefaultCardFolder(root);
        return Path.GetFullPath(path);
    }

    // One card for both games. The settings still store a pair for files that predate this,
    // but both are only ever read through CardFolder.
    public void SelectCard(string folder) => MemoryCardFile1 = MemoryCardFile2 = MemoryCard = folder;

    // Launcher-known cards, titled by the place rather than by the game that found them.

    public MemoryCardOption[] CardOptions(string root) =>
        new[]{new MemoryCardOption("Default memory card", DefaultCardFolder(root))}
            .Concat(MemoryCards ?? [])
            .DistinctBy(c => Path.GetFullPath(c.Folder), StringComparer.OrdinalIgnoreCase)
            .ToArray();

    // Normalises settings that predate the shared card: a previously configured card or a legacy
    // save folder that has files is kept as a launcher-known option, and existing saves are
    // never moved.
    internal void UpgradeMemoryCards(string root)
    {
        // A folder that exists but cannot be enumerated counts as having files, so a save folder
        // is not dropped because listing it failed.
        bool HasFiles(string folder)
        {
            try { return Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Any(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Directory.Exists(folder); }
        }
        void Keep(string folder, string name)
        {
            // An empty folder means "not set". The default folder is never added, since
            // CardOptions always lists it first under its own title.
            if (folder.Length == 0 || Path.GetFullPath(folder).Equals(Path.GetFullPath(DefaultCardFolder(root)), StringComparison.OrdinalIgnoreCase))
                return;
            // Duplicates are compared on full path, ignoring case, and the full path is what gets
            // stored.
            if (!MemoryCards.Any(r => Path.GetFullPath(r.Folder).Equals(Path.GetFullPath(folder), StringComparison.OrdinalIgnoreCase)))
                MemoryCards.Add(new MemoryCardOption(name, Path.GetFullPath(folder)));
        }

        // JSON null can overwrite the property initialisers, and everything below relies on
        // non-null values.
        MemoryCards ??= [];
        MemoryCard ??= "";
        MemoryCardFile1 ??= "";
        MemoryCardFile2 ??= "";
        // Copied before the shared card is chosen, because SelectCard at the end overwrites both
        // per-game entries.
        var firstCard = MemoryCardFile1;
        var secondCard = MemoryCardFile2;
        var legacyFile1Folder = GameSession.LegacySaveFolder(root, "file1");
        var legacyFile2Folder = GameSession.LegacySaveFolder(root, "file2");
        Keep(firstCard, "Previous memory card");
        Keep(secondCard, "Previous memory card 2");
        // An existing shared card wins. Legacy folders are only considered when no shared card was
        // ever stored.
        if (MemoryCard.Length == 0)
        {
            if (HasFiles(legacyFile1Folder)) Keep(legacyFile1Folder, "Outbreak saves");
            if (HasFiles(legacyFile2Folder)) Keep(legacyFile2Folder, "Outbreak File 2 saves");
            var current = Game.Id == "file2" ? secondCard : firstCard;
            var other = Game.Id == "file2" ? firstCard : secondCard;
            var currentFolder = Game.Id == "file2" ? legacyFile2Folder : legacyFile1Folder;
            var otherFolder = Game.Id == "file2" ? legacyFile1Folder : legacyFile2Folder;
            // Preference order: the selected game's configured card, then the other game's, then
            // this game's legacy folder if it has files, then the other's, then the default.
            // Nothing is copied or moved.
            MemoryCard = current.Length > 0 ? current
                : other.Length > 0 ? other
                : HasFiles(currentFolder) ? currentFolder
                : HasFiles(otherFolder) ? otherFolder
                : DefaultCardFolder(root);
        }
        // Aligns both per-game entries with the shared card, so CardFolder's fallbacks cannot
        // disagree with it.
        SelectCard(MemoryCard);
    }

    // The mods the running window applies: this game's list.
    [JsonIgnore]
    public List<string> ActiveMods
    {
        // A null list from the file is replaced with an empty one on read, so callers can add to
        // it directly.
        get => Game.Id == "file2" ? (File2EnabledMods ??= []) : (EnabledMods ??= []);
        set
        {
            if (Game.Id == "file2") File2EnabledMods = value;
            else EnabledMods = value;
        }
    }

    // Game 1: the cheat switches the user has turned on.
    public List<string> EnabledCheats { get; set; } = [];

    // Per game: lists carried over from before the split configured game 1.
    public List<string> EnabledMods { get; set; } = [];
    public List<string> File2EnabledMods { get; set; } = [];
    public Dictionary<string, Dictionary<string, ModConfiguration>> ModConfigurations { get; set; } = new();

    public List<string> BundledModEditions { get; set; } = [];

    public List<string> EnabledAssetPaks { get; set; } = [];

    // Game 1
    public string Exe { get; set; } = "";
    public string Iso { get; set; } = "";
    public string PickerDirectory { get; set; } = "";

    // Launcher window and presentation.
    public static string Home => Storage.Home;
    public int WindowSize { get; set; }
    public double LauncherWidth { get; set; } = 1320;
    public double LauncherHeight { get; set; } = 920;
    public bool LauncherMaximized { get; set; }
    public bool LauncherBackgroundMovies { get; set; } = true;
    public string LauncherFont { get; set; } = "outbreak";

    /// <summary>
    /// An unknown stored value resolves to the default, and the raw string is left as it was.
    /// VSync, aspect and fit follow the same rule.
    /// </summary>
    [JsonIgnore]
    public string ResolvedLauncherFont =>
        LauncherFont is "segoe-ui" or "tahoma" ? LauncherFont : "outbreak";

    public string LauncherLanguage { get; set; } = "en";
    public bool Fullscreen { get; set; }
    public string VSync { get; set; } = "on";

    [JsonIgnore]
    public string ResolvedVSync =>
        VSync is "off" or "adaptive" ? VSync : "on";
    public bool PerformanceOverlay { get; set; }
    public bool SkipIntro { get; set; } = true;
    public string AspectRatio { get; set; } = "4:3";

    [JsonIgnore]
    public string ResolvedAspect =>
        Array.IndexOf(DisplayOptions.Aspects, AspectRatio) >= 0 ? AspectRatio : "4:3";

    // 4:3 is unambiguous: it disables every widescreen path.
    public bool WidescreenCamera { get; set; }

    /// <summary>
    /// A 4:3 aspect forces this off even when the stored flag is true.
    /// </summary>
    [JsonIgnore]
    public bool ResolvedWidescreen => WidescreenCamera && ResolvedAspect != "4:3";

    public string ScreenFit { get; set; } = "fit";

    [JsonIgnore]
    public string ResolvedFit =>
        ScreenFit is "stretch" or "center" or "fill" ? ScreenFit : "fit";

    public bool LinearFilter { get; set; } = true;

    public bool AsyncVif { get; set; } = true;

    public bool GpuMovies { get; set; } = true;
    public bool? GpuMoviesChoice { get; set; }
    public string HostAddress { get; set; } = "";

    public string CoopHost { get; set; } = "";

    public string AccountUsername { get; set; } = "";

    DeveloperOptions developer = new();

    public string JoinHostName { get; set; } = "";

    // Where hosting listens on: the signup endpoint and the game's port.
    public int SignupPort { get; set; } = AutomaticAccount.DefaultSignupPort;
    public int GamePort { get; set; } = 9091;

    // Where a joiner's signup is listened for (0: the fixed default).
    public int JoinSignupPort { get; set; }

    /// <summary>
    /// A stored mode wins. Without one, HostServer means host, a non-blank CoopHost means join, and
    /// otherwise the mode is offline.
    /// </summary>
    [JsonIgnore]
    public string ResolvedCoopMode => CoopMode is "offline" or "host" or "join"
        ? CoopMode
        : HostServer ? "host" : string.IsNullOrWhiteSpace(CoopHost) ? "offline" : "join";

    public string? CoopMode { get; set; }
    public DeveloperOptions Developer
    {
        get => developer;
        // A JSON null is replaced, so Developer is never null.
        set => developer = value ?? new();
    }

    public bool HostServer { get; set; }
    public bool AutoForward { get; set; }

    public bool TextureLinear { get; set; }
    public int InternalResolution { get; set; } = 1;
    [JsonIgnore]
    public int ResolvedInternalResolution =>
        InternalResolution is 2 or 4 ? InternalResolution : 1;
    public int Anisotropy { get; set; } = 1;
    /// <summary>
    /// Only 2, 4, 8 or 16 pass; anything else, including 0, resolves to 1.
    /// </summary>
    public int ResolvedAnisotropy =>
        Anisotropy is 2 or 4 or 8 or 16 ? Anisotropy : 1;
    public bool AntiAliasing { get; set; } = true;
    public string? AntiAliasingMode { get; set; }
    [JsonIgnore]
    public string ResolvedAntiAliasing => AntiAliasing && AntiAliasingMode != "off"
        ? AntiAliasingMode == "smaa" ? "smaa" : "fxaa"
        : "off";
    public int Brightness { get; set; } = 100;
    public double Gamma { get; set; } = 1.0;
    public bool DualSense { get; set; } = true;
    public bool RumbleEnabled { get; set; } = true;
    public int MasterVolume { get; set; } = 100;
    public bool ShowSubtitles { get; set; } = true;

    // Audio output device: empty is the system default.
    public string AudioOutputId { get; set; } = "";
    public string AudioOutputName { get; set; } = "";
    public int MusicVolume { get; set; } = 100;
    public int SfxVolume { get; set; } = 100;
    public int VoiceVolume { get; set; } = 100;
    public int UiVolume { get; set; } = 100;
    public ModernCameraOptions ModernCamera { get => modernCamera; set => modernCamera = value ?? new(); }

    ModernCameraOptions modernCamera = new();

    // Gamepad/controller input: one profile per pad type.
    public int DeadZone { get; set; } = 12;
    // Which connected gamepad to listen to while a game runs.
    public string InputDeviceId { get; set; } = "";
    public PadProfile PlayStation { get; set; } = new();
    public PadProfile Xbox { get; set; } = new();

    // Keyboard bindings.
    public Dictionary<string, int> Keyboard { get; set; } = InputMapping.KeyboardDefaults();

    // The import folder per game.
    public string ImportedFile1 { get; set; } = "";
    public string ImportedFile2 { get; set; } = "";
    public static Settings Load(string root)
    {
        Settings current;
        // A missing or malformed file yields defaults, while other exceptions propagate. A literal
        // "null" file also yields defaults.
        try { current = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(Home, "settings.json"))) ?? new Settings(); }
        catch (Exception e) when (e is IOException or JsonException) { current = new Settings(); }
        // A packaged install keeps its local runtimes in app data, not next to the launcher.
        // Replace any inherited setting rather than mixing one executable with another's files.
        if (AppLayout.Packaged(root) || current.Exe.Length == 0)
            current.Exe = AppLayout.Native(root, "file1");
        // The packaged rule applies here as well, so a packaged install always replaces the stored
        // second executable.
        if (AppLayout.Packaged(root) || current.SecondExe.Length == 0)
            current.SecondExe = AppLayout.Native(root, "file2");
        // Only unpackaged installs get a default iso path next to root; a packaged install keeps
        // the stored value, even when empty.
        if (current.Iso.Length == 0 && !AppLayout.Packaged(root))
            current.Iso = Path.Combine(root, "iso", "Resident Evil - Outbreak (v2.00).iso");
        // WindowSize indexes DisplayOptions.Sizes. Example: 5 sizes allow 0 to 4, and a stored 9
        // becomes 4.
        current.WindowSize = Math.Clamp(current.WindowSize, 0, DisplayOptions.Sizes.Length - 1);
        current.Brightness = Math.Clamp(current.Brightness, 50, 150);
        current.MasterVolume = Math.Clamp(current.MasterVolume, 0, 100);
        current.MusicVolume = Math.Clamp(current.MusicVolume, 0, 100);
        current.SfxVolume = Math.Clamp(current.SfxVolume, 0, 100);
        current.VoiceVolume = Math.Clamp(current.VoiceVolume, 0, 100);
        current.UiVolume = Math.Clamp(current.UiVolume, 0, 100);
        // NaN would pass through Math.Clamp unchanged, so any non-finite value is reset to 1.0.
        current.Gamma = double.IsFinite(current.Gamma) ? Math.Clamp(current.Gamma, 0.5, 2.0) : 1.0;
        current.DeadZone = Math.Clamp(current.DeadZone, 0, 30);
        // Without DualSense and with no chosen device, input falls back to the keyboard.
        current.ModernCamera = current.ModernCamera.Clamped(); if (!current.DualSense && current.InputDeviceId.Length == 0) current.InputDeviceId = "keyboard";
        current.EnabledCheats ??= [];
        current.EnabledMods ??= [];
        current.EnabledAssetPaks ??= [];
        current.CoopHost ??= "";
        current.AccountUsername ??= "";
        current.JoinHostName ??= "";
        // An invalid pair is reset as a whole, never just one of the two ports.
        if (HostNetworking.PortError(current.SignupPort, current.GamePort) != null)
        {
            current.SignupPort = AutomaticAccount.DefaultSignupPort;
            current.GamePort = 9091;
        }
        // 0 means the fixed default; values outside the port range fall back to it.
        if (current.JoinSignupPort is < 0 or > 65535) current.JoinSignupPort = 0;
        current.HostAddress ??= "";
        current.PlayStation ??= new();
        current.Xbox ??= new();
        current.Keyboard ??= InputMapping.KeyboardDefaults();
        current.PlayStation.DeadZone = Math.Clamp(current.PlayStation.DeadZone, 0, 30);
        current.Xbox.DeadZone = Math.Clamp(current.Xbox.DeadZone, 0, 30);
        current.PlayStation.Buttons ??= InputMapping.PadDefaults();
        current.Xbox.Buttons ??= InputMapping.PadDefaults();
        // Runs after SelectedGame is loaded, so the current game's legacy card is preferred.
        current.UpgradeMemoryCards(root);
        return current;
    }

    // Atomic replace: this file records the user's chosen memory card
    // and whether the original PAKs are kept, so a crash mid-write must leave the previous
    // settings whole rather than a truncated file.
    public void Save()
    {
        // WriteAllText does not create directories, so Home must exist first.
        Directory.CreateDirectory(Home);
        var path = Path.Combine(Home, "settings.json");
        // The sibling .tmp is overwritten on each save, and the Move with overwrite then swaps it
        // in.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }

    // Which game the launcher acts on.
    [JsonIgnore]
    public GameDefinition Game => GameDefinition.Find(SelectedGame);

    // Per-game path access, defaulting to the selected game.
    public string GetExe(string? gameId = null) => (gameId ?? Game.Id) == "file2" ? SecondExe : Exe;
    public string GetIso(string? gameId = null) => (gameId ?? Game.Id) == "file2" ? SecondIso : Iso;

    // The common import folder's folder for this game (empty if nothing is imported).
    public string ImportFolder(string? game = null) =>
        (game ?? Game.Id) == "file2" ? ImportedFile2 : ImportedFile1;

    public void SetImport(string folder)
    {
        if (Game.Id == "file2") ImportedFile2 = folder;
        else ImportedFile1 = folder;
    }

    public string SelectedGame { get; set; } = "file1";

    // The current game's PS2 elf: the import lives in the common import folder (so the
    // disc is ready for either game without re-importing), otherwise the file the user
    // picked by hand, otherwise the default spot.
    public string Elf { get; set; } = "";
    // Game 2
    public string SecondExe { get; set; } = "";
    public string SecondIso { get; set; } = "";
    public string SecondElf { get; set; } = "";

    public string GetElf(string root, string? gameId = null)
    {
        var game = GameDefinition.Find(gameId ?? Game.Id);
        // A ready import takes precedence over a hand-picked elf. With neither, the default data
        // folder under root is used.
        if (DiscImport.Ready(this, game.Id))
            return Path.Combine(ImportFolder(game.Id), "data", game.ElfName);

        var manual = game.Id == "file2" ? SecondElf : Elf;
        if (manual.Length == 0) return Path.Combine(root, game.DataFolder, game.ElfName);
        return manual;
    }

    /// <summary>
    /// Any kind other than "exe" or "iso" writes the elf path.
    /// </summary>
    public void SetFile(string kind, string value)
    {
        var file2 = Game.Id == "file2";
        if (kind == "exe")
        {
            if (file2) SecondExe = value;
            else Exe = value;
        }
        else if (kind == "iso")
        {
            if (file2) SecondIso = value;
            else Iso = value;
        }
        else
        {
            if (file2) SecondElf = value;
            else Elf = value;
        }
    }

    // Whether the game's executable and its source are both present.
    public bool FilesPresent(string root, string? gameId = null) =>
        (AppLayout.Packaged(root) ? LocalGameBuild.Available(root, gameId ?? Game.Id) : File.Exists(GetExe(gameId))) &&
            File.Exists(GetGameSource(gameId));
}
