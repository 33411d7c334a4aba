/*
 * Builds the town menu pages for adventure play and for server-confirmed town services (bank,
 * mail, trade and the other service pages), and tracks those service requests until the world
 * server answers. PopulateAdventure and PopulateAlphaWindows each return false for pages they do
 * not handle, so a caller can try other page builders. Each service change goes through
 * AlphaAction, which records it in pendingAlpha under an action ID and sends an envelope over
 * worldSocket. ReceiveAlpha matches replies to that ID, applies published state through
 * ApplyAlphaProfile and redraws the open page. RetryAlpha and the confirm buttons resend a stored
 * entry with its original ID and payload.
 */
using System;
using System.Collections.Generic;
using ArMmo;
using UnityEngine;
using UnityEngine.UI;
using static Quarador.Town.TownPrototype.TownAlphaFormValidation;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        /// <summary>
        /// Tries each page in a fixed order and returns true once it has drawn one. Exploration-map
        /// and hotbar pages are checked before the fixed page names. Any page name that matches
        /// nothing and lacks the "NPC: " prefix returns false.
        /// </summary>
        private bool PopulateAdventure(string page)
        {
            if(PopulateExplorationMap(page))return true;
            if(page=="Battle")
            {
                Card("NEARBY CREATURES","Select a living creature to pursue and attack. Approach a defeated creature to loot it.");
                // id and dead are copied per creature when the page is drawn, so a click acts on
                // the state shown then. A defeated creature opens its loot; a living one becomes
                // the chosen target, gets an attack command, and the menu closes.
                foreach(TownGoblinState monster in allMonsters)
                {string id=monster.id;bool dead=monster.dead;
                    Setting(monster.name+(dead?" · Defeated":$" · {monster.hp} / {monster.max_hp} HP"),()=>{if(dead){OpenCorpseLoot(id);return;}chosenMonsterId=id;SendWorld(new TownCommand{type="attack",target_id=id});CloseMmo();});
                }
                return true;
            }
            if(page=="Map")
            {
                Card(currentRegion?.name??"QUARADOR","North is up. Follow town roads, read signs and review the Journal before leaving for a hunt. Stairs connect the surface and other floors.");
                Card("YOUR POSITION",$"{Cell.x}, {Cell.y} · {WorldArea}");
                // Portal and NPC positions are shown as x and z, the ground-plane pair, while the
                // player's own cell is shown as x and y.
                foreach(TownPortal portal in currentRegion?.portals??Array.Empty<TownPortal>())Card(portal.name,$"Entrance at {portal.x}, {portal.z}. Step onto the entrance tile to change floors automatically.");
                foreach(TownNpc resident in currentRegion?.npcs??Array.Empty<TownNpc>())Card(resident.name,$"{resident.role} · {resident.x}, {resident.z}");
                return true;
            }
            if(page=="Help")
            {
                Link("Starting guide · current objective and controls","Starting guide");
                Card("EXPLORE QUARADOR","Move with your configured walking keys or click clear ground. Click an NPC to approach and talk; right-click opens interaction choices. Your Journal names assignments and tracks confirmed objectives. The World Map shows explored places and local services.");
                Card("COMBAT & SUPPLIES","Select a living enemy, then use "+BindingLabel("attack")+" to toggle your weapon attack. "+BindingLabel("chase")+" switches Chase and Hold. Manual walking normally disables Chase. Assign spells, potions and runes from Spellbook or by right-clicking an action-bar slot. Hold the left mouse button on clear world ground for more than 3 seconds to steer continuously; release to stop.");
                Card("YOUR ADVENTURE",currentRegion?.id=="quarador-main-v1"?"This developer town uses The Missing Caravan and Warden Elara. Public adventures begin in Dunmere; use the starting guide for your current public assignments.":"Begin in Dunmere. Read Beyond the Lanterns with the road warden, discuss the assignment, then hunt the designated Northgate Commons wolves. Keep the requested hide scraps and return for delivery. Open the starting guide for your current next step.");
                Card("DEFEAT & RECOVERY","The recovery window names your saved sanctuary. Read its current recovery rules before returning. Reconnect before continuing if the connection is lost.");
                Card("PARTIES & PVP","Social opens parties, friends and chat. Online party members on the same floor appear on your maps. Player combat follows the server's PvP rules and town safe zones; check the PvP control before attacking. Offensive area attacks may affect eligible nearby players. Do not assume that joining a party provides protection from every attack.");
                Link("Settings & keyboard shortcuts","Settings");
                return true;
            }
            if(page=="Journal"){QuestCards();return true;}
            if(PopulateHotbar(page))return true;
            if(page=="Consumables")
            {
                Card("FIELD SUPPLIES","Mana potions restore 40 / 80 / 120 MP and share a 2-second recovery. Healing potions restore 50 HP with a separate 5-second recovery. Assign supplies to your action bar for quick use.");
                // Only carried items that IsPotion accepts get a use button, and each button
                // consumes the item by the ID captured at draw time.
                foreach(ArMmo.InventoryView.Item item in CarriedItems())if(IsPotion(item.item_code)){string id=item.id;Setting($"Use {item.name} · {item.quantity}",()=>AdventureAction("consume",item_id:id));}
                AdventureRetry();
                return true;
            }
            // The NPC ID is whatever follows the five-character prefix; for example "NPC: elara"
            // gives "elara". An ID not found in the current region shows an unavailable card.
            if(!page.StartsWith("NPC: "))return false;
            string npcId=page.Substring(5);
            TownNpc npc=Array.Find(currentRegion?.npcs??Array.Empty<TownNpc>(),n=>n.id==npcId);
            if(npc==null){Card("NPC UNAVAILABLE","Return to the town to speak with this character.");return true;}
            // Server-backed handlers take priority when their data is present: quest givers or
            // NPCs with assignments need a quest catalog, merchants need a shop list, and depots
            // need any snapshot. Every role other than quest, merchant and depot goes to the local
            // conversation.
            if((npc.role=="quest"||NpcHasAssignments(npc))&&AlphaSnapshot?.quest_catalog!=null){PopulateNpcConversation(npc);return true;}
            if(npc.role=="merchant"&&AlphaSnapshot?.shop!=null){Card(npc.name,"Supplies and equipment for the road.");PopulateAlphaMerchant(npcId);return true;}
            if(npc.role=="depot"&&AlphaSnapshot!=null){PopulateLocalDepot(npc);return true;}
            if(npc.role!="quest"&&npc.role!="merchant"&&npc.role!="depot"){PopulateLocalNpcConversation(npc);return true;}
            // Reaching this point means the role is quest, merchant or depot and the matching
            // server data was missing, so fixed local lists are drawn instead.
            if(npc.role=="quest")
            {
                Card(npc.name,"Our supply caravan never reached the southern gate. Goblins have taken the trail—and their chieftain hides in Emberfang Hollow. Clear the road and bring back word.");
                QuestCards();
                // A missing profile or quest record counts as "available" and offers Accept. The
                // turn-in branch only runs when the state came from a non-null quests object. Any
                // other state, such as completed, offers no button.
                if((townProfile?.quests?.state??"available")=="available")Setting("Accept · The Missing Caravan",()=>AdventureAction("accept",npc_id:npcId));
                else if(townProfile.quests.state=="accepted")Setting("Turn in quest",()=>AdventureAction("turn-in",npc_id:npcId));
            }
            else if(npc.role=="merchant")
            {
                Card(npc.name,$"Supplies for the road · {townProfile?.gold??0} gold\nSold equipment earns 8 gold; other items earn 2 each.");
                Setting("Buy Healing Potion · 10 gold",()=>AdventureAction("buy",npc_id:npcId,item_code:"healing_potion"));
                Setting("Buy Mana Potion · 15 gold",()=>AdventureAction("buy",npc_id:npcId,item_code:"mana_potion"));
                Setting("Buy Copper Band · 50 gold",()=>AdventureAction("buy",npc_id:npcId,item_code:"copper_band"));
                // Each tuple is item code, label and gold price; for example the Arrow entry makes
                // "Buy Arrow · 1 gold" and sends item code "arrow".
                foreach(var (code,name,cost) in new[]{("mending_rune","Mending Rune",5),("ember_rune","Ember Rune",4),("frostburst_rune","Frostburst Rune",6),("fireburst_rune","Fireburst Rune",6),("arrow","Arrow",1)})
                    Setting($"Buy {name} · {cost} gold",()=>AdventureAction("buy",npc_id:npcId,item_code:code));
                // Locked and favorited loadout items get no sell button. Each button sells one
                // unit by item ID.
                foreach(var item in townProfile?.loadout?.items??Array.Empty<ArMmo.InventoryView.Item>())if(!item.locked&&!item.favorite){string itemId=item.id;Setting("Sell one · "+item.name,()=>AdventureAction("sell",npc_id:npcId,item_id:itemId));}
            }
            else
            {
                Card(npc.name,"Your stored items remain here between adventures. Deposits move a whole stack; withdrawing requires a free backpack slot.");
                foreach(var item in townProfile?.loadout?.items??Array.Empty<ArMmo.InventoryView.Item>())if(!item.locked&&!item.favorite){string itemId=item.id;Setting("Store · "+item.name+" ×"+item.quantity,()=>AdventureAction("deposit",npc_id:npcId,item_id:itemId));}
                // Unlike deposits, every depot item is listed for withdrawal; there is no lock or
                // favorite filter.
                foreach(var item in townProfile?.loadout?.depot??Array.Empty<ArMmo.InventoryView.Item>()){string itemId=item.id;Setting("Withdraw · "+item.name+" ×"+item.quantity,()=>AdventureAction("withdraw",npc_id:npcId,item_id:itemId));}
            }
            AdventureRetry();
            return true;
        }
        /// <summary>
        /// Shown only while a previous adventure command is still stored; the button resends that
        /// same command object unchanged.
        /// </summary>
        private void AdventureRetry(){if(pendingAdventure!=null)Setting("Retry last action safely",()=>SendWorld(pendingAdventure));}
        /// <summary>
        /// A missing quest record shows as AVAILABLE with zero goblins and both objectives "Not
        /// yet". A completed quest replaces the progress lines with a single completion sentence.
        /// </summary>
        private void QuestCards()
        {TownQuest q=townProfile?.quests;string state=q?.state??"available";Card("THE MISSING CARAVAN",state=="completed"?"Completed. Lantern Town's supply route is open again.":$"{state.ToUpperInvariant()}\nDefeat and loot goblins: {q?.goblins??0} / 3\nDiscover Emberfang Hollow: {(q!=null&&q.visited?"Done":"Not yet")}\nDefeat and loot the chieftain: {(q!=null&&q.leader?"Done":"Not yet")}\nReturn to Warden Elara in Lantern Town.");Card("QUEST REWARDS","200 XP · 75 gold · Copper Band · 3 healing potions\n20 practice XP for your primary class ability.");}

        // ----- Alpha server-authoritative services ------------------------------

        private bool HasPendingAlphaChanges
        {
            // True when any pending entry is a real change. State refreshes and object looks are
            // ignored, so a pending read alone does not count.
            get
            {
                foreach(PendingAlpha pending in pendingAlpha.Values)
                    if(pending.operation!="state"&&pending.operation!="object_look")return true;
                return false;
            }
        }

        // Every service change uses its own strict envelope, so an independent bank
        // confirmation cannot replace a pending item, mail, trade or bulk action. The
        // action ID is preserved for an exact-payload retry.
        private string AlphaAction(string operation,string payload="{}",Action<bool,string> completed=null,string actionId=null)
        {
            // Refuses without a live socket and returns null without invoking completed, so
            // callers get no callback in that case.
            if(!networkReady||worldSocket==null||!worldSocket.Connected){ShowCastNotice("Reconnect before making this change.",true);return null;}
            string id=actionId??Guid.NewGuid().ToString();
            // A reused ID must carry the same operation and payload. On a match, the existing
            // entry is reused and keeps its original completed callback; a callback passed with
            // the retry is not stored.
            if(pendingAlpha.TryGetValue(id,out PendingAlpha previous))
            {
                if(previous.operation!=operation||previous.payload!=payload)
                {completed?.Invoke(false,"This action ID already belongs to another change.");return null;}
            }
            PendingAlpha pending=previous??new PendingAlpha{
                id=id,operation=operation,payload=payload,completed=completed};
            // Each send restamps the time, including retries of an existing entry.
            pending.sent=Time.realtimeSinceStartup;
            pendingAlpha[id]=pending;
            // Only real changes update lastAlphaId, so RetryAlpha never picks a state refresh or
            // an object look.
            if(operation!="state"&&operation!="object_look")lastAlphaId=id;
            // The sequence number grows on every send, retries included, so a resent action goes
            // out with a new seq but the same action_id.
            AlphaEnvelope envelope=new AlphaEnvelope{action_id=id,operation=operation,seq=++commandSequence};
            string json=JsonUtility.ToJson(envelope);
            if(operation!="state"&&operation!="object_look")routePlanningIntent.CancelAt(commandSequence);
            // The envelope JSON is cut before its final brace and the raw payload is spliced in as
            // a "payload" field. The payload must therefore be valid JSON text; the default "{}"
            // gives an empty object.
            worldSocket.Send(json.Substring(0,json.Length-1)+",\"payload\":"+payload+"}");
            if(operation!="state"&&operation!="object_look")ShowCastNotice("Saving…",false);
            return id;
        }

        private void ReceiveAlpha(string json)
        {
            // Unparseable messages are dropped silently, and no pending entry is resolved.
            AlphaResult result=null;try{result=JsonUtility.FromJson<AlphaResult>(json);}catch{}
            if(result==null)return;
            // Every parsed reply goes to the merchant handler first, whatever its operation.
            MerchantReply(result);
            if(result.type=="alpha_result"&&result.operation=="temple_bind"&&result.data?.respawn!=null&&townProfile!=null)
                townProfile.respawn=result.data.respawn;
            // A state reply replaces the snapshot and redraws the open service page right away.
            if(result.data!=null&&result.operation=="state"){ApplyAlphaProfile(result.data);RefreshOpenAlphaPage();}
            if(result.operation=="object_look"&&result.data!=null)ShowCastNotice(result.data.name+"\n"+result.data.description,false);
            bool success=result.type=="alpha_result";
            // A pending entry is resolved on success or on a final rejection. Replies with code
            // "busy" or "temporarily_unavailable" leave the entry in place, so it can be retried
            // under the same ID.
            if(!string.IsNullOrEmpty(result.action_id)&&pendingAlpha.TryGetValue(result.action_id,out PendingAlpha outcome)
                &&(success||(result.code!="busy"&&result.code!="temporarily_unavailable")))
            {
                pendingAlpha.Remove(result.action_id);
                outcome.completed?.Invoke(success,success?"Updated.":result.message??"Action rejected.");
            }
            // Any non-success reply shows an error notice, even one that left its entry pending.
            // Successful state and object-look replies show no notice.
            if(!success)ShowCastNotice(result.message??"Change could not complete. Retry the same action.",true);
            else if(result.operation!="state"&&result.operation!="object_look")
            ShowCastNotice(result.operation=="temple_bind"?"Respawn temple saved.":"Updated.",false);
        }

        private void RetryAlpha()
        {
            // The most recent real change is retried first. If it is no longer pending, the first
            // remaining real change found in the dictionary is resent instead.
            if(lastAlphaId!=null&&pendingAlpha.TryGetValue(lastAlphaId,out PendingAlpha pending))
            {
                AlphaAction(pending.operation,pending.payload,pending.completed,pending.id);return;
            }
            foreach(PendingAlpha candidate in pendingAlpha.Values)if(candidate.operation!="state"&&candidate.operation!="object_look"){AlphaAction(candidate.operation,candidate.payload,candidate.completed,candidate.id);return;}
        }
        private void AlphaRetryControl()
        {
            // Draws one confirm button per pending real change, with underscores spaced out in the
            // label; for example "bank_deposit" becomes "Confirm pending bank deposit".
            foreach(PendingAlpha pending in new List<PendingAlpha>(pendingAlpha.Values))
                if(pending.operation!="state"&&pending.operation!="object_look")Setting("Confirm pending "+pending.operation.Replace('_',' '),()=>AlphaAction(pending.operation,pending.payload,pending.completed,pending.id));
        }
        private void RefreshAlphaState(){AlphaAction("state");}

        /// <summary>
        /// Copies server field names into the alias fields the pages read. For example, a shop
        /// entry with buy 10 and sell 4 gets buy_price 10 and sell_price 4. Entries with buy 0 or
        /// less keep their existing prices.
        /// </summary>
        private void ApplyAlphaProfile(TownAlphaState state)
        {
            if(state==null)return;alphaState=state;
            foreach(TownShopEntry entry in state.shop??Array.Empty<TownShopEntry>())
            {
                if(entry.buy>0){entry.buy_price=entry.buy;entry.sell_price=entry.sell;}
            }
            foreach(TownLearningEntry spell in state.spell_catalog??Array.Empty<TownLearningEntry>())
            {
                if(spell.ability_code!=null){spell.code=spell.ability_code;spell.cost=spell.trainer_gold;}
                // Every spell, including those without an ability_code, gets the state's testing
                // override.
                spell.testing_override=state.testing_spell_override;
            }
            // Both quest arrays are normalized the same way: status overwrites state when present,
            // and reward fields are copied up when rewards exist.
            foreach(TownQuestEntry[] list in new[]{state.quest_catalog,state.quests})
            foreach(TownQuestEntry entry in list??Array.Empty<TownQuestEntry>())
            {
                if(entry.status!=null)entry.state=entry.status;
                if(entry.rewards!=null){entry.xp=entry.rewards.xp;entry.gold=entry.rewards.gold;entry.items=entry.rewards.items;}
            }
            foreach(TownTrade trade in state.trades??Array.Empty<TownTrade>())
            {
                // Only trades that include your offer are reshaped. Each one is marked open, its
                // acceptance flags are renamed, and both offers are tagged with their owner. Both
                // sides are then collected into offers, the array the trade page iterates.
                if(trade.your_offer==null)continue;
                trade.status="open";
                trade.accepted=trade.your_accepted;
                trade.partner_accepted=trade.their_accepted;
                trade.your_offer.character_id=worldSelf;
                trade.their_offer.character_id=trade.partner_id;
                trade.offers=new[]{trade.your_offer,trade.their_offer};
            }
        }

        /// <summary>
        /// Redraws only while the menu shows a service page and the player is not typing in the UI,
        /// so a half-written draft is not lost.
        /// </summary>
        private void RefreshOpenAlphaPage(){if(menuVisible&&IsAlphaServicePage(townPage)&&!AlphaWindowShouldPreserveDraft(townPage))OpenMmo(townPage);}
        /// <summary>
        /// Marks every pending entry as not in flight by setting sent to -1. The entries stay, so
        /// they can be retried after reconnecting.
        /// </summary>
        private void AlphaDisconnected(){foreach(PendingAlpha pending in pendingAlpha.Values)pending.sent=-1;}
        /// <summary>
        /// Prefers the last state received from the server and falls back to the alpha block of the
        /// town profile.
        /// </summary>
        private TownAlphaState AlphaSnapshot=>alphaState??townProfile?.alpha;
        public static bool IsAlphaServicePage(string page)=>page!=null&&AlphaServicePages.Contains(page);
        public bool AlphaWindowShouldPreserveDraft(string page)=>IsAlphaServicePage(page)&&TypingInUi;

        // Render a bank, inbox, trade session or training response only after the server
        // has published it. Reconnecting does not fall back to local inventory state.
private bool PopulateAlphaWindows(string page)
{
    // A non-service page or non-network mode returns false, so other page builders can draw it.
    // Without a live socket, a reconnect card is drawn instead of any locally held data.
    if (!IsAlphaServicePage(page)) return false;

    if (!networkMode) return false;

    if (!networkReady || worldSocket == null || !worldSocket.Connected)
    {
        Card("RECONNECT", "Alpha services need a live world connection. Retry when you are back online.");
        return true;
    }

    TownAlphaState state = AlphaSnapshot;
    // With no snapshot yet, the page offers a manual refresh plus confirm buttons for pending
    // changes.
    if (state == null)
    {
        Card("LOADING", "Waiting for town services from the server.");
        Setting("Refresh alpha state", RefreshAlphaState);
        AlphaRetryControl();
        return true;
    }

    // Keeps the snapshot that was read, so later AlphaSnapshot reads during this draw use the same
    // object even when it came from the profile fallback.
    alphaState = state;

    switch (page)
    {
        case "Equipment guide":
            PopulateEquipmentGuide();
            break;
        case "Bank":
            PopulateAlphaBank();
            break;
        case "Mail":
        case "Mailbox":
            PopulateAlphaMail();
            break;
        case "Trade":
            PopulateAlphaTrade();
            break;
        case "Quests":
            PopulateAlphaQuests();
            break;
        case "Journal":
            // The journal builder may decline, and then this page is left for other builders and
            // its confirm buttons are not drawn.
            if (!PopulateAlphaJournal()) return false;
            break;
        case "Trainer":
        case "Training":
            PopulateAlphaTraining();
            break;
        case "Shop":
        case "Economy":
        case "Market":
            PopulateAlphaEconomy();
            break;
        case "Safety":
            PopulateAlphaSafety();
            break;
        case "Depot":
            PopulateAlphaDepot();
            break;
        default:
            return false;
    }

    AlphaRetryControl();
    return true;
}
        private void PopulateEquipmentGuide()
        {
            Card("YOUR EQUIPMENT PATH","Starter equipment, town upgrades, and hunting rewards for your class.");
            foreach(TownEquipmentPath path in AlphaSnapshot.equipment_paths??Array.Empty<TownEquipmentPath>())
            {
                var lines=new System.Text.StringBuilder();
                // Loot sources show the creature code with underscores as spaces, for example
                // "forest_wolf" becomes "Hunt forest wolf". Shop sources show the armory, and any
                // other source counts as starter equipment.
                foreach(TownEquipmentSource item in path.items??Array.Empty<TownEquipmentSource>())
                    lines.Append(item.name).Append(" · ").Append(item.source=="loot"?("Hunt "+item.creature.Replace('_',' ')):item.source=="shop"?"Village armory":"Starter equipment").Append('\n');
                Card(path.label,lines.ToString().Trim());
            }
            Link("Visit provisioner","Economy");
        }

        private void PopulateAlphaBank()
        {
            int bank=AlphaSnapshot.bank?.gold??0;
            int loose=townProfile?.gold??0;
            Card("TOWN VAULT",$"Bank balance: {bank} gold\nGold on hand: {loose} gold\nDeposits and withdrawals require a banker or depot clerk nearby.");
            AlphaAmountRow("Amount",alphaBankAmountDraft,out _,value=>alphaBankAmountDraft=value);
            // Both buttons parse the shared amount draft when clicked, not when drawn. Anything
            // other than a positive integer shows the parse error and sends nothing.
            Setting("Deposit gold",()=>{
                if(!TryParsePositiveInt(alphaBankAmountDraft,out int amount,out string error)){ShowCastNotice(error,true);return;}
                AlphaAction("bank_deposit",JsonUtility.ToJson(new AlphaAmount{amount=amount}));});
            Setting("Withdraw gold",()=>{
                if(!TryParsePositiveInt(alphaBankAmountDraft,out int amount,out string error)){ShowCastNotice(error,true);return;}
                AlphaAction("bank_withdraw",JsonUtility.ToJson(new AlphaAmount{amount=amount}));});
        }

        private void PopulateAlphaMail()
        {
            Card("MAIL","Send and claim mail only near a depot clerk. Attachments use items you actually own.");
            AlphaPlayerPicker("Recipient",alphaMailTargetId,value=>alphaMailTargetId=value,false);
            AlphaTextRow("Subject",alphaMailSubjectDraft,80,out _,value=>alphaMailSubjectDraft=value,false);
            AlphaTextRow("Message",alphaMailBodyDraft,480,out _,value=>alphaMailBodyDraft=value,true);
            AlphaAmountRow("Gold attachment",alphaMailGoldDraft,out _,value=>alphaMailGoldDraft=value);
            Card("OWNED ATTACHMENTS","Choose quantities from your backpack. Locked or favorited items are omitted.");
            foreach(ArMmo.InventoryView.Item owned in OwnedBackpackItems())
            {
                if(owned.locked||owned.favorite)continue;
                string itemId=owned.id;
                if(!alphaMailAttachQty.TryGetValue(itemId,out string quantity))quantity="";
                AlphaAmountRow($"{owned.name} · max {owned.quantity}",quantity,out _,value=>alphaMailAttachQty[itemId]=value);
            }
            Setting("Send mail",()=>{
                // Checks run in order: recipient, gold (zero allowed), each attachment, then
                // subject. The first failure shows a notice and sends nothing.
                if(string.IsNullOrWhiteSpace(alphaMailTargetId)){ShowCastNotice("Choose a real recipient.",true);return;}
                if(!TryParseNonNegativeInt(alphaMailGoldDraft,out int mailGold,out string error)){ShowCastNotice(error,true);return;}
                var attachments=new List<AlphaAttachment>();
                // Attachments are rebuilt from the current backpack, so a quantity draft for an
                // item no longer owned is ignored. Blank drafts are skipped, and a count above the
                // held quantity blocks the send.
                foreach(ArMmo.InventoryView.Item carried in OwnedBackpackItems())
                {
                    if(!alphaMailAttachQty.TryGetValue(carried.id,out string text)||string.IsNullOrWhiteSpace(text))continue;
                    if(!TryParsePositiveInt(text,out int count,out string countError)){ShowCastNotice(carried.name+": "+countError,true);return;}
                    if(count>carried.quantity){ShowCastNotice("Not enough "+carried.name+" to attach.",true);return;}
                    attachments.Add(new AlphaAttachment{item_id=carried.id,quantity=count});
                }
                var message=new AlphaMailSend{target_id=alphaMailTargetId,subject=alphaMailSubjectDraft?.Trim()??"",body=alphaMailBodyDraft?.Trim()??"",gold=mailGold,
                    items=attachments.Count==0?Array.Empty<AlphaAttachment>():attachments.ToArray()};
                // The subject is checked after trimming, so a whitespace-only subject is rejected.
                if(string.IsNullOrEmpty(message.subject)){ShowCastNotice("Subject is required.",true);return;}
                AlphaAction("mail_send",JsonUtility.ToJson(message));});
            Card("INBOX","Messages appear when the server delivers them. Claiming moves attachments into your loadout.");
            foreach(TownMail mail in AlphaSnapshot.mail??Array.Empty<TownMail>())
            {
                // A missing status counts as unclaimed. Unclaimed mail can only be claimed while
                // expires_at_ms is later than worldServerTime; delivered, unread and read mail can
                // always be claimed.
                string status=mail.status??"unclaimed";
                string text=(mail.sender_name??mail.sender_id)+"\n"+mail.subject+"\n"+mail.body+"\nStatus: "+status;
                if(mail.gold>0)text+=$"\nGold: {mail.gold}";
                if(mail.items!=null&&mail.items.Length!=0)
                {
                    var items=new System.Text.StringBuilder();
                    foreach(TownLootItem item in mail.items)items.Append(item.name).Append(" ×").Append(item.quantity).Append("  ");
                    text+="\nItems: "+items.ToString().TrimEnd();
                }
                Card(mail.subject??"Message",text);
                if(status=="delivered"||status=="unread"||status=="read"||(status=="unclaimed"&&mail.expires_at_ms>worldServerTime))
                {
                    string mailId=mail.id;
                    Setting("Claim · "+(mail.subject??mailId),()=>AlphaAction("mail_claim",JsonUtility.ToJson(new AlphaMailRef{mail_id=mailId})));
                }
            }
        }

        private void PopulateAlphaTrade()
        {
            Card("PLAYER TRADE","Invite a nearby adventurer, edit your offer, then accept the revision shown by the server. Edits clear both acceptances.");
            AlphaPlayerPicker("Invite nearby",alphaTradeInviteTargetId,value=>alphaTradeInviteTargetId=value,true);
            Setting("Send trade invitation",()=>{
                if(string.IsNullOrWhiteSpace(alphaTradeInviteTargetId)){ShowCastNotice("Choose a nearby player to trade with.",true);return;}
                AlphaAction("trade_invite",JsonUtility.ToJson(new AlphaId{target_id=alphaTradeInviteTargetId}));});
            foreach(TownTrade trade in AlphaSnapshot.trades??Array.Empty<TownTrade>())
            {
                string tradeId=trade.id;bool active=alphaActiveTradeId==tradeId;
                string status=$"You {(trade.accepted?"accepted":"pending")} · {trade.partner_name} {(trade.partner_accepted?"accepted":"pending")} · revision {trade.revision}";
                // Each trade gets a selector button that marks it active and redraws the Trade
                // page. Only the active trade shows its offers and actions.
                Setting((active?"▸ ":"")+(trade.partner_name??trade.partner_id)+" · "+trade.status,()=>{
                    alphaActiveTradeId=tradeId;OpenMmo("Trade");
                });
                if(!active)continue;
                Card("SESSION · "+trade.partner_name,status);
                foreach(TownTradeOffer side in trade.offers??Array.Empty<TownTradeOffer>())
                {
                    // A side counts as yours if its character ID matches either the world identity
                    // or the profile character ID.
                    bool mine=side.character_id==worldSelf||side.character_id==townProfile?.character_id;
                    var text=new System.Text.StringBuilder();
                    text.Append(mine?"Your offer":"Partner offer").Append(" · ").Append(side.gold).Append(" gold");
                    // The item label prefers your own inventory name, then the name sent with the
                    // trade, then the raw item ID.
                    if(side.items!=null)foreach(TownTradeItem item in side.items){ArMmo.InventoryView.Item owned=FindOwnedItem(item.item_id);text.Append("\n").Append(owned?.name??item.name??item.item_id).Append(" ×").Append(item.quantity);}
                    Card(mine?"YOUR OFFER":"PARTNER OFFER",text.ToString());
                }
                if(mineOfferEditable(trade))
                {
                    AlphaAmountRow("Your gold",alphaTradeGoldDraft,out _,value=>alphaTradeGoldDraft=value);
                    Card("ADD ITEMS","Quantities come from your backpack.");
                    foreach(ArMmo.InventoryView.Item owned in OwnedBackpackItems())
                    {
                        if(owned.locked||owned.favorite)continue;
                        string itemId=owned.id;
                        if(!alphaTradeItemQty.TryGetValue(itemId,out string value))value="";
                        AlphaAmountRow(owned.name+" · max "+owned.quantity,value,out _,value2=>alphaTradeItemQty[itemId]=value2);
                    }
                    Setting("Update offer",()=>SubmitTradeOffer(trade));
                }
                // The request carries the revision of the trade object drawn here; the partner's
                // edits clear acceptances, so the server can match the revision the player saw. A
                // failed acceptance reports the server message.
                Setting("Accept revision "+trade.revision,()=>{
                    AlphaAction("trade_accept",JsonUtility.ToJson(new AlphaTradeRef{trade_id=tradeId,revision=trade.revision}),(ok,msg)=>{if(!ok)ShowCastNotice(msg,true);});});
                Setting("Cancel trade",()=>AlphaAction("trade_cancel",JsonUtility.ToJson(new AlphaTradeRef{trade_id=tradeId,revision=trade.revision})));
            }
        }
        /// <summary>
        /// Any status other than completed or cancelled, including a missing one, leaves your offer
        /// editable.
        /// </summary>
        private bool mineOfferEditable(TownTrade trade)=>trade.status!="completed"&&trade.status!="cancelled";
    }
}
