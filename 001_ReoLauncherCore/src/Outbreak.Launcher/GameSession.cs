/*
 * Starts and tracks one game process. Launch checks the settings and the game build, prepares the
 * imported disc data and, on Windows, a cached game image, then builds the child's command line
 * and REO_ environment. After that it takes the memory card lease, starts the process, writes
 * launch.json and leaves background tasks running. Those tasks copy stdout and stderr to log
 * files, record the exit, watch a joined randomizer session and size the window. Build features
 * are detected by HasMarker, which searches the executable image for ASCII marker strings. The
 * background tasks share graphicsStatus, graphicsReady, randomizerStopReason and
 * graphicsExitDiagnostic with the exit path, so a new Launch resets them and refuses to run while
 * Running is true.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text;
using System.Threading;

namespace Outbreak.Launcher;

public sealed class GameSession
{
    /// <summary>
    /// Written from the stderr pump thread (ObserveGraphicsLine) and from RecordExit, and read by
    /// other threads through GraphicsStatus, hence volatile.
    /// </summary>
    volatile string? graphicsStatus;
    /// <summary>
    /// Set only when the SlowdownSession constructor throws. PerformanceStatus falls back to it
    /// only while Performance is null.
    /// </summary>
    SlowdownStatus? performanceError;

    public Process? Process { get; private set; }
    public string? Logs { get; private set; }
    public ImportedDisc? Imported { get; private set; }
    public OriginalAssetExport? OriginalAssets { get; private set; }
    public string? NetworkStatus { get; private set; }
    public string? GraphicsStatus => graphicsStatus;
    /// <summary>
    /// Reads graphicsReady when called, so a caller must call it after Launch has replaced the
    /// source. The task completes on "[SHADER-WARMUP] ready", is canceled when RecordExit sees the
    /// process exit, and WaitAsync throws TimeoutException once the timeout passes.
    /// </summary>
    internal Task WaitForGraphicsReadyAsync(TimeSpan timeout) =>
        graphicsReady.Task.WaitAsync(timeout);
    public string? MovieStatus { get; private set; }
    public SlowdownSession? Performance { get; private set; }
    /// <summary>
    /// A running or finished recording reports its own Status. Otherwise the construction error
    /// from the last launch is reported, or null when recording was never requested.
    /// </summary>
    public SlowdownStatus? PerformanceStatus => Performance?.Status ?? performanceError;
    internal string? AudioMapName { get; set; }
    internal string? SubtitleMapName { get; set; }
    public string? RandomizerSeedSummary { get; private set; }
    /// <summary>
    /// Assigned only for coop mode "host". It holds the same bytes that were resolved online and
    /// written to randomizer-session.json for this launch.
    /// </summary>
    internal byte[]? HostRandomizerConfiguration { get; private set; }
    /// <summary>
    /// Set by WatchRandomizerSession when the host's session changes. RecordExit copies it into
    /// NetworkStatus, and ExitStatusAsync prefers it over every other exit message.
    /// </summary>
    string? randomizerStopReason;
    /// <summary>
    /// Starts as a completed null task, so ExitStatusAsync falls back to the exit-code message when
    /// no stderr pump was ever started.
    /// </summary>
    Task<string?> graphicsExitDiagnostic = Task.FromResult<string?>(null);
    /// <summary>
    /// RunContinuationsAsynchronously keeps waiters from running inline on the stderr pump thread
    /// when TrySetResult is called there.
    /// </summary>
    TaskCompletionSource graphicsReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly RandomizerSeeds randomizerSeeds = new();
    /// <summary>
    /// Each capability constant is searched for verbatim, as ASCII bytes, in the game image by
    /// HasMarker.
    /// </summary>
    internal const string PointsCheatCapability = "[CHEATS-POINTS-1] maximum results points";
    internal const string ExamineMessagesCapability = "[MOD-EXAMINE-TIME-1] multiplier";
    internal const string File2AudioCapability =
        "[AUDIO-MIXER-FILE2-1] master,music,sfx,voice,ui";
    internal const string EscapeCheatCapability =
        "[CHEATS-ESCAPE-1] active countdown frozen";
    internal const string OnlineUnlockCapability =
        "[CHEATS-ONLINE-UNLOCK-1] progression";
    internal const string File3CheatCapability =
        "[CHEATS-FILE3-NPCS-1] hidden characters";
    /// <summary>
    /// Process is assigned before Process.Start is attempted. If Start throws, HasExited on the
    /// never-started Process throws InvalidOperationException, which is caught here so Running
    /// reports false.
    /// </summary>
    public bool Running
    {
        get
        {
            try
            {
                return Process is not null && !Process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    public static string SaveFolder(string root, string game = "file1") =>
        Settings.DefaultCardFolder(root);

    internal static string LegacySaveFolder(string root, string game) => Path.Combine(
        Settings.Home, "memory-cards", "default", game, "data");

    /// <summary>
    /// The order of steps matters. Validation and imports come first, then the image is fixed, then
    /// capability checks run against it, then the log folder and environment are built, and only
    /// then is the card lease taken and the process started. Anything that throws before the lease
    /// leaves nothing to release. Resources acquired after the lease are disposed in the catch
    /// blocks below if starting fails. On success, RecordExit becomes the owner of the lease, the
    /// automatic account and the recording.
    /// </summary>
    public async Task Launch(
        string root,
        Settings settings,
        Controller controller,
        string? diagnosticRoute = null,
        IProgress<ImportProgress>? importProgress = null,
        CancellationToken cancel = default,
        uint? diagnosticSeed = null,
        bool diagnosticColdCache = false,
        string? accountHome = null,
        string? workingDirectory = null)
    {
        if (Running) throw new InvalidOperationException(
            "The launcher already has a game session running.");
        // Clears per-session results from any previous launch before anything can throw, so stale
        // asset, performance and error state never appears for the new attempt.
        var graphics = GraphicsOptions.From(settings);
        OriginalAssets = null;
        Performance = null;
        performanceError = null;

        var selectedAssetPaks = AssetPaks.Selected(settings);
        var onlineEnvironment = OnlineOptions.LaunchEnvironment(settings);
        // REO_PIPELINE_CACHE_FILE is only set inside the diagnostic block further down, so a cold
        // cache without a route would have no effect. It is rejected up front.
        if (diagnosticColdCache && diagnosticRoute is null)
            throw new InvalidOperationException(
                "A private shader cache requires a diagnostic run.");
        var selectedMods = randomizerSeeds.ForLaunch(
            Mods.Selected(settings), settings.ResolvedCoopMode,
            settingConfigurations: settings.ActiveModConfigurations);
        // Overwrites the seed of every item, weapon and enemy randomizer with the same value so a
        // diagnostic run is repeatable. Any coop mode other than "offline" is rejected because
        // online runs take their mods from RandomizerSession.Resolve just below.
        if (diagnosticSeed is uint seed)
        {
            if (diagnosticRoute is null || settings.ResolvedCoopMode != "offline")
                throw new InvalidOperationException(
                    "Fixed diagnostic seeds require an offline diagnostic run.");
            foreach (var mod in selectedMods)
            {
                if (mod.ItemRandomizer is not null) mod.ItemRandomizer.Seed = seed;
                if (mod.WeaponShuffle is not null) mod.WeaponShuffle.Seed = seed;
                if (mod.EnemyRandomizer is not null) mod.EnemyRandomizer.Seed = seed;
            }
        }
        // Reset before the online resolve, so a launch that fails there leaves no host
        // configuration or stop reason from the previous session.
        byte[]? randomizerConfiguration = null;
        HostRandomizerConfiguration = null;
        randomizerStopReason = null;
        // A non-empty online environment means a networked session. Resolve replaces the mod list
        // and returns the session bytes. Those bytes are later written to the logs, compared with
        // the host when joining, and exposed as HostRandomizerConfiguration when hosting.
        if (onlineEnvironment.Count > 0)
        {
            var resolved = await RandomizerSession.Resolve(settings, selectedMods, cancel);
            randomizerConfiguration = resolved.Bytes;
            selectedMods = resolved.Mods;
        }
        // Computed after any online resolve, so the summary reflects the resolved mods rather than
        // the local selection.
        RandomizerSeedSummary = RandomizerSeeds.Describe(selectedMods);
        NetworkStatus = null;
        graphicsStatus = null;
        // A fresh source for each launch. RecordExit canceled the previous one when that process
        // exited.
        graphicsReady = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var sourceExe = settings.GetExe();
        var iso = settings.GetGameSource();
        var selectedGame = settings.Game;
        // In a packaged Windows layout the executable is produced by LocalGameBuild.Ensure after
        // the import, so only other layouts require sourceExe to exist already.
        var localBuildKit = AppLayout.Packaged(root) && OperatingSystem.IsWindows();
        if (!localBuildKit && !File.Exists(sourceExe))
            throw new FileNotFoundException(
                "This game build is missing. Extract the complete release archive.");
        if (!File.Exists(iso))
            throw new FileNotFoundException(
                $"Choose the selected game's {(settings.UsesGamePak() ? "PAK" : "ISO")} in Game files.");
        // The import must finish before the build step and the asset export, because both take the
        // Imported result. The explicit cancellation check stops the launch before SetImport
        // records the new root.
        Imported = await settings.PrepareGame(importProgress, cancel);
        cancel.ThrowIfCancellationRequested();
        settings.SetImport(Imported.Root);
        if (localBuildKit)
            sourceExe = await LocalGameBuild.Ensure(
                root, Imported, importProgress, cancel,
                game: selectedGame.Id);
        // Original asset packs are exported only for ISO sources; PAK sources skip this and leave
        // OriginalAssets null.
        if (!settings.UsesGamePak() && settings.WantsOriginalAssetPaks(selectedGame.Id))
            OriginalAssets = await AssetExports.Ensure(
                Imported, selectedGame.Id, importProgress, cancel);
        var discRoot = Path.Combine(Imported.Root, "data");
        var discElf = Imported.Elf;
        string image;
        string hash;
        // Outside Windows the built executable runs in place and is hashed directly. On Windows
        // the executable and its runtime files are copied through GameImageCache, which returns
        // the image to run and its SHA-256.
        if (!OperatingSystem.IsWindows())
        {
            image = sourceExe;
            hash = Updates.Sha(image);
        }
        else
        {
        // One adapter file is placed in the cache under both XINPUT1_4 and XINPUT1_3 names.
        var controllerAdapter = Path.Combine(AppContext.BaseDirectory, "XINPUT1_4.dll");
        if (!File.Exists(controllerAdapter))
            throw new FileNotFoundException(
                "The installation is missing its controller adapter. Extract the complete release archive.");
        var runtimeFiles = new List<GameImageCache.Input>
        {
            new(sourceExe, "reo_launcher_game.exe"),
            new(controllerAdapter, "XINPUT1_4.dll"),
            new(controllerAdapter, "XINPUT1_3.dll")
        };
        var presentDirectory = Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(sourceExe))!, "reo-gpu-present");
        // A missing non-SMAA presentation shader always fails the launch. A missing SMAA shader
        // fails only when REO_POST_AA is "smaa"; for example, present_smaa_edge.frag.spv missing
        // with any other REO_POST_AA value is simply left out.
        foreach (var file in new[]
        {
            "present_opaque.vert.spv", "present_native.frag.spv",
            "present_smaa_edge.frag.spv", "present_smaa_weights.frag.spv",
            "present_smaa_blend.frag.spv"
        })
        {
            var path = Path.Combine(presentDirectory, file);
            if (File.Exists(path))
                runtimeFiles.Add(new(path, $"reo-gpu-present/{file}"));
            else if (!file.StartsWith("present_smaa_", StringComparison.Ordinal) ||
                graphics.Environment["REO_POST_AA"] == "smaa")
                throw new FileNotFoundException(
                    $"The selected build is missing its presentation shader: {file}");
        }
        // These shaders are copied when present and silently skipped when absent.
        foreach (var file in new[]
        {
            "movie_ipu_csc_nv12.spv", "resident_image_upload.spv",
            "clear_setup.spv", "clear_bounds.spv", "clear_write.spv",
            "resident_readback.spv",
        })
        {
            var path = Path.Combine(presentDirectory, file);
            if (File.Exists(path))
                runtimeFiles.Add(new(path, $"reo-gpu-present/{file}"));
        }
        // Runtime DLLs next to the source executable are carried into the cache when present; none
        // of them is required here.
        foreach (var file in new[]
        {
            "msvcp140.dll", "msvcp140_atomic_wait.dll", "vcruntime140.dll",
            "vcruntime140_1.dll", "libc++.dll", "libunwind.dll",
            "libwinpthread-1.dll",
        })
        {
            var path = Path.Combine(Path.GetDirectoryName(
                Path.GetFullPath(sourceExe))!, file);
            if (File.Exists(path))
                runtimeFiles.Add(new(path, file));
        }
        var vulkanLoader = Path.Combine(Path.GetDirectoryName(
            Path.GetFullPath(sourceExe))!, "vulkan-1.dll");
        if (File.Exists(vulkanLoader))
            runtimeFiles.Add(new(vulkanLoader, "vulkan-1.dll"));
        // Preparing the cache copies files, so it runs on the thread pool. The token both cancels
        // the work and prevents it from being scheduled.
        var imageCache = await Task.Run(() => GameImageCache.Prepare(
            Path.Combine(Settings.Home, "game-cache"),
            runtimeFiles, cancel), cancel);
        image = imageCache.Image;
        hash = imageCache.Sha256;
        }
        // Capability checks run only now, because on Windows the cached image is what gets
        // launched and scanned.
        VerifyAudioCompatibility(image, selectedGame.Id);
        // The && short-circuits, so the image is scanned for the examine marker only when some mod
        // sets ExamineMessages. Without such a mod the method returns an empty map either way.
        var examineEnvironment = ExamineMessageEnvironment(
            selectedMods,
            selectedMods.Any(m => m.ExamineMessages is not null) &&
            SupportsExamineMessages(image));
        if (selectedGame.Id == "file2" && selectedMods.Count > 0 &&
            !HasMarker(image, "[MOD-FILE2-1] installed"))
            throw new IOException(
                "File #2 mods need the updated game build. Rebuild or update the game.");
        if (settings.UsesGamePak() && !HasMarker(image, "[GAME-PAK-1]"))
            throw new IOException(
                "Playing from PAK needs an updated game build. Rebuild or update the selected game.");
        if (randomizerConfiguration is not null &&
            !HasMarker(image, "[MOD-SESSION-3] scenario-plan"))
            throw new IOException(
                "This shared session needs the updated game build with stable randomizer support.");
            // Each launch gets a new folder named from the local time to the millisecond. Logs,
            // the overlay, the cheat and mod exports, and every later *.csv, *.log and *.json file
            // in this method go into it.
            Logs = Path.Combine(Settings.Home, "sessions", DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
        Directory.CreateDirectory(Logs);
        if (selectedAssetPaks.Count > 0 && !HasMarker(image, "[ASSET-PAKS-1]"))
            throw new IOException(
                "Asset packs need an updated game build. Rebuild or update the selected game.");
        // AssetPaks.Prepare receives Logs and returns the overlay value. An empty result means no
        // overlay, so REO_ASSET_OVERLAY is left unset.
        var assetOverlay = await Task.Run(() =>
            AssetPaks.Prepare(selectedAssetPaks, discRoot, selectedGame.Id, Logs,
                cancel: cancel), cancel);
        // When this file exists in the new Logs folder, ExecutableStrings.RequiredCapability
        // derives from it the marker the image must contain.
        var executableStrings = Path.Combine(Logs, "executable-strings.bin");
        if (File.Exists(executableStrings) &&
            !HasMarker(image, ExecutableStrings.RequiredCapability(executableStrings)))
            throw new IOException(
                "Executable string replacements need an updated game build. Rebuild or update the selected game.");
        // The session bytes and their digest are kept in the log folder as the record of the
        // randomizer configuration this launch used.
        if (randomizerConfiguration is not null)
        {
            File.WriteAllBytes(Path.Combine(Logs, "randomizer-session.json"), randomizerConfiguration);
            File.WriteAllText(Path.Combine(Logs, "randomizer-session.sha256"),
                RandomizerSession.Digest(randomizerConfiguration));
        }
        // The default card folder is always created here, which is why the later existence check
        // on cardFolder can exempt it.
        Directory.CreateDirectory(Settings.DefaultCardFolder(root));
        var workDirectory = workingDirectory is null
            ? AppLayout.Work(root, selectedGame.Id)
            : Path.GetFullPath(workingDirectory);
        Directory.CreateDirectory(workDirectory);

        // UseShellExecute must be false for stream redirection and for the Environment and
        // ArgumentList settings below to apply. Both streams are drained by Pump once the process
        // starts.
        var start = new ProcessStartInfo(image)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Every REO_ variable present at this point is removed, whether inherited from the
        // launcher's environment or added by Storage.ProcessEnvironment. All REO_ values the game
        // sees are therefore set by the lines below. ToArray snapshots the keys so removal does
        // not change the collection being enumerated.
        Storage.ProcessEnvironment(start, accountHome);
        // ArgumentList passes each entry as its own argument, so paths with spaces need no manual
        // quoting.
        foreach (var argument in new[] { "--game", selectedGame.Id, "--elf", discElf, "--data", discRoot })
            start.ArgumentList.Add(argument);
        foreach (var key in start.Environment.Keys
            .Where(k => k.StartsWith("REO_", StringComparison.OrdinalIgnoreCase))
            .ToArray())
            start.Environment.Remove(key);
        foreach (var setting in examineEnvironment)
            start.Environment[setting.Key] = setting.Value;
        if (assetOverlay.Length != 0)
            start.Environment["REO_ASSET_OVERLAY"] = assetOverlay;
        if (File.Exists(executableStrings))
            start.Environment["REO_EXECUTABLE_STRINGS"] = executableStrings;
        start.Environment["REO_AUDIO_LEVELS"] = AudioLevels.From(settings).LaunchValue;
        start.Environment["REO_SUBTITLES"] = settings.ShowSubtitles ? "1" : "0";
        // Requires file1 or file2, the setting and a supporting image. The controller's keyboard
        // movement becomes analog exactly when the camera mod is active.
        var modernCamera = selectedGame.Id is "file1" or "file2" &&
            settings.ModernCamera.Enabled && ModernCamera.Supported(image);
        if (modernCamera)
        {
            foreach (var pair in ModernCamera.Environment(settings.ModernCamera))
                start.Environment[pair.Key] = pair.Value;
        }
        controller.AnalogKeyboardMovement = modernCamera;
        if (SubtitleMapName is not null)
            start.Environment["REO_SUBTITLE_MAP"] = SubtitleMapName;
        if (!string.IsNullOrWhiteSpace(settings.AudioOutputId))
            start.Environment["REO_AUDIO_DEVICE"] = settings.AudioOutputId;
        if (AudioMapName is not null)
            start.Environment["REO_AUDIO_MAP"] = AudioMapName;
        PlatformRuntime.Configure(start, root, settings, controller, Logs);
        // The image is scanned on the thread pool and only for online sessions. Offline,
        // automaticAccount is false without reading the file.
        var automaticAccount = onlineEnvironment.Count > 0 &&
            await Task.Run(() => SupportsAutomaticAccount(image), cancel);
        // Dropping REO_COOP_AUTO_ACCOUNT before the copy means the game gets no automatic-login
        // request. It also keeps REO_COOP_FAST_NETWORK and AutomaticOnlineStartup off, since both
        // test for that key.
        if (onlineEnvironment.Count > 0 && !automaticAccount)
        {
            onlineEnvironment.Remove("REO_COOP_AUTO_ACCOUNT");
            NetworkStatus =
                "This older game build uses manual network login. Automatic login needs the updated game build.";
        }
        foreach (var setting in onlineEnvironment)
            start.Environment[setting.Key] = setting.Value;
        if (settings.SkipIntro && onlineEnvironment.ContainsKey("REO_COOP_AUTO_ACCOUNT"))
            start.Environment["REO_COOP_FAST_NETWORK"] = "1";
        if (onlineEnvironment.Count > 0)
            start.Environment["REO_NETCODE_METRICS_FILE"] =
                Path.Combine(Logs, "network-metrics.jsonl");
        // Assignments overwrite earlier values for the same key, so developer settings applied
        // here replace online values but can themselves be replaced by later steps such as the
        // graphics environment.
        foreach (var setting in settings.Developer.Environment(
                     Logs, onlineEnvironment.Count > 0, selectedGame.Id))
            start.Environment[setting.Key] = setting.Value;
        // Checked after the developer environment, which is one place the trace file key can come
        // from.
        if (start.Environment.ContainsKey("REO_COOP_TRACE_FILE"))
            NetworkTrace.Start(Logs);
        // An empty path from Cheats.Export means no cheat file, and the cheat checks below are
        // skipped.
        var cheats = Cheats.Export(settings, Logs, selectedMods);
        Mods.SaveSession(selectedMods, Logs);
        // SingleOrDefault throws InvalidOperationException if more than one selected mod carries a
        // weapon shuffle; the same holds for the item and enemy randomizers below.
        var weaponShuffle = selectedMods.SingleOrDefault(
            mod => mod.WeaponShuffle is not null)?.WeaponShuffle;
        if (weaponShuffle is not null)
        {
            if (!SupportsWeaponShuffle(image))
                throw new IOException(
                    "This mod needs a game build with weapon shuffle support. Rebuild or update the game.");
            start.Environment["REO_MOD_WEAPON_SHUFFLE_SEED"] =
                weaponShuffle.Seed.ToString(CultureInfo.InvariantCulture);
        }
        // The cheat file is read line by line as a set of cheat names. Any coop mode other than
        // "offline" counts as online for the unlock and File #3 checks.
        if (cheats.Length != 0)
        {
            VerifyCheatCompatibility(
                image, selectedGame.Id, File.ReadLines(cheats),
                settings.ResolvedCoopMode != "offline");
            start.Environment["REO_CHEATS_FILE"] = cheats;
        }
        var itemRandomizer = selectedMods.SingleOrDefault(
            mod => mod.ItemRandomizer is not null)?.ItemRandomizer;
        if (itemRandomizer is not null)
        {
            // Global item mode needs two extra markers. It also needs a catalogue built from the
            // disc data, whose path is handed to the game.
            if (itemRandomizer.Mode == "global")
            {
                if (!HasMarker(image, "[MOD-GLOBAL-ITEMS-1] installed"))
                    throw new IOException(
                        "This Randomizer needs the updated game build with global item support.");
                if (!HasMarker(image, "[MOD-GLOBAL-MODELS-1] installed"))
                    throw new IOException(
                        "This Randomizer needs the updated game build with global item models.");
                var catalogue = GlobalItemCatalogue.Prepare(discRoot, Logs, selectedGame.Id);
                start.Environment["REO_MOD_GLOBAL_ITEM_CATALOGUE"] = catalogue;
            }
            if (!HasMarker(image, "[MOD-ITEM-RANDOMIZER-1] installed seed=%u"))
                throw new IOException(
                    "This mod needs a game build with item randomizer support. Rebuild or update the game.");
            start.Environment["REO_MOD_ITEM_RANDOMIZER_SEED"] =
                itemRandomizer.Seed.ToString(CultureInfo.InvariantCulture);
            // Exclusions are joined with commas in invariant culture; for example, types 3 and 17
            // become "3,17".
            if (itemRandomizer.ExcludeItemTypes.Count != 0)
            {
                if (!HasMarker(image, "[MOD-ITEM-EXCLUSIONS-1] installed"))
                    throw new IOException(
                        "This mod needs a game build with item randomizer exclusions. Rebuild or update the game.");
                start.Environment["REO_MOD_ITEM_EXCLUDE_TYPES"] = string.Join(
                    ",",
                    itemRandomizer.ExcludeItemTypes.Select(
                        type => type.ToString(CultureInfo.InvariantCulture)));
            }
        }
        // Exactly one of REO_GAME_PAK and REO_ISO is set. The ISO path is made absolute because
        // the game runs from a different working directory.
        if (settings.UsesGamePak())
            start.Environment["REO_GAME_PAK"] = "1";
        else
            start.Environment["REO_ISO"] = Path.GetFullPath(iso);
        var enemyRandomizer = selectedMods.SingleOrDefault(
            mod => mod.EnemyRandomizer is not null)?.EnemyRandomizer;
        if (enemyRandomizer is not null)
        {
            // Mode "enemyTypes" uses the spawn randomizer and its seed variable. Every other mode
            // uses the zombie randomizer under a different variable name.
            var spawn = enemyRandomizer.Mode == "enemyTypes";
            if (!(spawn ? SupportsEnemySpawnRandomizer(image) :
                SupportsZombieRandomizer(image)))
                throw new IOException(
                    "This mod needs a game build supporting its enemy randomizer mode. Rebuild or update the game.");
            start.Environment[spawn ? "REO_MOD_ENEMY_SPAWN_SEED" :
                "REO_MOD_ZOMBIE_RANDOMIZER_SEED"] =
                enemyRandomizer.Seed.ToString(CultureInfo.InvariantCulture);
            if (spawn)
            {
                // More than 32 pool entries requires the expanded roster marker; 32 or fewer works
                // with any build that passed the spawn check.
                if (enemyRandomizer.Pool.Count > 32 &&
                    !HasMarker(image, "[MOD-ENEMY-ROSTER-1] installed"))
                    throw new IOException(
                        "This Randomizer needs the updated game build with the expanded enemy roster.");
                // Entries are separated by ';' and fields by ':'. For example, Type 4, Model 2,
                // Health 100, Behavior 1, Posture 0, Weight 5 becomes "4:2:100:1:0:5".
                start.Environment["REO_MOD_ENEMY_POOL"] = string.Join(
                    ";", enemyRandomizer.Pool.Select(p =>
                        string.Join(':', p.Type, p.Model, p.Health, p.Behavior,
                            p.Posture, p.Weight)));
                start.Environment["REO_MOD_ENEMY_SOURCE_BEHAVIORS"] = string.Join(
                    ",", enemyRandomizer.SourceBehaviors);
            }
        }
        // Fixed defaults. The graphics environment is copied right after, so any of these keys it
        // also defines takes the graphics value.
        start.Environment["REO_NATURAL"] = "1";
        start.Environment["REO_TURBO"] = "1";
        start.Environment["REO_GS_BACKEND"] = "parallel";
        start.Environment["REO_GS_THREAD"] = "1";
        start.Environment["REO_GS_GPU_PRESENT"] = "1";
        start.Environment["REO_GS_DISPATCH_PACE"] = "2";
        start.Environment["REO_GS_SPRITE_DEPTH_PARALLEL"] = "1";
        start.Environment["REO_VIF1_GPU_RESIDENT"] = "0";
        foreach (var setting in graphics.Environment)
            start.Environment[setting.Key] = setting.Value;
        // Intro skipping is turned off for every diagnostic route, whatever SkipIntro says.
        foreach (var setting in IntroSkip.Environment(
                     selectedGame.Id, settings.SkipIntro && diagnosticRoute is null))
            start.Environment[setting.Key] = setting.Value;
        if (diagnosticRoute is not null)
        {
            start.Environment["REO_FRAME_PACING_FILE"] = Path.Combine(Logs, "frames.csv");
            start.Environment["REO_VIF_KICK_TIMING_AT"] = "0";
            start.Environment["REO_VIF_KICK_TIMING_MIN_US"] = "5000";
            start.Environment["REO_VIF_KICK_TIMING_LIMIT"] = "256";
            start.Environment["REO_GS_WAIT_LOG"] = "1";
            start.Environment["REO_IRQ_TIMING_LOG"] = "1";
            if (diagnosticColdCache)
                start.Environment["REO_PIPELINE_CACHE_FILE"] =
                    Path.Combine(Logs, "pipeline.cache");
            // REO_PERFORMANCE_DIAG mirrors the performance overlay setting rather than being
            // forced on.
            start.Environment["REO_PERFORMANCE_DIAG"] = graphics.Environment["REO_PERFORMANCE_OVERLAY"];
            start.Environment["REO_AUDIO_DIAG"] = "1";
            start.Environment["REO_RUMBLE_DIAG"] = "1";
            // The pickup, preview, enemies and enemy-combat routes all run the "gameplay" route.
            // Their differences come from the extra keys below. gameplay-roster-probe passes
            // through unchanged here and is rewritten to "gameplay" a few lines down.
            start.Environment["REO_TEST_ROUTE"] = diagnosticRoute is "gameplay-pickup" or "gameplay-preview" or "gameplay-enemies" or "gameplay-enemy-combat"
                ? "gameplay" : diagnosticRoute;
            if (settings.CheatsEnabled || selectedMods.Count > 0) start.Environment["REO_CHEAT_DIAG"] = "1";
        }
        // "gameplay" soaks the room, while "gameplay-pickup" quits after an interaction and also
        // enables the weapon pickup test.
        if (diagnosticRoute is "gameplay" or "gameplay-pickup")
        {
            start.Environment[diagnosticRoute == "gameplay-pickup"
                ? "REO_TEST_INTERACT_QUIT" : "REO_TEST_ROOM_SOAK"] = "1";
            if (diagnosticRoute == "gameplay-pickup")
                start.Environment["REO_TEST_WEAPON_PICKUP"] = "1";
        }
        // Logs the game clock from second 0 for 300 seconds into clock.csv.
        if (diagnosticRoute is "gameplay" or "gameplay-pickup" or "gameplay-enemies" or "gameplay-enemy-combat")
        {
            start.Environment["REO_GAME_CLOCK_LOG"] = "1";
            start.Environment["REO_GAME_CLOCK_FROM_SECS"] = "0";
            start.Environment["REO_GAME_CLOCK_SECONDS"] = "300";
            start.Environment["REO_GAME_CLOCK_FILE"] = Path.Combine(Logs, "clock.csv");
        }
        if (diagnosticRoute is "gameplay-preview")
        {
            start.Environment["REO_SHOT_AT"] = "55,70";
            start.Environment["REO_SHOT_RAM"] = "1";
        }
        if (diagnosticRoute is "gameplay-enemies" or "gameplay-enemy-combat" or "gameplay-roster-probe") start.Environment["REO_TEST_ENEMIES"] = "1";
        if (diagnosticRoute == "gameplay-roster-probe")
        {
            start.Environment["REO_TEST_ROUTE"] = "gameplay";
            start.Environment["REO_TEST_ENEMY_PROBE"] = "1";
        }
        if (diagnosticRoute == "gameplay-enemy-combat")
            start.Environment["REO_TEST_WORLD_TARGET"] = "8180,13340,30";

        // The status text has three cases. For example, with a usable GPU decoder that was turned
        // off in Graphics, the status reads "Movies: processor (chosen in Graphics)", and
        // REO_GPU_MOVIE is "0".
        var movies = await MovieDecoder.Choose(cancel);
        var gpuMovies = movies.UseGpu(graphics.GpuMovies, graphics.GpuMoviesChoice);
        MovieStatus = gpuMovies
            ? "Movies: graphics card"
            : movies.Gpu ? "Movies: processor (chosen in Graphics)"
                : $"Movies: processor ({movies.Reason})";
        start.Environment["REO_GPU_MOVIE"] = gpuMovies ? "1" : "0";

        // The controller is reselected and published before MapName is read, so the game is given
        // the map for the current device.
        controller.Select(controller.SelectedDevice.Id);
        controller.SessionEnabled = true;
        controller.Publish();
        start.Environment["REO_LAUNCHER_PAD_MAP"] = controller.MapName;
        var cardFolder = settings.CardFolder(root);
        start.Environment["REO_MC0_ROOT"] = cardFolder;
        // Only the first card slot gets a folder; the second is given ":none:".
        start.Environment["REO_MC1_ROOT"] = ":none:";
        // A custom card folder that has disappeared is an error. The default folder, compared as a
        // full path ignoring case, is exempt because it was created above.
        if (!Directory.Exists(cardFolder) &&
            !string.Equals(cardFolder, Path.GetFullPath(Settings.DefaultCardFolder(root)),
                StringComparison.OrdinalIgnoreCase))
            throw new DirectoryNotFoundException(
                "The selected memory card folder no longer exists. Select another card in Save games.");
        // The lease is held until the game exits. It is released at once if preparing the card
        // fails, in the catch below if starting fails, and otherwise by RecordExit.
        var cardLease = MemoryCards.Acquire(cardFolder);
        string? networkProfileMarker;
        try
        {
            networkProfileMarker = OnlineOptions.PrepareMemoryCard(
                settings, cardFolder, cardLease);
        }
        catch
        {
            cardLease.Dispose();
            throw;
        }
        // AutoFlush keeps the log files current while the game runs. The writers are handed to
        // Pump, which disposes them when the stream ends, and they are disposed directly if
        // starting fails.
        var stdout = new StreamWriter(Path.Combine(Logs, "stdout.log")) { AutoFlush = true };
        var stderr = new StreamWriter(Path.Combine(Logs, "stderr.log")) { AutoFlush = true };
        AutomaticAccount? account = null;
        SlowdownSession? recording = null;
        // A failure to set up slowdown recording does not stop the launch. It is reported through
        // performanceError and PerformanceStatus.
        if (settings.Developer.RecordSlowdowns)
        {
            try { Performance = recording = new SlowdownSession(
                    Logs, start, settings.Developer.StrictSlowdowns); }
            catch (Exception ex) {
                performanceError = new("unavailable",
                    $"Performance diagnostics error: {ex.Message}", 0, null); }
        }
        // StartInfo refers to the same start object, so Bind below still changes the environment
        // the process receives.
        Process = new Process { StartInfo = start };
        if (settings.ResolvedCoopMode == "host")
            HostRandomizerConfiguration = randomizerConfiguration;
        try
        {
            // The account reports status text through NetworkStatus. Bind runs before
            // Process.Start, so whatever it adds to start reaches the game.
            account = automaticAccount
                ? new AutomaticAccount(accountHome ?? Settings.Home,
                    settings, text => NetworkStatus = text,
                    SignupEndpoints.For(settings))
                : null;
            account?.Bind(start);
            // Joining fetches the host's session again just before starting and aborts if the
            // bytes differ from what this launch prepared against.
            if (randomizerConfiguration is not null &&
                settings.ResolvedCoopMode == "join")
            {
                var authoritative = await RandomizerSession.Fetch(settings.CoopHost,
                    cancel);
                if (!authoritative.AsSpan().SequenceEqual(randomizerConfiguration))
                    throw new IOException(
                        "The host started a different session while your game was preparing. Press Play again to use its settings.");
            }
            // This is the last point where cancellation stops the launch. After Start succeeds the
            // token is no longer consulted.
            cancel.ThrowIfCancellationRequested();
            if (!Process.Start()) throw new IOException("Windows could not start the game.");
        }
        catch
        {
            recording?.Dispose();
            account?.Dispose();
            cardLease.Dispose();
            stdout.Dispose();
            stderr.Dispose();
            throw;
        }
        // Not awaited. RecordExit now owns the card lease, the account and the recording, and
        // disposes them when the process exits.
        _ = RecordExit(Process, Logs, cardLease, account, recording);
        if (randomizerConfiguration is not null &&
            settings.ResolvedCoopMode == "join")
            _ = WatchRandomizerSession(
                Process, Logs, settings.CoopHost, randomizerConfiguration);
        // The process and log path are copied to locals so the background tasks keep this
        // session's values.
        controller.GameProcessId = Process.Id;
        var lightProcess = Process;
        var lightLogs = Logs;
        controller.SetHealthLight(PadLight.Blue);
        if (OperatingSystem.IsWindows() && selectedGame.Id == "file1")
            _ = Task.Run(() => ControllerHealth.Run(lightProcess, discElf, controller, lightLogs));
        if (OperatingSystem.IsWindows())
            _ = Task.Run(() => ControllerRumble.Trace(lightProcess, controller, lightLogs));
        // The stdout pump is discarded. The stderr pump's task is kept so ExitStatusAsync can read
        // the first graphics diagnostic it found.
        _ = Pump(Process.StandardOutput, stdout);
        graphicsExitDiagnostic = ObserveStandardError(Process.StandardError, stderr, account);
        // Recording starts on the thread pool with this session's process, image and hash. An
        // exception there goes to recording.Failed instead of the launch.
        if (recording is not null)
        {
            var recordedProcess = Process;
            _ = Task.Run(() =>
            {
                try { recording.Start(recordedProcess, image, hash, selectedGame.Id); }
                catch (Exception ex) { recording.Failed(ex); }
            });
        }

        // The manifest is written after the game has started. Brightness is stored as a
        // percentage; for example, REO_BRIGHTNESS "1.25" becomes 125.
        var manifest = Path.Combine(Logs, "launch.json");
        var json = JsonSerializer.Serialize(new
        {
            GameHostProcessId = Process.Id,
            Game = selectedGame.Id,
            ModSeeds = RandomizerSeedSummary,
            GameHostExecutable = sourceExe,
            GameHost = image,
            GameHostHash = hash,
            Iso = settings.UsesGamePak() ? null : iso,
            SelectedGameImage = iso,
            GameImageKind = settings.UsesGamePak() ? "pak" : "iso",
            ExtractedData = discRoot,
            OnlineMode = OnlineOptions.Configured(settings),
            OnlineHost = onlineEnvironment.GetValueOrDefault("REO_COOP_HOST"),
            OnlineUsername = onlineEnvironment.GetValueOrDefault("REO_COOP_USERNAME"),
            OnlineProfileMarker = networkProfileMarker,
            AutomaticOnlineStartup = start.Environment.ContainsKey("REO_COOP_FAST_NETWORK"),
            controller = controller.SelectedDevice.Name,
            Fullscreen = graphics.Fullscreen,
            DisplayOutput = graphics.Environment,
            OutputSize = graphics.Output,
            PixelSmoothing = graphics.Environment["REO_DISPLAY_FILTER"] == "linear",
            HighQualityTextures = graphics.Environment["REO_TEXTURE_FILTER"] == "linear",
            InternalResolution = int.Parse(
                graphics.Environment["REO_INTERNAL_RESOLUTION"],
                CultureInfo.InvariantCulture),
            PerformanceOverlay = graphics.Environment["REO_PERFORMANCE_OVERLAY"] == "1",
            Developer = settings.Developer,
            TextureAnisotropy = int.Parse(
                graphics.Environment["REO_TEXTURE_ANISOTROPY"], CultureInfo.InvariantCulture),
            PillarboxPreference = graphics.Environment["REO_DISPLAY_ASPECT"],
            WidescreenCorrection = graphics.Environment["REO_WIDESCREEN"] == "1",
            DisplayFit = graphics.Environment["REO_DISPLAY_FIT"],
            PostAntiAliasing = graphics.Environment["REO_POST_AA"],
            Brightness = (int)Math.Round(
                100 * double.Parse(
                    graphics.Environment["REO_BRIGHTNESS"],
                    CultureInfo.InvariantCulture)),
            ScreenGamma = double.Parse(
                graphics.Environment["REO_GAMMA"], CultureInfo.InvariantCulture),
            MemoryCardFolder = cardFolder,
            ExtractionFolder = discRoot,
            ReusedCachedCopy = Imported.Reused,
            IntegerScaling = false,
            Pixelated = true,
            Renderer = gpuMovies ? "gpu" : "cpu",
            GpuMovieDecoder = movies.Gpu,
            GpuMovieChoice = graphics.GpuMovies,
            GpuMovieExplicit = graphics.GpuMoviesChoice,
            GpuMovieAdapter = movies.GpuName,
            GpuMovieProbe = movies.Reason
        }, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(manifest, json);
        // Not awaited; window placement keeps polling in the background after Launch returns.
        if (OperatingSystem.IsWindows())
            _ = ApplyWindow(Process, graphics);
    }

    /// <summary>
    /// Polls the host every 2 seconds until the process exits, which cancels the token through the
    /// continuation. That continuation may run after this method has disposed the source, hence the
    /// ObjectDisposedException catch. IO and socket errors are ignored and polling continues. A
    /// changed session records the reason in the stop-reason field, NetworkStatus and a log file,
    /// then stops the game.
    /// </summary>
    async Task WatchRandomizerSession(Process process, string logs,
        string host, byte[] expected)
    {
        using var stopped = new CancellationTokenSource();
        _ = process.WaitForExitAsync().ContinueWith(_ =>
        {
            try { stopped.Cancel(); } catch (ObjectDisposedException) { }
        }, TaskScheduler.Default);
        while (!stopped.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(2000, stopped.Token);
                var current = await RandomizerSession.Fetch(host, stopped.Token);
                if (current.AsSpan().SequenceEqual(expected)) continue;
                const string reason = "The host changed sessions. Relaunch to synchronize its randomizer settings.";
                randomizerStopReason = reason;
                NetworkStatus = reason;
                await File.WriteAllTextAsync(
                    Path.Combine(logs, "randomizer-session-error.txt"), reason);
                if (!process.HasExited) await PlatformRuntime.Stop(process);
                return;
            }
            catch (OperationCanceledException) { return; }
            catch (IOException) { }
            catch (System.Net.Sockets.SocketException) { }
        }
    }

    /// <summary>
    /// The finally block runs whether or not the wait throws. It disposes the account, lease and
    /// recording, clears the graphics status, and cancels any pending graphics-ready waiters.
    /// NetworkStatus becomes the randomizer stop reason, or null when there was none. Only after
    /// that are the network trace finished and exit.json written.
    /// </summary>
    async Task RecordExit(
        Process process,
        string logs,
        FileStream cardLease,
        AutomaticAccount? account,
        SlowdownSession? recording = null)
    {
        try
        {
            await process.WaitForExitAsync();
        }
        finally
        {
            account?.Dispose();
            NetworkStatus = randomizerStopReason;
            graphicsStatus = null;
            graphicsReady.TrySetCanceled();
            cardLease.Dispose();
            recording?.Dispose();
        }
        await Task.Run(() => NetworkTrace.Finish(logs));
        await File.WriteAllTextAsync(
            Path.Combine(logs, "exit.json"),
            JsonSerializer.Serialize(new
            {
                GameHostProcessId = process.Id,
                GameHostExitCode = process.ExitCode,
                FinishedUtc = DateTime.UtcNow
            }));
    }

    internal static bool SupportsExamineMessages(string image) =>
        HasMarker(image, ExamineMessagesCapability);

    /// <summary>
    /// Returns an empty map when no selected mod sets examine timing. Validation runs before the
    /// capability check, so an invalid value is reported even on an old build. The multiplier goes
    /// through its round-trip text into decimal, so the scale is the ceiling of exactly the written
    /// value times 1000; for example, 1.5 gives 1500 and 0.3333 gives 334.
    /// </summary>
    internal static Dictionary<string, string> ExamineMessageEnvironment(
        IEnumerable<ModManifest> mods, bool supportsCapability)
    {
        var result = new Dictionary<string, string>();
        var timing = Mods.SelectedExamineMessages(mods);
        if (timing is null) return result;
        Mods.ValidateExamineMessages(timing);
        if (!supportsCapability)
            throw new IOException(
                "Examine message timing needs the updated game build. Rebuild or update the selected game in Game files.");
        var cultureValue = timing.DurationMultiplier.ToString(
            "R", CultureInfo.InvariantCulture);
        var culture = CultureInfo.InvariantCulture;
        var milliseconds = (int)decimal.Ceiling(decimal.Parse(
            cultureValue, NumberStyles.Float, culture) * 1000m);
        result["REO_MOD_EXAMINE_TIME_SCALE"] =
            milliseconds.ToString(culture);
        return result;
    }

    /// <summary>
    /// Only File #2 needs a separate marker for its volume controls; other games pass without a
    /// scan.
    /// </summary>
    internal static void VerifyAudioCompatibility(string image, string gameId)
    {
        if (gameId == "file2" && !HasMarker(image, File2AudioCapability))
            throw new IOException(
                "File #2 volume controls need the updated game build. Rebuild or update File #2 in Game files.");
    }

    /// <summary>
    /// Cheat names are exact, case-sensitive lines from the manifest. The checks run in order, so
    /// an earlier failing check decides the message. Every File #2 cheat file needs the File #2
    /// marker. The File #3 cheat is rejected outside File #2 or whenever online, before its own
    /// marker is checked.
    /// </summary>
    internal static void VerifyCheatCompatibility(
        string image, string gameId, IEnumerable<string> manifest,
        bool online = false)
    {
        var names = manifest.ToHashSet(StringComparer.Ordinal);
        if (gameId == "file2" && !HasMarker(
            image, "[CHEATS-FILE2-1] health infection ammo data"))
            throw new IOException(
                "File #2 cheats need the updated game build. Rebuild or update the game.");
        if (names.Contains("builtin unlock") &&
            !SupportsProgressionUnlocks(image, gameId))
            throw new IOException(
                "Unlock everything needs the updated game build. Rebuild or update the game.");
        if (online && names.Contains("builtin unlock") &&
            !HasMarker(image, OnlineUnlockCapability))
            throw new IOException(
                "Online Unlock everything needs the updated game build. Rebuild or update the selected game in Game files.");
        if (names.Contains("builtin file3") && (gameId != "file2" || online))
            throw new IOException(
                "Unlock File #3 characters requires File #2 in Play alone.");
        if (names.Contains("builtin file3") &&
            !HasMarker(image, File3CheatCapability))
            throw new IOException(
                "Unlock File #3 characters needs the updated game build. Rebuild or update the game.");
        if (names.Contains("builtin points") &&
            !HasMarker(image, PointsCheatCapability))
            throw new IOException(
                "Max results points needs the updated game build. Rebuild or update the game.");
        if (names.Contains("builtin escape") &&
            !HasMarker(image, EscapeCheatCapability))
            throw new IOException(
                "Infinite escape time needs the updated game build. Rebuild or update the game.");
    }

    internal static bool SupportsAutomaticAccount(string image) =>
        HasMarker(image, "[COOP-AUTO] native-password-applied %u");

    /// <summary>
    /// Any game id other than file1 or file2 reports no support, so the unlock cheat always fails
    /// for it.
    /// </summary>
    internal static bool SupportsProgressionUnlocks(string image, string game) =>
        game switch
        {
            "file1" => HasMarker(image, "[CHEATS-UNLOCK-1] progression"),
            "file2" => HasMarker(image, "[CHEATS-UNLOCK-FILE2-1] progression"),
            _ => false
        };

    internal static bool SupportsWeaponShuffle(string image) =>
        HasMarker(image, "[MOD-WEAPON-SHUFFLE-1] installed seed=%u");

    internal static bool SupportsZombieRandomizer(string image) =>
        HasMarker(image, "[MOD-ZOMBIE-RANDOMIZER-1] installed seed=%u");

    /// <summary>
    /// All three markers must be present for spawn mode.
    /// </summary>
    internal static bool SupportsEnemySpawnRandomizer(string image) =>
        HasMarker(image, "[MOD-ENEMY-SPAWN-1] installed seed=%u") &&
        HasMarker(image, "[MOD-SESSION-3] scenario-plan") &&
        HasMarker(image, "[MOD-ENEMY-ASSETS-1]");

    /// <summary>
    /// Reads the file in 1 MiB chunks. After each chunk, the last marker.Length - 1 bytes are moved
    /// to the front, so a marker split across two reads is still found. For example, with a 20-byte
    /// marker, 19 bytes are carried and the next read appends after them. The buffer's extra
    /// marker.Length bytes keep every read at least 1 MiB. Min handles files shorter than the
    /// marker.
    /// </summary>
    internal static bool HasMarker(string image, string value)
    {
        var marker = Encoding.ASCII.GetBytes(value);
        var buffer = new byte[1024 * 1024 + marker.Length];
        using var stream = File.OpenRead(image);
        var carried = 0;
        int count;
        while ((count = stream.Read(buffer, carried, buffer.Length - carried)) > 0)
        {
            var filled = carried + count;
            if (buffer.AsSpan(0, filled).IndexOf(marker) >= 0) return true;
            carried = Math.Min(marker.Length - 1, filled);
            buffer.AsSpan(filled - carried, carried).CopyTo(buffer);
        }
        return false;
    }

    /// <summary>
    /// The marker may appear anywhere in the line. "ready" clears the status and completes
    /// graphicsReady. "progress 3/8" shows 37%, because the 64-bit multiply floors 300 / 8.
    /// Fractions that fail to parse, have a zero total or have current outside 0..total leave the
    /// previous status unchanged.
    /// </summary>
    internal void ObserveGraphicsLine(string line)
    {
        const string marker = "[SHADER-WARMUP] ";
        var offset = line.IndexOf(marker, StringComparison.Ordinal);
        if (offset < 0) return;
        var value = line[(offset + marker.Length)..];
        if (value == "ready")
        {
            graphicsStatus = null;
            graphicsReady.TrySetResult();
            return;
        }
        if (!value.StartsWith("progress ", StringComparison.Ordinal)) return;
        var fraction = value[9..].Split('/');
        if (fraction.Length == 2 &&
            int.TryParse(fraction[0], out var current) &&
            int.TryParse(fraction[1], out var total) &&
            total > 0 && current >= 0 && current <= total)
            graphicsStatus = $"Preparing graphics · {current * 100L / total}%";
    }

    /// <summary>
    /// ??= keeps the first diagnostic line only, so a later generic backend warning cannot replace
    /// a more specific message found earlier.
    /// </summary>
    async Task<string?> ObserveStandardError(
        StreamReader input, StreamWriter output, AutomaticAccount? account)
    {
        string? diagnostic = null;
        await Pump(input, output, line =>
        {
            ObserveGraphicsLine(line);
            diagnostic ??= GraphicsExitDiagnostic(line);
            account?.Observe(line);
        }).ConfigureAwait(false);
        return diagnostic;
    }

    /// <summary>
    /// Waits at most one second for the stderr pump to finish. A timeout or IO error just drops the
    /// diagnostic. Priority is the randomizer stop reason, then the graphics diagnostic, then the
    /// exit-code message.
    /// </summary>
    internal async Task<string> ExitStatusAsync(int exitCode)
    {
        string? diagnostic = null;
        try
        {
            diagnostic = await graphicsExitDiagnostic
                .WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException)
        {
        }
        return randomizerStopReason ?? diagnostic ?? (exitCode == 0
            ? "The game has closed. Your session logs have been saved."
            : $"The game closed unexpectedly (exit code {exitCode}). Open Log for details.");
    }

    /// <summary>
    /// Checks run in order. Movie-decoder failures can come from three line prefixes but need one
    /// of three phrases. Swapchain failures count only under the backend failure prefix. Any other
    /// backend failure line gives the generic message, and all other lines give null.
    /// </summary>
    internal static string? GraphicsExitDiagnostic(string line)
    {
        if (line.StartsWith(
            "[BOOT] OpenGL 3.3 is unavailable;", StringComparison.Ordinal))
            return "OpenGL 3.3 is unavailable · Install the graphics driver for your GPU and try again. Open Log for details.";
        var warning = line.StartsWith(
            "[run] graphics backend failure: ", StringComparison.Ordinal);
        if ((warning || line.StartsWith(
            "[GPU-MOVIE] failure boundary=", StringComparison.Ordinal) ||
            line.StartsWith("[CRASH]", StringComparison.Ordinal)) &&
            (line.Contains("Create same-adapter native MPEG decoder",
                StringComparison.Ordinal) ||
             line.Contains("No hardware MPEG decoder on actual GS adapter LUID",
                StringComparison.Ordinal) ||
             line.Contains("Requested native movie has no actual GS owner service",
                StringComparison.Ordinal)))
            return "GPU movie decoding failed · In Graphics, turn off Decode movies on the graphics card and try again. Open Log for details.";
        if (warning &&
            (line.Contains("Native DXGI swapchain unavailable",
                StringComparison.Ordinal) ||
             line.Contains("Win32 Vulkan swapchain",
                StringComparison.Ordinal)))
            return "The game graphics backend failed to create a presentation swapchain · Update your GPU driver or rebuild the game in Game files. Open Log for details.";
        return warning
            ? "The game graphics backend failed · Open Log for the graphics error."
            : null;
    }

    /// <summary>
    /// Owns the output writer and disposes it when the input reaches end of stream. Each line is
    /// written to the transcript before the observer sees it.
    /// </summary>
    internal static async Task Pump(
        StreamReader input, StreamWriter output, Action<string>? observe = null)
    {
        using var transcript = output;
        for (string? line; (line = await input.ReadLineAsync().ConfigureAwait(false)) is not null;)
        {
            await output.WriteLineAsync(line).ConfigureAwait(false);
            observe?.Invoke(line);
        }
    }

    /// <summary>
    /// Checks for the main window every 100 ms, up to 1200 times, which is about two minutes, and
    /// stops early if the process exits. The first time a window appears it is styled and
    /// positioned once, then the loop ends.
    /// </summary>
    static async Task ApplyWindow(Process process, GraphicsOptions graphics)
    {
        for (var i = 0; i < 1200 && !process.HasExited; i++)
        {
            await Task.Delay(100).ConfigureAwait(false);
            process.Refresh();
            var hwnd = process.MainWindowHandle;
            if (hwnd == 0) continue;
            GameWindowIcon.Apply(process, hwnd);

            if (graphics.Fullscreen)
            {
                // Index -16 is GWL_STYLE. Clearing 0x00CF0000 removes the caption, system menu,
                // sizing frame and minimize and maximize boxes.
                var style = GetWindowLongPtr(hwnd, -16).ToInt64() & ~0x00CF0000;
                SetWindowLongPtr(hwnd, -16, new IntPtr(style));
                var monitor = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                // Flag 2 asks for the nearest monitor. If GetMonitorInfo fails the loop ends
                // without resizing.
                if (!GetMonitorInfo(MonitorFromWindow(hwnd, 2), ref monitor)) break;
                // Fills the whole monitor rectangle. The flags are SWP_ASYNCWINDOWPOS,
                // SWP_FRAMECHANGED, which applies the style change, and SWP_NOZORDER.
                SetWindowPos(
                    hwnd,
                    0,
                    monitor.Monitor.Left,
                    monitor.Monitor.Top,
                    monitor.Monitor.Right - monitor.Monitor.Left,
                    monitor.Monitor.Bottom - monitor.Monitor.Top,
                    0x4000 | 0x0020 | 0x0004);
            }
            else
            {
                var output = graphics.Output;
                // Starts from the desired client size and grows it to a full window size for the
                // current style, extended style (-20) and DPI. For example, if the frame added 8
                // pixels a side and a 31-pixel caption, a 1280x720 client would become -8,-31 to
                // 1288,728, which is a 1296x759 window placed at 80,60.
                var rect = new Rect { Right = output.Width, Bottom = output.Height };
                AdjustWindowRectExForDpi(
                    ref rect,
                    (uint)GetWindowLongPtr(hwnd, -16),
                    false,
                    (uint)GetWindowLongPtr(hwnd, -20),
                    GetDpiForWindow(hwnd));
                SetWindowPos(
                    hwnd,
                    0,
                    80,
                    60,
                    rect.Right - rect.Left,
                    rect.Bottom - rect.Top,
                    0x4000 | 0x0020 | 0x0004);
            }
            break;
        }
    }

    /// <summary>
    /// Returns null when the process has exited, has no main window, or either rectangle query
    /// fails. Borderless uses the same style mask that ApplyWindow clears.
    /// </summary>
    public static object? InspectWindow(Process process)
    {
        if (process.HasExited) return null;
        process.Refresh();
        var hwnd = process.MainWindowHandle;
        if (hwnd == 0 || !GetClientRect(hwnd, out var client) ||
            !GetWindowRect(hwnd, out var window)) return null;
        return new
        {
            ClientWidth = client.Right - client.Left,
            ClientHeight = client.Bottom - client.Top,
            Focused = GetForegroundWindow() == hwnd,
            Left = window.Left,
            Top = window.Top,
            Width = window.Right - window.Left,
            Height = window.Bottom - window.Top,
            Borderless = (GetWindowLongPtr(hwnd, -16).ToInt64() & 0x00CF0000) == 0
        };
    }

    static nint GetWindowLongPtr(nint hwnd, int index) =>
        GetWindowLongPtrW(hwnd, index);

    [DllImport("user32", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtrW(nint hwnd, int index);
    [DllImport("user32", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);
    [DllImport("user32")]
    private static extern uint GetDpiForWindow(nint window);
    [DllImport("user32")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32")]
    private static extern bool GetClientRect(nint window, out Rect rect);
    [DllImport("user32")]
    private static extern bool GetWindowRect(nint window, out Rect rect);
    [DllImport("user32")]
    private static extern bool AdjustWindowRectExForDpi(ref Rect rect, uint style, bool menu, uint extendedStyle, uint dpi);
    [DllImport("user32")]
    private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    /// <summary>
    /// Field order matches the Win32 MONITORINFO layout. Size must hold the struct size before
    /// GetMonitorInfo is called.
    /// </summary>
    struct MonitorInfo
    {
        public int Size;
        public Rect Monitor;
        public Rect Work;
        public uint Flags;
    }

    /// <summary>
    /// Field order matches the Win32 RECT layout: left, top, right, bottom.
    /// </summary>
    struct Rect
    {
        public int Left, Top, Right, Bottom;
    }
}
