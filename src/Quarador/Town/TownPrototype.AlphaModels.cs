/*
 * Declares the JSON shapes for a request/reply protocol labeled "alpha", along with a large set of
 * UI and world state fields. Request payloads are small [Serializable] classes whose public field
 * names become JSON keys through Unity's JsonUtility. AlphaResult wraps a reply whose data holds
 * one TownAlphaState snapshot covering shop, quests, spells, bank, mail, trades and block lists.
 * TownAlphaFormValidation turns typed text drafts into numbers and builds trade and mail payload
 * strings. Each outstanding request can be held as a PendingAlpha, with its payload, a completion
 * callback and a send time, in a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using ArMmo;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Outer wrapper for an alpha request. Its type field defaults to "alpha", so every
        /// envelope serialized without overwriting it carries that discriminator next to action_id,
        /// operation and seq. JsonUtility writes public fields by name, so renaming any field here
        /// changes the wire key.
        /// </summary>
        [Serializable] class AlphaEnvelope
        {
            public string action_id;
            public string operation;
            public int seq;
            public string type = "alpha";
        }

        /// <summary>
        /// Payloads that name a single target, object, item, ground stack, food item or quantity;
        /// each serializes to a flat JSON object with exactly these keys.
        /// </summary>
        [Serializable] public class AlphaId { public string target_id; }
        [Serializable] public class AlphaObject { public string object_id; public string item_id; }
        /// <summary>
        /// Item reference that can carry both an inventory item_id and a ground_id along with a
        /// quantity. Unset strings serialize as empty, not omitted.
        /// </summary>
        [Serializable] public class AlphaItem
        {
            public string item_id;
            public string item_code;
            public string ground_id;
            public int quantity;
        }
        [Serializable] public class AlphaPickup { public string ground_id; public int quantity; }
        [Serializable] public class AlphaFood { public string item_id; }
        [Serializable] public class AlphaQuantity { public string item_id; public int quantity; }
        /// <summary>
        /// Buying is keyed by item_code, a catalog entry, while selling or moving uses item_id
        /// through AlphaQuantity.
        /// </summary>
        [Serializable] public class AlphaBuy { public string item_code; public int quantity; }
        [Serializable] public class AlphaObjectId { public string object_id; }
        [Serializable] public class AlphaAmount { public int amount; }
        /// <summary>
        /// Quest action payload. choice can carry a dialogue choice code, as listed in
        /// TownDialogueChoice.
        /// </summary>
        [Serializable] public class AlphaQuest { public string quest_code; public string object_id; public string choice; }
        [Serializable] public class AlphaSpell { public string ability_code; }
        /// <summary>
        /// trade_id plus the revision the client last saw, matching TownTrade.revision;
        /// TradeAcceptPayload builds this object.
        /// </summary>
        [Serializable] public class AlphaTradeRef { public string trade_id; public int revision; }
        /// <summary>
        /// Gold plus attached items offered into a trade; each attachment pairs an inventory
        /// item_id with a quantity.
        /// </summary>
        [Serializable] public class AlphaOffer { public string trade_id; public int gold; public AlphaAttachment[] items; }
        [Serializable] public class AlphaAttachment { public string item_id; public int quantity; }
        /// <summary>
        /// Mail send payload. MailSendPayload fills this object and always supplies a non-null
        /// items array.
        /// </summary>
        [Serializable] public class AlphaMailSend
        {
            public string target_id;
            public string subject;
            public string body;
            public int gold;
            public AlphaAttachment[] items;
        }
        [Serializable] public class AlphaMailRef { public string mail_id; }
        [Serializable] public class AlphaReport { public string target_id; public string reason; }

        /// <summary>
        /// Deserialized reply to an alpha request. action_id and operation echo the request, code
        /// and message describe the outcome, and data holds the state snapshot returned with it.
        /// </summary>
        [Serializable] public class AlphaResult
        {
            public string type;
            public string action_id;
            public string operation;
            public string code;
            public string message;
            public TownAlphaState data;
        }

        /// <summary>
        /// Snapshot of every town service in one object. A reply can fill only some sections, and
        /// absent JSON keys keep their field defaults after JsonUtility.FromJson.
        /// </summary>
        [Serializable] public class TownAlphaState
        {
            public TownRespawn respawn;
            public int shop_quantity_max;
            public TownEquipmentPath[] equipment_paths;
            public TownShopEntry[] shop;
            public TownQuestEntry[] quest_catalog;
            public TownQuestEntry[] quests;
            public TownLearningEntry[] spell_catalog;
            public TownBank bank;
            public TownMail[] mail;
            public TownTrade[] trades;
            public string[] blocked;
            public TownBlocked[] blocked_players;
            public bool testing_spell_override;
            public bool door_open_intent_available;
            public string name;
            public string description;
            public string[] actions;
        }

        /// <summary>
        /// One equipment tier with a label and the item sources listed for that tier.
        /// </summary>
        [Serializable] public class TownEquipmentPath
        {
            public int tier;
            public string label;
            public TownEquipmentSource[] items;
        }
        [Serializable] public class TownEquipmentSource
        {
            public string item_code;
            public string name;
            public string source;
            public string creature;
            public string asset_id;
        }
        /// <summary>
        /// Shop catalog row. Both the buy_price/sell_price and the buy/sell pairs are kept as
        /// separate fields, because each is read from its own JSON key.
        /// </summary>
        [Serializable] public class TownShopEntry
        {
            public string item_code;
            public string name;
            public string kind;
            public string description;
            public string rarity;
            public string[] equip_slots;
            public string[] classes;
            /// <summary>
            /// Item stats reuse the ArMmo inventory stats type, so shop rows and bag items share
            /// one stats layout.
            /// </summary>
            public ArMmo.InventoryView.ItemStats stats;
            public bool two_handed;
            public int max_stack;
            public int buy_price;
            public int sell_price;
            public int buy;
            public int sell;
        }
        /// <summary>
        /// Quest catalog or progress row. Reward values appear both inside rewards and as top-level
        /// xp, gold and items fields, each read from its own key.
        /// </summary>
        [Serializable] public class TownQuestEntry
        {
            public string code;
            public string name;
            public string state;
            public string status;
            public string description;
            public string npc_id;
            public string npc;
            public string next_code;
            public string prerequisite;
            public string[] npc_ids;
            public string[] map_ids;
            public int suggested_level_band;
            public bool unlocked;
            public TownQuestReward rewards;
            public TownDialogueChoice[] dialogue_choices;
            public TownQuestObjective[] objectives;
            public int xp;
            public int gold;
            public TownLootItem[] items;
        }
        [Serializable] public class TownQuestReward
        {
            public int xp;
            public int gold;
            public TownLootItem[] items;
            public string[] access;
        }
        /// <summary>
        /// Selectable dialogue option; its code is what AlphaQuest.choice can send back.
        /// </summary>
        [Serializable] public class TownDialogueChoice
        {
            public string code;
            public string label;
        }
        /// <summary>
        /// Objective progress as a current/required count plus a complete flag, both taken straight
        /// from the server.
        /// </summary>
        [Serializable] public class TownQuestObjective
        {
            public string code;
            public string type;
            public string name;
            public string target;
            public int current;
            public int required;
            public bool complete;
        }
        /// <summary>
        /// Learnable spell entry with cost, trainer gold, mana cost and cooldown in seconds as a
        /// float.
        /// </summary>
        [Serializable] public class TownLearningEntry
        {
            public string code;
            public string ability_code;
            public string name;
            public string description;
            public int cost;
            public int trainer_gold;
            public int mana_cost;
            public float cooldown_seconds;
            public bool learned;
            public bool testing_override;
            public string[] classes;
        }
        [Serializable] public class TownBank { public int balance; public int gold; }
        /// <summary>
        /// Mail item with optional gold and items attached.
        /// </summary>
        [Serializable] public class TownMail
        {
            public string id;
            public string sender_id;
            public string sender_name;
            public string subject;
            public string body;
            public string status;
            public int gold;
            /// <summary>
            /// Millisecond values above int.MaxValue (2,147,483,647 ms, about 24.8 days) would
            /// overflow an int, while a double holds whole numbers exactly up to 2^53.
            /// </summary>
            public double expires_at_ms;
            public TownLootItem[] items;
        }
        /// <summary>
        /// Trade session state. revision is the value echoed back through AlphaTradeRef when
        /// accepting.
        /// </summary>
        [Serializable] public class TownTrade
        {
            public string id;
            public string status;
            public string partner_id;
            public string partner_name;
            public int revision;
            public bool accepted;
            public bool partner_accepted;
            public TownTradeOffer[] offers;
            public TownTradeOffer your_offer;
            public TownTradeOffer their_offer;
            public bool your_accepted;
            public bool their_accepted;
        }
        /// <summary>
        /// One side's offer in a trade: gold plus item stacks, tagged with the owning character_id.
        /// </summary>
        [Serializable] public class TownTradeOffer
        {
            public string character_id;
            public int gold;
            public TownTradeItem[] items;
        }
        [Serializable] public class TownTradeItem { public string item_id; public string item_code; public string name; public int quantity; }
        [Serializable] public class TownBlocked { public string id; public string name; }

        /// <summary>
        /// Pure helpers with no instance state that validate text drafts and build JSON payload
        /// strings.
        /// </summary>
        public static class TownAlphaFormValidation
        {
            /// <summary>
            /// Requires text that int.TryParse reads as a value of at least 1. Traces: " 12 " gives
            /// 12 and true; "0", "" and "abc" give false with the same message; "2147483648"
            /// overflows, so TryParse fails and value is 0. For "-3", value stays -3 while the
            /// method returns false, so read value only on true.
            /// </summary>
            public static bool TryParsePositiveInt(string text, out int value, out string problem)
            {
                value = 0;
                if (string.IsNullOrWhiteSpace(text)) { problem = "Enter a whole number greater than zero."; return false; }
                if (!int.TryParse(text.Trim(), out value) || value <= 0)
                {
                    problem = "Enter a whole number greater than zero.";
                    return false;
                }
                problem = null;
                return true;
            }

            /// <summary>
            /// Unlike TryParsePositiveInt, blank or whitespace text counts as zero and succeeds.
            /// Traces: "" gives 0 and true; "0" gives 0 and true; "-1" returns false with value
            /// left at -1; "x" returns false with value 0.
            /// </summary>
            public static bool TryParseNonNegativeInt(string text, out int value, out string problem)
            {
                value = 0;
                if (string.IsNullOrWhiteSpace(text)) { value = 0; problem = null; return true; }
                if (!int.TryParse(text.Trim(), out value) || value < 0)
                {
                    problem = "Enter zero or a positive whole number.";
                    return false;
                }
                problem = null;
                return true;
            }

            /// <summary>
            /// Serializes the trade id and revision into an AlphaTradeRef JSON string; no
            /// validation happens here.
            /// </summary>
            public static string TradeAcceptPayload(string tradeId, int revision) =>
                JsonUtility.ToJson(new AlphaTradeRef { trade_id = tradeId, revision = revision });

            /// <summary>
            /// A null items argument is swapped for an empty array, so the serialized object always
            /// has an items list. gold and the strings pass through as given.
            /// </summary>
            public static string MailSendPayload(string targetId, string subject, string body, int gold, AlphaAttachment[] items) =>
                JsonUtility.ToJson(new AlphaMailSend { target_id = targetId, subject = subject, body = body, gold = gold, items = items ?? Array.Empty<AlphaAttachment>() });
        }

        /// <summary>
        /// Record for one in-flight alpha request: its id, operation name, serialized payload,
        /// completion callback taking a bool and a string, and a float send time.
        /// </summary>
        private sealed class PendingAlpha
        {
            public string id;
            public string operation;
            public string payload;
            public Action<bool, string> completed;
            public float sent;
        }

        // Alpha item state lives only in its windows; these drafts may not
        // become the hostile/nearby chat surface or touch retained bag snapshots.
        readonly Dictionary<string, PendingAlpha> pendingAlpha = new Dictionary<string, PendingAlpha>();
        /// <summary>
        /// Raw text of the alpha form inputs. They stay strings until a validator parses them.
        /// </summary>
        string alphaBankAmountDraft = "";
        string alphaMailSubjectDraft = "";
        string alphaMailBodyDraft = "";
        string alphaMailGoldDraft = "";
        /// <summary>
        /// Per-key quantity text for mail attachments; trade item quantities are kept the same way
        /// below.
        /// </summary>
        readonly Dictionary<string, string> alphaMailAttachQty = new Dictionary<string, string>();
        string alphaTradeGoldDraft = "";
        readonly Dictionary<string, string> alphaTradeItemQty = new Dictionary<string, string>();
        /// <summary>
        /// Shop quantity drafts start at "1", which passes TryParsePositiveInt, whereas an empty
        /// draft would fail it.
        /// </summary>
        string alphaShopBuyQtyDraft = "1";
        string alphaShopSellQtyDraft = "1";
        string alphaReportReasonDraft = "";
        string alphaQuestChoiceDraft = "";

        /// <summary>
        /// One retained chat message: its channel, sender name, text and timestamp.
        /// </summary>
        sealed class ChatLine { public string channel, name, text; public DateTime time; }
        // Chat remains a deterministic facade: retained lines and unread flags
        // are UI memory only, while submission still crosses the server-owned
        // route. The panel must survive without the optional minimap overlay.
        readonly Dictionary<string, float> visualImpactTimes = new Dictionary<string, float>();
        readonly TownBusyMoveIntent busyMoveIntent = new TownBusyMoveIntent();
        readonly List<ChatLine> chatHistory = new List<ChatLine>();
        /// <summary>
        /// Unread counts per key, kept beside the chat tab labels in chatTabs.
        /// </summary>
        readonly Dictionary<string,int> chatUnread = new Dictionary<string,int>();
        readonly Dictionary<string,Text> chatTabs = new Dictionary<string,Text>();
        bool chatFollowBottom = true;
        string chatObservedDraft = "";
        float chatSentAt = -10f;
        readonly Dictionary<string, RectTransform> containerWindows = new Dictionary<string, RectTransform>();
        readonly Dictionary<string, WorldCorpse> worldCorpses = new Dictionary<string, WorldCorpse>();
        readonly List<GameObject> creatureEffectRoots = new List<GameObject>();
        readonly List<Button> lootItemButtons = new List<Button>();
        float lootRetryAt = -1f;
        readonly Dictionary<string, MagicWallArt> magicWalls = new Dictionary<string, MagicWallArt>();
        readonly List<MerchantChoice> merchantChoices = new List<MerchantChoice>();
        readonly List<Button> merchantRowButtons = new List<Button>();
        string merchantNotice = "";
        bool merchantDirty = true;
        int merchantProfileRevision = -1;
        int merchantKnownGold = -1;
        readonly List<RetiredCorpse> retiredCorpses = new List<RetiredCorpse>();
        readonly Dictionary<string, WorldMonster> worldMonsters = new Dictionary<string, WorldMonster>();
        TownGoblinState[] allMonsters = Array.Empty<TownGoblinState>();

        /// <summary>
        /// Links a monster's visual actor to the corpse state it now shows.
        /// </summary>
        sealed class WorldCorpse
        {
            public WorldMonster actor;
            public TownCorpse state;
        }

        /// <summary>
        /// Logout message carrying a sequence number, with type preset to "logout".
        /// </summary>
        [Serializable] class LogoutRequest
        {
            public int seq;
            public string type = "logout";
        }

        /// <summary>
        /// Receipt for a loot-all request: a status string plus a notice to show.
        /// </summary>
        [Serializable] public class TownLootAllReceipt
        {
            public string status;
            public string notice;
        }

        /// <summary>
        /// Magic wall on a map cell (x, z) with an expiry in milliseconds, stored as a double like
        /// mail expiry.
        /// </summary>
        [Serializable] public class TownMagicWall
        {
            public string id;
            public string map_id;
            public int x;
            public int z;
            public double expires_at_ms;
        }

        /// <summary>
        /// Pairs a wall's state with its scene root and the LineRenderer used as its seal visual.
        /// </summary>
        sealed class MagicWallArt
        {
            public TownMagicWall state;
            public Transform root;
            public LineRenderer seal;
        }

        /// <summary>
        /// One merchant row that can wrap a catalog listing, an owned inventory item, or both. Name
        /// prefers the item's name and falls back to the listing's, so listing must be non-null
        /// whenever item is null. Code always reads listing, so it needs a listing in every case.
        /// </summary>
        sealed class MerchantChoice
        {
            public string key;
            public TownShopEntry listing;
            public ArMmo.InventoryView.Item item;
            public int price;
            /// <summary>Row order key, compared by StarterMerchant.Compare.</summary>
            public int sortPrice;
            public string Name => item?.name ?? listing.name;
            public string Code => listing.item_code;
        }

        /// <summary>
        /// Scene-side record of one monster: transform, animator, label, HP bar, latest state,
        /// ground height, attack and hit values, life string, and death flag with its time.
        /// </summary>
        sealed class WorldMonster
        {
            public Transform root;
            public Animator animator;
            public Text label;
            public Image hpBar;
            public TownGoblinState state;
            public float groundY;
            public int attack;
            public int hit;
            public string life;
            public bool died;
            public float deathTime;
        }

        /// <summary>
        /// Corpse actor kept until the float time in expires.
        /// </summary>
        sealed class RetiredCorpse
        {
            public WorldMonster actor;
            public float expires;
        }
        /// <summary>
        /// Health values start at 100 for the player and 84 for the goblin before any update
        /// changes them.
        /// </summary>
        public int PlayerHealth { get; private set; } = 100;
        public int GoblinHealth { get; private set; } = 84;
        float reconnectAt = -1f;
        string networkMessage = "Connecting to town…";
        long lastTick = -1;
        bool firstSnapshot = true;
        readonly List<PartyHudRow> partyHudRows = new List<PartyHudRow>();
        TownReward[] townRewards = Array.Empty<TownReward>();
        readonly Dictionary<string, Transform> serviceArt = new Dictionary<string, Transform>();
        readonly List<Text> regionLabels = new List<Text>();
        readonly List<Transform> regionLabelTargets = new List<Transform>();
        readonly HashSet<Vector2Int> atlasWater = new HashSet<Vector2Int>();
        readonly HashSet<Vector2Int> atlasBridges = new HashSet<Vector2Int>();
        Vector2Int minimapCell = new Vector2Int(int.MinValue, int.MinValue);
        readonly TownRoutePlanningIntent routePlanningIntent = new TownRoutePlanningIntent();
        int runeUseFrame = -1;
        readonly Dictionary<string, OutgoingPartyInvite> outgoingPartyInvites = new Dictionary<string, OutgoingPartyInvite>();
        string chatChannel = "local";
        readonly Dictionary<string, Transform> objectArt = new Dictionary<string, Transform>();
        readonly Dictionary<string, Transform> groundArt = new Dictionary<string, Transform>();
        TownWorldObject[] worldObjects = Array.Empty<TownWorldObject>();
        TownGroundItem[] groundItems = Array.Empty<TownGroundItem>();
        /// <summary>
        /// These arrays are all sized by MaxSpellSlots, so a slot index valid for one is valid for
        /// each of them.
        /// </summary>
        readonly Button[] skillButtons = new Button[MaxSpellSlots];
        readonly Text[] skillLabels = new Text[MaxSpellSlots];
        readonly Text[] skillBadges = new Text[MaxSpellSlots];
        readonly Text[] skillGlyphs = new Text[MaxSpellSlots];
        readonly Image[] skillCooldowns = new Image[MaxSpellSlots];
        readonly TownAbilityIcon[] abilityIcons = new TownAbilityIcon[MaxSpellSlots];
        /// <summary>
        /// A set for fast membership checks, paired with a queue that can record the order entries
        /// arrived; xpNotices below uses the same pairing.
        /// </summary>
        readonly HashSet<string> adminReceipts = new HashSet<string>();
        readonly Queue<string> adminReceiptOrder = new Queue<string>();
        readonly Dictionary<string,int> advancementRanks = new Dictionary<string,int>();
        readonly List<AdvancementNotice> advancementQueue = new List<AdvancementNotice>();
        readonly List<UnityEngine.Mesh> architectureMeshes = new List<UnityEngine.Mesh>();
        readonly HashSet<Vector2Int> authoredRoads = new HashSet<Vector2Int>();
        readonly List<BuildingInteriorPresentation> buildingInteriors = new List<BuildingInteriorPresentation>();
        bool cameraZoomFocused = true;
        readonly Dictionary<Graphic,Color> chatBackgrounds = new Dictionary<Graphic,Color>();
        int chatEnterHandledFrame = -1;
        int chatSavedCaret = -1;
        Vector2Int goblinCell = new Vector2Int(2, -1);
        float enemyImpactAt = -1f;
        float playerImpactAt = -1f;
        readonly List<BindingRowUi> bindingRows = new List<BindingRowUi>();
        readonly Text[] hotbarKeyLabels = new Text[MaxSpellSlots];
        // Small retained set: the player sees each headline skill/ability once,
        // but repeated snapshots must not create duplicate level-up tests.
        readonly HashSet<string> xpNotices = new HashSet<string>();
        readonly Queue<string> xpNoticeOrder = new Queue<string>();
        ExplorationBundle explorationBundle = new ExplorationBundle();
        float floorTransitionFadeAt = -1f;
        HotbarBindings hotbarBindings = new HotbarBindings();
        /// <summary>
        /// The battle list arrays each hold 6 entries, so indices 0 to 5 are valid for rows,
        /// choices, faces and ids alike.
        /// </summary>
        Text[] battleRows = new Text[6];
        Button[] battleChoices = new Button[6];
        Image[] battleRowFaces = new Image[6];
        string[] battleIds = new string[6];
        BattleListFilter battleFilter = BattleListFilter.Hostile;
        Vector2Int mapUiPlayerCell = new Vector2Int(int.MinValue, int.MinValue);
        readonly Stack<string> interfaceHistory = new Stack<string>();
        readonly Dictionary<string,float> interfaceScroll = new Dictionary<string,float>();
        string spellSearch = "";
        readonly List<(TownAbility ability,RectTransform row)> spellBrowserRows = new List<(TownAbility ability,RectTransform row)>();
        readonly Dictionary<Vector2Int, KingdomData> kingdomData = new Dictionary<Vector2Int, KingdomData>();
        readonly Dictionary<Vector2Int, GameObject> kingdomChunks = new Dictionary<Vector2Int, GameObject>();
        Vector2Int kingdomCell = new Vector2Int(int.MinValue,int.MinValue);
        int kingdomBuildFrame = -1;
        readonly HashSet<Vector2Int> capitalRiverCells = new HashSet<Vector2Int>();
        readonly HashSet<Vector2Int> capitalBridgeCells = new HashSet<Vector2Int>();
        readonly Dictionary<Vector2Int, List<LocalAmbientPlacement>> localAmbientChunks = new Dictionary<Vector2Int, List<LocalAmbientPlacement>>();
        readonly Dictionary<string, GameObject> localAmbientPrefabs = new Dictionary<string, GameObject>();
        readonly Dictionary<Vector2Int, List<FestivalPlacement>> festivalChunks = new Dictionary<Vector2Int, List<FestivalPlacement>>();
        readonly Dictionary<string, GameObject> festivalPrefabs = new Dictionary<string, GameObject>();
        int minimapZoom = -1;
        bool minimapFollowing = true;
        TownHotbarSlot[] modernSlots = new TownHotbarSlot[MaxSpellSlots];
        int dragAbilitySource = -1, hotbarDragSuppress = -1;
        int tooltipSlot = -2;
        int modernVisible = -1;
        string npcTopic = "work";
        readonly Dictionary<string,RectTransform> partyMapMarkers = new Dictionary<string,RectTransform>();
        float performanceFpsValue = -1f;
        readonly TownPointerWalkGesture pointerWalk = new TownPointerWalkGesture();
        public Vector2Int Cell { get; private set; } = new Vector2Int(0, -5);
        readonly HashSet<Vector2Int> blocked = new HashSet<Vector2Int>();
        readonly Queue<Vector2Int> route = new Queue<Vector2Int>();
        readonly List<Material> materials = new List<Material>();
        readonly List<Transform> limbs = new List<Transform>();
        readonly HashSet<string> discovered = new HashSet<string>();
        /// <summary>
        /// Four orthogonal steps come first, then four diagonals, so code that stops after index 3
        /// only sees up, right, down and left; index 4 is (1, 1).
        /// </summary>
        readonly Vector2Int[] directions = { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left,
            new Vector2Int(1, 1), new Vector2Int(1,-1), new Vector2Int(-1,-1), new Vector2Int(-1,1) };
        readonly Dictionary<string, Material> provinceFloorMaterials = new Dictionary<string, Material>();
        int tileCoordinateReleaseFrame = -1;
        readonly Dictionary<Vector2Int, List<PaintedSpan>> paintedWorldChunks = new Dictionary<Vector2Int, List<PaintedSpan>>();
        readonly Dictionary<string, Button> utilityButtons = new Dictionary<string, Button>();
        bool battleVisible = true;
        readonly Dictionary<string, VisualMeshBatch> visualBatches = new Dictionary<string, VisualMeshBatch>();
        readonly Dictionary<Renderer, float> cutawayLevels = new Dictionary<Renderer, float>();
        readonly Dictionary<string, WorldWindowSource> containerSources = new Dictionary<string, WorldWindowSource>();
        /// <summary>
        /// Sets suppressWorldUntil two frames ahead: called on frame 100, it stores 102.
        /// </summary>
        void SuppressWorldBriefly()=>suppressWorldUntil=Time.frameCount + 2;
        /// <summary>
        /// The new text value is not read here; the method only checks whether Enter or keypad
        /// Enter went down this frame. With no keyboard, Keyboard.current is null, the
        /// null-conditional yields null, == true is false, and HandleChatEnter is not called.
        /// </summary>
        void ChatInputChanged(string value)
        {
            if(Keyboard.current?.enterKey.wasPressedThisFrame==true || Keyboard.current?.numpadEnterKey.wasPressedThisFrame==true)
            {
                HandleChatEnter();
            }
        }
        public TownPrototype(){}

        /// <summary>
        /// Builds one cube part of a dagger. SetParent with worldPositionStays false makes pos and
        /// scale local to parts.dagger. The primitive's collider is destroyed so the part takes no
        /// physics hits. Assigning sharedMaterial uses the given material directly instead of
        /// creating a per-renderer copy.
        /// </summary>
        static void AddBoxPart(
          string name,
          Vector3 pos,
          Vector3 scale,
          Material material,
          ref DaggerParts parts)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            box.transform.SetParent(parts.dagger.transform, false);
            box.transform.localPosition = pos;
            box.transform.localScale = scale;
            UnityEngine.Object.Destroy(box.GetComponent<Collider>());
            box.GetComponent<Renderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Forwards to Shape under parts.root, reordering the arguments so kind comes second. The
        /// attributes make kind default to PrimitiveType.Cube.
        /// </summary>
        void AddShapePart(
          string name,
          Vector3 pos,
          Vector3 size,
          Material mat,
          [Optional, DefaultParameterValue(PrimitiveType.Cube)] PrimitiveType kind,
          ref ShapeParts parts)
        {
            Shape(name, kind, pos, size, mat, parts.root);
        }

        /// <summary>
        /// A press acts only on frames strictly after hotbarDragSuppress. With the value at 50, a
        /// press on frame 50 is ignored and one on frame 51 flashes the slot light grey and calls
        /// NetworkAction. The initial value of -1 lets any press through.
        /// </summary>
        void WeaponSlotPressed() {
            if (Time.frameCount > this.hotbarDragSuppress){
                this.weaponSlot.Flash(new Color(0.82f, 0.85f, 0.86f));
                this.NetworkAction();
            }
        }

        /// <summary>
        /// Opens the window titled "Hotbar settings" through OpenMmo.
        /// </summary>
        void OpenHotbarSettings()
        {
            OpenMmo("Hotbar settings");
        }
    }
}
