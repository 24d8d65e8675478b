/*
 * Runs a BepInEx plugin that binds the fish pond's settings, installs Harmony patches, saves the
 * server's pond population to a pipe-delimited text file and drives all periodic work from Unity's
 * frame callbacks. Awake binds every ConfigEntry, sets the file paths, fills pondWantedPrefabs
 * with stable hashes of the network fish and feed prefabs, and subscribes feed-item registration
 * to Jotunn's vanilla-prefab event. Update runs each timed pass off its own Time.unscaledTime
 * deadline, and the server passes need a loaded serverPond. Most of them pause while a pond reset
 * waits for a fresh scan or checks its deletions. LoadState and SaveState share one line format
 * keyed by the first field. OnDestroy removes the hooks and patches, saves server data and frees
 * generated textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using Tallavia.FishFarming.Core;
using UnityEngine;

namespace Tallavia.FishFarming.Valheim
{
    [BepInPlugin("tallavia.valheim.fishfarming", "FishingPond", "2.2.2")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed partial class FishFarmingPlugin : BaseUnityPlugin
    {
    private ConfigEntry<string> allowedPlayerIds;
    private ConfigEntry<bool> allowValheimAdmins;
    /// <summary>
    /// Set to true straight away for the host in RequestPondManagerAccess. A remote client has no
    /// such shortcut, and CanManagePond depends on this flag.
    /// </summary>
    private bool managerPermissionGranted;
    /// <summary>
    /// Set while an access request is in flight, so extra hotkey presses do not send duplicate
    /// requests to the server.
    /// </summary>
    private bool managerPermissionPending;
    /// <summary>
    /// Each routed RPC is matched by its exact name string. Changing one name breaks the pairing
    /// with any peer that still uses the old string.
    /// </summary>
    private const string ManagerAccessRequest = "FISH_POND_v5_AccessRequest";
    private const string ManagerAccessReply = "FISH_POND_v5_AccessReply";
    private const string SnapshotRequest = "TALLAVIA_FISH_v2_GetSnapshot";
    private const string SnapshotResponse = "TALLAVIA_FISH_v2_Snapshot";
    private const string CatchPermitRequest = "TALLAVIA_FISH_v4_CatchPermitRequest";
    private const string CatchPermitReply = "TALLAVIA_FISH_v4_CatchPermitReply";
    /// <summary>
    /// Update pushes this 1 second ahead each time it prunes, so the server prunes catch leases at
    /// most once per second.
    /// </summary>
    private float nextCatchLeasePrune;
    private const string ZoneEditRequest = "TALLAVIA_FISH_v3_EditZone";
    private const string ZoneEditReply = "TALLAVIA_FISH_v3_EditZoneReply";
    private bool resetAwaitingConfirmation;
    /// <summary>
    /// While set, Update waits for a complete fresh sector scan before calling PerformPondReset. If
    /// resetPendingDeadline passes first, the requester is told the reset was denied.
    /// </summary>
    private bool resetExecutionPending;
    private long resetRequesterPeer;
    private float resetPendingDeadline;
    /// <summary>
    /// While set, Update calls VerifyAndFinishPondReset once nextResetDeletionVerification is due.
    /// Together with resetExecutionPending, it pauses the fish, feed, stack, offspring and growth
    /// passes.
    /// </summary>
    private bool resetDeletionVerificationPending;
    private float nextResetDeletionVerification;
    private float resetDeletionDeadline;
    private bool resetRescanRequested;
    private int resetFishTargetCount;
    private long resetFinalRequesterPeer;
        /// <summary>
        /// Created in Awake with the plugin's own id, so OnDestroy can remove just this plugin's
        /// patches with UnpatchSelf.
        /// </summary>
        private Harmony harmony;

        // Permanent identity saved on the ZDO: origin pond id and the world's isolation key.
        private const string OriginPondKey = "tallavia.ff.origin.pond";
        private const string OriginWorldKey = "tallavia.ff.origin.world";
        private string currentWorldKey;
        private string zonePath;
        /// <summary>
        /// OnDestroy saves the world zone only when this is set on the server. This keeps an
        /// unloaded zone from being written out.
        /// </summary>
        private bool worldZoneLoaded;
        private ConfigEntry<float> uiScale;
        private ConfigEntry<bool> showTechnicalDiagnostics;
        private ConfigEntry<bool> showPondHud;
        private ConfigEntry<bool> showPopulationToasts;
        private ConfigEntry<float> pondHudDistance;
        private ConfigEntry<float> messageCooldown;
        private bool populationBaselineReady;

        private ConfigEntry<float> pondHudScale;
        private ConfigEntry<float> pondHudGap;
        private bool hudZoneKnown;
        private Vector3 hudZoneCenter;
        private float hudZoneRadius;
        private float hudZoneHeight;

        // Shoreline indicator. This intentionally lives only in the local client process and
        // never affects fishing/stocking decisions.
        private ConfigEntry<bool> showPondBoundary;
        private ConfigEntry<float> boundaryLineWidth;
        private ConfigEntry<float> boundaryLineHeight;
        private LineRenderer pondBoundaryLine;
        private GameObject pondBoundaryObject;
        private Material pondBoundaryMaterial;
        private float nextBoundaryVisualTick;
        // Fishing: prevents the final breeding pair from being caught / stolen.
        private ConfigEntry<bool> protectLastBreedingPair;

        private ConfigEntry<bool> containFish;
        private ConfigEntry<float> containmentInset;
        private ConfigEntry<float> containmentAboveWaterTolerance;
        private ConfigEntry<float> containmentStrandingGrace;
        private ConfigEntry<float> containmentTickSeconds;
        private ConfigEntry<float> fishListRefreshSeconds;
        /// <summary>
        /// Deadlines like this one are compared with Time.unscaledTime, so they still work when
        /// game time is scaled or paused.
        /// </summary>
        private float nextFishListRefresh;
        private float nextZoneSignatureRefresh;
        private float nextContainmentCheck;
        private float nextContainmentPrune;
        private ConfigEntry<float> noticeStabilitySeconds;
        private float nextPondMessageAt;
        private float reserveMessagePriorityUntil;
        private GUIStyle hudHeadingStyle;
        private GUIStyle hudLineStyle;
        private GUIStyle hudHintStyle;
        private GUIStyle hudBoxStyle;
        private Texture2D hudBackground;
        /// <summary>
        /// Holds the ZNet instance at registration. Update compares it with ZNet.instance to tell
        /// that the world session ended or changed.
        /// </summary>
        private ZNet registeredZNet;
        private ConfigEntry<bool> allowLegacyMigration;

        private int ownedFishPresent;
        private int removedOwnedFishSinceLoad;
        private bool pickupGuardInstalled;
        private ConfigEntry<KeyCode> hotkey;
        private ConfigEntry<string> pondId;
        private ConfigEntry<bool> zoneEnabled;
        private ConfigEntry<float> zoneX;
        private ConfigEntry<float> zoneY;
        private ConfigEntry<float> zoneZ;
        private ConfigEntry<float> zoneRadius;
        private ConfigEntry<float> zoneHeight;
        /// <summary>
        /// Once set, Update watches for a change of ZNet and then resets the session. Until then,
        /// TryRegister is retried every 2 seconds.
        /// </summary>
        private bool registered;
        private bool visible;
        private bool cursorStateCaptured;
        private bool jotunnInputBlocked;
        private CursorLockMode previousCursorLockMode;
        private bool previousCursorVisible;
        /// <summary>
        /// Gates every server-only pass in Update and every save in OnDestroy.
        /// </summary>
        private bool isServer;
        /// <summary>
        /// Next time Update may call TryRegister, kept 2 seconds after each attempt.
        /// </summary>
        private float nextRegistrationTry;
        /// <summary>
        /// Next periodic SaveState. It is set 30 seconds ahead on each save and runs even while a
        /// reset is pending.
        /// </summary>
        private float saveCheck;
        private float nextWorldGrowthTick;
        /// <summary>
        /// Next fish scan. It is spaced by FishScanIntervalSeconds clamped to 0.75..10 seconds, so
        /// a config value of 0.2 still gives 0.75.
        /// </summary>
        private float nextScan;
        private ConfigEntry<float> dedicatedZdoScanInterval;
        private float nextDedicatedFeedWarning;
        private int lastNetworkFishCandidates;
        private int lastNetworkFeedCandidates;
        private bool zdoScanReady;
        private float nextZdoDiagnosticLog;
        /// <summary>
        /// While true on the server, Update calls RefreshPondSectorCache every frame to move the
        /// sector build forward, on top of the timed passes.
        /// </summary>
        private bool sectorBuildInProgress;
        private int sectorNextX;
        private int sectorNextY;
        private int sectorMinY;
        private int sectorMaxX;
        private int sectorMaxY;
        private float sectorBuildWorstMs;
        /// <summary>
        /// Bound with a 1 default. The description advises 1..3, but Awake applies no range to it.
        /// </summary>
        private ConfigEntry<int> sectorsPerFrame;

        // Sustained performance. Recompute sector cache on a calm cadence (not every client tick)
        // and run only the pass that is actually due.
        private float nextPondSectorRefresh;
        private float nextFishingFloatRefresh;
        private float nextCastReserveProbe;
        private int pondSectorCandidateCount;
        private bool pondSectorCacheValid;
        private float lastPondSectorScanMs;
        private float worstPondSectorScanMs;
        private int pondSectorScanCount;
        private ConfigEntry<float> pondSectorRefreshSeconds;
        /// <summary>
        /// A query slower than this many milliseconds switches the cache to a longer interval, as
        /// the setting's description states.
        /// </summary>
        private ConfigEntry<float> slowSectorQueryThresholdMs;
        private float nextSlowQueryNotice;

        private ConfigEntry<bool> skipDistantPondScans;
        private ConfigEntry<float> pondScanActivationDistance;
        /// <summary>
        /// Next feed pass. It is spaced by FeedScanIntervalSeconds clamped to 0.5..10 seconds,
        /// separately from the fish scan.
        /// </summary>
        private float nextFeedScan;
        /// <summary>
        /// Next thrown-fish-stack pass, on a fixed 1 second cadence.
        /// </summary>
        private float nextFishStackScan;

        /// <summary>
        /// ZDO key names used to record a fish stack's child, original count and attempt state.
        /// </summary>
        private const string FishStackChildKey = "tallavia.ff.stack.child";
        private const string FishStackSourceCountKey = "tallavia.ff.stack.original";
        private const string FishStackAttemptKey = "tallavia.ff.stack.attempted";
        private string fishStackLedgerPath;
        private bool fishStackLedgerReady;
        private ConfigEntry<float> feedScanInterval;
        private ConfigEntry<float> feedSettleSeconds;
        private ConfigEntry<bool> floatFeedItems;
        private float nextVisualFeedRefresh;
        private float nextVisualFeedTick;
        /// <summary>
        /// Next scheduled snapshot broadcast time.
        /// </summary>
        private float nextSnapshotBroadcast;
        private bool itemsRegistered;
        private bool feedBinRegistered;
        private const string FeedBinPrefab = "tallavia_ff_feed_bin";

        // Restart-safe anti-dupe ledger: feed consumed before the server restarts must not
        // become a second non-despawning ground item when the stale drop is re-discovered.
        private string feedLedgerPath;
        private bool feedLedgerReady;
        private int floatingFeedDrops;
        private ConfigEntry<float> surfaceOffset;
        /// <summary>
        /// Its stable hash is added to pondWantedPrefabs in Awake. That lets sector queries pick up
        /// thrown feed alongside the fish.
        /// </summary>
        private const string MixedFeedPrefab = "tallavia_ff_balanced_fish_feed";
        private const string FeedGuidePrefab = "tallavia_ff_pondkeepers_guide";
        private const string CarrotPowderPrefab = "tallavia_ff_carrot_powder";
        private const string TurnipPowderPrefab = "tallavia_ff_turnip_powder";
        private const string OnionPowderPrefab = "tallavia_ff_onion_powder";
        /// <summary>
        /// Next client snapshot refresh. Update spaces these 2, 3 or 12 seconds apart depending on
        /// distance and whether the panel is open.
        /// </summary>
        private float nextClientSnapshot;
        /// <summary>
        /// Next release check. It is spaced by ReleaseIntervalSeconds, but never less than 5
        /// seconds.
        /// </summary>
        private float nextOffspringRelease;
        private ConfigEntry<int> maxPhysicalReleasesPerSpeciesPerHour;
        private ConfigEntry<bool> autoReleaseOffspring;
        private ConfigEntry<int> maxLiveFish;
        private ConfigEntry<float> areaPerFish;
        private ConfigEntry<int> maximumPondCapacity;
        private int calculatedPondCapacity;
        private int pondOccupiedSpaces;
        private ConfigEntry<bool> requireLiveBreedersForRelease;
        private ConfigEntry<float> offspringInterval;
        /// <summary>
        /// Clamps the config value again when read. For example, 0 gives 1 and 20000 gives 10000,
        /// so callers always see a value in 1..10000.
        /// </summary>
        private int EffectiveFeedCapacity { get { return Mathf.Clamp(maxFeed.Value, 1, 10000); } }

        private bool vanillaBitePatchInstalled;
        /// <summary>
        /// Static reference to the live plugin. OnDestroy clears it only if it still points at this
        /// instance, so a newer instance is not cleared.
        /// </summary>
        private static FishFarmingPlugin activeInstance;
        private float nextRegistrySave;
        /// <summary>
        /// Marks unsaved registry changes. These are written at most every 5 seconds during
        /// fish-scan passes, and once more in OnDestroy on the server.
        /// </summary>
        private bool registryDirty;
        private string breederPath;
        private bool breederRecordsLoaded;
        private ConfigEntry<int> maxFeed;
        private ConfigEntry<double> eggIntervalMultiplier;
        private ConfigEntry<int> feedUnitsPerEgg;
        private ConfigEntry<double> maturityMultiplier;
        private long simulationOffsetTicks;
        /// <summary>
        /// Server pond state. While it is null, Update skips every server pass, including the 30
        /// second save. LoadState returns null when the save file cannot be parsed.
        /// </summary>
        private PondPopulation serverPond;
        /// <summary>
        /// Initial path is set in Awake. SaveState writes savePath.tmp next to it and keeps
        /// savePath.bak as the previous copy.
        /// </summary>
        private string savePath;
        private int tab;
        private GUIStyle boxStyle;
        private GUIStyle windowStyle;
        private GUIStyle menuPanelStyle;
        private GUIStyle cardStyle;
        private GUIStyle groupTitleStyle;
        private GUIStyle activeTabStyle;
        private GUIStyle actionButtonStyle;
        private GUIStyle subtleStyle;
        private Texture2D panelTexture;
        private Texture2D menuTexture;
        private Texture2D buttonTexture;
        private Texture2D activeTexture;
        private GUIStyle headingStyle;
        private GUIStyle detailStyle;
        private GUIStyle tabStyle;
        private GUIStyle titleStyle;
        private Texture2D backgroundTexture;
        private Texture2D ornateWindowTexture;
        private Texture2D ornateHudTexture;
        private string registryPath;
        private string registryPondId;
        private bool registryLoaded;
        private Vector2 contentScroll;
        /// <summary>
        /// Thirteen prefab names. Awake hashes each with GetStableHashCode into pondWantedPrefabs
        /// for the networked pond scans.
        /// </summary>
        private static readonly string[] NetworkFishPrefabs = { "Fish1", "Fish2", "Fish3", "Fish4", "Fish5", "Fish6", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12", "Fish4_cave" };
        private readonly PondEngine engine = new PondEngine();
        /// <summary>
        /// Initial panel rectangle: 1080 by 740 pixels, placed 12 pixels from the top-left corner.
        /// </summary>
        private Rect window = new Rect(12f, 12f, 1080f, 740f);
        /// <summary>
        /// Update replaces this with a timeout message when a snapshot request gets no answer
        /// within 8 seconds.
        /// </summary>
        private string status = "Waiting for pond state...";
        private string snapshot = "";
        private string zoneInfo = "";
        private string observed = "";
        private string registeredSummary = "";
        private string registrationStatus = "";
        private string breedingStatus = "";
        private string offspringStatus = "";
        private string feedStatus = "";
        private string resetStatus = "";
        private string diagnosticStatus = "";
        private string remoteZoneStatus = "Mark polygon corners by walking along the shore.";
        private string zonePersistenceStatus = "World zone not loaded.";
        private readonly string simulationMessage = "";
        private string resetBackupDirectory = "";
        private string lastReleasedSpecies = "";
        private string lastPopulationSignature = "";
        private string lastZoneSignature = "";
        private string lastContainmentZoneSignature = "";
        private string lastBoundaryVisualShape = "";
        private float lastAccessDeniedNotice;
        private float lastReserveNotice;
        private float localResetExpiresAt;
        /// <summary>
        /// A value of -1 means no snapshot has been received yet. Update compares it with
        /// snapshotRequestSentAt to detect a timeout.
        /// </summary>
        private float lastSnapshotReceivedAt = -1f;
        /// <summary>
        /// A value of -1 means no request has been sent yet, which keeps the timeout check in
        /// Update from firing.
        /// </summary>
        private float snapshotRequestSentAt = -1f;
        /// <summary>
        /// The -1 values on these fields mean "not known yet" rather than a real count or frame.
        /// </summary>
        private int lastSectorQueryFrame = -1;
        private int lastNotifiedFood = -1;
        private int hudFeed = -1;
        private int hudFeedCapacity = -1;
        private int hudPondCapacity = -1;
        private int hudSecondsToCycle = -1;
        /// <summary>
        /// Starts as an empty array rather than null, so code can loop over it before the first
        /// refresh.
        /// </summary>
        private Fish[] cachedFishList = new Fish[0];
        private FishingFloat[] cachedFishingFloats = new FishingFloat[0];
        private ItemDrop[] cachedVisualFeed = new ItemDrop[0];
        private readonly List<Vector2> pondVertices = new List<Vector2>();
        private readonly List<Vector2> hudVertices = new List<Vector2>();
        private readonly List<ZDO> networkZdos = new List<ZDO>();
        private readonly List<ZDO> pendingSectorZdos = new List<ZDO>();
        private readonly List<ZDO> pondSectorScratch = new List<ZDO>();
        private readonly List<ZDO> pondSectorZdos = new List<ZDO>();
        /// <summary>
        /// Buckets of ZDOs keyed by the prefab hash. These are the same int hashes that
        /// pondWantedPrefabs holds.
        /// </summary>
        private readonly Dictionary<int, List<ZDO>> pondSectorPrefabs = new Dictionary<int, List<ZDO>>();
        /// <summary>
        /// Filled once in Awake with the hashes of NetworkFishPrefabs plus MixedFeedPrefab.
        /// </summary>
        private readonly HashSet<int> pondWantedPrefabs = new HashSet<int>();
        private readonly HashSet<int> inspectedLocalCastFloats = new HashSet<int>();
        private readonly List<ZDOID> resetDeleteTargets = new List<ZDOID>();
        private readonly Queue<string> pendingPondMessages = new Queue<string>();
        /// <summary>
        /// String-keyed sets and maps here use StringComparer.Ordinal, so keys match exact
        /// characters with no culture or case folding.
        /// </summary>
        private readonly HashSet<string> activatedBreeders = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> containmentSeen = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> creditedDropIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> ownedSeenPreviously = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> hudActiveBreederSpecies = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> hudBreedingSpecies = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> registeredFish = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> presentRegisteredFish = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> presentUnregisteredFish = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> lastStablePresentFish = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> hudGrowthStages = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> physicalCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> permittedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> hudCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> hudRegisteredBreederCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> lastNotifiedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> changePendingCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> speciesSpaceQuotas = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> observedFishQuality = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> missingFishScans = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> fishStackOriginal = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> fishStackAttempts = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> fishStackFirstSeen = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> feedDropFirstSeen = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> changePendingSince = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> clientCatchPermits = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> pendingCatchRequests = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> strandedFishSince = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> remoteFeedOwnershipAttempts = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> pendingCatchFromRod = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly Dictionary<string, Vector3> lastSafeFishPositions = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<double>> recentPhysicalReleases = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        /// <summary>
        /// The lease is a class, so a lease fetched from this map can be changed in place without
        /// storing it again.
        /// </summary>
        private readonly Dictionary<string, CatchLease> catchLeases = new Dictionary<string, CatchLease>(StringComparer.Ordinal);
        private readonly Dictionary<long, float> nextAdminEdit = new Dictionary<long, float>();
        private readonly Dictionary<long, float> nextSnapshotReply = new Dictionary<long, float>();
        private readonly Dictionary<long, float> pendingResetConfirmations = new Dictionary<long, float>();

        /// <summary>
        /// A fish's catch lease; a class, so a renewal through TryGetValue changes the stored lease.
        /// </summary>
        private sealed class CatchLease
        {
            /// <summary>
            /// The lease data: the peer, the species and an expiry time.
            /// </summary>
            public long Peer;
            public string Species;
            public float ExpiresAt;
        }

        /// <summary>
        /// Reads the pond saved at savePath. No file gives a new pond under the configured PondId;
        /// a file that cannot be read gives null, so the pond stays uninitialised.
        /// </summary>
        private PondPopulation LoadState()
        {
            // Starts from the configured PondId, so a missing file gives an empty pond under that
            // id. A POND line in the file overrides it.
            PondPopulation pond = new PondPopulation { PondId = pondId.Value };
            if (!File.Exists(savePath)) return pond;
            try
            {
                // Invariant culture matches SaveState. A saved "1.5" therefore parses the same on
                // a machine whose locale uses a decimal comma.
                CultureInfo inv = CultureInfo.InvariantCulture;
                foreach (string line in File.ReadAllLines(savePath))
                {
                    // The first field is the record tag. Unknown tags fall through the switch and
                    // are ignored. A line with too few fields throws, and the catch below handles
                    // it.
                    string[] p = line.Split('|');
                    switch (p[0])
                    {
                        // Substring(5) drops the five characters "POND|" and keeps the rest whole.
                        // For example, "POND|Harbor|A" gives the id "Harbor|A".
                        case "POND": pond.PondId = line.Substring(5); break;
                        case "CAPACITY": pond.Capacity = int.Parse(p[1], inv); break;
                        case "REVISION": pond.Revision = long.Parse(p[1], inv); break;
                        case "SIMULATED": pond.LastSimulatedUtcTicks = long.Parse(p[1], inv); break;
                        case "WORLDSECONDS": pond.LastWorldSeconds = double.Parse(p[1], inv); break;
                        case "FEED": pond.Feed = int.Parse(p[1], inv); break;
                        // bool.Parse accepts the "True"/"False" text that SaveState writes with
                        // bool.ToString.
                        case "BALANCED": pond.BalancedModelInitialized = bool.Parse(p[1]); break;
                        // Fields are read as Eggs, Fry, Juveniles, Adults, in the same order
                        // SaveState writes them. A later line for the same species replaces an
                        // earlier one.
                        case "SPECIES": pond.Species[p[1]] = new SpeciesStock { SpeciesId = p[1], Eggs = int.Parse(p[2], inv), Fry = int.Parse(p[3], inv), Juveniles = int.Parse(p[4], inv), Adults = int.Parse(p[5], inv) }; break;
                        // Stores the species' spawn progress in days. A repeated species key
                        // overwrites the earlier value.
                        case "SPAWN": pond.SpawnProgressDays[p[1]] = double.Parse(p[2], inv); break;
                        case "COHORT":
                            // The list is created on the first COHORT line of a species. Later
                            // lines append, so cohort order follows the file.
                            if (!pond.OffspringCohorts.TryGetValue(p[1], out List<FishCohort> cohorts)) pond.OffspringCohorts[p[1]] = cohorts = new List<FishCohort>();
                            // Arguments are passed in the order SaveState writes count, age in
                            // days and quality.
                            cohorts.Add(new FishCohort(int.Parse(p[2], inv), double.Parse(p[3], inv), int.Parse(p[4], inv))); break;
                        case "MATURE":
                            // Each MATURE line adds one quality value to its species' list, so
                            // duplicate values are kept as separate entries.
                            if (!pond.MatureOffspringQualities.TryGetValue(p[1], out List<int> qualities)) pond.MatureOffspringQualities[p[1]] = qualities = new List<int>();
                            qualities.Add(int.Parse(p[2], inv)); break;
                    }
                }
                return pond;
            }
            catch (Exception ex)
            {
                // Any bad line or number aborts the whole load. The partly filled pond is thrown
                // away instead of being returned half-read.
                Logger.LogError("Pond state read failed; pond not initialised: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Writes serverPond in the line format LoadState reads. It dereferences serverPond, so
        /// callers check that it is not null first, as Update and OnDestroy do.
        /// </summary>
        private void SaveState()
        {
            PondPopulation pond = serverPond;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Header lines come first. Doubles use the "R" round-trip format, so a value like 0.1
            // reloads as exactly the same double.
            List<string> lines = new List<string> { "POND|" + pond.PondId, "CAPACITY|" + pond.Capacity.ToString(inv), "REVISION|" + pond.Revision.ToString(inv), "SIMULATED|" + pond.LastSimulatedUtcTicks.ToString(inv), "WORLDSECONDS|" + pond.LastWorldSeconds.ToString("R", inv), "FEED|" + pond.Feed.ToString(inv), "BALANCED|" + pond.BalancedModelInitialized.ToString() };
            // Writes one SPECIES line per species, with the four stage counts in the order
            // LoadState expects.
            foreach (SpeciesStock stock in pond.Species.Values) lines.Add("SPECIES|" + stock.SpeciesId + "|" + stock.Eggs.ToString(inv) + "|" + stock.Fry.ToString(inv) + "|" + stock.Juveniles.ToString(inv) + "|" + stock.Adults.ToString(inv));
            foreach (KeyValuePair<string, double> spawn in pond.SpawnProgressDays) lines.Add("SPAWN|" + spawn.Key + "|" + spawn.Value.ToString("R", inv));
            // One COHORT line per cohort, grouped by species, so LoadState rebuilds the same lists
            // in the same order.
            foreach (KeyValuePair<string, List<FishCohort>> species in pond.OffspringCohorts)
                foreach (FishCohort cohort in species.Value) lines.Add("COHORT|" + species.Key + "|" + cohort.Count.ToString(inv) + "|" + cohort.AgeDays.ToString("R", inv) + "|" + cohort.Quality.ToString(inv));
            foreach (KeyValuePair<string, List<int>> species in pond.MatureOffspringQualities)
                foreach (int quality in species.Value) lines.Add("MATURE|" + species.Key + "|" + quality.ToString(inv));
            try
            {
                // Writing to a separate .tmp file first means a failure mid-write leaves the last
                // good save untouched.
                File.WriteAllLines(savePath + ".tmp", lines.ToArray());
                // File.Replace swaps the new file in and keeps the old one as .bak. It needs an
                // existing target, so the first save uses Move instead.
                if (File.Exists(savePath)) File.Replace(savePath + ".tmp", savePath, savePath + ".bak");
                else File.Move(savePath + ".tmp", savePath);
            }
            catch (Exception ex)
            {
                // A failed save is only logged. The periodic 30 second save in Update tries again.
                Logger.LogError("Could not save pond state: " + ex);
            }
        }

        /// <summary>
        /// Runs once at plugin load, before any world exists. It only binds settings, sets paths
        /// and installs hooks. All world work waits for Update and TryRegister.
        /// </summary>
        private void Awake()
        {
            // Published first so that static callbacks can reach the plugin through activeInstance
            // once the patches are in place.
            activeInstance = this;
            allowedPlayerIds = Config.Bind("Access", "AllowedPlayerIDs", "",
                "SERVER CONFIG ONLY: comma/semicolon separated SteamID64 or platform identity (Steam_765...). Use the peer identity from the dedicated-server log; never use character names as proof of identity. Empty = adminlist-only.");
            allowValheimAdmins = Config.Bind("Access", "AllowValheimAdmins", true,
                "Permit authenticated Valheim adminlist.txt users to administer the pond in addition to AllowedPlayerIDs.");
            // The AcceptableValueRange limits are attached to the ConfigDescription, so the config
            // manager knows each setting's valid span.
            eggIntervalMultiplier = Config.Bind("Breeding", "EggIntervalMultiplier", 1.0, new ConfigDescription(
                "All species retain their unique egg intervals; multiply each by this factor. 0.5 = twice as frequent; 2 = half as frequent.",
                new AcceptableValueRange<double>(0.25, 10.0)));
            maturityMultiplier = Config.Bind("Breeding", "MaturityDaysMultiplier", 1.0, new ConfigDescription(
                "Scale each species' egg-to-adult time; existing cohorts keep their accumulated age.",
                new AcceptableValueRange<double>(0.25, 10.0)));
            feedUnitsPerEgg = Config.Bind("Feeding", "FeedUnitsPerEgg", 1,
                new ConfigDescription("Prepaid feed units consumed per newly laid egg; existing offspring never need a second payment.",
                    new AcceptableValueRange<int>(1, 20)));
            allowLegacyMigration = Config.Bind("Persistence", "ImportLegacyFilesOnce", false,
                "Only enable ONCE in the existing world to copy v0.6.2 saves to this world's isolated folder. Automatically reverts to false.");
            autoReleaseOffspring = Config.Bind("Offspring", "AutoRelease", true,
                "Release one mature virtual surplus adult as a real fish at a time, on the authoritative host only.");
            requireLiveBreedersForRelease = Config.Bind("Safety", "RequireTwoLiveBreedersBeforeRelease", true,
                "Do not create physical offspring unless two living registered parent fish of the species are currently observed.");
            // Limited to 2..256 through its range, the same span as MaximumTotalFishV2.
            maxLiveFish = Config.Bind("Offspring", "MaxLoadedPondFishV2", 100,
                new ConfigDescription("Physical swimming-fish limit. Existing fish are never deleted. Use cautiously on busy servers.", new AcceptableValueRange<int>(2, 256)));
            areaPerFish = Config.Bind("Ecology", "AreaSquareMetersPerFishV2", 1.0f,
                new ConfigDescription("Horizontal pond surface area in m2 per ecological slot (live fish, eggs, fry and mature pending).", new AcceptableValueRange<float>(0.25f, 100.0f)));
            maximumPondCapacity = Config.Bind("Ecology", "MaximumTotalFishV2", 256,
                new ConfigDescription("Hard cap on total ecological slots across all stages, limited further by pond surface area.", new AcceptableValueRange<int>(2, 256)));
            // No range is attached here. Update applies Mathf.Max(5, value), so a setting of 2
            // still gives a 5 second spacing.
            offspringInterval = Config.Bind("Offspring", "ReleaseIntervalSeconds", 5f, "Delay between physical adult release checks; 5 seconds by default. World-time species caps still apply.");
            maxPhysicalReleasesPerSpeciesPerHour = Config.Bind("Offspring", "MaxReleasesPerSpeciesPerHour", 6, "Maximum physical mature offspring released per species per Valheim world hour; existing saved config values take precedence.");
            protectLastBreedingPair = Config.Bind("Fishing", "ProtectLastBreedingPair", false,
                "When false (default), players can catch/pick up ALL pond fish, including the final two of any species. When true, keep the final breeding pair.");
            containFish = Config.Bind("Containment", "Enabled", true,
                "Keep networked fish already observed inside this pond from crossing its boundary. Install the same mod on every fish-owning client.");
            containmentInset = Config.Bind("Containment", "InsideMarginMeters", 0.65f,
                "Minimum shoreline clearance for recording safe underwater return points.");
            containmentAboveWaterTolerance = Config.Bind("Containment", "AboveWaterToleranceMeters", 0.75f,
                "Still-water clearance before considering a fish stranded. 0.25..3 meters.");
            containmentStrandingGrace = Config.Bind("Containment", "StrandingGraceSeconds", 1.5f,
                "Time above water before rescuing a fish; brief jumps and waves are allowed. 0.5..10 seconds.");
            // Update clamps this to 0.1..1 seconds before scheduling each containment pass.
            containmentTickSeconds = Config.Bind("Performance", "ContainmentTickSeconds", 0.2f,
                "Seconds between fish containment passes. Default 0.20 (5 Hz), instead of the previous 0.05 (20 Hz). Range 0.10..1.0.");
            sectorsPerFrame = Config.Bind("Performance", "MaxSectorsPerFrame", 1,
                "Max pond sectors queried per Unity frame (1..3). Default one protects building/terrain streaming.");
            pondSectorRefreshSeconds = Config.Bind("Performance", "PondSectorRefreshSeconds", 2f,
                "Minimum time between one bounded ZDO sector query for ALL pond fish and feed. Range 1-10 seconds.");
            slowSectorQueryThresholdMs = Config.Bind("Performance", "SlowSectorQueryThresholdMs", 8f,
                "If a pond sector query takes longer than this, use a longer cache interval (5 seconds) to protect world loading.");
            skipDistantPondScans = Config.Bind("Performance", "SkipScansWhenNoPlayersNearPond", true,
                "Avoid pond ZDO scans when nobody is within the pond's observer range. Helps remote-base streaming.");
            pondScanActivationDistance = Config.Bind("Performance", "PondObserverDistanceMeters", 140f,
                "Distance from the pond boundary to a connected player required to scan networked pond objects.");
            // Update clamps this to 0.75..10 seconds when it schedules the next fish scan.
            dedicatedZdoScanInterval = Config.Bind("Performance", "FishScanIntervalSeconds", 2f,
                "Server fish ZDO scan interval (0.75-10 sec). Lower values update counters faster but cost more CPU.");
            // Update clamps this to 0.5..10 seconds when it schedules the next feed scan.
            feedScanInterval = Config.Bind("Performance", "FeedScanIntervalSeconds", 0.75f,
                "Server feed ZDO scan interval (0.5-10 sec), separate from fish scanning.");
            feedSettleSeconds = Config.Bind("Feeding", "FeedSettleSeconds", 0.75f,
                "Seconds after server first sees a dropped feed object before it is consumed (0.5-5).");
            floatFeedItems = Config.Bind("Feeding", "FloatFeedItems", true,
                "Keep owned dropped Balanced Fish Feed visible near the water surface while awaiting consumption.");
            fishListRefreshSeconds = Config.Bind("Performance", "FishListRefreshSeconds", 2.5f,
                "Seconds between expensive Unity-wide fish enumeration calls. Range 0.5..5.0.");
            surfaceOffset = Config.Bind("Feeding", "SurfaceOffsetY", 0.2f, "Floating feed position relative to pond center Y. Mark pond center near water level.");
            // Range 1..10000. EffectiveFeedCapacity clamps to the same span again when the value
            // is read.
            maxFeed = Config.Bind("Feeding", "MaxFeedUnits", 100, new ConfigDescription("Server pond-food storage capacity in units; default 100.", new AcceptableValueRange<int>(1, 10000)));
            uiScale = Config.Bind("Client", "PanelScale", 1f, "F7 panel size / font scale: 0.8 to 1.4. Can also change from F7 Diagnostics.");
            showPondHud = Config.Bind("HUD", "ShowPondHUD", true, "Show compact fish totals when close to the pond.");
            showPopulationToasts = Config.Bind("HUD", "ShowPopulationNotifications", true, "Use Valheim notifications for changes in nearby fish counts.");
            pondHudDistance = Config.Bind("HUD", "ProximityExtraMeters", 8f, "Additional distance beyond pond radius to show the mini HUD.");
            pondHudScale = Config.Bind("HUD", "PondHudScale", 1f, "Scale the larger proximity panel from 0.8 to 1.5.");
            pondHudGap = Config.Bind("HUD", "BelowMinimapGap", 12f, "Screen pixels between the minimap and pond panel.");
            showPondBoundary = Config.Bind("BoundaryVisual", "ShowNearbyOutline", true,
                "Highlight the authoritative pond polygon for nearby players. Purely visual; does not change fishing or stocking rules.");
            boundaryLineWidth = Config.Bind("BoundaryVisual", "LineWidthMeters", 0.16f,
                "Thickness of the shoreline outline, in world meters (0.05..0.4).");
            boundaryLineHeight = Config.Bind("BoundaryVisual", "HeightAboveWaterMeters", 0.35f,
                "Height of the outline above the game's water plane (0.05..1.2).");
            messageCooldown = Config.Bind("HUD", "ReserveNoticeCooldownSeconds", 3f, "Minimum interval between protected-fish messages.");
            noticeStabilitySeconds = Config.Bind("HUD", "PopulationNoticeDelaySeconds", 0.75f,
                "Minimum stable observation delay before a population notification (0.25-5 sec). Higher values reduce shoreline noise.");
            showTechnicalDiagnostics = Config.Bind("Client", "ShowTechnicalDiagnostics", true,
                "Show host-only diagnostics and export controls in F7.");
            hotkey = Config.Bind("Client", "PanelKey", KeyCode.F7, "Toggle the fish pond management panel.");
            if (hotkey.Value == KeyCode.F8) hotkey.Value = KeyCode.F7; // one-time reset from the old F8 default
            // LoadState uses this id for a fresh pond when no save file exists yet.
            pondId = Config.Bind("Pond", "PondId", "HarborPond", "Pond identifier. MVP supports one zone per server world.");
            zoneEnabled = Config.Bind("PondZone", "Enabled", false, "Enable the bounded physical-fish pond zone.");
            zoneX = Config.Bind("PondZone", "CenterX", 0f, "World center X; set at local host from F7 panel or edit server config.");
            zoneY = Config.Bind("PondZone", "CenterY", 0f, "World center Y.");
            zoneZ = Config.Bind("PondZone", "CenterZ", 0f, "World center Z.");
            zoneRadius = Config.Bind("PondZone", "Radius", 15f, "Horizontal pond radius in meters.");
            zoneHeight = Config.Bind("PondZone", "VerticalTolerance", 8f, "Maximum vertical distance from pond center.");
            // Starting file names sit directly in the BepInEx config folder, under
            // Paths.ConfigPath.
            savePath = Path.Combine(Paths.ConfigPath, "TALLAVIA_FishFarming_PondState.txt");
            registryPath = Path.Combine(Paths.ConfigPath, "TALLAVIA_FishFarming_RegisteredFish.txt");
            breederPath = Path.Combine(Paths.ConfigPath, "TALLAVIA_FishFarming_ActivatedBreeders.txt");
            feedLedgerPath = Path.Combine(Paths.ConfigPath, "TALLAVIA_FishFarming_ConsumedDrops.txt");
            // GetStableHashCode gives the same value in every process, unlike string.GetHashCode.
            // That lets the hashes match prefab hashes on networked ZDOs.
            for (int i = 0; i < NetworkFishPrefabs.Length; i++) pondWantedPrefabs.Add(NetworkFishPrefabs[i].GetStableHashCode());
            pondWantedPrefabs.Add(MixedFeedPrefab.GetStableHashCode());

            // Feed items can only be registered once Jotunn reports that vanilla prefabs exist.
            // OnDestroy removes this subscription.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterFeedItems;
            harmony = new Harmony("tallavia.valheim.fishfarming");
            // PatchAll applies the attribute-based patches in this assembly. The Install calls
            // that follow add the remaining guards.
            harmony.PatchAll(typeof(FishFarmingPlugin).Assembly);
            InstallVanillaBiteGuard();
            InstallProtectedBaitMessageFilter();
            InstallPickupGuard();
            InstallRodCatchGuard();
            InstallInventoryFishPickupGuard();
            Logger.LogInfo("FishingPond v2.2.2 loaded. Waiting for Jotunn vanilla prefabs to register fish feed items.");
        }

        /// <summary>
        /// Closing the panel through SetPanelVisible when it is open. Otherwise the cursor is
        /// released directly, so a disabled plugin does not leave the cursor captured.
        /// </summary>
        private void OnDisable()
        {
            if (visible) SetPanelVisible(false);
            else ReleaseCursor();
        }

        /// <summary>
        /// Removes the event hook and Harmony patches before saving. On the server, it then flushes
        /// pond state, the registry and the world zone, and frees runtime-created assets.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterFeedItems;
            if (harmony != null) harmony.UnpatchSelf();
            // Only clears the static reference if it still points here, so a newer plugin instance
            // keeps its own reference.
            if (activeInstance == this) activeInstance = null;
            // Each save runs only on the server. The pond save also needs a loaded pond, and the
            // zone save needs a loaded world zone.
            if (isServer && serverPond != null) SaveState();
            if (isServer && registryDirty) SaveRegistry();
            if (isServer && worldZoneLoaded) SaveWorldZone();
            ReleaseCursor();
            // Textures created at runtime are not freed automatically by Unity, so each generated
            // one is destroyed explicitly.
            if (backgroundTexture != null) Destroy(backgroundTexture);
            if (panelTexture != null) Destroy(panelTexture);
            if (menuTexture != null) Destroy(menuTexture);
            if (buttonTexture != null) Destroy(buttonTexture);
            if (activeTexture != null) Destroy(activeTexture);
            if (hudBackground != null) Destroy(hudBackground);
            if (ornateWindowTexture != null) Destroy(ornateWindowTexture);
            if (ornateHudTexture != null) Destroy(ornateHudTexture);
            DestroyPondBoundaryOutline();
        }

        /// <summary>
        /// Main per-frame driver. Client and server share the hotkey, containment, messages and
        /// registration. The server also runs its reset flow and the timed scan, feed, stack,
        /// release, growth and save passes.
        /// </summary>
        private void Update()
        {
            // No keyboard input is read in batch mode. Opening goes through the access request,
            // while closing happens at once.
            if (!Application.isBatchMode && Input.GetKeyDown(hotkey.Value))
            {
                if (visible) SetPanelVisible(false);
                else RequestPondManagerAccess();
            }
            // Keeps an in-progress incremental sector build moving each frame, but only while
            // ShouldScanNetworkPond allows scanning.
            if (isServer && sectorBuildInProgress && ShouldScanNetworkPond()) RefreshPondSectorCache();
            // Runs on both clients and the server, every 0.1 to 1 seconds depending on
            // ContainmentTickSeconds.
            if (Time.unscaledTime >= nextContainmentCheck)
            {
                nextContainmentCheck = Time.unscaledTime + Mathf.Clamp(containmentTickSeconds.Value, 0.1f, 1f);
                EnforcePondContainment();
            }
            if (isServer && Time.unscaledTime >= nextCatchLeasePrune)
            {
                nextCatchLeasePrune = Time.unscaledTime + 1f;
                PruneCatchLeases();
            }
            DrainPondMessages();
            CheckProtectedPairOnCast();
            // Closes the panel as soon as management rights lapse, for example when the local
            // player is gone.
            if (visible && !CanManagePond()) SetPanelVisible(false);
            // A null or different ZNet means the world session ended or changed. The panel is
            // closed first, then session state is reset.
            if (registered && (ZNet.instance == null || ZNet.instance != registeredZNet)) { if (visible) SetPanelVisible(false); ResetWorldSession(); }
            if (Time.unscaledTime >= nextRegistrationTry) { nextRegistrationTry = Time.unscaledTime + 2f; TryRegister(); }
            if (!isServer && registered && Time.unscaledTime >= nextClientSnapshot)
            {
                // Checks closeness to the pond first. A nearby player polls every 2 seconds, an
                // open panel far away every 3 seconds, and otherwise every 12 seconds.
                nextClientSnapshot = Time.unscaledTime + (IsPlayerNearPond() ? 2f : visible ? 3f : 12f);
                Refresh();
            }
            // Fires once a request is over 8 seconds old with no snapshot since. The StartsWith
            // test stops the same message from being assigned again every frame.
            if (!isServer && snapshotRequestSentAt >= 0f && lastSnapshotReceivedAt < snapshotRequestSentAt && Time.unscaledTime - snapshotRequestSentAt > 8f && !status.StartsWith("Snapshot timeout", StringComparison.Ordinal)) status = "Snapshot timeout: check matching mod versions and PondId on server/client.";
            if (isServer && serverPond != null)
            {
                if (resetDeletionVerificationPending && Time.unscaledTime >= nextResetDeletionVerification) VerifyAndFinishPondReset();
                // A reset runs only after RefreshPondSectorCache reports a finished pass with a
                // valid cache and no build in progress. Otherwise it waits, up to
                // resetPendingDeadline.
                if (resetExecutionPending)
                {
                    if (Time.unscaledTime > resetPendingDeadline) { resetExecutionPending = false; NotifyResetRequester("DENIED: fresh pond scan timed out; nothing reset"); }
                    else if (RefreshPondSectorCache() && pondSectorCacheValid && !sectorBuildInProgress)
                    {
                        resetExecutionPending = false; NotifyResetRequester(PerformPondReset());
                    }
                }
                // Each timed server pass below is skipped while a reset is pending or being
                // verified, so a reset acts on stable pond data.
                if (!resetExecutionPending && !resetDeletionVerificationPending && Time.unscaledTime >= nextScan)
                {
                    nextScan = Time.unscaledTime + Mathf.Clamp(dedicatedZdoScanInterval.Value, 0.75f, 10f);
                    if (ShouldScanNetworkPond()) ScanPhysicalFish();
                    // Registry saves ride on the fish-scan cadence, throttled to at most one every
                    // 5 seconds.
                    if (registryDirty && Time.unscaledTime >= nextRegistrySave) { nextRegistrySave = Time.unscaledTime + 5f; SaveRegistry(); }
                }
                if (!resetExecutionPending && !resetDeletionVerificationPending && Time.unscaledTime >= nextFeedScan)
                {
                    nextFeedScan = Time.unscaledTime + Mathf.Clamp(feedScanInterval.Value, 0.5f, 10f);
                    if (ShouldScanNetworkPond()) ProcessThrownFeed();
                }
                if (!resetExecutionPending && !resetDeletionVerificationPending && Time.unscaledTime >= nextFishStackScan)
                {
                    nextFishStackScan = Time.unscaledTime + 1f;
                    if (ShouldScanNetworkPond()) ProcessThrownFishStacks();
                }
                if (!resetExecutionPending && !resetDeletionVerificationPending && Time.unscaledTime >= nextOffspringRelease)
                {
                    // Mathf.Max keeps the spacing at 5 seconds or more. The release itself runs
                    // only when AutoRelease is on.
                    nextOffspringRelease = Time.unscaledTime + Mathf.Max(5f, offspringInterval.Value);
                    if (autoReleaseOffspring.Value) ReleaseOneGrownFish();
                }
                if (!resetExecutionPending && !resetDeletionVerificationPending && Time.unscaledTime >= nextWorldGrowthTick)
                {
                    // World breeding is advanced on a fixed 2 second cadence.
                    nextWorldGrowthTick = Time.unscaledTime + 2f;
                    AdvanceWorldBreeding();
                }
                // Not gated by the reset flags, so pond state is still saved every 30 seconds
                // during a reset.
                if (Time.unscaledTime >= saveCheck) { saveCheck = Time.unscaledTime + 30f; SaveState(); }
            }
        }

        /// <summary>
        /// Does nothing in batch mode. Otherwise it keeps the cursor shown while the panel is open
        /// and updates the floating feed and boundary outline each frame.
        /// </summary>
        private void LateUpdate()
        {
            if (Application.isBatchMode) return;
            if (visible) EnforceCursorVisible();
            UpdateFloatingFeedVisuals();
            UpdatePondBoundaryOutline();
        }

        /// <summary>
        /// Both conditions are required. With no local player, as on a dedicated server, this is
        /// always false. Update closes the panel as soon as it returns false.
        /// </summary>
        private bool CanManagePond()
        {
            // Host keeps local convenience; dedicated clients must earn the server-issued flag.
            return Player.m_localPlayer != null && managerPermissionGranted;
        }

        /// <summary>
        /// Asks for panel access. The host grants itself access directly, and a client with access
        /// already opens at once. Otherwise one routed request goes to the server.
        /// </summary>
        private void RequestPondManagerAccess()
        {
            // Does nothing until the plugin is registered and both network singletons exist.
            if (!registered || ZNet.instance == null || ZRoutedRpc.instance == null) return;
            if (isServer) { managerPermissionGranted = true; SetPanelVisible(true); return; }
            if (managerPermissionGranted) { SetPanelVisible(true); return; }
            // An outstanding request blocks further ones until the pending flag is cleared.
            if (managerPermissionPending) return;
            // A peer id of 0 means no server is known. The method returns before marking a request
            // as pending.
            long server = GetServerPeerId(); if (server == 0L) return;
            // Marked pending before sending, so another hotkey press before the reply stops at the
            // pending check.
            managerPermissionPending = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(server, ManagerAccessRequest, "request");
        }
    }
}
