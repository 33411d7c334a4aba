/*
 * Builds the alpha service pages of the town menu (merchant buy and sell, quest offers, journal,
 * class training, market, player safety, depot and party actions) from AlphaSnapshot, the town
 * profile and the party, plus the form rows and trade-offer submission they share. Each Populate
 * method appends cards, settings and links in order. Selection buttons store an id or code in a
 * field and reopen the current page, so the ◆ marker moves to the new choice. Input fields write
 * every edit back to a draft field, so typed values survive that redraw. Action buttons read the
 * drafts and the latest snapshot only when pressed, check them, and send a JSON payload through
 * AlphaAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArMmo;
using UnityEngine;
using UnityEngine.UI;
using static Quarador.Town.TownPrototype.TownAlphaFormValidation;

namespace Quarador.Town
{
    public sealed partial class TownPrototype : MonoBehaviour
    {
        // ----- Alpha service pages ------------------------------------------------

        /// <summary>Text shop of a merchant: pick a listing or a carried stack, type the quantity, then buy or sell.</summary>
        void PopulateAlphaMerchant(string npcId)
        {
            // npcId is null when PopulateAlphaEconomy finds no merchant; then npc is null and no
            // trade-window row is added, but the rest of the page is still drawn.
            TownNpc npc = Array.Find(currentRegion?.npcs ?? Array.Empty<TownNpc>(), n => n.id == npcId);
            if (npc != null) Setting("Open trade window · " + npc.name, () => OpenMerchantWindow("NPC: " + npc.id, true));
            // The stock comes from the snapshot's shop list and not from the npc, so the same
            // listings appear whichever merchant is passed.
            TownShopEntry[] stock = AlphaSnapshot?.shop ?? Array.Empty<TownShopEntry>();
            InterfaceSection("BUY");
            if (!Array.Exists(stock, l => l.buy_price > 0)) Card("", "No stock available.");
            foreach (TownShopEntry listing in stock)
            {
                // Listings with no positive buy price are left out of BUY; they can still appear
                // under SELL through their sell price.
                if (listing.buy_price <= 0) continue;
                string code = listing.item_code;
                // code is copied into a local so each button's closure keeps its own listing;
                // pressing stores it and reopens the page to move the marker.
                Setting((code == alphaShopBuyCode ? "◆ " : "") + listing.name + " · " + listing.buy_price + " gold", () => { alphaShopBuyCode = code; OpenMmo(townPage); });
            }
            // The field starts from the draft and writes every edit back to it, so the quantity
            // stays typed when the page is rebuilt.
            AlphaAmountRow("Quantity to buy", alphaShopBuyQtyDraft, out _, value => alphaShopBuyQtyDraft = value);
            Setting("Buy selected", () =>
            {
                // The listing and the limit are read again at press time, from the latest snapshot.
                TownShopEntry listing = Array.Find(AlphaSnapshot?.shop ?? Array.Empty<TownShopEntry>(), l => l.item_code == alphaShopBuyCode && l.buy_price > 0);
                if (listing == null) { ShowCastNotice("Choose an item to buy.", true); return; }
                if (!TryParsePositiveInt(alphaShopBuyQtyDraft, out int quantity, out string error)) { ShowCastNotice(error, true); return; }
                // The server's shop_quantity_max applies when it is positive, otherwise 20; for
                // example, 25 with no server maximum is refused with "Choose up to 20 per
                // purchase."
                int limit = AlphaSnapshot?.shop_quantity_max > 0 ? AlphaSnapshot.shop_quantity_max : 20;
                if (quantity > limit) { ShowCastNotice("Choose up to " + limit + " per purchase.", true); return; }
                AlphaAction("shop_buy", JsonUtility.ToJson(new AlphaBuy { item_code = listing.item_code, quantity = quantity }));
            });
            InterfaceSection("SELL");
            // any records whether at least one sellable row was drawn, so the empty-state card
            // shows only when none was.
            bool any = false;
            foreach (InventoryView.Item item in OwnedBackpackItems())
            {
                TownShopEntry listing = Array.Find(stock, l => l.item_code == item.item_code);
                // A stack is offered for sale only if the stock lists it with a positive sell
                // price and it is neither locked nor favourite.
                if (listing == null || listing.sell_price <= 0 || item.locked || item.favorite) continue;
                string id = item.id; any = true;
                Setting((id == alphaShopSellItemId ? "◆ " : "") + item.name + " ×" + item.quantity + " · " + listing.sell_price + " gold each", () => { alphaShopSellItemId = id; OpenMmo(townPage); });
            }
            if (!any) Card("", "No items to sell. Equipped, locked and favourite items are kept safe.");
            AlphaAmountRow("Quantity to sell", alphaShopSellQtyDraft, out _, value => alphaShopSellQtyDraft = value);
            Setting("Sell selected", () =>
            {
                // The stack is looked up again when pressed, so one that was sold or locked after
                // it was chosen is refused.
                InventoryView.Item item = FindOwnedItem(alphaShopSellItemId);
                if (item == null || item.locked || item.favorite) { ShowCastNotice("Choose a carried item to sell.", true); return; }
                if (!TryParsePositiveInt(alphaShopSellQtyDraft, out int quantity, out string error)) { ShowCastNotice(error, true); return; }
                // The quantity may not exceed the stack; with 5 carried, typing 6 is refused.
                if (quantity > item.quantity) { ShowCastNotice("You do not have that many in this stack.", true); return; }
                AlphaAction("shop_sell", JsonUtility.ToJson(new AlphaQuantity { item_id = item.id, quantity = quantity }));
            });
        }

        /// <summary>The offers of the quest catalogue, each with its giver, first objective, rewards and accept action.</summary>
        void PopulateAlphaQuests()
        {
            // A catalogue entry with no state counts as an available offer; offers are ordered by
            // GuideBand.
            var offers = (AlphaSnapshot.quest_catalog ?? Array.Empty<TownQuestEntry>())
                .Where(q => q != null && (q.state == "available" || string.IsNullOrEmpty(q.state))).OrderBy(GuideBand).ToList();
            if (offers.Count == 0) Card("NO NEW ASSIGNMENTS", "Your available work will appear here as you advance.");
            foreach (TownQuestEntry quest in offers) RenderReadableQuestCard(quest, true);
            Link("Journal · active assignments", "Journal");
        }

        /// <summary>Server quests under the Active / Available / Completed tabs; false when the server has sent no quest lists.</summary>
        bool PopulateAlphaJournal()
        {
            TownAlphaState state = AlphaSnapshot;
            // Returning false tells the caller that no server journal was drawn when neither list
            // has arrived.
            if (state.quests == null && state.quest_catalog == null) return false;
            JournalTabs();
            // The flag is true only for catalogue entries that are offers, and it becomes
            // RenderReadableQuestCard's isAvailable argument.
            var shown = new List<(TownQuestEntry quest, bool catalog)>();
            // HashSet.Add returns false for a code already seen, which drops later duplicates.
            var codes = new HashSet<string>();
            // The player's own quest entry wins over the catalogue entry with the same code.
            foreach (TownQuestEntry quest in state.quests ?? Array.Empty<TownQuestEntry>())
                if (quest != null && JournalShows(quest.state) && codes.Add(quest.code)) shown.Add((quest, false));
            foreach (TownQuestEntry quest in state.quest_catalog ?? Array.Empty<TownQuestEntry>())
            {
                if (quest == null) continue;
                bool offer = quest.state == "available" || string.IsNullOrEmpty(quest.state);
                // The tab filter runs before the code is recorded, so an own entry hidden by the
                // current tab does not keep a catalogue entry with the same code off its own tab.
                if (JournalShows(offer ? "available" : quest.state) && codes.Add(quest.code)) shown.Add((quest, offer));
            }
            // journalFilter 0 is the active tab, 1 the available tab, and any other value the
            // completed tab, judging by these empty-state titles.
            if (shown.Count == 0)
                Card(journalFilter == 0 ? "NO ACTIVE ASSIGNMENTS" : journalFilter == 1 ? "NO NEW ASSIGNMENTS" : "NOTHING COMPLETED YET",
                    journalFilter == 1 ? "Your available work will appear here as you advance." : "Accept assignments from the people of Quarador to track them here.");
            // Entries are sorted by presentation priority and then by guide band; OrderBy is
            // stable, so entries with equal keys keep their collection order.
            foreach (var entry in shown.OrderBy(e => QuestPresentationPriority(e.quest)).ThenBy(e => GuideBand(e.quest))) RenderReadableQuestCard(entry.quest, entry.catalog);
            return true;
        }

        /// <summary>The spell catalogue for the player's class: learned lessons as cards, the others with a learn action.</summary>
        void PopulateAlphaTraining()
        {
            TownAlphaState state = AlphaSnapshot;
            // Without a spell catalogue, the page shows a placeholder and a refresh button instead
            // of lessons.
            if (state?.spell_catalog == null) { Card("TRAINING", "Lessons appear once the town services have loaded."); Setting("Refresh alpha state", RefreshAlphaState); return; }
            string playerClass = OnlineSession.Character?.@class;
            Card("CLASS TRAINING", "Learn the abilities of your class. Gold on hand: " + (townProfile?.gold ?? 0) + (state.testing_spell_override ? "\nTesting: lessons are free." : ""));
            foreach (TownLearningEntry spell in state.spell_catalog)
            {
                // A spell is hidden only when it names classes, the player's class is known and is
                // not among them; spells without a class list, or a player without a known class,
                // show every lesson.
                if (spell.classes != null && spell.classes.Length > 0 && playerClass != null && Array.IndexOf(spell.classes, playerClass) < 0) continue;
                // "0.#" prints 1.5 as "1.5" and 2.0 as "2".
                string detail = spell.mana_cost + " mana · " + spell.cooldown_seconds.ToString("0.#") + "s cooldown" + (string.IsNullOrEmpty(spell.description) ? "" : "\n" + spell.description);
                if (spell.learned) { Card((spell.name ?? spell.code) + " · Learned", detail); continue; }
                Card(spell.name ?? spell.code, detail);
                // The code is copied so each Learn button sends its own spell.
                string code = spell.code;
                // The button names "free" for a lesson under testing_override, otherwise its gold
                // cost.
                Setting("Learn " + (spell.name ?? code) + " · " + (spell.testing_override ? "free" : spell.cost + " gold"),
                    () => AlphaAction("spell_learn", JsonUtility.ToJson(new AlphaSpell { ability_code = code })));
            }
        }

        /// <summary>Gold on hand and in the bank, then the shop of the closest merchant of the area.</summary>
        void PopulateAlphaEconomy()
        {
            TownNpc merchant = FindLocalService("merchant");
            Card("MARKET", "Gold on hand: " + (townProfile?.gold ?? 0) + "\nBank balance: " + (AlphaSnapshot.bank?.gold ?? 0) + " gold" +
                (merchant == null ? "\nNo merchant in this area. Purchases and sales need a merchant nearby." : "\nPurchases and sales need " + merchant.name + " nearby."));
            // The merchant's id may be null here; PopulateAlphaMerchant then draws the shop
            // without the trade-window row.
            PopulateAlphaMerchant(merchant?.id);
        }

        /// <summary>Block, unblock and report players.</summary>
        void PopulateAlphaSafety()
        {
            Card("PLAYER SAFETY", "Blocked players cannot whisper, invite or trade with you. Reports reach the moderators with your reason.");
            // The picker is not nearby-only, so friends and party members can be blocked or
            // reported while away.
            AlphaPlayerPicker("Player", alphaReportTargetId, value => alphaReportTargetId = value, false);
            Setting("Block player", () =>
            {
                if (string.IsNullOrWhiteSpace(alphaReportTargetId)) { ShowCastNotice("Choose a player to block.", true); return; }
                AlphaAction("player_block", JsonUtility.ToJson(new AlphaId { target_id = alphaReportTargetId }));
            });
            // The reason field is multiline and holds up to 240 characters.
            AlphaTextRow("Report reason", alphaReportReasonDraft, 240, out _, value => alphaReportReasonDraft = value, true);
            Setting("Report player", () =>
            {
                if (string.IsNullOrWhiteSpace(alphaReportTargetId)) { ShowCastNotice("Choose a player to report.", true); return; }
                // A reason made only of whitespace trims to empty and is refused.
                string reason = alphaReportReasonDraft?.Trim() ?? "";
                if (reason.Length == 0) { ShowCastNotice("Describe what happened.", true); return; }
                AlphaAction("player_report", JsonUtility.ToJson(new AlphaReport { target_id = alphaReportTargetId, reason = reason }));
            });
            InterfaceSection("BLOCKED PLAYERS");
            // Older states list only ids; those rows show the id as the name.
            TownBlocked[] blocked = AlphaSnapshot.blocked_players ?? (AlphaSnapshot.blocked ?? Array.Empty<string>()).Select(id => new TownBlocked { id = id, name = id }).ToArray();
            if (blocked.Length == 0) Card("", "You have not blocked anyone.");
            foreach (TownBlocked player in blocked)
            {
                // The id is copied so each Unblock button targets its own player.
                string id = player.id;
                Setting("Unblock · " + (player.name ?? id), () => AlphaAction("player_unblock", JsonUtility.ToJson(new AlphaId { target_id = id })));
            }
        }

        /// <summary>The depot overview: stored stacks, bank balance, and the way to the storage window, bank and mail.</summary>
        void PopulateAlphaDepot()
        {
            InventoryView.Item[] stored = townProfile?.loadout?.depot ?? Array.Empty<InventoryView.Item>();
            Card(LocalDepotCaption().ToUpperInvariant(), "Stored stacks: " + stored.Length + "\nBank balance: " + (AlphaSnapshot.bank?.gold ?? 0) + " gold\nStorage, banking and mail need a depot clerk nearby.");
            if (stored.Length > 0) Card("STORED ITEMS", string.Join("\n", stored.Select(item => item.name + " ×" + item.quantity)));
            // A depot clerk found by NearbyService takes precedence; otherwise the area's depot
            // from FindLocalService is used.
            TownNpc depot = NearbyService("depot") ?? FindLocalService("depot");
            if (depot == null) Card("NO DEPOT HERE", "Find a settlement with a depot. Check the world map for places you have explored.");
            else Setting("Open depot storage · " + depot.name, () => { CloseMmo(); OpenDepotService(depot); });
            Link("Bank · deposit and withdraw gold", "Bank");
            Link("Mail · send and claim", "Mail");
        }

        /// <summary>
        /// The "Party actions" page: what the player can do for the party member selected in the
        /// party HUD; without a selection it lists the members to choose from.
        /// </summary>
        bool PopulatePartyActionPage(string page)
        {
            // For any other page nothing is drawn and false is returned.
            if (page != "Party actions") return false;
            TownPartyMember[] members = townParty?.members ?? Array.Empty<TownPartyMember>();
            // With no members the page shows only the solo card and a link, and counts as handled.
            if (members.Length == 0) { Card("EXPLORING SOLO", "Invite a nearby adventurer to form a party of up to four."); Link("Party & invitations", "Party"); return true; }
            // member stays null when nothing is selected or the selected id is no longer in the
            // party.
            TownPartyMember member = Array.Find(members, m => m.id == partyHudSelectedId);
            foreach (TownPartyMember other in members)
            {
                string otherId = other.id;
                // Each member row selects that member and reopens this page; your own row is
                // tagged "· You".
                Setting((other == member ? "◆ " : "") + other.name + (other.id == worldSelf ? " · You" : ""), () => { partyHudSelectedId = otherId; OpenMmo("Party actions"); });
            }
            if (member == null) return true;
            string id = member.id;
            // townParty is not null here because members came from it and is not empty.
            Card(member.name + (id == townParty.leader ? " · Leader" : ""), !member.online ? "Offline"
                : member.hp + " / " + member.max_hp + " health · " + member.mana + " / " + member.max_mana + " mana" + (member.dead ? "\nDefeated" : "") + (member.out_of_floor ? "\nOn another floor" : ""));
            // AllyHealAbilities yields nothing for a member who is offline, defeated or on another
            // floor, so no cast rows appear then.
            foreach (TownAbility ability in AllyHealAbilities(member)) { TownAbility selected = ability; Setting(selected.name + " · " + member.name, () => CastOnPartyMember(selected, id)); }
            // Your own entry ends with Leave party, which returns before the whisper and inspect
            // rows.
            if (id == worldSelf) { Setting("Leave party", () => { SendWorld(new TownCommand { type = "social", operation = "leave" }); CloseMmo(); }); return true; }
            Setting("Whisper", () => { chatChannel = "private"; whisperTarget = id; OpenMmo("Chat"); });
            // Inspect is offered only while that player is among the nearby visitors.
            if (visitors.ContainsKey(id)) Setting("Inspect", () => { CloseMmo(); InspectPlayer(id); });
            return true;
        }

        void RenderQuestCard(TownQuestEntry quest, bool isAvailable) => RenderReadableQuestCard(quest, isAvailable);

        // ----- Form rows ----------------------------------------------------------

        /// <summary>A labelled whole-number field; every edit is handed to changed, which keeps the draft.</summary>
        void AlphaAmountRow(string label, string value, out InputField field, Action<string> changed)
        {
            RectTransform row = SpellRow(label, 52);
            MerchantText(row, "Label", label, 13, Vector2.zero, new Vector2(.6f, 1), new Vector2(14, 0), new Vector2(-6, 0));
            // The label fills the left 60% of the row and the input the right 40%.
            field = MerchantInput(row, "Amount", "0", new Vector2(.6f, 0), Vector2.one, new Vector2(0, 10), new Vector2(-12, -10));
            // Nine characters keep the largest entry, 999,999,999, within int range.
            field.contentType = InputField.ContentType.IntegerNumber; field.characterLimit = 9;
            // Setting the text without notification keeps a redraw from calling changed.
            field.SetTextWithoutNotify(value ?? "");
            field.onValueChanged.AddListener(text => changed(text));
        }

        /// <summary>A labelled text field limited to maxLength characters; multiline fields keep new lines.</summary>
        void AlphaTextRow(string label, string value, int maxLength, out InputField field, Action<string> changed, bool multiline)
        {
            // Multiline rows are 150 high and single-line rows 80.
            RectTransform row = SpellRow(label, multiline ? 150 : 80);
            MerchantText(row, "Label", label, 13, Vector2.up, Vector2.one, new Vector2(14, -28), new Vector2(-14, -4));
            field = MerchantInput(row, "Text", label, Vector2.zero, Vector2.one, new Vector2(12, 10), new Vector2(-12, -30));
            field.characterLimit = maxLength;
            if (multiline) { field.lineType = InputField.LineType.MultiLineNewline; field.textComponent.alignment = TextAnchor.UpperLeft; }
            field.SetTextWithoutNotify(value ?? "");
            field.onValueChanged.AddListener(text => changed(text));
        }

        /// <summary>
        /// Choice of a real player: nearby adventurers, plus friends and party members unless
        /// nearbyOnly. Choosing one hands its id to changed and redraws the page.
        /// </summary>
        void AlphaPlayerPicker(string label, string selectedId, Action<string> changed, bool nearbyOnly)
        {
            var choices = new List<(string id, string name)>();
            // Nearby visitors are listed first, so their names win when the same id is also a
            // friend or party member.
            foreach (KeyValuePair<string, RemoteAvatar> visitor in visitors) choices.Add((visitor.Key, visitor.Value.name ?? visitor.Key));
            if (!nearbyOnly)
            {
                foreach (TownFriend friend in townProfile?.friends ?? Array.Empty<TownFriend>())
                    if (friend.status == "accepted" && !choices.Exists(c => c.id == friend.id)) choices.Add((friend.id, friend.name));
                foreach (TownPartyMember member in townParty?.members ?? Array.Empty<TownPartyMember>())
                    if (member.id != worldSelf && !choices.Exists(c => c.id == member.id)) choices.Add((member.id, member.name));
            }
            // A nearby-only choice is dropped once that player has left.
            if (nearbyOnly && selectedId != null && !choices.Exists(c => c.id == selectedId)) { selectedId = null; changed(null); }
            // List.Find returns a default tuple with a null name when nothing matches, so the card
            // falls back to showing the id.
            string chosen = choices.Find(c => c.id == selectedId).name;
            Card(label.ToUpperInvariant(), selectedId == null ? "No player chosen." : "Chosen: " + (chosen ?? selectedId));
            if (choices.Count == 0) Card("", nearbyOnly ? "No adventurers nearby." : "No known players. Friends, party members and nearby adventurers appear here.");
            foreach (var choice in choices)
            {
                string id = choice.id;
                Setting((id == selectedId ? "◆ " : "") + choice.name, () => { changed(id); OpenMmo(townPage); });
            }
        }

        /// <summary>Carried items that may be offered, mailed or sold; a bag that currently holds a container is left out.</summary>
        IEnumerable<InventoryView.Item> OwnedBackpackItems()
        {
            InventoryView.Container[] containers = townProfile?.loadout?.containers ?? Array.Empty<InventoryView.Container>();
            foreach (InventoryView.Item item in CarriedItems())
                if (!(item.is_container && Array.Exists(containers, c => c.supplied_by_item_id == item.id))) yield return item;
        }

        InventoryView.Item FindOwnedItem(string itemId) => Array.Find(CarriedItems(), item => item.id == itemId);

        /// <summary>Sends the drafted gold and item quantities as the player's whole offer; any invalid row cancels the update.</summary>
        void SubmitTradeOffer(TownTrade trade)
        {
            // Gold may be zero, so an offer of items alone is allowed.
            if (!TryParseNonNegativeInt(alphaTradeGoldDraft, out int gold, out string error)) { ShowCastNotice(error, true); return; }
            var items = new List<AlphaAttachment>();
            foreach (InventoryView.Item owned in OwnedBackpackItems())
            {
                // Locked and favourite stacks are skipped without a notice, even if a quantity was
                // typed for them.
                if (owned.locked || owned.favorite) continue;
                // Stacks with no draft or a blank draft are not included in the offer.
                if (!alphaTradeItemQty.TryGetValue(owned.id, out string text) || string.IsNullOrWhiteSpace(text)) continue;
                if (!TryParsePositiveInt(text, out int count, out string countError)) { ShowCastNotice(owned.name + ": " + countError, true); return; }
                if (count > owned.quantity) { ShowCastNotice("Not enough " + owned.name + " to offer.", true); return; }
                items.Add(new AlphaAttachment { item_id = owned.id, quantity = count });
            }
            // The whole offer replaces the previous one; gold 10 with 3 of one stack sends gold 10
            // and a single attachment of quantity 3.
            AlphaAction("trade_offer", JsonUtility.ToJson(new AlphaOffer { trade_id = trade.id, gold = gold, items = items.ToArray() }));
        }
    }
}
