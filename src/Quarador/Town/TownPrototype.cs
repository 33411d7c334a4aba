/*
 * Keeps the state shared across the TownPrototype MonoBehaviour: UI widgets, network and combat
 * bookkeeping, chat, merchant, loot, camera-zoom and key-binding settings. It also adds a few
 * small helpers. The placement helpers put test models and a lamp light under environmentParent,
 * or under the component's own transform when that is unset, and pick tree species and rotation
 * from a hash of the cell, so a given cell always gets the same tree. ActorOccupies reports
 * whether a grid cell is blocked in network mode, using the current region's NPCs, the visitors
 * dictionary and the local player's ids. AdventureAction builds an adventure command, keeps it in
 * pendingAdventure and sends it through SendWorld.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.OnScreen;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using ArMmo;
namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Most recent adventure request. AdventureAction replaces it on every call, so only the
        /// latest one is held here.
        /// </summary>
        TownCommand pendingAdventure;

        TownAlphaState alphaState;
        string lastAlphaId;
        /// <summary>
        /// These page names belong to the alpha service pages.
        /// </summary>
        static readonly HashSet<string> AlphaServicePages = new()
        { "Equipment guide", "Bank", "Mail", "Mailbox", "Trade", "Quests", "Journal", "Trainer", "Training", "Shop", "Economy", "Market", "Safety", "Depot" };

        string alphaMailTargetId;
        string alphaActiveTradeId;
        string alphaShopBuyCode;
        string alphaShopSellItemId;
        string alphaTradeInviteTargetId;
        string alphaReportTargetId;
        string alphaQuestInteractCode;
        string alphaQuestInteractObject;
        Action approachedAction;
        Func<bool> approachValid;
        Vector2Int approachTarget;
        string approachMap;
        float approachDeadline;
        bool sendingApproach;

        // Pulled flame for the running Fire Ball: one trailing ribbon.
        Material spellRibbon;

        int combatVisualGeneration;
        bool retryingBusyMove;
        string busyMoveMap;
        RectTransform chatDock;
        RectTransform chatHistoryRoot;
        RectTransform chatBody;
        ScrollRect chatScroll;
        Text chatHistoryText;
        Text chatPrompt;

        Text chatHint;
        InputField chatHistoryInput;
        LayoutElement chatHistoryHeight;
        bool chatWasFocused;
        bool chatDirty;
        bool chatRefreshQueued;
        string chatPendingDraft;
        AudioSource combatAudio;
        AudioClip hitSound;
        AudioClip healSound;
        AudioClip spellHitSound;
        int activeNumbers;

        // Beam end; sepia fire across its length.
        Material beamOrbMaterial;

        bool logoutWaiting;
        int logoutSequence;
        float logoutStarted;
        string selectedLootEvent;
        string lootError;
        string lootNotice;
        Text lootRangeText;
        Text lootExpiryText;
        Button lootRetryButton;
        Button lootAllButton;
        TownCommand pendingLoot;

        float lootSentAt;
        int lootAutoRetries;
        double pendingLootExpiry;
        TownMagicLibrary magicLibrary;
        Material magicWallStone;
        RectTransform merchantWindow;
        RectTransform merchantRows;
        RectTransform merchantDetailIcon;
        Text merchantTitle;
        Text merchantGreeting;
        Text merchantWallet;
        Text merchantEmpty;
        Text merchantName;
        Text merchantInfo;
        Text merchantUnit;
        Text merchantTotal;
        Text merchantAfter;
        Text merchantStatus;
        InputField merchantSearch;
        InputField merchantQuantity;
        ScrollRect merchantScroll;
        Button merchantBuyTab;
        Button merchantSellTab;
        Button merchantCommit;
        Button merchantMinus;
        Button merchantPlus;
        Button merchantMax;
        Button merchantRetry;
        Button merchantReturn;
        string merchantNpcId;
        string merchantSelected;
        string merchantPendingId;
        bool merchantSelling;
        bool merchantAwaitProfile;
        bool merchantCanRetry;
        float merchantSentAt;
        float merchantNextTick;
        float merchantCatalogSentAt;
        TownAlphaState merchantKnownCatalog;
        string merchantPendingName;
        int merchantPendingQuantity;
        long merchantPendingTotal;
        bool merchantPendingSale;
        string chosenMonsterId;

        Transform previewGoblin;
        Text previewEnemyName;
        int reconnectAttempts;

        bool networkMode;
        bool networkReady;
        bool joining;
        TownSocket worldSocket;
        Coroutine joinRoutine;
        TownPlayerState ownState;
        TownGoblinState monsterState;
        string worldSelf;
        Text networkStatus;
        Button networkRetry;
        Button networkCharacters;

        float lastSnapshot;
        float lastPing;
        float nextMove;
        float latency;
        int commandSequence;
        int lastGoblinAttack;
        int lastGoblinHit;
        int lastPlayerAttack;
        int lastSpawn;
        int lastEvent;
        float networkErrorUntil;
        float networkRespawnRemaining;
        string worldConnectionId;
        double worldServerTime;
        // Server positions are integers, but the invisible floor can meet a ramp
        // under the same cell. Preserve the body height we were already carried on.
        float goblinGroundY;
        Vector2Int heldDirection;
        Vector2Int lastMoveGoal;
        Vector2Int lastTurnDirection;
        int serverOnlinePlayers;
        bool serverOnlineCountKnown;
        RectTransform partyHudRoot;
        Text partyRewardBanner;

        Text partyInviteBanner;
        Button partyInviteAccept;
        Button partyInviteDecline;
        string partyHudSelectedId;
        RectTransform inspectWindow;
        string inspectedPlayerId;
        TownPlayerState inspectedState;
        Text inspectName;
        Text inspectLevel;
        Text inspectVocation;
        Text inspectGuild;
        Text inspectRank;

        Text inspectStatus;
        Text inspectHealth;
        Image inspectHealthFill;
        Button inspectWhisper;
        Button inspectInvite;
        Button inspectFriend;
        TownProfile townProfile;
        string townPage;
        RectTransform recoveryNotice;
        Text recoveryRules;
        Transform townEnvironment;
        Transform regionEnvironment;
        TownRegion currentRegion;
        Button interactionButton;
        string interactionId;
        bool interactionPortal;

        TownCommand pendingRune;
        string pendingRuneOwner;
        float runeSentAt;
        Button runeRetry;

        InventoryView.Item aimedRune;
        InventoryView runeBag;
        LineRenderer runePreview;
        bool runeDragActive;

        TownRuneCrosshair runeCrosshair;
        Text runeAimLabel;
        bool runeHidesCursor;
        bool cursorBeforeRune;

        TownParty townParty;
        string partyInviteId;
        string partyInviteName;
        string whisperTarget;
        InputField chatInput;
        public GameObject fireSpell;
        public GameObject frostSpell;
        public GameObject fireSpellImpact;
        public GameObject frostSpellImpact;
        public GameObject healingSpell;
        Text castNotice;
        float castNoticeUntil;
        Material wardMaterial;

        Material spellAccent;
        QuaradorLoadingView worldEntrance;

        RectTransform worldLoading;
        Button worldLoadingRetry;
        Button worldLoadingCharacters;
        RectTransform worldContext;
        string contextObject;
        string contextGround;
        Texture2D actionTexture;
        Sprite actionDisc;
        Sprite hotbarSprite;
        Image attackCooldown;
        Image attackFace;
        Text attackHint;
        TownCommand pendingAdminCommand;
        string adminCommandOwner;
        float adminCommandSentAt;
        bool adminWaitingNotice;
        bool adminGodmode;
        Text adminModeLabel;
        string advancementOwner;
        ProgressionView.Stats advancementStats;
        TownAdvancementVisual advancementVisual;
        Coroutine advancementRoutine;
        Material cobble;
        Material curb;
        Material darkStone;
        Material windowGlass;
        bool attackIntentPending;
        string attackIntentTarget;
        string attackIntentKind;
        int attackIntentSequence;
        public GameObject skeletonPrefab;
        AuthoredWorld authoredWorld;
        /// <summary>
        /// The zoom multiplier runs from 1 to 2 in steps of 0.1, which gives eleven positions: 1.0,
        /// 1.1 and so on up to 2.0.
        /// </summary>
        const float MinCameraZoomMultiplier = 1f;
        const float MaxCameraZoomMultiplier = 2f;
        const float CameraZoomStep = 0.1f;
        const float CameraZoomHoldDelay = 0.5f;
        Slider cameraZoomSlider;
        Text cameraZoomValue;
        int cameraZoomDirection;
        float cameraZoomHoldStarted;
        float cameraZoomNextRepeat;
        string touchedCapitalGateway;
        Material capitalCloth;
        Material capitalBrass;
        bool chaseEnabled;
        int chaseModeSequence;
        Button chaseButton;
        TownChaseIcon chaseIcon;

        const string ChatOpacityPreference = "quarador.chat.backgroundOpacity.v1";

        RectTransform chatOptions;
        Slider chatOpacitySlider;
        Text chatOpacityValue;
        Coroutine chatCaretRoutine;
        Vector2 chatLastSize;
        public GameObject goblinPrefab;
        Transform goblin;
        Animator goblinAnimator;
        Renderer[] goblinRenderers;
        Vector2Int goblinGoal;
        bool goblinWalking, selected, pursuing, engaged;
        float playerAttackAt, enemyAttackAt, respawnAt, flashUntil, playerSwingUntil;
        Text fightStatus, enemyName;
        Button action;
        LineRenderer targetRing;
        MaterialPropertyBlock tint;
        string draggedCorpse;
        Vector2 corpsePress;
        bool corpseDragging;
        LineRenderer corpseDropOutline;
        CastleLayout castleLayout;
        const string BindingsVersion = "quarador.bindings.v1.";
        /// <summary>
        /// Holds 26 action keys: four movement, attack, chase, six panel toggles, ten spell slots
        /// (spell1 to spell10), then quick toggle, map, equipment and interact.
        /// </summary>
        static readonly string[] BindingActions = { "move_forward", "move_back", "move_left", "move_right", "attack", "chase",
            "bag", "skills", TownKeyBindings.Quests, "social", "chat", TownKeyBindings.Party,
            "spell1", "spell2", "spell3", "spell4", "spell5", "spell6", "spell7", "spell8", "spell9", "spell10",
            TownKeyBindings.QuickToggle, "map", "equipment", TownKeyBindings.Interact };
        /// <summary>
        /// Titles cover 16 of the 26 binding actions. The ten spellN actions have no entry in this
        /// dictionary.
        /// </summary>
        static readonly Dictionary<string, string> BindingTitles = new()
        { ["move_forward"] = "Move forward", ["move_back"] = "Move back", ["move_left"] = "Move left", ["move_right"] = "Move right",
            ["attack"] = "Weapon attack", ["chase"] = "Chase / Hold", [TownKeyBindings.Interact] = "Interact",
            [TownKeyBindings.Party] = "Party", ["map"] = "Map", ["equipment"] = "Equipment", ["chat"] = "Chat",
            [TownKeyBindings.QuickToggle] = TownKeyBindings.QuickLabel,
            ["skills"] = "Skills", ["bag"] = "Bag",
            ["social"] = "Social", [TownKeyBindings.Quests] = "Journal" };
        string bindingsOwner;
        SavedBindings savedBindings;
        string bindingCaptureAction;
        Text bindingCaptureBanner;
        Text attackKeyLabel;
        public HeldVisual[] heldVisuals;
        Transform mainHandVisual;
        Transform offHandVisual;
        string shownMain;
        string shownOff;
        string shownClass;
        string xpNoticeOwner;
        int activeXpNotices;
        const string ExplorationVersion = "quarador.explore.v1.";
        const int ExploreChunk = 4;

        string explorationOwner;

        TownExplorationMapGraphic explorationGraphic;
        Text waypointListText;
        RawImage floorTransitionImage;
        CanvasGroup floorTransitionGroup;
        Text floorTransitionLabel;
        RenderTexture floorTransitionFrame;
        bool floorTransitionWaiting;
        float nextStairUse;
        int floorPresentationRevision;
        Material oakBark;
        public GameObject playerPrefab;
        Animator heroAnimator;
        bool heroWasDead;
        const int MaxSpellSlots = 11;
        string hotbarOwner;
        TownAbility[] cachedHotbarActions;
        TownAbility[] cachedAbilities;
        TownRuneCatalog cachedRunes;
        const string HoverTilePreference = "quarador.controls.hoverTile";
        LineRenderer hoverTile;
        static readonly Color HudFace = new(0.13f, 0.51f, 0.58f, 0.9f);
        static readonly Color HudFaceHi = new(0.32f, 0.78f, 0.78f, 0.96f);
        static readonly Color HudFacePress = new(0.86f, 0.63f, 0.24f, 0.9f);
        TownResourceBar healthBar;
        TownResourceBar manaBar;
        Text healthBarText;
        Text manaBarText;
        Text creatureDetails;
        RectTransform inventoryDock;
        RectTransform battleDock;
        static readonly Color BattleRowSelected = new(0.28f, 0.48f, 0.95f, 0.9f);
        static readonly Color BattleTeal = new(0.55f, 0.68f, 0.74f, 0.8f);
        BattleListSort battleSort;
        string battlePrefsOwner;
        Button battleFilterAll;
        Button battleFilterHostile;
        Button battleFilterTargeted;
        Button battleSortDistance;
        Button battleSortHealth;
        Button battleSortName;
        ScrollRect interfaceScroller;
        bool interfaceGoingBack;
        int spellFilter;
        Text spellBrowserEmpty;
        TownAbility[] interfaceKnownAbilities;
        TownRuneCatalog interfaceKnownRunes;
        RectTransform interfaceHint;
        Text interfaceHintTitle;
        Text interfaceHintBody;
        int journalFilter;
        string expandedQuest;
        Transform kingdomRoot;
        RectInt kingdomLoadWindow;
        RectInt kingdomRetainWindow;
        bool kingdomWindowReady;
        int kingdomBuildCount;
        bool kingdomIsCapital;
        AuthoredWorld kingdomFloorDefinition;
        Material capitalWater;
        RectTransform localNameRoot;
        RectTransform localHealthFill;
        Text localName;
        Material leafMaterial;
        RectTransform minimapSurface;
        Vector2 minimapBrowseCenter;
        static readonly int[] MinimapRadii = { 35, 55, 90, 140 };
        static Font bodyFont;
        RectTransform mmoRoot;
        RectTransform mmoModal;
        RectTransform mmoContent;
        RectTransform hpFill;
        RectTransform mapPlayer, mapEnemy;
        Text mmoIdentity, mmoHp, mmoTarget, mmoNotice, mmoMana;
        Text minimapTitle;
        Texture2D townMap;
        float menuBegan;
        int suppressWorldUntil;
        bool menuVisible;
        static readonly Color Ink = new(0.07f, 0.10f, 0.10f, .9f);
        static readonly Color Trim = new(0.92f, .68f, .25f, 1);
        static readonly Color Paper = new(0.95f, .87f, .68f, 1);
        static readonly Color Muted = new(.67f, .74f, .72f, 1);

        const float ModernHotbarScale = .7f;
        RectTransform modernHotbar;
        RectTransform abilityTooltip;
        RectTransform abilityGhost;
        Text tooltipHeading, tooltipBody;
        TownHotbarSlot weaponSlot;
        string dragAbilityCode;
        bool abilityDropAccepted;
        string modernHotbarOwner;
        Material boulderMaterial;
        string npcConversationId;
        string npcQuestCode;
        bool npcQuestExplicitSelection;
        bool npcAssignmentsExpanded;
        TownAlphaState npcConversationState;
        TownOutfitCatalog outfitCatalog;
        // A real wardrobe dialog rather than a curtain across the screen.
        RectTransform outfitWindow;
        RawImage outfitPreview;
        Text outfitHeading, outfitHint;
        Button outfitApply;
        GameObject outfitStage;
        GameObject outfitPreviewModel;
        Camera outfitCamera;
        RenderTexture outfitTexture;
        string previewOutfitCode;
        string outfitActionId;
        string outfitActionCode;
        float outfitActionSent;
        const string ShowFpsPreference = "quarador.hud.showFps";
        const string ShowLatencyPreference = "quarador.hud.showLatency";
        RectTransform performanceHud;
        Text performanceFps;
        Text performanceLatency;
        bool showPerformanceFps;
        bool showPerformanceLatency;
        double performanceElapsed;
        int performanceFrames;
        double performanceRefreshAt;
        bool pointerOwnsMovement;
        /// <summary>
        /// The furthest size, 13.6, is exactly twice the closest, 6.8. That is the same ratio as
        /// MaxCameraZoomMultiplier to MinCameraZoomMultiplier.
        /// </summary>
        const float ClosestCameraSize = 6.8f;
        const float FurthestCameraSize = 13.6f;
        Transform environmentParent, player, body, marker;
        Canvas canvas;
        RectTransform safe;
        Text place, hint;
        TownStick stick;
        bool walking;
        Vector3 destination;
        float gait;
        int visited;
        Material grass, stone, wood, plaster, roof, teal, gold, skin, steel;
        public GameObject[] treePrefabs;
        public GameObject ghoulPrefab;
        public GameObject spiderPrefab;
        public GameObject trollPrefab;
        public GameObject ironOrePrefab;
        Material provinceTrail;
        string serverPvpPolicy;
        bool playerAttackArmed;
        Button pvpSkullButton;
        TownPvpSkull pvpSkull;
        Text pvpNotice;
        float pvpNoticeUntil;
        string chosenPlayerId;
        Button inspectAttack;
        Text pvpStatus;
        string npcExpandedQuest;

        Cubemap reflectionSky;
        TownNpc[] guideSurfaceNpcs;
        AuthoredWorld guideSurfaceWorld;
        RectTransform starterGuideHud;
        Text starterGuideCaption;
        float starterGuideRefreshAt;
        string starterGuidePageSignature;
        Material terrainMaterial;
        bool tileCoordinateClickHeld;
        PaintedWorld paintedWorld;
        Material paintedWorldMaterial;
        RectTransform utilityToolbar;
        TownDesktopWindow utilityToolbarWindow;
        Mesh bevelMesh;
        Material foliageSurface;
        Material lanternGlass;
        Material ironwork;
        RectTransform vitalRoot;
        TownVitalArc healthArc, manaArc;
        Text arcHealthText, arcManaText;
        Material weaponGlint;
        Material flameSurface;
        Transform occlusionRoot;
        Renderer[] occlusionSurfaces;
        float nextOcclusion;
        WorldWindowSource panelSource, merchantSource;
        /// <summary>
        /// Remote players by string key. ActorOccupies scans every value and ignores entries with
        /// no state, with zero or less hp, or whose id matches the local player.
        /// </summary>
        readonly Dictionary<string, RemoteAvatar> visitors = new();
        /// <summary>
        /// Places the model at (x, 0, z) under environmentParent and returns whatever
        /// MeshyTestModels.Place reports. Unity's overloaded bool test sends it to this component's
        /// transform when environmentParent is unassigned or destroyed.
        /// </summary>
        bool PlaceMeshyTest(string key, int x, int z, float yaw = 0f, float scale = 1f)
            => MeshyTestModels.Place(key, environmentParent ? environmentParent : transform,
                new Vector3(x, 0f, z), yaw, scale);
        /// <summary>
        /// Chooses a tree from the cell alone, so rebuilding the same coordinates always yields the
        /// same species and facing.
        /// </summary>
        bool PlaceMeshyTestTree(int x, int z)
        {
            // The products may exceed int range. In C#'s default unchecked context they wrap, and
            // the cast to uint keeps negative sums usable as a modulo base. Example: x=1, z=0
            // gives 374761393; mod 5 is 3, which picks Birch; mod 4 is 1, which gives a yaw of 90.
            uint hash = (uint)(x * 374761393 + z * 668265263);
            // Five species, indexed by hash % 5, so every hash lands on a valid entry.
            string[] genus = { "Oak", "Pine", "CherryBlossom", "Birch", "Willow" };
            // Yaw is one of 0, 90, 180 or 270 degrees. Scale stays at 1.
            return PlaceMeshyTest(genus[hash % 5], x, z, (hash % 4) * 90, 1f);
        }
        /// <summary>
        /// Maps a street prop's kind to a test model and returns false for any kind it does not
        /// know.
        /// </summary>
        bool PlaceMeshyStreetProp(AuthoredProp prop)
        {
            // Planters alternate by coordinate sum. When (x + z) is divisible by 3 the planter
            // becomes a FlowerBox, otherwise a RosemaryPlanter. Example: x=2, z=1 gives 3, so
            // FlowerBox; x=2, z=2 gives 4, so RosemaryPlanter.
            string key = prop.kind switch
            {
                "bench" => "Bench",
                "statue" => "StoneLion",
                "planter" => ((uint)(prop.x + prop.z) % 3 != 0 ? "RosemaryPlanter" : "FlowerBox"),
                _ => null,
            };
            // Short-circuits on a null key, so unknown kinds never reach PlaceMeshyTest and
            // nothing is placed.
            return key != null && PlaceMeshyTest(key, prop.x, prop.z, prop.yaw, 1f);
        }
        /// <summary>
        /// Adds a warm point light at a lamp post's cell, at the height of the lamp prefab's light
        /// anchor.
        /// </summary>
        void MeshyLampLight(int x, int z)
        {
            // Each call creates a new light object. Calling it twice for one cell gives two
            // lights.
            var light = new GameObject("Meshy test lantern warm light").AddComponent<Light>();
            // Passing false keeps the local transform, so the localPosition set next is measured
            // from the environment parent.
            light.transform.SetParent(environmentParent ? environmentParent : transform, false);
            GameObject lamp = MeshyTestModels.Prefab("Lamppost");
            // Falls back to a height of 2.2 when the prefab is missing or has no child named
            // LamplightAnchor. Only the anchor's local y is used; its x and z are ignored.
            Transform anchor = lamp ? lamp.transform.Find("LamplightAnchor") : null;
            light.transform.localPosition = new(x,
                anchor ? anchor.localPosition.y : 2.2f, z);
            // Orange-tinted light with intensity 0.9 and a 4-unit range. Shadows are off.
            light.type = LightType.Point; light.color = new(1f, .65f, .32f);
            light.intensity = .9f; light.range = 4f;
            light.shadows = LightShadows.None;
            // The finished light is handed to BudgetCapitalLight as its last step, after all its
            // settings are in place.
            BudgetCapitalLight(light);
        }
        /// <summary>
        /// Reports whether a grid cell, as (x, z) in a Vector2Int, is taken by an NPC or by a
        /// remote player's current or incoming position.
        /// </summary>
        bool ActorOccupies(Vector2Int cell)
        {
            // Outside network mode nothing counts as occupying a cell, so this always returns
            // false.
            if (!networkMode) return false;
            // A null region, or one with a null npc list, is treated as having no NPCs.
            foreach (TownNpc npc in currentRegion?.npcs ?? Array.Empty<TownNpc>())
                if (npc.x == cell.x && npc.z == cell.y) return true;
            foreach (RemoteAvatar remote in visitors.Values)
            {
                TownPlayerState state = remote.state;
                // Skips the local player under either of its ids (ownState.id or worldSelf), so
                // the player never blocks itself. Dead players also never block.
                if (state == null || state.hp <= 0 || state.id == ownState?.id ||
                    state.id == worldSelf) continue;
                // Prefers the server's integer cell. Without it, the cell comes from rounding the
                // float position, so a player at x=3.4 counts as standing in cell 3.
                Vector2Int current = state.has_cell
                    ? new Vector2Int(state.cell_x, state.cell_z)
                    : new Vector2Int(Mathf.RoundToInt(state.x), Mathf.RoundToInt(state.z));
                if (current == cell) return true;
                // A player with no goal blocks only its current cell.
                if (!state.has_goal) continue;
                Vector2Int target = new(state.goal_x, state.goal_z);
                // The goal cell is always blocked. For a diagonal move, both corner cells between
                // current and goal are blocked too. Example: current (2,2) and goal (3,3) block
                // (3,3), (3,2) and (2,3). A straight move from (2,2) to (3,2) blocks only (3,2)
                // besides the current cell.
                if (target == cell || (target.x != current.x && target.y != current.y &&
                    (cell == new Vector2Int(target.x, current.y) ||
                     cell == new Vector2Int(current.x, target.y))))
                    return true;
            }
            // Reached only when no NPC and no remote player claims the cell.
            return false;
        }
        /// <summary>
        /// Sends one adventure request to the world server. Unlike npc_id, item_id and item_code
        /// are passed through as given, nulls included. Quantity defaults to 1.
        /// </summary>
        void AdventureAction(string operation, string npc_id = null, string item_id = null,
            string item_code = null, int quantity = 1)
        {
            // A null npc_id is sent as an empty target_id, never as null. Each request gets a fresh
            // GUID as its action_id, so every request is unique, including retries of the same
            // operation.
            pendingAdventure = new TownCommand { type = "adventure", operation = operation,
                target_id = npc_id ?? "", item_id = item_id, item_code = item_code, quantity = quantity,
                action_id = Guid.NewGuid().ToString() };
            // Sends the same object that pendingAdventure now refers to, so later reads of that
            // field see exactly the request that went out.
            SendWorld(pendingAdventure);
        }
    }
}
