using System.Threading.Tasks;
using Xunit;

namespace Quarador.Tests
{
    public class TradeTests
    {
        /// <summary>Scrolls the menu page from its top down until the text shows; returns that screen.</summary>
        static string ScrollTo(Game.Session s, string text)
        {
            string screen = s.Do("scroll 1030 300 -50", "frames 5", "screen");
            for (int i = 0; i < 15 && !screen.Contains(text); i++) screen = s.Do("scroll 1030 300 3", "frames 5", "screen");
            return screen;
        }

        /// <summary>Opens the partner's trade from the Player Trade page once it is there.</summary>
        static void OpenTrade(Game.Session s, string partner) { ScrollTo(s, partner + " · open"); s.WaitFor(partner + " · open"); s.Do("click " + partner + " · open", "frames 20"); }

        [Fact]
        public async Task CancelEndsATradeAndBothAcceptingTheSameRevisionSwapsTheOffers()
        {
            await using var service = new Service(); await service.Start();
            using var ga = Game.For(service); using var gb = Game.For(service);
            using var a = ga.Start(); using var b = gb.Start();
            string nameA = Service.Unique("Ilsa"), nameB = Service.Unique("Toma");
            a.EnterWorld(nameA); b.EnterWorld(nameB); a.WaitFor(nameB);
            a.Do("click Menu", "frames 10", "click Player Trade", "frames 20", "click " + nameB, "frames 10", "click Send trade invitation");
            a.WaitFor(nameB + " · open");
            // The partner's cancel ends the trade on both sides.
            b.Do("click Menu", "frames 10", "click Player Trade"); OpenTrade(b, nameA);
            ScrollTo(b, "button \"Cancel trade\""); b.Do("click Cancel trade");
            Assert.DoesNotContain(nameB + " · open", a.Do("frames 60", "screen"));
            a.Do("click Send trade invitation"); OpenTrade(a, nameB);
            ScrollTo(a, "Health Potion · max 2");
            a.Do("type Your gold 3", "type Health Potion · max 2 1");
            ScrollTo(a, "button \"Update offer\""); a.Do("click Update offer", "frames 60");
            Assert.Contains("button \"Accept revision 2\"", ScrollTo(a, "Accept revision 2"));
            // The partner sees the offer by name; its accept of the shown revision waits for the other side.
            OpenTrade(b, nameA);
            Assert.Contains("Partner offer · 3 gold / Health Potion ×1", ScrollTo(b, "Partner offer · 3 gold"));
            // While the partner types, its page keeps revision 2; the offer sent again is revision 3, so that accept is refused.
            ScrollTo(b, "Your gold"); b.Do("type Your gold 0");
            ScrollTo(a, "button \"Update offer\""); a.Do("click Update offer", "frames 60");
            ScrollTo(b, "button \"Accept revision 2\""); b.Do("click Accept revision 2");
            Assert.Contains("The offers changed. Review revision 3 and accept again.", b.WaitFor("The offers changed"));
            ScrollTo(b, "▸ " + nameA); b.Do("click ▸ " + nameA + " · open", "frames 20");
            ScrollTo(b, "button \"Accept revision 3\""); b.Do("click Accept revision 3", "frames 30");
            Assert.Contains("You pending · " + nameB + " accepted · revision 3", ScrollTo(a, nameB + " accepted"));
            ScrollTo(a, "button \"Accept revision 3\""); a.Do("click Accept revision 3", "frames 60");
            // Both accepted revision 3: the potion and the gold changed hands.
            Assert.Contains("7 GOLD", a.Do("click Bag", "frames 30", "screen"));
            var bag = b.Do("click Bag", "frames 30", "screen");
            Assert.Contains("13 GOLD", bag);
            Assert.Contains("button \"×3\"\nbutton \"×3\"", bag);
        }
    }
}
