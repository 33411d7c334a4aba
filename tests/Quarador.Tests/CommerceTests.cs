/*
 * Drives the game through its commerce screens against a service started in this process: buying
 * and selling at the merchant, then the depot, bank and mail at the town vault. Each test starts
 * its own service and one or two game processes, enters the world with fresh accounts, reaches the
 * keeper through Visit, and checks the screen text after each step. Later checks depend on earlier
 * ones, since gold and bag counts carry from step to step and B can only claim the mail after A
 * has sent it.
 */
using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class CommerceTests
    {
        /// <summary>Menu → Town Vault or Merchant → Walk to the keeper; returns the screen once the window is open.</summary>
        static string Visit(Game.Session s, string service, string keeper, string shown)
        {
            // The keeper's window opens once the hero has walked there, so WaitFor runs frames for
            // up to 30 seconds; if the text never shows, the last screen is returned anyway and
            // the caller's assertion fails.
            s.Do("click Menu", "frames 10", "click " + service, "frames 10", "click Walk to " + keeper);
            return s.WaitFor(shown, 30);
        }

        [Fact]
        public async Task TheMerchantSellsAPotionBuysItBackAndRefusesWhatGoldCannotPay()
        {
            await using var service = new Service(); await service.Start();
            using var game = Game.For(service);
            using var s = game.Start();
            s.EnterWorld(Service.Unique("Tobi"));
            // A new hero starts with 10 gold and 9 of 12 bag slots used, so the 10-gold potion
            // leaves 0 gold and 10 slots.
            Assert.Contains("10 gold  ·  Bag 9/12", Visit(s, "Merchant", "Merchant Tobin", "Choose an item, set the quantity, then buy."));
            s.Do("click Healing Potion", "click Buy 1 · 10 gold");
            Assert.Contains("0 gold  ·  Bag 10/12", s.WaitFor("Bought 1 × Healing Potion for 10 gold."));
            s.Do("click Sell", "frames 5", "click Healing Potion", "click Sell 1 · 2 gold");
            // Selling the potion back pays 2 gold, so the bag returns to 9 slots.
            Assert.Contains("2 gold  ·  Bag 9/12", s.WaitFor("Sold 1 × Healing Potion for 2 gold."));
            // Past the gold on hand the window itself refuses, with its own words.
            var refused = s.Do("click Buy", "frames 5", "type Search Copper", "frames 5", "click Copper Band", "frames 5", "screen");
            Assert.Contains("Not enough gold.", refused);
            // With 2 gold on hand, the 50-gold band can't be bought, so its buy button is
            // disabled.
            Assert.Contains("button \"Buy 1 · 50 gold\" (disabled)", refused);
        }

        [Fact]
        public async Task TheDepotStoresAnItemTheBankKeepsGoldAndMailedOreIsClaimedByAnother()
        {
            await using var service = new Service(); await service.Start();
            using var ga = Game.For(service); using var gb = Game.For(service);
            using var a = ga.Start(); using var b = gb.Start();
            string nameA = Service.Unique("Ilsa"), nameB = Service.Unique("Toma");
            // Waiting for B's name on A's screen means both heroes are online before A addresses
            // the mail.
            a.EnterWorld(nameA); b.EnterWorld(nameB); a.WaitFor(nameB);
            // Bag and depot side by side: the depot window is dragged by its title to the left.
            a.Do("click Bag", "frames 10");
            Visit(a, "Town Vault", "Depot Clerk", "Drag items between Depot and Backpack");
            a.Do("drag 1000 552 600 552", "frames 5");
            // Moving one item from the bag to the depot leaves the bag at 8 of 12 and the depot at
            // 1 of 12; dragging it back brings the bag to 9.
            var stored = a.Do("drag 1104 423 557 415", "frames 60", "screen");
            Assert.Contains("8 / 12 slots", stored);
            Assert.Contains("1 / 12 slots", stored);
            Assert.Contains("9 / 12 slots", a.Do("drag 557 415 1104 423", "frames 60", "screen"));
            // The bank: 7 in, 3 back out.
            a.Do("click Bank", "frames 10", "type Amount 7", "click Deposit gold");
            // The 10 starting gold is split 7 banked and 3 on hand; withdrawing 3 then gives a
            // balance of 4 and 6 on hand.
            Assert.Contains("Bank balance: 7 gold / Gold on hand: 3 gold", a.WaitFor("Bank balance: 7 gold"));
            a.Do("type Amount 3", "click Withdraw gold");
            Assert.Contains("Bank balance: 4 gold / Gold on hand: 6 gold", a.WaitFor("Bank balance: 4 gold"));
            // The open Backpack shows the gold on hand as well.
            Assert.Contains("\n6 GOLD\n", a.WaitFor("\n6 GOLD\n"));
            // Mail: three iron ore to B, who claims them at the depot.
            a.Do("click Mail", "frames 10", "click " + nameB, "frames 5", "type Subject Ore for you", "scroll 1034 480 300", "frames 5", "type Iron Ore · max 6 3", "click Send mail");
            // After 3 of the 6 ore are sent, the form's maximum falls to 3, which shows the mail
            // went out.
            Assert.Contains("Iron Ore · max 3", a.WaitFor("Iron Ore · max 3"));
            Visit(b, "Town Vault", "Depot Clerk", "Drag items between Depot and Backpack");
            b.Do("click Mail", "frames 10", "scroll 1034 480 300", "frames 5");
            Assert.Contains(nameA + " / Ore for you /  / Status: unread / Items: Iron Ore ×3", b.WaitFor("Claim · Ore for you"));
            b.Do("click Claim · Ore for you");
            Assert.Contains("Status: claimed", b.WaitFor("Status: claimed"));
            // The claimed ore takes one bag slot, so B's bag goes from 9 to 10.
            Assert.Contains("10 / 12 slots", b.Do("click Bag", "frames 30", "screen"));
        }
    }
}
