using System;
using System.Collections.Generic;
using System.Linq;
using static ArMmo.InventoryView;
using static ArMmo.ProgressionView;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.UI;
#if MMO_AR_FOUNDATION
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
#endif
namespace Quarador.Town {
public sealed partial class TownPrototype : MonoBehaviour {
#region Folded: Support/serialized data/body projection

    #pragma warning disable 0169, 0618, 0649

    [Serializable] public class TownPlayerState {public string outfit_code; public string id,name,@class,target_id,target_kind,attack_visual,guild_name,guild_rank;public bool guild_available;public bool has_cell,has_goal,pvp_enabled;public int cell_x,cell_z,goal_x,goal_z,level,hp,max_hp,mana,max_mana,attack_revision,basic_attack_revision,cast_revision,hit_revision,last_seq;public double basic_ready_at_ms,offensive_ready_at_ms,healing_ready_at_ms;public float x,z,facing;public bool moving,chase_enabled,route_pending;
        public int route_goal_x,route_goal_z,route_seq;public TownCooldown[] cooldowns;}
    [Serializable] public class TownDamageAffinity{public string type; public float factor;}
    [Serializable] public class TownGoblinState {public string id,name,creature_code,target_id,death_event_id,life_id,behavior,attack_name,damage_type,behavior_state;public TownDamageAffinity[] weaknesses,resistances;
        public int level,xp,hp,max_hp,cell_x,cell_z,attack_revision,hit_revision,spawn_revision;public float x,z,facing,attack_range;public double respawn_at_ms,windup_until_ms;public bool moving,dead,has_cell;}
    [Serializable] public class TownImpactPoint {public string target_id;public float x,z;}
    [Serializable] public class TownEvent {public int id,amount;public float x,z,source_x,source_z,facing;public string type,source_id,target_id,ability_code,attack_visual;public string[] target_ids;public TownImpactPoint[] target_positions;}
    [Serializable] public class TownPacket {public bool pvp_enabled,online_count_available,godmode,admin_console_available;public string[] lines;
        public int online_players,amount,creature_level; public string award_id,character_id,reason,creature_name,pvp_policy;
        public string type,self_id,code,message,source_id,target_id,name,text,channel,action_id,map_id,connection_id;public TownLootAllReceipt loot_all;public TownParty party;
        public int seq;public bool approved;
        public long tick;public double client_time,server_time_ms,expires_at_ms;public TownPlayerState[] players;public TownGoblinState goblin;public TownEvent[] events;public TownMagicWall[] magic_walls;
        public TownRegion region;public TownGoblinState[] monsters;public TownCorpse[] corpses;public TownCorpse corpse;public TownProfile profile;public TownReward[] rewards;public TownWorldObject[] objects;public TownGroundItem[] ground_items;}
    [Serializable] class TicketReply{public TicketData data;}
    [Serializable] class TicketData{public string ticket;public string websocket_url;}
    [Serializable] class TownCommand{public string type,ticket,target_id,target_kind,event_id,ability_code,operation,item_id,item_code,action_id,text,channel;public int quantity,x,z,seq,protocol;public double client_time;public bool chase_enabled,pvp_enabled;}
    sealed class PartyHudRow {public string memberId;public RectTransform root; public Image fill;public Text label;public Button button;}
    [Serializable] public class TownAbility {public string code,name,effect,training_skill,target_mode,description,shape,requires,attack_visual,damage_type,mana_cost_basis;
        public bool is_rune;public int damage,healing,damage_min,damage_max,healing_min,healing_max,resource_cost,rank,mana_cost_percent;
        public float cooldown_seconds,mitigation,range_m,radius_m;}
    [Serializable] public class TownRuneCatalog {public TownAbility mending_rune,ember_rune,frostburst_rune,fireburst_rune,light_magic_missile_rune,heavy_magic_missile_rune,death_rune,magic_wall_rune;
        public TownAbility[] All=>Array.FindAll(new[]{mending_rune,ember_rune,frostburst_rune,fireburst_rune,light_magic_missile_rune,heavy_magic_missile_rune,death_rune,magic_wall_rune},a=>a!=null);}
    [Serializable] public class TownPotion {public string code,resource,cooldown_group;public int restore_amount;public float cooldown_seconds;}
    [Serializable] public class TownRespawn {public string temple_id,town_id,name,map_id;public int x,z;public bool is_default;}
    [Serializable] public class TownProfile {public TownRespawn respawn;public string outfit_code;public bool outfits_available;public string character_id;public int level,xp,gold,pending_rewards;public Progression progression;public TownFriend[] friends;public TownQuest quests;public TownAbility[] abilities;public TownPotion[] potions;public TownRuneCatalog runes;public Loadout loadout;public Stats stats;public TownAlphaState alpha;}
    [Serializable] public class TownFriend { public string id,name,status; public bool incoming,online; }
    [Serializable] public class TownQuest { public string state; public int goblins; public bool leader,visited; }
    [Serializable] public class TownCooldown {public string code;public double ready_at_ms;}
    [Serializable] public class TownLootItem {public string item_code,name;public int quantity;}
    [Serializable] public class TownReward {public string event_id,creature_code,creature_id,map_id;public int x,z,gold,move_revision,level,xp;public bool is_recovery;public double expires_at_ms;public TownLootItem[] items;}
    [Serializable] public class TownCorpse {public string event_id,creature_id,creature_code,name,map_id;public int x,z,level,xp,move_revision;public float facing;public double died_at_ms,expires_at_ms;}
    [Serializable] public class TownBounds { public int min_x,max_x,min_z,max_z; }
    [Serializable] public class TownPoint { public int x,z; }
    [Serializable] public class TownPortal { public string id,name,to,kind; public int x,z,destination_x,destination_z; }
    [Serializable] public class TownNpc { public string id,name,role; public string[] quest_ids; public int x,z; }
    [Serializable] public class TownTemple { public string id,town_id,name,npc_id; public int respawn_x,respawn_z; }
    [Serializable] public class TownArea { public string id,name,description,difficulty; public int min_x,max_x,min_z,max_z; }
    [Serializable] public class TownRegion {
        public string id,name,kind,map_revision;public int floor;public TownBounds bounds;public TownBounds[] safe_zones;public TownPoint[] blocked,trees,rocks;public TownPortal[] portals;public TownTemple[] temples;public TownNpc[] npcs;public TownWorldObject[] objects;public TownArea[] areas;
    }

    sealed class RemoteAvatar {
        public TownPlayerState state;public Vector3 position;public float facing;public int hp,maxHp;public bool moving;public string name;public int attackRevision;public float attackUntil;public Animator animator;public bool wasDead;public Transform root,body;public Text label;public Image health,healthFill;public readonly List<Transform> limbs=new();}

    [Serializable] public class TownPartyMember {public string id,name,map_id;public int hp,max_hp,mana,max_mana;public float x,z;public bool online,dead,out_of_floor;public bool has_position;}
    [Serializable] public class TownParty {public string id,leader,reward_rule;public TownPartyMember[] members;}
    sealed class OutgoingPartyInvite {public string id,name;public double expires;}
    [Serializable] public class TownWorldObject {
        public string id;
        public string kind,name,description,key_code,link_id,state;public int x,z;public bool locked,open,opened,used,activated,available;public string[] quest_tags;
    }
    [Serializable] public class TownGroundItem {public string id,item_code,name,map_id;public int quantity,x,z;public double expires_at_ms;}
    sealed class AdvancementNotice {public string key,name,detail;public int from,to;}

    [Serializable] public class AuthoredProp {
        public string kind, name,scope,asset;
        public int x,z,yaw,width,depth,door_x,door_z,second_door_x,second_door_z;
        public bool blocking,enterable,has_second_door;
    }
    [Serializable] public class AuthoredWorld {public int schema, floor;public string id,revision,name, realm,floor_theme;public TownPortal[] portals;public TownTemple[] temples;
        public TownBounds bounds; public TownPoint spawn; public TownBounds[] safe_zones; public TownPoint[] roads,trails,floors,blocked,water,bridges;
        public AuthoredProp[] scenery;public TownWorldObject[] objects;public TownArea[] areas;}

    sealed class BuildingInteriorPresentation {
        public Bounds interiorBounds;
        public readonly List<Renderer> cutawayRenderers=new();
        public bool cutawayActive;
    }
    [Serializable] public class CastlePlacement { public string asset; public int x,z,half_x,half_z;public float y,rotation,scale_x=1,scale_y=1,scale_z=1; public bool blocking; }
    [Serializable] public class CastleLayout { public int schema; public CastlePlacement[] surface,upper,roof; }

    #pragma warning restore 0169, 0618, 0649
    #endregion


    #region Folded: Hotbar and text chat controls

    [Serializable] class SavedBindings { public string[] actions, keys; }
    [Serializable] class BindingRowUi { public string action; public Text label; public Button button; }
    [Serializable] public class HeldVisual {public string code;public GameObject prefab;}
    [Serializable] class ExplorationSave {
        public string map; public int floor;
        public int[] chunks; public WaypointSave[] waypoints;
        [NonSerialized] public HashSet<int> explored;
    }
    [Serializable] public class WaypointSave { public int x, z; }
    [Serializable] class ExplorationBundle {public ExplorationSave[] floors=Array.Empty<ExplorationSave>();}

    [Serializable] class HotbarBindings {
        public string[] slots = new string[MaxSpellSlots];public int visibleSlots = 3;public int enabledBars = 1; }
    #pragma warning restore 0169, 0618, 0649
    #endregion


    #region Folded: Streamable level-design truth

    sealed class KingdomData {
        public readonly List<TownPoint> roads = new();
        public readonly List<TownPoint> trails = new();
        public readonly List<TownPoint> floors = new();
        public readonly List<TownPoint> water = new();
        public readonly List<TownPoint> bridges = new();
        public readonly List<AuthoredProp> props = new();
    }
    [Serializable] class OutfitPayload {public string outfit_code;}
    #pragma warning restore 0169, 0618, 0649

    #endregion


    #region Folded: Quest Journal progress

        public sealed class QuestActionPresentation {
            public string label, operation, payload, reason;public bool enabled;}

        public sealed class StarterStep {
            public string title, detail,doorActionLabel;public bool needsRecovery;public TownQuestEntry quest;public TownNpc giver;public TownWorldObject exitDoor;}
    #endregion


    #region Folded: Guide location and event contract

    [Serializable] class GuideWorld { public TownNpc[] npcs; }

    [Serializable] public sealed class GuideDoorOpenRequest { public string object_id, desired_state;}
    [Serializable] sealed class TempleBindingRequest { public string temple_id; }
    #pragma warning restore 0169, 0618, 0649
    #endregion


    #region Folded: Hand-painted terrain contract

    // JSON mirror.
    [Serializable] sealed class PaintedRun { public int x,z,count,tile; }
    [Serializable] sealed class PaintedLayer { public string name; public float elevation; public PaintedRun[] runs; }
    [Serializable] sealed class PaintedWorld { public int schema,columns,rows,tileSize,padding; public string world_id,atlas; public PaintedLayer[] layers; }

    sealed class PaintedSpan { public int x,z,count,tile; public float y; }
    #pragma warning restore 0169, 0618, 0649
    #endregion


    #region Folded: Big-map visual performance

    sealed class VisualMeshBatch {
        public Material material;
        public readonly List<Vector3> vertices=new();
        public readonly List<int> indices=new();
        public readonly List<Vector3> normals=new();
        public readonly List<Vector2> uvs=new();
        public readonly List<Color> colors=new();
        public bool shadows=true;
    }

    sealed class WorldWindowSource {
        public string map,kind,id;
        public int floor;
        public Vector2Int tile;
    }
    #pragma warning restore 0169, 0618, 0649
    #endregion


    #region Folded: Battle list and routing

    enum BattleListFilter { All, Hostile, Targeted }
    enum BattleListSort { Distance, Health, Name }
    struct RouteCandidate { public Vector2Int cell; public float cost, priority; }
    #endregion

}
}
