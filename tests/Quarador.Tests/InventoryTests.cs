/*
 * Drives the inventory screens end to end against a local service. Start brings the service up,
 * launches the program pointed at it, and runs EnterTown, which signs up a fresh account and Mage
 * and waits for the town's online status. Each test then sends clicks, drags, scrolls and frame
 * counts through the session and asserts on the printed screen. Changes are read against the
 * starting backpack of 9 of 12 cells and 2 armor. Tests that stop the service use ClickWhenFree to
 * repeat clicks until the reconnect view lets them through.
 */
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// Typed into both password fields at sign-up, so the confirmation always matches.
        /// </summary>
        const string Secret = "riverstone2024";
        // Screen points (pixels from the lower left) of cells in the inventory window the menu opens, at the default 1280x720.
        // A drag near the list's edge scrolls it, so each drag starts from the top of the list.
        // The Leather Pouch's cell in the town's compact backpack window.
        const string PouchCell = "1104 363";
        /// <summary>
        /// Top is a whole scroll command, not a point; tests send it as its own Do argument just
        /// before a drag or click, so that the cell points line up with the list.
        /// </summary>
        const string BagCell2 = "1000 232", HeadSlot = "1036 450", LastBagCell = "1220 232", MainHandSlot = "968 400", Top = "scroll 1000 300 -50";

        /// <summary>Signs up, makes a Mage and walks into the online town.</summary>
        static Game.Session EnterTown(Game game)
        {
            // Goes through the same title, account and character screens as Session.EnterWorld,
            // but uses its own unique names and waits on the online status instead of a ping line.
            var s = game.Start();
            s.WaitFor("button \"Enter Quarador\"\n"); s.Do("click Enter Quarador"); s.WaitFor("button \"Create account\"\n");
            s.Do("click Create account", "type Account name " + Service.Unique("Tester"), "type Email " + Service.Unique("inv") + "@example.com",
                "type Password " + Secret, "type Confirm password " + Secret, "click Create account");
            s.WaitFor("button \"Create character\"\n");
            s.Do("click Create character"); s.WaitFor("button \"Mage\"\n");
            s.Do("type Character name " + Service.Unique("Ada"), "click Mage", "click Create character");
            s.WaitFor("button \"Enter world\"\n"); s.Do("click Enter world");
            // WaitFor gives up after about 20 seconds without throwing, so a town that never comes
            // online shows up as a failure in the caller's later assertions.
            s.WaitFor("ONLINE ·");
            return s;
        }

        /// <summary>Menu → Rewards opens the inventory on its Unclaimed tab; the Inventory tab shows gear and backpack.</summary>
        static string OpenInventory(Game.Session s)
        {
            // The ten frames let the menu open before the scroll brings Rewards into reach.
            s.Do("click Menu", "frames 10", "scroll 1030 400 10", "click Rewards");
            // Matches only the label's prefix, so the wait holds whatever the unclaimed count is.
            s.WaitFor("button \"Unclaimed (");
            return s.Do("click Inventory", "frames 5", "screen");
        }

        /// <summary>Clicks once the control is enabled and the town's reconnecting view (shown while the service is stopped) no longer covers it.</summary>
        static string ClickWhenFree(Game.Session s, string label)
        {
            string said = "";
            // The first pass always clicks. Later passes repeat only while the game answers that
            // the control is covered or disabled, each after 10 more frames, for up to 60 tries
            // (600 frames). A click still blocked after that returns its last refusal instead of
            // throwing.
            for (int i = 0; i < 60 && (i == 0 || said.Contains("is covered") || said.Contains("is disabled")); i++) said = s.Do("frames 10", "click " + label);
            return said;
        }

        static async Task<(Service, Game, Game.Session)> Start()
        {
            var service = new Service(); await service.Start();
            var game = new Game(); game.Environment["QUARADOR_TEST_BASE_URL"] = service.BaseUrl;
            return (service, game, EnterTown(game));
        }

        [Fact]
        public async Task InventoryShowsGearAndBackpackAndItemDetails()
        {
            var (service, game, s) = await Start();
            // The session is disposed first, which kills the program; then the game's data folder
            // is removed, and last the service is stopped.
            await using (service) using (game) using (s)
            {
                var open = OpenInventory(s);
                // This is the starting state every test measures against: an empty, disabled head
                // slot and 9 of 12 bag cells filled.
                foreach (var text in new[] { "EQUIPMENT", "BACKPACK", "button \"MAIN HAND\"", "button \"HEAD\" (disabled)", "button \"Leather Cap\"", "9 / 12 BAG SLOTS · 2 ARMOR" })
                    Assert.Contains(text, open);
                var cap = s.Do("click Leather Cap", "frames 3", "screen");
                Assert.Contains("UNCOMMON · GEAR", cap);
                // The compare line appears because the cap is not worn; against the empty head
                // slot it would add +1 armor and +3 health.
                Assert.Contains("0 attack · +1 armor / +3 health · 0 mana /  / CHANGE IF EQUIPPED", cap);
                Assert.Contains("Replaces: Empty slot", cap);
                var staff = s.Do("click Close", "click MAIN HAND", "frames 3", "screen");
                Assert.Contains("Apprentice Staff", staff);
                Assert.Contains("button \"Unequip\"", staff);
                Assert.DoesNotContain("CHANGE IF EQUIPPED", staff);
            }
        }

        [Fact]
        public async Task EquipAndUnequipByButtonAndDragChangeTheStatsAndClassGearIsRefused()
        {
            var (service, game, s) = await Start();
            await using (service) using (game) using (s)
            {
                OpenInventory(s);
                // Sixty frames give the change time to be confirmed. Wearing the cap frees its bag
                // cell and adds its armor: 9 − 1 = 8 cells and 2 + 1 = 3 armor.
                var worn = s.Do("click Leather Cap", "click Equip", "frames 60", "screen");
                Assert.Contains("8 / 12 BAG SLOTS · 3 ARMOR", worn);
                Assert.Contains("button \"Unequip\"", worn);
                Assert.Contains("2 ARMOR", s.Do("click Unequip", "frames 60", "screen"));
                // Dragging the second cell onto the head slot must give the same counts as the
                // Equip button, so that cell holds the cap once the list is at its top.
                var dragged = s.Do("click Close", Top, "drag " + BagCell2 + " " + HeadSlot, "frames 60", "screen");
                Assert.Contains("8 / 12 BAG SLOTS · 3 ARMOR", dragged);
                Assert.DoesNotContain("button \"HEAD\" (disabled)", dragged);
                var back = s.Do(Top, "drag " + HeadSlot + " " + BagCell2, "frames 60", "screen");
                Assert.Contains("9 / 12 BAG SLOTS · 2 ARMOR", back);
                Assert.Contains("button \"HEAD\" (disabled)", back);
                var sword = s.Do(Top, "click Steel Greatsword", "frames 3", "screen");
                Assert.Contains("Classes: Warrior", sword);
                Assert.Contains("Your class cannot equip this item.", sword);
                Assert.Contains("button \"Equip\" (disabled)", sword);
                // A drag into the main hand is refused with the slot's own message, not through
                // the item panel.
                Assert.Contains("That item cannot go in this slot.", s.Do("click Close", Top, "drag " + LastBagCell + " " + MainHandSlot, "frames 30", "screen"));
            }
        }

        [Fact]
        public async Task LockDiscardAndClaimAnOverflowItem()
        {
            var (service, game, s) = await Start();
            await using (service) using (game) using (s)
            {
                OpenInventory(s);
                // While the item is locked, Discard stays disabled, so it has to be unlocked
                // before the discard prompt opens.
                var locked = s.Do("click Bread", "click Lock item", "frames 60", "screen");
                Assert.Contains("Protected item.", locked);
                Assert.Contains("button \"Discard item…\" (disabled)", locked);
                var confirm = s.Do("click Unlock item", "frames 60", "click Discard item…", "frames 3", "screen");
                // The prompt names the whole stack; confirming removes all three and frees a cell,
                // 9 → 8.
                Assert.Contains("PERMANENTLY DISCARD / Bread ×3", confirm);
                var gone = s.Do("click Confirm discard ×3", "frames 60", "screen");
                Assert.Contains("8 / 12 BAG SLOTS", gone);
                // Two rewards wait unclaimed. Claiming the amulet leaves one and fills the freed
                // cell again, 8 → 9.
                var unclaimed = s.Do("click Close", "click Unclaimed (2)", "frames 3", "click Silver Amulet", "frames 3", "screen");
                Assert.Contains("button \"Claim item\"", unclaimed);
                var claimed = s.Do("click Claim item", "frames 60", "screen");
                Assert.Contains("button \"Unclaimed (1)\"", claimed);
                Assert.Contains("9 / 12 BAG SLOTS", s.Do("click Close", "click Inventory", "frames 3", "screen"));
            }
        }

        [Fact]
        public async Task SortAndFilterChangeTheItemsShownAndRefreshReloads()
        {
            var (service, game, s) = await Start();
            await using (service) using (game) using (s)
            {
                var bySlot = OpenInventory(s);
                // Sorted by slot, the potion comes before the bread; after Sort switches to name,
                // the order becomes alphabetical.
                Assert.True(bySlot.IndexOf("button \"Health Potion\"") < bySlot.IndexOf("button \"Bread\""));
                var byName = s.Do("click Sort: slot", "frames 3", "screen");
                Assert.Contains("button \"Sort: name\"", byName);
                Assert.True(byName.IndexOf("button \"Bread\"") < byName.IndexOf("button \"Health Potion\""));
                // Each Filter button shows the current filter, and a click moves on to the next
                // one: from All it shows gear only, and from Gear it shows the potion but not the
                // cap.
                var gear = s.Do("click Sort: name", "click Filter: All", "frames 3", "screen");
                Assert.Contains("button \"Leather Cap\"", gear);
                Assert.DoesNotContain("button \"Health Potion\"", gear);
                var supplies = s.Do("click Filter: Gear", "frames 3", "screen");
                Assert.Contains("button \"Health Potion\"", supplies);
                Assert.DoesNotContain("button \"Leather Cap\"", supplies);
                await service.Stop();
                // Clicked at once: the town soon covers the screen while it reconnects to the stopped service.
                s.Do("click Refresh");
                Assert.Contains("Inventory unavailable. Tap Refresh to retry.", s.WaitFor("Inventory unavailable."));
                await service.Start();
                // After the restart, 120 frames pass before Refresh is retried through
                // ClickWhenFree, because the reconnect view may still cover it. The returning item
                // hint shows that the list reloaded.
                s.Do("frames 120"); ClickWhenFree(s, "Refresh");
                Assert.Contains("Tap to inspect.", s.WaitFor("Tap to inspect."));
            }
        }

        [Fact]
        public async Task TheTownBagListsItsCellsAndOpensABagInItsOwnWindow()
        {
            var (service, game, s) = await Start();
            await using (service) using (game) using (s)
            {
                // The Bag button opens the compact backpack with the same 9 of 12 cells as the
                // menu's inventory.
                var bag = s.Do("click Bag", "frames 30", "screen");
                Assert.Contains("9 / 12 slots · Drag runes into the world", bag);
                Assert.Contains("button \"×3\"", bag);
                Assert.Contains("EQUIPMENT", s.Do("click Gear", "frames 30", "screen"));
                // A right click on a bag in the compact backpack opens it.
                var pouch = s.Do("key Escape", "frames 5", "pointer " + PouchCell + " right", "frames 30", "screen");
                // Escape closes the gear view first. The pouch then opens in a window of its own,
                // with a close button and 1 of its 4 cells holding a ×6 stack.
                Assert.Contains("Leather Pouch\nbutton \"×\"\n1 / 4 slots", pouch);
                Assert.Contains("button \"×6\"", pouch);
            }
        }

        [Fact]
        public async Task AnUnansweredChangeIsAppliedByRetryWhenTheServiceIsBack()
        {
            var (service, game, s) = await Start();
            await using (service) using (game) using (s)
            {
                OpenInventory(s);
                s.Do("click Leather Cap", "frames 3");
                await service.Stop();
                // With the service stopped, Equip gets no answer, and the panel offers to retry
                // that same change.
                s.Do("click Equip");
                var lost = s.WaitFor("Connection interrupted.");
                Assert.Contains("Connection interrupted. Tap Retry to confirm the same change.", lost);
                Assert.Contains("button \"Retry\"", lost);
                await service.Start();
                // Both clicks go through ClickWhenFree because the reconnect view may cover them
                // for a while after the restart.
                ClickWhenFree(s, "Close"); ClickWhenFree(s, "Retry");
                var saved = s.WaitFor("Inventory updated.");
                Assert.Contains("Inventory updated.", saved);
                // The retried change lands with the same 8 cells and 3 armor as equipping the cap
                // directly.
                Assert.Contains("8 / 12 BAG SLOTS · 3 ARMOR", saved);
            }
        }

        [Fact]
        public async Task TheTownBagMovesSplitsAndMergesStacksBetweenItsCells()
        {
            var (service, game, s) = await Start();
            await using (service) using (game) using (s)
            {
                // Cells of the compact backpack: Bread ×3 in the second, Bread ×2 in the ninth, the tenth and eleventh empty.
                const string Bread3 = "1045 423", Bread2 = "1163 363", Cell10 = "1223 363", Cell11 = "985 304";
                // Moving the ×2 stack into the empty tenth cell leaves its old cell empty, so the
                // count stays at 9.
                s.Do("click Bag", "frames 30", "drag " + Bread2 + " " + Cell10);
                Assert.Contains("button \"Leather Pouch\"\nbutton \"Empty slot\" (disabled)\nbutton \"×2\"", s.WaitFor("Updated."));
                // Shift holds the stack for "Move how many?": the slider, dragged to its right end, moves 2 of the 3.
                var prompt = s.Do("drag " + Bread3 + " " + Cell11 + " shift", "frames 10", "screen");
                // The slider runs from 1 to one less than the stack of 3, so at least one bread
                // stays behind.
                Assert.Contains("Move how many?\n1\nslider \"Stack track\" = 1 (1 to 2)", prompt);
                s.Do("drag 975 312 1235 312", "click Confirm stack", "frames 60");
                // Splitting the stack into 1 and 2 fills the eleventh cell: 9 → 10.
                Assert.Contains("10 / 12 slots", s.WaitFor("10 / 12 slots"));
                Assert.Contains("button \"×2\"\nbutton \"×2\"\nbutton \"Empty slot\"", s.Do("screen"));
                // Dropping one ×2 on the other merges them into ×4 and frees a cell: 10 → 9.
                s.Do("drag " + Cell11 + " " + Cell10, "frames 60");
                Assert.Contains("9 / 12 slots", s.WaitFor("9 / 12 slots"));
                Assert.Contains("button \"×4\"", s.Do("screen"));
                // The menu's inventory splits a stack from its item menu into the first free cell.
                OpenInventory(s);
                // The list is scrolled, a stack is right-clicked for its item menu, and the split
                // slider is dragged before Confirm. The new stack takes a free cell, 9 → 10.
                s.Do("scroll 1000 250 10", "frames 5", "pointer 1073 264 right", "frames 10", "click Split", "frames 5", "drag 905 385 1036 385", "click Confirm stack");
                Assert.Contains("10 / 12 BAG SLOTS", s.WaitFor("10 / 12 BAG SLOTS"));
            }
        }
    }
}
