using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
#if ENABLE_INPUT_SYSTEM
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
#endif
#if UNITY_EDITOR
using UnityEditor;
#endif
#if UNITY_IOS || UNITY_IPHONE || UNITY_EDITOR
using UnityEngine.iOS;
#endif
#if UNITY_ANDROID && !UNITY_EDITOR
using UnityEngine.Android;
#endif

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        private void BuildNpcQuestFooter(QuestActionPresentation plan)
        {
            RectTransform dialogueViewport = (RectTransform)mmoContent.parent;
            RectTransform panel = (RectTransform)dialogueViewport.parent;
            dialogueViewport.offsetMin = new Vector2(dialogueViewport.offsetMin.x, 132);
            RectTransform footer = UIRect(panel, "Assignment actions", Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
            footer.anchorMax = Vector2.right;
            footer.offsetMin = new Vector2(14,14);
            footer.offsetMax = new Vector2(-14,120);
            Plate(footer, new Color(.045f,.070f,.078f));
            string status = !networkReady ? "Reconnect before continuing this conversation." : PlayerHealth <= 0 ? "Recover before continuing this conversation." : HasPendingAlphaChanges ? "Waiting for confirmation. Use the retry control if needed." : plan.reason;
            Text explain = UIText(footer, status, 13); explain.rectTransform.anchorMin=explain.rectTransform.anchorMax=Vector2.zero;
            explain.rectTransform.anchorMax=Vector2.right;explain.rectTransform.offsetMin=new Vector2(10,66);explain.rectTransform.offsetMax=new Vector2(-10,102);
            explain.color=new Color(.76f,.82f,.81f);
            RectTransform actionRect = (RectTransform)QuestActionButton(footer, plan).transform;
            actionRect.anchorMax = Vector2.right; actionRect.offsetMin = new Vector2(10,8); actionRect.offsetMax = new Vector2(-10,62);
        }

        private void BuildReflectionSky()
        {
            Cubemap c=new Cubemap(32,TextureFormat.RGBAHalf,true);c.name="Quarador soft sky reflection";c.filterMode=FilterMode.Trilinear;reflectionSky=c;
            foreach(CubemapFace face in new[]{CubemapFace.PositiveX,CubemapFace.NegativeX,CubemapFace.PositiveY,CubemapFace.NegativeY,CubemapFace.PositiveZ,CubemapFace.NegativeZ}){Color[] p=new Color[1024];
            for(int y=0;y<32;y++)for(int x=0;x<32;x++){float u=(x+.5f)/32f*2-1,v=(y+.5f)/32f*2-1;Vector3 d;switch(face){case CubemapFace.PositiveX:d=new Vector3(1,-v,-u);break;case CubemapFace.NegativeX:d=new Vector3(-1,-v,u);break;case CubemapFace.PositiveY:d=new Vector3(u,1,v);break;case CubemapFace.NegativeY:d=new Vector3(u,-1,-v);break;case CubemapFace.PositiveZ:d=new Vector3(u,-v,1);break;default:d=new Vector3(-u,-v,-1);break;}d.Normalize();float t=Mathf.SmoothStep(0,1,(d.y+.15f)/1.15f);Color skyC=Color.Lerp(new Color(.16f,.115f,.075f),new Color(.50f,.59f,.69f),t);float sun=Mathf.Pow(Mathf.Max(0,Vector3.Dot(d,new Vector3(-.4f,.75f,-.2f).normalized)),48);skyC+=new Color(1,.88f,.66f)*sun*.80f;p[y*32+x]=skyC;}
            reflectionSky.SetPixels(p,face);}
            reflectionSky.Apply(true,false);RenderSettings.defaultReflectionMode=UnityEngine.Rendering.DefaultReflectionMode.Custom;RenderSettings.customReflection=reflectionSky;RenderSettings.reflectionIntensity=.65f;
        }

        private bool QuestAtNpc(TownQuestEntry quest, TownNpc npc)
        {
            if (quest.map_ids!=null&&quest.map_ids.Length>0&&!Array.Exists(quest.map_ids,m=>m==currentRegion?.id)) return false;
            if(quest.npc_ids!=null&&quest.npc_ids.Length>0)return Array.Exists(quest.npc_ids,id=>id==npc.id);
            if(!string.IsNullOrEmpty(quest.npc_id))return quest.npc_id==npc.id;
            if(npc.quest_ids!=null&&npc.quest_ids.Length>0)return Array.Exists(npc.quest_ids,id=>id==quest.code);
            return npc.role=="quest"&&npc.id=="warden";
        }

        private bool NpcHasAssignments(TownNpc npc)
        {
            if(npc.quest_ids!=null&&npc.quest_ids.Length>0)return true;
            return Array.Exists(AlphaSnapshot?.quest_catalog??Array.Empty<TownQuestEntry>(),q=>QuestAtNpc(q,npc))||Array.Exists(AlphaSnapshot?.quests??Array.Empty<TownQuestEntry>(),q=>QuestAtNpc(q,npc));
        }

        private void SocialNavigation(bool friends)
        {
            RectTransform row=SpellRow("Social navigation",30); row.GetComponent<Image>().color=Color.clear;
            string[] labels={"Party","Friends","Safety"};string[] pages={"Social","Friends","Safety"};
            for(int i=0;i<3;i++){string page=pages[i];Component button=UIButton(row,labels[i],Vector2.zero,Vector2.zero,Vector2.zero,Vector2.zero,()=>OpenMmo(page));RectTransform rect=(RectTransform)button.transform;rect.anchorMin=new Vector2(i/3f,0);rect.anchorMax=new Vector2((i+1)/3f,1);rect.offsetMin=new Vector2(2,0);rect.offsetMax=new Vector2(-2,0);button.GetComponent<Image>().color=i==(friends?1:0)?BattleRowSelected:HudFace;}
        }

        private void SocialPlayerRow(string name,string status,params (string label,Action action)[] actions)
        {
            int rows=Mathf.CeilToInt(actions.Length/2f); RectTransform row=SpellRow("Adventurer · "+name,50+rows*30);
            MerchantText(row,"Player name",name,14,Vector2.up,Vector2.one,new Vector2(10,-25),new Vector2(-10,-4)).fontStyle=FontStyle.Bold;
            MerchantText(row,"Presence",status,11,Vector2.up,Vector2.one,new Vector2(10,-45),new Vector2(-10,-25)).color=Muted;
            for(int i=0;i<actions.Length;i++){float minX=(i%2)*.5f,maxX=((i%2)+1)*.5f;float top=-76-(i/2)*30;Component b=UIButton(row,actions[i].label,new Vector2(0,1),new Vector2(0,1),Vector2.zero,Vector2.zero,actions[i].action);RectTransform r=(RectTransform)b.transform;r.anchorMin=new Vector2(minX,1);r.anchorMax=new Vector2(maxX,1);r.offsetMin=new Vector2(8,top);r.offsetMax=new Vector2(-8,top+26);}
        }

        private RectTransform SpellRow(string name,float height)
        {
            RectTransform row=UIRect(mmoContent,name,Vector2.zero,Vector2.zero,Vector2.zero,new Vector2(0,height));
            row.gameObject.AddComponent<LayoutElement>().preferredHeight=height;row.gameObject.AddComponent<Image>().color=new Color(.052f,.062f,.078f);return row;
        }

        private void SpellArtwork(Transform parent,TownAbility ability,Vector2 position)
        {
            RectTransform frame=UIRect(parent,"Spell icon well",new Vector2(0,1),new Vector2(0,1),position,new Vector2(50,50));frame.gameObject.AddComponent<Image>().color=new Color(.025f,.032f,.046f);
            TownAbilityIcon icon=UIRect(frame,"Spell icon",new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(36,36)).gameObject.AddComponent<TownAbilityIcon>();icon.Code=ability.code;icon.raycastTarget=false;
            Sprite art=TownSpellArt.Find(ability.code);if(art){icon.gameObject.SetActive(false);Image image=UIRect(frame,"Painted spell icon",new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(46,46)).gameObject.AddComponent<Image>();image.sprite=art;image.raycastTarget=false;}
            TownAbilityDrag drag=frame.gameObject.AddComponent<TownAbilityDrag>();drag.Owner=this;drag.Code=ability.code;drag.SourceSlot=-1;
        }

        private static string DamagePreview(TownAbility a) => a.damage_max>0?string.Format("{0}–{1}",a.damage_min,a.damage_max):a.damage.ToString();
        private static string HealingPreview(TownAbility a) => a.healing_max>0?string.Format("{0}–{1}",a.healing_min,a.healing_max):a.healing.ToString();
        private string SpellPurpose(TownAbility a)
        {
            switch(a.code)
            {
                case "radiant_bolt": return DamagePreview(a)+" holy damage · single target";
                case "light_heal":
                case "heal": return "Restore "+HealingPreview(a)+" health · scales with level + magic level";
                case "death_bolt": case "firebolt": case "ice_bolt": case "lightning_bolt": case "earth_spike": return DamagePreview(a)+" "+a.damage_type+" damage · single target · 2-second spell round";
                case "throw": return "Thrown dagger · "+DamagePreview(a)+" physical damage · 90% slow for 1–3 seconds";
                case "energy_beam": return "Straight ahead · "+DamagePreview(a)+" energy damage · no target needed";
                case "magic_wall_rune": return "Aim an empty tile · blocks movement and sight for 20 seconds · consumes 1 rune";
                case "flame_wave": return "Frontal cone · "+DamagePreview(a)+" fire damage";
                case "chain_lightning": return DamagePreview(a)+" damage · up to 3 diminishing jumps";
                case "frost_nova": return DamagePreview(a)+" nearby damage · briefly roots";
                case "renew": return "Restore "+HealingPreview(a)+" health over 6 seconds";
                case "cleanse": return "Remove harmful effects from self or ally";
                case "shield_bash": return "Shield required · "+DamagePreview(a)+" damage + interrupt";
                case "hamstring": return "Melee weapon · "+DamagePreview(a)+" damage + slow";
                case "piercing_shot": return "Bow + 1 arrow · "+DamagePreview(a)+" damage in a line";
                case "frostburst_rune": return DamagePreview(a)+" area damage + slow · consumes 1 rune";
                case "fireburst_rune": return DamagePreview(a)+" area fire damage · consumes 1 rune";
                case "ember_rune": return "Aim a tile · "+DamagePreview(a)+" fire damage · consumes 1 rune";
                case "light_magic_missile_rune": return "Aim a tile · "+DamagePreview(a)+" energy damage · consumes 1 rune";
                case "heavy_magic_missile_rune": return "Aim a tile · "+DamagePreview(a)+" energy damage · consumes 1 rune";
                case "death_rune": return "Single use · aim a tile · "+DamagePreview(a)+" black death damage";
                case "mending_rune": return "Heal self/ally for "+HealingPreview(a)+" · consumes 1 rune";
                default: return !string.IsNullOrEmpty(a.description)?a.description:a.healing>0?"Restore "+HealingPreview(a)+" health":a.damage>0?"Deal "+DamagePreview(a)+" damage":"Defense / control";
            }
        }
        private void SpellCard(TownAbility ability,int assignSlot=-1)
        {
            RectTransform row=SpellRow("Spell "+ability.code,144); SpellArtwork(row,ability,new Vector2(14,-14));
            Text title=UIText(UIRect(row,"Spell name",new Vector2(0,1),new Vector2(0,1),new Vector2(78,-12),new Vector2(260,26)),ability.name,17);title.color=new Color(.92f,.91f,.85f);
            Text cost=UIText(UIRect(row,"Spell cost",new Vector2(0,1),new Vector2(0,1),new Vector2(78,-39),new Vector2(260,22)),(ability.is_rune||ability.effect=="potion"?"×"+RuneCount(ability.code)+" in bag · 0 mana":ManaCostLabel(ability))+" · "+ability.cooldown_seconds.ToString("0.#")+"s",12);cost.color=new Color(.47f,.72f,.76f);
            foreach(var textItem in new[]{title,cost}){var r=textItem.transform.parent.GetComponent<RectTransform>();r.anchorMax=Vector2.one;r.offsetMin=new Vector2(78,textItem==title?-38:-61);r.offsetMax=new Vector2(-14,textItem==title?-12:-39);}
            string purpose=SpellPurpose(ability);
            Text effect=UIText(UIRect(row,"Spell effect",new Vector2(0,1),new Vector2(0,1),new Vector2(78,-62),new Vector2(280,30)),purpose,12);effect.color=Muted;var effectRect=effect.transform.parent.GetComponent<RectTransform>();effectRect.anchorMax=Vector2.one;effectRect.offsetMin=new Vector2(78,-94);effectRect.offsetMax=new Vector2(-14,-62);
            Text requirements=UIText(UIRect(row,"Spell requirements",new Vector2(0,1),new Vector2(0,1),new Vector2(78,-94),new Vector2(280,20)),(ability.range_m>0?ability.range_m.ToString("0.#")+" tiles range":"Self / nearby")+(string.IsNullOrEmpty(ability.requires)?"":" · "+ability.requires.Replace('_',' ')),11);requirements.color=Muted;var rr=requirements.transform.parent.GetComponent<RectTransform>();rr.anchorMax=Vector2.one;rr.offsetMin=new Vector2(78,-114);rr.offsetMax=new Vector2(-14,-94);
            if(assignSlot>=0)UIButton(row,"Assign to "+(assignSlot+1),new Vector2(1,0),new Vector2(1,0),new Vector2(-12,9),new Vector2(136,27),()=>{if(AssignHotbar(assignSlot,ability.code))OpenMmo("Spellbook");});
            else
            {
                UIText(UIRect(row,"Assign hint",new Vector2(0,0),new Vector2(0,0),new Vector2(14,9),new Vector2(108,25)),"QUICK ASSIGN",10).color=Muted;
                for(int i=0;i<Mathf.Min(3,VisibleSpellSlots);i++){int slot=i;bool already=BoundAbility(i)?.code==ability.code;Text b=UIButton(row,(i+1)+(already?" · SET":""),new Vector2(1,0),new Vector2(1,0),new Vector2(-12-(2-i)*76,9),new Vector2(68,27),()=>{AssignHotbar(slot,ability.code);OpenMmo("Spellbook");}).GetComponentInChildren<Text>();b.color=already?new Color(.52f,.87f,.75f):Paper;}
            }
        }

        private void SpellBindings()
        {
            RectTransform row=SpellRow("Your spell bindings",80);
            for(int i=0;i<3;i++){int slot=i;RectTransform r=UIRect(row,"Binding "+(i+1),new Vector2(i/3f,0),Vector2.zero,new Vector2(4,4),Vector2.zero);r.anchorMax=new Vector2((i+1)/3f,1);r.offsetMax=new Vector2(-4,-4);r.gameObject.AddComponent<Image>().color=new Color(.075f,.090f,.110f);UIText(r,(i+1)+"  "+(BoundAbility(i)?.name??"Empty")+"\nClick to change",12).alignment=TextAnchor.MiddleCenter;r.gameObject.AddComponent<Button>().onClick.AddListener(()=>OpenMmo("Hotkey "+(slot+1)));}
        }

        public static StarterStep ChooseStarterStep(TownQuestEntry[] active,TownQuestEntry[] available,TownNpc[] npcs)
        {
            TownQuestEntry q=null;
            foreach(TownQuestEntry a in active??Array.Empty<TownQuestEntry>()) if(a!=null&&a.state=="accepted"&&(q==null||GuideBand(a)<GuideBand(q)))q=a;
            if(q==null) foreach(TownQuestEntry a in available??Array.Empty<TownQuestEntry>()) if(a!=null&&a.state=="available"&&(string.IsNullOrEmpty(a.prerequisite)||a.unlocked)&&(q==null||GuideBand(a)<GuideBand(q)))q=a;
            if(q==null)return new StarterStep{title="Choose your next adventure",detail="Review your Journal, meet the people of Dunmere and prepare supplies before exploring. Suggested levels are guidance, not entry restrictions."};
            TownNpc giver=FindGuideGiver(q,npcs); string giverText=giver==null?"the named quest giver in the assignment's home region":giver.name+" ("+giver.x+", "+giver.z+")";
            if(q.state=="available")return new StarterStep{quest=q,giver=giver,title="Begin: "+q.name,detail="Speak with "+giverText+" and accept this assignment. "+q.description};
            TownQuestObjective obj=null;foreach(TownQuestObjective o in q.objectives??Array.Empty<TownQuestObjective>())if(!o.complete&&o.current<o.required){obj=o;break;}
            if(obj==null)return new StarterStep{quest=q,giver=giver,title="Return: "+q.name,detail="Return to "+giverText+" to turn in the assignment. The server confirms delivery requirements and grants rewards."};
            string action=obj.type=="dialogue"?"Speak with "+giverText+" and choose the assignment's discussion option.":obj.type=="delivery"?"Keep the required materials in your carried bags, unlocked and not favourited, and return to "+giverText+". Do not sell them before turning in.":q.code=="riverlands_first_patrol"&&obj.type=="kill"?"Leave Dunmere through the north gate for Northgate Commons. Hunt the local woodland wolves one at a time; wolves in other regions do not count for this patrol. Loot their remains and keep the hide scraps requested in your Journal.":q.description??"Review the Journal for this assignment.";
            return new StarterStep{quest=q,giver=giver,title=obj.name??q.name,detail=action+"\nProgress: "+obj.current+" / "+obj.required+"."};
        }
        private static int GuideBand(TownQuestEntry q) => q.suggested_level_band<=0?int.MaxValue:q.suggested_level_band;
        public static TownNpc FindGuideGiver(TownQuestEntry quest,TownNpc[] npcs)
        {
            if(quest==null)return null;return Array.Find(npcs??Array.Empty<TownNpc>(),n=>n!=null&&(quest.npc_ids!=null&&quest.npc_ids.Length>0?Array.Exists(quest.npc_ids,id=>id==n.id):(string.IsNullOrEmpty(quest.npc_id)?quest.npc==n.id:quest.npc_id==n.id)));
        }
        public static bool CanGuideTrain(TownNpc npc){return npc!=null&&(npc.role=="trainer"||npc.role=="warden");}
        public static TownWorldObject StarterTempleExit(string mapId,Vector2 position,AuthoredWorld definition,TownWorldObject[] objects)
        {
            if(mapId!="quarador-dunmere-v1"||definition?.id!=mapId)return null;
            TownWorldObject door=Array.Find(objects??Array.Empty<TownWorldObject>(),o=>o!=null&&o.id=="dunmere-temple-door"&&o.kind=="door");
            if(door==null||door.locked||door.open||door.opened||door.state=="open")return null;
            AuthoredProp temple=Array.Find(definition.scenery??Array.Empty<AuthoredProp>(),p=>p!=null&&p.kind=="house"&&p.enterable&&p.door_x==door.x&&p.door_z==door.z);
            if(temple==null||temple.width<=0||temple.depth<=0)return null;
            return InteriorBounds(temple.x,temple.z,temple.width,temple.depth).Contains(new Vector3(position.x,0,position.y))?door:null;
        }

        private static AuthoredProp GuideContactBuilding(TownNpc contact,AuthoredWorld definition)
        {
            if(contact==null||definition==null)return null;
            return Array.Find(definition.scenery??Array.Empty<AuthoredProp>(),building=>
                building!=null&&building.kind=="house"&&building.enterable&&building.width>0&&building.depth>0&&
                InteriorBounds(building.x,building.z,building.width,building.depth).Contains(new Vector3(contact.x,0,contact.z)));
        }

        public static TownWorldObject GuideContactDoor(string mapId,Vector2 position,TownNpc contact,AuthoredWorld definition,TownWorldObject[] objects)
        {
            if(definition==null||definition.id!=mapId)return null;
            AuthoredProp building=GuideContactBuilding(contact,definition);
            if(building==null||InteriorBounds(building.x,building.z,building.width,building.depth).Contains(new Vector3(position.x,0,position.y)))return null;
            return Array.Find(objects??Array.Empty<TownWorldObject>(),door=>
                door!=null&&door.kind=="door"&&door.x==building.door_x&&door.z==building.door_z&&!door.locked&&!door.open&&!door.opened&&door.state!="open");
        }
    }
}
