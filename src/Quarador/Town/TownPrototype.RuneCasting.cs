/*
 * Lets the hero use a rune from the inventory bag, either by dragging it onto the world or by
 * clicking it to arm it and then aiming with the pointer; both ways end in UseRuneAt. Aiming
 * projects the pointer onto the ground plane y=0, rounds the hit to a tile and checks range, line
 * of sight, walkability and safe zones. PreviewRune draws a tinted crosshair and ground ring from
 * those same checks. A sent use stays in pendingRune until ResolveRune sees a reply with the same
 * action_id, and TickRunePending offers a manual retry if none arrives. The flight and impact
 * coroutines stop early when floorPresentationRevision or combatVisualGeneration changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ArMmo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Wires the bag's callbacks to this class. Most handlers set suppressWorldUntil two frames
        /// ahead, and TickRuneInput will not fire an armed rune until that frame has passed.
        /// </summary>
        private void ConfigureRuneBag(InventoryView view)
        {
            runeBag = view;
            // runeDragActive makes a drag count as aiming, so MaintainRuneAim keeps the preview
            // and TickRuneInput lets Esc or a right click cancel it.
            view.WorldItemHover=(item,screen)=>{runeDragActive=true;suppressWorldUntil=Time.frameCount+2;PreviewRune(item,screen);};
            view.WorldItemDrop=(item,screen)=>UseRuneAt(item,screen);
            view.WorldItemCancel=()=>{runeDragActive=false;suppressWorldUntil=Time.frameCount+2;HideRuneAim();};
            // Checks run in this order: rune, potion, gear, then any other non-container, which
            // only shows its name. Containers do nothing, but the suppression still applies in
            // every case.
            view.BagItemClick=(item,screen)=>{if(InventoryView.IsRune(item))ArmCarriedRune(item); else if(IsPotion(item.item_code))UseQuickPotion(item.item_code); else if(item.kind=="gear")OpenMmo("Equipment"); else if(!item.is_container)ShowCastNotice(item.name,false);suppressWorldUntil=Time.frameCount+2;};
        }

        private void ArmCarriedRune(InventoryView.Item item)
        {
            // Looks the item up again by id among carried stacks with quantity above zero, so a
            // stack that is no longer carried or is empty cannot be armed.
            var carried=System.Array.Find(CarriedItems(),item2=>item2.id==item?.id&&item2.quantity>0);
            if(carried==null){ShowCastNotice("Carry this rune in your backpack or one of its bags to use it.",true);return;}
            if(carried.locked||carried.favorite){ShowCastNotice("Unlock this rune first.",true);return;}
            if(AbilityCooldown(carried.item_code)>0){ShowCastNotice(carried.name+" is recharging.",true);return;}
            aimedRune=carried;
            ShowCastNotice("Aim "+carried.name+(carried.item_code=="mending_rune"?" · Click self/ally":" · Click a tile")+" · Esc cancels",false);
            suppressWorldUntil=Time.frameCount+2;
        }

        /// <summary>
        /// True when any graphic UI element other than a world nameplate lies under the point. With
        /// no EventSystem nothing counts as UI.
        /// </summary>
        private bool PointerOverUi(Vector2 screen)
        {
            if(!EventSystem.current)return false;
            var results=new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current){position=screen},results);
            return results.Exists(hit=>hit.module is GraphicRaycaster&&!TownWorldPointer.IsNameplate(hit.gameObject));
        }

        /// <summary>
        /// Uses the cell reported with the state when it has one. Otherwise the position is
        /// rounded, so x=2.6, z=-1.4 gives (3,-1).
        /// </summary>
        private static Vector2Int RuneCell(TownPlayerState state)
        {
            return state.has_cell?new Vector2Int(state.cell_x,state.cell_z):new Vector2Int(Mathf.RoundToInt(state.x),Mathf.RoundToInt(state.z));
        }

        private static Vector2Int RuneCell(TownGoblinState state)
        {
            return state.has_cell?new Vector2Int(state.cell_x,state.cell_z):new Vector2Int(Mathf.RoundToInt(state.x),Mathf.RoundToInt(state.z));
        }

        /// <summary>
        /// Returns whether the pointer aims at a usable spot and outputs the tile. id is set only
        /// for a mending target; ground runes succeed with id still null.
        /// </summary>
        private bool RuneTarget(InventoryView.Item item,Vector2 screen,out string id,out Vector2Int cell)
        {
            id=null;cell=default;
            if(!View||PointerOverUi(screen))return false;
            var ray=View.ScreenPointToRay(screen);
            // Fails when the ray misses the y=0 plane, for example a ray pointing at or above the
            // horizon.
            if(!new Plane(Vector3.up,Vector3.zero).Raycast(ray,out var hit))return false;
            var rune=townProfile?.runes?.All==null?null:Array.Find(townProfile.runes.All,r=>r.code==item.item_code);
            // The profile's range_m wins when positive. Otherwise the mending rune gets 4.2 tiles
            // and every other rune 6.
            float range=rune!=null&&rune.range_m>0?rune.range_m:item.item_code=="mending_rune"?4.2f:6f;
            var point=ray.GetPoint(hit);cell=new Vector2Int(Mathf.RoundToInt(point.x),Mathf.RoundToInt(point.z));
            // Damage runes and every non-mending rune are judged only as a ground tile by
            // RuneAimProblem.
            if(rune?.effect=="damage"||item.item_code!="mending_rune")return RuneAimProblem(rune,cell,range)==null;
            // Mending needs the tile in range and in line of sight, but unlike ground runes it
            // skips the walkable and safe-zone checks.
            if(ownState==null||Vector2.Distance(new Vector2(ownState.x,ownState.z),new Vector2(cell.x,cell.y))>range||!ClearLineBetween(RuneCell(ownState),cell))return false;
            // The hero's own tile wins. Only if it doesn't match is the first live visitor
            // standing on the tile taken.
            if(ownState.hp>0&&RuneCell(ownState)==cell)id=worldSelf;
            foreach(var visitor in visitors)if(id==null&&visitor.Value.state?.hp>0&&RuneCell(visitor.Value.state)==cell)id=visitor.Key;
            return id!=null;
        }

        /// <summary>
        /// Returns the first failing reason, or null when the tile is fine, so the order of the
        /// checks decides which message the player sees. With the hero at (0,0) and range 6, tile
        /// (5,3) is about 5.83 away and passes, while (5,4) is about 6.40 away and fails.
        /// </summary>
        private string RuneAimProblem(TownAbility rune,Vector2Int tile,float range)
        {
            if(ownState==null)return "Reconnect to aim a rune.";
            if(Vector2.Distance(new Vector2(ownState.x,ownState.z),new Vector2(tile.x,tile.y))>range)return "Aim within "+range.ToString("0.#")+" tiles.";
            if(!Walkable(tile)||!ClearLineBetween(RuneCell(ownState),tile))return "That tile is blocked.";
            // A magic wall cannot go on the hero's own Cell, an occupied tile or a portal tile.
            if(rune?.code=="magic_wall_rune"&&(tile==Cell||Occupied(tile)||System.Array.Exists(currentRegion?.portals??Array.Empty<TownPortal>(),p=>p.x==tile.x&&p.z==tile.y)))return "Choose an empty tile away from a portal.";
            if(PvpProtected(ownState)||System.Array.Exists(currentRegion?.safe_zones??Array.Empty<TownBounds>(),b=>Inside(b,tile.x,tile.y)))return "Runes cannot be fired in or into a safe zone.";
            return null;
        }

        /// <summary>
        /// Tells PreviewRune whether a live monster or PvP-eligible visitor would be hit, which
        /// changes the tint to red. Runes without a damage effect never report one.
        /// </summary>
        private bool RuneEnemyAt(TownAbility rune,Vector2Int cell)
        {
            // A target counts only outside every safe zone and in line of sight from the hero. For
            // ground runes it must also be within radius_m of the aimed tile with a clear line
            // from that tile; other runes need the exact tile.
            bool At(float x,float z,Vector2Int t){if(System.Array.Exists(currentRegion?.safe_zones??Array.Empty<TownBounds>(),b=>Inside(b,x,z)))return false;if(!ClearLineBetween(RuneCell(ownState),t))return false;return rune.shape=="ground"?Vector2.Distance(new Vector2(x,z),new Vector2(cell.x,cell.y))<=rune.radius_m&&ClearLineBetween(cell,t):t==cell;}
            if(rune?.effect!="damage")return false;
            foreach(var monster in allMonsters)if(!monster.dead&&monster.hp>0&&At(monster.x,monster.z,RuneCell(monster)))return true;
            foreach(var visitor in visitors.Values)if(PvpTargetProblem(visitor.state)==null&&At(visitor.state.x,visitor.state.z,RuneCell(visitor.state)))return true;
            return false;
        }

        /// <summary>
        /// Restores cursor visibility only if the aim hid it, using the value saved before hiding.
        /// </summary>
        private void HideRuneAim(){if(runePreview)runePreview.enabled=false;if(runeCrosshair)runeCrosshair.gameObject.SetActive(false);if(runeHidesCursor){UnityEngine.Cursor.visible=cursorBeforeRune;runeHidesCursor=false;}}
        /// <summary>
        /// Clears both the armed rune and the drag state, which differs from HideRuneAim, which
        /// only removes visuals.
        /// </summary>
        private void CancelRuneAim(){aimedRune=null;runeDragActive=false;if(runeBag)runeBag.CancelItemDrag();HideRuneAim();}
        /// <summary>
        /// Ends any aim on disconnect or death, and tidies up leftover visuals once neither aim
        /// mode is active.
        /// </summary>
        private void MaintainRuneAim(){if(!networkReady||PlayerHealth<=0){CancelRuneAim();return;}if(aimedRune==null&&!runeDragActive)HideRuneAim();}

        private void PreviewRune(InventoryView.Item item,Vector2 screen)
        {
            // With no network, no health, no UI root or camera, or the pointer over UI, the
            // preview is hidden instead of drawn.
            if(!networkReady||PlayerHealth<=0||!safe||!View||PointerOverUi(screen)){HideRuneAim();return;}
            bool valid=RuneTarget(item,screen,out var targetId,out var cell);var rune=townProfile?.runes?.All==null?null:System.Array.Find(townProfile.runes.All,r=>r.code==item.item_code);
            // Repeats the checks UseRuneAt will make, plus no pending use, so a green or amber
            // preview matches what would be sent.
            valid=valid&&System.Array.Exists(CarriedItems(),i=>i.id==item.id&&i.quantity>0&&!i.locked&&!i.favorite)&&AbilityCooldown(item.item_code)<=0&&pendingRune==null&&item.quantity>0&&!item.locked&&!item.favorite;
            bool threatening=valid&&RuneEnemyAt(rune,cell);
            // The tint and label share one priority: blocked (grey), then enemy (red), then heal
            // target (green), then plain tile (amber).
            var tint=!valid?new Color(.65f,.66f,.7f):threatening?new Color(1f,.27f,.2f):targetId!=null?new Color(.35f,1,.65f):new Color(.96f,.78f,.4f);
            // The crosshair and its outlined label are built on first use, then moved to the
            // pointer through the canvas camera and drawn above sibling UI.
            if(!runeCrosshair){var cursor=UIRect(safe,"Rune crosshair",Vector2.zero,new Vector2(.5f,.5f),Vector2.zero,new Vector2(38,38));runeCrosshair=cursor.gameObject.AddComponent<TownRuneCrosshair>();runeCrosshair.raycastTarget=false;var labelRect=UIRect(cursor,"Aim status",new Vector2(.5f,.5f),new Vector2(.5f,.5f),new Vector2(0,-33),new Vector2(150,23));runeAimLabel=UIText(labelRect,"",11);runeAimLabel.alignment=TextAnchor.MiddleCenter;runeAimLabel.raycastTarget=false;var shadow=runeAimLabel.gameObject.AddComponent<Outline>();shadow.effectColor=Color.black;shadow.effectDistance=new Vector2(1,-1);}if(RectTransformUtility.ScreenPointToLocalPointInRectangle(safe,screen,safe.GetComponentInParent<Canvas>().worldCamera,out var localCrosshair))runeCrosshair.rectTransform.localPosition=localCrosshair;runeCrosshair.transform.SetAsLastSibling();
            runeCrosshair.gameObject.SetActive(true);runeCrosshair.SetState(tint,!valid);runeAimLabel.text=!valid?"BLOCKED":threatening?"ENEMY IN AIM":targetId!=null?"HEAL TARGET":"AIM TILE";runeAimLabel.color=tint;
            // The cursor state is saved only on the first hide, so later frames can't overwrite it
            // with the hidden state.
            if(!runeHidesCursor)cursorBeforeRune=UnityEngine.Cursor.visible;UnityEngine.Cursor.visible=false;runeHidesCursor=true;
            if(!runePreview){runePreview=WeaponLine("Rune targeting footprint",5,.05f);runePreview.loop=false;}runePreview.enabled=true;
            var center=new Vector3(cell.x,.09f,cell.y);
            // A heal target's ring follows the character's transform rather than the rounded tile.
            if(targetId==worldSelf&&player)center=player.position+Vector3.up*.09f;else if(targetId!=null&&visitors.TryGetValue(targetId,out var visitor))center=visitor.root.position+Vector3.up*.09f;
            // The 49 points at steps of π/24 run from 0 to 2π, so the last point lands on the
            // first and closes the ring without loop. Non-ground runes outline a single tile with
            // radius 0.5.
            float radius=rune?.shape=="ground"&&rune.radius_m>0?rune.radius_m:.5f;runePreview.positionCount=49;for(int index=0;index<49;index++){float angle=(index)*Mathf.PI/24f;runePreview.SetPosition(index,center+new Vector3(Mathf.Cos(angle)*radius,0,Mathf.Sin(angle)*radius));}
            var block=new MaterialPropertyBlock();block.SetColor("_Color",tint);block.SetColor("_EmissionColor",tint);runePreview.SetPropertyBlock(block);
        }

        private void UseRuneAt(InventoryView.Item item,Vector2 screen)
        {
            // runeUseFrame and the suppression are set before any check, so even a rejected drop
            // doesn't fall through as a world click.
            runeUseFrame=Time.frameCount;suppressWorldUntil=Time.frameCount+2;
            if(!networkReady||PlayerHealth<=0){ShowCastNotice("Enter the world alive to use a rune.",true);return;}
            // Replaces the passed item with the current carried stack of the same id, so a stale
            // dragged copy is never sent.
            item=System.Array.Find(CarriedItems(),i=>i.id==item?.id&&i.quantity>0);
            if(item==null){ShowCastNotice("That rune is no longer in a carried bag.",true);return;}
            if(item.locked||item.favorite){ShowCastNotice("Unlock this rune first.",true);return;}
            if(AbilityCooldown(item.item_code)>0){ShowCastNotice(item.name+" is recharging.",true);return;}
            // A failed aim returns before anything is sent, which is why the message says nothing
            // was consumed.
            if(!RuneTarget(item,screen,out var targetId,out var cell)){ShowCastNotice("Aim at reachable ground within rune range. Nothing was consumed.",true);return;}
            // A fresh action_id per use lets a retry resend the same command and lets ResolveRune
            // match the reply to it. Only the mending rune yields a target id, the hero or an ally,
            // so a target is of the "player" kind; a ground tile with no target sends "monster".
            SendConsumableCast(new TownCommand{type="use_rune",item_id=item.id,item_code=item.item_code,target_id=targetId??"",target_kind=targetId!=null?"player":"monster",x=cell.x,z=cell.y,action_id=Guid.NewGuid().ToString()});
            ShowCastNotice("Using "+item.name+"…",false);
        }

        /// <summary>
        /// Only one rune or ammunition use may be unconfirmed at a time. The owner id lets
        /// TickRunePending drop it after a character switch.
        /// </summary>
        private void SendConsumableCast(TownCommand command)
        {
            if(pendingRune!=null){ShowCastNotice("Confirm the pending rune or ammunition use first.",true);return;}
            pendingRune=command;pendingRuneOwner=OnlineSession.Character?.id;RetryRune();
        }
        /// <summary>
        /// Resends the stored command unchanged, action_id included, and restarts the five-second
        /// retry timer.
        /// </summary>
        private void RetryRune(){if(pendingRune==null||!networkReady)return;runeSentAt=Time.unscaledTime;SendWorld(pendingRune);}
        /// <summary>
        /// Replies for other actions are ignored. A profile reply confirms the use. The three
        /// temporary refusals keep it pending and backdate runeSentAt by 6 s, past
        /// TickRunePending's 5 s threshold, so the retry button appears at once. Any other code
        /// drops it.
        /// </summary>
        private void ResolveRune(TownPacket packet)
        {
            if(pendingRune==null||packet.action_id!=pendingRune.action_id)return;
            if(packet.type=="profile"){pendingRune=null;return;}
            if(packet.code=="busy"||packet.code=="action_unavailable"||packet.code=="player_unavailable")runeSentAt=Time.unscaledTime-6; else pendingRune=null;
        }
        private static string CastErrorText(string code,string fallback)
        {
            // Known error codes get fixed text. Any other code uses fallback, and a null fallback
            // gets the generic rejection.
            return code switch
            {
                "shield_required"=>"Equip a shield to use Shield Bash.",
                "melee_required"=>"Equip a sword, axe or mace for this technique.",
                "bow_required"=>"Equip a bow or crossbow for Piercing Shot.",
                "ammo_required"=>"You need arrows in your backpack.",
                "not_enough_mana"=>"Not enough mana.",
                "cooldown"=>"That action is still recovering.",
                "safe_zone"=>"Attacker and target must both be outside safe zones.",
                "pvp_not_enabled"=>"Player combat is disabled by the server.",
                "pvp_direct_only"=>"This attack is unavailable under the server rules.",
                "pvp_unavailable"=>"PvP is unavailable on this server.",
                "party_friendly_fire"=>"This server protects party members.",
                "in_combat"=>"Wait until combat ends before changing PvP mode or logging out.",
                "health_full"=>"That target is already at full health.",
                "nothing_to_cleanse"=>"That target has no removable harmful effect.",
                "already_active"=>"Renew is already active on that target.",
                "invalid_target"=>"No valid target. No supplies were consumed.",
                "out_of_range"=>"Target is out of range or blocked.",
                "item_unavailable"=>"That stack is empty, protected or no longer in your backpack.",
                _=>fallback??"The server rejected that action."
            };
        }

        private void TickRunePending()
        {
            // A pending use belongs to the character that sent it and is discarded when the
            // session's character changes.
            if(pendingRune!=null&&pendingRuneOwner!=OnlineSession.Character?.id)pendingRune=null;
            // The retry button shows only after more than five unscaled seconds without a
            // resolving reply.
            bool visible=pendingRune!=null&&Time.unscaledTime-runeSentAt>5;
            if(visible&&!runeRetry)runeRetry=UIButton(safe,"Confirm pending item use · Retry",new Vector2(.5f,1),new Vector2(.5f,1),new Vector2(0,-145),new Vector2(310,32),RetryRune);
            // The button stays visible while offline but can't be pressed until networkReady.
            if(runeRetry){runeRetry.gameObject.SetActive(visible);runeRetry.interactable=networkReady;if(visible)runeRetry.transform.SetAsLastSibling();}
        }


        private bool TickRuneInput()
        {
            // Returns whether either aim mode was active at the start of the frame, and still
            // returns true after a cancel or a use.
            bool active=aimedRune!=null||runeDragActive;
            if(active&&(Keyboard.current?.escapeKey.wasPressedThisFrame==true||Mouse.current?.rightButton.wasPressedThisFrame==true)){aimedRune=null;if(runeBag)runeBag.CancelItemDrag();runeDragActive=false;HideRuneAim();suppressWorldUntil=Time.frameCount+2;return true;}
            // An armed rune follows the pointer every frame and fires on release. The
            // suppressWorldUntil check stops the release that armed it from the bag from also
            // firing it.
            if(aimedRune!=null&&Pointer.current!=null){var aimPosition=Pointer.current.position.ReadValue();PreviewRune(aimedRune,aimPosition);if(Pointer.current.press.wasReleasedThisFrame&&Time.frameCount>suppressWorldUntil&&!PointerOverUi(aimPosition)){UseRuneAt(aimedRune,aimPosition);aimedRune=null;HideRuneAim();}}
            return active;
        }

        private IEnumerator MagicRuneMissile(string code,Vector3 origin,Vector3 aim)
        {
            // The floor and generation are captured at start. A change in either ends the effect
            // early, and the finally block removes its objects.
            int floor=floorPresentationRevision;
            int generation=combatVisualGeneration;
            bool death=code=="death_rune";
            bool heavy=code=="heavy_magic_missile_rune";
            var tint=RuneColor(code);
            float duration=RuneTravelTime(code);
            // The death rune gets the widest trail, then the heavy missile, then the others.
            float width=death?.36f:heavy?.27f:.16f;
            var glow=ArcaneLine("rune flight · "+code,12,width,tint);
            var core=death?SpellStroke("Death rune black core",12,new Color(.014f,.005f,.021f),.18f):ArcaneLine("rune core · "+code,12,width*.24f,Color.Lerp(tint,Color.white,.8f));
            var sparks=TravelSparks(origin+Vector3.up,tint,"arcane_travel");
            var helix=heavy||death?ArcaneLine("rune vortex · "+code,20,.045f,tint):null;
            var from=origin+Vector3.up*1.1f;var to=aim+Vector3.up*.45f;
            try
            {
                for(float time=0f;time<duration;time+=Time.unscaledDeltaTime)
                {
                    if(floor!=floorPresentationRevision||generation!=combatVisualGeneration)yield break;
                    float progress=Mathf.Clamp01(time/duration);var position=Vector3.Lerp(from,to,progress);
                    if(sparks)sparks.transform.position=position;
                    // Each of the 12 points trails 0.016 of the path behind the one before, so the
                    // streak covers at most 0.176 of the flight and starts collapsed at the
                    // origin.
                    for(int index=0;index<12;index++){var segment=Vector3.Lerp(from,to,Mathf.Clamp01(progress-index*.016f));glow.SetPosition(index,segment);core.SetPosition(index,segment);}
                    // The 20 helix points spiral around the current position at 0.72 rad apart,
                    // spin at 24 rad/s and spread from -width to +width along z.
                    if(helix)for(int index=0;index<20;index++){float angle=index*.72f+time*24;var offset=new Vector3(Mathf.Cos(angle)*width,Mathf.Sin(angle)*width,(index/19f-.5f)*width*2);helix.SetPosition(index,position+offset);}
                    yield return null;
                }
                if(floor!=floorPresentationRevision||generation!=combatVisualGeneration)yield break;
                // The impact starts only if the flight finished without the floor or generation
                // changing. The death rune impact uses the raw aim point, and the others use the
                // raised end point.
                if(death)StartCoroutine(DeathRuneImpact(aim));else{StartCoroutine(ArcaneImpact(to,tint));if(heavy&&magicLibrary)Burst("lightning",to,0,null);}
            }
            finally{if(glow)Destroy(glow.gameObject);if(core)Destroy(core.gameObject);if(helix)Destroy(helix.gameObject);if(sparks)Destroy(sparks);}
        }

        /// <summary>
        /// Loads the magic library on demand. Returns null when no death_smoke prefab is available.
        /// </summary>
        private GameObject DeathRuneSmoke(Vector3 point)
        {
            if(!magicLibrary)magicLibrary=Resources.Load<TownMagicLibrary>("QuaradorMagic");
            var entry=magicLibrary?.Find("death_smoke");if(entry?.prefab==null)return null;
            var smoke=Instantiate(entry.prefab,point+Vector3.up*.4f,Quaternion.identity,transform);smoke.name="Mage presentation · death smoke";
            smoke.transform.localScale=Vector3.one*entry.scale;
            foreach(var particle in smoke.GetComponentsInChildren<ParticleSystem>(true))
            {particle.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
                // Every particle system is stopped and cleared first, so the new color, size,
                // lifetime and 12-particle cap apply to fresh emission.
                var main=particle.main;main.startColor=new Color(.027f,.012f,.038f,.82f);main.startLifetime=.38f;main.startSize=.85f;main.startSpeed=.3f;main.maxParticles=12;
                var size=particle.sizeOverLifetime;size.enabled=false;var shape=particle.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=.16f;
                // Unscaled time keeps the smoke moving when timeScale changes. Hierarchy scaling
                // makes entry.scale affect the particles, and Play(false) starts only this system
                // because the loop already covers each child.
                main.useUnscaledTime=true;main.scalingMode=ParticleSystemScalingMode.Hierarchy;particle.Play(false);
            }
            return smoke;
        }

        private IEnumerator DeathRuneImpact(Vector3 point)
        {
            int floor=floorPresentationRevision;
            int generation=combatVisualGeneration;
            var rim=ArcaneLine("death rupture",49,.085f,new Color(.46f,.12f,.6f));
            var black=SpellStroke("Death rune black collapse",49,new Color(.018f,.006f,.025f),.26f);
            var shards=new LineRenderer[9];for(int index=0;index<9;index++)shards[index]=ArcaneLine("death tendril",9,.065f,new Color(.32f,.1f,.45f));
            var light=new GameObject("Mage presentation · death impact light");light.transform.SetParent(transform);light.transform.position=point+Vector3.up*.8f;
            var lit=light.AddComponent<Light>();lit.color=new Color(.5f,.18f,.7f);lit.range=3;lit.shadows=LightShadows.None;
            var smoke=DeathRuneSmoke(point);
            try
            {
                for(float time=0f;time<.65f;time+=Time.unscaledDeltaTime)
                {
                    if(floor!=floorPresentationRevision||generation!=combatVisualGeneration)yield break;
                    // The radius and light follow sin(progress·π), rising from 0 to a peak of 0.75
                    // m and intensity 2 at 0.325 s, then back to 0 at 0.65 s.
                    float progress=time/.65f;float radius=.75f*Mathf.Sin(progress*Mathf.PI);
                    lit.intensity=2*Mathf.Sin(progress*Mathf.PI);
                    for(int index=0;index<49;index++){float angle=index*Mathf.PI/24f;var offset=new Vector3(Mathf.Cos(angle)*radius,.2f,Mathf.Sin(angle)*radius);rim.SetPosition(index,point+offset);black.SetPosition(index,point+offset+Vector3.up*.03f);}
                    // The black ring thins linearly to nothing over the effect.
                    black.widthMultiplier=.26f*(1-progress);
                    // Each of the 9 tendrils starts at the centre and spirals out to the current
                    // radius, 2π/9 apart. It twists 2 rad along its length and turns 4 rad over
                    // the effect, while its height falls from 1.4·t+0.1 to 0.1.
                    for(int shard=0;shard<9;shard++)for(int index=0;index<9;index++){float t=index/8f;float angle=shard*Mathf.PI*2/9f+t*2+progress*4;shards[shard].SetPosition(index,point+new Vector3(Mathf.Cos(angle)*radius*t,t*(1-progress)*1.4f+.1f,Mathf.Sin(angle)*radius*t));}
                    yield return null;
                }
            }
            finally{if(rim)Destroy(rim.gameObject);if(black)Destroy(black.gameObject);foreach(var shard in shards)if(shard)Destroy(shard.gameObject);if(light)Destroy(light);if(smoke)Destroy(smoke);}
        }
    }
}
