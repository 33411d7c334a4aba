/*
 * Builds a full-screen map screen at runtime, follows the device location, downloads and caches
 * vector map tiles around the player, and places creature and quest markers that the player can
 * select and engage. Initialize builds the whole UI once and leaves the object inactive; Show
 * activates it, opens the map page and starts Locate, which waits for the location service,
 * recenters on the first fix and loads the surrounding tiles. Update runs every frame: it reads
 * new fixes, moves the player and markers, reloads tiles when the player crosses into another
 * tile, polls server spawns and quests while online, and rewrites the encounter card. Offline,
 * creatures come from path features in the decoded tiles plus a demo creature placed beside the
 * player; online, they come from the server about every 30 seconds. TryFight hides the map and
 * passes the chosen encounter to the fight or onlineFight callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ArMmo;
using Quarador.Local;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace ArMmo
{
/// <summary>
/// All map, marker and quest state lives on this one component. The public delegate fields are the
/// hooks the hosting code uses to receive fights, supply names and profiles, and react to closing.
/// </summary>
public sealed class WorldMap : MonoBehaviour
{
    /// <summary>
    /// Every tile fetch, cache file name and TilePosition conversion uses this zoom level, so
    /// graphic.center, Spawn.tile and loadedX/loadedY are all fractional or whole tile coordinates
    /// at this zoom.
    /// </summary>
    const int Zoom = 14;
    /// <summary>
    /// Compared against MapTile.Distance results, which the card text shows in metres; CanEnter and
    /// the button text both depend on it.
    /// </summary>
    public const double BattleRadius = 10;
    [Serializable]
    class ServerSpawn
    {
        public string id;
        public string creature_code;
        public string expires_at;
        public string name;
        public string difficulty;
        public string placement;
        public int level;
        public int health;
        public double latitude;
        public double longitude;
    }
    [Serializable]
    class PopulationMeta
    {
        public string population_status;
    }
    [Serializable]
    class ServerSpawns
    {
        public ServerSpawn[] data;
        public PopulationMeta meta;
    }
    sealed class Spawn
    {
        public string id, code, name, difficulty;
        public int level, health;
        public bool unverified;
        public long expires;
        public double lat, lon;
        public Vector2 tile;
        public bool skeleton;
        public RectTransform marker;
        public Text label;
        public MapGoblinIcon icon;
        public Image portrait;
        public FantasyFrame frame;
    }
    /// <summary>
    /// Static, so it outlives this component and any rebuilt map. It holds demo creature ids that
    /// were defeated; unlike other ids they are never written to LocalPreferences, and
    /// EnsureNearbyCreature removes them again when it replaces the demo marker.
    /// </summary>
    static readonly HashSet<string> defeatedDemo = new HashSet<string>();
    /// <summary>
    /// Tracks which page ShowPage last opened; UpdateCompass shows the compass only while this is
    /// the map.
    /// </summary>
    string currentPage = "World Map";
    readonly Dictionary<string, Button> navigation = new Dictionary<string, Button>();
    /// <summary>
    /// Rebuilt every Update with the screen positions of markers already drawn, so later markers
    /// within 48 units of one of them are hidden.
    /// </summary>
    readonly List<Vector2> visibleMarkers = new List<Vector2>();
    /// <summary>
    /// Shown in the header and encounter card while online; replaced after every server response.
    /// </summary>
    string spawnStatus = "Online world • locating nearby creatures";
    /// <summary>
    /// Offline fight callback, given the spawn id and whether it is a skeleton.
    /// </summary>
    public Action<string, bool> fight;
    /// <summary>
    /// Online fight callback, given the JSON entry body built in TryFight.
    /// </summary>
    public Action<string> onlineFight;
    /// <summary>
    /// When unset or returning null, ShowPage falls back to a new DemoProfile.
    /// </summary>
    public Func<DemoProfile> getProfile;
    RectTransform page, header, encounterCard;
    Text pageTitle, pageContent;
    RectTransform preferences;
    RectTransform journalViewport;
    Button settingsShortcut;
    Button accountShortcut;
    Text soundPreference, motionPreference;
    InventoryView inventoryView;
    ProgressionView progressionView;
    /// <summary>
    /// Static counter that gives each demo creature a new id, so a newly placed demo creature never
    /// reuses a defeated id.
    /// </summary>
    static int demoSequence;
    public Action close;
    public Func<string> enemyName;
    RectTransform root;
    RectTransform mapRect, player;
    WorldMapGraphic graphic;
    Text status, details, town, creatureTitle, creatureTag;
    Image encounterPortrait;
    /// <summary>
    /// Loaded in Initialize; Title keeps the built-in font when this resource is missing.
    /// </summary>
    static Font titleFont;
    Button battle;
    Button locateButton;
    readonly List<Spawn> spawns = new List<Spawn>();
    /// <summary>
    /// mapError switches the Recenter button to "Retry map" and the status text source;
    /// spawnLoading prevents overlapping spawn requests.
    /// </summary>
    bool mapError, spawnLoading;
    /// <summary>
    /// Compared with Time.unscaledTime; setting it to 0 forces a spawn request on the next eligible
    /// Update.
    /// </summary>
    float nextSpawnCheck;
    /// <summary>
    /// Starts at int.MinValue so the first Update with a fix always sees a tile change and reloads,
    /// unless Locate is still loading.
    /// </summary>
    int loadedX = int.MinValue;
    Spawn selected;
    string networkStatus = "";
    /// <summary>
    /// loading stops Locate and Reload from running at the same time; preview blocks location
    /// reads, tile reloads, compass readings and fights.
    /// </summary>
    bool loading, hasFix, preview;
    /// <summary>
    /// fixTime holds the fix timestamp in Unix seconds, as reported by LocationInfo.
    /// </summary>
    double latitude, longitude, fixTime;
    float accuracy;
    int loadedY;
    /// <summary>
    /// Tile URL template containing {z}, {x} and {y}; null until the tile service metadata or its
    /// cached copy has been read.
    /// </summary>
    string template;
    [Serializable]
    sealed class TileSource
    {
        public string[] tiles;
    }
    RectTransform compassPanel;
    RpgCompassStrip compassStrip;
    MapNavigationIcon playerArrow;
    readonly MapHeadingSensor mapSensor = new MapHeadingSensor();
    /// <summary>
    /// mapHeading is the smoothed heading in degrees applied to the player arrow and compass strip.
    /// </summary>
    float mapHeading, diagnosticAt;
    bool headingReady;
    QuestClient questClient;
    QuestJournal questJournal;
    /// <summary>
    /// nextQuestRead throttles quest polling; questNoticeUntil is when the "Quest complete" notice
    /// stops showing.
    /// </summary>
    float nextQuestRead, questNoticeUntil;
    /// <summary>
    /// questOwner is the character id whose quests are loaded; when the session character changes,
    /// the tracked waypoint is dropped and quests are re-read.
    /// </summary>
    string questOwner, questNotice;
    QuestWaypoint questWaypoint;
    readonly List<QuestWaypoint> questMarkers = new List<QuestWaypoint>();
    sealed class QuestWaypoint
    {
        public QuestData.Quest quest; public QuestData.Objective objective; public QuestData.Target target;
        public string id, title, art; public RectTransform marker; public FantasyFrame frame;
    }

    /// <summary>
    /// Must run once before Show. It builds every panel, button and sub-view, then leaves the
    /// object inactive. Later methods assume the fields filled here are non-null.
    /// </summary>
    public void Initialize(RectTransform parent)
    {
        titleFont = Resources.Load<Font>("UI/Cinzel");
        var self = (RectTransform)transform;
        // Reparents to the canvas root so the map covers the whole screen whatever parent it was
        // given.
        self.SetParent(parent.GetComponentInParent<Canvas>().transform, false);
        self.anchorMin = Vector2.zero; self.anchorMax = Vector2.one;
        self.offsetMin = self.offsetMax = Vector2.zero;
        mapRect = Panel(transform, "Fullscreen map", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white);
        // Clips tile geometry and markers that are panned past the screen edges.
        mapRect.gameObject.AddComponent<RectMask2D>();
        var mapObj = new GameObject("Cartoon town", typeof(RectTransform), typeof(CanvasRenderer), typeof(WorldMapGraphic));
        var r = (RectTransform)mapObj.transform;
        r.SetParent(mapRect, false); r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = r.offsetMax = Vector2.zero;
        graphic = mapObj.GetComponent<WorldMapGraphic>();
        graphic.owner = this;
        // The player marker is positioned every Update relative to graphic.center; its size is
        // fixed at 36 regardless of the offsets passed here.
        var marker = Panel(mapRect, "You", new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(-7,-7), new Vector2(7,7), new Color(.4f,.93f,1));
        player = marker; player.sizeDelta = new Vector2(36, 36); FantasyFrame.Attach(marker, FantasyFrame.Style.Medallion);
        // The child MapNavigationIcon created here is later fetched by BuildCompass as the heading
        // arrow, so it must stay the first such icon under the marker.
        AddIcon(marker, "Player", new Vector2(27, 27), new Vector2(0, 0), new Color(.48f, .96f, 1f)); marker.GetComponent<Image>().raycastTarget = false;
        // Kept separate from mapRect because Update pins its anchors to the screen safe area; it
        // is transparent and ignores raycasts so drags fall through to the map.
        root = Panel(transform, "Safe navigation", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.clear);
        root.GetComponent<Image>().raycastTarget = false;
        header = Panel(root, "Map heading", new Vector2(0,1), Vector2.one, new Vector2(12,-116), new Vector2(-12,-10), Color.white);
        FantasyFrame.Attach(header, FantasyFrame.Style.Panel);
        var name = TextAt(header, "H E R T M I R E", 19, new Vector2(18,-34), new Vector2(-18,-8), new Color(.9f,.73f,.44f));
        Title(name); name.alignment = TextAnchor.UpperCenter;
        town = TextAt(header, "THE WORLD", 18, new Vector2(18,-62), new Vector2(-18,-37), new Color(.96f,.91f,.76f));
        Title(town); town.alignment = TextAnchor.UpperCenter; town.resizeTextForBestFit = true;
        town.resizeTextMinSize = 12; town.resizeTextMaxSize = 18;
        status = TextAt(header, "Finding your location…", 10, new Vector2(18,-94), new Vector2(-18,-66), new Color(.62f,.75f,.74f));
        status.alignment = TextAnchor.UpperCenter;
        // Anchored to the bottom edge and stretched horizontally; it is only visible on the map
        // page.
        encounterCard = Panel(root, "Encounter card", Vector2.zero, Vector2.right, new Vector2(12,113), new Vector2(-12,275), Color.white);
        FantasyFrame.Attach(encounterCard, FantasyFrame.Style.Panel);
        var art = Panel(encounterCard, "Target portrait", new Vector2(0,1), new Vector2(0,1), new Vector2(14,-85), new Vector2(80,-19), Color.white);
        FantasyFrame.Attach(art, FantasyFrame.Style.Medallion);
        encounterPortrait = Portrait(art, false);
        encounterPortrait.enabled = false;
        creatureTag = TextAt(encounterCard, "NEARBY ENCOUNTERS", 10, new Vector2(92,-31), new Vector2(-15,-15), new Color(.74f,.59f,.33f));
        creatureTitle = TextAt(encounterCard, "Choose your foe", 19, new Vector2(92,-62), new Vector2(-15,-33), new Color(.98f,.9f,.7f));
        Title(creatureTitle); details = TextAt(encounterCard, "Select a portrait on the map.", 11, new Vector2(92,-99), new Vector2(-15,-64), new Color(.67f,.79f,.77f));
        // TryFight first gives a tracked quest waypoint the click, so this same button also
        // performs quest interactions.
        battle = MakeButton(encounterCard, "Select a creature", 14f, 13f, -14f, 57f, TryFight);
        battle.GetComponentInChildren<FantasyFrame>().style = FantasyFrame.Style.Primary;
        // Doubles as "Retry map": zeroing nextSpawnCheck forces a spawn refresh, an existing fix
        // recenters the view, and Locate is restarted unless one is running or preview is set;
        // LoadTiles clears mapError again.
        locateButton = MakeButton(root, "Recenter", 12f, 289f, -288f, 333f, () => {
            nextSpawnCheck = 0;
            if (hasFix) Recenter();
            if (!loading && !preview) StartCoroutine(Locate());
        });
        // The factors are not inverses: 0.7 × 1.4 = 0.98, so pressing minus then plus leaves the
        // scale at 98%.
        MakeButton(root, "−", 308f, 289f, -64f, 333f, () => ZoomBy(.7f));
        MakeButton(root, "+", 362f, 289f, -12f, 333f, () => ZoomBy(1.4f));

        // One shared page panel hosts every non-map screen; ShowPage swaps its contents and
        // visibility.
        page = Panel(root, "Adventurer journal", Vector2.zero, Vector2.one, new Vector2(12,105), new Vector2(-12,-125), new Color(.025f,.055f,.055f,.99f));
        FantasyFrame.Attach(page, FantasyFrame.Style.Panel);
        pageTitle = TextAt(page, "", 26, new Vector2(20,-65), new Vector2(-20,-20), new Color(1,.81f,.43f));
        Title(pageTitle);
        pageContent = TextAt(page, "", 17, new Vector2(20,-480), new Vector2(-20,-82), new Color(.84f,.89f,.85f));
        pageContent.rectTransform.anchorMin = Vector2.zero; pageContent.rectTransform.offsetMin = new Vector2(20,20);
        page.gameObject.SetActive(false);

        var nav = Panel(root, "Navigation", Vector2.zero, Vector2.right, new Vector2(8,24), new Vector2(-8,100),
            new Color(.025f,.055f,.055f,.98f));
        FantasyFrame.Attach(nav, FantasyFrame.Style.Panel);
        string[] tabs = { "World Map", "Inventory", "Skills", "Quests" };
        // Each tab spans a quarter of the bar: for i = 1 the anchors run from 0.25 to 0.5, with 4
        // units of padding on each side.
        for (int i = 0; i < tabs.Length; i++)
        {
            string tab = tabs[i];
            // Copying tabs[i] into a local lets each lambda capture its own tab name.
            var button = MakeButton(nav, tab, 0f, 8f, 0f, 64f, () => ShowPage(tab));
            var tr = (RectTransform)button.transform; tr.anchorMin = new Vector2((float)i/tabs.Length,0); tr.anchorMax = new Vector2((float)(i+1)/tabs.Length,0);
            tr.offsetMin = new Vector2(4,7); tr.offsetMax = new Vector2(-4,69);
            var tabText = button.GetComponentInChildren<Text>(); tabText.fontSize = 9;
            tabText.rectTransform.offsetMin = new Vector2(1,6); tabText.rectTransform.offsetMax = new Vector2(-1,-40);
            AddIcon(tr, tab, new Vector2(27, 27), new Vector2(0, 9), new Color(.82f, .69f, .43f));
            navigation[tab] = button;
        }
        var attribution = TextAt(root, "OpenFreeMap  © OpenMapTiles  ·  © OpenStreetMap", 9, Vector2.zero, Vector2.zero, new Color(.94f,.97f,.9f));
        attribution.rectTransform.anchorMin = Vector2.zero; attribution.rectTransform.anchorMax = Vector2.right;
        attribution.rectTransform.offsetMin = new Vector2(12,2); attribution.rectTransform.offsetMax = new Vector2(-12,21);
        attribution.raycastTarget = true;
        // A Button on the attribution text makes the whole line tappable and opens the tile
        // service page.
        var tappable = attribution.gameObject.AddComponent<Button>(); tappable.targetGraphic = attribution;
        tappable.onClick.AddListener(() => Application.OpenURL("https://openfreemap.org/quick_start/"));
        settingsShortcut = MakeButton(root, "Settings", 292f, 345f, -12f, 384f, () => ShowPage("Settings"));
        MakeButton(page, "Back to Map", 18f, 16f, -18f, 58f, BackToMap);
        // pageContent is moved into this masked viewport; the ContentSizeFitter grows the text to
        // its preferred height so the ScrollRect can scroll it vertically, clamped at both ends.
        journalViewport = Panel(page, "Scrollable journal", Vector2.zero, Vector2.one, new Vector2(20,76), new Vector2(-20,-82), Color.clear);
        journalViewport.gameObject.AddComponent<RectMask2D>();
        var scroll = journalViewport.gameObject.AddComponent<ScrollRect>(); scroll.horizontal = false; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.viewport = journalViewport;
        pageContent.rectTransform.SetParent(journalViewport, false); pageContent.rectTransform.anchorMin = Vector2.up; pageContent.rectTransform.anchorMax = Vector2.one;
        pageContent.rectTransform.pivot = Vector2.up; pageContent.rectTransform.offsetMin = pageContent.rectTransform.offsetMax = Vector2.zero;
        pageContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize; scroll.content = pageContent.rectTransform;
        // Visible only on the Settings page, in the space ShowPage leaves free by raising the
        // journal's bottom edge.
        preferences = Panel(page, "Device preferences", Vector2.zero, Vector2.right, new Vector2(18,78), new Vector2(-18,248), Color.clear);
        // Flips the stored value between 1 and 0, saves it, and applies it directly as the global
        // audio volume.
        soundPreference = MakeButton(preferences, "", 0, 112, 0, 164, () => { int v = LocalPreferences.GetInt("quarador.settings.sound",1)==1?0:1; LocalPreferences.SetInt("quarador.settings.sound",v); LocalPreferences.Save(); AudioListener.volume=v; RefreshPreferences(); }).GetComponentInChildren<Text>();
        // 1 minus the stored value toggles it between 0 and 1.
        motionPreference = MakeButton(preferences, "", 0, 56, 0, 108, () => { LocalPreferences.SetInt("quarador.settings.reducedMotion",1-LocalPreferences.GetInt("quarador.settings.reducedMotion",0)); LocalPreferences.Save(); RefreshPreferences(); }).GetComponentInChildren<Text>();
        MakeButton(preferences, "Character overview", 0, 0, 0, 52, () => ShowPage("Character"));
        accountShortcut = MakeButton(page, "Characters / Sign out", 18, 76, -18, 122, () => SceneManager.LoadScene("QuaradorOpening"));
        accountShortcut.gameObject.SetActive(false);
        preferences.gameObject.SetActive(false);
        // The inventory and progression views are built as children of page and stay hidden until
        // ShowPage opens them online.
        inventoryView = new GameObject("Online inventory", typeof(RectTransform)).AddComponent<InventoryView>();
        inventoryView.Initialize(page); inventoryView.gameObject.SetActive(false);
        progressionView = new GameObject("Online progression", typeof(RectTransform)).AddComponent<ProgressionView>();
        progressionView.Initialize(page); progressionView.gameObject.SetActive(false);
        // InitializeQuests needs page to exist, and BuildCompass needs root and the player's icon,
        // so these calls come last.
        InitializeQuests();
        BuildCompass();
        gameObject.SetActive(false);
    }
    void RefreshPreferences()
    {
        soundPreference.text = "Sound effects: " + (LocalPreferences.GetInt("quarador.settings.sound", 1) == 1 ? "On" : "Off");
        motionPreference.text = "Reduced motion: " + (LocalPreferences.GetInt("quarador.settings.reducedMotion", 0) == 1 ? "On" : "Off");
    }
    public void BackToMap() { ShowPage("World Map"); }
    void ShowPage(string name)
    {
        foreach (var item in navigation) item.Value.GetComponentInChildren<FantasyFrame>().Select(item.Key==name);
        if (inventoryView) inventoryView.gameObject.SetActive(false);
        if (progressionView) progressionView.gameObject.SetActive(false);
        if (questJournal) questJournal.gameObject.SetActive(false);
        journalViewport.gameObject.SetActive(true); pageTitle.gameObject.SetActive(true);
        currentPage = name;
        page.gameObject.SetActive(name != "World Map");
        encounterCard.gameObject.SetActive(name == "World Map");
        accountShortcut.gameObject.SetActive(OnlineSession.Active && name == "Character");
        preferences.gameObject.SetActive(name == "Settings");
        settingsShortcut.gameObject.SetActive(name == "World Map");
        // The bottom inset makes room for what sits below the journal: 260 clears the preferences
        // panel (78 to 248), 136 clears the sign-out button (76 to 122), and 76 clears the Back
        // button (16 to 58).
        journalViewport.offsetMin = new Vector2(20, name == "Settings" ? 260f : OnlineSession.Active && name == "Character" ? 136f : 76f);
        // Scrolls the journal back to the top each time a page opens.
        pageContent.rectTransform.anchoredPosition = Vector2.zero;
        if (name == "World Map") return;
        // Profile values feed the offline Character, Inventory and Quests texts.
        var profile = getProfile?.Invoke() ?? new DemoProfile();
        pageTitle.text = name.ToUpperInvariant();
        if (name == "Settings") { RefreshPreferences(); pageContent.text = "LOCAL DEMO\n\nProgress stays on this device.\n\nReduced motion disables entrance fades.\n\nAccounts are not connected."; }
        if (name == "Character") pageContent.text = string.Format("LOCAL ADVENTURER\n\nLevel {0}  ·  {1} XP\nGold {2}  ·  Hunts cleared {3}\n\nThis is your local demo profile.\n\nOnline sign-in, character creation and selection are not connected yet.", profile.Level, profile.xp, profile.gold, profile.hunts);
        if (OnlineSession.Active)
        {
            var c = OnlineSession.Character;
            // Online pages replace the text journal with dedicated views, so the journal and title
            // are hidden first.
            if (name == "Inventory") { journalViewport.gameObject.SetActive(false); pageTitle.gameObject.SetActive(false); inventoryView.Open("Bag"); }
            if (name == "Skills" || name == "Character") { journalViewport.gameObject.SetActive(false); pageTitle.gameObject.SetActive(false); progressionView.Open(name=="Skills"?"Skills":"Level", name=="Character"); }
            if (name == "Quests") { journalViewport.gameObject.SetActive(false); pageTitle.gameObject.SetActive(false); questJournal.Open(); }
            if (name == "Character") pageContent.text = string.Format("{0}\n\n{1} · Level {2}\n{3} XP · {4} gold\n\nOnline character. Progress is stored on the server.", c.name, c.@class, c.level, c.xp, c.gold);
            if (name == "Settings") pageContent.text = "ONLINE WORLD\n\nSound and motion settings apply to this device.\n\nOpen Character overview to change characters or sign out. Sign-in is session-only.";
            return;
        }
        if (name == "Inventory") pageContent.text = string.Format("YOUR SATCHEL\n\nGold coins                          {0}\nHealing potions                  {1} / 5\n\nEQUIPMENT · PREVIEW\n\nWeapon slot                     Empty\nArmor slot                        Empty\nTrinket slot                       Empty\n\nGold and potions reflect your saved progress. Equipment, item inspection, and gear drops are coming later.", profile.gold, profile.potions);
        if (name == "Skills") pageContent.text = "SPELLBOOK\n\nFirebolt · Learned\n15 mana · 25 base damage\n\nFrost Shard · " + (profile.frostLearned ? "Learned" : "Train at camp for 25 gold") + "\n20 mana · 40 base damage + slow\n\nFUTURE ARTS · PREVIEW\n\nHealing Light · Not implemented\nArcane Ward · Not implemented\n\nTraining has no level gate. Expanded skill trees and proficiency are coming later.";
        if (name == "Quests") pageContent.text = string.Format("TROUBLE NEAR ASHWOOD\n\nEnemies cleared                 {0} / 3\nHunts completed                {1}\n\nDefeat creatures and collect their loot to progress. Clear three encounters for a 25-gold bounty.\n\nTOWN CONTRACTS · PREVIEW\n\nExplore a landmark\nMeet a local trainer\nDefeat an elite creature\n\nTown contracts are mockups; they do not award rewards yet.", profile.stage, profile.hunts);
    }
    public void Show()
    {
        nextQuestRead = 0;
        gameObject.SetActive(true);
        ShowPage("World Map");
        // Skips Locate when one is already running, so showing the map twice does not start a
        // second location wait.
        if (!loading) StartCoroutine(Locate());
    }
    public void Hide()
    {
        // StopAllCoroutines can abort Locate or LoadTiles midway, so loading is cleared by hand or
        // later reloads would stay blocked.
        StopAllCoroutines(); loading = false; Input.location.Stop();
        gameObject.SetActive(false);
    }
    void OnDisable()
    {
        mapSensor.Stop(); Input.location.Stop(); loading = false; spawnLoading = false;
    }
    void ZoomBy(float factor)
    {
        graphic.scale = Mathf.Clamp(graphic.scale * factor, 250, 3200);
        graphic.SetVerticesDirty();
    }
    void Recenter()
    {
        // Centers the view on the last fix; dragging elsewhere changes graphic.center until this
        // runs again.
        graphic.center = MapTile.TilePosition(latitude, longitude, Zoom);
        graphic.SetVerticesDirty();
    }
    IEnumerator Locate()
    {
        loading = true;
        if (!Input.location.isEnabledByUser)
        {
            // Leaves hasFix as it was; the status tells the user to retry via Recenter.
            networkStatus = "Enable phone Location, then tap Recenter.";
            loading = false;
            yield break;
        }
        StartMapCompass();
        // The view recenters only on the first fix. Later fixes move the player marker without
        // panning a map the user may have dragged. It is judged before waiting, because Update
        // reads the fix as soon as the service runs.
        bool first = !hasFix;
        // Asks for about 5 m accuracy and updates after about 3 m of movement.
        Input.location.Start(5f, 3f);
        networkStatus = "Acquiring location…";
        // Waits up to 25 s of real time, so a paused time scale does not stretch the wait.
        float until = Time.realtimeSinceStartup + 25;
        while (Input.location.status == LocationServiceStatus.Initializing && Time.realtimeSinceStartup < until)
            yield return null;
        // Covers a failed or stopped service as well as one still initializing when the wait runs
        // out.
        if (Input.location.status != LocationServiceStatus.Running)
        {
            networkStatus = "No location fix yet. Try Recenter outdoors.";
            loading = false;
            yield break;
        }
        ReadFix();
        if (first && hasFix) Recenter();
        // Tiles are only loaded once a usable fix exists; without one, Locate ends and the user
        // must retry.
        if (hasFix) yield return LoadTiles();
        loading = false;
    }
    void ReadFix()
    {
        LocationInfo info = Input.location.lastData;
        if (info.timestamp <= 0 || info.horizontalAccuracy <= 0) return;
        latitude = info.latitude; longitude = info.longitude;
        accuracy = info.horizontalAccuracy; fixTime = info.timestamp; hasFix = true;
    }
    public static bool CanEnter(double distance, float accuracy, double age)
    {
        return distance <= BattleRadius && accuracy > 0 && accuracy <= 25 && age >= -5 && age <= 20;
    }
    /// <summary>
    /// Seconds since the fix, using milliseconds so the age keeps its fraction.
    /// </summary>
    double Age { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0 - fixTime; } }
    static long Now { get {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    } }
    /// <summary>
    /// Reads the stored Unix time until which a local spawn stays defeated; a missing or unparsable
    /// value gives 0, which means available now.
    /// </summary>
    static long Cooldown(string id) {
        long until;
        return long.TryParse(LocalPreferences.GetString("quarador.spawn." + id, "0"), out until) ? until : 0;
    }
    public static void MarkDefeated(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        if (id.StartsWith("demo-nearby-")) { defeatedDemo.Add(id); return; }
        LocalPreferences.SetString("quarador.spawn." + id, (Now+300).ToString());
        LocalPreferences.Save();
    }
    bool Active(Spawn s) {
        // Server spawns (expires > 0) are active until their expiry and ignore cooldowns; local
        // ones need both no demo defeat and a passed cooldown. Marked at 1000, a spawn stores 1300
        // and becomes active again when Now reaches 1300.
        return s.expires > 0 ? s.expires > Now : !defeatedDemo.Contains(s.id) && Cooldown(s.id) <= Now;
    }
    void Update()
    {
        // Converts the safe area to anchor fractions, e.g. a safe yMin of 60 on a 2400-high screen
        // gives anchorMin.y = 0.025.
        Rect safe = Screen.safeArea;
        root.anchorMin = new Vector2(safe.xMin / Screen.width, safe.yMin / Screen.height);
        root.anchorMax = new Vector2(safe.xMax / Screen.width, safe.yMax / Screen.height);
        root.offsetMin = root.offsetMax = Vector2.zero;
        if (!preview && Input.location.status == LocationServiceStatus.Running)
        {
            // Recenters only on the change from no fix to fix, so later fixes do not pan away from
            // where the user dragged the map.
            bool wasFixed = hasFix;
            ReadFix();
            if (!wasFixed && hasFix) Recenter();
        }
        if (hasFix)
        {
            Vector2 t = MapTile.TilePosition(latitude, longitude, Zoom);
            // Screen position is (tile − center) × scale; y is negated because tile y grows
            // southward while UI y grows upward.
            player.anchoredPosition = new Vector2((t.x-graphic.center.x)*graphic.scale, -(t.y-graphic.center.y)*graphic.scale);
            // Crossing into another whole tile reloads the 3×3 block around the player, unless a
            // load is running or preview is set.
            if (!loading && !preview && (Mathf.FloorToInt(t.x) != loadedX || Mathf.FloorToInt(t.y) != loadedY))
                StartCoroutine(Reload());
        }
        player.gameObject.SetActive(hasFix);
        UpdateQuests(); UpdateCompass(); EnsureNearbyCreature();
        // Server spawns are requested only with a fix at most 20 s old, no request in flight, and
        // the 30 s throttle elapsed.
        if (OnlineSession.Active && hasFix && Age <= 20 && !spawnLoading && Time.unscaledTime >= nextSpawnCheck) StartCoroutine(LoadServerSpawns());
        // Seeding the list with the selected creature's position hides other markers near it
        // first; the selected marker itself is never judged crowded.
        visibleMarkers.Clear();
        if (selected != null) visibleMarkers.Add(new Vector2((selected.tile.x - graphic.center.x) * graphic.scale,
            -(selected.tile.y - graphic.center.y) * graphic.scale));
        foreach (Spawn s in spawns)
        {
            s.marker.anchoredPosition = new Vector2((s.tile.x-graphic.center.x)*graphic.scale,
                -(s.tile.y-graphic.center.y)*graphic.scale);
            // Expired server spawns are hidden and deselected but stay in the list until the next
            // ApplyServerSpawns replaces it.
            if (s.expires > 0 && s.expires <= Now)
            {
                s.marker.gameObject.SetActive(false); if (s == selected) selected = null;
                continue;
            }
            // Greedy in list order: of two markers 30 units apart, the one earlier in spawns stays
            // and the later one is hidden.
            bool crowded = false;
            if (s != selected) foreach (Vector2 other in visibleMarkers)
                if (Vector2.Distance(other, s.marker.anchoredPosition) < 48f) { crowded = true; break; }
            s.marker.gameObject.SetActive(!crowded);
            if (!crowded && s != selected) visibleMarkers.Add(s.marker.anchoredPosition);
            // A recovering creature shows only a dot, with both its art and icon hidden.
            s.label.text = Active(s) ? "" : "·";
            // The drawn icon is a fallback used only when no portrait sprite loaded.
            s.icon.enabled = Active(s) && !s.portrait.sprite;
            s.portrait.enabled = Active(s) && s.portrait.sprite;
            s.frame.Select(s == selected);
        }
        locateButton.GetComponentInChildren<Text>().text = mapError ? "Retry map" : "Recenter";
        // Online without a map error, the spawn status is shown; otherwise the map/location
        // status. A fix adds its accuracy and whether it is older than 20 s.
        status.text = (OnlineSession.Active && !mapError ? spawnStatus : networkStatus) + (hasFix ? string.Format("\nGPS ±{0:0} m · {1}", accuracy,
            Age > 20 ? "updating location" : "live") : "");
        // Disabled by default each frame; only the quest or creature branch below can enable it
        // again.
        battle.interactable = false;
        // A tracked quest waypoint takes over the card and button, and creature details are
        // skipped.
        if (RenderQuestTarget()) return;
        // Offline with nothing selected, the card keeps whatever CreateHabitats last wrote.
        if (selected == null) {
            if (OnlineSession.Active) {
                creatureTitle.text = "Explore Quarador"; creatureTag.text = "ONLINE WORLD";
                details.text = Time.unscaledTime < questNoticeUntil ? "Quest complete! Rewards saved.\nOpen Quests to review your rewards." : spawnStatus;
                encounterPortrait.enabled = false;
                battle.GetComponentInChildren<Text>().text = "Select a nearby creature";
            }
            return;
        }
        double d = MapTile.Distance(latitude, longitude, selected.lat, selected.lon);
        bool active = Active(selected);
        // Offline names come from the skeleton flag or the enemyName hook, falling back to
        // "Goblin".
        creatureTitle.text = OnlineSession.Active ? selected.name : (selected.skeleton ? "Skeleton Warrior" : enemyName?.Invoke() ?? "Goblin");
        creatureTag.text = OnlineSession.Active ? string.Format("LEVEL {0} · {1}", selected.level, selected.difficulty.ToUpperInvariant()) : active ? d <= BattleRadius ? "WITHIN REACH" : "CREATURE SIGHTED" : "HABITAT RECOVERING";
        creatureTag.color = DifficultyColor(selected.difficulty);
        encounterPortrait.sprite = CreaturePortrait(selected.code, selected.skeleton);
        encounterPortrait.enabled = true;
        // "Returns in" rounds the remaining cooldown up to whole minutes with a minimum of 1: 61 s
        // gives (61 + 59) / 60 = 2.
        details.text = active ? string.Format("{0:0} m away · {1}\n", d,
            selected.id.StartsWith("demo-nearby-") ? "Demo encounter" : "Wild encounter")
            + (d <= BattleRadius ? "Ready when you are." : string.Format("Approach within {0:0} m to battle.", BattleRadius))
            : string.Format("Returns in {0} min.", Math.Max(1, (Cooldown(selected.id) - Now + 59) / 60));
        // Online spawns show health and minutes until expiry instead, rounded up the same way.
        if (OnlineSession.Active) details.text = string.Format("{0:0} m · {1} HP · {2} min left\n", d, selected.health, Math.Max(1, (selected.expires-Now+59)/60)) + (selected.unverified ? "Location not access-verified" : "Online encounter");
        // Mirrors the checks TryFight repeats before starting a fight.
        battle.interactable = hasFix && active && CanEnter(d, accuracy, Age) && !preview;
        // Button text follows the same priority as the checks: recovering, then location quality,
        // then distance, e.g. 13.2 m away gives "Walk 4 m closer".
        battle.GetComponentInChildren<Text>().text = !active ? "Habitat recovering" :
            !hasFix || accuracy > 25 || Age > 20 ? "Waiting for accurate location" :
            d > BattleRadius ? string.Format("Walk {0:0} m closer", Math.Ceiling(d - BattleRadius)) : "Enter encounter";
    }
    IEnumerator LoadServerSpawns()
    {
        spawnLoading = true; nextSpawnCheck = Time.unscaledTime + 30;
        string id = OnlineSession.Character.id;
        // The "R" format with the invariant culture keeps full precision and a '.' decimal
        // separator whatever the device locale; the search radius is 2000.
        string path = "/characters/" + id + "/spawns?latitude=" + latitude.ToString("R", CultureInfo.InvariantCulture) + "&longitude=" + longitude.ToString("R", CultureInfo.InvariantCulture) + "&radius_m=2000";
        yield return OnlineSession.Get(path, delegate(long code, string json) {
            // An unauthorized reply clears the session and returns to the opening scene.
            if (code == 401) { OnlineSession.Clear(); SceneManager.LoadScene("QuaradorOpening"); return; }
            ServerSpawns response = null;
            // Parse errors are swallowed; a null response falls through to the error text below.
            try { if (code == 200) response = JsonUtility.FromJson<ServerSpawns>(json); } catch { }
            if (response?.data == null) { spawnStatus = QuaradorAccount.Problem(code, json); return; }
            ApplyServerSpawns(response.data);
            // The count reflects spawns kept after filtering, not the rows the server sent.
            spawnStatus = response.meta?.population_status == "outside_supported_region" ? "Creature population is currently available in the USA." : spawns.Count == 0 ? "No creatures nearby. New spawns will refresh automatically." : string.Format("{0} nearby creatures", spawns.Count);
        });
        spawnLoading = false;
    }
    void ApplyServerSpawns(ServerSpawn[] rows)
    {
        string selectedId = selected?.id;
        foreach (Spawn old in spawns) Destroy(old.marker.gameObject);
        spawns.Clear(); selected = null;
        foreach (ServerSpawn row in rows)
        {
            // Only these four creature codes have portraits and fights; other rows are skipped.
            if (row.creature_code != "goblin" && row.creature_code != "skeleton" && row.creature_code != "ghoul" && row.creature_code != "giant_spider") continue;
            DateTimeOffset expires;
            // Rows with an unparsable or already past expiry are skipped.
            if (!DateTimeOffset.TryParse(row.expires_at, out expires) || expires <= DateTimeOffset.UtcNow) continue;
            // A blank name falls back to the code with underscores as spaces, e.g. "giant spider";
            // a missing difficulty becomes "standard".
            var spawn = new Spawn {
                id = row.id, code = row.creature_code, name = string.IsNullOrWhiteSpace(row.name) ? row.creature_code.Replace('_', ' ') : row.name, difficulty = string.IsNullOrEmpty(row.difficulty) ? "standard" : row.difficulty, level = row.level, health = row.health, unverified = row.placement == "procedural_unverified", expires = expires.ToUnixTimeSeconds(),
                lat = row.latitude, lon = row.longitude,
                skeleton = row.creature_code == "skeleton", tile = MapTile.TilePosition(row.latitude, row.longitude, Zoom)
            };
            AddMarker(spawn);
            if (spawn.id == selectedId) selected = spawn;
        }
    }
    static Color DifficultyColor(string value) {
        // "standard" and any unknown value fall to the default gold colour.
        switch (value) {
            case "elite": return new Color(.85f, .46f, .95f);
            case "hard": return new Color(1f, .53f, .34f);
            case "easy": return new Color(.53f, .88f, .67f);
            default: return new Color(.92f, .76f, .43f);
        }
    }
    static Sprite CreaturePortrait(string code, bool skeleton = false) {
        // ghoul and giant_spider have their own sprites; any other code uses the skeleton flag to
        // choose between skeleton and goblin. A missing resource yields null, and the marker then
        // shows its drawn icon.
        return Resources.Load<Sprite>("UI/" + (code == "ghoul" ? "GhoulPortrait" : code == "giant_spider" ? "SpiderPortrait" : skeleton ? "SkeletonPortrait" : "GoblinPortrait"));
    }
    IEnumerator Reload()
    {
        loading = true;
        yield return LoadTiles();
        loading = false;
    }
    void TryFight()
    {
        if (InteractQuestTarget()) return;
        if (selected == null || !hasFix || !Active(selected)) return;
        // Range, accuracy and age are checked again here instead of trusting the button state.
        if (!CanEnter(MapTile.Distance(latitude, longitude, selected.lat, selected.lon), accuracy, Age) || preview) return;
        if (OnlineSession.Active)
        {
            // observed_at is the fix time in UTC, truncated to whole seconds, in ISO form.
            string body = JsonUtility.ToJson(new OnlineCombat.Entry { spawn_id = selected.id, latitude = latitude, longitude = longitude, accuracy_m = accuracy, observed_at = DateTimeOffset.FromUnixTimeSeconds((long)fixTime).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) });
            // Hide stops every coroutine and the location service before control passes to the
            // fight.
            Hide();
            onlineFight?.Invoke(body);
            return;
        }
        // id and skeleton are read before Hide so the callback gets the selection as it was when
        // the button was pressed.
        string id = selected.id; bool skeleton = selected.skeleton;
        Hide();
        fight?.Invoke(id, skeleton);
    }

    IEnumerator LoadTiles()
    {
        mapError = false;
        Vector2 center = MapTile.TilePosition(latitude, longitude, Zoom);
        int cx = Mathf.FloorToInt(center.x), cy = Mathf.FloorToInt(center.y);
        // Tiles and the URL template are cached under the local data root.
        string dir = Path.Combine(LocalPaths.Root, "data", "client", "QuaradorMap");
        Directory.CreateDirectory(dir);
        // The template is resolved once: fetched from the service metadata and accepted only if
        // its first URL starts with the service's tile host, then cached in source.txt. A network
        // failure falls back to that file; a successful reply with unusable JSON does not.
        if (template == null)
        {
            string metadata = Path.Combine(dir, "source.txt");
            using (var req = UnityWebRequest.Get("https://tiles.openfreemap.org/planet"))
            {
                req.timeout = 20;
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    TileSource source = JsonUtility.FromJson<TileSource>(req.downloadHandler.text);
                    if (source != null && source.tiles?.Length > 0 &&
                        source.tiles[0].StartsWith("https://tiles.openfreemap.org/", StringComparison.Ordinal))
                    { template = source.tiles[0]; File.WriteAllText(metadata, template); }
                }
                else if (File.Exists(metadata)) template = File.ReadAllText(metadata);
            }
            if (string.IsNullOrEmpty(template))
            {
                mapError = true; networkStatus = "Map offline. Check your connection and tap Retry map.";
                // Recording the player's tile here keeps Update from retrying every frame; the
                // user retries with "Retry map".
                loadedX = cx; loadedY = cy; yield break;
            }
        }
        networkStatus = "Drawing your town…";
        var result = new List<MapTile>(); int failures = 0;
        // dx and dy each run from −1 to 1, giving nine tiles centred on the player.
        for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++)
        {
            int tx = cx + dx, ty = cy + dy;
            // Cache files are named zoom_x_y.pbf, e.g. 14_4823_6160.pbf.
            string file = Path.Combine(dir, Zoom + "_" + tx + "_" + ty + ".pbf");
            byte[] bytes = null;
            // A cached file younger than seven days is used as is; an older or missing one is
            // downloaded, and if the download fails a stale copy is still used.
            if (File.Exists(file) && DateTime.UtcNow-File.GetLastWriteTimeUtc(file) < TimeSpan.FromDays(7))
                bytes = File.ReadAllBytes(file);
            else using (var req = UnityWebRequest.Get(template.Replace("{z}", Zoom.ToString()).Replace("{x}", tx.ToString()).Replace("{y}", ty.ToString())))
            {
                req.timeout = 15; yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    bytes = req.downloadHandler.data; File.WriteAllBytes(file, bytes);
                }
                else if (File.Exists(file)) bytes = File.ReadAllBytes(file);
            }
            if (bytes == null) { failures++; continue; }
            // Decode failures are logged and counted like download failures.
            try { result.Add(MapTile.Decode(bytes, tx, ty, Zoom)); }
            catch (Exception e) { Debug.LogWarning("Map tile unavailable: " + e.Message); failures++; }
            bytes = null;
        }
        loadedX = cx; loadedY = cy;
        // When nothing decoded, the previous tiles and markers stay on screen.
        if (result.Count > 0)
        {
            graphic.tiles.Clear(); graphic.tiles.AddRange(result); graphic.SetVerticesDirty();
            CreateHabitats();
        }
        mapError = failures > 0;
        networkStatus = failures == 0 ? "Drag to explore · + / − to zoom" : "Map download incomplete. Tap Retry map.";
        // Sorted newest first, then every file after the 64 most recently written is deleted.
        var retained = new DirectoryInfo(dir).GetFiles("*.pbf");
        Array.Sort(retained, delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
        for (int i = 64; i < retained.Length; i++) retained[i].Delete();
    }
    void CreateHabitats()
    {
        foreach (Spawn old in spawns) Destroy(old.marker.gameObject);
        spawns.Clear(); selected = null;
        town.text = "The surrounding lands";
        if (OnlineSession.Active) { nextSpawnCheck = 0; return; }
        var choices = new Dictionary<string, Spawn>();
        double bestTown = double.MaxValue;

        foreach (MapTile tile in graphic.tiles)
        {
            foreach (MapTile.Feature feature in tile.features)
            {
                // For named non-island places, the first point of the first path is converted to
                // coordinates and the closest one names the town.
                if (feature.layer == "place" && feature.Tag("class") != "island"
                    && feature.Tag("name") != "" && feature.paths.Count > 0)
                {
                    Vector2 p = feature.paths[0][0];
                    double lat, lon; MapTile.Coordinates(tile.x + p.x / feature.extent,
                        tile.y + p.y / feature.extent, Zoom, out lat, out lon);
                    double d = MapTile.Distance(latitude, longitude, lat, lon);
                    if (d < bestTown) { bestTown = d; town.text = feature.Tag("name"); }
                }
                bool pathway = feature.Tag("class") == "path" && (feature.Tag("subclass") == "footway"
                    || feature.Tag("subclass") == "pedestrian" || feature.Tag("subclass") == "path");
                bool local = feature.Tag("class") == "minor" && (feature.Tag("subclass") == "residential"
                    || feature.Tag("subclass") == "living_street");
                // Only transportation features of the listed path or minor-street kinds become
                // habitats.
                if (!(feature.layer == "transportation") || !(pathway || local)) continue;
                foreach (List<Vector2> path in feature.paths)
                {
                    if (path.Count < 2) continue;
                    // The middle vertex of each path gives the candidate point, so a two-point
                    // path uses its end point.
                    Vector2 p = path[path.Count / 2];
                    double tx = tile.x + (double)p.x / feature.extent;
                    double ty = tile.y + (double)p.y / feature.extent;
                    double lat, lon; MapTile.Coordinates(tx, ty, Zoom, out lat, out lon);
                    // The id is the eighth-of-a-tile cell, e.g. tx 4823.37 gives floor(38586.96) =
                    // 38586; points in the same cell share an id, only the first is kept, and the
                    // id stays stable across reloads so saved cooldowns keep applying.
                    string id = ((long)Math.Floor(tx * 8)) + "_" + ((long)Math.Floor(ty * 8));
                    if (!choices.ContainsKey(id)) choices[id] = new Spawn { id = id, lat = lat, lon = lon, tile = new Vector2((float)tx,(float)ty) };
                }
            }
        }
        var ordered = new List<Spawn>(choices.Values);
        ordered.Sort(delegate(Spawn a, Spawn b) { return MapTile.Distance(latitude, longitude, a.lat, a.lon).CompareTo(MapTile.Distance(latitude, longitude, b.lat, b.lon)); });
        foreach (Spawn candidate in ordered)
        {
            // Caps offline habitats at the 24 nearest cells.
            if (spawns.Count >= 24) break;
            // The creature kind follows from the id alone, so the same cell shows the same
            // creature in every session.
            candidate.skeleton = StableSkeleton(candidate.id);
            AddMarker(candidate);
        }
        player.SetAsLastSibling();
        creatureTitle.text = "Choose your foe"; creatureTag.text = "NEARBY ENCOUNTERS";
        encounterPortrait.enabled = false;
        details.text = "Select a creature portrait." +
            "\nStay on public paths as you explore.";
        battle.GetComponentInChildren<Text>().text = "Select a creature";
    }
    public static bool StableSkeleton(string id)
    {
        unchecked
        {
            uint hash = 2166136261U;
            foreach (char ch in id) hash = (hash ^ ch) * 16777619U;
            return (hash & 1U) == 0U;
        }
    }
    void AddMarker(Spawn s)
    {
        s.marker = Panel(mapRect, s.skeleton ? "Skeleton habitat" : "Goblin habitat", new Vector2(.5f,.5f), new Vector2(.5f,.5f),
            new Vector2(-23,-23), new Vector2(23,23), new Color(.34f,.24f,.12f));
        s.frame = FantasyFrame.Attach(s.marker, FantasyFrame.Style.Medallion);
        s.portrait = Portrait(s.marker, s.skeleton);
        if (s.code != null) { s.portrait.sprite = CreaturePortrait(s.code, s.skeleton); s.frame.color = Color.Lerp(Color.white, DifficultyColor(s.difficulty), .35f); }
        var button = s.marker.gameObject.AddComponent<Button>();
        button.targetGraphic = s.frame;
        button.onClick.AddListener(() => { questWaypoint = null; selected = s; ShowPage("World Map"); });
        s.label = TextAt(s.marker, "", 22, Vector2.zero, Vector2.zero, Color.white);
        s.label.rectTransform.anchorMin = Vector2.zero; s.label.rectTransform.anchorMax = Vector2.one;
        s.label.alignment = TextAnchor.MiddleCenter;
        var iconObj = new GameObject("Creature portrait", typeof(RectTransform), typeof(CanvasRenderer), typeof(MapGoblinIcon));
        iconObj.transform.SetParent(s.marker, false);
        s.icon = iconObj.GetComponent<MapGoblinIcon>(); s.icon.skeleton = s.skeleton;
        s.icon.raycastTarget = false; s.icon.rectTransform.sizeDelta = new Vector2(36, 36);
        s.icon.enabled = !s.portrait.sprite;
        spawns.Add(s);
        // Re-raising the player keeps its marker drawn above every creature marker.
        player.SetAsLastSibling();
    }

    void EnsureNearbyCreature()
    {
        if (OnlineSession.Active || !hasFix || !CanEnter(0, accuracy, Age)) return;
        foreach (Spawn s in spawns) if (Active(s) && MapTile.Distance(latitude, longitude, s.lat, s.lon) <= 40) return;
        for (int i = spawns.Count-1; i >= 0; i--)
            if (spawns[i].id.StartsWith("demo-nearby-")) { if (selected==spawns[i]) selected=null; defeatedDemo.Remove(spawns[i].id); Destroy(spawns[i].marker.gameObject); spawns.RemoveAt(i); }
        // Moves the creature 25/111195 degrees in latitude and 20/(111195 × cos latitude) degrees
        // in longitude, so the longitude step grows as the cosine shrinks away from the equator.
        double lat = latitude + 25.0/111195, lon = longitude + 20.0/(111195*Math.Cos(latitude*Math.PI/180));
        Spawn nearby = new Spawn { id="demo-nearby-" + (++demoSequence), lat=lat, lon=lon, tile=MapTile.TilePosition(lat,lon,Zoom), skeleton=true };
        AddMarker(nearby); selected = nearby;
    }
    static void Title(Text text) {
        // Adds a dark one-unit drop shadow even when the title font is missing.
        if (titleFont) text.font = titleFont;
        var shadow = text.gameObject.AddComponent<Shadow>(); shadow.effectColor = new Color(0,0,0,.75f);
        shadow.effectDistance = new Vector2(0,-1);
    }
    static Image Portrait(RectTransform parent, bool skeleton)
    {
        var go = new GameObject("Creature portrait", typeof(RectTransform), typeof(Image));
        var image = go.GetComponent<Image>();
        image.transform.SetParent(parent, false);
        image.rectTransform.anchorMin = Vector2.zero; image.rectTransform.anchorMax = Vector2.one;
        image.rectTransform.offsetMin = new Vector2(6,6); image.rectTransform.offsetMax = new Vector2(-6,-6);
        image.sprite = Resources.Load<Sprite>(skeleton ? "UI/SkeletonPortrait" : "UI/GoblinPortrait");
        image.preserveAspect = true; image.raycastTarget = false;
        image.enabled = image.sprite != null;
        return image;
    }
    static void AddIcon(RectTransform parent, string symbol, Vector2 size, Vector2 position, Color color)
    {
        var go = new GameObject(symbol + " emblem", typeof(RectTransform), typeof(CanvasRenderer), typeof(MapNavigationIcon));
        var icon = go.GetComponent<MapNavigationIcon>();
        icon.transform.SetParent(parent, false); icon.rectTransform.sizeDelta = size; icon.rectTransform.anchoredPosition = position;
        icon.symbol = symbol; icon.color = color; icon.raycastTarget = false;
    }
    static RectTransform Panel(Transform parent, string name, Vector2 min, Vector2 max, Vector2 lo, Vector2 hi, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = min; rect.anchorMax = max;
        rect.offsetMin = lo; rect.offsetMax = hi;
        go.GetComponent<Image>().color = color;
        return rect;
    }
    static Text TextAt(Transform parent, string text, int size, Vector2 lo, Vector2 hi, Color color)
    {
        var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
        var t = go.GetComponent<Text>();
        t.transform.SetParent(parent, false);
        t.rectTransform.anchorMin = new Vector2(0, 1); t.rectTransform.anchorMax = Vector2.one;
        t.rectTransform.offsetMin = lo; t.rectTransform.offsetMax = hi;
        t.text = text; t.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        t.fontSize = size; t.color = color; t.raycastTarget = false;
        return t;
    }
    static Button MakeButton(Transform parent, string text, float left, float bottom, float right, float top,
        UnityEngine.Events.UnityAction action)
    {
        var panel = Panel(parent, text, Vector2.zero, Vector2.right, new Vector2(left,bottom), new Vector2(right,top),
            new Color(.25f,.2f,.11f));
        var frame = FantasyFrame.Attach(panel, FantasyFrame.Style.Button);
        var button = panel.gameObject.AddComponent<Button>();
        button.targetGraphic = frame;
        button.onClick.AddListener(action);
        ColorBlock colors = button.colors;
        colors.normalColor = Color.white;
        // Components above 1 make the highlight brighter than the normal tint.
        colors.highlightedColor = new Color(1.15f,1.12f,1.04f);
        colors.pressedColor = new Color(.66f,.75f,.75f);
        colors.disabledColor = new Color(.47f,.52f,.52f);
        colors.fadeDuration = 0.12f;
        button.colors = colors;
        var label = TextAt(panel, text, 16, Vector2.zero, Vector2.zero, Color.white);
        label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one;
        label.alignment = TextAnchor.MiddleCenter;
        Title(label); label.fontSize = 14;
        label.rectTransform.offsetMin = new Vector2(8,4);
        label.rectTransform.offsetMax = new Vector2(-8,-4);
        return button;
    }

    void BuildCompass()
    {
        compassPanel = InventoryWidgets.Panel(root, "Compass overlay", Vector2.up, Vector2.one, new Vector2(12,-216), new Vector2(-12,-122));
        compassPanel.GetComponent<Image>().raycastTarget = false;
        compassStrip = new GameObject("RPG compass", typeof(RectTransform)).AddComponent<RpgCompassStrip>();
        compassStrip.Initialize(compassPanel);
        playerArrow = player.GetComponentInChildren<MapNavigationIcon>();
    }
    void UpdateCompass()
    {
        if (!compassPanel) return;
        compassPanel.gameObject.SetActive(currentPage == "World Map");
        float target = 0;
        // The sensor is told the location is usable only for fixes up to 60 s old.
        bool reading = !preview && mapSensor.Read(latitude, longitude, hasFix && Age <= 60, out target);
        if (reading)
        {
            // The first reading after a gap snaps straight to the target; later ones are smoothed
            // from the previous heading.
            mapHeading = headingReady ? MapDirection.Smooth(mapHeading,target,Time.unscaledDeltaTime) : target;
            headingReady = true;
            // Negated because a positive z rotation in UI space turns counterclockwise.
            playerArrow.rectTransform.localEulerAngles = new Vector3(0,0,-mapHeading);
        }
        else headingReady = false;
        playerArrow.enabled = reading;
        bool targeted = hasFix && Age <= 20 && selected != null && Active(selected);
        float bearing = targeted ? MapDirection.Bearing(latitude,longitude,selected.lat,selected.lon) : 0;
        double distance = targeted ? MapTile.Distance(latitude,longitude,selected.lat,selected.lon) : 0;
        // A quest waypoint with a fix at most 20 s old overrides the creature target.
        if (questWaypoint != null && hasFix && Age <= 20) {
            var w = questWaypoint;
            compassStrip.Render(mapHeading, reading, mapSensor.Status, true,
                MapDirection.Bearing(latitude,longitude,w.target.latitude,w.target.longitude),
                MapTile.Distance(latitude,longitude,w.target.latitude,w.target.longitude), w.title,
                QuestArtCatalog.Icon(w.art));
            return;
        }
        compassStrip.Render(mapHeading, reading, hasFix ? mapSensor.Status : "Waiting for location",
            targeted, bearing, distance, targeted ? selected.name ?? selected.code : "",
            targeted ? selected.portrait.sprite : null);
    }
    void StartMapCompass() { mapSensor.Start(); headingReady = false; }
    /// <summary>
    /// Resets smoothing on both pause and resume so the first reading after resuming snaps.
    /// </summary>
    void OnApplicationPause(bool paused) {
        headingReady = false;
        if (paused) mapSensor.Stop();
        else if (!preview) StartMapCompass();
    }

    void InitializeQuests()
    {
        questClient = gameObject.AddComponent<QuestClient>();
        questClient.Location = QuestLocation;
        questClient.Changed += RefreshQuestMarkers;
        questJournal = new GameObject("Online quest journal", typeof(RectTransform)).AddComponent<QuestJournal>();
        questJournal.Initialize(page, questClient);
        questJournal.InRange = QuestInRange;
        questJournal.Track = TrackQuest;
        questJournal.gameObject.SetActive(false);
    }
    QuestData.Location QuestLocation()
    {
        // Returns null unless accuracy is within [0, 25] and age within [0, 20] s; unlike
        // CanEnter, a future fix is rejected, and the negated comparisons also reject NaN values.
        if (!hasFix || !(accuracy >= 0) || !(accuracy <= 25) || !(Age >= 0) || !(Age <= 20)) return null;
        return new QuestData.Location {
            latitude=latitude, longitude=longitude, accuracy_m=accuracy,
            observed_at=DateTimeOffset.FromUnixTimeSeconds((long)fixTime).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
        };
    }
    bool QuestInRange(QuestData.Target target) {
        // In range means a valid quest location and a distance no greater than the target's own
        // radius.
        return target != null && QuestLocation() != null &&
            MapTile.Distance(latitude,longitude,target.latitude,target.longitude) <= target.radius_m;
    }
    void TrackQuest(QuestData.Quest q, QuestData.Objective o) {
        // Tracks the objective's marker, or the turn-in marker when no objective is given; if no
        // marker has that id, tracking is cleared.
        string id = o?.id ?? q.turn_in?.id;
        questWaypoint = questMarkers.Find(item => item.id == id);
        selected = null; ShowPage("World Map");
    }
    void RefreshQuestMarkers() {
        // Rebuilds every quest marker whenever the client reports a change, keeping the tracked
        // waypoint by id or, failing that, by quest code. A "Quest complete!" message is held for
        // 10 s for the encounter card.
        if (questClient.Message.StartsWith("Quest complete!")) { questNotice = questClient.Message; questNoticeUntil = Time.unscaledTime + 10; }
        string previous = questWaypoint?.id, previousQuest = questWaypoint?.quest.code;
        foreach (var marker in questMarkers) { marker.marker.gameObject.SetActive(false); Destroy(marker.marker.gameObject); }
        questMarkers.Clear(); questWaypoint = null;
        foreach (var q in questClient.Quests) {
            // Active quests get a marker for each actionable, targeted and unfinished objective.
            if (q.state == "active" && q.objectives != null) foreach (var o in q.objectives)
                if (o.actionable && o.target != null && !o.completed)
                    AddQuestMarker(q, o, o.target, o.id, o.title, o.asset_key);
            // Quests ready to turn in get one marker at their turn-in target instead.
            if (q.state == "ready_to_turn_in" && q.turn_in?.target != null)
                AddQuestMarker(q, null, q.turn_in.target, q.turn_in.id, "Return to the notice board", q.turn_in.asset_key);
        }
        if (previous != null) questWaypoint = questMarkers.Find(x => x.id==previous) ?? questMarkers.Find(x => x.quest.code==previousQuest);
    }
    void AddQuestMarker(QuestData.Quest q, QuestData.Objective o, QuestData.Target target, string id, string title, string art) {
        // Quest markers are positioned each frame in UpdateQuests, not here.
        var mark = InventoryWidgets.Panel(mapRect, "Quest waypoint", new Vector2(.5f,.5f), new Vector2(.5f,.5f), new Vector2(-25,-25), new Vector2(25,25));
        var frame = mark.GetComponentInChildren<FantasyFrame>(); frame.style = FantasyFrame.Style.Medallion;
        var icon = InventoryWidgets.Rect(mark, "Objective art", Vector2.zero, Vector2.one, new Vector2(5,5), new Vector2(-5,-5)).gameObject.AddComponent<Image>();
        icon.sprite = QuestArtCatalog.Icon(art); icon.preserveAspect = true; icon.raycastTarget = false;
        var m = new QuestWaypoint { quest=q, objective=o, target=target, id=id, title=title, art=art, marker=mark, frame=frame };
        questMarkers.Add(m); var button=mark.gameObject.AddComponent<Button>(); button.targetGraphic=frame;
        // Tapping a quest marker tracks it and clears any creature selection.
        button.onClick.AddListener(() => { questWaypoint=m; selected=null; ShowPage("World Map"); });
        var label = InventoryWidgets.Label(mark, "Quest marker", "!", 13, Vector2.one, Vector2.one, new Vector2(-12,-14), Vector2.zero);
        label.color = InventoryWidgets.Gold;
    }
    void UpdateQuests()
    {
        if (!OnlineSession.Active || !questClient) return;
        if (questOwner != OnlineSession.Character.id) { questOwner = OnlineSession.Character.id; questWaypoint = null; nextQuestRead = 0; }
        if (Time.unscaledTime >= nextQuestRead && !questClient.Busy) { nextQuestRead = Time.unscaledTime + 30; questClient.Refresh(); }
        foreach (var q in questMarkers) {
            var t = q.target; Vector2 p = MapTile.TilePosition(t.latitude,t.longitude,Zoom);
            q.marker.anchoredPosition = new Vector2((p.x-graphic.center.x)*graphic.scale, -(p.y-graphic.center.y)*graphic.scale);
            q.frame.Select(q==questWaypoint); q.marker.SetAsLastSibling();
        }
        player.SetAsLastSibling();
    }
    bool RenderQuestTarget()
    {
        if (questWaypoint == null) return false;
        var w = questWaypoint; double distance = MapTile.Distance(latitude,longitude,w.target.latitude,w.target.longitude);
        creatureTitle.text = w.title;
        creatureTag.text = w.objective == null ? "QUEST · TURN IN" : "QUEST · " + (w.objective.kind == "gather" ? "GATHER" : "EXPLORE");
        creatureTag.color = InventoryWidgets.Gold;
        encounterPortrait.sprite = QuestArtCatalog.Icon(w.art); encounterPortrait.enabled = encounterPortrait.sprite;
        details.text = (hasFix ? string.Format("{0:0} m · Within {1:0} m to interact", distance, w.target.radius_m) : "Waiting for location") + "\nField test · location not access-verified";
        // Enabled only when in range, the client can send a request, and no earlier request's
        // outcome is uncertain.
        battle.interactable = QuestInRange(w.target) && questClient.CanRequest && !questClient.Uncertain;
        // Text priority: uncertain request, busy saving, missing location, distance, then the
        // action that matches the target kind.
        battle.GetComponentInChildren<Text>().text = questClient.Uncertain ? "Open Quests to retry request" : questClient.Busy ? "Saving quest progress…" :
            QuestLocation() == null ? "Waiting for accurate location" : distance > w.target.radius_m ? string.Format("Walk {0:0} m closer", Math.Ceiling(distance - w.target.radius_m)) :
            w.objective == null ? "Turn in & collect rewards" : w.objective.kind == "gather" ? "Gather quest supplies" : "Interact with objective";
        return true;
    }
    bool InteractQuestTarget()
    {
        if (questWaypoint == null) return false;
        var w = questWaypoint;
        if (QuestInRange(w.target)) questClient.Mutate(w.quest, w.objective == null ? "claim" : "interact", w.objective);
        return true;
    }
}
}
