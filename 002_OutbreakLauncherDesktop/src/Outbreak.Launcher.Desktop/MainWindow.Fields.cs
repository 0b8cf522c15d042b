/*
 * Holds the instance state of the main launcher window and a few static lookup tables. No methods
 * are declared here, so these fields are read and written by the other parts of the partial
 * MainWindow class. By name and type they group by feature: audio mixing and subtitles, background
 * video, the game session and controller, a timer-driven graphics preview, disc checks and
 * imports, input capture and binding diagrams, logs, memory cards, cheats and mods, page
 * navigation, a hosted server with LAN discovery, and update checks. Fields without an initializer
 * start at their defaults (false, 0 or null) until another part assigns them. Readonly fields can
 * be set only by an initializer or a constructor.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Outbreak.Launcher.Desktop.Compatibility;
using Outbreak.Launcher.Desktop.Controls;

namespace Outbreak.Launcher.Desktop
{
    public partial class MainWindow : Window
    {
        private readonly AudioMixer audioMixer;
        private readonly SubtitleControl subtitleControl;
        private readonly object audioSender;
        private readonly DispatcherTimer audioSaveTimer;
        private bool refreshingAudioOutputs;
        private BackgroundVideoPlayer backgroundPlayer;
        /// <summary>
        /// Readonly fixes which dictionary instance is used, but entries can still be added and
        /// removed after construction.
        /// </summary>
        private readonly Dictionary<string, VideoPreparation> backgroundPreparations;
        private string backgroundKey;
        private bool backgroundClosing;
        private bool backgroundRemoving;
        private ImportProgress backgroundProgress;

        /// <summary>
        /// Internal, unlike the private fields around them, so other types in the same assembly can
        /// read these values; readonly stops them being reassigned after construction.
        /// </summary>
        internal readonly string root;
        internal readonly Settings settings;
        private readonly Controller controller;
        private readonly GameSession game;

        /// <summary>
        /// DispatcherTimer raises Tick on the UI dispatcher, so its handlers can touch controls
        /// directly; the same holds for every DispatcherTimer field in this class.
        /// </summary>
        private readonly DispatcherTimer timer;
        private readonly string[] args;
        private bool initialized;
        private bool launching;
        private bool previousRunning;
        private bool backingUp;
        private bool graphicsPreparing;
        internal readonly bool staticCapture;
        private MovieDecoderChoice movieDecoder;
        private int slowUiTick;
        private string artworkLoadKey;
        private Task artworkLoadTask;
        private string backdropGame;
        private bool backdropTransition;
        private readonly Dictionary<string, IImage> backdropArtwork;
        private readonly DispatcherTimer graphicsPreviewTimer;
        /// <summary>
        /// Stopwatch measures elapsed time monotonically, so changes to the wall clock do not
        /// disturb timings taken from it.
        /// </summary>
        private readonly Stopwatch graphicsPreviewClock;
        private readonly GameScenePreviewRenderer graphicsPreviewRenderer;
        private GamePreviewScene graphicsScene;
        private PreviewFrame graphicsPreviewFrame;
        private PreviewRenderOptions graphicsPreviewOptions;
        private PreviewRenderOptions graphicsPreviewPublishedOptions;
        private string graphicsPreviewSource;
        private int graphicsPreviewVersion;
        private int graphicsPreviewFrames;
        private double graphicsPreviewRenderMilliseconds;
        private double graphicsPreviewFps;
        private long graphicsPreviewLastPublish;
        private long graphicsPreviewNextFrame;
        private int graphicsPreviewCompositionPulses;
        private int graphicsPreviewBusyPulses;
        private int graphicsPreviewBudgetPulses;
        private int graphicsPreviewTimerPulses;
        private bool graphicsPreviewCompositionHooked;
        /// <summary>
        /// A queue hands values back first-in first-out, so the oldest recorded interval is always
        /// the first one dequeued.
        /// </summary>
        private readonly Queue<double> graphicsPreviewFrameIntervals;
        private bool graphicsPreviewBusy;
        private bool graphicsPreviewClosed;
        private bool graphicsPreviewFaulted;
        /// <summary>
        /// Nullable, so null means no time is set, which stays distinct from a time of zero.
        /// </summary>
        private double? graphicsPreviewTestTime;
        /// <summary>
        /// Not readonly, so this source can be swapped for a fresh one, whereas a cancelled source
        /// can never be reset.
        /// </summary>
        private CancellationTokenSource graphicsPreviewLoad;
        private DiscCheck discCheck;
        private bool checkingDisc;
        private int removalEstimateVersion;
        private CancellationTokenSource importCancellation;
        private bool closeAfterImport;
        private bool refreshingOriginalAssetOptions;
        private readonly Dictionary<string, string> originalAssetFolders;
        private string removalUiEdition;
        private bool refreshingGameSource;
        private bool inputUiUpdating;
        private bool captureArmed;
        private string deviceFingerprint;
        private string displayedDevice;
        private string captureTarget;
        /// <summary>
        /// A set stores each key at most once, so adding a key that is already held leaves the set
        /// unchanged.
        /// </summary>
        private readonly HashSet<Key> heldKeys;
        /// <summary>
        /// The anchor table below is scaled by this image's size. On artwork 400 by 300 pixels, Up
        /// at (0.22, 0.34) lands at (88, 102) and Start at (0.59, 0.43) lands at (236, 129). The
        /// table names sixteen controls, with Left and Right placed evenly either side of the
        /// Up–Down column at 0.22.
        /// </summary>
        private IImage controllerArtwork;
        // Where each PS2 control sits on the controller artwork, as fractions of its width and height.
        private static readonly Dictionary<string, Point> ControllerAnchors = new()
        {
            ["Up"] = new(0.22, 0.34), ["Left"] = new(0.16, 0.43), ["Right"] = new(0.28, 0.43), ["Down"] = new(0.22, 0.52),
            ["Triangle"] = new(0.78, 0.32), ["Square"] = new(0.71, 0.43), ["Circle"] = new(0.85, 0.43), ["Cross"] = new(0.78, 0.54),
            ["L1"] = new(0.23, 0.1), ["L2"] = new(0.2, 0.03), ["R2"] = new(0.8, 0.03), ["R1"] = new(0.77, 0.1),
            ["Select"] = new(0.41, 0.43), ["L3"] = new(0.36, 0.68), ["R3"] = new(0.64, 0.68), ["Start"] = new(0.59, 0.43),
        };
        private string controllerArtworkRequest;
        private readonly Dictionary<string, TextBlock> bindingValues;
        private readonly Dictionary<string, Polyline> bindingLeaders;
        private readonly Dictionary<string, Button> bindingButtons;
        private Image diagramImage;
        private string gameFontRequest;
        private bool gameFontLoaded;
        private FontFamily ownedGameFont;
        private bool logUiUpdating;
        private string manualLog;
        private string lastLogPath;
        /// <summary>
        /// A long, so the length of a log file over 2 GB still fits.
        /// </summary>
        private long lastLogLength;
        /// <summary>
        /// Until it is assigned, this holds DateTime.MinValue, so any real file write time compares
        /// later than it.
        /// </summary>
        private DateTime lastLogWrite;
        private int logRefreshVersion;
        private bool refreshingCards;
        private bool deletingCard;
        private MemoryCardOption cardToDelete;
        private bool modernCameraUpdating;
        private CheatGroup[] cheatGroups;
        private string cheatsGame;
        private bool refreshingCheats;
        private string modsGame;
        private List<InstalledAssetPak> installedAssetPaks;
        private readonly List<ModRow> modRows;
        private readonly HashSet<string> expandedModOptions;
        private readonly Dictionary<string, string> modSeedDrafts;
        private bool updatingModState;
        private bool deletingMod;
        private bool gameNavigationAvailable;
        /// <summary>
        /// Holds eight page names in a fixed order, from Graphics at index 0 to Developer at index
        /// 7.
        /// </summary>
        private static readonly string[] GamePages = { "Graphics", "Audio", "Controller", "Saves", "Coop", "Mods", "Cheats", "Developer" };
        private string currentPage;
        private bool pageTransition;
        private bool animatePage;
        private double playScrollOffset;
        private int pageTransitionVersion;

        private readonly HostedServer hostedServer;
        private bool serverStarting;
        private CancellationTokenSource accountPreparation;
        private string preparedAccount;
        private LanDiscovery.Responder lanResponder;
        private CancellationTokenSource gameSearch;
        private readonly HashSet<string> searchedGameEditions;
        /// <summary>
        /// Not readonly, so the lookup can be replaced after construction. It takes a cancellation
        /// token and a string and yields a task that resolves to the games it found.
        /// </summary>
        private Func<CancellationToken, string, Task<List<LanDiscovery.Game>>> gameSearchLookup;
        private string onlineEdition;
        private List<LanDiscovery.Game> foundGames;
        private bool portsForwarded;
        private CancellationTokenSource publicLookup;
        private string internetAddress;
        private bool internetLookupAttempted;
        /// <summary>
        /// Also replaceable after construction. The token passed in lets a lookup that is still
        /// running be cancelled.
        /// </summary>
        private Func<CancellationToken, Task<string>> publicAddressLookup;

        private const string ReleasesUrl = "https://updates.example/reo/releases";
        /// <summary>
        /// This is 10L × 1024 × 1024 × 1024 = 10,737,418,240 bytes, or 10 GiB. The L suffix makes
        /// the product a long, because the same product in int would exceed int.MaxValue
        /// (2,147,483,647) and fail to compile as a constant.
        /// </summary>
        private const long SetupSpace = 10L * 1024 * 1024 * 1024;
        private string[] graphicsCards;
        private NextAction nextAction;
        private string readinessStatus;
        private readonly Dictionary<string, DiscCheck> readinessDiscChecks;
        private readonly DispatcherTimer colorSaveTimer;
        private string performanceNotified;
        private string performanceErrorNotified;

        private readonly DispatcherTimer statusToastTimer;
        private long statusAssignedAt;
        private bool statusToastShown;

        private bool storageChanging;

        private string storageMessage;

        /// <summary>
        /// Readonly, so a single source serves the whole life of the window. Once it is cancelled
        /// it cannot be reset, unlike updateCancellation, which can be replaced.
        /// </summary>
        private readonly CancellationTokenSource artworkCancellation;
        private bool artworkDownloading;
        private bool artworkDownloadStarted;
        private LauncherRelease availableUpdate;
        private CancellationTokenSource updateCancellation;
        private bool updating;
        private bool updateRestarting;
        private bool checkingUpdate;
        private Rect restoreBounds;

        private Size frameExtra;
        // Resource keys that name a style class rather than a resource.
        private static readonly HashSet<string> StyleKeys = new() { "Hint", "ModOption", "ModOptionsDropdown", "CoopGameChoice", "ControllerBindingButton" };
        /// <summary>
        /// These are the Win32 message identifiers 561 and 562, which a window receives when a
        /// modal move or resize loop starts and ends. They are declared as uint to match the
        /// unsigned message type.
        /// </summary>
        private const uint WM_ENTERSIZEMOVE = 0x0231;
        private const uint WM_EXITSIZEMOVE = 0x0232;
    }
}
