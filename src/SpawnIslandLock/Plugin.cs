/*
 * Keeps players inside a cell-based boundary on a dedicated server and adds optional gameplay
 * rules; on clients it installs only the shared patches and a boundary curtain. Awake binds the
 * configuration, installs Harmony patches and registers a "limit" layer with the area service.
 * Start can route the portal network plugin's portal predicate through PortalAllowedForNetwork.
 * Each frame, Update applies switch changes flagged by the file watcher and adopts newly saved
 * limit layers. Four times a second it applies the portal and raid rules, removes hostile
 * creatures and checks every peer's positions, teleporting players back to spawn and later
 * disconnecting them. Patch callbacks reach the shared state through the static instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace SpawnIslandLock
{
    /// <summary>
    /// The soft dependency makes BepInEx load the portal network plugin first when it is installed,
    /// so Start can find it in Chainloader.PluginInfos. Without that plugin this one still loads.
    /// </summary>
    [BepInPlugin(Id, "Spawn Island Lock", "0.5.5")]
    [BepInDependency(PortalNetworkId, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx GUID and the Harmony ID, so UnpatchAll(Id) and the targeted
        /// Unpatch calls in Start remove only this plugin's patches.
        /// </summary>
        private const string Id = "renritix.spawnislandlock";
        /// <summary>
        /// The server sends this text in place of the real seed name. A client that receives
        /// exactly this value as its world seed name treats the server as protected and blocks
        /// printseeds.
        /// </summary>
        private const string SeedPrivacyMarker = "SpawnIslandLock:SeedHidden";
        private const string PortalNetworkId = "br.com.melrimex.portalnetwork.multiplayer";
        /// <summary>
        /// Seconds between teleports while a player stays outside. The first correction happens at
        /// once, so within the 20 second CorrectionTimeout a player gets up to seven attempts (at
        /// 0, 3, 6, 9, 12, 15 and 18 s) before being disconnected.
        /// </summary>
        private const float CorrectionInterval = 3f;
        private const float CorrectionTimeout = 20f;
        /// <summary>
        /// Grace period, in seconds, for a ready peer whose character object is missing, owned by
        /// another peer or not the player prefab.
        /// </summary>
        private const float CharacterValidationTimeout = 45f;
        /// <summary>
        /// Origin for cells taken from the limit layer. UseLimitLayer sets both originX and originZ
        /// to it, and CheckLimit tests the spawn against it.
        /// </summary>
        private const float LayerOrigin = 4f;

        /// <summary>
        /// Set only at the end of Awake's dedicated-server path. Static patch callbacks read it and
        /// fall back to unmodified behaviour while it is null, which is always the case on clients.
        /// </summary>
        private static Plugin instance;
        /// <summary>
        /// Boundary cell keys relative to originX and originZ. The field stays null until the old
        /// area file or the limit layer supplies cells, and while it is null the boundary counts as
        /// invalid.
        /// </summary>
        private HashSet<long> area;
        private float originX;
        private float originZ;
        private string worldName;
        private bool restrictArea;
        private bool requireValidBoundary;
        /// <summary>
        /// Set when the portal network plugin is installed but its filter could not be hooked. In a
        /// restricted area this makes Update force the no-portals key, because network portals
        /// cannot then be checked against the boundary.
        /// </summary>
        private bool portalFilterUnavailable;
        /// <summary>
        /// Time the current session began. Once 90 seconds pass without a spawn point, players are
        /// rejected even though the spawn check never finished.
        /// </summary>
        private float boundaryCheckStarted;
        private bool boundaryFailureLogged;
        private bool disablePortals;
        /// <summary>
        /// Read by the raid prefixes through RaidsDisabled, outside the Update path that writes it.
        /// </summary>
        private volatile bool disableRaids;
        private ConfigEntry<bool> raidsSetting;
        private ConfigEntry<bool> noHostileSetting;
        private ConfigEntry<bool> keepBossesSetting;
        private ConfigEntry<bool> noArrowFireSetting;
        private ConfigEntry<bool> retainSetting;
        private ConfigEntry<bool> noSkillSetting;
        private RetainItems retainItems;
        private int hostileRemoved;
        private float hostileReportAt;
        private Harmony harmony;
        /// <summary>
        /// The last ZNet seen while the rules applied. A different instance resets all per-session
        /// state in Update, and setting it to null forces that reset.
        /// </summary>
        private ZNet currentNet;
        /// <summary>
        /// The ZoneSystem whose portal rule was last logged. Clearing it lets the next
        /// ApplyPortalRule log again.
        /// </summary>
        private ZoneSystem checkedZone;
        /// <summary>
        /// The RandEventSystem whose current event has already been reset. Clearing it makes Update
        /// reset raids again after the setting or the switch changes.
        /// </summary>
        private RandEventSystem checkedEvents;
        /// <summary>
        /// spawnChecked and spawnAllowed cache CheckSpawn's result together with the spawn position
        /// in the spawn field, until a new session or a new limit layer clears spawnChecked.
        /// </summary>
        private bool spawnChecked;
        private bool spawnAllowed;
        private Vector3 spawn;
        /// <summary>
        /// Earliest unscaled time for the next throttled rule pass in Update.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Reflected ZoneSystem methods used to add and broadcast the no-portals key. If either is
        /// missing, ApplyPortalRule never acts.
        /// </summary>
        private MethodInfo addGlobalKey;
        private MethodInfo sendGlobalKeys;
        private BiomeRules biomeRules;
        private BoundaryHints hints;
        private BoundaryCurtain curtain;
        private string legacyAreaFile;
        /// <summary>
        /// Makes the old area file be read at most once, even when it is missing or invalid.
        /// </summary>
        private bool legacyAreaRead;
        private bool hideSeedText;
        private bool worldMismatchLogged;
        /// <summary>
        /// The AreaMap instance last processed by UseLimitLayer. It is compared by reference, so
        /// each saved map is handled once.
        /// </summary>
        private BraleRex.AreaMap limitMap;
        private bool areasOn;
        /// <summary>
        /// Set once the world's areas were first loaded, with or without a limit layer. A limit
        /// layer accepted in that load changes no setting; every later one counts as an update from
        /// the editor and also switches the boundary on for the running world.
        /// </summary>
        private bool limitSeen;
        /// <summary>
        /// The ZNet for which the world-mismatch error may be logged. A new instance allows one
        /// more log line.
        /// </summary>
        private ZNet mismatchNet;
        private ConfigEntry<string> worldSetting;
        private ConfigEntry<string> fileSetting;
        private ConfigEntry<bool> areaSetting;
        private ConfigEntry<bool> enabledSetting;
        /// <summary>
        /// Set by the file watcher callbacks and by WriteOptions, then consumed by ApplySwitch on
        /// the next Update.
        /// </summary>
        private volatile bool configChanged;
        private FileSystemWatcher configWatcher;
        private BaseUnityPlugin portalNetwork;
        /// <summary>
        /// Reflected members of the portal network plugin: its per-peer travel dictionary and, in
        /// each travel record, the origin portal, the parking position and the last-seen time.
        /// </summary>
        private FieldInfo portalTravels;
        private FieldInfo portalTravelOrigin;
        private FieldInfo portalTravelParking;
        private FieldInfo portalTravelLastSeen;
        /// <summary>
        /// Delegate bound to the unpatched IsVanillaPortal. The transpiler rewrites calls inside
        /// other methods rather than the predicate itself, so this delegate still returns the
        /// plugin's own verdict.
        /// </summary>
        private static Func<ZDO, bool> originalPortalCheck;
        private static MethodInfo portalPredicate;

        /// <summary>
        /// Per-peer state of a player found outside. An entry is removed when the player is back
        /// inside, disconnected, gone from the peer list or when a session or boundary changes.
        /// </summary>
        private readonly Dictionary<ZNetPeer, Crossing> crossings = new Dictionary<ZNetPeer, Crossing>();
        /// <summary>
        /// Time each peer was first seen without a valid character, cleared once a valid character
        /// appears.
        /// </summary>
        private readonly Dictionary<ZNetPeer, float> missingCharacters = new Dictionary<ZNetPeer, float>();
        private readonly HostileMobs hostileMobs = new HostileMobs();
        /// <summary>
        /// Rebuilt every server frame and served to the area editor by the lambda registered with
        /// Options.
        /// </summary>
        private volatile string optionsText = "";
        /// <summary>
        /// Starts true, so processes that never bind General.Enabled, such as clients, keep every
        /// switch-dependent check on.
        /// </summary>
        private volatile bool switchedOn = true;

        /// <summary>
        /// Only the dedicated server creates retainItems and retainSetting, so this is false on
        /// clients. On the server it also follows the General.Enabled switch.
        /// </summary>
        private bool RetainOn
        {
            get
            {
                return retainItems != null && retainSetting != null && retainSetting.Value && switchedOn;
            }
        }

        private void Awake()
        {
            // A null graphics device means a headless process, which is taken here as the
            // dedicated server. Only then are the Enabled switch and the server rules bound.
            bool dedicated = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (dedicated)
            {
                enabledSetting = Config.Bind("General", "Enabled", true, "Turns Spawn Island Lock on or off on this dedicated server. Applies immediately, no restart needed.");
                switchedOn = enabledSetting.Value;
                if (!switchedOn)
                {
                    Logger.LogInfo("Spawn Island Lock is turned off on this dedicated server.");
                }
            }
            // These patches are installed before the client/server split, so clients also get the
            // biome, arrow fire, skill gain and printseeds handling. BiomeRules receives no
            // configuration on clients.
            harmony = new Harmony(Id);
            biomeRules = new BiomeRules(dedicated ? Config : null, Logger);
            biomeRules.Install(harmony);
            ArrowFire.Install(harmony);
            SkillGain.Install(harmony);
            // Prefix on Terminal.TryRunCommand(string, bool, bool). In BlockSeedConsoleCommand,
            // __0 is the command text.
            harmony.Patch(AccessTools.Method(typeof(Terminal), "TryRunCommand", new[] { typeof(string), typeof(bool), typeof(bool) }), new HarmonyMethod(typeof(Plugin), nameof(BlockSeedConsoleCommand)));
            // Clients stop here with instance still null, so every static callback behaves as if
            // the mod were off, apart from the client-side seed marker check.
            if (!dedicated)
            {
                curtain = new BoundaryCurtain(Logger);
                return;
            }
            worldSetting = Config.Bind("World", "Name", "", "World for these rules. Set by the connected editor.");
            areaSetting = Config.Bind("Area", "Enabled", false, "Whether the boundary is enabled.");
            // The name is trimmed once here. An empty name keeps Applies false, but it makes
            // HidesSeed cover every world.
            worldName = worldSetting.Value.Trim();
            restrictArea = areaSetting.Value;
            requireValidBoundary = Config.Bind("Area", "RequireValidBoundary", true, "Rejects players if the enabled boundary cannot be loaded or validated.").Value;
            fileSetting = Config.Bind("Area", "File", "SpawnIslandLock.area.txt", "Area file of versions before 0.5.0 in BepInEx/config. Read only to start the Limit layer of a world that has none.");
            string areaFile = fileSetting.Value;
            // Read only once, so changing DisablePortals needs a restart, as its description says.
            disablePortals = Config.Bind("Rules", "DisablePortals", false, "Disables native portals in the configured world. Restart after changing it.").Value;
            raidsSetting = Config.Bind("Rules", "DisableRaids", false, "Disables random and manually triggered raids while the mod is on. Applies immediately.");
            disableRaids = raidsSetting.Value;
            noHostileSetting = Config.Bind("Rules", "NoHostileMobs", false, "While the mod is on, hostile creatures do not stay in the world: the server removes them around every player. Tamed creatures are kept. Applies immediately.");
            keepBossesSetting = Config.Bind("Rules", "KeepBosses", true, "With NoHostileMobs, keeps bosses that players summon. Applies immediately.");
            hostileMobs.KeepBosses = keepBossesSetting.Value;
            noArrowFireSetting = Config.Bind("Rules", "NoArrowFire", false, "While the mod is on, arrows and bolts deal no fire damage and throw no embers, so they cannot set anything alight. Other fire is unchanged. Players need the mod. Applies immediately.");
            noSkillSetting = Config.Bind("Rules", "NoSkillGain", false, "While the mod is on, no skill goes up, so time inside the boundary gives no head start. Players need this version of the mod; clients without it are disconnected while the rule is on. Applies immediately.");
            retainSetting = Config.Bind("Rules", "RetainNonTeleportable", false, "While the mod is on, items that cannot go through portals (ores, metal bars and the like) stay on the server when a player is sent back to spawn, and are returned when the mod is switched off. Players need this version of the mod; clients without it are disconnected while the rule is on. Applies immediately.");
            string retainedFolder = Path.Combine(Path.Combine(Paths.ConfigPath, "BraleRex"), "retained-items");
            // Old folders are moved before RetainItems is constructed over the new retained-items
            // folder.
            MoveOldFolders(retainedFolder);
            retainItems = new RetainItems(Logger, retainedFolder);
            if (Config.Bind("Visual", "NearbyBoundary", true, "Shows a translucent curtain on the boundary when a player is within about 40 meters of it. The server sends each player only the nearby edge. Players without the mod do not see it, but the boundary still applies.").Value)
            {
                hints = new BoundaryHints(40f);
            }
            // Kept for LimitSeed, which reads this file lazily the first time the area service
            // asks for seed cells.
            legacyAreaFile = areaFile;
            ForgetOldSettings();
            instance = this;
            // The portal rule calls these ZoneSystem methods by reflection, with exact parameter
            // types.
            addGlobalKey = AccessTools.Method(typeof(ZoneSystem), "GlobalKeyAdd", new[] { typeof(string), typeof(bool) });
            sendGlobalKeys = AccessTools.Method(typeof(ZoneSystem), "SendGlobalKeys", new[] { typeof(long) });
            if (addGlobalKey == null || sendGlobalKeys == null)
            {
                Logger.LogError("This game version does not expose the methods needed to disable portals.");
            }
            hideSeedText = Config.Bind("World", "HideSeedText", true, "Hides the original seed text and blocks printseeds on protected servers and clients using this mod. The game protocol still shares the numeric terrain seed.").Value;
            // The raid patch classes carry HarmonyPatch attributes but are applied only here, so
            // clients never get them.
            harmony.CreateClassProcessor(typeof(ScheduledRaids)).Patch();
            harmony.CreateClassProcessor(typeof(StartRaid)).Patch();
            if (hideSeedText)
            {
                InstallSeedPrivacy();
            }
            // Registers the "limit" layer. Its seed comes from the old area file, CheckLimit vets
            // every saved version, and the rule switches are exposed to the editor through
            // optionsText and WriteOptions.
            BraleRex.AreaService.Init("Spawn Island Lock", Logger);
            BraleRex.AreaService.AddSeed("limit", "Spawn island", LimitSeed, true);
            BraleRex.AreaService.RegisterCheck("limit", CheckLimit);
            BraleRex.Options.Register("limit", () => optionsText, WriteOptions);
            areasOn = true;
            // Any change, creation or rename of the config file only raises a flag. The reload
            // itself runs on the main thread inside Update. Renamed needs its own lambda because
            // its handler type differs.
            try
            {
                configWatcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(Config.ConfigFilePath));
                configWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                FileSystemEventHandler changed = (sender, e) => configChanged = true;
                configWatcher.Changed += changed;
                configWatcher.Created += changed;
                configWatcher.Renamed += (sender, e) => configChanged = true;
                configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Unable to watch the configuration file (" + exception.GetType().Name + "). Restart to apply General.Enabled.");
            }
            Logger.LogInfo("Spawn Island Lock 0.5.5 loaded on the dedicated server.");
        }

        /// <summary>
        /// All three targets must exist, otherwise none of them is patched. If a patch throws
        /// partway through, the patches already applied stay in place.
        /// </summary>
        private void InstallSeedPrivacy()
        {
            MethodInfo sendPeerInfo = AccessTools.Method(typeof(ZNet), "SendPeerInfo");
            MethodInfo steamRegister = AccessTools.Method(typeof(ZSteamMatchmaking), "RegisterServer");
            MethodInfo playFabRegister = AccessTools.Method(typeof(ZPlayFabMatchmaking), "RegisterServer");
            if (sendPeerInfo == null || steamRegister == null || playFabRegister == null)
            {
                Logger.LogError("Seed text privacy could not be installed. This game build may send the original seed text.");
                return;
            }
            try
            {
                // The transpiler swaps the World.m_seedName reads in SendPeerInfo. The prefix
                // rewrites a server registration name that equals the seed text.
                harmony.Patch(sendPeerInfo, transpiler: new HarmonyMethod(typeof(Plugin), nameof(RedactSeedReads)));
                HarmonyMethod redactName = new HarmonyMethod(typeof(Plugin), nameof(RedactRegistrationName));
                harmony.Patch(steamRegister, redactName);
                harmony.Patch(playFabRegister, redactName);
            }
            catch (Exception exception)
            {
                Logger.LogError("Seed text privacy could not be fully installed (" + exception.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Returning false skips the original command. The server decides through HidesSeed. A
        /// connected client treats the world as protected when the seed name it received equals
        /// SeedPrivacyMarker.
        /// </summary>
        private static bool BlockSeedConsoleCommand(Terminal __instance, string __0)
        {
            ZNet net = ZNet.instance;
            World world = ZNet.World;
            if (!net || world == null)
            {
                return true;
            }
            bool protectedWorld = net.IsServer()
                ? (instance && instance.HidesSeed(world))
                : (net.GetServerPeer() != null && world.m_seedName == SeedPrivacyMarker);
            if (!ShouldBlockSeedCommand(__0, protectedWorld))
            {
                return true;
            }
            if (__instance)
            {
                __instance.AddString("This server has disabled printseeds.");
            }
            return false;
        }

        /// <summary>
        /// Compares only the first word, case-insensitively, after leading whitespace. So "
        /// PrintSeeds now" is blocked, while "printseedsx" is not.
        /// </summary>
        private static bool ShouldBlockSeedCommand(string text, bool protectedWorld)
        {
            if (!protectedWorld || string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string command = text.TrimStart();
            int end = command.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
            if (end >= 0)
            {
                command = command.Substring(0, end);
            }
            return string.Equals(command, "printseeds", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs after every plugin's Awake, so a soft-dependency plugin is already in
        /// Chainloader.PluginInfos. It returns at once on clients because instance is null.
        /// </summary>
        private void Start()
        {
            PluginInfo portalPlugin;
            if (!instance || !Chainloader.PluginInfos.TryGetValue(PortalNetworkId, out portalPlugin) || !portalPlugin.Instance)
            {
                return;
            }
            Type portalType = portalPlugin.Instance.GetType();
            portalPredicate = AccessTools.Method(portalType, "IsVanillaPortal", new[] { typeof(ZDO) });
            MethodInfo snapshotRequest = AccessTools.Method(portalType, "OnSnapshotRequest");
            MethodInfo livePortal = AccessTools.Method(portalType, "GetLivePortal");
            Type travelType = AccessTools.Inner(portalType, "ServerTravel");
            portalTravels = AccessTools.Field(portalType, "_serverTravels");
            if (travelType != null)
            {
                portalTravelOrigin = AccessTools.Field(travelType, "Origin");
                portalTravelParking = AccessTools.Field(travelType, "ParkingPosition");
                portalTravelLastSeen = AccessTools.Field(travelType, "LastSeen");
            }
            // Every reflected member must exist with the expected type. Otherwise the filter is
            // marked unavailable, and in a restricted area Update then disables native portals
            // altogether.
            if (portalPredicate == null || snapshotRequest == null || livePortal == null || portalTravels == null || portalTravelOrigin == null || portalTravelParking == null || portalTravelLastSeen == null
                || !typeof(IDictionary).IsAssignableFrom(portalTravels.FieldType) || portalTravelOrigin.FieldType != typeof(ZDOID) || portalTravelParking.FieldType != typeof(Vector3) || portalTravelLastSeen.FieldType != typeof(float))
            {
                portalFilterUnavailable = true;
                Logger.LogWarning("The installed portal network version is incompatible with the area filter.");
                return;
            }
            // The delegate is built from the predicate's MethodInfo before any transpiler runs, so
            // it wraps the unaltered check.
            originalPortalCheck = (Func<ZDO, bool>)Delegate.CreateDelegate(typeof(Func<ZDO, bool>), portalPredicate);
            HarmonyMethod transpiler = new HarmonyMethod(typeof(Plugin), nameof(PatchPortalPredicate));
            // Both methods are patched together. If either fails, both are unpatched, so no
            // half-installed filter is left behind.
            try
            {
                harmony.Patch(snapshotRequest, transpiler: transpiler);
                harmony.Patch(livePortal, transpiler: transpiler);
            }
            catch (Exception exception)
            {
                harmony.Unpatch(snapshotRequest, HarmonyPatchType.Transpiler, Id);
                harmony.Unpatch(livePortal, HarmonyPatchType.Transpiler, Id);
                portalFilterUnavailable = true;
                Logger.LogError("The portal network boundary filter failed to install (" + exception.GetType().Name + ").");
                return;
            }
            // Set only after a successful install. While it is null, IsAuthorizedPortalTransit
            // always returns false.
            portalNetwork = portalPlugin.Instance;
            Logger.LogInfo("Portal network boundary filter installed on the dedicated server.");
        }

        /// <summary>
        /// Replaces the predicate calls in the portal network plugin. The original check must pass
        /// first. Outside an active restricted world the original result stands. Otherwise the
        /// portal counts only with a loaded area, a spawn inside it, no noportals key, and the
        /// portal and its exit point both inside.
        /// </summary>
        private static bool PortalAllowedForNetwork(ZDO portal)
        {
            if (!originalPortalCheck(portal))
            {
                return false;
            }
            if (!instance || !instance.restrictArea || !instance.Applies(ZNet.instance))
            {
                return true;
            }
            ZoneSystem zone = ZoneSystem.instance;
            return zone && instance.area != null && instance.CheckSpawn(zone) && !zone.GetGlobalKey(GlobalKeys.NoPortals) && instance.ContainsPortal(portal);
        }

        /// <summary>
        /// The exit point lies one unit forward along the portal's rotation and one unit up.
        /// Requiring both points inside rejects a portal at the edge that faces out of the
        /// boundary.
        /// </summary>
        private bool ContainsPortal(ZDO portal)
        {
            Vector3 position = portal.GetPosition();
            Vector3 exit = position + portal.GetRotation() * Vector3.forward + Vector3.up;
            return Contains(position) && Contains(exit);
        }

        /// <summary>
        /// Accepts a position where the portal network plugin parks a travelling player. The travel
        /// record must have been seen within 180 seconds, the position must lie within 4 units of
        /// the parking spot (a squared distance of 16), and the origin portal must still be listed
        /// and inside the boundary.
        /// </summary>
        private bool IsAuthorizedPortalTransit(long peerId, Vector3 position)
        {
            if (!portalNetwork || ZDOMan.instance == null || !ZoneSystem.instance || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals))
            {
                return false;
            }
            IDictionary travels = portalTravels.GetValue(portalNetwork) as IDictionary;
            // The non-generic IDictionary indexer yields null for a peer without a travel record,
            // and such a peer is rejected.
            object travel = travels == null ? null : travels[peerId];
            if (travel == null || Time.realtimeSinceStartup - (float)portalTravelLastSeen.GetValue(travel) > 180f)
            {
                return false;
            }
            Vector3 parking = (Vector3)portalTravelParking.GetValue(travel);
            if (!((position - parking).sqrMagnitude <= 16f))
            {
                return false;
            }
            ZDO origin = ZDOMan.instance.GetZDO((ZDOID)portalTravelOrigin.GetValue(travel));
            return origin != null && ZDOMan.instance.GetPortalList().Contains(origin) && ContainsPortal(origin);
        }

        /// <summary>
        /// Stops the area service only if Awake started it, then removes every patch registered
        /// under Id.
        /// </summary>
        private void OnDestroy()
        {
            if (areasOn)
            {
                BraleRex.AreaService.Stop();
            }
            if (harmony != null)
            {
                harmony.UnpatchAll(Id);
            }
            if (biomeRules != null)
            {
                biomeRules.Clear();
            }
            if (curtain != null)
            {
                curtain.Destroy();
            }
            if (configWatcher != null)
            {
                configWatcher.Dispose();
            }
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// Accepts only a bare file name inside the BepInEx config folder. A missing file returns
        /// silently and leaves area null. Files over 6,000,000 bytes and parse errors are logged,
        /// and area is assigned only after a successful parse.
        /// </summary>
        private void LoadArea(string file)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(file) || file != Path.GetFileName(file) || file.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    throw new InvalidDataException("invalid file name");
                }
                string path = Path.Combine(Paths.ConfigPath, file);
                if (!File.Exists(path))
                {
                    return;
                }
                if (new FileInfo(path).Length > 6000000L)
                {
                    throw new InvalidDataException("file too large");
                }
                using (StreamReader reader = File.OpenText(path))
                {
                    area = ParseArea(reader, out originX, out originZ);
                }
                Logger.LogInfo("Old area file found. Cells: " + area.Count + ".");
            }
            catch (Exception exception)
            {
                Logger.LogError("The old area file could not be read (" + exception.GetType().Name + "). Mark the Limit layer in the area editor.");
            }
        }

        /// <summary>
        /// Expects the x origin line, the z origin line, then one cell per line, skipping blank
        /// lines. Each cell's high 32 bits, read as the x index, and low 32 bits, read as the z
        /// index, must stay within ±1250. Duplicates, more than 250,000 cells or an empty list
        /// throw.
        /// </summary>
        private static HashSet<long> ParseArea(TextReader reader, out float x, out float z)
        {
            x = ReadOrigin(reader);
            z = ReadOrigin(reader);
            HashSet<long> cells = new HashSet<long>();
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    long cell = ReadCell(line);
                    if (Math.Abs((long)(int)(cell >> 32)) > 1250L || Math.Abs((long)(int)cell) > 1250L || !cells.Add(cell) || cells.Count > 250000)
                    {
                        throw new InvalidDataException("Invalid or duplicate area cell.");
                    }
                }
            }
            if (cells.Count == 0)
            {
                throw new InvalidDataException("The area must contain at least one cell.");
            }
            return cells;
        }

        /// <summary>
        /// A missing line or a non-integer throws from int.Parse. Values beyond ±12000 are
        /// rejected.
        /// </summary>
        private static int ReadOrigin(TextReader reader)
        {
            int origin = int.Parse(reader.ReadLine(), CultureInfo.InvariantCulture);
            if (Math.Abs((long)origin) > 12000L)
            {
                throw new InvalidDataException("origin is outside the world bounds");
            }
            return origin;
        }

        /// <summary>
        /// A line holds either a raw key or an "x,z" index pair. For example, "3,-2" becomes
        /// Boundary.Key(3, -2).
        /// </summary>
        private static long ReadCell(string line)
        {
            int comma = line.IndexOf(',');
            if (comma < 0)
            {
                return long.Parse(line, CultureInfo.InvariantCulture);
            }
            int cellX = int.Parse(line.Substring(0, comma), CultureInfo.InvariantCulture);
            int cellZ = int.Parse(line.Substring(comma + 1), CultureInfo.InvariantCulture);
            return Boundary.Key(cellX, cellZ);
        }

        /// <summary>
        /// The flag is cleared before reloading, so a write that lands during the reload triggers
        /// another pass. KeepBosses and DisableRaids are applied even when the Enabled switch did
        /// not change.
        /// </summary>
        private void ApplySwitch()
        {
            configChanged = false;
            bool enabled;
            try
            {
                Config.Reload();
                enabled = enabledSetting.Value;
                if (keepBossesSetting != null && hostileMobs.KeepBosses != keepBossesSetting.Value)
                {
                    hostileMobs.KeepBosses = keepBossesSetting.Value;
                    // The creature cache is cleared so that creatures already classified are
                    // judged again under the new KeepBosses value.
                    hostileMobs.ClearCache();
                }
                if (raidsSetting != null && raidsSetting.Value != disableRaids)
                {
                    disableRaids = raidsSetting.Value;
                    checkedEvents = null;
                    Logger.LogInfo(disableRaids ? "Raids will be disabled while the mod is on." : "Raids are allowed again.");
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Unable to read the configuration file (" + exception.GetType().Name + ").");
                return;
            }
            if (enabled == switchedOn)
            {
                return;
            }
            switchedOn = enabled;
            checkedEvents = null;
            crossings.Clear();
            missingCharacters.Clear();
            ZNet net = ZNet.instance;
            // Turning off removes the no-portals key only when this plugin could have set it, and
            // it clears the curtain hints for all connected peers.
            if (!enabled)
            {
                ZoneSystem zone = ZoneSystem.instance;
                if (zone)
                {
                    if (disablePortals || portalFilterUnavailable)
                    {
                        if (zone.GetGlobalKey(GlobalKeys.NoPortals) && ZRoutedRpc.instance != null)
                        {
                            zone.RemoveGlobalKey(GlobalKeys.NoPortals);
                            checkedZone = null;
                        }
                    }
                }
                if (hints != null && net)
                {
                    hints.Clear(new List<ZNetPeer>(net.GetPeers()));
                }
                Logger.LogInfo("Spawn Island Lock turned off. Gameplay is back to normal for everyone.");
                return;
            }
            // Turning on forces a full session reset on the next Update.
            currentNet = null;
            Logger.LogInfo("Spawn Island Lock turned on.");
        }

        /// <summary>
        /// True only on a dedicated server with the switch on and a running world whose name
        /// matches World.Name case-insensitively. An empty name never matches.
        /// </summary>
        private bool Applies(ZNet net)
        {
            return switchedOn && net && net.IsServer() && net.IsDedicated() && ZNet.World != null && worldName.Length != 0 && string.Equals(ZNet.World.m_name, worldName, StringComparison.OrdinalIgnoreCase);
        }

        private void Update()
        {
            if (biomeRules == null)
            {
                return;
            }
            // enabledSetting exists only on the dedicated server, so clients never reload the
            // configuration here.
            if (configChanged && enabledSetting != null)
            {
                ApplySwitch();
            }
            // Runs only on the server. A newly saved map is adopted before optionsText is rebuilt
            // for the editor.
            if (areasOn)
            {
                BraleRex.AreaService.Update();
                UseLimitLayer();
                optionsText = OptionsText();
            }
            ZNet net = ZNet.instance;
            bool active = worldName != null && Applies(net);
            // The mismatch error is logged at most once per ZNet instance, and only when the
            // boundary is enabled but the world name does not match.
            if (switchedOn && worldName != null && net && net.IsServer() && net.IsDedicated() && ZNet.World != null)
            {
                if (!ReferenceEquals(mismatchNet, net))
                {
                    mismatchNet = net;
                    worldMismatchLogged = false;
                }
                if (restrictArea && !active && !worldMismatchLogged)
                {
                    worldMismatchLogged = true;
                    Logger.LogError("The enabled boundary does not apply: World.Name does not match the running world.");
                }
            }
            biomeRules.Tick(net, active);
            // The arrow fire and skill rules need an active world. Keeping items also needs the
            // restricted area. Whenever items are not being kept, stored items are handed back
            // through ReturnTick.
            if (net && net.IsServer() && net.IsDedicated())
            {
                ArrowFire.ServerTick(net, active && noArrowFireSetting != null && noArrowFireSetting.Value);
                bool noSkills = active && switchedOn && noSkillSetting != null && noSkillSetting.Value;
                SkillGain.ServerTick(net, noSkills);
                if (retainItems != null)
                {
                    List<ZNetPeer> connected = new List<ZNetPeer>(net.GetPeers());
                    retainItems.Forget(connected);
                    bool retain = active && restrictArea && RetainOn;
                    if (!retain)
                    {
                        retainItems.ReturnTick(net, Time.unscaledTime);
                    }
                    // A peer lacking a required feature gets an ErrorVersion status and is
                    // disconnected. The retain check runs first, so each peer is reported for a
                    // single missing feature.
                    if (retain || noSkills)
                    {
                        foreach (ZNetPeer peer in connected)
                        {
                            string missingFeature = null;
                            if (retain && !retainItems.CheckSupport(peer, Time.unscaledTime))
                            {
                                missingFeature = "keep items that cannot travel";
                            }
                            else if (noSkills && !SkillGain.CheckSupport(peer, Time.unscaledTime))
                            {
                                missingFeature = "stop skill gains";
                            }
                            if (missingFeature != null)
                            {
                                Logger.LogWarning("Client disconnected: this version of Spawn Island Lock is required to " + missingFeature + ".");
                                peer.m_rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                                net.Disconnect(peer);
                            }
                        }
                    }
                }
            }
            else if (net && !net.IsServer())
            {
                // Clients run their side of the three features whether or not the server uses
                // them.
                ArrowFire.ClientTick(net);
                SkillGain.ClientTick(net);
                RetainItems.ClientTick(net);
            }
            if (curtain != null)
            {
                curtain.Tick();
            }
            if (!active)
            {
                return;
            }
            // A new ZNet means a new session. The cached checks, the per-peer timers and the
            // failure log flag all start over.
            if (currentNet != net)
            {
                currentNet = net;
                checkedZone = null;
                checkedEvents = null;
                spawnChecked = false;
                spawnAllowed = false;
                crossings.Clear();
                missingCharacters.Clear();
                nextCheck = 0f;
                boundaryCheckStarted = Time.unscaledTime;
                boundaryFailureLogged = false;
                Logger.LogInfo("Rules are active for the configured world.");
            }
            float now = Time.unscaledTime;
            // Everything below runs at most four times a second.
            if (now < nextCheck)
            {
                return;
            }
            nextCheck = now + 0.25f;
            ZoneSystem zone = ZoneSystem.instance;
            if (!zone)
            {
                return;
            }
            // Forcing applies when the area is restricted but network portals cannot be filtered.
            // Native portals are then switched off so they cannot lead outside.
            ApplyPortalRule(zone, restrictArea && portalFilterUnavailable);
            RandEventSystem events = RandEventSystem.instance;
            // The running raid is reset once per RandEventSystem instance. After that, the
            // prefixes keep new raids from starting.
            if (disableRaids && events && events != checkedEvents && ZRoutedRpc.instance != null)
            {
                checkedEvents = events;
                events.ResetRandomEvent();
                Logger.LogInfo("Raids disabled.");
            }
            if (noHostileSetting != null && noHostileSetting.Value)
            {
                // Removal counts are summed and logged at most once a minute.
                hostileRemoved += hostileMobs.Tick(net, now);
                if (hostileRemoved > 0 && now >= hostileReportAt)
                {
                    hostileReportAt = now + 60f;
                    Logger.LogInfo("Hostile creatures removed: " + hostileRemoved + ".");
                    hostileRemoved = 0;
                }
            }
            if (!restrictArea || ZRoutedRpc.instance == null || ZDOMan.instance == null)
            {
                return;
            }
            // With no valid boundary and RequireValidBoundary on, ready players are rejected at
            // once when no area is loaded, and once the spawn is known to lie outside. While the
            // spawn is still unknown they are rejected only after 90 seconds, so a spawn still
            // missing at 30 s delays rejection.
            if (area == null || !CheckSpawn(zone))
            {
                if (requireValidBoundary)
                {
                    if (area == null || spawnChecked || now - boundaryCheckStarted >= 90f)
                    {
                        RejectPlayersWithoutBoundary(net);
                    }
                }
                return;
            }
            // The loops work on a copy because CheckPlayer may disconnect peers.
            List<ZNetPeer> peers = new List<ZNetPeer>(net.GetPeers());
            foreach (ZNetPeer peer in peers)
            {
                CheckPlayer(net, peer, now);
            }
            if (hints != null)
            {
                hints.Tick(peers, CharacterPosition, CellAllowed, originX, originZ, now);
            }
            // Drops the timers of peers no longer connected, so a reconnecting player starts
            // fresh.
            if (crossings.Count > 0)
            {
                foreach (ZNetPeer peer in new List<ZNetPeer>(crossings.Keys))
                {
                    if (!peers.Contains(peer))
                    {
                        crossings.Remove(peer);
                    }
                }
            }
            if (missingCharacters.Count > 0)
            {
                foreach (ZNetPeer peer in new List<ZNetPeer>(missingCharacters.Keys))
                {
                    if (!peers.Contains(peer))
                    {
                        missingCharacters.Remove(peer);
                    }
                }
            }
        }

        /// <summary>
        /// The error is logged once per session, but every pass disconnects all ready peers for as
        /// long as the boundary stays invalid.
        /// </summary>
        private void RejectPlayersWithoutBoundary(ZNet net)
        {
            if (!boundaryFailureLogged)
            {
                boundaryFailureLogged = true;
                Logger.LogError("The enabled boundary is invalid. Players will be disconnected until it is fixed.");
            }
            foreach (ZNetPeer peer in new List<ZNetPeer>(net.GetPeers()))
            {
                if (peer.IsReady())
                {
                    net.Disconnect(peer);
                }
            }
        }

        /// <summary>
        /// Moves old retained files without overwriting existing targets. The old retained folder
        /// is deleted only when empty, and the old config subfolder only when it has no subfolders
        /// left. The sibling folder is deleted outright. Any exception stops the remaining steps
        /// and is logged as a warning.
        /// </summary>
        private void MoveOldFolders(string retained)
        {
            string configPath = Paths.ConfigPath;
            string oldFolder = Path.Combine(configPath, "SpawnIslandLock");
            string oldSiblingFolder = Path.Combine(Path.GetDirectoryName(configPath), "SpawnIslandLock");
            try
            {
                string oldRetained = Path.Combine(oldFolder, "retained");
                if (Directory.Exists(oldRetained))
                {
                    Directory.CreateDirectory(retained);
                    foreach (string source in Directory.GetFiles(oldRetained))
                    {
                        string target = Path.Combine(retained, Path.GetFileName(source));
                        if (!File.Exists(target))
                        {
                            File.Move(source, target);
                        }
                    }
                    if (Directory.GetFiles(oldRetained).Length == 0)
                    {
                        Directory.Delete(oldRetained);
                    }
                }
                bool removed = false;
                if (Directory.Exists(oldFolder) && Directory.GetDirectories(oldFolder).Length == 0)
                {
                    Directory.Delete(oldFolder, true);
                    removed = true;
                }
                if (Directory.Exists(oldSiblingFolder))
                {
                    Directory.Delete(oldSiblingFolder, true);
                    removed = true;
                }
                string[] patterns = new[] { "SpawnIslandLock.draft-*", "SpawnIslandLock.world-*", "SpawnIslandLock.active-*", "SpawnIslandLock Area Editor.html" };
                foreach (string pattern in patterns)
                {
                    foreach (string oldFile in Directory.GetFiles(configPath, pattern))
                    {
                        File.Delete(oldFile);
                        removed = true;
                    }
                }
                if (removed)
                {
                    Logger.LogInfo("Files of earlier versions removed. Everything now lives in BepInEx/config/BraleRex.");
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Files of earlier versions could not all be moved (" + exception.GetType().Name + ").");
            }
        }

        /// <summary>
        /// OrphanedEntries is read by reflection from ConfigFile. Removing the Draft section and
        /// Area.EditorPort keeps Save from writing them back, and the file is saved only when
        /// something was removed.
        /// </summary>
        private void ForgetOldSettings()
        {
            PropertyInfo orphanedProperty = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries");
            Dictionary<ConfigDefinition, string> orphaned = orphanedProperty == null ? null : orphanedProperty.GetValue(Config, null) as Dictionary<ConfigDefinition, string>;
            if (orphaned == null)
            {
                return;
            }
            bool changed = false;
            foreach (ConfigDefinition definition in new List<ConfigDefinition>(orphaned.Keys))
            {
                if (definition.Section == "Draft" || definition.Section == "Area" && definition.Key == "EditorPort")
                {
                    orphaned.Remove(definition);
                    changed = true;
                }
            }
            if (changed)
            {
                Config.Save();
            }
        }

        /// <summary>
        /// Called by the area service to seed the limit layer. Each old cell is mapped through a
        /// point one unit past its corner on an 8-unit grid. For example, origin (100, -40) and
        /// cell (2, 3) give the point (117, -15). Without an old file the set is empty.
        /// </summary>
        private HashSet<long> LimitSeed()
        {
            HashSet<long> cells = new HashSet<long>();
            if (area == null && !legacyAreaRead)
            {
                legacyAreaRead = true;
                LoadArea(legacyAreaFile);
            }
            if (area == null)
            {
                return cells;
            }
            foreach (long cell in area)
            {
                float x = originX + (int)(cell >> 32) * BoundaryVisual.CellSize + 1f;
                float z = originZ + (int)cell * BoundaryVisual.CellSize + 1f;
                cells.Add(BraleRex.AreaMap.Key(BraleRex.AreaMap.CellOf(x), BraleRex.AreaMap.CellOf(z)));
            }
            return cells;
        }

        /// <summary>
        /// Returns null to accept the cells, or a message the editor shows. The spawn must be known
        /// and must lie inside the cells at LayerOrigin.
        /// </summary>
        private string CheckLimit(HashSet<long> cells)
        {
            Vector3 spawnPosition;
            if (!ZoneSystem.instance || !TryGetSpawn(ZoneSystem.instance, out spawnPosition))
            {
                return "The world is still loading. Try again after the spawn point is ready.";
            }
            if (cells.Count == 0 || !Boundary.Contains(cells, LayerOrigin, LayerOrigin, spawnPosition.x, spawnPosition.z))
            {
                return "Include the world spawn in the Limit area before saving.";
            }
            return null;
        }

        /// <summary>
        /// Pairs each editor key with its config entry. The array order is also the order of the
        /// items in optionsText.
        /// </summary>
        private KeyValuePair<string, ConfigEntry<bool>>[] Switches()
        {
            return new[]
            {
                new KeyValuePair<string, ConfigEntry<bool>>("enabled", enabledSetting),
                new KeyValuePair<string, ConfigEntry<bool>>("raids", raidsSetting),
                new KeyValuePair<string, ConfigEntry<bool>>("hostile", noHostileSetting),
                new KeyValuePair<string, ConfigEntry<bool>>("bosses", keepBossesSetting),
                new KeyValuePair<string, ConfigEntry<bool>>("arrowfire", noArrowFireSetting),
                new KeyValuePair<string, ConfigEntry<bool>>("retain", retainSetting),
                new KeyValuePair<string, ConfigEntry<bool>>("skills", noSkillSetting)
            };
        }

        /// <summary>
        /// Produces lines such as "item raids|DisableRaids|switch|1", skipping entries that were
        /// never bound.
        /// </summary>
        private string OptionsText()
        {
            StringBuilder text = new StringBuilder("group rules\n");
            foreach (KeyValuePair<string, ConfigEntry<bool>> entry in Switches())
            {
                if (entry.Value != null)
                {
                    text.Append("item ").Append(entry.Key).Append('|').Append(entry.Value.Definition.Key).Append("|switch|").Append(entry.Value.Value ? '1' : '0').Append('\n');
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// The first field of each item line names the switch, and its last field must be "1" for
        /// true, so any other value means false. Unknown keys are ignored and unmentioned switches
        /// keep their value. Saving is suspended so the file is written once.
        /// </summary>
        private string WriteOptions(string text)
        {
            Dictionary<string, bool> values = new Dictionary<string, bool>();
            foreach (string rawLine in text.Split('\n', StringSplitOptions.None))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("item "))
                {
                    string[] parts = line.Substring(5).Split('|', StringSplitOptions.None);
                    if (parts.Length >= 3)
                    {
                        values[parts[0]] = parts[parts.Length - 1] == "1";
                    }
                }
            }
            bool saveOnSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                foreach (KeyValuePair<string, ConfigEntry<bool>> entry in Switches())
                {
                    bool value;
                    if (entry.Value != null && values.TryGetValue(entry.Key, out value))
                    {
                        entry.Value.Value = value;
                    }
                }
                Config.Save();
            }
            catch (Exception exception)
            {
                return "The rules were not saved: " + exception.Message;
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnSet;
            }
            // The changes reach the running rules through ApplySwitch on the next Update, and the
            // editor sees them at once through optionsText.
            configChanged = true;
            optionsText = OptionsText();
            Logger.LogInfo("Rules saved from the area editor.");
            return null;
        }

        /// <summary>
        /// A map is recorded only once the spawn is known, so a map that arrives earlier is
        /// retried. A rejected map is still recorded, so it is not checked again.
        /// </summary>
        private void UseLimitLayer()
        {
            BraleRex.AreaMap map = BraleRex.AreaService.Current;
            if (map == null || ReferenceEquals(map, limitMap) || ZNet.World == null)
            {
                return;
            }
            if (!map.HasLayer("limit"))
            {
                limitSeen = true;
                return;
            }
            Vector3 spawnPosition;
            if (!ZoneSystem.instance || !TryGetSpawn(ZoneSystem.instance, out spawnPosition))
            {
                return;
            }
            limitMap = map;
            HashSet<long> cells = map.Cells("limit");
            // Cells identical to the current boundary at LayerOrigin only mark the layer as seen.
            if (area != null && originX == LayerOrigin && originZ == LayerOrigin && area.SetEquals(cells))
            {
                limitSeen = true;
                return;
            }
            if (CheckLimit(cells) != null)
            {
                Logger.LogError("Limit area ignored: the world spawn is outside it. The previous boundary was kept.");
                return;
            }
            bool updated = limitSeen;
            limitSeen = true;
            area = cells;
            originX = originZ = LayerOrigin;
            // A new boundary invalidates the cached spawn check and all per-peer timers.
            spawnChecked = false;
            crossings.Clear();
            missingCharacters.Clear();
            // Only an update from the editor, not the first load, forces World.Name to the running
            // world and enables the boundary. The settings are saved and the session is reset.
            if (updated)
            {
                if (!areaSetting.Value || !string.Equals(worldSetting.Value, ZNet.World.m_name, StringComparison.OrdinalIgnoreCase))
                {
                    worldSetting.Value = ZNet.World.m_name;
                    areaSetting.Value = true;
                    Config.Save();
                    worldName = worldSetting.Value;
                    restrictArea = true;
                    currentNet = null;
                }
            }
            Logger.LogInfo((updated ? "Limit area updated from the area editor. Cells: " : "Limit area loaded. Cells: ") + cells.Count + ".");
        }

        /// <summary>
        /// Acts only when the key is absent and adds it through the reflected
        /// GlobalKeyAdd("noportals", false), then calls SendGlobalKeys with 0L. A given zone is
        /// logged once.
        /// </summary>
        private void ApplyPortalRule(ZoneSystem zone, bool force)
        {
            if (!disablePortals && !force || sendGlobalKeys == null || addGlobalKey == null || ZRoutedRpc.instance == null || zone.GetGlobalKey(GlobalKeys.NoPortals))
            {
                return;
            }
            addGlobalKey.Invoke(zone, new object[] { "noportals", false });
            sendGlobalKeys.Invoke(zone, new object[] { 0L });
            if (checkedZone != zone)
            {
                Logger.LogInfo("Native portals disabled.");
            }
            checkedZone = zone;
        }

        /// <summary>
        /// The result is cached once the spawn is found. A spawn outside the boundary keeps
        /// enforcement off and, with RequireValidBoundary, leads to rejecting players.
        /// </summary>
        private bool CheckSpawn(ZoneSystem zone)
        {
            if (spawnChecked)
            {
                return spawnAllowed;
            }
            if (!TryGetSpawn(zone, out spawn))
            {
                return false;
            }
            spawnChecked = true;
            spawnAllowed = Contains(spawn);
            if (spawnAllowed)
            {
                Logger.LogInfo("Area boundary active.");
            }
            else
            {
                Logger.LogError("Area enforcement is inactive. The spawn point is outside the boundary.");
            }
            return spawnAllowed;
        }

        /// <summary>
        /// The spawn is the start location closest to the world origin. It fails while the game or
        /// that location is not yet available.
        /// </summary>
        private static bool TryGetSpawn(ZoneSystem zone, out Vector3 position)
        {
            Game game = Game.instance;
            ZoneSystem.LocationInstance location;
            if (game && zone.FindClosestLocation(game.m_StartLocation, Vector3.zero, out location))
            {
                position = location.m_position;
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        private bool Contains(Vector3 position)
        {
            return Boundary.Contains(area, originX, originZ, position.x, position.z);
        }

        /// <summary>
        /// Peers that are not ready are skipped. A missing, foreign or non-player character starts
        /// a 45 second timer and ends in a disconnect. Both the character position and the peer's
        /// reference position must be allowed.
        /// </summary>
        private void CheckPlayer(ZNet net, ZNetPeer peer, float now)
        {
            if (!peer.IsReady())
            {
                return;
            }
            ZDO character = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            Game game = Game.instance;
            if (character == null || character.GetOwner() != peer.m_uid || !game || !game.m_playerPrefab || character.GetPrefab() != game.m_playerPrefab.name.GetStableHashCode())
            {
                float missingSince;
                if (!missingCharacters.TryGetValue(peer, out missingSince))
                {
                    missingCharacters[peer] = now;
                    return;
                }
                if (now - missingSince >= CharacterValidationTimeout)
                {
                    missingCharacters.Remove(peer);
                    crossings.Remove(peer);
                    Logger.LogWarning("Player disconnected because the server could not validate their character.");
                    net.Disconnect(peer);
                }
                return;
            }
            // Back inside, the crossing ends and the item-retention state of that peer is reset.
            missingCharacters.Remove(peer);
            Vector3 position = character.GetPosition();
            if (PlayerPositionsAllowed(peer.m_uid, position, peer.m_refPos))
            {
                crossings.Remove(peer);
                if (retainItems != null)
                {
                    retainItems.Reset(peer);
                }
                return;
            }
            Crossing crossing;
            if (!crossings.TryGetValue(peer, out crossing))
            {
                crossing = new Crossing { Since = now };
                crossings.Add(peer, crossing);
            }
            // The timeout counts from the first moment outside, including the time spent waiting
            // for items to be kept.
            if (now - crossing.Since >= CorrectionTimeout)
            {
                crossings.Remove(peer);
                Logger.LogWarning("Player disconnected after remaining outside the boundary.");
                net.Disconnect(peer);
                return;
            }
            if (now < crossing.NextCorrection)
            {
                return;
            }
            bool failed;
            // With retention on, the teleport waits until the items are secured. A failure to keep
            // them disconnects the player instead.
            if (RetainOn && !retainItems.ReadyToSendBack(peer, now, out failed))
            {
                if (failed)
                {
                    crossings.Remove(peer);
                    Logger.LogWarning("Player disconnected: items that cannot travel could not be kept before sending them back.");
                    net.Disconnect(peer);
                }
                return;
            }
            crossing.NextCorrection = now + CorrectionInterval;
            // Teleports the player two units above the spawn location.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "RPC_TeleportPlayer", spawn + Vector3.up * 2f, Quaternion.identity, true);
        }

        /// <summary>
        /// Omits the prefab check of CheckPlayer. It only supplies positions for the curtain hints.
        /// </summary>
        private Vector3? CharacterPosition(ZNetPeer peer)
        {
            ZDO character = peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            if (character == null || character.GetOwner() != peer.m_uid)
            {
                return null;
            }
            return character.GetPosition();
        }

        /// <summary>
        /// Tests the cell's corner point. With origin (4, 4), cell (2, -1) tests (20, -4).
        /// </summary>
        private bool CellAllowed(int cellX, int cellZ)
        {
            return Contains(new Vector3(originX + cellX * BoundaryVisual.CellSize, 0f, originZ + cellZ * BoundaryVisual.CellSize));
        }

        /// <summary>
        /// Each of the two positions must be inside the boundary or at an authorized parking spot.
        /// </summary>
        private bool PlayerPositionsAllowed(long peerId, Vector3 characterPosition, Vector3 referencePosition)
        {
            return (Contains(characterPosition) || IsAuthorizedPortalTransit(peerId, characterPosition))
                && (Contains(referencePosition) || IsAuthorizedPortalTransit(peerId, referencePosition));
        }

        /// <summary>
        /// Replaces ldfld World.m_seedName, so it consumes the World from the stack and leaves a
        /// string, just like the field read.
        /// </summary>
        private static string SeedTextForNetwork(World world)
        {
            if (!instance || !instance.HidesSeed(world))
            {
                return world.m_seedName;
            }
            return SeedPrivacyMarker;
        }

        /// <summary>
        /// An empty World.Name hides the seed text in every world. When the switch is off, the real
        /// text is sent.
        /// </summary>
        private bool HidesSeed(World world)
        {
            return switchedOn && hideSeedText && (worldName.Length == 0 || string.Equals(world.m_name, worldName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Harmony binds this parameter by its name, worldName. Only a registration name equal to
        /// the seed text is replaced, and it becomes the world name.
        /// </summary>
        private static void RedactRegistrationName(ref string worldName)
        {
            World world = ZNet.World;
            if (world != null && worldName == world.m_seedName && instance && instance.HidesSeed(world))
            {
                worldName = world.m_name;
            }
        }

        private static bool RaidsDisabled()
        {
            return instance && instance.disableRaids && instance.Applies(ZNet.instance);
        }

        /// <summary>
        /// Swaps every direct call to the portal predicate for PortalAllowedForNetwork, which has
        /// the same signature. Finding none throws, and Start then unpatches and marks the filter
        /// unavailable.
        /// </summary>
        private static IEnumerable<CodeInstruction> PatchPortalPredicate(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodInfo replacement = AccessTools.Method(typeof(Plugin), nameof(PortalAllowedForNetwork));
            bool replaced = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Call && object.Equals(instruction.operand, portalPredicate))
                {
                    instruction.operand = replacement;
                    replaced = true;
                }
                yield return instruction;
            }
            if (!replaced)
            {
                throw new InvalidOperationException("Portal filter call not found in " + original.Name);
            }
        }

        /// <summary>
        /// Each read of the seed field turns into a static call with the same stack effect. Finding
        /// none throws, which InstallSeedPrivacy catches and logs.
        /// </summary>
        private static IEnumerable<CodeInstruction> RedactSeedReads(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            FieldInfo seedField = AccessTools.Field(typeof(World), "m_seedName");
            MethodInfo replacement = AccessTools.Method(typeof(Plugin), nameof(SeedTextForNetwork));
            bool replaced = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, seedField))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replaced = true;
                }
                yield return instruction;
            }
            if (!replaced)
            {
                throw new InvalidOperationException("Seed text read not found in " + original.Name + ".");
            }
        }

        private sealed class Crossing
        {
            /// <summary>
            /// Time the player was first found outside in the current episode.
            /// </summary>
            public float Since;
            /// <summary>
            /// Starts at zero, so the first correction happens on the first check.
            /// </summary>
            public float NextCorrection;
        }

        [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
        private static class ScheduledRaids
        {
            /// <summary>
            /// Returning false skips the scheduled raid update while raids are disabled in the
            /// active world.
            /// </summary>
            private static bool Prefix()
            {
                return !RaidsDisabled();
            }
        }

        [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
        private static class StartRaid
        {
            private static bool Prefix(RandomEvent __0)
            {
                // A null event passes through, so clearing the current event still works while new
                // raids are blocked.
                return __0 == null || !RaidsDisabled();
            }
        }
    }
}
